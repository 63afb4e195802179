/*
 * Runs one game session at a time, from startup arguments through joining, playing and going back
 * to the lobby; it also holds the build-stamp version text and the graphics feature switches.
 * Start picks a route from the command line and calls PlayAlone, Join, PlayLevel or ToLobby, while
 * JoinLevel first fetches a lobby match's level files; each route that joins a server ends in
 * Connect, which makes a fresh GameClient. Update is the pump: it advances pending level servers,
 * polls the file fetch and the client, builds the world view once joined, and runs fixed client
 * steps. End tears a session down by its kind and hands control back to the lobby, or to a Shots
 * or Benchmark run. GameInfo and GraphicsItems are separate static helpers that read a file and
 * the command line.
 */
using System;
using System.Globalization;
using System.IO;
using Vellevan.Core;
using Vellevan.Host;
using Vellevan.Lobby;
using Vellevan.Net;
using UnityEngine;

namespace Vellevan {
    /// <summary>
    /// 游戏主组件：串联连接 / 开关关卡 / 游戏结束回大厅全流程。
    /// </summary>
    public sealed class Game : MonoBehaviour {
        public WorldView worldView;
        public PlayerView player;
        public Puppets puppets;
        public Online online;
        /// <summary>
        /// Taken lazily from the player's Camera in Update, because the player object may not have
        /// one yet when this component starts.
        /// </summary>
        Camera eye;

        /// <summary>玩家名从哪儿来：先看启动参数，其次是大厅账号，最后用操作系统里的登录名。</summary>
        public string PlayerName {
            get {
                // A name given with -name wins. Otherwise the lobby account's nickname is used,
                // but only when the online component, its client and the nickname all exist.
                // Otherwise the operating system's user name is used.
                if (nameForThisRun != null) return nameForThisRun;
                if (online != null && online.Client != null && online.Client.Nickname != null) return online.Client.Nickname;
                return System.Environment.UserName;
            }
        }

        void Start() {
            // The origin follower, the world root and the platforms view are all set up before any
            // route is chosen, so every session kind finds them in place.
            gameObject.AddComponent<SceneOriginFollow>().game = this;
            if (worldView) worldView.gameObject.AddComponent<WorldRoot>();
            var platformsGo = new GameObject("Platforms");
            var platforms = platformsGo.AddComponent<PlatformsView>();
            platformsGo.transform.SetParent(transform, false);
            platforms.game = this;
            if (player) player.platforms = platforms;
            var args = System.Environment.GetCommandLineArgs();
            nameForThisRun = Argument(args, "-name");
            // Values set in code (ServerOverride, Shots.FileOverride) take priority over the
            // matching command-line flags.
            string address = ServerOverride ?? Argument(args, "-server");
            string level = Argument(args, "-level");
            string shots = Shots.FileOverride ?? Argument(args, "-shots");
            // Routes are tried in a fixed order: a shots run, then a benchmark run, then a direct
            // server, then -alone, then -level, and the lobby when none of them applies.
            if (!string.IsNullOrEmpty(shots)) {
                Taking = gameObject.AddComponent<Shots>();
                Taking.Begin(this, shots);
                // A shots run can only join a server. With no address it reports the loss and
                // stops, and it never falls back to the lobby.
                if (string.IsNullOrEmpty(address)) { Taking.Lost("no level to join: -shots goes with -server host:port"); return; }
                if (!Taking.Finished) Join(address);
                return;
            }
            string benchmark = Argument(args, "-benchmark");
            if (!string.IsNullOrEmpty(benchmark)) {
                Flying = gameObject.AddComponent<Benchmark>();
                // Unlike the shots branch, this joins without checking whether the run has already
                // finished.
                Flying.Begin(this, benchmark, args);
                if (string.IsNullOrEmpty(address)) { Flying.Lost("no level to join: -benchmark goes with -server host:port"); return; }
                Join(address);
                return;
            }
            if (!string.IsNullOrEmpty(address)) { Join(address); return; }
            if (System.Array.IndexOf(args, "-alone") >= 0) { PlayAlone(); return; }
            if (!string.IsNullOrEmpty(level)) {
                // A non-null result from Install is a problem message. It sends the player to the
                // lobby with CameFromLevel set, and the level is not opened.
                var tooOld = Workshop.Install();
                if (tooOld != null) { CameFromLevel = true; LevelProblem = tooOld; ToLobby(null); return; }
                PlayLevel(level);
                return;
            }
            ToLobby(null);
        }

        /// <summary>
        /// The flag must match an argument exactly, and whatever argument follows it is returned,
        /// even another flag. For example, "-name -server" yields "-server" for -name. A flag that
        /// is missing or comes last yields null.
        /// </summary>
        static string Argument(string[] args, string flag) {
            int i = System.Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        public void PlayAlone() {
            try {
                // Any earlier local server is disposed first, so only one sandbox server runs at a
                // time.
                local?.Dispose();
                local = new LocalServer("sandbox", null, s => UnityEngine.Debug.LogWarning(s));
                // A failure to start the local server or to connect is passed to End, which
                // returns to the lobby with the message.
                Connect(Kind.Alone, "127.0.0.1", local.Port, PlayerName, "");
            } catch (System.Exception e) { End(e.Message); }
        }

        public void Join(string address) {
            // The address is split on ':' into host and port. For "host:abc", or for a bare host,
            // the port falls back to 7778 because the part after the colon is missing or will not
            // parse.
            string[] parts = (address ?? "").Trim().Split(':');
            if (parts[0].Length == 0) { End("No address to join."); return; }
            int port = parts.Length > 1 && int.TryParse(parts[1], out int p) ? p : 7778;
            Connect(Kind.Direct, parts[0], port, PlayerName, "");
        }

        /// <summary>打开工坊里的一个关卡。</summary>
        /// <param name="build">让地形编辑开着打开。</param>
        /// <param name="newWorld">新建一张世界。</param>
        public void PlayLevel(string id, bool build = false, bool newWorld = false) {
            // Ignored while a client is connected or another level server is still starting. The
            // caller gets no signal that the call was ignored.
            if (Client != null || opening != null) return;
            kind = Kind.Level;
            InLobby = false;
            MenuOpen = false;
            LevelId = id;
            LevelNote = null;
            // The id must be valid and its level file must exist before a DevServer is made.
            // Otherwise End clears the session and reports the problem.
            if (!Workshop.IsLevelId(id) || !File.Exists(Workshop.LevelFile(id))) { End("That level is not in the workshop."); return; }
            Status = build ? "Opening the level to build in…"
                : newWorld ? "Making a new world…"
                : "Opening the level…";
            // The server only starts here. Update keeps calling LevelOpened until the server is
            // ready or has failed, and only then connects.
            opening = new DevServer(id, build, newWorld);
        }

        /// <summary>当前关卡服务器的说明。</summary>
        public string WorldNote { get { return level?.Note; } }
        /// <summary>这台服务器装着的是一张世界。</summary>
        public bool LevelIsWorld { get { return level != null && level.World; } }

        public string LevelId { get; private set; }
        public string LevelNote { get; private set; }
        public bool CameFromLevel { get; set; }
        public string LevelProblem { get; set; }
        public Shots Taking { get; private set; }
        public Benchmark Flying { get; private set; }

        /// <summary>The level, again, with what is on disk, in the same mode as before.</summary>
        public void ReloadLevel() { OpenAgain(Building); }
        /// <summary>关卡重新打开，地形编辑开着。</summary>
        public void BuildLevel() { OpenAgain(true); }
        /// <summary>关卡重新打开，地形编辑关着。</summary>
        public void PlayBuilt() { OpenAgain(false); }

        void OpenAgain(bool build) {
            // Does nothing outside a level session, while a server is still opening, or while the
            // current one is being held.
            if (kind != Kind.Level || LevelId == null || opening != null || holding) return;
            LevelNote = null;
            // When building, the running server is first asked to hold (Hold), and the restart
            // waits. Update opens the new server once the old one has written, or after HoldWaits
            // seconds, using the saved holdingFor mode.
            if (Building && level != null) {
                level.Hold();
                holding = true;
                holdingFor = build;
                heldAt = Time.unscaledTime;
                return;
            }
            opening = new DevServer(LevelId, build, false);
        }

        void LevelOpened() {
            var now = opening.Now;
            // When the new server is waiting for the world while the old one still runs, the old
            // one is disposed once, so the new server can take over the world. handingOver then
            // stops Update from acting on the client until this ends.
            if (now == DevServer.State.Starting && opening.Waiting && level != null && !handingOver) {
                handingOver = true;
                level.Dispose();
                level = null;
                Status = "Keeping the world…";
            }
            // Still starting: nothing else happens this frame, and Update calls this method again
            // next frame.
            if (now == DevServer.State.Starting) return;
            var server = opening;
            opening = null;
            bool keep = handingOver;
            handingOver = false;
            // After a handover the old server is already gone, so a failed start cannot fall back
            // to it, and the session ends.
            if (now != DevServer.State.Ready && keep) {
                string why = server.Problem;
                server.Dispose();
                End(why);
                return;
            }
            // On success the new server replaces the old one, the views are cleared, and a fresh
            // client connects to the new port. keptSeen is reset so a later save is noticed.
            if (now == DevServer.State.Ready) {
                level?.Dispose();
                level = server;
                keptSeen = server.Kept;
                Building = server.Build;
                LevelNote = null;
                if (worldView) worldView.Clear();
                if (puppets) puppets.Clear();
                Connect(Kind.Level, "127.0.0.1", server.Port, PlayerName, "");
                Status = "Opening the level…";
            } else {
                string why = server.Problem;
                server.Dispose();
                // A failed reopen with a client still connected keeps the current session. The
                // reason is shown as LevelNote and, when building, the held server resumes (GoOn).
                // With no client the session ends.
                if (Client != null) {
                    LevelNote = why;
                    if (Building) level?.GoOn();
                } else End(why);
            }
        }

        /// <summary>A lobby ticket: joins the match's server.</summary>
        public void JoinMatch(string host, int port, string name, string ticket) {
            // A direct ticket join carries no world name, so any earlier world name is cleared.
            worldName = null;
            Connect(Kind.Lobby, host, port, name, ticket);
        }

        /// <summary>Shown at the start of a world, until the next one.</summary>
        public string Entering { get; private set; }
        public float EnteringAt { get; private set; }
        /// <summary>
        /// Starts far in the past, so UI that compares against it shows no recent save at startup.
        /// </summary>
        float worldKeptAt = -100f;
        /// <summary>最近一次存下关卡的时刻。</summary>
        public float WorldKeptAt { get { return worldKeptAt; } }
        string serverHost = "";

        /// <summary>拿到的关卡文件所在的文件夹。</summary>
        string levelFolder;
        /// <summary>The level's files are fetched before joining the match.</summary>
        LevelFilesState getting;

        /// <summary>
        /// Holds what the later Connect needs (ticket and player name) together with the fetch
        /// task, until Getting sees that the task has finished.
        /// </summary>
        sealed class LevelFilesState {
            public MatchTicket Ticket;
            public string Name;
            public System.Threading.Tasks.Task<(string Folder, string Problem)> Task;
        }

        /// <summary>Where the fetched levels are kept. Null is the real place, under the game's
        /// own data folder.</summary>
        public static string LevelFilesOverride;

        /// <summary>这台电脑上的关卡文件。</summary>
        public LevelFiles LevelFiles {
            get {
                // Made on first use and reused afterwards. LevelFilesOverride is read only at that
                // moment, so changing it later has no effect on an instance that already exists.
                return levelFiles ?? (levelFiles = new LevelFiles(
                    LevelFilesOverride ?? Path.Combine(Application.persistentDataPath, "levels")));
            }
        }
        LevelFiles levelFiles;

        /// <summary>大厅比赛所进世界的名字；其他情形下为空。</summary>
        public string WorldName {
            // Non-null only in a lobby session that is connected or still fetching files. Once End
            // runs, kind is None and this returns null.
            get { return kind == Kind.Lobby && (Client != null || getting != null) ? worldName : null; }
        }
        string worldName;

        public void JoinLevel(MatchTicket ticket, string name, string world = null) {
            // Ignored while a session or a fetch is already underway, or when there is no lobby
            // client to fetch through.
            if (Client != null || getting != null || online == null || online.Client == null) return;
            worldName = ticket.World ? world : null;
            kind = Kind.Lobby;
            InLobby = false;
            MenuOpen = false;
            serverHost = ticket.Address ?? "";
            Status = "Getting the level…";
            getting = new LevelFilesState {
                Ticket = ticket,
                Name = name,
                Task = LevelFiles.Get(online.Client, ticket.GameId, ticket.Version, System.Threading.CancellationToken.None)
            };
        }

        /// <summary>
        /// Polled each frame while a fetch is pending. Until it finishes, the status line shows the
        /// fetch progress.
        /// </summary>
        void Getting() {
            if (!getting.Task.IsCompleted) {
                Status = LevelFiles.Line();
                return;
            }
            var after = getting;
            getting = null;
            // A faulted or cancelled task is turned into a problem tuple, so the same check below
            // covers both failures and a reported Problem.
            var folder = after.Task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? after.Task.Result : (null, "the level's files could not be got");
            if (folder.Problem != null) {
                UnityEngine.Debug.Log($"[Lobby] the level {after.Ticket.GameId} v{after.Ticket.Version} could not be got: {folder.Problem}");
                End("Could not get the level: " + folder.Problem);
                return;
            }
            UnityEngine.Debug.Log($"[Lobby] the level {after.Ticket.GameId} v{after.Ticket.Version} is here ({LevelFiles.Fetched} files fetched so far): {folder.Folder}");
            Connect(Kind.Lobby, after.Ticket.Address, after.Ticket.Port, after.Name, after.Ticket.Ticket);
            // Set after Connect, because Connect clears levelFolder. Update then loads the level's
            // art from this folder instead of looking it up.
            levelFolder = folder.Folder;
        }
        public void LeaveMatch() { End(null); }

        void Connect(Kind how, string host, int port, string name, string ticket) {
            // The script and any old client are ended first, so at most one client and one Stage
            // exist.
            EndScript();
            Client?.Disconnect();
            Client = new GameClient();
            levelFolder = null;
            kind = how;
            serverHost = host ?? "";
            // With shown false, the next Update that finds the client joined builds the world
            // view, the art and the script again.
            shown = false;
            InLobby = false;
            MenuOpen = false;
            Status = how == Kind.Lobby ? "Joining the match…" : "Joining…";
            try {
                Client.Connect(host, port, name, ticket, "", 0, 0, false, 0);
            } catch (System.Exception e) { End("Could not join: " + e.Message); }
        }

        void End(string why) {
            // Read before the reset below, because the lobby's MatchOver needs to know whether the
            // match was ever shown and which kind ended.
            bool wasShown = shown;
            var ended = kind;
            EndScript();
            Client?.Disconnect();
            Client = null;
            getting = null;
            levelFolder = null;
            worldName = null;
            shown = false;
            kind = Kind.None;
            MenuOpen = false;
            Status = null;
            if (worldView) worldView.Clear();
            if (puppets) puppets.Clear();
            Art?.Dispose();
            Art = null;
            // A shots or benchmark run takes the loss message, with a default when why is null,
            // and returns before the lobby or any level server cleanup.
            if (Taking != null) { Taking.Lost(why ?? "the level's match ended"); return; }
            if (Flying != null) { Flying.Lost(why ?? "the level's match ended"); return; }
            if (ended == Kind.Alone) { local?.Dispose(); local = null; }
            // A level session also disposes its servers and clears the hold and handover flags. It
            // returns to the lobby with the reason stored in LevelProblem and not spoken.
            if (ended == Kind.Level) {
                level?.Dispose();
                level = null;
                opening?.Dispose();
                opening = null;
                holding = false;
                handingOver = false;
                Building = false;
                LevelId = null;
                LevelNote = null;
                CameFromLevel = true;
                LevelProblem = why;
                ToLobby(null);
            } else {
                // For a lobby match the reason goes to online.MatchOver instead of being spoken,
                // so ToLobby gets null.
                ToLobby(ended == Kind.Lobby ? null : why);
                if (ended == Kind.Lobby && online) online.MatchOver(why, wasShown);
            }
        }

        void ToLobby(string why) {
            // During shots or benchmark runs the lobby is never entered. InLobby is set even when
            // there is no online component.
            if (Taking != null || Flying != null) return;
            InLobby = true;
            if (!online) return;
            if (why != null) online.Say(why, 9f);
            online.Begin();
        }

        /// <summary>客户端本局会话内的脚本引擎，一局连接一个。</summary>
        public Stage ClientStage { get; private set; }

        void BeginScript() {
            EndScript();
            // No Stage is made until the client has its defs. Calling this ends any earlier Stage,
            // so there is one per connection.
            if (Client == null || Client.Defs == null) return;
            ClientStage = gameObject.AddComponent<Stage>();
            ClientStage.Begin(this, Client, kind == Kind.Level ? LevelId : null);
        }

        void EndScript() {
            if (ClientStage == null) return;
            ClientStage.End();
            Destroy(ClientStage);
            ClientStage = null;
        }

        /// <summary>The level's own pictures and sounds, once its defs are in hand.</summary>
        public LevelArt Art { get; private set; }

        /// <summary>服务器就是这台电脑上起的进程。</summary>
        bool ServerHere { get { return serverHost == "127.0.0.1" || serverHost == "localhost" || serverHost == "::1"; } }
        /// <summary>
        /// Which route the current session came from. End and Update use it to decide between
        /// cleanup, reopening and the lobby.
        /// </summary>
        enum Kind { None, Alone, Direct, Lobby, Level }
        public int LocalPort { get { return local == null ? 0 : local.Port; } }
        public GameClient Client { get; private set; }
        public bool InLobby { get; private set; }
        public bool Playing { get { return Client != null && Client.Joined && shown; } }
        public string Status { get; private set; }
        public bool MenuOpen { get; set; }

        /// <summary>设置菜单组件。</summary>
        public SettingsMenu SettingsMenu { get; set; }
        /// <summary>设置菜单是否开着。</summary>
        public bool SettingsOpen { get { return SettingsMenu != null && SettingsMenu.IsOpen; } }
        /// <summary>两个固定步之间的插值比例。</summary>
        public float Blend { get; private set; }
        public PlayerState Before { get; private set; }

        LocalServer local;
        DevServer level;
        DevServer opening;
        bool shown;
        /// <summary>
        /// Real seconds that have passed but are not yet used by fixed client steps. Blend is taken
        /// from what is left of it.
        /// </summary>
        double owed;
        Kind kind;

        // One level's server is stopped and another started; the window is torn down in between
        bool holding;
        bool holdingFor;
        float heldAt;
        /// <summary>
        /// Longest wait, in unscaled seconds, for a held server to write before the level is
        /// reopened anyway.
        /// </summary>
        const float HoldWaits = 3f;

        /// <summary>Set in code instead of <c>-server</c> on the command line.</summary>
        public static string ServerOverride;

        /// <summary>启动参数 -name 给的名字。</summary>
        string nameForThisRun;

        // The old server is being given up on while the new one takes over its world.
        bool handingOver;
        /// <summary>
        /// Last value of the level server's Kept counter that was seen. A change means the world
        /// was saved, and WorldKeptAt moves.
        /// </summary>
        int keptSeen;

        void Update() {
            if (!eye && player) eye = player.GetComponent<Camera>();
            GraphicsSetup.Apply(eye);
            // A hold ends when the server has written, or is gone, or after HoldWaits seconds. The
            // reopen only happens if the session is still a level.
            if (holding && (level == null || level.Written || Time.unscaledTime - heldAt > HoldWaits)) {
                holding = false;
                if (kind == Kind.Level && LevelId != null) opening = new DevServer(LevelId, holdingFor, false);
            }
            if (opening != null) LevelOpened();
            if (getting != null) Getting();
            if (level != null && level.Kept != keptSeen) { keptSeen = level.Kept; worldKeptAt = Time.unscaledTime; }
            if (Client == null) return;
            Client.Poll();
            // During a handover the old server is gone, so the client's match-over and join state
            // are not acted on until LevelOpened finishes.
            if (handingOver) return;
            if (Client.MatchOver) {
                // In a level session the end of the match reopens the same level in the same mode.
                // Other kinds end the session.
                if (kind == Kind.Level && LevelId != null) {
                    if (opening == null && !holding) opening = new DevServer(LevelId, Building, false);
                } else End(null);
                return;
            }
            // Before a join completes, a Problem ends the session. The message tells apart a shown
            // match that ended from a join that failed.
            if (!Client.Joined) { if (Client.Problem != null) End(shown ? "The match ended: " + Client.Problem : "Could not join: " + Client.Problem); return; }
            if (!shown) {
                shown = true;
                Status = null;
                Art?.Dispose();
                // Art comes from the fetched lobby folder when there is one. Otherwise the folder
                // is looked up from the defs, with a flag for whether the server runs on this
                // machine.
                Art = LevelArt.Load(Client.Defs, levelFolder ?? LevelArt.FolderFor(Client.Defs, serverHost == "127.0.0.1" || serverHost == "localhost" || serverHost == "::1"));
                StartCoroutine(Art.LoadSounds(Client.Defs));
                worldView.ContinuousTerrain = Client.ModId == "endless-ocean";
                worldView.Show(Client.World, Art);
                // Block edits from the client mark the world view dirty, so changed chunks are
                // redrawn.
                Client.BlockChanged += worldView.MarkDirty;
                Before = Client.State;
                player.Begin(this);
                BeginScript();
            } else if (worldView.World != Client.World) {
                var through = Client.CameThrough;
                // In continuous terrain, a crossing with no turns and no height change keeps the
                // player where they stand. The position is turned into world blocks, shifted by
                // the crossing's X and Z, and then placed under the new scene origin.
                if (worldView.ContinuousTerrain && through.HasValue && through.Value.Turns == 0 && through.Value.Y == 0) {
                    // The player's own position under the new origin is worked out here.
                    var at = SceneOrigin.ToWorld(player.transform.position) + new Vector3(through.Value.X, 0, through.Value.Z);
                    SceneOrigin.Follow(Client.State.Motion.X, Client.State.Motion.Z);
                    player.transform.position = SceneOrigin.OfBlocks(at);
                }
                if (through.HasValue) worldView.ShowCrossing(Client.World, Art, through.Value); else worldView.Show(Client.World, Art);
                Before = Client.State;
                // Before is reset first, so interpolation does not blend across the jump between
                // worlds.
                if (through.HasValue) player.Crossed(this, through.Value); else player.Rejoined(this);
                Entering = Client.WorldTitle;
                EnteringAt = Time.unscaledTime;
            }
            double step = 1.0 / Client.TickRate;
            owed += Time.unscaledDeltaTime;
            // Fixed steps run at TickRate. For example, at 20 the step is 0.05; with 0.13 s owed,
            // two steps run, leaving 0.03 and a Blend of 0.6. At most four steps run per frame.
            for (int s = 0; owed >= step && s < 4; s++) {
                owed -= step;
                // Before is taken before each step, so rendering blends from the last state before
                // the step toward the client's current state.
                Before = Client.State;
                var input = player.Controls();
                Client.Step(ref input);
            }
            // A backlog of more than four steps is dropped. For example, at 20 ticks a 0.5 s frame
            // runs four steps, leaves 0.3 owed, which is over 0.2, and resets it to 0.
            if (owed > step * 4) owed = 0;
            Blend = (float)(owed / step);
            ClientStage?.Frame(Time.unscaledDeltaTime);
            Client.ShownBefore = Before;
            Client.ShownBlend = Blend;
        }

        public bool LevelOpening { get { return opening != null || holding; } }

        /// <summary>关卡是否以地形编辑开着的方式打开。</summary>
        public bool Building { get; private set; }

        /// <summary>
        /// Shuts down the script, the client, every server this component started and the art, then
        /// restores the graphics settings.
        /// </summary>
        void OnDestroy() {
            EndScript();
            Client?.Disconnect();
            local?.Dispose();
            level?.Dispose();
            opening?.Dispose();
            Art?.Dispose();
            GraphicsSetup.Restore();
        }
    }

    /// <summary>
    /// 读取构建印章：构建脚本把“构建号 + 源码哈希 + 构建时刻”写进印章文件。
    /// </summary>
    public static class GameInfo {
        /// <summary>
        /// 构建印章文件名，和构建脚本写入的文件名须一致。
        /// </summary>
        public const string StampFile = "build.txt";

        /// <summary>
        /// 主版本号。
        /// </summary>
        const int Major = 84;

        /// <summary>
        /// 次版本号。
        /// </summary>
        const int Minor = 76;

        /// <summary>
        /// Set before the file is read, so a missing or unreadable stamp is never retried and the
        /// fields stay null.
        /// </summary>
        static bool read;
        static string count;
        static string commit;
        static string made;

        /// <summary>
        /// 首次取值才读盘，缺印章或读失败都留空——版本文字退回到编辑器的样子。
        /// </summary>
        static void Read() {
            if (read) return;
            read = true;
            try {
                string path = Path.Combine(Application.streamingAssetsPath, StampFile);
                if (!File.Exists(path)) return;
                // Each line is "key=value", trimmed. Lines with no '=', with '=' first, or with an
                // empty value are skipped, unknown keys are ignored, and a later line with the
                // same key overrides an earlier one.
                foreach (string line in File.ReadAllLines(path)) {
                    int equals = line.IndexOf('=');
                    if (equals <= 0) continue;
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    if (value.Length == 0) continue;
                    if (key == "count") count = value;
                    else if (key == "commit") commit = value;
                    else if (key == "made") made = value;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 版本号：主.次，有构建号时再接上构建号。
        /// </summary>
        public static string Number {
            get {
                Read();
                // With a count of 312 this gives "84.76.312"; with no stamp it gives "84.76".
                return $"{Major}.{Minor}" + (count != null ? "." + count : "");
            }
        }

        /// <summary>
        /// 「Version 版本号 · 日 月 年」，没有印章时显示 Editor。
        /// </summary>
        public static string Short {
            get {
                Read();
                // With no stamp this reads "Version 84.76 · Editor".
                return "Version " + Number + " · " + (made != null ? When(made, "d MMM yyyy") : "Editor");
            }
        }

        /// <summary>
        /// 印章内哪一段没有，哪一段就不出现。
        /// </summary>
        public static string Version {
            get {
                Read();
                // The build time and the commit each appear only when the stamp has them. The
                // "Editor" text stands in only for a missing time.
                return Number
                    + (made != null ? " · built " + When(made, "d MMM yyyy HH:mm") : " · Editor")
                    + (commit != null ? " · " + commit : "");
            }
        }

        /// <summary>
        /// 按构建脚本写入的格式解析时刻；解析不了就原样返回。
        /// </summary>
        static string When(string stamp, string format) {
            // The stamp must match "yyyy-MM-dd HH:mm" in the invariant culture. Any other text is
            // shown as written.
            return DateTime.TryParseExact(stamp, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime when)
                ? when.ToString(format, CultureInfo.InvariantCulture) : stamp;
        }
    }

    /// <summary>
    /// 图形功能开关：-without 关掉列出的项，-with 打开默认关着的项。
    /// </summary>
    public static class GraphicsItems {
        public static string Override {
            set {
                // Setting this replaces both lists. The given items are turned off, and every item
                // that starts off is turned on.
                without = string.IsNullOrEmpty(value) ? "" : "," + value.Trim().ToLowerInvariant() + ",";
                with = "," + string.Join(",", OutUntilSeen) + ",";
            }
        }

        static string Read(string flag) {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, flag);
            // A missing flag, or a flag with no value after it, gives "", which matches nothing. A
            // value is lowercased and wrapped in commas, so "G1,L2" becomes ",g1,l2,".
            if (i < 0 || i + 1 >= args.Length) return "";
            return "," + args[i + 1].Trim().ToLowerInvariant() + ",";
        }

        /// <summary>
        /// The switched-off items as a plain comma list, without the wrapping commas.
        /// </summary>
        public static string Without { get { return without.Trim(','); } }

        /// <summary>
        /// Items are matched whole, between commas, so "g1" never matches inside "g10". Being
        /// listed in without always wins. An item in OutUntilSeen is on only when it is also listed
        /// in with, and any other item is on by default. The item itself is not lowercased here.
        /// </summary>
        public static bool On(string item) {
            string key = "," + item + ",";
            if (without.IndexOf(key, StringComparison.Ordinal) >= 0) return false;
            return System.Array.IndexOf(OutUntilSeen, item) < 0 || with.IndexOf(key, StringComparison.Ordinal) >= 0;
        }

        public static bool LeafInsidesApart { get { return On("g1"); } }
        public static bool FarCulled { get { return On("g2"); } }
        public static bool FinerSlopes { get { return On("g4"); } }
        public static bool HillShadows { get { return On("g5"); } }
        public static bool SmoothJoins { get { return On("g6"); } }
        public static bool BlueAir { get { return On("g7"); } }
        public static bool DrawnLights { get { return On("l1"); } }
        public static bool DrawnShadows { get { return On("l2"); } }
        public static bool Beams { get { return On("l3"); } }

        /// <summary>
        /// Declared before without and with, and static fields start in the order they appear. Read
        /// does not depend on this array.
        /// </summary>
        static readonly string[] OutUntilSeen = { "g4", "g5", "g6", "g7" };
        static string without = Read("-without");
        static string with = Read("-with");
    }
}
