using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Core;

namespace Vellevan.Lobby;

/// <summary>Reading a level's files off disk, and telling our servers about them.</summary>
public sealed class LevelUpload
{
    //— The files ————————————————————————————————————————————————————
    //
    // What goes up is every file in the folder that LevelPaths names as a part of a level; anything
    // else is left behind.
    public sealed class LocalFile
    {
        /// <summary>Relative to the level's folder, with forward slashes.</summary>
        public string Path;
        /// <summary>
        /// Absolute path on this disk, read again when the file is sent; never sent to the server.
        /// </summary>
        public string Full;
        /// <summary>
        /// Lowercase-or-not hex as LevelPaths.Hex gives it of the SHA-256 of the bytes; files with
        /// equal bytes share it, which is how the server and the send list dedupe.
        /// </summary>
        public string Fingerprint;
        public long Bytes;
        public LevelPaths.Kind Kind;
    }

    /// <summary>The files of a built level, named and counted — or the reason the level cannot be sent.</summary>
    public static List<LocalFile> List(string levelDir, out string problem)
    {
        problem = null;
        List<LocalFile> files = new List<LocalFile>();
        // Made full so that cutting root.Length characters off each found file leaves the path
        // relative to the level.
        string root = Path.GetFullPath(levelDir);
        if (!File.Exists(Path.Combine(root, "game.lua")))
        {
            problem = "the level has no game.lua";

            return null;
        }

        long bytes = 0, lua = 0;
        using (SHA256 hash = SHA256.Create())
        {
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // Backslashes become forward slashes so Windows and other systems give the server
                // the same path for the same file.
                string path = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                LevelPaths.Kind kind = LevelPaths.KindOf(path);
                if (kind == LevelPaths.Kind.None)
                {
                    continue;
                }

                // The size limit is checked before the file is read, so an oversized file is never
                // loaded into memory.
                long size = new FileInfo(file).Length;
                if (size > LevelPaths.MostBytes(kind))
                {
                    problem = path + " is " + Size(size) + ": " + (kind == LevelPaths.Kind.Video ? "a video" : kind == LevelPaths.Kind.Sound ? "a sound" : kind == LevelPaths.Kind.Picture ? "a picture" : kind == LevelPaths.Kind.Built ? "built.txt" : "a Lua file") + " put on our servers is at most " + Size(LevelPaths.MostBytes(kind));

                    return null;
                }

                // The file is read whole once: the same bytes are checked and hashed, so the
                // fingerprint matches what was checked.
                byte[] content = File.ReadAllBytes(file);
                string wrong = LevelPaths.FirstBytesWrong(kind, path, content, content.Length);
                if (wrong != null)
                {
                    problem = wrong;

                    return null;
                }

                // Only files that passed every check are counted, so the totals below cover just
                // what would be sent.
                bytes += size;
                if (kind == LevelPaths.Kind.Lua)
                {
                    lua += size;
                }

                files.Add(new LocalFile { Path = path, Full = file, Bytes = size, Kind = kind, Fingerprint = LevelPaths.Hex(hash.ComputeHash(content)) });
            }
        }

        // These totals are judged after the walk, because they need every file; any single-file
        // problem above is reported first.
        if (files.Count > 800)
        {
            problem = "the level has " + files.Count + " files to send; a level on our servers has at most " + 800;

            return null;
        }

        // 2097152 bytes is 2 MB of Lua across the whole level.
        if (lua > 2097152L)
        {
            problem = "the level's Lua files are " + Size(lua) + " in all; at most " + Size(2097152L);

            return null;
        }

        // 268435456 bytes is 256 MB for the whole level.
        if (bytes > 268435456L)
        {
            problem = "the level is " + Size(bytes) + " in all; a level on our servers is at most " + Size(268435456L);

            return null;
        }

        // Ordinal order makes the list, and so the begin request, the same on every machine and
        // culture.
        files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));

        return files;
    }


    /// <summary>True where the level here has a file the server does not have an identical copy of.</summary>
    public static bool Differs(List<LocalFile> here, Dictionary<string, string> there)
    {
        // A count mismatch already means a file was added or removed, so the per-file loop only
        // needs to look one way.
        if (here == null || there == null || here.Count != there.Count)
        {
            return true;
        }

        foreach (LocalFile file in here)
        {
            if (!there.TryGetValue(file.Path, out string print) || print != file.Fingerprint)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Under 1 MB sizes are rounded up to whole KB, so 1 byte shows as "1 KB" and never "0 KB";
    /// 1572864 bytes shows as "1.5 MB".
    /// </summary>
    private static string Size(long bytes) =>
        bytes < 1024L * 1024L
            ? ((bytes + 1023L) / 1024L).ToString(CultureInfo.InvariantCulture) + " KB"
            : (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";

    //— The servers ———————————————————————————————————————————————————
    //
    // begin → a PUT per file the server lacks → commit → keep asking until the server has checked the
    // copy. What the player reads meanwhile says which step it is on.

    /// <summary>Up to this many files are sent at once.</summary>
    public const int PutsAtOnce = 4;

    /// <summary>How often the server is asked whether it has finished checking.</summary>
    public static TimeSpan AskEvery = TimeSpan.FromSeconds(2);

    /// <summary>How long the server's check of an upload is waited for.</summary>
    public static TimeSpan CheckedWithin = TimeSpan.FromMinutes(6);

    /// <summary>The base of the time one file may take to be sent, scaled to its size by LevelPaths.TimeFor.</summary>
    private static readonly TimeSpan PutLimit = TimeSpan.FromSeconds(120);

    private readonly LobbyClient client;
    private readonly string levelDir;
    private readonly string name;
    private volatile string gameId;
    /// <summary>
    /// Changed from sender tasks at once, so they are only touched through Interlocked and
    /// Volatile.
    /// </summary>
    private int sent, toSend, version;
    private long sentBytes, toSendBytes;
    private volatile string line = "";

    public LevelUpload(LobbyClient client, string levelDir, string gameId, string name)
    {
        this.client = client;
        this.levelDir = levelDir;
        this.gameId = gameId;
        // Blank names fall back to "My level"; others are trimmed and cut to 40 characters.
        this.name = string.IsNullOrWhiteSpace(name) ? "My level" : name.Trim().Length > 40 ? name.Trim().Substring(0, 40) : name.Trim();
    }

    public string Line => line;
    public string GameId => gameId;
    public int Version => Volatile.Read(ref version);
    public int Sent => Volatile.Read(ref sent);
    public int ToSend => Volatile.Read(ref toSend);

    /// <summary>Bytes sent of all those to send, for saying how long is left.</summary>
    public long SentBytes => Interlocked.Read(ref sentBytes);
    public long ToSendBytes => Interlocked.Read(ref toSendBytes);

    /// <summary>Uploads the level and waits for the server's judgement of it. The state is the checked version,
    /// and null with a reason if the server did not accept it or could not be waited for.
    /// checkHere is run first, and its mistakes kept off our servers.</summary>
    public Task<(LevelState state, string problem)> Run(Func<string> checkHere, CancellationToken cancel) =>
        Task.Run(async () =>
        {
            try
            {
                // Runs on the thread pool so the reading and hashing never block the caller's
                // thread.
                return await RunAsync(checkHere, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (null, "Stopped before it was done.");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return (null, "A file of the level could not be read: " + ex.Message);
            }
        });

    private async Task<(LevelState, string)> RunAsync(Func<string> checkHere, CancellationToken cancel)
    {
        line = "Checking it here…";
        // A non-null text is the list of local mistakes; null means none were found.
        string here = checkHere?.Invoke();
        if (here != null)
        {
            return (null, "It has mistakes here, so it was not sent:\n" + here);
        }

        line = "Reading its files…";
        string problem;
        List<LocalFile> files = List(levelDir, out problem);
        if (files == null)
        {
            return (null, problem);
        }

        line = "Asking our servers which files they lack…";
        Reply begun = await client.Ask("POST", "/levels/begin", BeginBody(gameId, files), null, cancel).ConfigureAwait(false);
        // Retried only once and only without an id, so this cannot loop.
        if (!begun.Ok && begun.Reason == "no_such_level" && gameId != null)
        {
            // The server does not know this level: the whole level goes up again as a new one.
            gameId = null;
            begun = await client.Ask("POST", "/levels/begin", BeginBody(null, files), null, cancel).ConfigureAwait(false);
        }

        if (!begun.Ok)
        {
            return (null, Refusal(begun));
        }

        // The server may give a new id, as after the retry above; otherwise the one held is kept.
        gameId = LobbyJson.Str(begun.Body, "gameId") ?? gameId;
        string upload = LobbyJson.Str(begun.Body, "upload");

        HashSet<string> missing = new HashSet<string>(StringComparer.Ordinal);
        foreach (object item in LobbyJson.List(begun.Body, "missing"))
        {
            if (item is string fingerprint)
            {
                missing.Add(fingerprint);
            }
        }

        // No two sends of the same copy: files with the same bytes are sent once.
        List<LocalFile> putting = new List<LocalFile>();
        // Shadows the sent counter field, which is why the field is written as this.sent below.
        HashSet<string> sent = new HashSet<string>(StringComparer.Ordinal);
        foreach (LocalFile file in files)
        {
            if (missing.Contains(file.Fingerprint) && sent.Add(file.Fingerprint))
            {
                putting.Add(file);
                Interlocked.Add(ref toSendBytes, file.Bytes);
            }
        }

        Volatile.Write(ref toSend, putting.Count);
        string putProblem = null;
        int next = -1;
        // Several files go at once (see PutsAtOnce); the first problem stops the rest.
        Task[] senders = new Task[Math.Min(PutsAtOnce, putting.Count)];
        for (int t = 0; t < senders.Length; t++)
        {
            senders[t] = Task.Run(async () =>
            {
                while (true)
                {
                    // Each task takes the next index by atomic increment, so every file is claimed
                    // by exactly one task.
                    int mine = Interlocked.Increment(ref next);
                    // Once any task has set a problem, the others stop at their next file rather
                    // than send more.
                    if (mine >= putting.Count || Volatile.Read(ref putProblem) != null)
                    {
                        return;
                    }

                    LocalFile file = putting[mine];
                    // The file is read again here, not kept from the listing, so at most
                    // PutsAtOnce files are in memory at once.
                    byte[] bytes = File.ReadAllBytes(file.Full);
                    // Only a size change is caught here; same-size edits are sent under the old
                    // fingerprint.
                    if (bytes.Length != file.Bytes)
                    {
                        // The level changed while it was being sent.
                        Interlocked.CompareExchange(ref putProblem, file.Path + " changed while it was being sent: try again", null);
                        return;
                    }

                    Reply put = await client.Put("/levels/files/" + file.Fingerprint + "?upload=" + Uri.EscapeDataString(upload ?? ""), bytes, LevelPaths.TimeFor(PutLimit, bytes.Length), cancel).ConfigureAwait(false);
                    if (!put.Ok)
                    {
                        Interlocked.CompareExchange(ref putProblem, Refusal(put), null);
                        return;
                    }

                    Interlocked.Increment(ref this.sent);
                    Interlocked.Add(ref sentBytes, file.Bytes);
                    this.line = Sending();
                }
            }, cancel);
        }

        if (senders.Length > 0)
        {
            line = Sending();
            await Task.WhenAll(senders).ConfigureAwait(false);
        }

        if (putProblem != null)
        {
            return (null, putProblem);
        }

        line = "Handing it to our servers…";
        Reply committed = await client.Ask("POST", "/levels/commit", Body("upload", upload), null, cancel).ConfigureAwait(false);
        if (!committed.Ok)
        {
            return (null, Refusal(committed));
        }

        // 0 when the server gives no version, which any checked state then satisfies.
        Volatile.Write(ref version, LobbyJson.Int(committed.Body, "version", 0));

        DateTime began = DateTime.UtcNow;
        do
        {
            line = "Being checked on our servers (version " + Version.ToString(CultureInfo.InvariantCulture) + ")…";
            // The wait comes before each ask, since the server has just been handed the copy.
            await Task.Delay(AskEvery, cancel).ConfigureAwait(false);

            // An unreachable server is waited out; any other refusal is said.
            Reply state = await client.Ask("GET", "/levels/" + gameId, null, null, cancel).ConfigureAwait(false);
            if (state.Ok)
            {
                LevelState level = LevelState.Of(state.Body);
                // An older version, or one still being checked, means this upload's verdict is not
                // in yet.
                if (level.Version >= Version && !level.Checking)
                {
                    return (level, null);
                }
            }
            else if (!state.Unreachable)
            {
                return (null, Refusal(state));
            }
        }
        while (DateTime.UtcNow - began <= CheckedWithin);

        return (null, "Our servers have not finished checking it: look again in a while.");
    }

    /// <summary>The line while files are going up.</summary>
    private string Sending()
    {
        return "Putting it on our servers: "
               + Sent.ToString(CultureInfo.InvariantCulture) + " of "
               + ToSend.ToString(CultureInfo.InvariantCulture) + " files ("
               + Size(SentBytes) + " of " + Size(ToSendBytes) + ")";
    }

    //— Small parts —————————————————————————————————————————————————
    //
    // Request bodies, and the reasons the server gives.

    private string BeginBody(string id, List<LocalFile> files)
    {
        StringBuilder body = new StringBuilder("{");
        if (id != null)
        {
            body.Append("\"gameId\":");
            Json.Quote(body, id);
            body.Append(',');
        }

        body.Append("\"name\":");
        Json.Quote(body, name);
        body.Append(",\"files\":[");
        for (int i = 0; i < files.Count; i++)
        {
            body.Append(i > 0 ? ",{\"path\":" : "{\"path\":");
            Json.Quote(body, files[i].Path);
            body.Append(",\"fingerprint\":");
            Json.Quote(body, files[i].Fingerprint);
            body.Append(",\"bytes\":").Append(Json.Number(files[i].Bytes)).Append('}');
        }

        return body.Append("]}").ToString();
    }
    private static string Body(string key, string value)
    {
        StringBuilder body = new StringBuilder("{");
        Json.Quote(body, key);
        body.Append(':');
        Json.Quote(body, value ?? "");

        return body.Append('}').ToString();
    }

    /// <summary>What to say of a server's refusal, naming the file it happened to when it did not say.</summary>
    private static string Refusal(Reply r)
    {
        if (r.Unreachable)
        {
            return "Our servers cannot be reached right now: " + r.Error;
        }

        string path = LobbyJson.Str(r.Body, "path");
        string reason = r.Error ?? r.Reason ?? "refused";

        // The path is added only when the reason does not already mention it, so it is not said
        // twice.
        return path == null || reason.Contains(path) ? reason : path + ": " + reason;
    }

}
