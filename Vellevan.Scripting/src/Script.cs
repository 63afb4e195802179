using System;
using System.Collections.Generic;
using systemDiagnostics = System.Diagnostics;
using System.Globalization;
using IOStream = System.IO.Stream;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lua;
using Lua.IO;
using Lua.Platforms;

namespace Vellevan.Scripting
{
	/// <summary>
	/// A place in a game file and a word about it: where a script broke. Line is set when the error can point at a line of
	/// the game's file; During says what the game was doing then.
	/// </summary>
	public sealed class ScriptError
	{
		/// <summary>The file the place is in, as the game names it.</summary>
		public string File = "";
		/// <summary>Where the place is within File: 0 where the error can't be traced to a line.</summary>
		public int Line;
		public string Message = "";
		/// <summary>What the game was doing then: "loading", "on.tank", and so on.</summary>
		public string During = "";
		/// <summary>How many failures this one stands for.</summary>
		public int Count = 1;

		public string Where => Line > 0 ? File + ":" + Line : File;
		/// <summary>
		/// Errors made while loading don't name the phase, since any error without a handler comes
		/// from loading.
		/// </summary>
		public override string ToString() => Where + ": " + Message + (During.Length > 0 && During != "loading" ? " (in " + During + ")" : "");
	}

	/// <summary>The client's file didn't compile or failed while it loaded.</summary>
	public sealed class GameScriptException : Exception
	{
		public readonly ScriptError Error;

		public GameScriptException(ScriptError error) : base(error.ToString()) => Error = error;
	}

	/// <summary>
	/// One Lua state with budgets measured on it and nothing else. It is handed files, never reads one; it has no file, system or
	/// console library; loading code, printing, the garbage collector, string patterns and randomness are left out. What stops a
	/// call - a step count, memory, or how long it has had - is told apart from an error in the game's own file.
	/// </summary>
	internal sealed class Script
	{
		/// <summary>How many steps a call may run by default.</summary>
		public const long StepLimit = 1_000_000;
		/// <summary>
		/// 16 MB, which is 16,777,216 bytes.
		/// </summary>
		public const long MemoryLimit = 16 * 1024 * 1024;
		/// <summary>How deep calls may nest.</summary>
		public const int DepthLimit = 200;
		/// <summary>How many instructions run between two checks of the budget.</summary>
		private const int CheckEvery = 10;
		/// <summary>
		/// 65,536 characters: the longest string string.rep will build.
		/// </summary>
		private const int RepLimit = 64 * 1024;

		public readonly LuaState L;
		/// <summary>The game's entry file, named as the game names it: an error names this.</summary>
		public readonly string File;

		private long stepLimit;
		private long memoryLimit;
		private long callTicks;
		private long stringLimit;
		private long steps;
		private long memoryAtStart;
		private long lastAllocated;
		private long grown;
		private long callStopAt;
		private int collectionsSeen;
		private string stopped;

		/// <summary>A place is a file's index times this, plus a line within that file.</summary>
		public const int LineSpan = 1 << 20;

		/// <summary>The file, by index, that places are reported in while code runs.</summary>
		public int Current;

		/// <summary>How many entries of the stack's top are looked at for a string past the limit.</summary>
		private const int StringLookBack = 32;

		/// <summary>
		/// The files the game's error messages are addressed to: index 0 is the game's entry file, each of the rest a file added
		/// later.
		/// </summary>
		private readonly List<string> files = new List<string>();

		private CancellationTokenSource cancel = new CancellationTokenSource();

		public Script(string file, long stepLimit = StepLimit, long memoryLimit = MemoryLimit)
		{
			File = file;
			files.Add(file);
			this.stepLimit = stepLimit;
			this.memoryLimit = memoryLimit;
			stringLimit = StringLimitOf(memoryLimit);

			L = LuaState.Create(new LuaPlatform(
				new NoFiles(), new NoOs(), new NoConsole(), new StoppedClock()));

			Lua.Standard.OpenLibsExtensions.OpenBasicLibrary(L);
			Lua.Standard.OpenLibsExtensions.OpenStringLibrary(L);
			Lua.Standard.OpenLibsExtensions.OpenTableLibrary(L);
			Lua.Standard.OpenLibsExtensions.OpenMathLibrary(L);

			var env = L.Environment;
			// Each of these is removed after the libraries are opened, because opening them is
			// what adds them.
			foreach (var name in new[] { "load", "loadfile", "loadstring", "dofile", "require", "print", "collectgarbage" })
				env[name] = LuaValue.Nil;

			var str = env["string"].Read<LuaTable>();
			foreach (var name in new[] { "dump", "find", "match", "gmatch", "gsub" })
				str[name] = LuaValue.Nil;
			str["rep"] = new LuaFunction("rep", (ctx, ct) =>
			{
				var s = ctx.GetArgument<string>(0);
				var n = ctx.GetArgument<double>(1);
				// !(n > 0) also catches NaN, so a non-number count gives an empty string instead
				// of reaching the length check.
				if (!(n > 0) || s.Length == 0) return new ValueTask<int>(ctx.Return(""));
				// The result's length is checked before anything is built. Example: a 3-character
				// string repeated 30,000 times is 90,000 characters and is refused. Passing this
				// test keeps the int casts below within range.
				if (n > RepLimit || s.Length * n > RepLimit) throw new ScriptFail($"string.rep: the result would be longer than {RepLimit} characters");
				// The (int) cast drops any fraction, so a count of 2.7 repeats the string twice.
				var b = new StringBuilder(s.Length * (int)n);
				for (var i = 0; i < (int)n; i++) b.Append(s);
				return new ValueTask<int>(ctx.Return(b.ToString()));
			});

			var math = env["math"].Read<LuaTable>();
			math["random"] = LuaValue.Nil;
			math["randomseed"] = LuaValue.Nil;

			L.SetHook(new LuaFunction("budget", (ctx, ct) =>
			{
				// The hook fires once every CheckEvery instructions, so each firing takes off that
				// many steps. Steps are counted in tens, and a call may run up to nine
				// instructions past its limit.
				steps -= CheckEvery;
				// The checks run in this order and the first that trips names the stop. A call
				// that is out of steps and over memory at the same check is reported as "steps".
				if (ctx.State.CallStackFrameCount > DepthLimit) Stop("deep");
				else if (steps <= 0) Stop("steps");
				else if (Grown() > this.memoryLimit || (!ThreadCounted && LongString())) Stop("memory");
				else if (callStopAt != 0 && systemDiagnostics.Stopwatch.GetTimestamp() > callStopAt) Stop("call time");
				else if (outerStopAt != 0 && systemDiagnostics.Stopwatch.GetTimestamp() > outerStopAt) Stop("time");
				else if (outerMemoryCeiling != 0 && ThreadCounted && GC.GetAllocatedBytesForCurrentThread() > outerMemoryCeiling) Stop("all memory");
				return new ValueTask<int>(ctx.Return());
			}), "", CheckEvery);
		}

		/// <summary>
		/// Sets the limits each following call has: the steps it may run, the bytes it may allocate, and - where milliseconds is
		/// above zero - how long it may take.
		///
		/// When a call is stopped, `stopped` says why: "steps" for the instructions, "memory" for the memory, "call time" for the
		/// milliseconds.
		/// </summary>
		public void Budget(long steps, long memory, double milliseconds = 0)
		{
			// At least CheckEvery, so one hook firing can't take the count below zero before any
			// step was allowed.
			stepLimit = Math.Max(CheckEvery, steps);
			memoryLimit = Math.Max(1, memory);
			stringLimit = StringLimitOf(memoryLimit);
			// Milliseconds become stopwatch ticks. Example: 2 ms at a frequency of 10,000,000
			// gives 20,000 ticks. Zero or less means no time limit for the call.
			callTicks = milliseconds > 0 ? (long)(milliseconds * systemDiagnostics.Stopwatch.Frequency / 1000.0) : 0;
		}

		/// <summary>Steps the last function run used.</summary>
		public long Used => Math.Max(0, stepLimit - steps);

		/// <summary>Bytes the last function run allocated.</summary>
		public long Allocated => lastAllocated;

		/// <summary>Why the last function run stopped, or null.</summary>
		public string StoppedFor => stopped;

		/// <summary>What the memory budget counted, for what a trial says about where its bytes went.</summary>
		public static string Counting => ThreadCounted
			? "the bytes allocated on this thread"
			: "the heap's growth during the call (this runtime counts no thread's allocations)";

		/// <summary>Whether the runtime counts the calling thread's allocations, or only the whole heap's size can be watched.</summary>
		public static readonly bool ThreadCounted = CountsThreads();

		private static bool CountsThreads()
		{
			var before = GC.GetAllocatedBytesForCurrentThread();
			var garbage = new byte[RepLimit];
			// The test counts as passing only if the counter rose by at least the whole array's
			// size: 65,536 bytes for RepLimit.
			var counted = GC.GetAllocatedBytesForCurrentThread() - before >= garbage.Length;
			// The array is kept alive so it is really allocated before the second read.
			GC.KeepAlive(garbage);
			return counted;
		}

		/// <summary>The allocation counter where there is one, the heap's size where there isn't.</summary>
		private static long MemoryNow() => ThreadCounted ? GC.GetAllocatedBytesForCurrentThread() : GC.GetTotalMemory(false);

		/// <summary>
		/// How long one string may be: the memory limit over 16, never less than the longest string string.rep may make.
		/// </summary>
		private static long StringLimitOf(long memory) => Math.Max(RepLimit, memory / 16);

		/// <summary>
		/// Whether the top of the stack holds a string past the limit: what `memory` catches on a runtime that counts no thread's
		/// allocations, where a string built out of two others would otherwise only show in the heap's growth.
		/// </summary>
		private bool LongString()
		{
			var stack = L.Stack;
			var count = stack.Count;
			// Only the top 32 entries are scanned, so each check costs about the same however deep
			// the stack is.
			for (var i = Math.Max(0, count - StringLookBack); i < count; i++)
			{
				var value = stack[i];
				if (value.Type == LuaValueType.String && value.Read<string>().Length > stringLimit) return true;
			}
			return false;
		}

		private long Grown()
		{
			if (ThreadCounted) return GC.GetAllocatedBytesForCurrentThread() - memoryAtStart;
			var now = GC.GetTotalMemory(false);
			var times = GC.CollectionCount(0);
			if (times != collectionsSeen)
			{
				// A collection ran since this was last read: what it reclaimed comes off the start, so what has been counted
				// already stays counted.
				collectionsSeen = times;
				// Moving the start keeps the peak. For example, if 5 MB had grown, a collection
				// left the heap 3 MB above the old start, and now reads 3 MB, the start becomes
				// now minus 5 MB. The next reading is still 5 MB, not 3.
				memoryAtStart = now - grown;
			}
			var used = now - memoryAtStart;
			// grown only rises within a call, so memory freed mid-call never gives budget back.
			if (used > grown) grown = used;
			return grown;
		}

		private void Stop(string why)
		{
			stopped = why;
			cancel.Cancel();
		}

		// One limit a thread keeps across every Script it calls: how long all of its calls together may take from when the limit
		// was set, and how many bytes the thread may allocate in that time. Where no limit is set, only each call's own budget holds.
		[ThreadStatic]
		private static long outerStopAt;
		[ThreadStatic]
		private static long outerMemoryCeiling;
		[ThreadStatic]
		private static double outerSeconds;
		[ThreadStatic]
		private static long outerBytes;

		/// <summary>Holds the calling thread's states to what the whole check may take: seconds from now, and bytes allocated on this thread from now.</summary>
		public static void LimitThisThread(double seconds, long bytes)
		{
			outerSeconds = seconds;
			outerBytes = bytes;
			// The deadline is in stopwatch ticks, the same clock the hook compares against.
			// Example: 0.5 s at 10,000,000 ticks a second is 5,000,000 ticks from now.
			outerStopAt = systemDiagnostics.Stopwatch.GetTimestamp() + (long)(seconds * systemDiagnostics.Stopwatch.Frequency);
			// The ceiling is an absolute counter value, so bytes the thread allocated before this
			// call don't count against it.
			outerMemoryCeiling = GC.GetAllocatedBytesForCurrentThread() + bytes;
		}

		/// <summary>
		/// Zero means unset for both. outerSeconds and outerBytes are left as they are, since they
		/// only feed messages.
		/// </summary>
		public static void UnlimitThisThread() => outerStopAt = outerMemoryCeiling = 0;

		/// <summary>
		/// Raises the calling thread's memory ceiling by bytes that aren't to count against it, while a limit is set.
		/// </summary>
		public static void ExcuseThisThread(long bytes)
		{
			// Raising the ceiling only makes sense while one is set; raising a zero would switch
			// the limit on.
			if (outerMemoryCeiling != 0 && bytes > 0) outerMemoryCeiling += bytes;
		}

		/// <summary>Why the calling thread's outer limit has been reached, or null while it hasn't.</summary>
		public static string OuterLimitReached()
		{
			if (outerStopAt != 0 && systemDiagnostics.Stopwatch.GetTimestamp() > outerStopAt) return OuterMessage("time");
			if (outerMemoryCeiling != 0 && GC.GetAllocatedBytesForCurrentThread() > outerMemoryCeiling) return OuterMessage("all memory");
			return null;
		}

		private static string OuterMessage(string why) => why == "time"
			? "stopped: checking the game took longer than " + outerSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " seconds (a loop that never ends, or one that runs very long?)"
			: "stopped: the game used more than " + outerBytes / (1024 * 1024) + " MB of memory while it was checked (does it keep adding to a table or a string?)";

		/// <summary>
		/// Compiles the game's file. Non-null on failure; `file` names the file the report is addressed to - the entry file unless
		/// another one is compiling.
		/// </summary>
		public ScriptError Compile(string source, out LuaValue chunk, int file = 0)
		{
			// Current is moved while compiling so that places in errors point into the file being
			// compiled. It is put back even when compiling throws.
			var was = Current;
			Current = file;
			// The "@" prefix names the chunk as a file, so Lua's messages begin with the file's
			// name. WithoutPlace then strips that prefix.
			try { chunk = L.Load(source, "@" + FileName(file)); return null; }
			catch (Exception e) { chunk = LuaValue.Nil; return ErrorFrom(e, "loading"); }
			finally { Current = was; }
		}

		/// <summary>Runs a chunk compiled by this state.</summary>
		public ScriptError Run(LuaValue chunk) => Call(chunk, "loading");

		/// <summary>Calls one of the game's functions with time and memory measured from this call.</summary>
		public ScriptError Call(LuaValue fn, string during, params LuaValue[] args) =>
			CallKeeping(fn, during, null, args);

		/// <summary>
		/// Like Call, but hands back what the function returned.
		///
		/// `results` is wiped before anything runs, so a function stopped before it returned can't hand back an answer from an
		/// earlier call.
		/// </summary>
		public ScriptError CallKeeping(LuaValue fn, string during, LuaValue[] results, params LuaValue[] args)
		{
			if (results != null)
				for (var i = 0; i < results.Length; i++) results[i] = LuaValue.Nil;
			var stack = L.Stack;
			var mark = stack.Count;
			// Three clocks per call, each its own number: the steps this function will run, the time it may take, and the bytes it
			// allocates. Set here rather than borrowed, so every function in the game gets the same budget however it is called.
			steps = stepLimit;
			stopped = null;
			// The call runs with the invariant culture, and the caller's culture comes back afterwards.
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			memoryAtStart = MemoryNow();
			grown = 0;
			// This baseline stops the first check of the call from counting an earlier collection
			// as new. Where the thread counter is used, this value is never read.
			collectionsSeen = ThreadCounted ? 0 : GC.CollectionCount(0);
			callStopAt = callTicks > 0 ? systemDiagnostics.Stopwatch.GetTimestamp() + callTicks : 0;
			try
			{
				stack.Push(fn);
				foreach (var a in args) stack.Push(a);
				var t = L.CallAsync(mark, cancel.Token);
				// A game's responses run without waiting - a task that suspends is one the game can't run.
				if (!t.IsCompleted) throw new ScriptFail("the script tried to wait");
				var n = t.GetAwaiter().GetResult();
				if (results != null)
					for (var i = 0; i < results.Length && i < n; i++)
						results[i] = stack[mark + i];
				return null;
			}
			catch (Exception e)
			{
				// A cancelled token source stays cancelled, so the next call would be stopped at
				// its first check; a fresh source is made only after a stop, and every other call
				// keeps the same one.
				if (e is OperationCanceledException) { cancel.Dispose(); cancel = new CancellationTokenSource(); }
				return ErrorFrom(e, during);
			}
			finally
			{
				// The function and its arguments were pushed above mark. Popping back leaves the
				// stack as the caller had it, whether the call returned, failed or was stopped.
				if (stack.Count > mark) stack.PopUntil(mark);
				CultureInfo.CurrentCulture = culture;
				// This is read after the culture is put back, so it also counts what the
				// function's cleanup allocated.
				lastAllocated = Math.Max(0, Grown());
			}
		}

		/// <summary>The place the running call is at, in the current file.</summary>
		public int CallerLine() => Place(L.GetTraceback().LastLine);

		/// <summary>How many files errors can be addressed to.</summary>
		public int Files => files.Count;

		/// <summary>The file a place is in.</summary>
		public static int FileOf(int place) => place > 0 ? place / LineSpan : 0;

		/// <summary>The line a place is on within its file.</summary>
		public static int LineIn(int place) => place > 0 ? place % LineSpan : 0;

		/// <summary>Adds a file errors can be addressed to, and returns its index.</summary>
		public int AddFile(string name)
		{
			files.Add(name);
			return files.Count - 1;
		}

		/// <summary>
		/// An index outside the list falls back to the entry file rather than throwing.
		/// </summary>
		public string FileName(int file) => file >= 0 && file < files.Count ? files[file] : File;

		/// <summary>Reports something wrong at a place.</summary>
		public ScriptError Error(string message, int line, string during = "loading") =>
			new ScriptError { File = FileName(FileOf(line)), Line = LineIn(line), Message = message, During = during };

		private ScriptError ErrorFrom(Exception e, string during)
		{
			var line = 0;
			string message;

			switch (e)
			{
				case LuaCompileException c:
					line = Place(c.Position.Line);
					message = c.MessageWithNearToken ?? c.MainMessage;
					break;
				case LuaParseException p:
					line = Place(p.Position.Line);
					message = WithoutPlace(p.Message);
					break;
				case OperationCanceledException:
					// Only a Lua cancellation carries a traceback. Any other cancellation points
					// at the current file with no line.
					line = Place((e as LuaCanceledException)?.LuaTraceback?.LastLine ?? 0);
					message =
						stopped == "memory" ? "stopped: it used more than " + memoryLimit / (1024 * 1024) + " MB of memory in one go"
						: stopped == "call time" ? "stopped: one call took longer than " + (callTicks * 1000.0 / systemDiagnostics.Stopwatch.Frequency).ToString("0.#", CultureInfo.InvariantCulture) + " ms (does each step work on a very long string or a very large table?)"
						: stopped == "deep" ? "stopped: functions called each other more than " + DepthLimit + " deep (one that calls itself without end?)"
						: stopped == "time" || stopped == "all memory" ? OuterMessage(stopped)
						: "stopped: it ran more than " + stepLimit.ToString("N0", CultureInfo.InvariantCulture) + " steps in one go (a loop that never ends?)";
					break;
				case LuaRuntimeException r:
					line = Place(r.LuaTraceback?.LastLine ?? 0);
					if (r.InnerException is ScriptFail inner)
					{
						message = inner.Message;
						// A place given by the sandbox's own failure takes precedence over the
						// traceback's line.
						if (inner.Line > 0) line = inner.Line;
					}
					else if (r.InnerException?.GetType().Name == "LuaStackOverflowException")
						message = "stopped: functions called each other more than " + DepthLimit + " deep (one that calls itself without end?)";
					else if (r.InnerException != null)
						message = "stopped: " + r.InnerException.Message;
					else
						message = r.ErrorObject.Type == LuaValueType.String
							? r.ErrorObject.Read<string>()
							: "an error with a " + r.ErrorObject.TypeToString() + " instead of a message";
					break;
				case ScriptFail f:
					// With no line known, the error still points at the current file.
					line = f.Line > 0 ? f.Line : Place(0);
					message = f.Message;
					break;
				default:
					message = e.GetType().Name + ": " + e.Message;
					break;
			}

			return Error(message, line, during);
		}

		private string WithoutPlace(string message)
		{
			// Example: "client.lua:7: unexpected symbol" becomes "unexpected symbol"; the line
			// itself is taken from the exception's position instead. Messages naming any other
			// file are left whole.
			var prefix = FileName(Current) + ":";
			if (!message.StartsWith(prefix, StringComparison.Ordinal)) return message;
			var at = message.IndexOf(':', prefix.Length);
			// A message with the prefix but no second colon is kept as it is.
			if (at <= 0) return message;
			return message.Substring(at + 1).TrimStart();
		}

		/// <summary>
		/// Example: with Current 2 and line 15, the place is 2 * 1,048,576 + 15 = 2,097,167; FileOf
		/// gives 2 and LineIn gives 15. With no line in file 0 the place is 0, which reads as "no
		/// line".
		/// </summary>
		private int Place(int line) => line > 0 ? Current * LineSpan + line : Current * LineSpan;

		// The game sees a clock that never moves, so nothing it does can depend on the machine's time or speed.
		private sealed class StoppedClock : TimeProvider
		{
			public override DateTimeOffset GetUtcNow() => new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
			public override long GetTimestamp() => 0;
		}

		// The state gets no file system.
		private sealed class NoFiles : ILuaFileSystem
		{
			public bool IsReadable(string path) => false;
			public ValueTask<ILuaStream> Open(string path, LuaFileOpenMode mode, CancellationToken ct) => throw new UnauthorizedAccessException("no files");
			public ValueTask Rename(string a, string b, CancellationToken ct) => throw new UnauthorizedAccessException("no files");
			public ValueTask Remove(string path, CancellationToken ct) => throw new UnauthorizedAccessException("no files");
			public string GetTempFileName() => throw new UnauthorizedAccessException("no files");
			public ValueTask<ILuaStream> OpenTempFileStream(CancellationToken ct) => throw new UnauthorizedAccessException("no files");
		}

		private sealed class NoOs : ILuaOsEnvironment
		{
			public string GetEnvironmentVariable(string name) => null;
			public ValueTask Exit(int exitCode, CancellationToken ct) => throw new UnauthorizedAccessException("no exit");
			public double GetTotalProcessorTime() => 0;
		}

		private sealed class NoConsole : ILuaStandardIO
		{
			public ILuaStream Input => throw new UnauthorizedAccessException("no console");
			public ILuaStream Output => throw new UnauthorizedAccessException("no console");
			public ILuaStream Error => throw new UnauthorizedAccessException("no console");
		}
	}

	/// <summary>A failure the sandbox raises itself, with the place it belongs to where known.</summary>
	internal sealed class ScriptFail : Exception
	{
		public readonly int Line;
		public ScriptFail(string message, int line = 0) : base(message) => Line = line;
	}

	/// <summary>
	/// A hostile game run against the sandbox, and what each limit did to it.
	/// </summary>
	public static class ScriptTrial
	{
		// What one call may take, and how fast an endless loop must be stopped.
		public const double MostCallMicroseconds = 5;
		public const double MostLoopMs = 5;

		// A game: one response handler counts input and says something, several carry a hostile loop each,
		// and one fails for an ordinary reason.
		private const string Source = @"
local jets = {}
function on.control(p, name, down)
  if name == 'forward' then
    if down and not jets[p] then jets[p] = true note(1)
    elseif not down and jets[p] then jets[p] = nil note(0) end
  end
end
function on.spin() while true do end end
function on.spin_pcall() pcall(function() while true do end end) while true do end end
function on.bomb() local s = 'x' while true do s = s .. s end end
function on.hoard() local t = {} local i = 0 while true do i = i + 1 t[i] = { i, i, i, i } end end
function on.deep() return on.deep() + 1 end
function on.fail() local t = nil return t.x end
";

		public sealed class Report
		{
			public bool Passed = true;

			public readonly List<string> Lines = new List<string>();
			public double CallMicroseconds, LoopStoppedMs, StepNanoseconds;

			internal void Case(bool ok, string what)
			{
				Lines.Add((ok ? "ok    " : "FAIL  ") + what);
				if (!ok) Passed = false;
			}

			public override string ToString() => string.Join("\n", Lines);
		}

		/// <summary>Whether this runtime counts a thread's allocations: where it doesn't, the memory cost a call is measured by is tallied across the whole heap.</summary>
		public static bool ThreadCounted => Script.ThreadCounted;

		/// <summary>The globals a sandbox must not offer.</summary>
		private static readonly string[] Gone = { "io", "os", "load", "loadfile", "loadstring", "dofile", "require", "print", "collectgarbage", "debug" };

		/// <summary>The string library's functions the sandbox removed.</summary>
		private static readonly string[] GoneFromString = { "dump", "find", "match", "gmatch", "gsub" };

		/// <summary>The math library's random functions the sandbox removed.</summary>
		private static readonly string[] GoneFromMath = { "random", "randomseed" };

		/// <summary>
		/// Runs the hostile game at the given budgets and reports each case.
		/// </summary>
		public static Report Run(long callSteps, long callMemory, double callMilliseconds)
		{
			var report = new Report();
			// The trial's calls set the invariant culture; the caller's culture is put back even
			// if the trial throws.
			var was = CultureInfo.CurrentCulture;
			try { Cases(report, callSteps, callMemory, callMilliseconds); }
			catch (Exception e) { report.Case(false, "the trial itself failed: " + e.GetType().Name + ": " + e.Message); }
			finally { CultureInfo.CurrentCulture = was; }
			return report;
		}

		private static void Cases(Report report, long callSteps, long callMemory, double callMilliseconds)
		{
			// The Mono runtime is detected by whether its marker type is present.
			var runtime = RuntimeInformation.FrameworkDescription + (Type.GetType("Mono.Runtime") != null ? " (Mono)" : "");
			report.Lines.Add("runtime: " + runtime + ", " + IntPtr.Size * 8 + " bit");
			Counter(report, "GC.GetAllocatedBytesForCurrentThread", () => GC.GetAllocatedBytesForCurrentThread());
			Counter(report, "GC.GetTotalMemory(false)", () => GC.GetTotalMemory(false));
			Counter(report, "Stopwatch.GetTimestamp", () => systemDiagnostics.Stopwatch.GetTimestamp());
			report.Lines.Add("      the sandbox counts a call's memory by " + Script.Counting);

			var made = systemDiagnostics.Stopwatch.StartNew();
			var game = new Script("client.lua");
			var makeMs = made.Elapsed.TotalMilliseconds;

			var on = new LuaTable();
			game.L.Environment["on"] = on;
			var notes = 0;
			game.L.Environment["note"] = new LuaFunction("note", (ctx, ct) => { notes++; return new ValueTask<int>(ctx.Return()); });

			// The script's file is compiled once and run once, and every call after that asks what it defined.
			made.Restart();
			var error = (game.Compile(Source, out var chunk) ?? game.Run(chunk));
			report.Case(error == null, "a state made and locked down in " + Ms(makeMs) + ", the file compiled and run in " + Ms(made.Elapsed.TotalMilliseconds) + (error != null ? ": " + error : ""));
			if (error != null) return;

			foreach (var name in Gone) report.Case(game.L.Environment[name].Type == LuaValueType.Nil, name + " is not there");
			var str = game.L.Environment["string"].Read<LuaTable>();
			foreach (var name in GoneFromString) report.Case(str[name].Type == LuaValueType.Nil, "string." + name + " is not there");
			var mathlib = game.L.Environment["math"].Read<LuaTable>();
			foreach (var name in GoneFromMath) report.Case(mathlib[name].Type == LuaValueType.Nil, "math." + name + " is not there");

			// A call's cost: a real call, with the note the handler makes, at the given budget.
			game.Budget(callSteps, callMemory, callMilliseconds);

			var d = new LuaTable();
			var control = on["control"];
			var fwd = new LuaValue[] { d, "forward", true };
			var back = new LuaValue[] { d, "forward", false };
			// These 2,000 calls warm the state up and are not timed.
			for (var i = 0; i < 2000 && error == null; i++) error = game.Call(control, "on.control", i % 2 == 0 ? fwd : back);

			notes = 0;
			made.Restart();
			for (var i = 0; i < 100000 && error == null; i++) error = game.Call(control, "on.control", i % 2 == 0 ? fwd : back);
			made.Stop();
			// Example: 300 ms for 100,000 calls is 3 us a call.
			report.CallMicroseconds = made.Elapsed.TotalMilliseconds * 1000 / 100000;
			report.Case(error == null && notes == 100000, 100000.ToString("N0") + " calls of on.control, each calling back: " + report.CallMicroseconds.ToString("0.00") + " us a call" + (error != null ? ": " + error : ""));
			report.Case(report.CallMicroseconds < MostCallMicroseconds, "a call costs under " + MostCallMicroseconds + " us");

			// An endless loop, at the given budget.
			game.Call(on["spin"], "on.spin");
			report.LoopStoppedMs = Hostile(report, game, on, "spin", "an endless loop", "steps");
			report.Case(report.LoopStoppedMs < MostLoopMs, "an endless loop at " + callSteps.ToString("N0") + " steps is stopped in under " + MostLoopMs + " ms");
			Hostile(report, game, on, "spin_pcall", "an endless loop inside pcall", "steps");

			// A string: doubled for as long as it is allowed to be made.
			var bomb = Hostile(report, game, on, "bomb", "a string doubled without end", "memory");
			report.Case(bomb < 100, "a string doubled without end is stopped in under 100 ms");

			// A function calling itself without end.
			Hostile(report, game, on, "deep", "a function calling itself without end", "deep");

			// An error the script makes by accident.
			Hostile(report, game, on, "fail", "a nil indexed", "nil value");

			// A table filled without end, and a loop given a millisecond, both with steps to spare.
			game.Budget(Script.StepLimit, callMemory, 0);
			Hostile(report, game, on, "hoard", "a table filled without end, with steps to spare", "memory");
			game.Budget(Script.StepLimit, callMemory, 1);
			Hostile(report, game, on, "spin", "an endless loop given a millisecond", "longer than 1 ms");
			// This restores the default budgets so the next loop runs the full rules' step count.
			game.Budget(Script.StepLimit, Script.MemoryLimit, 0);

			// One step's cost, on a loop long enough to be beyond noise.
			report.StepNanoseconds = Hostile(report, game, on, "spin", "an endless loop at the rules' budget (" + Script.StepLimit.ToString("N0") + " steps)", "steps") * 1e6 / Script.StepLimit;
			report.Lines.Add("      a step of Lua: " + report.StepNanoseconds.ToString("0.0") + " ns");

			// And every call after every one of those still works.
			game.Budget(callSteps, callMemory, callMilliseconds);
			notes = 0;
			error = game.Call(control, "on.control", fwd) ?? game.Call(control, "on.control", back);
			report.Case(error == null && notes == 2, "after every hostile call the state still answers");
		}

		private static void Counter(Report report, string name, Func<long> read)
		{
			var before = read();
			// 4 MB is allocated between two reads and kept alive, to show whether the counter sees
			// it.
			var kept = new byte[4 * 1024 * 1024];
			var seen = read() - before;
			GC.KeepAlive(kept);
			// The sum uses every read, so the loop's reads can't be treated as unused.
			long sink = 0;   // so the reads have to happen
			var timed = systemDiagnostics.Stopwatch.StartNew();
			for (var i = 0; i < 100000; i++) sink += read();
			timed.Stop();
			report.Lines.Add("      " + name + ": " + seen.ToString("N0") + " for 4 MB kept, " + (timed.Elapsed.TotalMilliseconds * 1e6 / 100000).ToString("0.0") + " ns a read");
		}

		private static double Hostile(Report report, Script s, LuaTable on, string name, string what, string said)
		{
			var timed = systemDiagnostics.Stopwatch.StartNew();
			var error = s.Call(on[name], "on." + name);
			timed.Stop();
			var ms = timed.Elapsed.TotalMilliseconds;
			// A case counts as stopped only when the message names the expected reason and points
			// at a line, so a stop with no place fails.
			var stopped = error != null && error.Message.IndexOf(said, StringComparison.Ordinal) >= 0 && error.Line > 0;
			report.Case(stopped, what + ": stopped in " + Ms(ms) + ": " + (error == null ? "NOT STOPPED" : error.ToString()));
			return ms;
		}

		private static string Ms(double ms) => ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
	}
}
