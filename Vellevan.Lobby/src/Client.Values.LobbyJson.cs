/*
 * Turns parsed lobby JSON dictionaries into the client's view objects, and writes option values
 * back out for the wire. Every reader tolerates a null or partial dictionary: the small accessors
 * return null, zero, false or an empty list instead of throwing, and the builders rely on that.
 * Money is held as whole microcents, and older cents-only fields are scaled up on the way in.
 * Match tickets also carry level claims, which are decoded from the ticket's first dot-separated
 * segment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Vellevan.Core;

namespace Vellevan.Lobby
{
    /// <summary>
    /// The runtime client's subset of the lobby's JSON. Booleans and text are exact types, never
    /// coerced through floating point.
    /// </summary>
    public static class LobbyJson
    {
        /// <summary>
        /// One cent is a million microcents and one dollar a hundred million, so 250 cents become
        /// 250,000,000 microcents.
        /// </summary>
        public const long Cent = 1000000;
        public const long Dollar = 100000000;

        public static string Money(long microcents)
        {
            // The sign is split off first, so the remainder and the quotient both work on a
            // non-negative value; the minus is added back at the end.
            long whole = Math.Abs(microcents), cents = whole % Dollar;
            // For 110,000,000 the fraction is "10000000", which trims to "1" and pads back to
            // "10", giving "1.10"; 123,450,000 gives "1.2345", and zero gives "0.00".
            string frac = cents.ToString("00000000", CultureInfo.InvariantCulture).TrimEnd('0');
            if (frac.Length < 2)
                frac = frac.PadRight(2, '0');          // 0.10, not 0.1
            return (microcents < 0 ? "-" : "") + (whole / Dollar).ToString(CultureInfo.InvariantCulture) + "." + frac;
        }

        public static WalletView Wallet(Dictionary<string, object> d)
        {
            // A null body yields no wallet at all, whereas WalletLine still builds an empty line.
            if (d is null) return null;
            // Each balance prefers its microcents key, and the cents key counts only when that key
            // is absent, so a present but non-whole microcents value reads as 0.
            var w = new WalletView
            {
                Microcents = Micro(d, "microcents", "cents"),
                Free = Micro(d, "freeMicrocents", "free"),
                Held = Micro(d, "heldMicrocents", "held"),
                More = Bool(d, "more")
            };
            // Entries of "lines" that are not objects are skipped.
            foreach (var e in Objects(d, "lines")) w.Lines.Add(WalletLine(e));
            return w;
        }

        // Older lobbies sent whole cents only; current ones add microcents.
        private static long Micro(Dictionary<string, object> d, string microKey, string centsKey)
            => d is null || !d.ContainsKey(microKey) ? Long(d, centsKey) * Cent : Long(d, microKey);

        /// <summary>Updates the balances only; the lines stay as they were.</summary>
        public static void TakeWallet(WalletView w, Dictionary<string, object> m)
        {
            // A null reply zeroes all three balances, because Micro then reads 0 from either key;
            // w is dereferenced and must not be null.
            w.Microcents = Micro(m, "microcents", "cents");
            w.Free = Micro(m, "freeMicrocents", "free");
            w.Held = Micro(m, "heldMicrocents", "held");
        }

        /// <summary>
        /// A null d still yields a line with empty strings and zeros; Words comes from the nested
        /// "item" object when it is present.
        /// </summary>
        public static WalletLine WalletLine(Dictionary<string, object> d) => new WalletLine
        {
            Seq = Long(d, "seq"), Kind = Str(d, "kind") ?? "",
            Microcents = Micro(d, "microcents", "cents"),
            BalanceAfter = Micro(d, "balanceAfterMicrocents", "balanceAfter"),
            What = Str(d, "what") ?? "", Note = Str(d, "note") ?? "",
            Words = Str(Obj(d, "item"), "words") ?? "",
            At = Long(d, "at")
        };
        /// <summary>
        /// A value of any other type, such as a number, reads as null rather than being converted.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out object v) ? v as string : null;

        /// <summary>
        /// Only values that Json.Whole accepts are taken; a missing key, a null d or any other
        /// value returns otherwise.
        /// </summary>
        public static long Long(Dictionary<string, object> d, string key, long otherwise = 0)
            => d != null && d.TryGetValue(key, out object v) && Json.Whole(v, out long n) ? n : otherwise;

        /// <summary>
        /// Clamps to the int range instead of wrapping, so 3,000,000,000 becomes 2,147,483,647.
        /// </summary>
        public static int Int(Dictionary<string, object> d, string key, int otherwise = 0)
            => (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Long(d, key, otherwise)));

        /// <summary>
        /// True only for an actual bool true; the string "true" or the number 1 reads as false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out object v) && v is bool flag && flag;

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out object v) ? v as Dictionary<string, object> : null;

        /// <summary>
        /// A missing or non-list value gives a fresh empty list, so callers can iterate without
        /// null checks.
        /// </summary>
        public static List<object> List(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out object v) && v is List<object> l ? l : new List<object>();

        public static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> d, string key)
        {
            // Lazily yields only the object entries; numbers, strings and nulls in the list are
            // skipped.
            foreach (object e in List(d, key)) if (e is Dictionary<string, object> o) yield return o;
        }

        public static Who Who(Dictionary<string, object> d) => d is null ? null : new Who
        {
            AccountId = Str(d, "accountId") ?? "",
            Nickname = Str(d, "nickname") ?? ""
        };

        // Options and teams are objects (id+name+start+choices / id+name+color).
        public static ModeCard Card(Dictionary<string, object> d)
        {
            // Absent seats and minPlayers default to 1 here, not to ModeCard's own field defaults.
            if (d is null) return null;
            var card = new ModeCard
            {
                Id = Str(d, "id") ?? "",
                Name = Str(d, "name") ?? "",
                Blurb = Str(d, "blurb") ?? "",
                Seats = Int(d, "seats", 1),
                SeatsFrom = Str(d, "seatsFrom"),
                MinPlayers = Int(d, "minPlayers", 1),
                Matchmaking = Bool(d, "matchmaking"),
                ContentLevel = Int(d, "contentLevel"),
                Servers = Int(d, "servers")
            };
            foreach (var o in Objects(d, "options"))
            {
                var opt = new ModeOption
                {
                    Id = Str(o, "id") ?? "",
                    Name = Str(o, "name") ?? "",
                    Choices = List(o, "choices")
                };
                // The start value keeps whatever JSON type arrived; with no "start" key, Start is
                // left null.
                o.TryGetValue("start", out opt.Start);
                card.Options.Add(opt);
            }
            foreach (var t in Objects(d, "teams"))
                card.Teams.Add(new ModeTeam
                {
                    Id = Str(t, "id") ?? "",
                    Name = Str(t, "name") ?? "",
                    Color = Str(t, "color") ?? "#888888"
                });
            // Level and World are set only when their objects are present, and otherwise stay
            // null.
            var lv = Obj(d, "level");
            if (lv != null) card.Level = new LevelMode { GameId = Str(lv, "gameId") ?? "", Version = Int(lv, "version"), Stays = Bool(lv, "stays") };
            var wd = Obj(d, "world");
            if (wd != null) card.World = new WorldMode { WorldId = Str(wd, "worldId") ?? "", GameId = Str(wd, "gameId") ?? "", Version = Int(wd, "version"), LastPlayedAt = Long(wd, "lastPlayedAt") };
            return card;
        }

        /// <summary>Null for anything without a world id — some other mode's record doesn't count.</summary>
        public static WorldEntry World(Dictionary<string, object> d)
        {
            // Str tolerates a null d, so a null dictionary also returns null here.
            string id = Str(d, "worldId");
            if (string.IsNullOrEmpty(id)) return null;
            var w = new WorldEntry
            {
                WorldId = id, GameId = Str(d, "gameId") ?? "", Name = Str(d, "name") ?? "",
                Owner = Who(Obj(d, "owner")) ?? new Who(),
                CreatedAt = Long(d, "createdAt"), LastPlayedAt = Long(d, "lastPlayedAt")
            };
            foreach (var m in Objects(d, "members")) w.Members.Add(Who(m));
            return w;
        }

        public static PartyView Party(Dictionary<string, object> d)
        {
            if (d is null) return null;
            // An empty id is stored as null, the same as a missing one.
            string id = Str(d, "id");
            var p = new PartyView
            {
                Id = string.IsNullOrEmpty(id) ? null : id,
                Rev = Int(d, "rev"), Max = Int(d, "max", 8),
                LeaderId = Str(d, "leaderId") ?? "",
                MatchId = Str(Obj(d, "match"), "matchId")
            };
            foreach (var m in Objects(d, "members"))
                p.Members.Add(new Member
                {
                    AccountId = Str(m, "accountId") ?? "", Nickname = Str(m, "nickname") ?? "",
                    Leader = Bool(m, "leader"), Accepted = Bool(m, "accepted"),
                    Team = Str(m, "team"), InMatch = Bool(m, "inMatch")
                });
            var mode = Obj(d, "mode");
            // Mode stays null unless a "mode" object is present; its card and options then fall
            // back to empty ones.
            if (mode != null) p.Mode = new PartyMode
            {
                Card = Card(Obj(mode, "card")) ?? new ModeCard(),
                Options = Obj(mode, "options") ?? new Dictionary<string, object>(),
                Pick = Int(mode, "pick"), Seats = Int(mode, "seats")
            };
            // Non-string entries of waitingFor are dropped.
            foreach (object w in List(d, "waitingFor")) if (w is string s) p.WaitingFor.Add(s);
            return p;
        }

        public static MatchTicket Ticket(Dictionary<string, object> d)
        {
            // Without a string "ticket" there is no result; a missing "server" object only blanks
            // the server fields, since Str and Int accept null.
            if (d is null || Str(d, "ticket") is null) return null;
            Dictionary<string, object> s = Obj(d, "server");
            // GameId, Version and World are not read from the reply; they come only from
            // LevelClaims and keep their defaults if it returns false.
            var m = new MatchTicket
            {
                MatchId = Str(d, "matchId") ?? "", ModeId = Str(d, "modeId") ?? "",
                Team = Str(d, "team"),
                ServerId = Str(s, "serverId") ?? "", Address = Str(s, "address") ?? "",
                Port = Int(s, "port"),
                Ticket = Str(d, "ticket"),
                Options = Obj(d, "options") ?? new Dictionary<string, object>(),
                ExpiresAt = Long(d, "expiresAt")
            };
            // Which level — and which version — travel in the ticket's own claims; the reply's own `options`
            // never say these.
            if (LevelClaims(m.Ticket, out string gameId, out int version, out bool world))
            { m.GameId = gameId; m.Version = version; m.World = world; }
            return m;
        }

        /// <summary>
        /// The claims a ticket carries, and only them: an unreadable, unfamiliar or unsafe body yields
        /// nothing.
        /// </summary>
        public static bool LevelClaims(string ticket, out string gameId, out int version, out bool world)
        {
            // The outputs are reset first, so every false return leaves gameId null, version 0 and
            // world false.
            gameId = null; version = 0; world = false;
            // Tickets over 4096 characters are refused before any decoding.
            if (string.IsNullOrEmpty(ticket) || ticket.Length > 4096) return false;
            int dot = ticket.IndexOf('.');
            if (dot <= 0) return false;                      // a ticket always carries both parts
            // The first segment is base64url; swapping '-' and '_' back to '+' and '/' lets
            // Convert.FromBase64String read it.
            string b64 = ticket.Substring(0, dot).Replace('-', '+').Replace('_', '/');
            // A 10-character segment gets (4 - 2) % 4 = 2 '=' signs, and a 12-character one gets
            // none.
            b64 += new string('=', (4 - b64.Length % 4) % 4);  // FromBase64String wants the padding back
            Dictionary<string, object> body;
            // A body that parses to anything but an object becomes null and then fails the mode
            // check; only format and argument exceptions are caught.
            try { body = Json.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64))) as Dictionary<string, object>; }
            catch (Exception x) when (x is FormatException or ArgumentException) { return false; }
            string mode = Str(body, "mode");
            if (mode is null || !mode.StartsWith("level:", StringComparison.Ordinal)) return false;
            // For mode "level:abc" the id is "abc"; the prefix test is ordinal, so case must
            // match.
            string id = mode.Substring("level:".Length);
            long v = Long(body, "ver");
            // The version must fall within 1 through int.MaxValue, so the cast below cannot
            // overflow.
            if (!LevelPaths.IsGameId(id) || v < 1 || v > int.MaxValue) return false;
            gameId = id; version = (int)v;
            // World is optional, and anything but a true bool reads as false.
            world = Bool(body, "world");
            return true;
        }

        public static MakerCode MakerCode(Dictionary<string, object> d)
        {
            string code = Str(d, "code");
            long expires = Long(d, "expiresAt");
            // A code needs both non-empty text and a positive expiry; otherwise the result is
            // null.
            if (string.IsNullOrEmpty(code) || expires <= 0) return null;
            return new MakerCode { Code = code, ExpiresAt = expires, Page = Str(d, "page") ?? "", Link = Str(d, "link") ?? "" };
        }

        /// <summary>
        /// A null dictionary gives null, and a missing "from" falls back to an empty Who.
        /// </summary>
        public static Invite Invite(Dictionary<string, object> d) => d is null ? null : new Invite
            { From = Who(Obj(d, "from")) ?? new Who(), ExpiresAt = Long(d, "expiresAt") };

        public static Friend Friend(Dictionary<string, object> d)
        {
            // Without a presence object the friend reads as "offline" with party size 0; a null d
            // still yields a Friend with an empty id and nickname.
            Dictionary<string, object> p = Obj(d, "presence");
            return new Friend
            {
                AccountId = Str(d, "accountId") ?? "", Nickname = Str(d, "nickname") ?? "",
                State = Str(p, "state") ?? "offline", PartySize = Int(p, "partySize")
            };
        }

        /// <summary>
        /// A scalar option value as the wire wants it: an int stays an int (`start: 4` round-trips as
        /// `4`, never `4.0`), a real is round-tripped exactly, and strings are quoted. A bool arrives
        /// here as text ("True"/"False"), so it is quoted like any other string rather than guessed.
        /// </summary>
        public static void Value(StringBuilder sb, object value)
        {
            // Whole numbers go through Json.Number and other doubles use "R" formatting; anything
            // else is quoted as text, and a null becomes an empty quoted string through
            // Convert.ToString.
            if (Json.Whole(value, out long n)) sb.Append(Json.Number(n));
            else if (value is double d) sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
            else Json.Quote(sb, value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Equal by <em>value</em>, not by reference: the same option can arrive as an int
        /// one way and a double another, so `Equals` would call a legitimate selection changed.
        /// </summary>
        public static bool Same(object a, object b)
        {
            // Two doubles compare numerically; otherwise both sides become invariant text, so int
            // 4 and double 4.0 both give "4" and match, and a null matches an empty string.
            if (a is double x && b is double y) return x == y;
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture),
                                 Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }
    }
}
