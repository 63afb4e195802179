using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Core;

namespace Vellevan.Lobby;

/// <summary>Keeps a level's currently-ticketed files on this computer, and takes the newest.</summary>
public sealed class LevelFiles
{
    /// <summary>How many files are fetched at once.</summary>
    public const int FetchesAtOnce = 4;

    /// <summary>The ceiling of what this keeps, one folder is one version. Newer versions squeeze
    /// out the oldest; a version being played never does.</summary>
    public static long MostBytes = 2147483648;

    /// <summary>
    /// This is the base time for one file; TimeFor scales it by size.
    /// </summary>
    private static readonly TimeSpan FileLimit = TimeSpan.FromSeconds(60);

    private readonly string root;
    private long got, of;
    private int fetched;

    /// <summary>One at a time: a <c>files</c> folder is a directory of its own, and the
    /// <c>version</c> folder and its list are written together.</summary>
    private readonly object gate = new();

    public LevelFiles(string root)
    {
        // A full path, so the played folder compares equal to the folders Trim lists.
        this.root = Path.GetFullPath(root);
    }

    public string Root => root;

    /// <summary>How many bytes are in hand of this download, and of it all, and how many files
    /// were fetched (not reused).</summary>
    public long Got => Interlocked.Read(ref got);

    public long Of => Interlocked.Read(ref of);

    public int Fetched => Volatile.Read(ref fetched);

    private string FilesDir => Path.Combine(root, "files");

    /// <summary>The folder one level version's files are, or null when the id is not one's own.</summary>
    public string? FolderOf(string gameId, int version)
    {
        // An invalid id or a version below 1 gives null, so a lobby value never turns into a path
        // outside root.
        return !LevelPaths.IsGameId(gameId) || version < 1
            ? null
            : Path.Combine(root, gameId, version.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>What the line above the download box says, with how many megabytes are in hand.</summary>
    public string Line()
    {
        long all = Of;
        // From 10 MB of total upward, whole megabytes are shown; below that, one decimal is. For
        // example, 5242880 of 8388608 reads "5.0 of 8.0 MB".
        string Mb(long bytes)
        {
            double d = bytes / 1048576d;
            return d.ToString(all >= 10485760 ? "0" : "0.0", CultureInfo.InvariantCulture);
        }

        // Until the list has been read, or when nothing needs fetching, Of is 0 and no byte count
        // is shown.
        return all <= 0 ? "Getting the level…" : "Getting the level: " + Mb(Got) + " of " + Mb(all) + " MB";
    }

    /// <summary>
    /// The folder one ticket's files are in on this computer, fetching what is missing: four at a
    /// time (<see cref="FetchesAtOnce"/>), what is already there with the same fingerprint rather
    /// than fetched twice, and what cannot be fetched ended: a download that has not finished never
    /// replaces what is played. A list that cannot be read fails it.
    /// </summary>
    public Task<(string folder, string problem)> Get(LobbyClient client, string gameId, int version, CancellationToken cancel)
    {
        // Task.Run keeps the caller's context free while files are hashed and written.
        return Task.Run(async () =>
        {
            try
            {
                return await GetAsync(client, gameId, version, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (null as string, "stopped");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return (null, "the level's files could not be kept on this computer: " + e.Message);
            }
        });
    }

    private async Task<(string folder, string problem)> GetAsync(LobbyClient client, string gameId, int version, CancellationToken cancel)
    {
        var folder = FolderOf(gameId, version);
        if (folder == null)
        {
            return (null, "the ticket names no level");
        }

        // The counters are reset per call, so two overlapping Get calls share and mix them.
        Interlocked.Exchange(ref got, 0);
        Interlocked.Exchange(ref of, 0);
        // The call only asks for the list. Nothing is written before the whole list passes the
        // checks below.
        var r = await client.Ask("GET", "/levels/" + gameId + "/versions/" + version.ToString(CultureInfo.InvariantCulture) + "/files?takes=video", null, default, cancel).ConfigureAwait(false);
        if (!r.Ok)
        {
            return (null, r.Unreachable ? "the level's files cannot be got right now: " + r.Error : r.Error);
        }

        var list = new List<Entry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        foreach (var f in LobbyJson.Objects(r.Body, "files"))
        {
            var path = LobbyJson.Str(f, "path");
            var fingerprint = LobbyJson.Str(f, "fingerprint");
            var bytes = LobbyJson.Long(f, "bytes", -1);
            var kind = LevelPaths.KindOf(path);
            // Any single bad entry fails the whole list: wrong kind, bad fingerprint, negative or
            // oversized size, or a duplicate path.
            if (kind is not (LevelPaths.Kind.Audio or LevelPaths.Kind.Image or LevelPaths.Kind.Video) ||
                !LevelPaths.IsFingerprint(fingerprint) || bytes < 0 || bytes > LevelPaths.MostBytes(kind) || !seen.Add(path!))
            {
                return (null, "the level's list of files could not be read");
            }

            total += bytes;
            list.Add(new Entry { Path = path!, Fingerprint = fingerprint!, Bytes = bytes });
        }

        // These are ceilings for one level: 800 files and 268435456 bytes (256 MB), counted before
        // any fetch.
        if (list.Count > 800 || total > 268435456)
        {
            return (null, "the level's list of files is bigger than a level may be");
        }

        // Creating the folder under the gate keeps it from racing a Trim that is deleting in it.
        lock (gate)
        {
            Directory.CreateDirectory(FilesDir);
        }

        var wanted = new List<Entry>();
        var queued = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in list)
        {
            var kept = Path.Combine(FilesDir, e.Fingerprint);
            // The same fingerprint can stand under several paths; it is fetched once and counted
            // once in Of. A kept file with the right length is trusted without hashing it again.
            if (queued.Add(e.Fingerprint) && (!File.Exists(kept) || new FileInfo(kept).Length != e.Bytes))
            {
                wanted.Add(e);
                Interlocked.Add(ref of, e.Bytes);
            }
        }

        // A few lines fetch the wanted files, each taking the next one until all are taken or one fails.
        string? problem = null;
        int next = -1;
        async Task Line()
        {
            int at;
            // Increment starts at -1, so the first line takes index 0 and no index is taken twice.
            // Once any line sets a problem, the others stop at their next file.
            while ((at = Interlocked.Increment(ref next)) < wanted.Count && Volatile.Read(ref problem) == null)
            {
                var e = wanted[at];
                var failed = await FetchOne(client, e, cancel).ConfigureAwait(false);
                if (failed != null)
                {
                    // Only the first failure is kept; later ones would overwrite a message the
                    // player may already be reading.
                    Interlocked.CompareExchange(ref problem, failed, null);
                }
            }
        }

        // No more lines than files: with 2 wanted files, only 2 lines start. With none, no task
        // starts and WhenAll is skipped.
        var lines = new Task[Math.Min(FetchesAtOnce, wanted.Count)];
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = Task.Run(Line, cancel);
        }

        if (lines.Length > 0)
        {
            await Task.WhenAll(lines).ConfigureAwait(false);
        }

        // A failed fetch returns before LayOut, so the version folder being played is never
        // replaced by a half-fetched one.
        if (problem != null)
        {
            return (null, problem);
        }

        LayOut(folder, list);
        Trim(folder);
        return (folder, null);
    }

    /// <summary>One file fetched, checked against its fingerprint and kept under it.</summary>
    private async Task<string?> FetchOne(LobbyClient client, Entry e, CancellationToken cancel)
    {
        // The time allowed grows with the file's size from the 60-second base.
        var (r, bytes) = await client.Fetch("/levels/files/" + e.Fingerprint, e.Bytes, LevelPaths.TimeFor(FileLimit, e.Bytes), cancel).ConfigureAwait(false);
        if (!r.Ok || bytes == null)
        {
            return e.Path + " could not be got: " + r.Error;
        }

        string hash;
        using (var sha = SHA256.Create())
        {
            hash = LevelPaths.Hex(sha.ComputeHash(bytes));
        }

        // Both length and SHA-256 must match. A file that fails is never moved under its
        // fingerprint name, so the shared folder holds only checked bytes.
        if (bytes.Length != e.Bytes || hash != e.Fingerprint)
        {
            return e.Path + " came with other bytes than its fingerprint: it was not kept";
        }

        var kept = Path.Combine(FilesDir, e.Fingerprint);
        // The random suffix keeps two fetches of one fingerprint, in this process or another, from
        // writing the same part file.
        var part = kept + ".part-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        File.WriteAllBytes(part, bytes);
        lock (gate)
        {
            // Another line or instance got there first with the same checked bytes, so this copy
            // is dropped rather than moved over it.
            if (File.Exists(kept))
            {
                File.Delete(part);
            }
            else
            {
                File.Move(part, kept);
            }
        }

        Interlocked.Increment(ref fetched);
        Interlocked.Add(ref got, e.Bytes);
        return null;
    }

    private sealed class Entry
    {
        public string Path = "", Fingerprint = "";
        public long Bytes;
    }

    /// <summary>Lays a version's files out in its folder: they are copied out of the shared <c>files</c> one into a sibling,
    /// which is then moved in whole. A version already laid out is reused.</summary>
    private void LayOut(string folder, List<Entry> list)
    {
        var stamp = folder + ".list";
        lock (gate)
        {
            // The stamp is written only after the move, so a folder with its stamp is complete.
            if (Directory.Exists(folder) && File.Exists(stamp))
            {
                // Reused: the use is what keeps it from the next trim.
                File.SetLastWriteTimeUtc(stamp, DateTime.UtcNow);
                return;
            }
        }

        // Building in a sibling and moving it in whole means a reader never sees a folder with
        // only some of its files.
        var built = folder + ".part-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        foreach (var e in list)
        {
            var at = Path.Combine(built, e.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(at)!);
            File.Copy(Path.Combine(FilesDir, e.Fingerprint), at);
        }

        // An empty list still gets a folder, so the move below has something to move.
        if (list.Count == 0)
        {
            Directory.CreateDirectory(built);
        }

        var writing = new System.Text.StringBuilder();
        foreach (var e in list)
        {
            writing.Append(e.Path).Append('\t').Append(e.Fingerprint).Append('\t').Append(e.Bytes.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        lock (gate)
        {
            // A folder without a stamp is a leftover, so it is replaced.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
            Directory.Move(built, folder);
            // The stamp is written last: it marks the folder as laid out, and its write time
            // orders it for Trim.
            File.WriteAllText(stamp, writing.ToString(), new System.Text.UTF8Encoding(false));
        }
    }

    /// <summary>Drops the oldest versions, keeping <see cref="MostBytes"/>, never the one that is played, and
    /// the fills it left without a ticket; fingerprints die with the last version that named them.
    /// Versions are the <c>{gameId}/{version}</c> folders whose stamp is read.</summary>
    private void Trim(string? playing)
    {
        lock (gate)
        {
            var versions = new List<(string folder, DateTime stamp, List<string> fingerprints, long bytes)>();
            foreach (var game in Directory.GetDirectories(root))
            {
                var gameName = Path.GetFileName(game);
                if (!LevelPaths.IsGameId(gameName))
                {
                    continue;
                }

                foreach (var dir in Directory.GetDirectories(game))
                {
                    // One hour keeps an in-progress build, possibly by another instance, from
                    // being deleted under it.
                    var idle = Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddHours(-1);
                    var stamp = dir + ".list";
                    if (dir.Contains(".part-") || !File.Exists(stamp))
                    {
                        // A version without its list is being laid out, or was left over: it is only
                        // dropped once it is an hour old.
                        if (idle)
                        {
                            TryDeleteTree(dir);
                        }

                        continue;
                    }

                    var fingerprints = new List<string>();
                    long bytes = 0;
                    foreach (var line in File.ReadAllLines(stamp))
                    {
                        var part = line.Split('\t');
                        // Lines that do not split into three parts, or whose size has a sign or is
                        // not a number, count for nothing.
                        if (part.Length == 3 && long.TryParse(part[2], NumberStyles.None, CultureInfo.InvariantCulture, out var b))
                        {
                            fingerprints.Add(part[1]);
                            bytes += b;
                        }
                    }

                    versions.Add((dir, File.GetLastWriteTimeUtc(stamp), fingerprints, bytes));
                }
            }

            var files = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var f in Directory.GetFiles(FilesDir))
            {
                var name = Path.GetFileName(f);
                if (LevelPaths.IsFingerprint(name))
                {
                    // Shared files are weighed once each, even when several versions name them.
                    files[name] = new FileInfo(f).Length;
                    continue;
                }

                // A fill that lost the race to another instance, an hour old: nothing is getting it.
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-1))
                {
                    TryDelete(f);
                }
            }

            // Weight counts shared files and also each version's copies, because LayOut copies
            // rather than links. For example, one 100 MB version weighs 200 MB.
            long Weight()
            {
                long sum = 0;
                foreach (var b in files.Values)
                {
                    sum += b;
                }

                foreach (var v in versions)
                {
                    sum += v.bytes;
                }

                return sum;
            }

            // Oldest stamp first. A reused version had its stamp touched in LayOut, so it moves to
            // the back.
            versions.Sort((a, b) => a.stamp.CompareTo(b.stamp));
            while (Weight() > MostBytes)
            {
                // The played folder is compared by full path, so a differently written path to the
                // same folder is still spared.
                var at = versions.FindIndex(v => !string.Equals(Path.GetFullPath(v.folder), Path.GetFullPath(playing!), StringComparison.Ordinal));
                // When the only versions left are the played one, its weight may stay above
                // MostBytes.
                if (at < 0)
                {
                    // Nothing droppable: what is played is what is kept.
                    break;
                }

                TryDeleteTree(versions[at].folder);
                TryDelete(versions[at].folder + ".list");
                versions.RemoveAt(at);

                // The fills that no version wants have nothing to serve.
                var still = new HashSet<string>(StringComparer.Ordinal);
                foreach (var v in versions)
                {
                    foreach (var n in v.fingerprints)
                    {
                        still.Add(n);
                    }
                }

                foreach (var n in new List<string>(files.Keys))
                {
                    if (!still.Contains(n))
                    {
                        TryDelete(Path.Combine(FilesDir, n));
                        files.Remove(n);
                    }
                }
            }
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Held by a play, or refused: it is left as it is.
        }
    }

    private static void TryDeleteTree(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Held by a play, or refused: it is left as it is.
        }
    }
}
