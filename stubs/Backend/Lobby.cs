// A stand-in of the Vellevan lobby backend, in memory: everything it keeps, and what each route does with it.
// One lock (this) guards all of it; WebSocket frames go out through each Conn's own queue.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static LobbyStandIn.J;

namespace LobbyStandIn;

sealed class Lobby
{
    const int PartyMax = 8, InviteSeconds = 300, TicketSeconds = 120, LeaseSeconds = 120, ServerSeconds = 30, ToolSeconds = 30 * 86400;
    readonly string serverKey;
    readonly byte[] ticketKey;
    readonly int tokenSeconds;
    readonly Dictionary<string, Account> accounts = new();
    readonly Dictionary<string, (string Acc, long Until)> tokens = new(), liveTokens = new();
    readonly Dictionary<string, Server> servers = new();
    readonly Dictionary<string, Made> levels = new();
    readonly Dictionary<string, Upload> uploads = new();
    readonly Dictionary<string, byte[]> files = new();
    readonly Dictionary<string, World> worlds = new();
    readonly Dictionary<string, Version> checks = new();
    readonly Dictionary<string, TaskCompletionSource<JsonObject>> opening = new();
    readonly Timer sweep;

    public Lobby(string serverKey, string ticketKey, int tokenSeconds)
    {
        this.serverKey = serverKey;
        this.ticketKey = Encoding.UTF8.GetBytes(ticketKey);
        this.tokenSeconds = tokenSeconds;
        sweep = new Timer(_ => { lock (this) Sweep(); }, null, 2000, 2000);
    }

    // ------------------------------------------------------------------ calling conventions

    /// <summary>A player's call: the Bearer token names the account.</summary>
    public RequestDelegate Player(Func<Account, JsonObject, HttpContext, JsonObject> f) => Call((b, c) => f(Me(c), b, c));

    /// <summary>A game server's call: the X-Server-Key header must be the serverKey.</summary>
    public RequestDelegate Server(Func<JsonObject, HttpContext, JsonObject> f) => Call((b, c) => { IsServer(c); return f(b, c); });

    public RequestDelegate Call(Func<JsonObject, HttpContext, JsonObject> f) => async c =>
    {
        string text = await new StreamReader(c.Request.Body).ReadToEndAsync();
        var body = text.Trim().Length == 0 ? new JsonObject() : Parse(text);
        await Answer(c, () => f(body ?? throw new No(400, "bad_json", "the body is not a JSON object"), c));
    };

    /// <summary>Runs a call under the lock and writes its answer (none when it gives null), or its refusal with the refusal's status.</summary>
    async Task Answer(HttpContext c, Func<JsonObject?> f)
    {
        JsonObject? answer;
        int status = 200;
        try { lock (this) answer = f(); }
        catch (No no) { status = no.Status; answer = no.Answer(); }
        if (answer != null) await Write(c, status, answer);
    }

    static Task Write(HttpContext c, int status, JsonObject answer)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        return c.Response.WriteAsync(answer.ToJsonString());
    }

    Account Me(HttpContext c)
    {
        string? h = c.Request.Headers.Authorization;
        if (h == null || !h.StartsWith("Bearer ", StringComparison.Ordinal)) throw new No(401, "no_token", "sign in first");
        if (!tokens.TryGetValue(h[7..], out var t) || !accounts.TryGetValue(t.Acc, out var a)) throw new No(401, "bad_token", "the session is not known: sign in again");
        if (t.Until <= Now) throw new No(401, "token_expired", "the session has expired");
        return a;
    }

    bool IsServer(HttpContext c, bool must = true)
    {
        bool ok = c.Request.Headers["X-Server-Key"] == serverKey;
        if (!ok && must) throw new No(401, "bad_key", "this server key is not known");
        return ok;
    }

    string Token(Account a, int seconds, Dictionary<string, (string Acc, long Until)>? into = null) { string t = Random("", 40); (into ?? tokens)[t] = (a.Id, Now + seconds); return t; }

    Account Acc(string? id) => id != null && accounts.TryGetValue(id, out var a) ? a : throw new No(404, "no_such_player", "there is no such player");

    static JsonObject Who(Account a) => new() { ["accountId"] = a.Id, ["nickname"] = a.Nick };

    static void Push(Account a, JsonObject m) => a.Live?.Send(m);

    // ------------------------------------------------------------------ accounts and sessions

    public JsonObject CreateAccount(JsonObject b)
    {
        string nick = (Str(b, "nickname") ?? "").Trim();
        if (nick.Length is < 3 or > 16 || !nick.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '_' or '-'))
            throw new No(400, "bad_nickname", "a nickname is 3 to 16 letters or digits (also _ and -)");
        if (ByNick(nick) != null) throw new No(409, "nickname_taken", "that nickname is taken: pick another");
        var a = new Account { Id = Random("acc_", 12), Secret = Random("", 40), Nick = nick };
        a.Party = NewParty(a);
        accounts[a.Id] = a;
        return new JsonObject { ["accountId"] = a.Id, ["secret"] = a.Secret, ["nickname"] = nick, ["token"] = Token(a, tokenSeconds) };
    }

    Account? ByNick(string? nick) => accounts.Values.FirstOrDefault(a => string.Equals(a.Nick, nick?.Trim(), StringComparison.OrdinalIgnoreCase));

    public JsonObject SignIn(JsonObject b)
    {
        if (!accounts.TryGetValue(Str(b, "accountId") ?? "", out var a) || a.Secret != Str(b, "secret"))
            throw new No(401, "bad_account", "there is no such account");
        return new JsonObject { ["token"] = Token(a, tokenSeconds), ["nickname"] = a.Nick };
    }

    public JsonObject AboutMe(Account me) => Who(me);

    public JsonObject DeleteMe(Account me)
    {
        Leave(me);
        foreach (var other in accounts.Values)
        {
            bool knew = other.Friends.Remove(me.Id) | other.Incoming.Remove(me.Id) | other.Outgoing.Remove(me.Id);
            other.Invites.RemoveAll(i => i.From == me.Id);
            if (knew) Push(other, News("removed", me));
        }
        foreach (var t in tokens.Where(t => t.Value.Acc == me.Id).ToList()) tokens.Remove(t.Key);
        accounts.Remove(me.Id);
        var live = me.Live;
        me.Live = null;
        live?.Close(4003, "the account was deleted");
        return new JsonObject();
    }

    public JsonObject ToolToken(Account me) => new()
    {
        ["token"] = Token(me, ToolSeconds), ["accountId"] = me.Id, ["nickname"] = me.Nick, ["expiresAt"] = Now + ToolSeconds
    };

    // ------------------------------------------------------------------ wallet (read only) and making

    public JsonObject Wallet(Account me) => new()
    {
        ["microcents"] = 0, ["freeMicrocents"] = 0, ["heldMicrocents"] = 0, ["more"] = false, ["lines"] = new JsonArray()
    };

    public JsonObject WalletLines(Account me) => new() { ["lines"] = new JsonArray(), ["more"] = false };

    /// <summary>Making a sound, music, song, picture or video is paid from the wallet, and nothing ever fills it.</summary>
    public JsonObject Make(Account me, string kind) =>
        throw new No(402, "not_enough_money", $"the wallet has 0.00 dollars free to spend: making a {kind} costs more");

    // ------------------------------------------------------------------ friends and presence

    static JsonObject News(string evt, Account about) => new() { ["type"] = "friends", ["event"] = evt, ["account"] = Who(about) };

    public JsonObject Friends(Account me) => new()
    {
        ["friends"] = Array(me.Friends.Select(id => { var f = Who(accounts[id]); f["presence"] = Presence(accounts[id]); return f; })),
        ["incoming"] = Array(me.Incoming.Select(id => Who(accounts[id]))),
        ["outgoing"] = Array(me.Outgoing.Select(id => Who(accounts[id]))),
    };

    public JsonObject AskFriend(Account me, JsonObject b)
    {
        var them = ByNick(Str(b, "nickname")) ?? throw new No(404, "no_such_player", "nobody has that nickname");
        if (them == me) throw new No(409, "yourself", "that is your own nickname");
        if (me.Incoming.Contains(them.Id)) Befriend(me, them);
        else if (!me.Friends.Contains(them.Id) && me.Outgoing.Add(them.Id))
        {
            them.Incoming.Add(me.Id);
            Push(them, News("request", me));
        }
        return new JsonObject { ["status"] = me.Friends.Contains(them.Id) ? "friends" : "requested", ["account"] = Who(them) };
    }

    public JsonObject AcceptFriend(Account me, string? id)
    {
        var them = Acc(id);
        if (!me.Incoming.Contains(them.Id)) throw new No(404, "no_such_request", "that player has not asked to be your friend");
        Befriend(me, them);
        return new JsonObject { ["status"] = "friends", ["account"] = Who(them) };
    }

    void Befriend(Account me, Account them)
    {
        me.Incoming.Remove(them.Id); them.Outgoing.Remove(me.Id);
        me.Outgoing.Remove(them.Id); them.Incoming.Remove(me.Id);
        me.Friends.Add(them.Id); them.Friends.Add(me.Id);
        Push(them, News("accepted", me));
        me.Shown = them.Shown = null;
        Shown(me); Shown(them);
    }

    public JsonObject DeclineFriend(Account me, string? id)
    {
        var them = Acc(id);
        if (!(me.Incoming.Remove(them.Id) | me.Outgoing.Remove(them.Id))) throw new No(404, "no_such_request", "there is no such request");
        them.Outgoing.Remove(me.Id); them.Incoming.Remove(me.Id);
        Push(them, News("removed", me));
        return new JsonObject();
    }

    public JsonObject RemoveFriend(Account me, string? id)
    {
        var them = Acc(id);
        if (!me.Friends.Remove(them.Id)) throw new No(404, "not_friends", "you are not friends");
        them.Friends.Remove(me.Id);
        Push(them, News("removed", me));
        return new JsonObject();
    }

    static JsonObject Presence(Account a) => new()
    {
        ["state"] = a.Live == null ? "offline" : a.Party.Members.Any(m => m.Acc == a && m.InMatch) ? "match" : a.Party.Members.Count > 1 ? "party" : "lobby",
        ["partySize"] = a.Party.Members.Count,
    };

    /// <summary>Tells the account's friends where it is, when that changed.</summary>
    void Shown(Account a)
    {
        string now = Presence(a).ToJsonString();
        if (now == a.Shown) return;
        a.Shown = now;
        foreach (var id in a.Friends)
            Push(accounts[id], new JsonObject { ["type"] = "presence", ["accountId"] = a.Id, ["presence"] = Presence(a) });
    }

    // ------------------------------------------------------------------ the live link

    public JsonObject LiveToken(Account me) => new() { ["token"] = Token(me, 60, liveTokens) };

    public async Task Live(HttpContext c)
    {
        Account? a = null;
        lock (this)
            if (liveTokens.Remove(c.Request.Query["token"].ToString(), out var t) && t.Until > Now) accounts.TryGetValue(t.Acc, out a);
        if (a == null || !c.WebSockets.IsWebSocketRequest) { await Write(c, 401, new No(401, "bad_token", "ask for a live token first").Answer()); return; }
        var conn = new Conn(await c.WebSockets.AcceptWebSocketAsync());
        lock (this)
        {
            var old = a.Live;
            a.Live = conn;
            old?.Close(4001, "this account is now playing in another copy of the game");
            conn.Send(new JsonObject
            {
                ["type"] = "hello", ["now"] = Now, ["accountId"] = a.Id, ["nickname"] = a.Nick,
                ["party"] = PartyJson(a.Party), ["invites"] = Invites(a),
            });
            Shown(a);
        }
        await conn.Read(text =>
        {
            if (Str(Parse(text), "type") == "ping") conn.Send(new JsonObject { ["type"] = "pong" });
        });
        lock (this)
            if (a.Live == conn) { a.Live = null; Shown(a); }
    }

    static JsonObject? Parse(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    // ------------------------------------------------------------------ the party

    static Party NewParty(Account a)
    {
        var p = new Party { Id = Random("pty_", 12), Leader = a.Id };
        p.Members.Add(new Member { Acc = a });
        return p;
    }

    static List<string> TeamIds(JsonObject? card) => Objects(card, "teams").Select(t => Str(t, "id")).OfType<string>().ToList();

    static List<string> WaitingFor(Party p)
    {
        var w = new List<string>();
        if (p.Card == null) return ["no_mode"];
        int teams = TeamIds(p.Card).Count;
        if (p.Members.Any(m => m.InMatch)) w.Add("in_match");
        if (p.Members.Count < Long(p.Card, "minPlayers", 1)) w.Add("too_few_players");
        if (p.Members.Count > p.Seats * Math.Max(1, teams)) w.Add("too_many_players");
        if (p.Members.Any(m => m.Acc.Id != p.Leader && !m.Accepted)) w.Add("waiting_accept");
        if (teams > 0 && p.Members.Any(m => m.Team == null)) w.Add("not_seated");
        return w;
    }

    static JsonObject PartyJson(Party p) => new()
    {
        ["id"] = p.Id, ["rev"] = p.Rev, ["max"] = PartyMax, ["leaderId"] = p.Leader,
        ["members"] = Array(p.Members.Select(m => new JsonObject
        {
            ["accountId"] = m.Acc.Id, ["nickname"] = m.Acc.Nick, ["leader"] = m.Acc.Id == p.Leader,
            ["accepted"] = m.Accepted, ["team"] = m.Team, ["inMatch"] = m.InMatch,
        })),
        ["mode"] = p.Card == null ? null : new JsonObject
        {
            ["card"] = p.Card.DeepClone(), ["options"] = p.Options!.DeepClone(), ["pick"] = p.Pick, ["seats"] = p.Seats,
        },
        ["waitingFor"] = Array(WaitingFor(p)),
        ["match"] = p.Match == null ? null : new JsonObject { ["matchId"] = p.Match.Id },
    };

    JsonArray Invites(Account a) => Array(a.Invites.Where(i => i.Until > Now && accounts.ContainsKey(i.From))
        .Select(i => new JsonObject { ["from"] = Who(accounts[i.From]), ["expiresAt"] = i.Until }));

    /// <summary>The party moved: a new revision, pushed to everyone in it.</summary>
    void Changed(Party p)
    {
        p.Rev++;
        foreach (var m in p.Members)
        {
            Push(m.Acc, new JsonObject { ["type"] = "party", ["party"] = PartyJson(p) });
            Shown(m.Acc);
        }
    }

    static JsonObject Mine(Account me) => new() { ["party"] = PartyJson(me.Party) };

    public JsonObject GetParty(Account me) => new() { ["party"] = PartyJson(me.Party), ["invites"] = Invites(me) };

    static Member Leading(Account me)
    {
        if (me.Party.Leader != me.Id) throw new No(403, "not_leader", "only the party's leader can do that");
        return me.Party.Members.First(m => m.Acc == me);
    }

    public JsonObject Invite(Account me, JsonObject b)
    {
        var them = Acc(Str(b, "accountId"));
        if (!me.Friends.Contains(them.Id)) throw new No(409, "not_friends", "you can invite only your friends");
        if (them.Party == me.Party) throw new No(409, "in_party", "they are in your party already");
        if (me.Party.Members.Count >= PartyMax) throw new No(409, "party_full", "the party is full");
        long until = Now + InviteSeconds;
        them.Invites.RemoveAll(i => i.From == me.Id);
        them.Invites.Add((me.Id, until));
        Push(them, new JsonObject { ["type"] = "invite", ["from"] = Who(me), ["expiresAt"] = until });
        return Mine(me);
    }

    public JsonObject DeclineInvite(Account me, string? from)
    {
        me.Invites.RemoveAll(i => i.From == from);
        return new JsonObject { ["invites"] = Invites(me) };
    }

    public JsonObject Join(Account me, JsonObject b)
    {
        var them = Acc(Str(b, "accountId"));
        var to = them.Party;
        if (to != me.Party)
        {
            if (!me.Friends.Contains(them.Id) && !me.Invites.Any(i => i.From == them.Id && i.Until > Now))
                throw new No(409, "not_invited", "you can join only a friend's party");
            if (to.Members.Count >= PartyMax) throw new No(409, "party_full", "that party is full");
            me.Invites.RemoveAll(i => i.From == them.Id);
            Move(me, to);
        }
        return GetParty(me);
    }

    public JsonObject LeaveParty(Account me)
    {
        Leave(me);
        return Mine(me);
    }

    void Leave(Account me)
    {
        if (me.Party.Members.Count > 1) Move(me, new Party { Id = Random("pty_", 12), Leader = me.Id });
    }

    void Move(Account a, Party to)
    {
        var from = a.Party;
        from.Members.RemoveAll(m => m.Acc == a);
        if (from.Members.Count > 0)
        {
            if (from.Leader == a.Id) from.Leader = from.Members[0].Acc.Id;
            if (!from.Members.Any(m => m.InMatch)) from.Match = null;
            Changed(from);
        }
        a.Party = to;
        to.Members.Add(new Member { Acc = a });
        Changed(to);
    }

    public JsonObject PickMode(Account me, JsonObject b)
    {
        Leading(me);
        var p = me.Party;
        var card = Card(me, Str(b, "modeId")) ?? throw new No(404, "no_such_mode", "that mode is not offered now");
        var given = b["options"] as JsonObject;
        var options = new JsonObject();
        foreach (var o in Objects(card, "options"))
        {
            string id = Str(o, "id") ?? "";
            JsonNode? value = given?[id] ?? o["start"];
            if (!Whole(value, out long n) || !(o["choices"] as JsonArray ?? []).Any(ch => Whole(ch, out long k) && k == n))
                throw new No(409, "bad_option", $"the option '{id}' has no such choice");
            options[id] = n;
        }
        string? seatsFrom = Str(card, "seatsFrom");
        p.Card = card;
        p.Options = options;
        p.Pick++;
        p.Seats = (int)(seatsFrom != null && Whole(options[seatsFrom], out long s) ? s : Long(card, "seats", 1));
        var teams = TeamIds(card);
        foreach (var m in p.Members)
        {
            m.Accepted = false;
            if (m.Team != null && !teams.Contains(m.Team)) m.Team = null;
        }
        Changed(p);
        return Mine(me);
    }

    public JsonObject Accept(Account me, JsonObject b)
    {
        var p = me.Party;
        if (p.Card == null) throw new No(409, "no_mode", "the leader has not picked a mode");
        if (Long(b, "pick") != p.Pick) throw new No(409, "old_pick", "the leader picked again: look at the mode and accept that");
        p.Members.First(m => m.Acc == me).Accepted = Bool(b, "accept");
        Changed(p);
        return Mine(me);
    }

    public JsonObject Seat(Account me, JsonObject b)
    {
        var p = me.Party;
        if (p.Card == null) throw new No(409, "no_mode", "the leader has not picked a mode");
        string who = Str(b, "accountId") ?? me.Id, team = Str(b, "team") ?? "";
        if (who != me.Id) Leading(me);
        var m = p.Members.Find(x => x.Acc.Id == who) ?? throw new No(404, "not_in_party", "they are not in your party");
        if (team.Length > 0 && !TeamIds(p.Card).Contains(team)) throw new No(409, "no_such_team", "the mode has no such team");
        if (team.Length > 0 && m.Team != team && p.Members.Count(x => x.Team == team) >= p.Seats) throw new No(409, "team_full", "that team is full");
        m.Team = team.Length > 0 ? team : null;
        Changed(p);
        return Mine(me);
    }

    public JsonObject Shuffle(Account me)
    {
        Leading(me);
        var p = me.Party;
        var teams = TeamIds(p.Card);
        if (teams.Count == 0) throw new No(409, "no_teams", "the mode has no teams");
        int i = 0;
        foreach (var m in p.Members.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue))) m.Team = teams[i++ % teams.Count];
        Changed(p);
        return Mine(me);
    }

    /// <summary>
    /// Starts the party's match: a server offering the mode, the level or world opened there first through its hub,
    /// then a signed ticket for everyone, pushed to each and answered to the leader.
    /// </summary>
    public async Task Start(HttpContext c)
    {
        JsonObject answer;
        int status = 200;
        Party? p = null;
        try
        {
            Match x;
            Task<JsonObject>? opened = null;
            string openId = Random("open_", 12);
            lock (this)
            {
                var me = Me(c);
                Leading(me);
                p = me.Party;
                Ready(p);
                x = Plan(p);
                if (x.TicketMode.StartsWith("level:", StringComparison.Ordinal))
                {
                    var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                    opening[openId] = done;
                    opened = done.Task;
                    x.Server.Hub!.Send(new JsonObject
                    {
                        ["type"] = "openLevel", ["id"] = openId, ["game"] = x.TicketMode[6..], ["number"] = x.Version, ["match"] = x.Id,
                        ["world"] = x.World, ["options"] = x.Options.DeepClone(), ["players"] = p.Members.Count,
                    });
                }
            }
            JsonObject? said = null;
            if (opened != null && await Task.WhenAny(opened, Task.Delay(60000)) == opened) said = opened.Result;
            lock (this)
            {
                opening.Remove(openId);
                if (opened != null && said == null) throw NotOpened("timeout", "the game server did not answer in time");
                if (said != null && !Bool(said, "ok")) throw NotOpened(Str(said, "reason") ?? "busy", Str(said, "error") ?? "the game server could not open it");
                var me = Me(c);
                Leading(me);
                if (me.Party != p) throw new No(409, "not_ready", "the party changed meanwhile");
                Ready(p);
                answer = Begin(p, x, me);
            }
        }
        catch (No no)
        {
            status = no.Status;
            answer = no.Answer();
            if (no.Reason == "not_opened" && p != null)
                lock (this)
                    foreach (var m in p.Members)
                        Push(m.Acc, new JsonObject { ["type"] = "start_refused", ["kind"] = Str(answer, "kind") });
        }
        await Write(c, status, answer);
    }

    static void Ready(Party p)
    {
        var w = WaitingFor(p);
        if (w.Count > 0) throw new No(409, "not_ready", "the party is not ready to start", new JsonObject { ["waitingFor"] = Array(w) });
    }

    static No NotOpened(string kind, string error) => new(409, "not_opened", error, new JsonObject { ["kind"] = kind });

    /// <summary>Which server plays the party's mode, and the match it will be.</summary>
    Match Plan(Party p)
    {
        string id = Str(p.Card, "id")!;
        var x = new Match { Id = Random("m_", 16), ModeId = id, TicketMode = id, Options = (JsonObject)p.Options!.DeepClone() };
        Func<Server, bool> fits;
        if (id.StartsWith("world:", StringComparison.Ordinal))
        {
            var w = worlds.GetValueOrDefault(id[6..]) ?? throw NotOpened("save", "there is no such world");
            (x.Id, x.World, x.TicketMode, x.Version) = (w.Id, true, "level:" + w.GameId, Standing(levels[w.GameId])!.Number);
            fits = s => s.Worlds && s.Hub != null;
        }
        else if (id.StartsWith("level:", StringComparison.Ordinal))
        {
            x.Version = Standing(levels[id[6..]])!.Number;
            fits = s => s.Folders && s.Hub != null;
        }
        else fits = s => s.Modes.OfType<JsonObject>().Any(m => Str(m, "id") == id);
        var live = Live(p.Leader).ToList();
        x.Server = live.Where(fits).OrderBy(s => (double)s.Players / Math.Max(1, s.Max)).FirstOrDefault()
            ?? throw NotOpened(x.World && !live.Any(s => s.Worlds) ? "no_worlds" : "no_server", "no game server plays this now");
        return x;
    }

    JsonObject Begin(Party p, Match x, Account leader)
    {
        p.Match = x;
        if (x.World)
        {
            var w = worlds[x.Id];
            w.LastPlayed = Now;
            foreach (var m in p.Members) w.Members.Add(m.Acc.Id);
        }
        JsonObject? mine = null;
        foreach (var m in p.Members)
        {
            m.InMatch = true;
            m.Accepted = false;
            var t = Ticket(x, m);
            if (m.Acc == leader) mine = (JsonObject)t.DeepClone();
            Push(m.Acc, new JsonObject { ["type"] = "match", ["match"] = t });
        }
        Changed(p);
        return new JsonObject { ["party"] = PartyJson(p), ["match"] = mine };
    }

    /// <summary>
    /// A join ticket as Vellevan.Server TicketReader reads it: base64url(JSON claims) "." base64url(HMAC-SHA256(ticketKey, the first part)).
    /// </summary>
    JsonObject Ticket(Match x, Member m)
    {
        long exp = Now + TicketSeconds;
        var claims = new JsonObject
        {
            ["acc"] = m.Acc.Id, ["name"] = m.Acc.Nick, ["srv"] = x.Server.Id, ["match"] = x.Id, ["mode"] = x.TicketMode,
            ["nonce"] = Random("", 32), ["exp"] = exp, ["opts"] = x.Options.DeepClone(),
        };
        if (m.Team != null) claims["team"] = m.Team;
        if (x.Version > 0) claims["ver"] = x.Version;
        if (x.World) claims["world"] = true;
        string body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        string sig = Base64Url.EncodeToString(HMACSHA256.HashData(ticketKey, Encoding.ASCII.GetBytes(body)));
        return new JsonObject
        {
            ["matchId"] = x.Id, ["modeId"] = x.ModeId, ["team"] = m.Team,
            ["server"] = new JsonObject { ["serverId"] = x.Server.Id, ["address"] = x.Server.Address, ["port"] = x.Server.Port },
            ["ticket"] = body + "." + sig, ["options"] = x.Options.DeepClone(), ["expiresAt"] = exp,
        };
    }

    /// <summary>A fresh ticket into the party's match that is still on (a rejoin, or a join that failed).</summary>
    public JsonObject NewTicket(Account me)
    {
        var p = me.Party;
        var x = p.Match ?? throw new No(409, "no_match", "your party has no match on");
        if (x.Server.Seen == 0) { EndMatch(p); throw new No(409, "match_over", "that match is over"); }
        var m = p.Members.First(m => m.Acc == me);
        var answer = new JsonObject { ["match"] = Ticket(x, m) };
        if (!m.InMatch) { m.InMatch = true; Changed(p); }
        answer["party"] = PartyJson(p);
        return answer;
    }

    public JsonObject Return(Account me)
    {
        var p = me.Party;
        p.Members.First(m => m.Acc == me).InMatch = false;
        if (!p.Members.Any(m => m.InMatch)) p.Match = null;
        Changed(p);
        return Mine(me);
    }

    void EndMatch(Party p)
    {
        p.Match = null;
        foreach (var m in p.Members) m.InMatch = false;
        Changed(p);
    }

    // ------------------------------------------------------------------ modes

    /// <summary>The live servers for a party led by this account.</summary>
    IEnumerable<Server> Live(string account) => For(servers.Values.Where(s => s.Seen > Now - ServerSeconds), account);

    /// <summary>Of these servers, those testing the account's levels, else the ordinary ones.</summary>
    static IEnumerable<Server> For(IEnumerable<Server> among, string account)
    {
        var testing = among.Where(s => s.TestsFor.Contains(account)).ToList();
        return testing.Count > 0 ? testing : among.Where(s => s.TestsFor.Count == 0);
    }

    /// <summary>The modes the live servers offer, and the account's own levels that stand.</summary>
    public JsonObject Modes(Account me) => new() { ["modes"] = Array(ModeList(me)) };

    List<JsonObject> ModeList(Account me)
    {
        var live = Live(me.Id).ToList();
        var list = live.SelectMany(s => s.Modes.OfType<JsonObject>()).GroupBy(m => Str(m, "id")).Where(g => g.Key != null).Select(g =>
        {
            var card = (JsonObject)g.First().DeepClone();
            card["servers"] = g.Count();
            return card;
        }).ToList();
        foreach (var made in levels.Values.Where(m => m.Owner == me.Id))
        {
            var v = Standing(made);
            if (v?.Card == null) continue;
            var card = (JsonObject)v.Card.DeepClone();
            card["id"] = "level:" + made.Id;
            card["servers"] = live.Count(s => s.Folders);
            card["level"] = new JsonObject { ["gameId"] = made.Id, ["version"] = v.Number, ["stays"] = v.Stays };
            list.Add(card);
        }
        return list;
    }

    JsonObject? Card(Account me, string? id)
    {
        if (id == null || !id.StartsWith("world:", StringComparison.Ordinal)) return ModeList(me).Find(m => Str(m, "id") == id);
        if (!worlds.TryGetValue(id[6..], out var w) || !w.Members.Contains(me.Id)) return null;
        var v = Standing(levels[w.GameId]);
        var card = (JsonObject)v!.Card!.DeepClone();
        card["id"] = id;
        card["name"] = w.Name;
        card["servers"] = Live(me.Id).Count(s => s.Worlds);
        card["world"] = new JsonObject { ["worldId"] = w.Id, ["gameId"] = w.GameId, ["version"] = v.Number, ["lastPlayedAt"] = w.LastPlayed };
        return card;
    }

    static Version? Standing(Made m) => m.Versions.LastOrDefault(v => v.State == "stands");

    // ------------------------------------------------------------------ the game servers: heartbeat, goodbye, hub

    Server Srv(string id) => servers.TryGetValue(id, out var s) ? s : servers[id] = new Server { Id = id };

    public JsonObject Heartbeat(JsonObject b)
    {
        string? id = Str(b, "serverId"), address = Str(b, "address");
        if (id == null || address == null) throw new No(400, "bad_heartbeat", "a heartbeat names its serverId and address");
        var s = Srv(id);
        s.Address = address;
        s.Port = (int)Long(b, "port");
        s.Players = (int)Long(b, "players");
        s.Max = (int)Long(b, "maxPlayers", 1);
        s.Modes = b["modes"]?.DeepClone() as JsonArray ?? new JsonArray();
        (s.Folders, s.Worlds, s.TestsFor) = (Bool(b, "folders"), Bool(b, "worlds"), Strings(b, "testsFor"));
        s.Seen = Now;
        return new JsonObject();
    }

    public JsonObject Goodbye(string? id)
    {
        if (id != null && servers.TryGetValue(id, out var s)) Gone(s);
        return new JsonObject();
    }

    /// <summary>A server stopped or went unseen: the matches on it are over.</summary>
    void Gone(Server s)
    {
        s.Seen = 0;
        foreach (var p in accounts.Values.Select(a => a.Party).Distinct().Where(p => p.Match?.Server == s).ToList()) EndMatch(p);
    }

    public async Task Hub(HttpContext c)
    {
        string id = c.Request.Query["server"].ToString();
        if (!IsServer(c, false) || !c.WebSockets.IsWebSocketRequest || id.Length == 0)
        {
            await Write(c, 401, new No(401, "bad_key", "a hub connection needs the server key and ?server=").Answer());
            return;
        }
        var conn = new Conn(await c.WebSockets.AcceptWebSocketAsync());
        Server s;
        lock (this)
        {
            s = Srv(id);
            s.Hub?.Close(1000, "another connection of this server");
            s.Hub = conn;
        }
        await conn.Read(text => { lock (this) Heard(s, text); });
        lock (this)
            if (s.Hub == conn) s.Hub = null;
    }

    void Heard(Server s, string text)
    {
        var m = Parse(text);
        switch (Str(m, "type"))
        {
            case "hello":
                (s.Folders, s.Worlds, s.TestsFor) = (Bool(m, "folders"), Bool(m, "worlds"), Strings(m, "testsFor"));
                break;
            case "ping":
                s.Hub?.Send(new JsonObject { ["type"] = "pong" });
                break;
            case "opened":
                if (opening.Remove(Str(m, "id") ?? "", out var waiting)) waiting.TrySetResult(m!);
                break;
            case "levelChecked":
                Checked(m!);
                break;
        }
    }

    /// <summary>Every two seconds: servers unseen for 30 s are gone, and versions still to check go to a hub.</summary>
    void Sweep()
    {
        foreach (var s in servers.Values.Where(s => s.Seen > 0 && s.Seen <= Now - ServerSeconds).ToList()) Gone(s);
        foreach (var made in levels.Values)
            foreach (var v in made.Versions.Where(v => v.State == "checking" && (v.CheckId == null || v.SentAt < Now - 90)))
            {
                var hub = For(servers.Values.Where(s => s.Hub != null && s.Folders), made.Owner).FirstOrDefault();
                if (hub == null) break;
                v.CheckId = Random("chk_", 12);
                v.SentAt = Now;
                checks[v.CheckId] = v;
                hub.Hub!.Send(new JsonObject { ["type"] = "checkLevel", ["id"] = v.CheckId, ["game"] = made.Id, ["number"] = v.Number });
            }
    }

    /// <summary>A hub's verdict on a version: busy sends it again at the next sweep.</summary>
    void Checked(JsonObject m)
    {
        if (!checks.Remove(Str(m, "id") ?? "", out var v) || v.CheckId != Str(m, "id")) return;
        v.CheckId = null;
        if (Bool(m, "busy")) return;
        v.State = Bool(m, "ok") ? "stands" : "fails";
        v.Card = m["card"]?.DeepClone() as JsonObject;
        v.Stays = Bool(m, "stays");
        v.Mistakes = m["mistakes"]?.DeepClone() as JsonArray ?? new JsonArray();
    }

    string NewGameId()
    {
        string id;
        do id = Random("g_", 12); while (levels.ContainsKey(id));
        return id;
    }

    // ------------------------------------------------------------------ levels

    public JsonObject BeginLevel(Account me, JsonObject b)
    {
        string? id = Str(b, "gameId");
        if (id != null && !(levels.TryGetValue(id, out var had) && had.Owner == me.Id)) throw new No(404, "no_such_level", "there is no such level of yours");
        var list = new List<(string, string, long)>();
        foreach (var f in Objects(b, "files"))
        {
            string? path = Str(f, "path"), sha = Str(f, "fingerprint");
            long bytes = Long(f, "bytes", -1);
            if (path == null || !IsSha(sha) || bytes < 0) throw new No(400, "bad_file", (path ?? "a file") + ": its fingerprint or size cannot be read", new JsonObject { ["path"] = path });
            list.Add((path, sha!, bytes));
        }
        if (!list.Any(f => f.Item1 == "game.lua")) throw new No(400, "no_game", "the level has no game.lua");
        if (list.Count > 800 || list.Sum(f => f.Item3) > 256L << 20) throw new No(400, "too_big", "a level is at most 800 files and 256 MB");
        var up = new Upload { Id = Random("up_", 16), Owner = me.Id, GameId = id ?? NewGameId(), Name = Str(b, "name") ?? "My level", Files = list };
        uploads[up.Id] = up;
        return new JsonObject
        {
            ["gameId"] = up.GameId, ["upload"] = up.Id,
            ["missing"] = Array(list.Select(f => f.Item2).Distinct().Where(s => !files.ContainsKey(s))),
        };
    }

    public async Task PutFile(HttpContext c)
    {
        var bytes = new MemoryStream();
        await c.Request.Body.CopyToAsync(bytes);
        await Answer(c, () =>
        {
            var me = Me(c);
            string sha = (string)c.Request.RouteValues["sha"]!;
            var up = Upload(c.Request.Query["upload"], me);
            var f = up.Files.FirstOrDefault(f => f.Sha == sha);
            if (f.Path == null) throw new No(409, "not_in_upload", "the upload names no such file");
            var data = bytes.ToArray();
            if (data.Length != f.Bytes || !string.Equals(Sha(data), sha, StringComparison.OrdinalIgnoreCase))
                throw new No(400, "wrong_bytes", f.Path + " came with other bytes than its fingerprint", new JsonObject { ["path"] = f.Path });
            files[sha] = data;
            return new JsonObject();
        });
    }

    public JsonObject CommitLevel(Account me, JsonObject b)
    {
        var up = Upload(Str(b, "upload"), me);
        var missing = up.Files.Where(f => !files.ContainsKey(f.Sha)).ToList();
        if (missing.Count > 0)
            throw new No(409, "missing_files", missing[0].Path + " has not been sent", new JsonObject { ["path"] = missing[0].Path, ["missing"] = Array(missing.Select(f => f.Sha)) });
        uploads.Remove(up.Id);
        if (!levels.TryGetValue(up.GameId, out var lv)) levels[up.GameId] = lv = new Made { Id = up.GameId, Owner = me.Id };
        lv.Name = up.Name;
        lv.Versions.Add(new Version { Number = lv.Versions.Count + 1, Files = up.Files });
        return new JsonObject { ["gameId"] = lv.Id, ["version"] = lv.Versions.Count };
    }

    Upload Upload(string? id, Account me) =>
        uploads.TryGetValue(id ?? "", out var up) && up.Owner == me.Id ? up : throw new No(404, "no_such_upload", "there is no such upload");

    Made Level(string? id, Account? owner = null) =>
        levels.TryGetValue(id ?? "", out var lv) && (owner == null || lv.Owner == owner.Id) ? lv : throw new No(404, "no_such_level", "there is no such level");

    public JsonObject LevelState(Account me, string? id)
    {
        var lv = Level(id, me);
        var v = lv.Versions[^1];
        var standing = Standing(lv);
        return new JsonObject
        {
            ["gameId"] = lv.Id, ["name"] = lv.Name, ["version"] = v.Number, ["state"] = v.State,
            ["standing"] = standing == null ? null : new JsonObject { ["version"] = standing.Number },
            ["reasons"] = Array(v.Mistakes.OfType<JsonObject>().Select(m => { var r = (JsonObject)m.DeepClone(); r["kind"] = "mistake"; return r; })),
            ["files"] = Array(v.Files.Select(f => new JsonObject { ["path"] = f.Path, ["fingerprint"] = f.Sha })),
        };
    }

    /// <summary>A version's files: all of them for a server, only the pictures, sounds (and videos when taken) for a player.</summary>
    public JsonObject LevelFiles(string? id, int n, bool all, HttpContext c)
    {
        var lv = Level(id);
        if (n < 1 || n > lv.Versions.Count || !all && lv.Versions[n - 1].State != "stands") throw new No(404, "no_such_version", "there is no such version of the level");
        bool video = c.Request.Query["takes"].ToString().Split(',').Contains("video");
        return new JsonObject
        {
            ["files"] = Array(lv.Versions[n - 1].Files.Where(f => all || Media(f.Path, video))
                .Select(f => new JsonObject { ["path"] = f.Path, ["fingerprint"] = f.Sha, ["bytes"] = f.Bytes })),
        };
    }

    static bool Media(string path, bool video) => Path.GetExtension(path) is ".png" or ".ogg" or ".wav" or ".mp3" || video && path.EndsWith(".mp4", StringComparison.Ordinal);

    public async Task GetFile(HttpContext c)
    {
        byte[]? data = null;
        await Answer(c, () =>
        {
            if (!IsServer(c, false)) Me(c);
            data = files.GetValueOrDefault((string)c.Request.RouteValues["sha"]!) ?? throw new No(404, "no_such_file", "there is no such file");
            return null;
        });
        if (data == null) return;
        c.Response.ContentType = "application/octet-stream";
        await c.Response.Body.WriteAsync(data);
    }

    // ------------------------------------------------------------------ worlds

    JsonObject WorldJson(World w) => new()
    {
        ["worldId"] = w.Id, ["gameId"] = w.GameId, ["name"] = w.Name, ["owner"] = Who(accounts.GetValueOrDefault(w.Owner) ?? new Account { Id = w.Owner }),
        ["members"] = Array(w.Members.Where(accounts.ContainsKey).Select(id => Who(accounts[id]))),
        ["createdAt"] = w.Created, ["lastPlayedAt"] = w.LastPlayed,
    };

    public JsonObject Worlds(Account me) => new() { ["worlds"] = Array(worlds.Values.Where(w => w.Members.Contains(me.Id)).Select(w => WorldJson(w))) };

    public JsonObject NewWorld(Account me, JsonObject b)
    {
        var lv = Level(Str(b, "gameId"), me);
        var v = Standing(lv);
        if (v is not { Stays: true }) throw new No(409, "not_a_world", "this level keeps no world: its card does not say stays = true");
        var w = new World { Id = Random("wld_", 16), GameId = lv.Id, Name = Str(v.Card, "name") ?? lv.Name, Owner = me.Id, Created = Now };
        w.Members.Add(me.Id);
        worlds[w.Id] = w;
        return new JsonObject { ["world"] = WorldJson(w) };
    }

    /// <summary>A game server's open, read, write or close of a world it holds the lease of.</summary>
    public JsonObject WorldCall(string? id, string? op, JsonObject b)
    {
        var w = worlds.GetValueOrDefault(id ?? "") ?? throw new No(404, "no_such_world", "there is no such world");
        if (op == "open")
        {
            string? server = Str(b, "serverId");
            if (w.Lease != null && w.LeaseUntil > Now && w.Holder != server)
                throw new No(409, "held", "another game server holds the world", new JsonObject { ["holder"] = w.Holder });
            (w.Lease, w.Holder, w.LeaseUntil, w.Pending) = (Random("lease_", 24), server, Now + LeaseSeconds, null);
            return new JsonObject
            {
                ["lease"] = new JsonObject { ["token"] = w.Lease, ["expiresAt"] = w.LeaseUntil }, ["seq"] = w.Seq,
                ["index"] = Array(w.Parts.Select(p => new JsonObject { ["key"] = p.Key, ["seq"] = p.Value.Seq, ["bytes"] = p.Value.Data.Length, ["sha256"] = p.Value.Sha })),
                ["world"] = new JsonObject { ["worldId"] = w.Id, ["gameId"] = w.GameId, ["name"] = w.Name },
            };
        }
        if (w.Lease == null || w.Lease != Str(b, "lease") || w.LeaseUntil <= Now) throw new No(409, "lease_lost", "the world's lease is not this server's");
        w.LeaseUntil = Now + LeaseSeconds;
        switch (op)
        {
            case "read":
                var parts = new JsonArray();
                var missing = new JsonArray();
                var left = new JsonArray();
                long size = 0;
                foreach (var key in Strings(b, "keys"))
                {
                    if (!w.Parts.TryGetValue(key, out var part)) missing.Add(key);
                    else if (size > 32L << 20) left.Add(key);
                    else
                    {
                        parts.Add(new JsonObject { ["key"] = key, ["data"] = Convert.ToBase64String(part.Data) });
                        size += part.Data.Length;
                    }
                }
                return new JsonObject { ["parts"] = parts, ["missing"] = missing, ["left"] = left };
            case "write":
                long seq = Long(b, "seq");
                if (w.Pending == null || w.PendingSeq != seq)
                {
                    if (seq <= w.Seq) throw new No(409, "old_seq", "the world holds a newer checkpoint", new JsonObject { ["seq"] = w.Seq });
                    (w.Pending, w.PendingSeq) = (new(), seq);
                }
                foreach (var p in Objects(b, "parts"))
                {
                    byte[] data;
                    try { data = Convert.FromBase64String(Str(p, "data") ?? "?"); }
                    catch (FormatException) { throw new No(400, "bad_part", "a part's data is not base64"); }
                    if (Str(p, "key") is not string key || Sha(data) != Str(p, "sha256")?.ToLowerInvariant()) throw new No(400, "bad_part", "a part is not what its sha256 says");
                    w.Pending.Add((key, data, Sha(data)));
                }
                if (!Bool(b, "more"))
                {
                    foreach (var (key, data, sha) in w.Pending) w.Parts[key] = (seq, data, sha);
                    foreach (var key in Strings(b, "gone")) w.Parts.Remove(key);
                    (w.Seq, w.Pending) = (seq, null);
                }
                return new JsonObject { ["seq"] = w.Seq, ["bytes"] = w.Parts.Values.Sum(p => (long)p.Data.Length) };
            case "close":
                (w.Lease, w.Holder, w.Pending) = (null, null, null);
                return new JsonObject();
        }
        throw new No(404, "no_such_call", "a world is opened, read, written or closed");
    }
}
