using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Lua;
using Lua.IO;
using Lua.Platforms;
using Lua.Runtime;
using Lua.Standard;

namespace Vellevan.Scripting;

/// <summary>
/// A game's file of Lua, run in a sandbox.
///
/// It has no files, no operating system, no console and a clock that stands
/// still; only the basic, string, table and math libraries are opened, and
/// <c>load</c>, <c>loadfile</c>, <c>loadstring</c>, <c>dofile</c>, <c>require</c>,
/// <c>print</c> and <c>collectgarbage</c> are removed. Each call has a budget of
/// steps, memory and time, so a game that loops forever is stopped.
/// </summary>
internal sealed class Script
{
    /// <summary>Lua steps one call may take before it is stopped.</summary>
    public const long StepLimit = 1_000_000;
    /// <summary>Bytes one call may allocate before it is stopped.</summary>
    public const long MemoryLimit = 16 * 1024 * 1024;
    /// <summary>How deeply functions may call each other.</summary>
    public const int DepthLimit = 200;

    /// <summary>
    /// A smaller number checks the budget more often but costs every call more hooks.
    /// </summary>
    private const int CheckEvery = 10;      // the budget is looked at every 10 steps, not every one
    private const int RepLimit = 64 * 1024;  // the longest string string.rep may build

    public readonly LuaState L;
    public readonly string File;

    private long stepLimit;
    private long memoryLimit;
    private long callTicks;     // Stopwatch ticks one call may take, or 0 for no limit
    /// <summary>
    /// On such runtimes the heap's growth can miss a string made between checks, so the stack is
    /// also searched for one too long.
    /// </summary>
    private long stringLimit;   // characters one string on the stack may hold where no thread's allocations are counted

    private long steps;
    private long memoryAtStart;
    private long lastAllocated; // what the last call cost, kept past it so a reply can say how much it took

    private long grown;         // the heap's largest growth during the call, where no thread's allocations are counted
    private long callStopAt;    // Stopwatch.GetTimestamp past which the call in progress is stopped
    private int collectionsSeen; // only when no thread is counted — see Grown

    /// <summary>
    /// Why the call in progress was told to stop, or null when it was not.
    /// </summary>
    private string? stopped;

    private CancellationTokenSource cancel = new CancellationTokenSource();

    public Script(string file, long stepLimit = StepLimit, long memoryLimit = MemoryLimit)
    {
        File = file;
        // The state's own file is always number 0 among the registered files.
        files.Add(file);
        this.stepLimit = stepLimit;
        this.memoryLimit = memoryLimit;
        stringLimit = StringLimitOf(memoryLimit);

        // The platform gives a game no files, no operating system, no console and
        // a clock that stands still.
        var platform = new LuaPlatform(
            new NoFiles(),
            new NoOs(),
            new NoConsole(),
            new StoppedClock());

        // Everything below changes this state's globals, so it must come after the state is made.
        L = LuaState.Create(platform);

        L.OpenBasicLibrary();
        L.OpenStringLibrary();
        L.OpenTableLibrary();
        L.OpenMathLibrary();

        var g = L.Environment;
        foreach (var name in new[] { "load", "loadfile", "loadstring", "dofile", "require", "print", "collectgarbage" })
            g[name] = LuaValue.Nil;

        // This read throws if the string library was not opened above, so the order matters.
        var str = g["string"].Read<LuaTable>();
        foreach (var name in new[] { "dump", "find", "match", "gmatch", "gsub" })
            str[name] = LuaValue.Nil;

        // A repeat is allowed, but only up to RepLimit characters: a longer one is
        // an error the game can catch.
        str["rep"] = new LuaFunction("rep", (ctx, ct) =>
        {
            var s = ctx.GetArgument<string>(0);
            var n = ctx.GetArgument<double>(1); // a count is a number: 3.9 repeats 3 times
            // Zero, a negative count and NaN all give an empty string, and so does an empty s with
            // any count.
            if (!(n > 0) || s.Length == 0)      // ! also catches NaN
                return new(ctx.Return(""));
            // The count is checked alone first so a huge count never reaches the multiplication,
            // and the cast below never overflows an int.
            if (n > RepLimit || s.Length * n > RepLimit)
                throw new ScriptFail($"string.rep: the result would be longer than {RepLimit} characters", 0);

            // Both checks above bound the capacity at RepLimit characters.
            var sb = new System.Text.StringBuilder(s.Length * (int)n);
            for (var i = 0; i < (int)n; i++) sb.Append(s);
            return new(ctx.Return(sb.ToString()));
        });

        // A game's run must be repeatable, so it gets no random numbers.
        var math = g["math"].Read<LuaTable>();
        math["random"] = LuaValue.Nil;
        math["randomseed"] = LuaValue.Nil;

        // The budget: steps, memory, the call's time, and the limits of whoever
        // examines the file on this thread.
        L.SetHook(new LuaFunction("budget", (ctx, ct) =>
        {
            // The hook runs once every CheckEvery steps, so each run takes that many off; a call
            // may overrun its step budget by up to nine steps.
            steps -= CheckEvery;

            if (steps <= 0) Stop("steps");
            else if (Grown() > memoryLimit || !ThreadCounted && LongString()) Stop("memory");
            else if (callStopAt is not 0 && Stopwatch.GetTimestamp() > callStopAt) Stop("call time");
            else if (outerStopAt is not 0 && Stopwatch.GetTimestamp() > outerStopAt) Stop("time");
            else if (outerMemoryCeiling is not 0 &&
                     ThreadCounted && GC.GetAllocatedBytesForCurrentThread() > outerMemoryCeiling)
                Stop("all memory");

            return new(ctx.Return());
        }), "", CheckEvery);

        L.MaxCallDepth = DepthLimit;
    }

    /// <summary>Sets the budget of each call; 0 milliseconds sets no time limit.</summary>
    public void Budget(long steps, long memory, double milliseconds = 0)
    {
        // At least one check's worth of steps, so a budget of 0 still lets the hook run once.
        stepLimit = Math.Max(10, steps);
        // A memory budget of 0 would stop every call at its first check.
        memoryLimit = Math.Max(1, memory);
        stringLimit = StringLimitOf(memoryLimit);
        // For example 2.5 ms with a 10 MHz Stopwatch gives 25,000 ticks.
        callTicks = milliseconds > 0
            ? (long)(milliseconds * Stopwatch.Frequency / 1000.0)
            : 0;
    }

    /// <summary>Steps the last call to run took, for deciding how large a budget a thing needs.</summary>
    public long Used => Math.Max(0, stepLimit - steps);
    public long Allocated => lastAllocated;
    /// <summary>
    /// Overwritten by the next call.
    /// </summary>
    public string? StoppedFor => stopped;  // "steps", "memory", "call time", "time", "all memory", or null — read straight after a call ends
    /// <summary>What a call's memory is counted by, for a message that has to name it.</summary>
    public static string Counting => ThreadCounted
        ? "the bytes allocated on this thread"
        : "the heap's growth during the call (this runtime counts no thread's allocations)";
    /// <summary>
    /// Whether this runtime counts the bytes each thread allocates — settled by
    /// allocating and looking, not by reading the runtime's name.
    /// </summary>
    public static readonly bool ThreadCounted = CountsThreads();

    private static bool CountsThreads()
    {
        var before = GC.GetAllocatedBytesForCurrentThread();
        // A probe of 64 K is large enough that a counter that moves at all must see it.
        var probe = new byte[RepLimit];
        var seen = GC.GetAllocatedBytesForCurrentThread() - before;
        // Keeps the probe from being collected before the second read.
        GC.KeepAlive(probe);
        // A runtime that returns 0 or a coarse figure here is treated as not counting threads.
        return seen >= probe.Length;
    }

    /// <summary>
    /// Only a baseline: with a shared heap other threads' allocations are in it too.
    /// </summary>
    private static long MemoryNow() => ThreadCounted ? GC.GetAllocatedBytesForCurrentThread() : GC.GetTotalMemory(false);

    /// <summary>
    /// How long a string may be, of the memory a call is allowed: a sixteenth of it,
    /// and never less than 64 K.
    /// </summary>
    private static long StringLimitOf(long memory) => Math.Max(64 * 1024, memory / 16);

    /// <summary>
    /// Whether one of the values at the top of the stack is a string longer than a
    /// call may hold — the memory check where no thread's allocations are counted.
    /// </summary>
    private bool LongString()
    {
        var stack = L.Stack;
        var top = stack.Count;
        // Only the last StringLookBack values are searched, so a long string deeper in the stack
        // is not seen here.
        for (var i = Math.Max(0, top - StringLookBack); i < top; i++)
            if (stack[i].Type is LuaValueType.String && stack[i].Read<string>().Length > stringLimit)
                return true;
        return false;
    }
    private const int StringLookBack = 32;

    /// <summary>
    /// What this call has allocated, whichever way the runtime watches.
    ///
    /// Where the runtime counts a thread's bytes, it is the bytes allocated on this
    /// thread since the call began. Otherwise it is the largest growth of the heap
    /// during the call, counted again from where it stood after each collection.
    /// </summary>
    private long Grown()
    {
        if (ThreadCounted)
        {
            return GC.GetAllocatedBytesForCurrentThread() - memoryAtStart;
        }

        // False, so reading the heap never forces a collection, which would both cost time and
        // hide growth.
        var now = GC.GetTotalMemory(false);
        var c = GC.CollectionCount(0);
        // After a collection the heap falls; the baseline is moved down so growth already seen
        // stays counted. For example: grown 5 MB, heap now 3 MB, so the baseline becomes -2 MB and
        // growth keeps rising from 5.
        if (c != collectionsSeen)
        {
            collectionsSeen = c;
            memoryAtStart = now - grown;
        }
        var g = now - memoryAtStart;
        if (g > grown) grown = g;
        return grown;
    }

    private void Stop(string why)
    {
        stopped = why;
        // The Lua run sees the token and ends with an OperationCanceledException, which ErrorFrom
        // reads through stopped.
        cancel.Cancel();
    }

    /// <summary>
    /// The limits of whoever examines a file on this thread: a deadline and a
    /// ceiling on the bytes allocated, set on that thread and cleared afterwards.
    /// </summary>
    [ThreadStatic] private static long outerStopAt;
    [ThreadStatic] private static long outerMemoryCeiling;
    [ThreadStatic] private static double outerSeconds;  // what it was set to, so the message can say it
    [ThreadStatic] private static long outerBytes;

    public static void LimitThisThread(double seconds, long bytes)
    {
        outerSeconds = seconds;
        outerBytes = bytes;
        // A deadline in Stopwatch ticks; 2 seconds with a 10 MHz Stopwatch is 20,000,000 ticks
        // from now.
        outerStopAt = Stopwatch.GetTimestamp() + (long)(seconds * Stopwatch.Frequency);
        // A ceiling on this thread's total count, not on a call's own bytes, so every call on the
        // thread shares it.
        outerMemoryCeiling = GC.GetAllocatedBytesForCurrentThread() + bytes;
    }
    /// <summary>
    /// Zero in both turns both checks off in the hook and in OuterLimitReached.
    /// </summary>
    public static void UnlimitThisThread() => outerStopAt = outerMemoryCeiling = 0;

    /// <summary>Raises this thread's memory ceiling by the given bytes, when a ceiling is set.</summary>
    /// <param name="bytes">How much the ceiling rises.</param>
    public static void ExcuseThisThread(long bytes) { if (outerMemoryCeiling is not 0 && bytes > 0) outerMemoryCeiling += bytes; }

    /// <summary>What stopped an examination on this thread, or null when nothing did.</summary>
    public static string? OuterLimitReached() =>
        outerStopAt is not 0 && Stopwatch.GetTimestamp() > outerStopAt
            ? OuterMessage("time")
            : outerMemoryCeiling is not 0 && GC.GetAllocatedBytesForCurrentThread() > outerMemoryCeiling
                ? OuterMessage("all memory")
                : null;

    /// <summary>
    /// Only "time" picks the time message; any other reason gives the memory one.
    /// </summary>
    private static string OuterMessage(string why) => why == "time"
        ? $"stopped: checking the game took longer than {outerSeconds.ToString("0.#", CultureInfo.InvariantCulture)} seconds (a loop that never ends, or one that runs very long?)"
        : $"stopped: the game used more than {outerBytes / 1048576} MB of memory while it was checked (does it keep adding to a table or a string?)";

    /// <summary>
    /// Compiles a file of the game. A syntax error is reported like any other, with
    /// its line, rather than escaping as an exception.
    /// `file` is which of the files this is (0 for the file a state was made for),
    /// so its lines are placed in that file.
    /// </summary>
    public ScriptError? Compile(string source, out LuaValue chunk, int file = 0)
    {
        // Current is put back even when loading throws, so later places fall in the right file.
        var was = Current;
        Current = file;
        try
        {
            // The "@" prefix makes Lua treat the name as a file name in its messages, which
            // WithoutPlace then strips.
            var function = L.Load(source, "@" + FileName(file));
            chunk = function;
            return null;
        }
        catch (Exception e)
        {
            chunk = LuaValue.Nil;
            return ErrorFrom(e, "loading");
        }
        finally { Current = was; }
    }

    /// <summary>Runs a file's chunk, which defines the game's functions and records its options.</summary>
    public ScriptError? Run(LuaValue chunk) => Call(chunk, "loading");

    /// <summary>Calls one of the game's functions, with a fresh budget.</summary>
    public ScriptError? Call(LuaValue function, string during, params LuaValue[] args)
        => CallKeeping(function, during, null, args);

    /// <summary>
    /// Calls one of the game's functions, with a fresh budget, and copies up to
    /// <c>results.Length</c> of its results into <c>results</c>; the rest are nil.
    /// </summary>
    public ScriptError? CallKeeping(LuaValue function, string during, LuaValue[]? results, params LuaValue[] args)
    {
        // Results are cleared first, so a call that fails or returns fewer leaves nil rather than
        // the last call's values.
        if (results != null) { for (var i = 0; i < results.Length; i++) results[i] = LuaValue.Nil; }
        var stack = L.Stack;
        // Everything at or above mark belongs to this call and is popped afterwards.
        var mark = stack.Count;

        steps = stepLimit;
        stopped = null;

        // The runtime formats numbers the current culture's way; a call runs in
        // the invariant culture so a game reads the same on every machine.
        var was = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

        memoryAtStart = MemoryNow();
        grown = 0;
        // A shared heap's baseline must start from the present collection count, or the first
        // check would move it.
        collectionsSeen = ThreadCounted ? 0 : GC.CollectionCount(0);
        callStopAt = callTicks > 0 ? Stopwatch.GetTimestamp() + callTicks : 0;

        try
        {
            stack.Push(function);
            foreach (var arg in args) stack.Push(arg);

            var call = L.CallAsync(mark, cancel.Token);
            // The host cannot wait here; a call that does not finish at once is reported as an
            // error.
            if (!call.IsCompleted) throw new ScriptFail("the script tried to wait", 0);
            var count = call.GetAwaiter().GetResult();

            // Results start at mark, where the function was pushed.
            if (results != null) for (var i = 0; i < results.Length && i < count; i++) results[i] = stack[mark + i];
            return null;
        }
        catch (Exception e)
        {
            // A stopped call leaves its token cancelled, and the next would find
            // it already was.
            if (e is OperationCanceledException)
            {
                cancel.Dispose();
                cancel = new CancellationTokenSource();
            }

            return ErrorFrom(e, during);
        }
        finally
        {
            // Everything the call left on the stack is removed, whether it returned,
            // raised an error, or was stopped.
            if (stack.Count > mark) stack.PopUntil(mark);
            CultureInfo.CurrentCulture = was;

            // Read after the stack is popped, so the figure includes what the call left behind.
            lastAllocated = Math.Max(0, Grown());
        }
    }

    /// <summary>The place of the line running now.</summary>
    public int CallerLine() => Place(L.GetTraceback().LastLine);

    /// <summary>A line of the current file as a place: its file and its line in one number.</summary>
    private int Place(int line) => line <= 0 ? Current * LineSpan : Current * LineSpan + line;

    /// <summary>An error at a place.</summary>
    public ScriptError Error(string message, int line, string during = "loading") => new ScriptError
    {
        File = FileName(FileOf(line)),
        Line = LineIn(line),
        Message = message,
        During = during,
    };

    private ScriptError ErrorFrom(Exception e, string during)
    {
        var place = 0;
        string message;
        switch (e)
        {
            case LuaCompileException compile:
                place = Place(compile.Position.Line);
                message = compile.MessageWithNearToken ?? compile.MainMessage;
                break;
            case LuaParseException parse:
                place = Place(parse.Position.Line);
                message = WithoutPlace(parse.Message);
                break;
            case OperationCanceledException canceled:
                // A cancel from outside Lua has no traceback, and the place is then the file
                // alone.
                place = Place((canceled as LuaCanceledException)?.LuaTraceback?.LastLine ?? 0);
                message = stopped == "memory"
                    ? $"stopped: it used more than {memoryLimit / 1048576} MB of memory in one go"
                    : stopped == "call time"
                        ? "stopped: one call took longer than " + (callTicks * 1000.0 / Stopwatch.Frequency).ToString("0.#", CultureInfo.InvariantCulture) + " ms (does each step work on a very long string or a very large table?)"
                        : stopped == "time" || stopped == "all memory"
                            ? OuterMessage(stopped)
                            : "stopped: it ran more than " + stepLimit.ToString("N0", CultureInfo.InvariantCulture) + " steps in one go (a loop that never ends?)";
                break;
            case LuaRuntimeException runtime:
                place = Place(runtime.LuaTraceback?.LastLine ?? 0);
                if (runtime.InnerException is ScriptFail inner)
                {
                    message = inner.Message;
                    // A ScriptFail's own place wins over the traceback's when it names one.
                    if (inner.Line > 0) place = inner.Line;
                }
                else if (runtime.InnerException is LuaStackOverflowException)
                    message = $"stopped: functions called each other more than {DepthLimit} deep (one that calls itself without end?)";
                else if (runtime.InnerException != null)
                    message = "stopped: " + runtime.InnerException.Message;
                else
                    message = runtime.ErrorObject.Type is LuaValueType.String
                        ? runtime.ErrorObject.Read<string>()
                        : "an error with a " + runtime.ErrorObject.TypeToString() + " instead of a message";
                break;
            case ScriptFail fail:
                // A ScriptFail with no line is placed in the current file with no line.
                place = fail.Line > 0 ? fail.Line : Place(0);
                message = fail.Message;
                break;
            default:
                message = e.GetType().Name + ": " + e.Message;
                break;
        }
        return Error(message, place, during);
    }

    /// <summary>A message without the "file:line:" it starts with, when it names the current file.</summary>
    private string WithoutPlace(string message)
    {
        var prefix = FileName(Current) + ":";
        if (!message.StartsWith(prefix, StringComparison.Ordinal)) return message;
        var colon = message.IndexOf(':', prefix.Length);
        // A message with no second colon is returned whole.
        if (colon <= 0) return message;
        return message.Substring(colon + 1).TrimStart();
    }

    /// <summary>The files whose lines are placed, the state's own file first.</summary>
    private readonly List<string> files = new List<string>();

    /// <summary>Registers a file and returns its number.</summary>
    public int AddFile(string name) {
        files.Add(name);
        return files.Count - 1;
    }

    /// <summary>What a file number names — the state's own file for one never registered.</summary>
    public string FileName(int file) => file < 0 || file >= files.Count ? File : files[file];

    /// <summary>How many files are registered — 0 is the state's own.</summary>
    public int Files => files.Count;

    /// <summary>The file a place is in.</summary>
    public static int FileOf(int place) => place > 0 ? place / LineSpan : 0;
    /// <summary>How many lines each file's places span.</summary>
    public const int LineSpan = 1 << 20;
    /// <summary>The line a place is at, within its file.</summary>
    public static int LineIn(int place) => place > 0 ? place % LineSpan : 0;
    /// <summary>The file the code running now was loaded from.</summary>
    public int Current;

    private sealed class NoFiles : ILuaFileSystem
    {
        public bool IsReadable(string path) => false;
        public ValueTask<ILuaStream> Open(string path, LuaFileOpenMode mode, CancellationToken ct) => throw new UnauthorizedAccessException("no files");
        public ValueTask Rename(string oldName, string newName, CancellationToken ct) => throw new UnauthorizedAccessException("no files");
        public ValueTask Remove(string path, CancellationToken ct) => throw new UnauthorizedAccessException("no files");
        public string GetTempFileName() => throw new UnauthorizedAccessException("no files");
        public ValueTask<ILuaStream> OpenTempFileStream(CancellationToken ct) => throw new UnauthorizedAccessException("no files");
    }

    private sealed class NoOs : ILuaOsEnvironment
    {
        public string? GetEnvironmentVariable(string name) => null;
        public ValueTask Exit(int exitCode, CancellationToken ct) => throw new UnauthorizedAccessException("no exit");
        public double GetTotalProcessorTime() => 0;
    }

    private sealed class NoConsole : ILuaStandardIO
    {
        public ILuaStream Input => throw new UnauthorizedAccessException("no console");
        public ILuaStream Output => throw new UnauthorizedAccessException("no console");
        public ILuaStream Error => throw new UnauthorizedAccessException("no console");
    }

    private sealed class StoppedClock : TimeProvider
    {
        /// <summary>
        /// A fixed date and a zero timestamp make every run of a game see the same time.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override long GetTimestamp() => 0;
    }
}

/// <summary>
/// Something a game's file did wrong, from the place it did it.
/// </summary>
internal sealed class ScriptFail : Exception
{
    public readonly int Line;
    public ScriptFail(string message, int line = 0) : base(message) => Line = line;
}
