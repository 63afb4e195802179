using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Core;

namespace Vellevan.Lobby
{
    /// <summary>
    /// The player side of the lobby service. An account is an id and secret this device keeps
    /// and a nickname the player chose.
    ///
    /// Every operation has one shape. It answers the body it read from the service, or the error the
    /// service sent with its HTTP status as the reason, or it could not reach the service at all and
    /// says so.
    /// </summary>
    public sealed class LobbyClient : IDisposable
    {
        public const string AccountKey = "lobby.account";
        public const string SecretKey = "lobby.secret";
        public const string NicknameKey = "lobby.nickname";

        // How long this client will wait for an answer, after which it stops waiting and says so.
        // An ordinary call gets the shortest limit; creating an account and a `start` get longer ones.
        private static readonly TimeSpan CallLimit = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan AccountLimit = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan StartLimit = TimeSpan.FromSeconds(75);

        /// <summary>
        /// With the HttpClient's own timeout switched off, each call is bounded only by its own
        /// limit timer.
        /// </summary>
        private readonly HttpClient http =
            new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        private readonly string url;
        private readonly IKeep keep;

        /// <summary>
        /// These fields are volatile because the network tasks read and write them off the polling
        /// thread.
        /// </summary>
        private volatile string session;
        private volatile string savedId;
        private volatile string savedSecret;

        private LiveLink live;
        private string lastTicket;
        private long clockOffset;     // the service clock minus this machine's

        public Action<string> Trace;

        public LobbyClient(string backendUrl, IKeep keep)
        {
            // Trailing slashes are trimmed so that the leading slash in each path gives exactly
            // one separator. A null URL becomes "".
            url = (backendUrl ?? "").TrimEnd('/');
            this.keep = keep;
            savedId = keep.Get(AccountKey);
            savedSecret = keep.Get(SecretKey);
            AccountId = savedId;
            Nickname = keep.Get(NicknameKey);
        }

        public string Url => url;

        public string AccountId { get; private set; }

        public string Nickname { get; private set; }

        public bool HasAccount =>
            !string.IsNullOrEmpty(savedId) && !string.IsNullOrEmpty(savedSecret);

        public bool SignedIn => session != null;

        public PartyView Party { get; private set; }

        public readonly List<Invite> Invites = new List<Invite>();
        public readonly List<Friend> Friends = new List<Friend>();
        public readonly List<Who> Incoming = new List<Who>();
        public readonly List<Who> Outgoing = new List<Who>();
        public readonly List<ModeCard> Modes = new List<ModeCard>();

        public readonly List<WorldEntry> Worlds = new List<WorldEntry>();

        public WalletView Wallet { get; private set; }

        public LiveState Live { get; private set; }
        public string LiveProblem { get; private set; }
        public bool Greeted { get; private set; }
        public MatchTicket Ticket { get; private set; }

        /// <summary>Why the last start was refused, as the service pushed it.</summary>
        public string StartRefused { get; private set; }

        /// <summary>How many start refusals have been heard.</summary>
        public int StartRefusals { get; private set; }

        /// <summary>The game controller watches this: it rebuilds its menu when it moves.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// Service time in Unix seconds, used to judge invite expiry against the service's own
        /// clock.
        /// </summary>
        public long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + clockOffset;

        /// <summary>Call from Update: this is where live events and finished calls are delivered.</summary>
        public void Poll()
        {
            // Everything queued, from call handlers to live events, runs here on the polling
            // thread, in the order it was queued.
            while (inbox.TryDequeue(out Action run))
                run();
            // Expired invites go on every Poll. An invite whose ExpiresAt equals Now already
            // counts as expired. Version only moves when at least one was removed.
            if (Invites.Count > 0 && Invites.RemoveAll(i => i.ExpiresAt <= Now) > 0)
                Version++;
        }

        /// <summary>Hands over the ticket to start with (once), and remembers it as handled.</summary>
        public MatchTicket TakeTicket()
        {
            // Clearing Ticket and recording lastTicket together means the next Offer of the same
            // ticket string is dropped. A null ticket leaves lastTicket as it was.
            MatchTicket matchTicket = Ticket;
            Ticket = null;
            if (matchTicket != null)
                lastTicket = matchTicket.Ticket;
            return matchTicket;
        }

        // ------------------------------------------------------------------ account

        public Task<Reply> Health() => Call("GET", "/health", asPlayer: false);

        public Task<Reply> CreateAccount(string nickname) =>
            Call("POST", "/accounts", Body("nickname", nickname ?? ""), r =>
            {
                if (!r.Ok)
                    return;
                Remember(LobbyJson.Str(r.Body, "accountId"), LobbyJson.Str(r.Body, "secret"),
                         LobbyJson.Str(r.Body, "nickname"));
                // The token comes with the new account, so no separate sign-in is needed
                // afterwards.
                session = LobbyJson.Str(r.Body, "token");
            }, false, AccountLimit);

        /// <summary>
        /// Trades the saved credentials for a session. When they are refused the account is gone,
        /// so the device forgets it too, because keeping them would only produce the same refusal
        /// forever.
        /// </summary>
        public Task<Reply> SignIn()
        {
            if (!HasAccount)
                return Refused("no_account", "there is no account on this device");
            return Call("POST", "/sessions", SessionBody(), r =>
            {
                if (r.Ok)
                {
                    session = LobbyJson.Str(r.Body, "token");
                    // The service's nickname wins, and it is saved only when one is known.
                    Nickname = LobbyJson.Str(r.Body, "nickname") ?? Nickname;
                    if (Nickname != null)
                    {
                        keep.Set(NicknameKey, Nickname);
                        keep.Save();
                    }
                }
                else if (r.Status == 401)
                {
                    Forget();
                }
            }, false);
        }

        public Task<Reply> DeleteAccount() =>
            Call("DELETE", "/accounts/me", null, r =>
            {
                if (!r.Ok)
                    return;
                // The link stops before Forget clears the session, so no queued event from it can
                // bring the old account back.
                StopLive();
                Forget();
            });

        public void Forget()
        {
            keep.Delete(AccountKey);
            keep.Delete(SecretKey);
            keep.Delete(NicknameKey);
            keep.Save();
            // Clearing these makes HasAccount false at once, so Send and Renew stop renewing with
            // the deleted credentials.
            savedId = savedSecret = null;
            session = null;
            Nickname = null;
            AccountId = null;
            Party = null;
            Invites.Clear();
            Friends.Clear();
            Incoming.Clear();
            Outgoing.Clear();
            Version++;
        }

        private void Remember(string id, string secret, string nickname)
        {
            // Missing values are stored as empty strings; HasAccount treats those the same as
            // absent.
            keep.Set(AccountKey, id ?? "");
            keep.Set(SecretKey, secret ?? "");
            keep.Set(NicknameKey, nickname ?? "");
            keep.Save();
            savedId = id;
            savedSecret = secret;
            AccountId = id;
            Nickname = nickname;

            Version++;
        }

        private string SessionBody()
        {
            StringBuilder text = new StringBuilder("{\"accountId\":");
            Json.Quote(text, savedId ?? "");
            text.Append(",\"secret\":");
            Json.Quote(text, savedSecret ?? "");
            return text.Append('}').ToString();
        }

        // ------------------------------------------------------------------ friends

        public Task<Reply> LoadFriends() =>
            Call("GET", "/friends", null, r =>
            {
                if (!r.Ok)
                    return;
                Friends.Clear();
                foreach (Dictionary<string, object> row in LobbyJson.Objects(r.Body, "friends"))
                    Friends.Add(LobbyJson.Friend(row));
                Incoming.Clear();
                foreach (Dictionary<string, object> row in LobbyJson.Objects(r.Body, "incoming"))
                    Incoming.Add(LobbyJson.Who(row));
                Outgoing.Clear();
                foreach (Dictionary<string, object> row in LobbyJson.Objects(r.Body, "outgoing"))
                    Outgoing.Add(LobbyJson.Who(row));
                Version++;
            });

        public Task<Reply> AskFriend(string nickname) =>
            Call("POST", "/friends/requests", Body("nickname", (nickname ?? "").Trim()), r =>
            {
                if (!r.Ok)
                    return;
                Who who = LobbyJson.Who(LobbyJson.Obj(r.Body, "account"));
                // The entry is added early only when the service says "requested" and it is not
                // already there. The reload that follows brings the full truth.
                if (who != null && LobbyJson.Str(r.Body, "status") == "requested" &&
                    Outgoing.Exists(w => w.AccountId == who.AccountId) == false)
                    Outgoing.Add(who);
                Version++;
                LoadFriends();
            });

        public Task<Reply> AcceptFriend(string accountId) =>
            Call("POST", $"/friends/requests/{Uri.EscapeDataString(accountId ?? "")}/accept", null,
                r =>
                {
                    if (!r.Ok)
                        return;
                    // The local lists are trimmed right away so the panel updates before
                    // LoadFriends answers.
                    Incoming.RemoveAll(w => w.AccountId == accountId);
                    Version++;
                    LoadFriends();
                });

        public Task<Reply> DeclineFriend(string accountId) =>
            Call("DELETE", $"/friends/requests/{Uri.EscapeDataString(accountId ?? "")}", null, r =>
            {
                if (!r.Ok)
                    return;
                Incoming.RemoveAll(w => w.AccountId == accountId);
                Outgoing.RemoveAll(w => w.AccountId == accountId);
                Version++;
            });

        public Task<Reply> RemoveFriend(string accountId) =>
            Call("DELETE", $"/friends/{Uri.EscapeDataString(accountId ?? "")}", null, r =>
            {
                if (!r.Ok)
                    return;
                Friends.RemoveAll(f => f.AccountId == accountId);
                Version++;
            });

        public Task<Reply> AskMakerCode() => Call("POST", "/maker-code");

        // ------------------------------------------------------------------ wallet

        public Task<Reply> LoadWallet() =>
            Call("GET", "/wallet", null, r =>
            {
                if (!r.Ok)
                    return;
                Wallet = LobbyJson.Wallet(r.Body);
                Version++;
            });

        /// <summary>
        /// Older lines, appended to what is already loaded, as long as the wallet they extend is
        /// still the one shown.
        /// </summary>
        public Task<Reply> LoadOlderWalletLines()
        {
            WalletView view = Wallet;
            // With nothing shown, no more lines flagged, or no lines to anchor the cursor, the
            // call is refused locally and never sent.
            if (view == null || !view.More || view.Lines.Count == 0)
                return Refused("no_more", "there are no older lines");
            // The last line loaded is the oldest, so its Seq is the cursor for the next, older
            // page.
            long oldest = view.Lines[view.Lines.Count - 1].Seq;
            return Call("GET", $"/wallet/lines?before={oldest}", null, r =>
            {
                // The lines are appended only if Wallet is still the same object. A LoadWallet
                // that lands in the meantime replaces it, and then this page is dropped.
                if (!r.Ok || Wallet != view)
                    return;
                foreach (Dictionary<string, object> row in LobbyJson.Objects(r.Body, "lines"))
                    view.Lines.Add(LobbyJson.WalletLine(row));
                view.More = LobbyJson.Bool(r.Body, "more");
                Version++;
            });
        }

        // ------------------------------------------------------------------ modes

        public Task<Reply> AskToolToken() => Call("POST", "/tool-token");

        public Task<Reply> LoadModes() =>
            Call("GET", "/modes?levels=1", null, r =>
            {
                if (!r.Ok)
                    return;
                Modes.Clear();
                foreach (Dictionary<string, object> row in LobbyJson.Objects(r.Body, "modes"))
                    Modes.Add(LobbyJson.Card(row));
                // Sorted by name, then by id, with ordinal comparison, so the order is stable when
                // modes share a name.
                Modes.Sort((a, b) => a.Name != b.Name
                    ? string.CompareOrdinal(a.Name, b.Name)
                    : string.CompareOrdinal(a.Id, b.Id));
                Version++;
            });

        // ------------------------------------------------------------------ party

        public Task<Reply> LoadParty() => Call("GET", "/party");

        public Task<Reply> InviteFriend(string accountId) =>
            Call("POST", "/party/invite", Body("accountId", accountId));

        public Task<Reply> DeclineInvite(string fromAccountId) =>
            Call("DELETE", $"/party/invites/{Uri.EscapeDataString(fromAccountId ?? "")}");

        public Task<Reply> JoinFriend(string accountId) =>
            Call("POST", "/party/join", Body("accountId", accountId));

        public Task<Reply> Leave() => Call("POST", "/party/leave");

        public Task<Reply> PickMode(string modeId, IDictionary<string, object> options)
        {
            StringBuilder text = new StringBuilder("{\"modeId\":");
            Json.Quote(text, modeId ?? "");
            text.Append(",\"options\":{");
            bool first = true;
            if (options != null)
                foreach (KeyValuePair<string, object> o in options)
                {
                    // Entries are joined with commas. Null options produce an empty object.
                    if (first == false)
                        text.Append(',');
                    first = false;
                    Json.Quote(text, o.Key);
                    text.Append(':');
                    LobbyJson.Value(text, o.Value);
                }
            text.Append("}}");
            return Call("POST", "/party/mode", text.ToString());
        }

        public Task<Reply> Accept(bool accept)
        {
            PartyMode mode = Party?.Mode;
            // Without a mode picked, the call is refused locally with status 409, in the same
            // shape as a service refusal.
            if (mode == null)
                return Refused("no_mode", "the leader has not picked a mode");
            // The pick number is the player's own handle on what they were offered.
            return Call("POST", "/party/accept",
                "{\"accept\":" + (accept ? "true" : "false") + ",\"pick\":" +
                Json.Number(mode.Pick) + "}");
        }

        /// <summary>Team "a" or "b", or "" to step up off a seat you no longer want.</summary>
        public Task<Reply> Sit(string team) => Call("POST", "/party/seat", Body("team", team));

        /// <summary>The leader's call. Team null puts the seat back where the roster first found it.</summary>
        public Task<Reply> SeatOther(string accountId, string team)
        {
            StringBuilder text = new StringBuilder("{\"team\":");
            // An explicit JSON null is sent for a null team, not an empty string, because the two
            // mean different things to the service.
            if (team == null)
                text.Append("null");
            else
                Json.Quote(text, team);
            text.Append(",\"accountId\":");
            Json.Quote(text, accountId ?? "");
            return Call("POST", "/party/seat", text.Append('}').ToString());
        }

        public Task<Reply> Shuffle() => Call("POST", "/party/shuffle");

        public Task<Reply> Start() => Call("POST", "/party/start", null, null, true, StartLimit);

        /// <summary>Asks the service for a fresh ticket to start with.</summary>
        public Task<Reply> NewTicket() => Call("POST", "/party/ticket");

        public Task<Reply> Return() => Call("POST", "/party/return");

        // ------------------------------------------------------------------ worlds

        /// <summary>The worlds the service lists for this account.</summary>
        public Task<Reply> LoadWorlds() =>
            Call("GET", "/worlds", asPlayer: true, then: r =>
            {
                if (!r.Ok)
                    return;
                Worlds.Clear();
                foreach (Dictionary<string, object> row in LobbyJson.Objects(r.Body, "worlds"))
                {
                    WorldEntry entry = LobbyJson.World(row);
                    if (entry != null)
                        Worlds.Add(entry);
                }
                Version++;
            });

        /// <summary>Makes a world, then loads the worlds and the modes again.</summary>
        public Task<Reply> NewWorld(string gameId) =>
            Call("POST", "/worlds", Body("gameId", gameId ?? ""), r =>
            {
                if (!r.Ok)
                    return;
                LoadWorlds();
                LoadModes();
            });

        /// <summary>
        /// Any request at all, as the player. The typed helpers above cover the known routes; this
        /// reaches the rest through the same wire.
        /// </summary>
        public Task<Reply> Ask(string method, string path, string json = null,
            TimeSpan? limit = null, CancellationToken cancel = default) =>
            Send(method, path, json, true, limit ?? CallLimit, cancel);

        // ------------------------------------------------------------------ files

        /// <summary>
        /// Takes a file's bytes whole, capped at <paramref name="most"/> bytes. A refused session
        /// is renewed and the download tried once more.
        /// </summary>
        public async Task<(Reply, byte[])> Fetch(string path, long most, TimeSpan limit, CancellationToken cancel)
        {
            int attempt = 0;
            while (true)
            {
                using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token, cancel);
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url + path);
                timer.CancelAfter(limit);
                string token = session;
                if (token != null)
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                try
                {
                    using HttpResponseMessage response = await http
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timer.Token)
                        .ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    // Only 200 counts as a download. Any other status, 2xx ones included, is read
                    // as a refusal.
                    if (status != 200)
                    {
                        Reply refused = Read(status, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        // A 401 gets one renewal and one retry, whatever its reason. attempt stops
                        // a second renewal.
                        if (attempt == 0 && status == 401 && await Renew(cancel).ConfigureAwait(false))
                        { attempt++; continue; }
                        return (refused, null);
                    }
                    using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using MemoryStream copy = new MemoryStream();
                    byte[] buffer = new byte[65536];
                    int got;
                    while ((got = await stream.ReadAsync(buffer, 0, buffer.Length, timer.Token).ConfigureAwait(false)) > 0)
                    {
                        // The cap is checked before each chunk is written, so the copy never grows
                        // past the limit. For example, with most 100000, chunks of 65536 and then
                        // 65536 stop at the second chunk. A file of exactly most bytes is
                        // accepted.
                        if (copy.Length + got > most)
                            return (NotReached("the file is bigger than its list says", "too_big"), null);
                        copy.Write(buffer, 0, got);
                    }
                    return (new Reply { Status = 200 }, copy.ToArray());
                }
                catch (OperationCanceledException) when (!stopping.IsCancellationRequested &&
                                                         !cancel.IsCancellationRequested)
                {
                    return (NotReached($"the lobby did not answer within {limit.TotalSeconds:0} seconds", "timeout"), null);
                }
                catch (OperationCanceledException)
                {
                    return (NotReached("the call was stopped", "stopped"), null);
                }
                catch (Exception ex)
                {
                    return (NotReached("the lobby cannot be reached: " + ex.GetBaseException().Message,
                        "unreachable"), null);
                }
            }
        }

        /// <summary>A file, stored whole: octet-stream body, PUT.</summary>
        public async Task<Reply> Put(string path, byte[] bytes, TimeSpan limit, CancellationToken cancel)
        {
            int attempt = 0;
            while (true)
            {
                using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token, cancel);
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, url + path);
                timer.CancelAfter(limit);
                // The same byte array is wrapped again on each attempt, because the request from
                // the first attempt has already been disposed.
                request.Content = new ByteArrayContent(bytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // With Expect: 100-continue turned off, the body goes out at once rather than
                // waiting for the service to ask for it.
                request.Headers.ExpectContinue = false;
                string token = session;
                if (token != null)
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                try
                {
                    using HttpResponseMessage response = await http.SendAsync(request, timer.Token).ConfigureAwait(false);
                    Reply reply = Read((int)response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // Like Fetch, any 401 on the first attempt leads to a renewal, unlike Send,
                    // which looks at the reason first.
                    if (attempt == 0 && reply.Status == 401 && await Renew(cancel).ConfigureAwait(false))
                    { attempt++; continue; }
                    return reply;
                }
                catch (OperationCanceledException) when (!stopping.IsCancellationRequested &&
                                                         !cancel.IsCancellationRequested)
                { return NotReached($"the lobby did not answer within {limit.TotalSeconds:0} seconds", "timeout"); }
                catch (OperationCanceledException)
                { return NotReached("the call was stopped", "stopped"); }
                catch (Exception ex)
                { return NotReached("the lobby cannot be reached: " + ex.GetBaseException().Message, "unreachable"); }
            }
        }

        /// <summary>
        /// Trades the saved credentials for a fresh session after a 401, so the file calls can
        /// try once more.
        /// </summary>
        private async Task<bool> Renew(CancellationToken cancel)
        {
            // Only the account id is checked here; SessionBody sends an empty secret when none is
            // held.
            if (string.IsNullOrEmpty(savedId))
                return false;
            Reply renewed = await SendOnce("POST", "/sessions", SessionBody(), asPlayer: false,
                CallLimit, cancel).ConfigureAwait(false);
            if (!renewed.Ok)
                return false;
            // The new session is stored before the retry builds its request, which reads session
            // again.
            session = LobbyJson.Str(renewed.Body, "token");
            return true;
        }

        // ------------------------------------------------------------------ calling in

        /// <summary>Starts the live link once, when signed in (a second call is a no-op).</summary>
        public void GoLive()
        {
            if (live != null || session == null)
                return;
            string ws = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "wss://" + url.Substring(8)
                : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? "ws://" + url.Substring(7)
                    : url;
            string address = ws + "/live";
            LiveLink link = null;
            link = new LiveLink(
                cancel => Send("POST", "/live-token", null, true, CallLimit, cancel),
                address,
                text => inbox.Enqueue(() =>
                {
                    // The link checks itself against the current one when the event runs, so a
                    // message from a link already replaced or stopped is dropped.
                    if (live == link)
                        Heard(text);
                }),
                (state, why) => inbox.Enqueue(() =>
                {
                    // A stopped link has told us all it knows, late or not: its goodbye must not
                    // retract the sign-out that stopped it.
                    if (live != link)
                        return;
                    Live = state;
                    LiveProblem = why;
                    // Greeted is true only while the link is open. Once it drops, TakesReply
                    // accepts replies about other parties again until the next hello.
                    if (state != LiveState.Open)
                        Greeted = false;
                    Trace?.Invoke($"live: {state}{(why != null ? ": " + why : "")}");
                    Version++;
                }));
            // Once live is set, further GoLive calls return early. StopLive clears it, and only
            // then can a new link start.
            live = link;
            link.Start();
        }

        /// <summary>Drops the live link.</summary>
        public void Reconnect() => live?.Drop();

        public void StopLive()
        {
            live?.Stop();
            // After this, live is null, so any state change or message still queued from the old
            // link fails its live == link check.
            live = null;
            Live = LiveState.Off;
            Greeted = false;
            Version++;
        }

        internal void Heard(string text)
        {
            Dictionary<string, object> message;
            // A text that fails to parse is dropped silently, and nothing is traced or versioned
            // for it.
            try { message = Json.Parse(text) as Dictionary<string, object>; }
            catch (FormatException) { return; }
            string kind = LobbyJson.Str(message, "type");
            switch (kind)
            {
                case "hello":
                    Greeted = true;
                    // What the service keeps, of this account as it stands: the invites that waited
                    // here, so a player coming back to the tool finds them rather than only the next
                    // party change; its own clock, so an invite's expiry is judged by one clock.
                    clockOffset = LobbyJson.Long(message, "now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()) -
                                  DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    AccountId = LobbyJson.Str(message, "accountId") ?? AccountId;
                    Nickname = LobbyJson.Str(message, "nickname") ?? Nickname;
                    // The party in a hello still goes through TakesLive, so a hello cannot roll
                    // back a newer party already held.
                    PartyView first = LobbyJson.Party(LobbyJson.Obj(message, "party"));
                    if (TakesLive(first))
                        Party = first;
                    // A hello's invite list replaces the one held. Rows without a sender id are
                    // skipped.
                    TakeInvites(LobbyJson.List(message, "invites"));
                    LoadFriends();
                    LoadWallet();
                    break;
                case "wallet":
                    if (Wallet != null)
                        LobbyJson.TakeWallet(Wallet, message);
                    LoadWallet();
                    break;
                case "party":
                    // Only the next move may move the lobby: an old one arriving late is ignored, and
                    // the next LoadParty puts the truth back if this client ever fell behind.
                    PartyView moved = LobbyJson.Party(LobbyJson.Obj(message, "party"));
                    if (TakesLive(moved))
                        Party = moved;
                    break;
                case "match":
                    Offer(LobbyJson.Ticket(LobbyJson.Obj(message, "match")));
                    break;
                case "invite":
                    Invite invitation = LobbyJson.Invite(message);
                    // Each sender has at most one invite; a new one from the same account replaces
                    // the old.
                    Invites.RemoveAll(i => i.From.AccountId == invitation.From.AccountId);
                    Invites.Add(invitation);
                    break;
                case "friends":
                    // The directory's word that a friendship changed on some other desk than this one:
                    // which event, and who from.
                    Who about = LobbyJson.Who(LobbyJson.Obj(message, "account"));
                    if (about != null)
                        FriendNews(LobbyJson.Str(message, "event"), about);
                    LoadFriends();
                    break;
                case "presence":
                    Friend kept = Friends.Find(f => f.AccountId == LobbyJson.Str(message, "accountId"));
                    if (kept != null)
                    {
                        Dictionary<string, object> presence = LobbyJson.Obj(message, "presence");
                        // A presence without a state reads as offline and its party size as 0.
                        // Presence for someone not in Friends is ignored.
                        kept.State = LobbyJson.Str(presence, "state") ?? "offline";
                        kept.PartySize = LobbyJson.Int(presence, "partySize", 0);
                    }
                    break;
                case "start_refused":
                    // The words a start can be refused with, so the leader is told what is
                    // wrong instead of being asked to start again.
                    StartRefused = LobbyJson.Str(message, "kind") ?? LobbyJson.Str(message, "reason") ?? "";
                    StartRefusals++;
                    break;
                // Unknown kinds return before the trace and the Version bump, so the menu is not
                // rebuilt for them.
                default:
                    return;
            }
            Trace?.Invoke("heard: " + kind);
            Version++;
        }

        private void TakeInvites(List<object> list)
        {
            Invites.Clear();
            foreach (object row in list)
            {
                if (row is Dictionary<string, object> item && LobbyJson.Invite(item) is Invite invite &&
                    invite.From.AccountId.Length > 0)
                    Invites.Add(invite);
            }
        }

        /// <summary>A directory event moves the cached rows, so the panel never waits for a reload.</summary>
        private void FriendNews(string kind, Who who)
        {
            switch (kind)
            {
                case "request":
                    // Events are idempotent: adding checks for an existing entry and removal
                    // tolerates absence, so a repeat of the same event changes nothing.
                    if (!Incoming.Exists(w => w.AccountId == who.AccountId))
                        Incoming.Add(who);
                    break;
                case "accepted":
                    Incoming.RemoveAll(w => w.AccountId == who.AccountId);
                    Outgoing.RemoveAll(w => w.AccountId == who.AccountId);
                    if (!Friends.Exists(f => f.AccountId == who.AccountId))
                        Friends.Add(new Friend { AccountId = who.AccountId, Nickname = who.Nickname });
                    break;
                case "removed":
                    Incoming.RemoveAll(w => w.AccountId == who.AccountId);
                    Outgoing.RemoveAll(w => w.AccountId == who.AccountId);
                    Friends.RemoveAll(f => f.AccountId == who.AccountId);
                    break;
            }
        }

        /// <summary>The ticket a start comes with, and only a ticket that is not already in hand.</summary>
        private void Offer(MatchTicket ticket)
        {
            // A ticket equal to the one handed out by TakeTicket, or to the one already waiting,
            // is ignored. A repeated push or reply therefore never starts the same match twice.
            if (ticket == null || ticket.Ticket == lastTicket || ticket.Ticket == Ticket?.Ticket)
                return;
            Ticket = ticket;
        }

        // ------------------------------------------------------------------ the call itself

        /// <summary>
        /// The one shape every operation takes: the body it read, or the error the service sent with
        /// its HTTP status as the reason, or (reason "unreachable") a connection that did not happen.
        /// </summary>
        private Task<Reply> Call(string method, string path, string body = null, Action<Reply> then = null,
            bool asPlayer = true, TimeSpan? limit = null)
        {
            // RunContinuationsAsynchronously keeps whoever awaits this task from running inline
            // inside Poll, in the middle of draining the inbox.
            TaskCompletionSource<Reply> done = new TaskCompletionSource<Reply>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _ = Task.Run(async () =>
            {
                Reply reply;
                try
                {
                    reply = await Send(method, path, body, asPlayer, limit ?? CallLimit, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Send catches its own failures. This guards against anything thrown before
                    // it, and reports with reason "error".
                    reply = NotReached("the lobby call failed: " + ex.GetBaseException().Message, "error");
                }
                // The network work runs on the thread pool. The handler, Took and the result are
                // all deferred to Poll, so the lobby lists and Party are only touched on the
                // thread that calls Poll. The task does not complete until Poll runs.
                inbox.Enqueue(() =>
                {
                    try
                    {
                        Trace?.Invoke($"{method} {path}: {reply}");
                        then?.Invoke(reply);
                        Took(reply);
                    }
                    finally
                    {
                        // The result is set in finally, so an awaiting caller still finishes even
                        // when the handler or Took throws.
                        done.TrySetResult(reply);
                    }
                });
            });
            return done.Task;
        }

        /// <summary>Every answer may carry what changed: the party, the invites, a start.</summary>
        internal void Took(Reply r)
        {
            // The reply is judged by TakesReply, not TakesLive, so a late answer cannot switch the
            // player to another party once the link has greeted.
            PartyView moved = LobbyJson.Party(LobbyJson.Obj(r.Body, "party"));
            if (TakesReply(moved))
            {
                Party = moved;
                Version++;
            }
            // Only a body that actually has the "invites" key replaces the invite list. An absent
            // key leaves the list alone, while an empty array clears it.
            if (r.Body.ContainsKey("invites"))
            {
                TakeInvites(LobbyJson.List(r.Body, "invites"));
                Version++;
            }
            // Offer drops a ticket already handled or already waiting, but Version moves whenever
            // a ticket object is present.
            if (LobbyJson.Ticket(LobbyJson.Obj(r.Body, "match")) is MatchTicket ticket)
            {
                Offer(ticket);
                Version++;
            }
        }

        /// <summary>
        /// Only the next move may replace a party we hold. The pushes and replies are separate
        /// connections and can arrive out of order, and a party is a whole picture rather than a
        /// patch, so an old one would undo everything since. The revision numbers answer it: the
        /// larger number has seen what came before.
        /// </summary>
        private bool Named(PartyView offered) =>
            Party != null && Party.Id != null && offered.Id != null;

        /// <summary>What is pushed: a move we have not reached is ours to take, an old one is not.</summary>
        private bool TakesLive(PartyView offered)
        {
            if (offered == null)
                return false;
            // A different party, or one that cannot be compared, is always taken from a push. Only
            // the same party id is held to a higher revision. For example, held rev 7 takes a push
            // of rev 8 but drops a push of rev 7 or 6.
            if (!Named(offered) || offered.Id != Party.Id)
                return true;
            return offered.Rev > Party.Rev;
        }

        /// <summary>
        /// What a CALL answers with. On the same party it is subject to being late exactly like a
        /// push, because it rides its own connection too, so only a newer revision is taken. An
        /// answer on a different party is taken only while the live link has not greeted us.
        /// </summary>
        private bool TakesReply(PartyView offered)
        {
            if (offered == null)
                return false;
            if (Party == null)
                return true;
            // An equal revision is not taken, so a reply repeating what a push already delivered
            // changes nothing.
            if (Named(offered) && offered.Id == Party.Id)
                return offered.Rev > Party.Rev;
            // Once greeted, the live link is the authority on which party this player is in. A
            // reply naming another party, or an unnamed one, is then ignored.
            return !Greeted;
        }

        /// <summary>
        /// Local refusals use 409 so that callers handle them like a conflict reported by the
        /// service.
        /// </summary>
        private static Task<Reply> Refused(string reason, string error) =>
            Task.FromResult(new Reply { Status = 409, Reason = reason, Error = error });

        /// <summary>
        /// Sends a call, and when the session it carried has expired or was refused, trades the
        /// account's own credentials for a fresh one and tries once more, so the player never sees
        /// "session expired" from a game that kept them signed in.
        /// </summary>
        private async Task<Reply> Send(string method, string path, string body, bool asPlayer,
            TimeSpan limit, CancellationToken cancel)
        {
            Reply first = await SendOnce(method, path, body, asPlayer, limit, cancel).ConfigureAwait(false);
            // Renewal happens only for a player call whose 401 names an expired or bad token, and
            // only when this device still holds an account id. A 401 with any other reason goes
            // back as it came.
            if (asPlayer && first.Status == 401 && first.Reason is "token_expired" or "bad_token" &&
                !string.IsNullOrEmpty(savedId))
            {
                // Renewal itself goes out without the player's token and never retries, so a
                // refused renewal cannot loop. The caller then sees the original 401, not the
                // renewal's answer.
                Reply renewed = await SendOnce("POST", "/sessions", SessionBody(), false, CallLimit,
                    cancel).ConfigureAwait(false);
                if (!renewed.Ok)
                    return first;
                session = LobbyJson.Str(renewed.Body, "token");
                // The retry reads the session again in SendOnce, so it carries the token just
                // stored. This is the only second attempt.
                first = await SendOnce(method, path, body, asPlayer, limit, cancel)
                    .ConfigureAwait(false);
            }
            return first;
        }

        private async Task<Reply> SendOnce(string method, string path, string body, bool asPlayer,
            TimeSpan limit, CancellationToken cancel)
        {
            using CancellationTokenSource timer = CancellationTokenSource.CreateLinkedTokenSource(
                stopping.Token, cancel);
            using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url + path);
            timer.CancelAfter(limit);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            string token = session;
            if (asPlayer && token != null)
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            try
            {
                using HttpResponseMessage response = await http.SendAsync(request, timer.Token)
                    .ConfigureAwait(false);
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Read((int)response.StatusCode, text);
            }
            catch (OperationCanceledException) when (!stopping.IsCancellationRequested &&
                                                     !cancel.IsCancellationRequested)
            {
                return NotReached($"the lobby did not answer within {limit.TotalSeconds:0} seconds", "timeout");
            }
            catch (OperationCanceledException)
            {
                return NotReached("the call was stopped", "stopped");
            }
            catch (Exception ex)
            {
                return NotReached("the lobby cannot be reached: " + ex.GetBaseException().Message, "unreachable");
            }
        }

        /// <summary>Codes travel with their HTTP status, so the caller is never left to guess.</summary>
        private static Reply Read(int status, string text)
        {
            Reply reply = new Reply { Status = status };
            try
            {
                // A body that does not parse, or is not an object, leaves Body unset; the status
                // alone still decides Ok.
                if (Json.Parse(text) is Dictionary<string, object> body)
                    reply.Body = body;
            }
            catch (FormatException)
            {
            }
            if (!reply.Ok)
            {
                // A missing error text or reason falls back to the status. For example, a bare 503
                // gives the reason "http_503".
                reply.Error = LobbyJson.Str(reply.Body, "error") ?? $"the lobby answered with an error ({status})";
                reply.Reason = LobbyJson.Str(reply.Body, "reason") ?? "http_" + status;
                // The service names whom a refusal is waiting on, so the screen can say which
                // names rather than only how many.
                foreach (object row in LobbyJson.List(reply.Body, "waitingFor"))
                    if (row is string name)
                        reply.WaitingFor.Add(name);
            }
            return reply;
        }

        /// <summary>
        /// Status 0 marks a call that got no HTTP answer at all.
        /// </summary>
        private static Reply NotReached(string error, string reason) =>
            new Reply { Status = 0, Error = error, Reason = reason };

        private static string Body(string key, string value)
        {
            StringBuilder text = new StringBuilder("{");
            Json.Quote(text, key);
            text.Append(':');
            // A null value becomes JSON null rather than an empty string.
            if (value == null)
                text.Append("null");
            else
                Json.Quote(text, value);
            return text.Append('}').ToString();
        }

        public void Dispose()
        {
            StopLive();
            // The stop token is cancelled before the client is disposed, so calls in flight report
            // "stopped".
            stopping.Cancel();
            http.Dispose();
        }
    }
}
