using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Core;

namespace Vellevan.Server
{
	/// <summary>
	/// Where this server keeps the levels it has been asked about, fetched from the backend.
	///
	/// A level's files live once, under the fingerprint that names them, and every version of
	/// every level that keeps a file with the same fingerprint links it from there: the
	/// backend answers with the list, what is already here is linked into the version's
	/// folder and the rest is fetched, checked against the fingerprint it was fetched under,
	/// and put where every version will find it. A list whose paths do not say what kind of
	/// file they name, or a file whose bytes do not match their fingerprint: the version is
	/// refused.
	///
	/// Fetched versions are kept up to a size, and the least recently named is let go when
	/// the store grows past it: never while a Prepare still holds the version, and never a
	/// file another version names. A version this server no longer holds is simply one it
	/// has to ask the backend about again.
	/// </summary>
	public sealed class LevelCache
	{
		/// <summary>
		/// The most versions are kept for up to: 2 GB. Set before the first fetch.
		/// </summary>
		public static long MostBytes = 2L * 1024 * 1024 * 1024;

		/// <summary>
		/// How long the backend has, asked for a version's list of files. A list is a
		/// few kilobytes; more than this is not an answer, it is a blackhole.
		/// </summary>
		public static TimeSpan ListTimeout = TimeSpan.FromSeconds(15);

		/// <summary>
		/// How long the backend has, asked for each file.
		/// </summary>
		public static TimeSpan FileTimeout = TimeSpan.FromSeconds(45);

		/// <summary>
		/// How many of a version's files are asked for at once, each on its own connection.
		/// </summary>
		public const int FetchesAtOnce = 4;

		private const int MostListBytes = 1024 * 1024;

		[DllImport("libc", SetLastError = true)]
		private static extern int link(string existing, string made);

		private readonly string root;
		private readonly string url;
		private readonly string key;
		private readonly ILog log;
		/// <summary>
		/// No client-wide timeout: each request gets its own limit through a linked token in Get,
		/// so a large file can be given longer than a list without the client cutting either short.
		/// </summary>
		private readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
		private readonly object gate = new object();

		/// <summary>
		/// What the store holds, by fingerprint: the size of each file.
		/// </summary>
		private readonly Dictionary<string, long> files = new Dictionary<string, long>(StringComparer.Ordinal);

		/// <summary>
		/// The versions laid out here, by key: the order in which they are let go when the
		/// store is too big comes from when each was last named.
		/// </summary>
		private readonly Dictionary<string, Kept> kept = new Dictionary<string, Kept>(StringComparer.Ordinal);

		/// <summary>
		/// The versions a Prepare holds, by key, each with how many hold it: not let go
		/// while there are any.
		/// </summary>
		private readonly Dictionary<string, int> holding = new Dictionary<string, int>(StringComparer.Ordinal);

		/// <summary>
		/// The versions an unfinished fetch is laying out, by key, each with its list:
		/// their files are not let go while the fetch is unfinished.
		/// </summary>
		private readonly Dictionary<string, List<Entry>> pending = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);

		private bool read;
		private int fetches;

		public LevelCache(string folder, string backendUrl, string serverKey, ILog log)
		{
			this.root = Path.GetFullPath(folder);
			this.url = backendUrl.TrimEnd('/');
			this.key = serverKey;
			this.log = log;
		}

		/// <summary>
		/// Where the cache keeps its files, by full path. A level read from here is the
		/// cache's level.
		/// </summary>
		public string Root { get { return this.root; } }

		/// <summary>How many files have been fetched from the backend since the server started.</summary>
		public int Fetches { get { return Volatile.Read(ref this.fetches); } }

		private string FilesDir { get { return Path.Combine(this.root, "files"); } }
		private string LevelsDir { get { return Path.Combine(this.root, "levels"); } }
		private string FolderOf(string game, int number) { return Path.Combine(this.LevelsDir, game, number.ToString(CultureInfo.InvariantCulture)); }
		private string ListOf(string game, int number) { return this.FolderOf(game, number) + ".list"; }
		private string FileOf(string fingerprint) { return Path.Combine(this.FilesDir, fingerprint); }

		/// <summary>How many of the cache's files take up how many bytes, right now.</summary>
		public long Bytes
		{
			get
			{
				lock (this.gate)
				{
					this.ReadOnce();
					return this.Weight();
				}
			}
		}

		/// <summary>
		/// A fetched version: its files, and how much work getting it took.
		/// </summary>
		public sealed class Version
		{
			public string Game;
			public int Number;

			/// <summary>The version's folder, by full path.</summary>
			public string Folder;

			/// <summary>The version's key: the game and the number as one name.</summary>
			public string Key;

			/// <summary>Every file the version keeps.</summary>
			public List<Entry> Files;

			/// <summary>How many files were not here already and were fetched in this call.</summary>
			public int Fetched;

			/// <summary>How many bytes those fetches brought in this call.</summary>
			public long FetchedBytes;

			/// <summary>How long getting the version took, in milliseconds.</summary>
			public double Ms;
		}

		/// <summary>
		/// A file of a fetched version, how much of it there is, and what kind it is.
		/// `Copied` is whether it is a copy of the store's file rather than a link to it:
		/// the layout writes a copy when a link is not available.
		/// </summary>
		public sealed class Entry
		{
			public string Path;
			public string Fingerprint;
			public long Bytes;
			public LevelPaths.Kind Kind;
			public bool Copied;
		}

		/// <summary>
		/// Makes sure the version's files are all here and says where that is, or says that
		/// they cannot be had and why. A version the server already has is not asked about:
		/// its list is a record of what the backend said when it was fetched.
		///
		/// The version is held while the server has it, so that the tidying that goes with a
		/// fetch does not let it go; the caller says when it is done, with Release.
		/// </summary>
		public string Prepare(string game, int number, CancellationToken cancel, out Version version, out bool lasting)
		{
			version = null;
			lasting = false;
			if (!LevelPaths.IsGameId(game) || number < 1)
			{
				// A version's address is those two lines, and the URL is built from them
				// alone: a slash or a dot each inside them would be a request this server
				// was never meant to make.
				lasting = true;
				return "the level's id or version is not one of ours";
			}
			Stopwatch timer = Stopwatch.StartNew();
			string key = KeyOf(game, number);
			lock (this.gate)
			{
				this.ReadOnce();
				int held;
				// Held before the kept check and before any fetch, so a Trim run by another caller
				// between here and the end of the fetch cannot let this version go; every path
				// that ends in a problem gives the hold back in the finally below.
				this.holding[key] = this.holding.TryGetValue(key, out held) ? held + 1 : 1;
				Kept done;
				// Both the record and the folder must be there: a folder removed by hand since the
				// read falls through to a fresh fetch instead of handing out a path with nothing
				// under it.
				if (this.kept.TryGetValue(key, out done) && Directory.Exists(this.FolderOf(game, number)))
				{
					// Its list is already here and its files are laid out here: nothing to
					// fetch, and what is named is recent.
					done.Used = DateTime.UtcNow;
					Touch(this.ListOf(game, number));
					version = new Version
					{
						Game = game,
						Number = number,
						Key = key,
						Folder = this.FolderOf(game, number),
						Files = done.List,
						Ms = timer.Elapsed.TotalMilliseconds,
					};
					return null;
				}
			}
			string problem = null;
			Version fetched = new Version { Game = game, Number = number, Key = key, Folder = this.FolderOf(game, number) };
			try
			{
				List<Entry> list;
				problem = this.FetchList(game, number, cancel, out list, out lasting);
				if (problem == null)
				{
					// The list's files, as far as they are not already here: each file is
					// taken by its fingerprint and linked into the version's folder, so a
					// version costs the files it adds and not a copy of everything it shares.
					fetched.Files = list;
					lock (this.gate)
						this.pending[key] = list;
					problem = this.FetchFiles(list, cancel, fetched);
				}
				if (problem == null)
					problem = this.LayOut(fetched);
			}
			catch (OperationCanceledException)
			{
				problem = "the level's files could not be fetched in time";
			}
			catch (Exception problemOfIt) when (problemOfIt is IOException || problemOfIt is UnauthorizedAccessException)
			{
				problem = "the level's files could not be kept on this server: " + problemOfIt.Message;
			}
			finally
			{
				lock (this.gate)
				{
					// Removed whether or not the fetch succeeded: on success LayOut has already
					// put the list in kept, which names the same fingerprints from then on.
					this.pending.Remove(key);
					if (problem != null)
						this.Unhold(key);
				}
			}
			if (problem != null)
				return problem;
			fetched.Ms = timer.Elapsed.TotalMilliseconds;
			version = fetched;
			// Trimmed only after the new version is both kept and held, so the room it takes is
			// counted and it cannot be the one let go.
			lock (this.gate)
				this.Trim();
			return null;
		}

		/// <summary>
		/// Says that the use a Prepare held this version for is over, and lets the store
		/// shrink back within its limit.
		/// </summary>
		public void Release(Version version)
		{
			if (version == null)
				return;
			lock (this.gate)
			{
				this.Unhold(version.Key);
				this.Trim();
			}
		}

		private void Unhold(string k)
		{
			int held;
			if (!this.holding.TryGetValue(k, out held))
				return;
			if (held <= 1)
				this.holding.Remove(k);
			else
				this.holding[k] = held - 1;
		}

		/// <summary>Reads what the folder holds, the first time anything asks.</summary>
		private void ReadOnce()
		{
			if (this.read)
				return;
			this.read = true;
			Directory.CreateDirectory(this.FilesDir);
			Directory.CreateDirectory(this.LevelsDir);
			foreach (string full in Directory.GetFiles(this.FilesDir))
			{
				string name = Path.GetFileName(full);
				if (LevelPaths.IsFingerprint(name))
					this.files[name] = new FileInfo(full).Length;
				else
					TryDelete(full);
			}
			foreach (string gameDir in Directory.GetDirectories(this.LevelsDir))
			{
				string gameId = Path.GetFileName(gameDir);
				if (!LevelPaths.IsGameId(gameId))
				{
					TryDeleteTree(gameDir);
					continue;
				}
				foreach (string versionDir in Directory.GetDirectories(gameDir))
				{
					string naming = Path.GetFileName(versionDir);
					int number;
					// The name must print back to itself, so "007" or "+7" is refused rather than
					// read as 7 and later found under a different folder than FolderOf gives.
					if (!int.TryParse(naming, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 ||
					    number.ToString(CultureInfo.InvariantCulture) != naming || !File.Exists(versionDir + ".list"))
					{
						TryDeleteTree(versionDir); // Cannot be one of ours laid out.
						continue;
					}
					List<Entry> list = ReadList(versionDir + ".list");
					// A version whose list names a fingerprint missing from the store cannot be
					// laid out again from it, so it is dropped whole; name-only entries have no
					// file and are exempt.
					if (list == null || list.Exists(e => !NameOnly(e) && !this.files.ContainsKey(e.Fingerprint)))
					{
						// Its list is gone, or names a file the store holds no more: the
						// version is not one of ours any more, and the next fetch remakes it
						// rather than making do with what is left.
						TryDeleteTree(versionDir);
						TryDelete(versionDir + ".list");
						continue;
					}
					long copies = 0;
					foreach (Entry e in list)
						if (e.Copied)
							copies += e.Bytes;
					this.kept[KeyOf(gameId, number)] = new Kept
					{
						List = list,
						Used = File.GetLastWriteTimeUtc(versionDir + ".list"),
						// What the version cost past the store: the copies its links could
						// not be.
						Copies = copies,
					};
				}
				// A list with no folder beside it is one someone cut out: tidied with it.
				foreach (string full in Directory.GetFiles(gameDir))
					if (full.EndsWith(".list", StringComparison.Ordinal) && !Directory.Exists(full.Substring(0, full.Length - ".list".Length)))
						TryDelete(full);
			}
			this.log.Info(string.Format(
				"level cache at {0}: {1} versions, {2} files, {3:0.0} MB (at most {4} MB)",
				this.root, this.kept.Count, this.files.Count, this.Weight() / (1024.0 * 1024.0), MostBytes / (1024 * 1024)));
		}

		/// <summary>How many bytes the cache takes up, by its own reckoning.</summary>
		private long Weight()
		{
			long total = 0;
			foreach (long bytes in this.files.Values)
				total += bytes;
			foreach (Kept done in this.kept.Values)
				total += done.Copies;
			return total;
		}

		/// <summary>
		/// Lets the least recently named versions go until the store is within its limit,
		/// and lets the files that were only the going's go with them: files in no pending
		/// fetch and no version's list. A version still held is never let go.
		/// </summary>
		private void Trim()
		{
			// Weight is the sum of stored files plus copies; a version made only of links costs
			// nothing here by itself, and the bytes it shares are freed by DropUnnamed once no
			// list names them.
			if (this.Weight() <= MostBytes)
				return;
			List<KeyValuePair<string, Kept>> ordered = new List<KeyValuePair<string, Kept>>(this.kept);
			// Oldest Used first. Held versions are skipped rather than waited for, so the store
			// can stay over MostBytes while everything old is in use.
			ordered.Sort((a, b) => a.Value.Used.CompareTo(b.Value.Used));
			int gone = 0;
			foreach (KeyValuePair<string, Kept> item in ordered)
			{
				if (this.Weight() <= MostBytes)
					break;
				if (this.holding.ContainsKey(item.Key))
					continue;
				// Keys are built by KeyOf as game, a slash, then the number; IsGameId is relied on
				// to keep slashes out of the game so the first slash splits them.
				int slash = item.Key.IndexOf('/');
				string game = item.Key.Substring(0, slash);
				int number = int.Parse(item.Key.Substring(slash + 1), CultureInfo.InvariantCulture);
				TryDelete(this.ListOf(game, number));
				TryDeleteTree(this.FolderOf(game, number));
				this.kept.Remove(item.Key);
				gone++;
				// Run after each removal, not once at the end, so the Weight check at the top of
				// the loop sees the freed files and stops as soon as the store fits.
				this.DropUnnamed();
			}
			if (gone > 0)
				this.log.Info(string.Format(
					"level cache: {0} version{1} used longest ago let go to stay within {2} MB; it holds {3:0.0} MB",
					gone, gone == 1 ? "" : "s", MostBytes / (1024 * 1024), this.Weight() / (1024.0 * 1024.0)));
		}

		/// <summary>Lets go of the files in no pending fetch and no version's list.</summary>
		private void DropUnnamed()
		{
			HashSet<string> named = new HashSet<string>(StringComparer.Ordinal);
			foreach (Kept done in this.kept.Values)
				foreach (Entry e in done.List)
					named.Add(e.Fingerprint);
			foreach (List<Entry> list in this.pending.Values)
				foreach (Entry e in list)
					named.Add(e.Fingerprint);
			List<string> gone = new List<string>();
			foreach (string fingerprint in this.files.Keys)
				if (!named.Contains(fingerprint))
					gone.Add(fingerprint);
			foreach (string fingerprint in gone)
			{
				TryDelete(this.FileOf(fingerprint));
				this.files.Remove(fingerprint);
			}
		}

		/// <summary>
		/// Asks the backend about a version: what files it has, what they are called, their
		/// fingerprints and sizes. What the backend says is checked for shape before it is
		/// believed, and a list that breaks a level's limits is refused.
		/// </summary>
		private string FetchList(string game, int number, CancellationToken cancel, out List<Entry> list, out bool lasting)
		{
			list = null;
			lasting = false;
			string problem = Get(this.url + "/levels/" + game + "/versions/" + number.ToString(CultureInfo.InvariantCulture) + "/all?takes=video",
				ListTimeout, MostListBytes, cancel, out int status, out byte[] body);
			if (problem != null)
				return problem;
			if (status == 404)
				return "our servers have no such version of the level (it is not being checked and does not stand)";
			if (status != 200)
				return string.Format("the level's list of files could not be fetched (HTTP {0}): try again in a moment", status);
			Dictionary<string, object> obj;
			try
			{
				obj = Json.Parse(new UTF8Encoding(false, true).GetString(body)) as Dictionary<string, object>;
			}
			catch (Exception broken) when (broken is FormatException || broken is ArgumentException)
			{
				obj = null; // Someone else's list, or none at all: the same kind of problem.
			}
			object rawFiles;
			if (obj == null || !obj.TryGetValue("files", out rawFiles) || !(rawFiles is List<object> files))
				return "the backend's list of the level's files could not be read";
			// From here a refusal is about the level's contents, which asking again will not
			// change; it is set back to false only once every check passes.
			lasting = true; // What the backend answered cannot be answered differently now.
			// A level holds 1 to 800 entries; an empty list is refused here rather than laid out
			// as a version with no files.
			if (files.Count == 0 || files.Count > 800)
				return string.Format("the level has {0} files: a level has 1 to {1}", files.Count, 800);
			list = new List<Entry>();
			HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
			long total = 0;
			long lua = 0;
			foreach (object raw in files)
			{
				if (!(raw is Dictionary<string, object> one))
					return "the backend's list of the level's files could not be read";
				string path = one.TryGetValue("path", out object pathValue) ? pathValue as string : null;
				string fingerprint = one.TryGetValue("fingerprint", out object fpValue) ? fpValue as string : null;
				LevelPaths.Kind kind = LevelPaths.KindOf(path);
				if (kind == 0)
					return "the level's list names a file that is not one of a level's files: " + Shown(path);
				if (!seen.Add(path))
					return "the level's list names " + path + " twice";
				if (!LevelPaths.IsFingerprint(fingerprint))
					return "the level's list gives " + path + " no fingerprint";
				// Checked per kind before summing, so each addend is bounded and the totals below
				// cannot overflow a long with at most 800 entries.
				if (!one.TryGetValue("bytes", out object bytesValue) || !Json.Whole(bytesValue, out long bytes) ||
				    bytes < 0 || bytes > LevelPaths.MostBytes(kind))
					return path + ": its size is not one a level's file may have";
				total += bytes;
				if (kind == LevelPaths.Kind.Lua)
					lua += bytes;
				list.Add(new Entry { Path = path, Fingerprint = fingerprint, Bytes = bytes, Kind = kind });
			}
			if (!seen.Contains("game.lua"))
				return "the level has no game.lua";
			// The limits on a level's files, checked on the cache's account, because this is
			// what the server sums.
			if (lua > 2L * 1024 * 1024)
				return "the level's Lua files are more than a level may have";
			if (total > 256L * 1024 * 1024)
				return "the level is bigger than a level may be";
			lasting = false;
			return null;
		}

		/// <summary>
		/// Fetches a version's missing files, a few at once, each checked against the
		/// fingerprint its list gave it before it is kept. A file that is already here with
		/// the size its list gives is not fetched again.
		/// </summary>
		private string FetchFiles(List<Entry> list, CancellationToken cancel, Version v)
		{
			List<Entry> wanted = new List<Entry>();
			HashSet<string> asked = new HashSet<string>(StringComparer.Ordinal);
			lock (this.gate)
				foreach (Entry e in list)
				{
					// Entries sharing a fingerprint are fetched once; LayOut still links every
					// path to the one stored file.
					if (NameOnly(e) || !asked.Add(e.Fingerprint))
						continue; // A name expects nothing; one fingerprint is asked about once.
					long recorded;
					bool held = this.files.TryGetValue(e.Fingerprint, out recorded);
					// The file is here only if its bytes are still as long as the list says,
					// and a file that is the wrong length is asked about again.
					if (!held || recorded != e.Bytes || !File.Exists(this.FileOf(e.Fingerprint)))
						wanted.Add(e);
				}
			if (wanted.Count == 0)
				return null;
			string problem = null;
			int next = -1;
			Task[] workers = new Task[Math.Min(FetchesAtOnce, wanted.Count)];
			for (int i = 0; i < workers.Length; i++)
				workers[i] = Task.Run(() =>
				{
					for (;;)
					{
						int at = Interlocked.Increment(ref next);
						// Once any file has failed, the other workers stop taking new ones;
						// fetches already running finish, and their files are kept in the store.
						if (at >= wanted.Count || Volatile.Read(ref problem) != null)
							return; // Who is asked first is beside the point: what each file must be is what it must be.
						string fileProblem = this.FetchFile(wanted[at], cancel);
						if (fileProblem != null)
						{
							// Only the first problem is kept, so the message names the file that
							// failed first.
							Interlocked.CompareExchange(ref problem, fileProblem, null);
							return;
						}
						lock (this.gate)
						{
							v.Fetched++;
							v.FetchedBytes += wanted[at].Bytes;
						}
					}
				});
			try
			{
				Task.WaitAll(workers);
			}
			catch (AggregateException all)
			{
				ExceptionDispatchInfo.Capture(all.Flatten().InnerExceptions[0]).Throw();
			}
			return problem;
		}

		/// <summary>
		/// Fetches one of a version's files, checks its bytes against the fingerprint its
		/// list gave it, and keeps it by that fingerprint. The check is against what was
		/// asked for, so a file is never accepted under another name than its own.
		/// </summary>
		private string FetchFile(Entry e, CancellationToken cancel)
		{
			string problem = Get(this.url + "/levels/files/" + e.Fingerprint + "?server=1",
				LevelPaths.TimeFor(FileTimeout, e.Bytes), e.Bytes, cancel, out int status, out byte[] body);
			if (problem != null)
				return e.Path + ": " + problem;
			if (status == 404)
				return e.Path + " is not on our servers";
			if (status != 200)
				return string.Format("{0} could not be fetched (HTTP {1}): try again in a moment", e.Path, status);
			// Checked before hashing so a short or long answer is reported as such rather than as
			// a fingerprint mismatch.
			if (body.Length != e.Bytes)
				return string.Format("{0} came with {1} bytes, not the {2} its list says", e.Path, body.Length, e.Bytes);
			string hash;
			using (SHA256 sha = SHA256.Create())
				hash = LevelPaths.Hex(sha.ComputeHash(body));
			if (hash != e.Fingerprint)
				return e.Path + " came with other bytes than its fingerprint says";
			Interlocked.Increment(ref this.fetches);
			// Written beside its final name first, so a file under a fingerprint's name is
			// always whole.
			string part = this.FileOf(e.Fingerprint) + ".part-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			File.WriteAllBytes(part, body);
			lock (this.gate)
			{
				// Decided under the lock, so the check and the move cannot interleave with another
				// fetch's; the record is set either way, as the file now holds the checked bytes.
				if (File.Exists(this.FileOf(e.Fingerprint)))
					TryDelete(part); // Another version's fetch won; the bytes are the same ones.
				else
					File.Move(part, this.FileOf(e.Fingerprint));
				this.files[e.Fingerprint] = e.Bytes;
			}
			return null;
		}

		/// <summary>
		/// A GET from the backend: what went wrong (a problem worth telling
		/// the person who asked about) or null, with the status and the
		/// body of the answer.
		/// </summary>
		private string Get(string address, TimeSpan limit, long most, CancellationToken cancel, out int status, out byte[] body)
		{
			status = 0;
			body = null;
			try
			{
				using (CancellationTokenSource asked = CancellationTokenSource.CreateLinkedTokenSource(cancel))
				using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, address))
				{
					asked.CancelAfter(limit);
					request.Headers.Add("X-Server-Key", this.key);
					using (HttpResponseMessage response = this.http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, asked.Token).GetAwaiter().GetResult())
					{
						status = (int)response.StatusCode;
						using (Stream raw = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
						using (MemoryStream collected = new MemoryStream())
						{
							byte[] piece = new byte[65536];
							for (;;)
							{
								int got = raw.ReadAsync(piece, 0, piece.Length, asked.Token).GetAwaiter().GetResult();
								if (got <= 0)
									break;
								// The cap is never below 4096 bytes, so a file the list gives as 0
								// bytes still leaves room for a short error body to be read and
								// its status reported; the exact-length check in FetchFile then
								// refuses any extra bytes on a 200.
								if (collected.Length + got > Math.Max(most, 4096))
									return "the answer is bigger than it may be";
								collected.Write(piece, 0, got);
							}
							body = collected.ToArray();
						}
						return null;
					}
				}
			}
			catch (OperationCanceledException)
			{
				return cancel.IsCancellationRequested
					? "the server stopped waiting for it"
					: string.Format("no answer within {0:0} s", limit.TotalSeconds);
			}
			catch (Exception broken)
			{
				return "the backend could not be reached (" + broken.GetBaseException().Message + ")";
			}
		}

		/// <summary>
		/// Puts the version's files where it names them: the files the store holds by link,
		/// the zero-byte files a name alone keeps by themselves, and, when a link is not
		/// there, a copy, which is a version sharing no bytes with the rest.
		/// </summary>
		private string LayOut(Version v)
		{
			string folder = this.FolderOf(v.Game, v.Number);
			// The version is built in a folder of its own and moved in whole, so FolderOf never
			// shows a half laid-out version.
			string part = folder + ".part-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Directory.CreateDirectory(Path.GetDirectoryName(folder));
			long copied = 0;
			List<Entry> laidOut = new List<Entry>();
			foreach (Entry e in v.Files)
			{
				string from = this.FileOf(e.Fingerprint);
				string to = Path.Combine(part, e.Path.Replace('/', Path.DirectorySeparatorChar));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				if (NameOnly(e))
				{
					// A directory entry is laid out as an empty file at its path; it has no stored
					// file and no cost.
					File.WriteAllBytes(to, Array.Empty<byte>());
					laidOut.Add(new Entry { Path = e.Path, Fingerprint = e.Fingerprint, Bytes = e.Bytes, Kind = e.Kind });
					continue;
				}
				// A failed link, for want of libc or across file systems, falls back to a copy;
				// its bytes count against the store through Kept.Copies.
				bool copy = !Link(from, to);
				if (copy)
				{
					File.Copy(from, to);
					copied += e.Bytes;
				}
				laidOut.Add(new Entry { Path = e.Path, Fingerprint = e.Fingerprint, Bytes = e.Bytes, Kind = e.Kind, Copied = copy });
			}
			v.Files = laidOut;
			lock (this.gate)
			{
				// Another fetch of the same version may have won the race: its folder is
				// kept and this fetch's part is thrown away.
				if (Directory.Exists(folder) && File.Exists(this.ListOf(v.Game, v.Number)))
				{
					TryDeleteTree(part);
					if (this.kept.TryGetValue(v.Key, out Kept keeping))
						keeping.Used = DateTime.UtcNow;
					return null;
				}
				if (Directory.Exists(folder))
					TryDeleteTree(folder); // Its list is gone and its files with it: an old fetch, of a version this server has now let go.
				Directory.Move(part, folder);
				// Written after the move, so a folder without its list is what a crash leaves, and
				// ReadOnce deletes it instead of trusting it.
				WriteList(this.ListOf(v.Game, v.Number), v.Files);
				this.kept[v.Key] = new Kept { List = v.Files, Used = DateTime.UtcNow, Copies = copied };
			}
			return null;
		}

		/// <summary>
		/// Whether an entry is a name only, laid out with nothing under it.
		/// </summary>
		private static bool NameOnly(Entry e) { return e.Kind == LevelPaths.Kind.Directory; }

		private static void WriteList(string path, List<Entry> list)
		{
			StringBuilder text = new StringBuilder();
			foreach (Entry e in list)
				text.Append(e.Path).Append('\t').Append(e.Fingerprint).Append('\t')
					.Append(e.Bytes.ToString(CultureInfo.InvariantCulture)).Append('\t')
					.Append(NameOnly(e) ? "name" : (e.Copied ? "copy" : "link")).Append('\n');
			string part = path + ".part";
			File.WriteAllText(part, text.ToString(), new UTF8Encoding(false));
			// File.Move in .NET Standard 2.1 does not overwrite, so the old list goes first; a
			// crash between leaves only the part, and the folder with no list is tidied on the
			// next read.
			if (File.Exists(path))
				File.Delete(path);
			File.Move(part, path);
		}

		/// <summary>
		/// A version's list from disk, or null when it is not a list of ours or
		/// reads as one of something else.
		/// </summary>
		private static List<Entry> ReadList(string path)
		{
			try
			{
				List<Entry> list = new List<Entry>();
				foreach (string line in File.ReadAllLines(path))
				{
					if (line.Length == 0)
						continue;
					string[] parts = line.Split('\t');
					if (parts.Length != 4)
						return null;
					LevelPaths.Kind kind = LevelPaths.KindOf(parts[0]);
					if (kind == 0 || !LevelPaths.IsFingerprint(parts[1]) ||
					    !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long bytes))
						return null;
					// Any marker other than "copy" reads as not copied, so a name or a link costs
					// nothing past the store.
					list.Add(new Entry { Path = parts[0], Fingerprint = parts[1], Bytes = bytes, Kind = kind, Copied = parts[3] == "copy" });
				}
				// An empty list is treated as unreadable, matching FetchList, which never accepts
				// a level with no files.
				return list.Count > 0 ? list : null;
			}
			catch (Exception broken) when (broken is IOException || broken is UnauthorizedAccessException)
			{
				return null;
			}
		}

		/// <summary>
		/// Makes a link from one file to another. False is not a problem: the caller
		/// copies instead.
		/// </summary>
		private static bool Link(string from, string to)
		{
			try
			{
				// Zero is success; any other result, including an existing target or a
				// cross-device link, means copy instead.
				return link(from, to) == 0;
			}
			catch (Exception broken) when (broken is DllNotFoundException || broken is EntryPointNotFoundException || broken is MarshalDirectiveException || broken is BadImageFormatException)
			{
				return false;
			}
		}

		private static void Touch(string path)
		{
			try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
			catch (Exception broken) when (broken is IOException || broken is UnauthorizedAccessException) { }
		}

		private static void TryDelete(string path)
		{
			try { if (File.Exists(path)) File.Delete(path); }
			catch (Exception broken) when (broken is IOException || broken is UnauthorizedAccessException) { }
		}

		private static void TryDeleteTree(string folder)
		{
			try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
			catch (Exception broken) when (broken is IOException || broken is UnauthorizedAccessException) { }
		}

		private static string Shown(string s)
		{
			// Caps a name the backend sent at 80 characters before it goes into a message.
			return s == null ? "(none)" : (s.Length > 80 ? s.Substring(0, 80) + "..." : s);
		}

		/// <summary>A version as one name: the game's address and its number.</summary>
		private static string KeyOf(string game, int number)
		{
			return game + "/" + number.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A fetched version as the tidying holds it: when it was last named, what its
		/// list is, and how many bytes its copies take.
		/// </summary>
		private sealed class Kept
		{
			public List<Entry> List;
			public DateTime Used;
			public long Copies;
		}
	}
}
