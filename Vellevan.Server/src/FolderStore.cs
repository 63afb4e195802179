using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    /// <summary>
    /// <see cref="IWorldStore"/> в папке — миров одного уровня: у имени своя запись на каждый уровень,
    /// а под них — сам мир, записанный так же по-взрослому: каждая часть в свой
    /// файл, имя по содержимому, отдельная запись о всём.
    /// </summary>
    /// <remarks>
    /// Что <see cref="Write"/> обещает переписчику: файл остаётся либо стар, либо полностью нов,
    /// и запись не проходит, пока файл не сказал SHA-256 записанного. SHA в записи — проверка при чтении,
    /// но и имя у каждого файла — проверка самой записи: файла с таким именем и размером не могло быть до
    /// записи, значит всё что с таким именем — новее.
    ///
    /// Диск пишет в своём потоке: иначе каждые полминуты сервер замирает на секунды. Бегом записываются
    /// уже ставшие не нужны файлы: в каждом частью лежит число шагов мира, меньше не будет ни у одного.
    ///
    /// Два сервера в одной папке — два слепка мира. Поэтому занят уровень замком на файле.
    /// </remarks>
    public sealed class FolderStore : IWorldStore
    {
        public const string IndexName = "index.json";
        public const string PartsName = "parts";
        public const int IndexFormat = 1;

        public readonly string Root;
        public readonly string Level;
        public readonly string Folder;

        private readonly ILog log;
        private readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
        /// <summary>
        /// Mirrors the rows of the last index that was read or written. Commit builds the next
        /// index from it, so parts not resent in a save are carried forward.
        /// </summary>
        private readonly Dictionary<string, Entry> index = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// The open lock stream. While it stays open with FileShare.None, a second process cannot
        /// open the same lock file.
        /// </summary>
        private FileStream held;
        private Thread writer;
        private long madeAt, savedAt;
        public string Note { get; private set; }

        public FolderStore(string worlds, string level, ILog log = null)
        {
            // У имени своя запись на каждый уровень: это же — часть адреса, без которой запись можно
            // назвать кому угодно, с любой стороны папки.
            if (!IsLevelId(level)) throw new ArgumentException("'" + level + "' is not a level's id");
            Root = Path.GetFullPath(worlds);
            Level = level;
            Folder = Path.Combine(Root, level);
            this.log = log;
        }

        private static bool IsLevelId(string Id)
        {
            // The first character must be a lowercase letter. After that, lowercase letters,
            // digits, '-' and '_', up to 64 characters in all.
            if (string.IsNullOrEmpty(Id) || Id.Length > 64 || Id[0] < 'a' || Id[0] > 'z') return false;
            foreach (var C in Id)
                if (!(C is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')) return false;
            return true;
        }

        public string IndexFile => Path.Combine(Folder, IndexName);

        /// <summary>
        /// Файл, держащий уровень: имя вне папки уровня, чтобы разбор записи не застал его среди
        /// файлов мира. Держится до <see cref="Close"/>.
        /// </summary>
        private string LockFile => Path.Combine(Root, Level + ".lock");

        /// <summary>
        /// Занимает уровень. Занято — значит, другой процесс; повторный вызов — спокойный.
        /// </summary>
        public bool TryLock()
        {
            if (held != null) return true;
            try
            {
                Directory.CreateDirectory(Root);
                // An IOException means another process already holds the file. Other exceptions,
                // such as access denied, propagate.
                held = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Возвращает рабочему каталогу чистый мир: испорченный или позапрошлый ответ лежит в <c>worlds/</c>,
        /// чтобы человек мог на него посмотреть или вернуть.
        /// </summary>
        /// <param name="why">Слово в имя: прочитался плохо — <c>broken</c>, позапрошлый — <c>previous</c>.</param>
        /// <returns>Имя, под которым лежит старое, или null, если мира ещё не было.</returns>
        public string PutAside(string why)
        {
            if (!Directory.Exists(Folder)) return null;
            // The name is level.why-unixseconds. A -2, -3 and so on suffix is added if that folder
            // already exists, for example "main.broken-1700000000-2".
            var Stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var Name = Level + "." + why + "-" + Stamp.ToString(CultureInfo.InvariantCulture);
            for (var C = 2; Directory.Exists(Path.Combine(Root, Name)); C++)
                Name = Level + "." + why + "-" + Stamp.ToString(CultureInfo.InvariantCulture) + "-" + C.ToString(CultureInfo.InvariantCulture);
            Directory.Move(Folder, Path.Combine(Root, Name));
            // Прежний индекс уже не этой папки — удержание частей с ним не разойдётся.
            index.Clear();
            return Name;
        }

        public SaveImage Load()
        {
            // A level with no index counts as new and returns null, with no note.
            index.Clear();
            if (!File.Exists(IndexFile)) return null;

            string Why;
            try
            {
                var Image = Read(out Why);
                if (Image != null) return Image;
            }
            catch (Exception E) when (E is IOException or UnauthorizedAccessException or InvalidDataException or FormatException)
            {
                Why = E.Message;
            }

            // Read may have filled some rows before it failed, so they are dropped before the
            // folder is moved aside.
            index.Clear();
            var Put = PutAside("broken");
            Note = "The world of " + Level + " could not be read (" + Why + "): it was put aside as worlds/" + Put + ", and a new world was made.";
            log?.Warn(Note);
            return null;
        }

        private SaveImage Read(out string Why)
        {
            Why = null;
            var Tree = Json.Parse(File.ReadAllText(IndexFile)) as Dictionary<string, object>;
            if (Tree == null || !Tree.TryGetValue("format", out var Format)
                || !Json.Whole(Format, out var Number) || Number != IndexFormat)
            { Why = "its index is not one this game reads"; return null; }

            Json.Whole(Tree.TryGetValue("seq", out var Seq) ? Seq : null, out var WorldSeq);
            Json.Whole(Tree.TryGetValue("madeAt", out var Made) ? Made : null, out madeAt);
            Json.Whole(Tree.TryGetValue("savedAt", out var Saved) ? Saved : null, out savedAt);
            if (!Tree.TryGetValue(PartsName, out var Listed) || !(Listed is List<object> Parts))
            { Why = "its index lists no parts"; return null; }

            var Files = new List<SavePart>();
            foreach (var Item in Parts)
            {
                if (!(Item is Dictionary<string, object> Row))
                { Why = "its index has a part that is not one"; return null; }
                var Name = Row.TryGetValue("key", out var Key) ? Key as string : null;
                var File = Row.TryGetValue("file", out var FileName) ? FileName as string : null;
                var Hash = Row.TryGetValue("sha256", out var Check) ? Check as string : null;
                Json.Whole(Row.TryGetValue("bytes", out var Size) ? Size : null, out var Bytes);
                Json.Whole(Row.TryGetValue("seq", out var PartSeq) ? PartSeq : null, out var PieceSeq);
                Json.Whole(Row.TryGetValue("count", out var Counted) ? Counted : null, out var Count);
                // File names come from the index, so GoodName stops them from pointing outside the
                // parts folder.
                if (Name == null || !GoodName(Name) || File == null || !GoodName(File) || Hash == null)
                { Why = "its index names a part wrongly"; return null; }

                var Path = System.IO.Path.Combine(this.Folder, PartsName, File);
                if (!System.IO.File.Exists(Path)) { Why = "the part " + Name + " is missing"; return null; }
                var Body = System.IO.File.ReadAllBytes(Path);
                // Both size and SHA-256 must match. A part that is truncated or changed makes the
                // whole world unreadable rather than partly loaded.
                if (Body.Length != Bytes || Sha256(Body) != Hash)
                { Why = "the part " + Name + " is not what was kept"; return null; }

                Files.Add(new SavePart { Key = Name, Data = Body });
                index[Name] = new Entry { Key = Name, File = File, Seq = PieceSeq, Bytes = Bytes, Sha = Hash, Count = (int)Count };
            }
            return SaveCodec.Read(Files, WorldSeq);
        }

        private static bool GoodName(string Name)
        {
            if (Name.Length == 0 || Name.Length > 96 || Name == "." || Name == "..") return false;
            foreach (var C in Name)
                if (!(C is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '.' or '-' or '_' or ':')) return false;
            return true;
        }

        /// <summary>
        /// Each save writes a new file named by key and seq, for example "region:3:4" at seq 12
        /// becomes "region_3_4.12.bin". Files from the previous index are never overwritten.
        /// </summary>
        private static string FileOf(string Key, long Seq) => Key.Replace(':', '_') + "." + Seq.ToString(CultureInfo.InvariantCulture) + ".bin";

        public void Write(long seq, IReadOnlyList<SavePart> parts, IReadOnlyList<string> gone, Action<bool> done)
        {
            // An empty save finishes at once, reports success, and does not start the writer
            // thread.
            if (parts.Count == 0 && gone.Count == 0) { done?.Invoke(true); return; }

            // The lists are copied, because the job runs later on another thread.
            var Keep = new List<SavePart>(parts);
            var Sweep = new List<string>(gone);
            Start();
            // Only I/O and data errors become done(false). Other exceptions escape the job and end
            // the writer thread.
            jobs.Add(() => { bool Ok; try { Ok = Commit(seq, Keep, Sweep); } catch (Exception E) when (E is IOException or UnauthorizedAccessException or InvalidDataException) { log?.Warn("the world of " + Level + " could not be kept: " + E.Message); Ok = false; } done?.Invoke(Ok); });
        }

        private void Start()
        {
            if (writer != null) return;
            // A single thread drains jobs in order, so saves commit in the order Write was called.
            writer = new Thread(() => { foreach (var Job in jobs.GetConsumingEnumerable()) Job(); })
            {
                IsBackground = true,
                Name = "World store " + Level
            };
            writer.Start();
        }

        private bool Commit(long Seq, List<SavePart> Parts, List<string> Gone)
        {
            var Fold = Path.Combine(Folder, PartsName);
            Directory.CreateDirectory(Fold);

            // Берётся всё удержанное, заменяется только то, что пришло.
            var Chosen = new Dictionary<string, Entry>(index, StringComparer.Ordinal);
            foreach (var Part in Parts)
            {
                if (!GoodName(Part.Key)) throw new InvalidDataException("'" + Part.Key + "' cannot be a part's key");
                var File = FileOf(Part.Key, Seq);
                using (var Out = new FileStream(System.IO.Path.Combine(Fold, File), FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Out.Write(Part.Data, 0, Part.Data.Length);
                    // Each part is flushed to disk before the index that names it is written.
                    Out.Flush(flushToDisk: true);
                }

                Chosen[Part.Key] = new Entry
                {
                    Key = Part.Key, File = File, Seq = Seq, Bytes = Part.Data.Length, Sha = Sha256(Part.Data),
                    Count = CountIn(Part)
                };
                // madeAt and savedAt change only when a "head" part is written. Otherwise the
                // values from the last read or save are kept.
                if (Part.Key == "head")
                {
                    var Head = SaveCodec.UnpackHead(Part.Data);
                    savedAt = Head.SavedAt;
                    madeAt = Head.MadeAt;
                }
            }
            foreach (var Key in Gone) Chosen.Remove(Key);

            var Text = new StringBuilder();
            Text.Append("{\n  \"format\": ").Append(Json.Number(IndexFormat));
            Text.Append(",\n  \"level\": "); Json.Quote(Text, Level);
            Text.Append(",\n  \"seq\": ").Append(Json.Number(Seq));
            Text.Append(",\n  \"madeAt\": ").Append(Json.Number(madeAt));
            Text.Append(",\n  \"savedAt\": ").Append(Json.Number(savedAt));
            long Bytes = 0; int Pieces = 0, Players = 0, Animals = 0;
            var Names = new List<string>(Chosen.Keys);
            // Ordinal sort, so the index text is the same for the same contents.
            Names.Sort(StringComparer.Ordinal);
            foreach (var Name in Names)
            {
                var Row = Chosen[Name];
                Bytes += Row.Bytes;
                if (Name == "players") Players = Row.Count;
                else if (Name == "animals") Animals = Row.Count;
                else if (Worlds.IsRegionKey(Name, out _, out _)) Pieces += Row.Count;
            }
            Text.Append(",\n  \"bytes\": ").Append(Json.Number(Bytes));
            Text.Append(",\n  \"pieces\": ").Append(Json.Number(Pieces));
            Text.Append(",\n  \"players\": ").Append(Json.Number(Players));
            Text.Append(",\n  \"animals\": ").Append(Json.Number(Animals));
            Text.Append(",\n  \"parts\": [");
            for (var I = 0; I < Names.Count; I++)
            {
                var Row = Chosen[Names[I]];
                Text.Append(I == 0 ? "\n    " : ",\n    ").Append("{ \"key\": "); Json.Quote(Text, Row.Key);
                Text.Append(", \"seq\": ").Append(Json.Number(Row.Seq));
                Text.Append(", \"file\": "); Json.Quote(Text, Row.File);
                Text.Append(", \"bytes\": ").Append(Json.Number(Row.Bytes));
                Text.Append(", \"count\": ").Append(Json.Number(Row.Count));
                Text.Append(", \"sha256\": "); Json.Quote(Text, Row.Sha);
                Text.Append(" }");
            }
            Text.Append("\n  ]\n}\n");
            // The index is written to a side file, flushed, and then swapped in. A reader sees
            // either the old index or the complete new one.
            var New = IndexFile + ".new";
            using (var Out = new FileStream(New, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var Body = new UTF8Encoding(false).GetBytes(Text.ToString());
                Out.Write(Body, 0, Body.Length);
                Out.Flush(flushToDisk: true);
            }
            if (File.Exists(IndexFile)) File.Replace(New, IndexFile, null);
            else File.Move(New, IndexFile);

            // The in-memory rows change only after the new index is on disk.
            index.Clear();
            foreach (var Pair in Chosen) index[Pair.Key] = Pair.Value;

            // Последнее: чужого и старше этого индекса в папке не остаётся. Так запись, оборванная на
            // любом слове, только лишает памяти — головной файл прежнего остался на месте.
            var Keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var Row in index.Values) Keep.Add(Row.File);
            // Deleting happens after the swap, so a crash before this point leaves only extra
            // files, never an index that names a missing part. A failed delete is ignored, and the
            // next commit tries again.
            foreach (var File in Directory.GetFiles(Fold))
                if (!Keep.Contains(Path.GetFileName(File)))
                {
                    try { System.IO.File.Delete(File); }
                    catch (IOException) { }
                }
            return true;
        }

        /// <summary>Сколько предметов в части, для итогов индекса; без разбора всего мира.</summary>
        private static int CountIn(SavePart Part)
        {
            // A part that cannot be unpacked counts as 0 instead of failing the save. Keys that
            // are not players, animals or a region also count 0.
            try
            {
                if (Part.Key == "players") return SaveCodec.UnpackPlayers(Part.Data).Count;
                if (Part.Key == "animals") return SaveCodec.UnpackAnimals(Part.Data).Count;
                if (Worlds.IsRegionKey(Part.Key, out var ChunkX, out var ChunkZ))
                    return SaveCodec.UnpackRegion(Part.Data, ChunkX, ChunkZ).Pieces.Count;
            }
            catch (InvalidDataException) { }
            return 0;
        }

        public void Close()
        {
            if (writer != null)
            {
                jobs.CompleteAdding();
                // Waits at most 10 seconds for queued saves. After CompleteAdding, the store's
                // writer is not started again.
                writer.Join(TimeSpan.FromSeconds(10));
                writer = null;
            }
            // Releasing the lock lets another process take the level.
            held?.Dispose();
            held = null;
        }

        /// <summary>
        /// Итоги записи в любой папке по её индексу, без разбора мира.
        /// </summary>
        public static Summary Read(string worldFolder)
        {
            try
            {
                var File = Path.Combine(worldFolder, IndexName);
                if (!System.IO.File.Exists(File)) return null;
                var Tree = Json.Parse(System.IO.File.ReadAllText(File)) as Dictionary<string, object>;
                if (Tree == null) return null;
                long Get(string Name)
                    => Tree.TryGetValue(Name, out var At) && Json.Whole(At, out var Seq) ? Seq : 0;
                return new Summary
                {
                    Seq = Get("seq"),
                    MadeAt = Get("madeAt"), SavedAt = Get("savedAt"),
                    Bytes = Get("bytes"),
                    Pieces = (int)Get("pieces"), Players = (int)Get("players"), Animals = (int)Get("animals"),
                    Parts = Tree.TryGetValue(PartsName, out var Parts) && Parts is List<object> All ? All.Count : 0
                };
            }
            catch (Exception E) when (E is IOException or UnauthorizedAccessException or FormatException) { return null; }
        }

        public static string Sha256(byte[] data)
        {
            using (var SHA = System.Security.Cryptography.SHA256.Create())
            {
                var Sum = SHA.ComputeHash(data);
                var Sb = new StringBuilder(64);
                // Gives 64 lowercase hex characters, the form that is stored in and compared
                // against the index.
                foreach (var B in Sum) Sb.Append(B.ToString("x2", CultureInfo.InvariantCulture));
                return Sb.ToString();
            }
        }

        private sealed class Entry
        {
            public string Key, File, Sha;
            public long Seq, Bytes;
            public int Count;
        }

        /// <summary>Что стоит на диске в этот миг, без слов об игроках.</summary>
        public sealed class Summary
        {
            public long Seq, MadeAt, SavedAt, Bytes;
            public int Pieces, Players, Animals, Parts;
        }
    }
}
