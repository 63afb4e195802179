using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Vellevan.Core;

namespace Vellevan.Server
{
    /// <summary>
    /// The game server's standing connection to the backend: a WebSocket on which it announces what
    /// it is (its identifier and the starters it has), receives games and levels to check, gives
    /// starters, ends the rooms of a game's old version and opens levels for rooms.
    ///
    /// Checks are matched to answers by the frame's <c>id</c>, so they may come back in any order.
    /// Several may be running at once (two at most) and a few more may wait briefly; past that a
    /// check is answered busy.
    ///
    /// The connection is kept by a thread of its own (<see cref="Start"/>), which connects again,
    /// waiting longer each time, whenever the link drops or falls silent.
    /// </summary>
    public sealed partial class Hub
    {
        public static TimeSpan PingEvery = TimeSpan.FromSeconds(20);
        public static TimeSpan Silence = TimeSpan.FromSeconds(65);      // anything heard from the backend counts as life
        public static double[] Waits = { 1, 2, 4, 8, 15, 30, 60 };      // waiting between tries, lengthening to a minute: never giving up
        // A handshake the backend does not complete is given up on after this long.
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
        // A frame not sent inside this time is given up on: the connection is taken for lost and made again.
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

        public const int MostMessageBytes = 2 * 1024 * 1024;
        public const int MostChecks = 2;
        public const int MostWaiting = 6;               // beyond those running, a check waits briefly; past this, a player's check is busy at once
        public const double LongestWait = 4;            // and how long it waits before it too is answered busy
        const double Grace = 1.5;                       // the checker bounds itself; the hub adds a little
        const int CheckStack = 16 * 1024 * 1024;

        public static double LevelAnswerSeconds = 80;
        public static double LevelFetchSeconds = 75;
        public static double OpenSeconds = 55;          // A game being made ready, likewise: a busy answer beats an open that never arrives

        public const int MostLevelChecks = 2;
        public const int MostLevelWaiting = 8;
        public const double LongestLevelWait = 30;
        public const int MostFrameCharacters = 1000000; // a sanity limit on one frame, whatever it carries

        readonly Uri uri;
        readonly string key, serverId;
        readonly WorkshopSupport support;
        readonly GameServer server;
        readonly ILog log;

        Thread thread;
        volatile bool stopping;
        readonly object sendLock = new object();
        ClientWebSocket socket;
        readonly ManualResetEventSlim wake = new ManualResetEventSlim();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Random jitter = new Random();
        long lastHeard;
        string problem;
        readonly HashSet<string> unknownSeen = new HashSet<string>();

        /// <summary>
        /// Makes the hub's address from the backend's: <c>http</c> becomes <c>ws</c>, <c>https</c> becomes <c>wss</c>.
        /// </summary>
        public Hub(string backendUrl, string serverKey, string serverId, WorkshopSupport support, GameServer server, ILog log)
        {
            var combined = backendUrl.TrimEnd('/') + "/workshop/hub?server=" + Uri.EscapeDataString(serverId);
            if (combined.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) combined = "wss://" + combined.Substring(8);
            else if (combined.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) combined = "ws://" + combined.Substring(7);
            uri = new Uri(combined);
            key = serverKey;
            this.serverId = serverId;
            this.support = support;
            this.server = server;
            this.log = log;
        }

        /// <summary>Connections made, for the heartbeat's note.</summary>
        public int Connections => Volatile.Read(ref connections);
        /// <summary>Whether a connection to the backend is open right now.</summary>
        public bool Connected { get { var ws = socket; return ws != null && ws.State == WebSocketState.Open; } }

        /// <summary>Checks this game server has made an answer to, for the log.</summary>
        public int ChecksAnswered => Volatile.Read(ref checksAnswered);
        /// <summary>Checks running right now.</summary>
        public int ChecksRunning { get { lock (waiting) return running; } }
        /// <summary>Why the link is down, while it is: the heartbeat's note.</summary>
        public string Problem => problem;
        int running;
        int connections;
        int checksAnswered;
        public int LevelChecksAnswered => Volatile.Read(ref levelsAnswered);
        public int OpensAnswered => Volatile.Read(ref opensAnswered);
        int levelRunning;
        int levelsAnswered;
        int opensAnswered;

        /// <summary>Starts the thread that keeps the connection: connecting, reading the backend's frames, and connecting again when it drops.</summary>
        public void Start()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "Hub" };
            thread.Start();
        }

        /// <summary>Closes the connection and lets the thread end: the server is stopping, so no new check is begun.</summary>
        public void Stop()
        {
            stopping = true;
            wake.Set();
            ClientWebSocket ws;
            lock (sendLock) ws = socket;
            if (ws != null)
            {
                // The polite close is bounded to one second, and the socket is aborted whether or
                // not it went through.
                try { using (var c = new CancellationTokenSource(1000)) ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "the server is stopping", c.Token).GetAwaiter().GetResult(); }
                catch (Exception) { /* leaving anyway */ }
                ws.Abort();
            }
            // The join waits at most two seconds. The thread is a background one, so it cannot
            // hold the process open after that.
            thread?.Join(2000);
        }

        /// <summary>
        /// Drops the link for the connection loop to make again.
        /// </summary>
        public void Drop()
        {
            ClientWebSocket ws;
            lock (sendLock) ws = socket;
            if (ws != null) ws.Abort();
        }

        // ========================================================== the connection

        void Loop()
        {
            int streak = 0;
            while (!stopping)
            {
                double began = clock.Elapsed.TotalSeconds;
                bool had;
                string why = Connection(out had);
                if (stopping) break;
                // A connection that stayed up for at least a minute resets the wait sequence, so
                // one drop after a long session retries after about a second instead of the
                // longest wait.
                if (had && clock.Elapsed.TotalSeconds - began >= 60) streak = 0;   // one that held for a while was not an outage
                // The index stops at the last entry, so after six failures every wait is 60 s plus
                // jitter.
                double wait = Waits[Math.Min(streak, Waits.Length - 1)];
                streak++;
                // Adds up to 20% at random so that many servers dropped together do not reconnect
                // in step: a 4 s wait becomes something between 4 and 4.8 s.
                wait *= 1 + 0.2 * jitter.NextDouble();
                if (had) log.Warn($"hub: the connection ended ({why}); connecting again in {wait:0.#} s");
                else if (why != problem) log.Warn($"hub: could not connect to {uri.Host} ({why}). It keeps trying, waiting longer each time, and says no more until that changes");
                problem = why;
                wake.Wait(TimeSpan.FromSeconds(wait));
            }
        }

        /// <summary>Reads frames until the connection ends; returns why (never null while stopping).</summary>
        string Read(ClientWebSocket ws)
        {
            var buffer = new byte[16 * 1024];
            var text = new MemoryStream();
            bool tooLong = false;
            while (!stopping)
            {
                WebSocketReceiveResult got;
                try { got = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult(); }
                catch (Exception e) { return "dropped: " + Words(e); }
                Interlocked.Exchange(ref lastHeard, clock.ElapsedTicks);
                if (got.MessageType == WebSocketMessageType.Close)
                    return $"the hub closed it ({got.CloseStatus}{(string.IsNullOrEmpty(got.CloseStatusDescription) ? "" : ": " + got.CloseStatusDescription)})";
                // a message bigger than the cap is still read to its end, so the connection stays in step; it is just thrown away
                if (text.Length + got.Count > MostMessageBytes) tooLong = true;
                else text.Write(buffer, 0, got.Count);
                if (got.EndOfMessage)
                {
                    if (tooLong) log.Warn($"hub: a message longer than {MostMessageBytes / 1024 / 1024} MB was thrown away");
                    else if (got.MessageType == WebSocketMessageType.Text) Handle(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length));
                    // Both the flag and the buffer are reset at every message end, so one
                    // oversized message never affects the next.
                    tooLong = false;
                    text.SetLength(0);
                }
            }
            return "stopping";
        }

        /// <summary>Checks the link is still up (anything heard from the backend counts) and sends a ping.</summary>
        void Ping(ClientWebSocket ws)
        {
            try
            {
                long heard = Interlocked.Read(ref lastHeard);
                // Ticks are compared with Stopwatch.Frequency (ticks per second), so 65 s means 65
                // × Frequency ticks since the last frame of any kind.
                if (clock.ElapsedTicks - heard > (long)(Silence.TotalSeconds * Stopwatch.Frequency))
                {
                    log.Warn($"hub: nothing heard for {Silence.TotalSeconds:0} s; the connection is taken for dead");
                    // Abort makes the blocked ReceiveAsync in Read throw, which ends the
                    // connection and sends the loop back to reconnecting.
                    ws.Abort();
                    return;
                }
                Send("{\"type\":\"ping\"}");
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Writes a frame and flushes it before anyone else may write: a WebSocket send is not safe
        /// from two threads at once, and answers are made from the check pool.
        ///
        /// Bounded (<see cref="SendTimeout"/>): a frame that does not get out in time is given up on,
        /// and the connection is taken for lost and made again.
        /// </summary>
        bool Send(string json)
        {
            // Every frame goes out under this lock: pings, pongs and answers from check threads,
            // timers and tasks would otherwise overlap their sends.
            lock (sendLock)
            {
                var ws = socket;
                if (ws == null || ws.State != WebSocketState.Open) return false;
                try
                {
                    using (var gone = new CancellationTokenSource(SendTimeout))
                        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, gone.Token).GetAwaiter().GetResult();
                    return true;
                }
                catch (Exception e)
                {
                    log.Warn("hub: a message could not be sent (" + Words(e) + "); the connection is made again");
                    // The socket is aborted while the lock is still held, so no other sender can
                    // start on a socket that has already failed.
                    ws.Abort();
                    return false;
                }
            }
        }

        string Hello()
        {
            var s = new StringBuilder();
            s.Append("{\"type\":\"hello\",\"server\":"); Json.Quote(s, serverId);
            s.Append(",\"protocol\":").Append(Json.Number(84));
            s.Append(",\"contentLevel\":").Append(Json.Number(76));
            // the starters, sorted by name
            s.Append(",\"starters\":[");
            var names = new List<string>(support.Starters.Keys);
            // Ordinal sorting keeps the hello's starter list in the same order on every machine
            // and culture.
            names.Sort(StringComparer.Ordinal);
            for (int i = 0; i < names.Count; i++) { if (i > 0) s.Append(','); Json.Quote(s, names[i]); }
            s.Append("]");
            // whether this server checks folders of Lua files too
            s.Append(",\"folders\":").Append(server.Folders && support.CheckFolder != null ? "true" : "false");
            // whether it serves the game's own library of worlds too
            s.Append(",\"worlds\":").Append(server.Worlds ? "true" : "false");
            // which games' sandbox tests it runs (see Config.TestsFor), announced only when it names any
            var testsFor = server.Config.TestsFor;
            if (testsFor.Length > 0)
            {
                s.Append(",\"testsFor\":[");
                for (int i = 0; i < testsFor.Length; i++) { if (i > 0) s.Append(','); Json.Quote(s, testsFor[i]); }
                s.Append(']');
            }
            return s.Append('}').ToString();
        }

        // ============================================================ the queue

        sealed class CheckJob
        {
            public string Id, Name, Lua;
            public double Queued;
        }

        void Handle(string text)
        {
            Dictionary<string, object> message;
            try { message = Json.Parse(text) as Dictionary<string, object>; }
            catch (FormatException) { message = null; }
            string type = message != null ? Text(message, "type") : null;
            switch (type)
            {
                case "check":
                    Check(message);
                    break;
                case "starter":
                    Starter(message);
                    break;
                case "version":
                    Version(message);
                    break;
                case "ping":
                    Send("{\"type\":\"pong\"}");
                    break;
                case "checkLevel":
                    CheckLevel(message);
                    break;
                case "openLevel":
                    OpenLevel(message);
                    break;
                case "pong":
                    break;          // the connection is proven alive by everything else arriving
                default:
                    string named = type ?? "(not a message)";
                    // At most 32 distinct unknown types are remembered, and each is logged only
                    // once, so a flood of odd frames cannot grow the set or the log without limit.
                    if (unknownSeen.Count < 32 && unknownSeen.Add(named))
                        log.Warn($"hub: a message of type '{named}' was not understood and is ignored");
                    break;
            }
        }

        static string Text(Dictionary<string, object> m, string name) => m.TryGetValue(name, out var o) ? o as string : null;

        /// <summary>Gives a starter's source to the backend.</summary>
        void Starter(Dictionary<string, object> m)
        {
            // A missing id is echoed as an empty string, so the reply is still well formed.
            string id = Text(m, "id") ?? "";
            string asked = Text(m, "name") ?? "";
            var reply = new StringBuilder("{\"type\":\"starter\",\"id\":");
            Json.Quote(reply, id);
            if (support.Starters.TryGetValue(asked, out string lua))
            {
                reply.Append(",\"ok\":true,\"lua\":");
                Json.Quote(reply, lua);
                log.Info($"hub: gave the starter {asked}");
            }
            else
            {
                var known = new List<string>(support.Starters.Keys);
                known.Sort(StringComparer.Ordinal);
                reply.Append(",\"ok\":false,\"error\":");
                // The asked name is cut to 40 characters in the error, so a long request cannot
                // inflate the reply.
                Json.Quote(reply, $"there is no starter named '{(asked.Length > 40 ? asked.Substring(0, 40) + "..." : asked)}': the starters are {string.Join(", ", known)}");
            }
            Send(reply.Append('}').ToString());
        }

        /// <summary>
        /// The backend says a game has a new version: every room running it is ended, on the game
        /// server's own thread, with a wait for it, so the answer can say how many were ended; then
        /// it is given.
        /// </summary>
        void Version(Dictionary<string, object> m)
        {
            string game = Text(m, "game");
            // The number must be a whole value between 1 and int.MaxValue so that the cast to int
            // below cannot overflow.
            if (!GameServer.IsGameId(game) || !m.TryGetValue("number", out var numberObj) || !Json.Whole(numberObj, out long number)
                || number < 1 || number > int.MaxValue) { log.Warn("hub: a 'version' message without a game's id and a number was ignored"); return; }
            // Continuations run asynchronously, so completing the source on the game server's
            // thread never runs the waiting task's code on that thread.
            var done = new System.Threading.Tasks.TaskCompletionSource<int>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            server.Do(() => { try { done.TrySetResult(server.WorkshopChanged(game, (int)number)); } catch (Exception e) { done.TrySetException(e); } });
            System.Threading.Tasks.Task.Run(() =>
            {
                int ended = 0;
                // The reply is sent even if ending the rooms takes longer than five seconds or
                // fails. In that case it reports 0 rooms.
                try { if (done.Task.Wait(5000)) ended = done.Task.Result; }
                catch (Exception e) { log.Warn($"hub: ending the rooms of {game} failed: {e.GetBaseException().Message}"); }
                var out2 = new StringBuilder("{\"type\":\"reloaded\",\"game\":"); Json.Quote(out2, game);
                out2.Append(",\"number\":").Append(Json.Number(number)).Append(",\"rooms\":").Append(Json.Number(ended)).Append('}');
                Send(out2.ToString());
            });
        }

        void Check(Dictionary<string, object> m)
        {
            var job = new CheckJob
            {
                Id = Text(m, "id") ?? "",
                Name = Text(m, "name") ?? "game",
                Lua = Text(m, "lua"),
                Queued = clock.Elapsed.TotalSeconds
            };
            if (job.Lua == null)
            {
                // A check with no game file is answered failed at once, without taking a queue
                // place.
                Answer(job.Id, Failed("the check has no game file: \"lua\" is missing"));
                return;
            }
            lock (waiting)
            {
                // With six checks already queued, a new check is answered busy at once and never
                // queued.
                if (waiting.Count >= MostWaiting) { Answer(job.Id, Busy()); return; }
                waiting.Enqueue(job);
            }
            StartChecks();
        }

        void StartChecks()
        {
            while (true)
            {
                CheckJob job;
                lock (waiting)
                {
                    if (running >= MostChecks || waiting.Count == 0) break;
                    job = waiting.Dequeue();
                    // waited too long: a player would rather be asked again than kept waiting
                    if (clock.Elapsed.TotalSeconds - job.Queued > LongestWait) { job.Lua = null; } else { running++; }
                }
                // Answers and thread starts happen outside the lock, because sending can block for
                // up to SendTimeout.
                if (job.Lua == null) Answer(job.Id, Busy());
                else new Thread(() => RunCheck(job), CheckStack) { IsBackground = true, Name = "Check " + job.Id }.Start();
            }
        }

        void RunCheck(CheckJob job)
        {
            int answered = 0;
            // The timer and the normal finish race on the same flag. Whichever sets it first
            // answers, and the other stays silent, so each check gets exactly one answer.
            var deadline = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref answered, 1) == 0)
                {
                    log.Warn($"hub: check {job.Id} ({job.Name}) was still running {support.CheckSeconds + Grace:0.#} s on; it is answered as failed");
                    Answer(job.Id, Failed($"checking the game took longer than {support.CheckSeconds:0.#} seconds, and it was stopped (a loop that never ends, or a map too big to build?)"));
                }
            }, null, TimeSpan.FromSeconds(support.CheckSeconds + Grace), Timeout.InfiniteTimeSpan);
            string answer;
            var took = Stopwatch.StartNew();
            try { answer = support.Check(job.Name, job.Lua); }
            catch (Exception e) { answer = Failed("the checker itself failed: " + e.Message); log.Warn($"hub: check {job.Id} failed in the checker: {e}"); }
            deadline.Dispose();
            // If the deadline has already answered, the checker's late result is dropped without
            // being sent or logged.
            if (Interlocked.Exchange(ref answered, 1) == 0)
            {
                Answer(job.Id, answer);
                // The size is reported in thousands of characters: a 3,072-character game logs as
                // 3 K.
                log.Info($"hub: checked {job.Id} ({Short(job.Name)}, {job.Lua.Length / 1024.0:0.#} K characters) in {took.Elapsed.TotalMilliseconds:0} ms: {(answer.StartsWith("\"ok\":true", StringComparison.Ordinal) ? "ok" : "mistakes")}");
            }
            // The slot is freed even when the deadline answered first, so a check that overran
            // still holds its slot until the checker returns.
            lock (waiting) running--;
            // Freeing a slot starts the next queued job here, because no other event would start
            // it.
            StartChecks();  // whatever was queued waits no longer than this one
        }

        void Answer(string id, string fields)
        {
            // fields is one or more "name":value pairs ("ok" and either "mistakes" or a card)
            var s = new StringBuilder("{\"type\":\"checked\",\"id\":");
            Json.Quote(s, id);
            s.Append(',').Append(fields).Append('}');
            Interlocked.Increment(ref checksAnswered);
            Send(s.ToString());
        }

        static string Failed(string message)
        {
            var s = new StringBuilder("\"ok\":false,\"mistakes\":[{\"line\":null,\"message\":");
            Json.Quote(s, message);
            return s.Append("}],\"card\":null,\"texts\":{}").ToString();
        }

        static string Busy() => "\"ok\":false,\"busy\":true,\"mistakes\":[{\"line\":null,\"message\":\"the game server is busy checking other games: try again in a few seconds\"}],\"card\":null,\"texts\":{}";

        static string Short(string s) => s.Length <= 40 ? s : s.Substring(0, 40) + "...";

        // ============================================================ level checks

        sealed class LevelJob
        {
            public string Id, Game;
            public int Number;
            public double Queued;
        }

        void CheckLevel(Dictionary<string, object> m)
        {
            string id = Text(m, "id") ?? "";
            string game = Text(m, "game") ?? "";
            // A missing or out-of-range number becomes 0, which the check below rejects as naming
            // no version.
            int number = m.TryGetValue("number", out var numberObj) && Json.Whole(numberObj, out long number2) && number2 >= 1 && number2 <= int.MaxValue ? (int)number2 : 0;
            if (id.Length == 0 || id.Length > 64) { log.Warn("hub: a 'checkLevel' without an id was ignored"); return; }

            var job = new LevelJob { Id = id, Game = game, Number = number, Queued = clock.Elapsed.TotalSeconds };
            // A server that no longer checks folders answers busy, not failed, so the author is
            // not blamed.
            if (!server.Folders || support.CheckFolder == null) { AnswerLevel(job, BusyLevel()); return; }   // it can check them no longer (but still says so, busy and not at fault)
            if (!LevelPaths.IsGameId(game) || number < 1) { AnswerLevel(job, FailedLevel("the check names no level and version")); return; }

            lock (levelWaiting)
            {
                // Eight level checks may wait. The ninth is answered busy at once.
                if (levelWaiting.Count >= MostLevelWaiting) { AnswerLevel(job, BusyLevel()); return; }
                levelWaiting.Enqueue(job);
            }
            StartLevelChecks();
        }

        void StartLevelChecks()
        {
            while (true)
            {
                LevelJob job;
                bool gaveUp;
                lock (levelWaiting)
                {
                    if (levelRunning >= MostLevelChecks || levelWaiting.Count == 0) break;
                    job = levelWaiting.Dequeue();
                    // A level job that waited more than 30 s is answered busy instead of being
                    // started.
                    gaveUp = clock.Elapsed.TotalSeconds - job.Queued > LongestLevelWait;
                    if (!gaveUp) levelRunning++;
                }
                if (gaveUp) AnswerLevel(job, BusyLevel());
                else new Thread(() => RunLevelCheck(job), CheckStack) { IsBackground = true, Name = "Level check " + job.Id }.Start();
            }
        }

        void RunLevelCheck(LevelJob job)
        {
            int answered = 0;
            void AnswerOnce(string fields, string why)
            {
                if (Interlocked.Exchange(ref answered, 1) != 0) return;
                AnswerLevel(job, fields);
                log.Info($"hub: level check {job.Id} ({job.Game} v{job.Number}): {VerdictOf(fields)}{(why != null ? " (" + why + ")" : "")}");
            }
            // The answer deadline counts from when the job was queued, not from when it started. A
            // job queued 20 s earlier gets 80 − 20 = 60 s, and never less than 1 s.
            var wait = System.Math.Max(1, LevelAnswerSeconds - (clock.Elapsed.TotalSeconds - job.Queued));
            var deadline = new Timer(_ => AnswerOnce(BusyLevel(), $"still fetching after {LevelAnswerSeconds:0} s"), null, TimeSpan.FromSeconds(wait), Timeout.InfiniteTimeSpan);
            var took = Stopwatch.StartNew();
            LevelCache.Version prepared = null;
            string answer = null, how = null;
            try
            {
                string fault;
                bool broken;
                double fetched;
                // The fetch is cancelled after 75 s, inside the 80 s answer deadline, so a normal
                // fetch failure is usually answered before the busy timer fires.
                using (var fetching = new CancellationTokenSource(TimeSpan.FromSeconds(LevelFetchSeconds)))
                    fault = server.LevelCache.Prepare(job.Game, job.Number, fetching.Token, out prepared, out broken);
                fetched = took.Elapsed.TotalMilliseconds;
                // Prepare's fault is the level's fault only when it says the level is broken. Any
                // other fault is answered busy, so the author tries again.
                if (fault != null) { answer = broken ? FailedLevel(fault) : BusyLevel(); how = fault; }
                else
                {
                    // This timer only answers. The checker keeps running, and the slot stays held
                    // until it returns.
                    var ran = new Timer(_ => AnswerOnce(FailedLevel($"checking the level took longer than {support.CheckSeconds:0.#} seconds, and it was stopped (a loop that never ends, or a map too big to build?)"), "the check ran over its time"), null, TimeSpan.FromSeconds(support.CheckSeconds + Grace), Timeout.InfiniteTimeSpan);
                    try { answer = support.CheckFolder.Invoke(job.Game, prepared.Folder); }
                    catch (Exception e) { answer = FailedLevel("the checker itself failed: " + e.Message); log.Warn($"hub: level check {job.Id} failed in the checker: {e}"); }
                    ran.Dispose();
                    how = (prepared.Fetched > 0
                               ? $"{prepared.Fetched} files fetched ({prepared.FetchedBytes / 1024.0:0.#} KB)" : "its files were here")
                        + $" in {fetched:0} ms, checked in {took.Elapsed.TotalMilliseconds - fetched:0} ms";
                }
            }
            catch (Exception e) { answer = BusyLevel(); how = "the check could not be run: " + Words(e); }
            finally { server.LevelCache?.Release(prepared); }
            deadline.Dispose();
            // If both timers stayed silent and no answer was produced, the check still ends with a
            // busy answer.
            AnswerOnce(answer ?? BusyLevel(), how);

            lock (levelWaiting) levelRunning--;
            StartLevelChecks();
        }

        static string VerdictOf(string fields) => fields.StartsWith("\"busy\"", StringComparison.Ordinal) ? "busy" : fields.StartsWith("\"ok\":true", StringComparison.Ordinal) ? "ok" : "mistakes";

        void AnswerLevel(LevelJob job, string fields)
        {
            var s = new StringBuilder("{\"type\":\"levelChecked\",\"id\":");
            Json.Quote(s, job.Id);
            s.Append(",\"game\":"); Json.Quote(s, job.Game);
            s.Append(",\"number\":").Append(Json.Number(job.Number)).Append(',');
            // head marks where the fields begin, so an oversized answer can be cut back to the
            // header and replaced.
            int head = s.Length;
            s.Append(fields).Append('}');
            if (s.Length > MostFrameCharacters)
            {
                // The id, game and number stay in the frame, so the backend can still match the
                // failure to the check.
                s.Length = head;
                s.Append(FailedLevel($"the level shows more words than one check can carry ({s.Length + fields.Length} characters; at most {MostFrameCharacters}): shorten its texts")).Append('}');
            }
            Interlocked.Increment(ref levelsAnswered);
            Send(s.ToString());
        }

        static string FailedLevel(string message)
        {
            var s = new StringBuilder("\"ok\":false,\"contentLevel\":null,\"stays\":null,\"card\":null,\"texts\":{},\"mistakes\":[{\"file\":null,\"line\":null,\"message\":");
            Json.Quote(s, message);
            return s.Append("}],\"notes\":[]").ToString();
        }

        /// <summary>Busy, and not at fault: the author tries again.</summary>
        static string BusyLevel() => "\"busy\":true";

        // =================================================== opening a game for a room

        void OpenLevel(Dictionary<string, object> m)
        {
            string id = Text(m, "id") ?? "";
            string game = Text(m, "game") ?? "";
            string match = Text(m, "match") ?? "";
            int number = m.TryGetValue("number", out var number2) && Json.Whole(number2, out long number3) && number3 >= 1 && number3 <= int.MaxValue ? (int)number3 : 0;
            // The player count is accepted only between 1 and 64. A missing or out-of-range value
            // becomes 1.
            int players = m.TryGetValue("players", out var players2) && Json.Whole(players2, out long players3) && players3 >= 1 && players3 <= 64 ? (int)players3 : 1;
            bool world = m.TryGetValue("world", out var world2) && world2 is bool flag && flag;
            var options = m.TryGetValue("options", out var options2) ? options2 as Dictionary<string, object> : null;
            if (id.Length == 0 || id.Length > 64) { log.Warn("hub: an 'openLevel' without an id was ignored"); return; }

            // An open that is still on its way is not given up on, but the room waiting on it is
            // told: it announces a busy failure if the game is not ready within OpenSeconds.
            int answered = 0;
            Timer late = null;
            var took = Stopwatch.StartNew();
            void Announce(string reason, string error)
            {
                // The first caller wins, whether it is the server's own callback or the late
                // timer. Later calls send nothing.
                if (Interlocked.Exchange(ref answered, 1) != 0) return;     // the late slot repeats it
                // Disposing the timer here stops a late busy answer from being scheduled after the
                // real one. The flag above covers the case where it has already fired.
                late?.Dispose();
                Interlocked.Increment(ref opensAnswered);
                var s = new StringBuilder("{\"type\":\"opened\",\"id\":");
                Json.Quote(s, id);
                if (reason == null) s.Append(",\"ok\":true}");
                else { s.Append(",\"ok\":false,\"reason\":"); Json.Quote(s, reason); s.Append(",\"error\":"); Json.Quote(s, error == null ? "" : (error.Length > 500 ? error.Substring(0, 500) : error)); s.Append('}'); }
                var frame = s.ToString();
                log.Info($"hub: open {match} ({game} v{number}{(world ? ", a world" : "")}): {(reason == null ? "ready" : reason + ": " + error)} in {took.Elapsed.TotalMilliseconds:0} ms");
                // off the caller's thread: the server's opening calls back when it finishes, and must not wait on the send
                System.Threading.Tasks.Task.Run(() => Send(frame));
            }
            // After OpenSeconds the room is told busy once. The open itself goes on, but its later
            // result will not be announced.
            late = new Timer(_ => Announce("busy", "the level is still being made ready on this server: try again in a moment"), null, TimeSpan.FromSeconds(OpenSeconds), Timeout.InfiniteTimeSpan);
            server.OpenLevel(game, number, match, world, options, players, Announce);
        }

        readonly Queue<CheckJob> waiting = new Queue<CheckJob>();
        readonly Queue<LevelJob> levelWaiting = new Queue<LevelJob>();

        /// <summary>Why something failed, in plain words.</summary>
        static string Words(Exception e) { var m = e.GetBaseException().Message; return m.Length <= 200 ? m : m.Substring(0, 200); }
    }
}
