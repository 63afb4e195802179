using System;
using System.Collections.Generic;
using UnityEngine;
using Vellevan.Core;
using Vellevan.Lobby;

namespace Vellevan
{
    /// <summary>
    /// The lobby scene, drawn and never played: every party member's character in a row on a small
    /// stand, the figures at rest, with a camera that frames them. It reads
    /// <see cref="Game.InLobby"/> and the server's party and puts the figures in its order.
    /// The figures are boxes made here, not <see cref="Player"/>s. Their heads are found in 2-D,
    /// for the HUD to put their names over.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class LobbyStage : MonoBehaviour
    {
        public Game game;
        public Online online;

        /// <summary>The game's camera; in the lobby it looks at the stand.</summary>
        [Tooltip("The game's camera; in the lobby it looks at the stand.")]
        public Camera view;

        /// <summary>Draws the stand's blocks (with the block material).</summary>
        [Tooltip("Draws the stand's blocks (with the block material).")]
        public WorldView stand;

        /// <summary>The characters' skins, by look: each member is a character of boxes in one of them.</summary>
        [Tooltip("The characters' skins, by look: each member is a character of boxes in one of them.")]
        public Skins skins;

        /// <summary>A plain lit material for a figure when there are no skins: Generated/M_Body.mat.</summary>
        [Tooltip("A plain lit material for a figure when there are no skins: Generated/M_Body.mat.")]
        public Material body;

        /// <summary>How tall the camera's vertical view is, in degrees.</summary>
        private const float LobbyFov = 34f;
        private static int Looks => CharacterLooks.All.Length;

        /// <summary>Metres between two figures in the row.</summary>
        private const float Apart = 2f;

        private const float AcrossAt = 0.37f;

        private const float DownAt = 0.47f;

        /// <summary>The top of the stand, in metres.</summary>
        private const float Floor = 3f;

        /// <summary>One figure and the look it was built as.</summary>
        private sealed class Place
        {
            public string AccountId;
            public int Look;
            public BoxBody Body;
            public float Breath;
            public Transform Root => Body.Root;
        }
        private readonly List<Place> places = new List<Place>();
        private readonly List<string> order = new List<string>();

        /// <summary>The stand's lot count the level was built for (-1 = none yet).</summary>
        private int standFor = -1;
        public IReadOnlyList<string> Order => order;
        public bool Standing { get; private set; }

        /// <summary>The stand's art set, loaded once.</summary>
        private LevelArt standArt;

        public int CharacterCount => places.Count;
        private float fovWas = -1f;
        void OnDestroy()
        {
            if (standArt != null) standArt.Dispose();
        }
        void LateUpdate()
        {
            bool show = game != null && game.InLobby;
            if (stand.gameObject.activeSelf != show) stand.gameObject.SetActive(show);
            if (!show)
            {
                if (fovWas > 0f)
                {
                    view.fieldOfView = Settings.FieldOfView;
                    fovWas = -1f;
                }
                // Outside the lobby this clears the order and destroys every figure, so coming
                // back builds them all afresh.
                Show(null);
                return;
            }
            // The camera's own field of view is noted once, on the first lobby frame; fovWas stays
            // positive while the lobby shows, and on leaving, the settings' field of view is put
            // back rather than the noted one.
            if (fovWas < 0f) fovWas = view.fieldOfView;
            view.fieldOfView = LobbyFov;
            LobbyClient client = online != null ? online.Client : null;
            PartyView party = online != null && online.Now == Online.Step.Lobby ? client?.Party : null;
            // Figures stand only in a party with no mode yet, or with a mode that has no teams;
            // otherwise Show(null) below clears every figure.
            Standing = party != null && (party.Mode == null || party.Mode.Card.Teams.Count == 0);
            Show(Standing ? party : null);
            foreach (Place p in places)
            {
                p.Body.Pose(new BoxPose { Attack = 1f, Time = Time.time + p.Breath });
            }
            Aim();
        }

        /// <summary>Puts the figures in the order the party lead first, the rest, an open lot last,
        /// and reuses the one that is already standing there when an accountId is the same.
        /// Without a party there are no figures.</summary>
        private void Show(PartyView party)
        {
            order.Clear();
            if (party != null)
            {
                Member leader = party.Leader;
                if (leader != null) order.Add(leader.AccountId);
                foreach (Member m in party.Members)
                {
                    if (!m.Leader) order.Add(m.AccountId);
                }
                if (party.Members.Count < party.Max) order.Add(null);
            }
            // Each member gets his own look: his preferred one, or the next one nobody has yet.
            var looks = new Dictionary<string, int>();
            if (party != null)
            {
                var taken = new HashSet<int>();
                foreach (Member m in party.Members)
                {
                    int look = Preferred(m.AccountId);
                    // This probes forward at most Looks times. With 4 looks, if a member prefers 2
                    // and looks 2 and 3 are taken, he gets 0. If every look is taken, the probe
                    // stops and he keeps a look someone already has.
                    for (int t = 0; t < Looks && taken.Contains(look); t++) look = (look + 1) % Looks;
                    taken.Add(look);
                    looks[m.AccountId] = look;
                }
            }
            for (int i = places.Count - 1; i >= 0; i--)
            {
                // A figure is destroyed when its member has left, or when his look has moved
                // because someone ahead in the party took it. The loop walks backwards so RemoveAt
                // does not skip the next place.
                if (!order.Contains(places[i].AccountId) || (looks.TryGetValue(places[i].AccountId, out int look) && look != places[i].Look))
                {
                    Destroy(places[i].Root.gameObject);
                    places.RemoveAt(i);
                }
            }
            foreach (string id in order)
            {
                // A null id is the open lot: it takes a place in the order and a lot on the stand,
                // but has no figure.
                if (id == null || places.Exists(p => p.AccountId == id)) continue;
                looks.TryGetValue(id, out int look);
                // Breath shifts each figure's pose clock by 0 to 9.99 seconds (Hash % 1000 is
                // 0..999, divided by 100), so the figures do not move in step. The shift comes
                // from the accountId, so it stays the same each time.
                places.Add(new Place { AccountId = id, Look = look, Body = Make(id, look), Breath = (Hash(id) % 1000u) / 100f });
            }
            // The stand is sized for the party: a lot for every place and one spare.
            int lots = Mathf.Max(order.Count, 2);
            if (lots != standFor)
            {
                standFor = lots;
                World plain = Stand(lots);
                if (standArt == null) standArt = LevelArt.Load(plain.Defs, LevelArt.Shipped("common"));
                stand.Show(plain, standArt);
                // The stand is centred on the row.
                stand.transform.localPosition = new Vector3(-(lots + 1) * Apart / 2f, 0f, -2.5f);
            }
            for (int i = 0; i < order.Count; i++)
            {
                Place p = places.Find(pp => pp.AccountId == order[i]);
                if (p == null) continue;
                // With 3 places, X gives -2, 0 and 2, so the middle figure is on the camera's
                // line.
                p.Root.localPosition = new Vector3(X(i), Floor, 0f);
                p.Root.localRotation = Quaternion.Euler(0f, 180f, 0f);   // facing the camera.
            }
        }

        /// <summary>Where a figure stands: side by side, centred on the camera's line.</summary>
        private float X(int i) { return (i - (order.Count - 1) / 2f) * Apart; }
        /// <summary>Where a figure's head and its feet are, in the camera's view: true when the
        /// figure is in front of the camera, so the HUD only puts its name over it then.</summary>
        public bool Spot(int i, out Vector2 head, out Vector2 feet)
        {
            // The head point is 2 m above the top of the stand, and the feet point is 0.1 m below
            // it.
            Vector3 hp = view.WorldToViewportPoint(transform.TransformPoint(new Vector3(X(i), 2f + Floor, 0f)));
            Vector3 fp = view.WorldToViewportPoint(transform.TransformPoint(new Vector3(X(i), Floor - 0.1f, 0f)));
            head = hp; feet = fp;
            // A viewport z of zero or less means the point is behind the camera, and there its x
            // and y mean nothing for the HUD.
            return hp.z > 0f && fp.z > 0f;
        }

        /// <summary>Frames the party: tilted down 7 degrees, a little to the side and above the
        /// stand, and far enough back that the whole row fits across the view, yet never closer
        /// than one figure needs.</summary>
        void Aim()
        {
            // Half the view's height and width, as tangents: the width follows the screen's aspect.
            float tileV = Mathf.Tan(Mathf.Deg2Rad * LobbyFov / 2f);
            // The aspect is held at 0.5 or more, so a very narrow screen does not push the camera
            // back without end.
            float tileH = tileV * Mathf.Max(0.5f, view.aspect);
            // How far back: the row (at least two places) across, or one figure up.
            float width = Mathf.Max((Mathf.Max(order.Count, 2) * Apart + 1f) / (1.12f * tileH), 1.8f / (0.7f * tileV));
            Quaternion tilt = transform.rotation * Quaternion.Euler(7f, 0f, 0f);
            Vector3 rt = tilt * Vector3.right, up = tilt * Vector3.up, at = tilt * Vector3.forward;
            Vector3 head = transform.TransformPoint(new Vector3(0f, 3.95f, 0f));
            // The side and height offsets scale with the distance, so the framing shifts by the
            // same share of the view however far back the camera is.
            float atL = -0.26f * width * tileH;
            float upL = 0.06f * width * tileV;
            view.transform.SetPositionAndRotation(
                head - rt * atL - up * upL - at * width,
                tilt);
        }

        /// <summary>The stand: stone under it all, dirt topped with grass, a plank on every other
        /// block of one row, and a bush of leaves at each end.</summary>
        private static World Stand(int count)
        {
            var defs = new Definitions();
            ushort stone = defs.Add(new BlockDef { Name = "stone", Look = "stone" }).Id;
            ushort dirt = defs.Add(new BlockDef { Name = "dirt", Look = "dirt" }).Id;
            ushort grass = defs.Add(new BlockDef { Name = "grass", Look = "grass", Bottom = "dirt" }).Id;
            ushort leaves = defs.Add(new BlockDef { Name = "leaves", Look = "leaves" }).Id;
            ushort planks = defs.Add(new BlockDef { Name = "planks", Look = "planks" }).Id;
            // The stand has two blocks for every lot plus two more, matching the shift used in
            // Show.
            int length = (count + 1) * 2;
            var world = new World(length, 5, 5, defs);
            for (int x = 0; x < length; x++)
            {
                for (int z = 0; z < 5; z++) world.SetMap(x, 0, z, stone);
                world.SetMap(x, 1, 0, grass);
                for (int z = 1; z < 5; z++)
                {
                    world.SetMap(x, 1, z, dirt);
                    // On layer 2, even x at z = 1 gets a plank and every other block gets grass,
                    // so the planks alternate along one row.
                    world.SetMap(x, 2, z, x % 2 == 0 && z == 1 ? planks : grass);
                }
            }
            // The bushes stand on the back rows (z = 3 and 4) at both ends, on top of the grass
            // layer.
            foreach (int x in new[] { 0, length - 1 })
            {
                world.SetMap(x, 3, 4, leaves);
                world.SetMap(x, 3, 3, leaves);
                world.SetMap(x, 4, 4, leaves);
            }
            return world;
        }

        /// <summary>A stable number from an accountId: the same figure gets the same look every
        /// time and for every player who sees it.</summary>
        private static uint Hash(string accountId)
        {
            unchecked
            {
                // These are the 32-bit FNV-1a offset basis and prime. unchecked lets the multiply
                // wrap, which the hash depends on.
                uint h = 2166136261u;
                foreach (char c in accountId) { h ^= c; h *= 16777619u; }
                return h;
            }
        }
        /// <summary>The look to give a member, before any other member's figure is in the way of it:
        /// on 0..looks-1. When two collide, the second is given the next one on, in Show.</summary>
        private int Preferred(string accountId) { return (int)(Hash(accountId) % (uint)Looks); }
        private BoxBody Make(string accountId, int look)
        {
            // A character is a skin of the box figure; without Skins the figure is the plain body.
            return new BoxBody("Lobby " + accountId, transform, skins ? skins.Of(look) : body, true);
        }
    }

    /// <summary>Phrases for the lobby: who is in a party, what a mode asks of it, what its
    /// rows and records say back.</summary>
    public static class LobbyWords
    {
        /// <summary>Its first letter for a sentence.</summary>
        public static string Sentence(string s)
        {
            // The invariant culture keeps the first letter's upper case the same on every system
            // locale.
            return string.IsNullOrEmpty(s)
                ? ""
                : char.ToUpper(s[0], System.Globalization.CultureInfo.InvariantCulture) + s.Substring(1);
        }
        /// <summary>Their nicknames as one phrase: "Ana", then "Ana and Bernardo",
        /// "Ana, Bernardo and Carla", then "Ana, Bernardo and 2 more".</summary>
        public static string Names(List<string> names)
        {
            switch (names.Count)
            {
                case 0: return "";
                case 1: return names[0];
                case 2: return names[0] + " and " + names[1];
                case 3: return names[0] + ", " + names[1] + " and " + names[2];
                // With five names this gives "Ana, Bernardo and 3 more": the count is of the names
                // not written.
                default: return string.Format("{0}, {1} and {2} more", names[0], names[1], names.Count - 2);
            }
        }
        /// <summary>Where a friend is now ("in a party of 3").</summary>
        public static string Presence(Friend f, bool inMyParty)
        {
            if (inMyParty) return "in your party";
            switch (f.State)
            {
                case "lobby": return "in the lobby";
                // A party of one or fewer reads just "in a party", with no count.
                case "party": return f.PartySize > 1 ? string.Format("in a party of {0}", f.PartySize) : "in a party";
                case "match": return "in a match";
                default: return "offline";
            }
        }

        /// <summary>Whether an option is a yes/no: exactly two choices, 0 and 1.</summary>
        private static bool YesNo(ModeOption o)
        {
            return o.Choices.Count == 2
                && o.Choices.Exists(c => LobbyJson.Same(c, 0.0))
                && o.Choices.Exists(c => LobbyJson.Same(c, 1.0));
        }

        public static string Value(ModeOption o, object v)
        {
            // A yes/no option reads as a word; a whole number as its digits; a string as itself.
            if (o != null && YesNo(o)) return LobbyJson.Same(v, 1.0) ? "yes" : "no";
            // A whole number prints with invariant digits. A value that is neither whole nor a
            // string reads as empty.
            string text = Core.Json.Whole(v, out long n)
                ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : v as string;
            return text ?? "";
        }
        public static string Choice(ModeCard card, ModeOption o, object v)
        {
            if (o.Id == card.SeatsFrom)
            {
                string n = Value(o, v);
                // The seat option reads "3v3" with two teams, "3 each" with more, and "3 players"
                // with none.
                return card.Teams.Count == 2 ? n + "v" + n
                    : card.Teams.Count > 2 ? n + " each" : n + " players";
            }
            return Value(o, v);
        }
        /// <summary>A party of this shape's seat count as a phrase for the lobby screen.</summary>
        public static string Shape(ModeCard card, IDictionary<string, object> options)
        {
            int seats = card.SeatsWith(options);
            if (card.Teams.Count == 2) return string.Format("{0} vs {1}", seats, seats);
            if (card.Teams.Count > 2) return string.Format("{0} teams of {1}", card.Teams.Count, seats);
            return seats == 1 ? "1 player" : string.Format("up to {0} players", seats);
        }
        public static string Options(ModeCard card, IDictionary<string, object> options)
        {
            var parts = new List<string> { Shape(card, options) };
            foreach (ModeOption o in card.Options)
            {
                if (o.Id == card.SeatsFrom) continue;
                // An option the party has not set shows its starting value.
                object v = options != null && options.TryGetValue(o.Id, out object chosen) ? chosen : o.Start;
                parts.Add(o.Name + ": " + Value(o, v));
            }
            return string.Join("  ·  ", parts);
        }
        /// <summary>A mode listing's rows: its teams, its seats, and that it is played in a
        /// party only.</summary>
        public static string[] CardLines(ModeCard card)
        {
            string teams = card.Teams.Count == 0 ? "no teams"
                : card.Teams.Count == 2 ? "two teams" : string.Format("{0} teams", card.Teams.Count);
            ModeOption by = card.SeatsFrom != null ? card.Option(card.SeatsFrom) : null;
            // Without a seat option, the card's fixed seat count is used. With one, a teamless
            // mode shows its last choice as the top, and a team mode lists every choice.
            string three = by == null
                ? (card.Teams.Count == 0 ? string.Format("up to {0} players", card.Seats) : string.Format("{0} a team", card.Seats))
                : card.Teams.Count == 0 ? "up to " + Value(by, by.Choices[by.Choices.Count - 1]) + " players"
                : string.Join("  ", by.Choices.ConvertAll(v => Choice(card, by, v)));
            return new[] { teams, three, "party only" };
        }
        /// <summary>Whether a mode listing is a newer stamp than this build knows (see
        /// <see cref="ModeCard.ContentLevel"/>).</summary>
        public static bool NeedsUpdate(ModeCard card) { return card.ContentLevel > 76; }

        /// <summary>The nicknames of the members that match, in the party's order.</summary>
        private static List<string> NamesOf(PartyView party, System.Predicate<Member> which)
        {
            var names = new List<string>();
            foreach (Member m in party.Members)
            {
                if (which(m)) names.Add(m.Nickname);
            }
            return names;
        }

        /// <summary>What the watcher still waits for in a party, for its waiting screen: the
        /// first thing it waits for.</summary>
        public static string Waiting(PartyView party, string me)
        {
            Member you = party.Find(me);
            Member lead = party.Leader;
            bool leading = you != null && you.Leader;
            string theirs = lead != null ? lead.Nickname : "the leader";
            if (party.Mode == null) return leading ? "Pick a mode to play" : "Waiting for " + theirs + " to pick a mode";
            ModeCard card = party.Mode.Card;
            bool teams = card.Teams.Count > 0;
            // The leader and anyone not found in the party skip this and go straight to the
            // party's own reasons.
            if (!leading && you != null)
            {
                // The player's own part comes first.
                if (teams && you.Team == null) return you.Accepted ? "Sit in a team: everyone must sit to start"
                                                                   : "Sit in a team and press ACCEPT";
                if (!you.Accepted) return "Press ACCEPT to play " + card.Name;
            }

            // Only the first reason this code knows is worded; unknown reasons are passed over,
            // and the next one is tried.
            foreach (string why in party.WaitingFor)
            {
                switch (why)
                {
                    case "in_match":
                        return "Waiting for " + Names(NamesOf(party, m => m.InMatch)) + " to come back from the match";
                    case "too_few_players":
                        return string.Format("{0} needs at least {1} players: invite a friend", card.Name, card.MinPlayers);
                    case "too_many_players":
                        return string.Format("The party is too big for {0}: it has {1} places",
                            card.Name, party.Mode.Seats * System.Math.Max(1, card.Teams.Count));
                    case "waiting_accept":
                        return "Waiting for " + Names(NamesOf(party, m => !m.Leader && !m.Accepted)) + " to accept";
                    case "not_seated":
                        return you == null || you.Team != null
                            ? "Waiting for " + Names(NamesOf(party, m => m.Team == null)) + " to sit in a team"
                            : "Sit in a team: everyone must sit to start";
                    case "no_mode":
                        return leading ? "Pick a mode to play" : "Waiting for " + theirs + " to pick a mode";
                    default:
                        continue;
                }
            }
            // Reasons were given, but none was known.
            if (party.WaitingFor.Count > 0)
                return "Not ready to start yet";
            return leading ? "Everyone is ready: press START" : "Waiting for " + theirs + " to start";
        }
        /// <summary>The game's own saying of a <c>not_opened</c> kind, for a world
        /// (<paramref name="world"/>) or a level.</summary>
        public static string NotOpened(string kind, bool world)
        {
            string name = world ? "The world could not be opened" : "The level could not be opened";
            switch (kind)
            {
                case "files": return name + ": its files could not be got by the game server. Try again in a moment.";
                case "loads": return name + ": it does not load on the game server any more. Its maker can put it on our servers again.";
                case "save": return name + ": its save could not be read. Try again in a moment.";
                case "held": return name + ": another game server still holds it. Try again in a minute.";
                case "full": return name + ": the game server is full. Try again in a moment.";
                case "busy": return name + ": the game server is busy. Try again in a moment.";
                case "timeout": return name + ": the game server did not answer in time. Try again in a moment.";
                case "gone":
                // Both kinds are worded the same.
                case "no_server": return name + ": no game server could be reached. Try again in a moment.";
                case "no_worlds": return name + ": no game server keeps worlds yet.";
                default: return name + ". Try again in a moment.";
            }
        }
        public static string Refused(Reply r, bool world = false)
        {
            return r.Reason == "not_opened" ? NotOpened(LobbyJson.Str(r.Body, "kind"), world) : Sentence(r.Error);
        }

        /// <summary>A save's date to say ("just now", "2 hours ago", "31 Mar 2024, 14:05"): how long
        /// ago it is from now (never negative).</summary>
        public static string When(long unixSeconds, long now)
        {
            // A date in the future counts as now.
            long s = System.Math.Max(0L, now - unixSeconds);
            if (s < 90) return "just now";
            // The minutes are rounded to the nearest one: 150 s gives (150 + 30) / 60 = 3. The
            // count runs up to 90.
            if (s < 90 * 60) return string.Format("{0} minutes ago", (s + 30) / 60);
            // This starts at 90 minutes: (5400 + 1800) / 3600 = 2 hours. The count runs to 20
            // hours, and past that the date itself is shown.
            if (s < 20 * 60 * 60) return string.Format("{0} hours ago", (s + 1800) / 3600);
            return System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime()
                .ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A level's date to say ("played today", "played 6 days ago", "played on 1 May
        /// 2026"): how long ago it is by the calendar.</summary>
        public static string LastPlayed(long unixSeconds, long now)
        {
            // Zero or a negative time means the level has no play date.
            if (unixSeconds <= 0) return "never played yet";
            var day = System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().Date;
            // The days are counted between local calendar dates, not in 24-hour spans, so a play
            // late yesterday reads "yesterday" even a few hours later.
            int days = (int)(System.DateTimeOffset.FromUnixTimeSeconds(now).ToLocalTime().Date - day).TotalDays;
            return days <= 0 ? "played today"
                : days == 1 ? "played yesterday"
                : days < 14 ? string.Format("played {0} days ago", days)
                : "played on " + day.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
