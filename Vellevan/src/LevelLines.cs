// The world puts every level of its own on the shared servers, as whoever is
// signed in.  The words on the row say what the servers make of it: "Not on
// our servers", "On our servers: version 3", "Refused on our servers … your
// copy here is newer".  Where the servers refuse, the reasons they give are
// shown under the row, and a level is checked here first, so it is not put on
// the servers while its own check finds mistakes.
//
// We ask at most every thirty seconds; while a level is being checked on the
// servers the ask comes back sooner.  We remember nothing of the servers'
// answers on our own disk, only which game we put a level as, so we can come
// back and put it again as a new version.
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Core;
using Vellevan.Lobby;
using UnityEngine;

namespace Vellevan
{
    /// <summary>
    /// What the world says about each of its levels on the shared servers, and
    /// what it lets the player do about it.  The lines are kept here; the rows
    /// on the page are asked for as they are built and kept fresh with <see
    /// cref="Tick"/> while the page stays on.
    /// </summary>
    public sealed class LevelLines
    {
        private readonly System.Func<LobbyClient?> client;

        /// <summary>Run the level's own check, for the servers to put back to us.</summary>
        private readonly System.Func<string, string> checkHere;

        /// <summary>For remembering, across runs, the game a level was put on the servers as.</summary>
        private readonly IKeep keep;

        /// <summary>Put the level's name on the servers for this game.</summary>
        public const string PutWords = "Put on our servers";

        /// <summary>Wanted again after it has been put as this game — a new version.</summary>
        public const string PutAgainWords = "Put it again";

        /// <summary>How long a level's files stay the same before we look at them, hash them and ask after them.</summary>
        private const float StillFor = 1.5f;

        /// <summary>How soon to ask again, while it is still being checked: the verdict is not in yet.</summary>
        private const float AskWhileChecked = 2f;

        /// <summary>How soon to ask again, while nothing is moving.</summary>
        private const float AskOtherwise = 30f;

        /// <summary>What there is to say about a level's place on the servers.</summary>
        public sealed class Line
        {
            public string Id = null!;

            /// <summary>The game this level is put on the servers as, when it is.</summary>
            public string? GameId;

            /// <summary>What the servers said last.</summary>
            public LevelState? State;

            /// <summary>Whether we are asking now, so we are not asking again while the answer is on its way.</summary>
            public bool Asking;

            /// <summary>When we will ask of our own accord — sooner while its check is not in yet.</summary>
            public float NextAsk;

            /// <summary>An upload of ours that has not finished, for this page's next repaint to read.</summary>
            public LevelUpload? Upload;

            /// <summary>Its reading even when it failed, from <see cref="LevelUpload.Run(System.Func{string},System.Threading.CancellationToken)"/>.</summary>
            public Task<(LevelState? state, string? refused)>? Running;

            /// <summary>Why a put of ours came back without an answer, for the words.</summary>
            public string? Problem;

            /// <summary>The level's files as they were last seen, and when they changed.</summary>
            public string? Key;

            public float ChangedAt;

            /// <summary><see cref="Key"/> as it was when they were last looked at, so an upload is not offered over untested files.</summary>
            public string? CheckedKey;

            /// <summary><see cref="Key"/> as it was when these were last listed, so they are not listed again every time the page comes back.</summary>
            public string? HashedKey;

            /// <summary>What was wrong with them, or none — a fact about the files, so kept with them.</summary>
            public string? Mistakes;

            /// <summary>Whether a test of theirs is under way.</summary>
            public bool Checking;

            public bool Hashing;

            /// <summary>The files as they were last listed, to tell them apart from the copy on the servers.</summary>
            public System.Collections.Generic.List<LevelUpload.LocalFile>? Files;

            /// <summary>The words as they were last logged to the console, so a repaint does not write them out again.</summary>
            public string? Logged;
        }

        private readonly Dictionary<string, Line> lines = new Dictionary<string, Line>();

        /// <summary>A test is one checker at a time, so one of ours at a time.</summary>
        private bool checkingAny;

        /// <summary>Whose account <see cref="lines"/> was last about, so the servers' answers are forgotten when someone else signs in.</summary>
        private string? account;

        public LevelLines(System.Func<LobbyClient?> client, IKeep keep, System.Func<string, string> checkHere)
        {
            this.client = client;
            this.keep = keep;
            this.checkHere = checkHere;
        }

        /// <summary>
        /// The account is part of the key, so each account remembers its own game for the same
        /// level.
        /// </summary>
        private static string KeepKey(string account, string level) => "levels." + account + "." + level;

        /// <summary>Whether there is an account to put a level on the servers as right now.</summary>
        public bool SignedIn
        {
            get
            {
                LobbyClient? c = client();
                return c != null && c.SignedIn && !string.IsNullOrEmpty(c.AccountId);
            }
        }

        /// <summary>What there is to say about the level, if we have looked at it yet.</summary>
        public Line? Of(string levelId) => lines.TryGetValue(levelId, out Line line) ? line : null;

        /// <summary>
        /// Asks what the servers think of each level, at most every thirty seconds
        /// (sooner while its check is not in yet), forgets every answer when a
        /// different account is signed in, lists and checks a level's files once
        /// they have stood still, and takes in uploads that have finished.
        /// </summary>
        public void Tick(List<Workshop.Level> levels)
        {
            LobbyClient? c = client();
            // Signed out gives null, so signing out also counts as an account change and clears
            // the servers' answers.
            string? accountId = c != null && c.SignedIn ? c.AccountId : null;
            if (accountId != account)
            {
                account = accountId;

                // Another account's answers about its levels are no use to this one,
                // and "your copy is newer" would be somebody else's claim.
                foreach (Line line in lines.Values)
                {
                    // NextAsk set to 0 makes the first tick for the new account ask at once.
                    line.GameId = null;
                    line.State = null;
                    line.NextAsk = 0;
                    line.Problem = null;
                }
            }

            var listed = new HashSet<string>();
            foreach (Workshop.Level level in levels)
            {
                listed.Add(level.Id);
                if (!lines.TryGetValue(level.Id, out Line? line))
                {
                    line = new Line { Id = level.Id };
                    lines[level.Id] = line;
                }

                string key = FilesKey(Path.Combine(Workshop.LevelsDir, level.Id));
                if (key != line.Key)
                {
                    line.Key = key;
                    line.ChangedAt = Time.unscaledTime;
                }
                // A level that changed at 10.0 seconds counts as still from 11.5 seconds on. Every
                // new key restarts the wait, so files that are still being written are neither
                // listed nor checked.
                bool still = Time.unscaledTime - line.ChangedAt >= StillFor;

                if (still && line.HashedKey != line.Key && !line.Hashing) Hash(line);
                // The check needs an account and waits while an upload is running. checkingAny
                // lets only one check run at a time across all levels; the others wait for later
                // ticks.
                if (still && account != null && line.CheckedKey != line.Key && !line.Checking && !checkingAny && line.Upload == null)
                    CheckHere(line);

                if (account == null) continue;
                // GameId is read back from the keep on demand. After an account change it is
                // reloaded under the new account's key, such as "levels.<account>.<level>".
                if (line.GameId == null) line.GameId = keep.Get(KeepKey(account, level.Id));

                // The assignment inside the call records what was logged, so each new upload line
                // is logged only once.
                if (line.Upload != null && line.Upload.Line != line.Logged)
                    UnityEngine.Debug.Log("[Levels] " + level.Id + ": " + (line.Logged = line.Upload.Line));

                // Finished is only reached for levels still listed, and only once the task has
                // stopped, whether by success, fault or cancellation.
                if (line.Running != null && line.Running.IsCompleted) Finished(line);

                // Asking waits while an upload runs, because the upload's own result will replace
                // the state.
                if (line.GameId != null && line.Upload == null && !line.Asking && Time.unscaledTime >= line.NextAsk)
                    Ask(c!, line);
            }

            // The keys are copied because the dictionary changes inside the loop. A level that is
            // no longer listed keeps its line while its upload runs.
            foreach (string key in new List<string>(lines.Keys))
                if (!listed.Contains(key) && lines[key].Upload == null) lines.Remove(key);
        }

        /// <summary>
        /// Every file there is to know about changing, so that a level stands out
        /// when it is changed and not when it sits there — the path and the size and
        /// the time of writing, and nothing of the contents, so the page does not
        /// hash a level gigabytes long once a second.
        /// </summary>
        private static string FilesKey(string dir)
        {
            var s = new StringBuilder();
            try
            {
                string root = Path.GetFullPath(dir);
                string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
                // An ordinal sort gives the same key for the same files whatever order the
                // directory lists them in.
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    string rel = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar)
                        .Replace(Path.DirectorySeparatorChar, '/');
                    // Only files with a known kind take part, so unrelated files do not mark the
                    // level as changed.
                    if (LevelPaths.KindOf(rel) == LevelPaths.Kind.Unknown) continue;
                    var info = new FileInfo(file);
                    s.Append(rel).Append(':').Append(info.Length).Append(':')
                     .Append(info.LastWriteTimeUtc.Ticks).Append('|');
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // While the directory cannot be read, the key stays the same fixed text. The level
                // counts as changed again once it can be read.
                s.Append("unreadable");
            }
            return s.ToString();
        }

        private void Hash(Line line)
        {
            line.Hashing = true;
            // The key is taken as it was when listing began. If the files change meanwhile,
            // HashedKey will differ from Key and the level is listed again.
            string key = line.Key!;
            string dir = Path.Combine(Workshop.LevelsDir, line.Id);
            Task.Run(() => LevelUpload.List(dir, out _))
                .ContinueWith(t =>
                {
                    line.Hashing = false;
                    line.HashedKey = key;
                    line.Files = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Runs the level's own check, so that a level with mistakes is not put on
        /// the servers.  Beside the game, on its own thread — a check of a level
        /// the size of a world is not a frame's work.  The result goes back
        /// through the main thread, whatever happens to it.
        /// </summary>
        private void CheckHere(Line line)
        {
            line.Checking = checkingAny = true;
            string key = line.Key!;
            string id = line.Id;
            Task.Run(() => checkHere(id))
                .ContinueWith(t =>
                {
                    line.Checking = checkingAny = false;
                    line.CheckedKey = key;
                    // A check that faults or is cancelled still counts as done for this key. It
                    // leaves a mistake text behind, so CanPut stays false until the files change.
                    line.Mistakes = t.Status == TaskStatus.RanToCompletion ? t.Result
                        : "the level's check could not be run";
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Asks the servers after the level, without waiting for the answer.</summary>
        private void Ask(LobbyClient c, Line line)
        {
            line.Asking = true;
            string? asked = line.GameId;
            c.Ask("GET", "/levels/" + asked, null).ContinueWith(t =>
            {
                line.Asking = false;

                // The answer is dropped when the request did not finish or when the line moved to
                // another game while it was on its way, for example after an account change or an
                // adopted upload. NextAsk is then left as it was, so the next Tick asks again
                // straight away.
                if (t.Status != TaskStatus.RanToCompletion || line.GameId != asked) return;
                Reply reply = t.Result;
                if (reply.Ok) line.State = LevelState.Of(reply.Body);
                else if (reply.Reason == "no_such_level")
                {
                    // The non-null assertion relies on line 282. An account change clears GameId,
                    // so an answer that reaches here belongs to the account still recorded.
                    keep.Delete(KeepKey(account!, line.Id));
                    keep.Save();
                    line.GameId = null;
                    line.State = null;
                }
                // While the servers are still checking, the next ask comes 2 seconds later;
                // otherwise 30 seconds later.
                line.NextAsk = Time.unscaledTime + (line.State is { Checking: true } ? AskWhileChecked : AskOtherwise);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Puts the level on the servers as this account, then adopts whatever
        /// the servers make of it.  Only when a game is not already under way.
        /// </summary>
        public void Put(string levelId, string name)
        {
            LobbyClient? c = client();
            if (c == null || !c.SignedIn || !lines.TryGetValue(levelId, out Line? line) || line.Upload != null) return;
            line.Problem = null;

            line.Upload = new LevelUpload(c, Path.Combine(Workshop.LevelsDir, levelId),
                line.GameId, name);
            // The upload runs the level's check again itself, rather than relying on CheckedKey.
            line.Running = line.Upload.Run(() => checkHere(levelId), CancellationToken.None);
        }

        private void Finished(Line line)
        {
            (LevelState? state, string? reason) result;
            // A faulted or cancelled upload becomes a reason string, so the result has the same
            // shape as a refusal.
            if (line.Running!.Status != TaskStatus.RanToCompletion)
                result = (null, "the upload stopped: " + line.Running.Exception?.GetBaseException().Message);
            else
                result = line.Running.Result;
            UnityEngine.Debug.Log("[Levels] " + line.Id + ": " + (result.reason != null
                ? "not put on our servers: " + result.reason
                : "version " + result.state!.Version + " " + result.state.State));
            LevelUpload upload = line.Upload!;
            line.Running = null;
            line.Upload = null;
            // The game this level was put as is kept whatever happened — "Put it
            // again" run over a later version is the whole reason for keeping it.
            if (upload.GameId != null && upload.GameId != line.GameId && account != null)
            {
                keep.Set(KeepKey(account, line.Id), upload.GameId);
                keep.Save();
                line.GameId = upload.GameId;
            }
            line.Problem = result.reason;
            if (result.state != null) line.State = result.state;
            // After a failed put the next Tick asks at once, so the row shows the servers' current
            // view.
            line.NextAsk = Time.unscaledTime + (result.reason != null ? 0f : AskOtherwise);
            // Clearing CheckedKey forces a fresh check here before the next put is offered.
            line.CheckedKey = null;      // everything is looked at again
        }

        /// <summary>Whether the player can put this level on the servers now, and none of it is under way.</summary>
        public bool CanPut(Line? line)
        {
            // A put needs a check that matches the current files and found no mistakes.
            if (line == null || !SignedIn || line.Upload != null || line.Checking || line.CheckedKey != line.Key || line.Mistakes != null)
                return false;
            // A level with no game, no answer yet, or version 0 on the servers can always be put.
            if (line.GameId == null || line.State == null || line.State.Version == 0) return true;
            // A refused level can be put again even when its files are unchanged.
            if (line.State.Fails) return true;
            return Newer(line);
        }

        /// <summary>Whether the player's copy differs from the copy on the servers.</summary>
        public static bool Newer(Line line)
        {
            // With no listing of the files yet, the copy is never called newer.
            return line.State is { Version: > 0 }
                && line.Files != null && LevelUpload.Differs(line.Files, line.State.Files);
        }

        /// <summary>One line for the level: where it stands on the servers.</summary>
        public string Words(Line? line)
        {
            if (line == null) return "";
            if (line.Upload != null) return line.Upload.Line;
            if (!SignedIn) return "Our servers: sign in to the lobby to put it there";
            // Problem takes priority over the servers' state, so a failed put is not hidden by an
            // older answer.
            if (line.Problem != null) return "Not put on our servers";

            LevelState? state = line.State;
            if (line.GameId == null) return "Not on our servers";
            if (state == null) return "Asking our servers…";
            // The invariant culture keeps the version digits the same in every locale.
            string version = state.Version.ToString(CultureInfo.InvariantCulture);
            if (state.Checking)
                return "Being checked on our servers (version " + version + ")…";
            if (state.Stands)
                return "On our servers: version " + version + (Newer(line) ? "  ·  your copy here is newer" : "");
            if (state.Fails)
                return "Refused on our servers (version " + version + ")"
                    + (state.Standing > 0 ? "  ·  version " + state.Standing.ToString(CultureInfo.InvariantCulture) + " stays on our servers" : "")
                    + (Newer(line) ? "  ·  your copy here is newer" : "");

            return "Not on our servers";
        }

        /// <summary>
        /// Why the level cannot be put on the servers as it stands, one sentence
        /// each — from the last put that came back without an answer, from the
        /// check's own mistakes here, or from the servers' reasons.
        /// </summary>
        public string? Reasons(Line? line)
        {
            if (line == null || line.Upload != null) return null;
            if (line.Problem != null) return line.Problem;
            // Mistakes are shown only while they belong to the current files and someone is signed
            // in.
            if (line.CheckedKey == line.Key && line.Mistakes != null && SignedIn)
                return "It has mistakes here, so it cannot be put on our servers yet:\n" + line.Mistakes;

            LevelState? state = line.State;
            if (state == null || state.Reasons.Count == 0 || state.Checking) return null;
            // While a version stands on the servers, only the reasons that are notes are shown.
            var s = new StringBuilder();
            foreach (LevelReason reason in state.Reasons)
                if (!state.Stands || reason.OnlyANote) { if (s.Length > 0) s.Append('\n'); s.Append(reason.ToString()); }
            return s.Length > 0 ? s.ToString() : null;
        }

        /// <summary>Everything the row shows about the level, so the page can tell whether it has moved on since it last asked.</summary>
        public string Key(Line? line)
            => line is { } L ? $"{Words(line)}#{Reasons(line)}#{CanPut(line)}#{L.Upload?.Sent}#{L.State != null && L.State.Stands && !Newer(L)}" : "";
    }
}
