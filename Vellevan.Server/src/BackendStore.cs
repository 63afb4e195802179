using Vellevan.Core;
using Vellevan.Net;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace Vellevan.Server
{
    /// <summary>The world, kept on the Backend's servers.
    ///
    /// Only the game server holding the world's lease may write it. This store
    /// opens the world (taking the lease), reads its parts, writes checkpoints
    /// one after another on a single writer thread, and lets the lease go when
    /// it is closed.
    ///
    /// A world that cannot be saved - because the lease is gone or because too
    /// many checkpoints in a row could not be written - is flagged (LostWhy),
    /// and no further checkpoints are sent.</summary>
    public sealed class BackendStore : IWorldStore
    {
        /// <summary>How many checkpoints may fail one after another before this
        /// server gives up on saving the world (Lost).</summary>
        public const int MostUnreachable = 4;
        // The most a single answer from the Backend may be: a larger answer
        // is not read in full
        private const long MostAnswerBytes = 64L * 1024 * 1024;

        private readonly string url;
        private readonly string key;
        private readonly string serverId;
        private readonly int version;
        private readonly ILog log;
        private readonly object gate = new object();
        private readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
        // The one writer thread (started on the first Write), so checkpoints are
        // written in the order they were asked for and never two at once
        private Thread writer;
        private string lease;
        // The world's checkpoint counter: starts at the one at which the world was
        // opened and rises to the number of every checkpoint kept
        private long seq;
        private long lastSent;
        private bool closed;
        private volatile string lost;
        private int failedInARow;
        // The parts of the open world, as the Backend's index: key to
        // (checkpoint, bytes, the SHA-256 of the part's bytes)
        private readonly Dictionary<string, (long seq, long bytes, string sha256)> index = new Dictionary<string, (long, long, string)>(StringComparer.Ordinal);

        /// <summary>The world's id at the Backend.</summary>
        public readonly string WorldId;

        /// <summary>The most part bytes one write call to the Backend carries:
        /// a checkpoint's parts are split over several calls, and a part bigger
        /// than this goes in a call of its own.</summary>
        public static int MostWriteBytes = 16 * 1024 * 1024;
        /// <summary>The most a call to the Backend may take before this server
        /// decides it did not answer.</summary>
        public static TimeSpan CallTimeout = TimeSpan.FromSeconds(25);
        /// <summary>How long to wait for the checkpoints still being written
        /// when the world is given back; a warning is logged if they are not
        /// done by then.</summary>
        public static TimeSpan CloseWait = TimeSpan.FromSeconds(20);

        /// <summary>
        /// One shared client; its own timeout is turned off because each call carries its own
        /// CallTimeout deadline.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>The world's name once it is open; empty until then.</summary>
        public string Name { get; private set; } = "";

        public BackendStore(string backendUrl, string serverKey, string worldId, string serverId, int version, ILog log)
        {
            if (!IsWorldId(worldId))
                throw new ArgumentException("'" + worldId + "' is not a world's id");
            url = backendUrl.TrimEnd('/');
            key = serverKey;
            WorldId = worldId;
            this.serverId = serverId;
            this.version = Math.Max(0, version);
            this.log = log;
        }

        /// <summary>Whether a string has the shape of a world's id: "wld_" and
        /// sixteen lower-case letters or digits.</summary>
        public static bool IsWorldId(string s)
        {
            // "wld_" plus sixteen characters makes twenty.
            if (s == null || s.Length != 20 || !s.StartsWith("wld_", StringComparison.Ordinal))
                return false;
            for (int i = 4; i < s.Length; i++)
                if ((s[i] < 'a' || s[i] > 'z') && (s[i] < '0' || s[i] > '9'))
                    return false;
            return true;
        }

        /// <summary>Whether the world's lease is held here.</summary>
        public bool IsOpen { get { lock (gate) { return lease != null && !closed; } } }

        /// <summary>Why this server's grip on the world was lost, or null while
        /// it has not been.</summary>
        public string LostWhy { get { return lost; } }

        public bool Lost { get { return lost != null; } }

        /// <summary>The checkpoint counter at which the world was opened, and how
        /// many parts the Backend held for it at that point.</summary>
        public long OpenedSeq { get; private set; }
        public int OpenedParts { get; private set; }
        /// <summary>The bytes the world's parts were read in and how long that
        /// took, and how long opening the world took.</summary>
        public long ReadBytes { get; private set; }
        public double OpenMs { get; private set; }
        public double ReadMs { get; private set; }

        /// <summary>The checkpoints this store has written, and how many of them
        /// carried parts or removals rather than only the marker.</summary>
        public int Written { get { return Volatile.Read(ref written); } }
        public int WrittenWithParts { get { return Volatile.Read(ref writtenWithParts); } }
        private int written, writtenWithParts;
        /// <summary>How many write calls to the Backend this store has made over
        /// its life (one checkpoint may take several).</summary>
        public int WriteCalls { get { return Volatile.Read(ref writeCalls); } }
        private int writeCalls;

        /// <summary>What the last checkpoint with parts or removals cost: the
        /// parts it carried, the bytes they took, and the milliseconds from the
        /// first call to the last answer (zeros until one has been written).</summary>
        public int LastParts { get; private set; }
        public long LastBytes { get; private set; }
        public double LastMs { get; private set; }

        /// <summary>The world's size as the Backend last counted it.</summary>
        public long WorldBytes { get; private set; }

        /// <summary>Opens the world at the Backend, taking its lease. The name
        /// (when the world had one), the checkpoint counter it opened at and the
        /// index of the parts the Backend holds are filled in on success.
        ///
        /// A null result is success; otherwise the text is a reason for the
        /// player not to join, and reason is "held" when another game server
        /// holds the world's lease, or "save" when the world could not be
        /// opened for any other reason.</summary>
        public string Open(out string reason)
        {
            reason = null;
            var clock = Stopwatch.StartNew();
            var request = new StringBuilder("{\"serverId\":");
            Json.Quote(request, serverId);
            request.Append(",\"version\":").Append(Json.Number(version)).Append('}');
            var answer = Call("open", request.ToString());
            OpenMs = clock.Elapsed.TotalMilliseconds;
            if (answer.error != null)
            {
                reason = "save";
                return "our servers could not be reached to open the world (" + answer.error + "): try again in a moment";
            }
            var body = Parse(answer.body);
            if (answer.status == 409 && Reason(body) == "held")
            {
                reason = "held";
                string holder = Text(body, "holder");
                return "another game server holds the world" + (holder != null ? " (" + Short(holder) + ")" : "") + ": try again when its lease has lapsed";
            }
            if (answer.status == 404)
            {
                reason = "save";
                return "our servers have no such world";
            }
            if (answer.status != 200 || body == null)
            {
                reason = "save";
                return "the world could not be opened (" + Refusal(answer.status, body) + ")";
            }
            object leaseObject, indexObject;
            long opened;
            var leaseBody = body.TryGetValue("lease", out leaseObject) ? leaseObject as Dictionary<string, object> : null;
            string token = Text(leaseBody, "token");
            // A token, a whole seq and an index array are all needed; lacking any, the world is
            // not counted as open.
            if (string.IsNullOrEmpty(token)
                || !Json.Whole(body.TryGetValue("seq", out var seqObject) ? seqObject : null, out opened)
                || !body.TryGetValue("index", out indexObject) || !(indexObject is List<object> items))
            {
                reason = "save";
                return "the backend's answer to opening the world could not be read";
            }
            var meta = body.TryGetValue("world", out var worldObject) ? worldObject as Dictionary<string, object> : null;
            Name = Text(meta, "name") ?? "";
            lock (gate)
            {
                index.Clear();
                foreach (var item in items)
                {
                    var entry = item as Dictionary<string, object>;
                    string key = Text(entry, "key");
                    string digest = Text(entry, "sha256");
                    Json.Whole(entry != null && entry.TryGetValue("bytes", out var bytesObject) ? bytesObject : null, out long bytes);
                    Json.Whole(entry != null && entry.TryGetValue("seq", out var writtenObject) ? writtenObject : null, out long writtenAt);
                    if (key == null || digest == null || bytes < 0)
                    {
                        reason = "save";
                        return "the world's index could not be read";
                    }
                    // Digests are lowered so they compare equal to Sha256, which writes lower-case
                    // hex.
                    index[key] = (writtenAt, bytes, digest.ToLowerInvariant());
                }
                lease = token;
                closed = false;
                // lastSent starts at the opened counter, so the first checkpoint is numbered above
                // it.
                seq = lastSent = opened;
            }
            OpenedSeq = opened;
            OpenedParts = items.Count;
            return null;
        }

        /// <summary>Reads the world's parts from the Backend, opening the world
        /// first when it is not open yet. Every part's size and SHA-256 are
        /// checked against its entry in the index, and parts the index names
        /// that the Backend does not hold are reported as corruption. Null for
        /// a world that holds no parts.</summary>
        public SaveImage Load()
        {
            if (!IsOpen)
            {
                string problem = Open(out string why);
                if (problem != null)
                    throw new IOException(problem);
            }
            var clock = Stopwatch.StartNew();
            List<string> keys;
            Dictionary<string, (long seq, long bytes, string sha256)> known;
            long checkpoint;
            string leaseToken;
            lock (gate)
            {
                keys = new List<string>(index.Keys);
                // The index and lease are copied under the lock so the read runs on one consistent
                // view even if a checkpoint changes them meanwhile.
                known = new Dictionary<string, (long, long, string)>(index, StringComparer.Ordinal);
                checkpoint = seq;
                leaseToken = lease;
            }
            if (keys.Count == 0)
            {
                ReadMs = clock.Elapsed.TotalMilliseconds;
                return null; // a world that has never held a part: it has never been played
            }
            // Ordinal, so the keys are asked for in the same order every time
            keys.Sort(StringComparer.Ordinal);
            var parts = new List<SavePart>();
            long totalBytes = 0;
            // The Backend may give only some of the keys per answer; the loop asks again for the
            // rest until every key has come.
            while (keys.Count > 0)
            {
                var request = new StringBuilder("{\"lease\":"); Json.Quote(request, leaseToken);
                request.Append(",\"keys\":[");
                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0) request.Append(',');
                    Json.Quote(request, keys[i]);
                }
                request.Append("]}");
                var answer = Call("read", request.ToString());
                if (answer.error != null)
                    throw new IOException("our servers could not be reached to read the world (" + answer.error + ")");
                var body = Parse(answer.body);
                if (answer.status == 409 && Reason(body) == "lease_lost")
                    throw new IOException("another game server took the world while it was read");
                if (answer.status != 200 || body == null)
                    throw new IOException("the world could not be read (" + Refusal(answer.status, body) + ")");
                var missing = Strings(body, "missing");
                if (missing.Count > 0) // the index names parts the Backend does not hold
                    throw new InvalidDataException("the world's index names parts it does not hold: " + string.Join(", ", missing));
                int given = 0;
                foreach (var item in body.TryGetValue("parts", out var array) && array is List<object> list ? list : new List<object>())
                {
                    var entry = item as Dictionary<string, object>;
                    string key = Text(entry, "key");
                    string data = Text(entry, "data");
                    if (key == null || data == null || !known.TryGetValue(key, out var expected))
                        throw new InvalidDataException("the backend gave a part the world's index does not name");
                    byte[] bytes;
                    try { bytes = Convert.FromBase64String(data); }
                    catch (FormatException) { throw new InvalidDataException("the part " + key + " came in bytes that cannot be read"); }
                    // A part is accepted only when both its length and its SHA-256 match the index
                    // taken at opening.
                    if (bytes.Length != expected.bytes || Sha256(bytes) != expected.sha256)
                        throw new InvalidDataException("the part " + key + " is not what the world's index says (its size or SHA-256 differs)");
                    parts.Add(new SavePart { Key = key, Data = bytes });
                    totalBytes += bytes.Length;
                    keys.Remove(key);
                    given++;
                }
                var still = Strings(body, "left");
                // An answer that gives nothing yet leaves keys for later would loop for ever, so
                // it ends the read.
                if (given == 0 && still.Count > 0)
                    throw new IOException("the backend gave none of the world's parts asked for");
                // Every key still wanted must be named in left; otherwise the Backend dropped it
                // without saying.
                foreach (var key in keys)
                    if (!still.Contains(key))
                        throw new InvalidDataException("the part " + key + " was neither given nor left for later");
            }
            ReadBytes = totalBytes;
            var image = SaveCodec.Read(parts, checkpoint);
            ReadMs = clock.Elapsed.TotalMilliseconds;
            return image;
        }

        /// <summary>Keeps a checkpoint on the Backend, queued behind the ones
        /// already being written. done runs once there is an answer: true once
        /// the checkpoint is kept, false when it could not be written, the
        /// world is lost, or this store is closed or not open.</summary>
        public void Write(long at, IReadOnlyList<SavePart> parts, IReadOnlyList<string> gone, Action<bool> done)
        {
            // The lists are copied before queueing, so the caller may change its own lists while
            // the writer thread is still waiting to send them.
            var copy = new List<SavePart>(parts);
            var goneCopy = new List<string>(gone);
            lock (gate)
            {
                if (closed || lease == null || lost != null)
                {
                    done?.Invoke(false);
                    return;
                }
                // The thread is started under the lock, so two first writes cannot start two
                // writers.
                if (writer == null) // started with the first checkpoint; it ends when the world is given back
                {
                    writer = new Thread(() =>
                    {
                        foreach (var job in jobs.GetConsumingEnumerable())
                            job();
                    }) { IsBackground = true, Name = "World " + WorldId };
                    writer.Start();
                }
            }
            try
            {
                // Add throws once Close has called CompleteAdding; the catch below answers done
                // with false for that case.
                jobs.Add(() =>
                {
                    bool kept;
                    try { kept = Commit(at, copy, goneCopy); }
                    catch (Exception e) { log?.Warn("world " + WorldId + ": a checkpoint could not be written: " + e.GetBaseException().Message); kept = false; }
                    done?.Invoke(kept);
                });
            }
            catch (InvalidOperationException) // closed between the test and the add
            {
                done?.Invoke(false);
            }
        }

        // Sends one checkpoint: its parts, split over as many calls as it takes
        // to keep each under MostWriteBytes, every call but the last marked as
        // having more to come; the removed keys go with the last call. A call
        // that is not answered with success ends the checkpoint as failed
        private bool Commit(long at, List<SavePart> parts, List<string> gone)
        {
            string leaseToken;
            long number;
            lock (gate)
            {
                if (lost != null || lease == null)
                    return false;
                leaseToken = lease;
                // The number sent is the caller's at, or one past the last number sent when at is
                // not above it: with lastSent at 10, a call for 7 goes out as 11 and a call for 15
                // as 15.
                number = Math.Max(at, lastSent + 1); // above the last one sent, which may run ahead of `seq` when several detections were queued at once
                // lastSent moves before any call goes out, so a checkpoint that fails still uses
                // up its number and the next one goes above it.
                lastSent = number;                   // once any part of it is out, nothing below it goes out
            }
            var clock = Stopwatch.StartNew();
            long totalBytes = 0;
            var groups = new List<List<SavePart>> { new List<SavePart>() };
            var groupBytes = new List<long> { 0 };
            foreach (var part in parts)
            {
                long weight = part.Data?.Length ?? 0;
                // A new call starts when this part would take the current one over
                // the limit; a part bigger than the limit goes in a call of its own
                if (groupBytes[groupBytes.Count - 1] > 0 && groupBytes[groupBytes.Count - 1] + weight > MostWriteBytes)
                {
                    groups.Add(new List<SavePart>());
                    groupBytes.Add(0);
                }
                groups[groups.Count - 1].Add(part);
                groupBytes[groupBytes.Count - 1] += weight;
                totalBytes += weight;
            }
            for (int i = 0; i < groups.Count; i++)
            {
                bool last = i == groups.Count - 1;
                // The capacity guesses the base64 size, four characters per three bytes, plus room
                // for keys and digests; it is capped so the int cast cannot overflow.
                var body = new StringBuilder((int)Math.Min(int.MaxValue / 2, 256 + groupBytes[i] / 3 * 4 + groups[i].Count * 192));
                body.Append("{\"lease\":"); Json.Quote(body, leaseToken);
                body.Append(",\"seq\":").Append(Json.Number(number));
                body.Append(",\"parts\":[");
                for (int p = 0; p < groups[i].Count; p++)
                {
                    var part = groups[i][p];
                    var bytes = part.Data ?? Array.Empty<byte>();
                    if (p > 0) body.Append(',');
                    body.Append("{\"key\":"); Json.Quote(body, part.Key);
                    body.Append(",\"data\":\"").Append(Convert.ToBase64String(bytes));
                    body.Append("\",\"sha256\":\"").Append(Sha256(bytes)).Append("\"}");
                }
                body.Append("],\"gone\":[");
                // Removed keys ride only with the last call, so the Backend sees them only when
                // every part of the checkpoint has been sent.
                if (last)
                    for (int g = 0; g < gone.Count; g++)
                    {
                        if (g > 0) body.Append(',');
                        Json.Quote(body, gone[g]);
                    }
                body.Append(']');
                // Every call but the last says more is coming, so the checkpoint is kept as a
                // whole only once its last call is answered.
                if (!last) body.Append(",\"more\":true");
                body.Append('}');
                Interlocked.Increment(ref writeCalls);
                var answer = Call("write", body.ToString());
                if (!Answered(answer.status, answer.body, answer.error, number))
                    return false;
                if (last)
                {
                    var answered = Parse(answer.body);
                    if (answered != null && answered.TryGetValue("bytes", out var counted) && Json.Whole(counted, out long count))
                        WorldBytes = count;
                }
            }
            // seq rises only after every call of the checkpoint was answered with success.
            lock (gate) { seq = number; failedInARow = 0; }
            Interlocked.Increment(ref written);
            if (parts.Count > 0 || gone.Count > 0)
            {
                Interlocked.Increment(ref writtenWithParts);
                LastParts = parts.Count;
                LastBytes = totalBytes;
                LastMs = clock.Elapsed.TotalMilliseconds;
                log?.Info(
                    "world " + WorldId + ": checkpoint " + number.ToString(CultureInfo.InvariantCulture)
                    + " kept on our servers: " + parts.Count + " part" + (parts.Count == 1 ? "" : "s")
                    + ", " + (totalBytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB"
                    + (gone.Count > 0 ? ", " + gone.Count + " gone" : "")
                    + ", in " + groups.Count + " write" + (groups.Count == 1 ? "" : "s")
                    + " and " + LastMs.ToString("0", CultureInfo.InvariantCulture) + " ms; "
                    + "the world keeps " + ((double)WorldBytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB");
            }
            return true;
        }

        private bool Answered(int status, string body, string problem, long number)
        {
            if (status == 200 && problem == null) return true;
            var answered = Parse(body);
            string reason = Reason(answered);
            if (status == 409 && reason == "lease_lost")
            {
                Lose("our servers say another game server holds the world now (its lease was lost)");
                return false;
            }
            if (status == 409 && reason == "old_seq" && answered != null && answered.TryGetValue("seq", out var newer) && Json.Whole(newer, out long held))
            {
                // The Backend's counter is taken as a floor, so the next checkpoint is numbered
                // above what the world already holds; this refusal does not count towards
                // failedInARow.
                lock (gate) lastSent = Math.Max(lastSent, held);
                log?.Warn("world " + WorldId + ": checkpoint " + number.ToString(CultureInfo.InvariantCulture) + " was refused: the world holds " + held.ToString(CultureInfo.InvariantCulture) + " already; the next goes above it");
                return false;
            }
            int unreachable;
            // Only failures other than a lost lease or an old number count here; any kept
            // checkpoint puts the count back to zero.
            lock (gate) unreachable = ++failedInARow;
            string what = problem != null ? "no answer: " + problem : Refusal(status, answered);
            log?.Warn("world " + WorldId + ": checkpoint " + number.ToString(CultureInfo.InvariantCulture) + " could not be written (" + what + "); " + unreachable + " in a row");
            // With MostUnreachable at 4, the fourth failure in a row marks the world lost and
            // Write then refuses every later checkpoint.
            if (unreachable >= MostUnreachable)
                Lose(unreachable + " checkpoints in a row could not be written on our servers (" + what + ")");
            return false;
        }

        private void Lose(string why)
        {
            lock (gate)
            {
                if (lost != null) return;
                lost = why;
            }
            log?.Warn("world " + WorldId + ": it is no longer this server's: " + why);
        }

        /// <summary>Finishes the checkpoints being written and lets go of the
        /// world's lease at the Backend, so another game server may open it
        /// without waiting for the lease to lapse. Safe to call more than once,
        /// and after the lease is lost.</summary>
        public void Close()
        {
            Thread worker;
            string leaseToken;
            lock (gate)
            {
                if (closed) return;
                closed = true;
                worker = writer;
            }
            if (worker != null)
            {
                // CompleteAdding lets the writer finish the queued checkpoints and then leave its
                // loop; Join waits at most CloseWait for that.
                jobs.CompleteAdding();
                if (!worker.Join(CloseWait))
                    log?.Warn("world " + WorldId + ": a checkpoint was still being written when the world was let go");
            }
            // The lease is taken and cleared under the lock, so a second Close or a late Commit
            // sees no lease and sends nothing.
            lock (gate) { leaseToken = lease; lease = null; }
            if (leaseToken == null) return;
            var request = new StringBuilder("{\"lease\":"); Json.Quote(request, leaseToken); request.Append('}');
            var answer = Call("close", request.ToString());
            if (answer.error != null)
                log?.Warn("world " + WorldId + ": its lease could not be ended (" + answer.error + "); it lapses by itself within two minutes");
            else if (answer.status != 200 && lost == null)
                log?.Warn("world " + WorldId + ": its lease could not be ended (" + Refusal(answer.status, Parse(answer.body)) + ")");
        }

        // One call to the Backend, against its own deadline: the status, the
        // answer's body, or why there was no answer
        private (int status, string body, string error) Call(string what, string json)
        {
            try
            {
                using (var deadline = new CancellationTokenSource(CallTimeout))
                using (var sent = new HttpRequestMessage(HttpMethod.Post, url + "/worlds/" + WorldId + "/" + what))
                {
                    sent.Headers.Add("X-Server-Key", key);
                    sent.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
                    // Reading headers first lets the body be read in pieces, so an answer above
                    // MostAnswerBytes is cut off before it is all held in memory.
                    using (var answer = Http.SendAsync(sent, HttpCompletionOption.ResponseHeadersRead, deadline.Token).GetAwaiter().GetResult())
                    using (var body = answer.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var inRam = new MemoryStream())
                    {
                        var buffer = new byte[65536];
                        while (true)
                        {
                            int got = body.ReadAsync(buffer, 0, buffer.Length, deadline.Token).GetAwaiter().GetResult();
                            if (got <= 0) break;
                            if (inRam.Length + got > MostAnswerBytes)
                                return (0, null, "the answer is bigger than it may be");
                            inRam.Write(buffer, 0, got);
                        }
                        // GetBuffer may be longer than the data; only the first Length bytes are
                        // decoded.
                        return ((int)answer.StatusCode, new UTF8Encoding(false, false).GetString(inRam.GetBuffer(), 0, (int)inRam.Length), null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return (0, null, "no answer within " + CallTimeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s");
            }
            catch (Exception e)
            {
                string reason = e.GetBaseException().Message;
                return (0, null, reason.Length > 200 ? reason.Substring(0, 200) : reason);
            }
        }

        // The answer's body as a JSON object (null when it is not one)
        private static Dictionary<string, object> Parse(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            try { return Json.Parse(body) as Dictionary<string, object>; }
            catch (FormatException) { return null; }
        }

        private static string Text(Dictionary<string, object> d, string name)
        {
            return d != null && d.TryGetValue(name, out var v) ? v as string : null;
        }

        private static string Reason(Dictionary<string, object> d)
        {
            return Text(d, "reason");
        }

        // A string array in an answer: absent or mistyped is an empty list
        private static List<string> Strings(Dictionary<string, object> d, string name)
        {
            var list = new List<string>();
            if (d != null && d.TryGetValue(name, out var array) && array is List<object> items)
                foreach (var item in items)
                    if (item is string s) list.Add(s);
            return list;
        }

        private static string Refusal(int status, Dictionary<string, object> d)
        {
            string reason = Reason(d);
            string error = Text(d, "error");
            string text = "HTTP " + status.ToString(CultureInfo.InvariantCulture)
                + (reason != null ? " " + reason : "") + (error != null ? ": " + error : "");
            return text.Length > 300 ? text.Substring(0, 300) : text;
        }

        private static string Short(string s)
        {
            return s.Length > 64 ? s.Substring(0, 64) : s;
        }

        // The lower-case hex SHA-256 of some bytes
        public static string Sha256(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }
    }
}
