/*
 * Builds one sandboxed Script over a fixed Lua source, gives it an `on` table and a `note`
 * callback that counts its calls, then checks and times it, writing each verdict as a line of a
 * Report. The order matters: the counters are measured first, then the file is compiled and run,
 * then the removed names are checked, and only then is the caller's Budget set. After that come a
 * warm-up and a timed run of on.control, then the hostile functions, each under its own Budget,
 * and finally two ordinary calls to show the state still answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Lua;

namespace Vellevan.Scripting;

/// <summary>
/// Runs a Lua file under the sandbox's limits and measures it: how long a call
/// takes, and how fast a runaway is stopped.
/// </summary>
public static class ScriptTrial
{
    /// <summary>The most a call of a simple function may cost, in microseconds.</summary>
    public const double MostCallMicroseconds = 5;
    /// <summary>The most an endless loop may run before it is stopped, in milliseconds.</summary>
    public const double MostLoopMs = 5;

    /// <summary>
    /// The source fills the global `on` and calls the global `note`, and Cases sets both before
    /// compiling. on.control calls note only when a player's jet changes, so alternating down true
    /// and false calls it exactly once each time.
    /// </summary>
    const string Source = """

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

        """;

    /// <summary>Runs the trial with the given budget for each call.</summary>
    public static Report Run(long callSteps, long callMemory, double callMilliseconds)
    {
        var report = new Report();
        // The culture is put back in the finally, so the caller's culture is restored even when a
        // case throws.
        var culture = CultureInfo.CurrentCulture;
        try { Cases(report, callSteps, callMemory, callMilliseconds); }
        catch (Exception e) { report.Case(false, "the trial itself failed: " + e.GetType().Name + ": " + e.Message); }
        finally { CultureInfo.CurrentCulture = culture; }
        return report;
    }

    /// <summary>Whether this runtime charges each call's bytes to the thread that made them.</summary>
    public static bool ThreadCounted => Script.ThreadCounted;

    /// <summary>The globals a game's file must not find.</summary>
    static readonly string[] Gone = { "io", "os", "load", "loadfile", "loadstring", "dofile", "require", "print", "collectgarbage", "debug" };
    static readonly string[] GoneFromString = { "dump", "find", "match", "gmatch", "gsub" };
    static readonly string[] GoneFromMath = { "random", "randomseed" };

    public sealed class Report
    {
        public bool Passed = true;
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Each line gets a fixed-width ok or FAIL mark, and one false verdict keeps Passed false
        /// for the rest of the report.
        /// </summary>
        internal void Case(bool ok, string what) { Lines.Add((ok ? "ok    " : "FAIL  ") + what); if (!ok) Passed = false; }

        public double CallMicroseconds;
        public double LoopStoppedMs;
        public double StepNanoseconds;

        public override string ToString() => string.Join("\n", Lines);
    }

    static void Cases(Report report, long callSteps, long callMemory, double callMilliseconds)
    {
        // The Mono check only asks whether a type of that name exists, and 8 * IntPtr.Size gives
        // 32 or 64.
        var runtime = RuntimeInformation.FrameworkDescription + (Type.GetType("Mono.Runtime") != null ? " (Mono)" : "");
        report.Lines.Add($"runtime: {runtime}, {8 * IntPtr.Size} bit");

        // What each counter reads, and what it costs, before any game is loaded.
        Counter(report, "GC.GetAllocatedBytesForCurrentThread", () => GC.GetAllocatedBytesForCurrentThread());
        Counter(report, "GC.GetTotalMemory(false)", () => GC.GetTotalMemory(false));
        Counter(report, "Stopwatch.GetTimestamp", () => Stopwatch.GetTimestamp());
        report.Lines.Add("      the sandbox counts a call's memory by " + Script.Counting);

        var stopwatch = Stopwatch.StartNew();
        var s = new Script("client.lua");
        double setupMs = stopwatch.Elapsed.TotalMilliseconds;

        var on = new LuaTable();
        s.L.Environment["on"] = on;
        var notes = 0;
        s.L.Environment["note"] = new LuaFunction("note", (ctx, ct) => { notes++; return new ValueTask<int>(ctx.Return()); });

        stopwatch.Restart();
        // Because of `??`, Run happens only when Compile returned null; otherwise compiled is nil
        // and the compile error is the fault.
        var fault = s.Compile(Source, out var compiled) ?? s.Run(compiled);
        report.Case(fault == null,
            $"a state made and locked down in {Ms(setupMs)}, the file compiled and run in {Ms(stopwatch.Elapsed.TotalMilliseconds)}"
            + (fault != null ? ": " + fault : ""));
        // Without a run, `on` holds none of the game's functions, so every later case would have
        // nothing to call.
        if (fault != null) return;

        // io, os and debug are checked as well, although the constructor removes none of them; it
        // simply opens only the basic, string, table and math libraries.
        foreach (var name in Gone)
            report.Case(s.L.Environment[name].Type is LuaValueType.Nil,
                $"{name} is not there");
        var str = s.L.Environment["string"].Read<LuaTable>();
        foreach (var name in GoneFromString)
            report.Case(str[name].Type is LuaValueType.Nil,
                $"string.{name} is not there");
        var math = s.L.Environment["math"].Read<LuaTable>();
        foreach (var name in GoneFromMath)
            report.Case(math[name].Type is LuaValueType.Nil,
                $"math.{name} is not there");

        // The caller's budget applies only from here, so the compile and run above used the
        // constructor's limits with no time limit.
        s.Budget(callSteps, callMemory, callMilliseconds);

        var player = new LuaTable();
        var control = on["control"];
        const int WarmUp = 2000;
        const int Suite = 100000;
        var output = new LuaValue[] { player, "forward", true };
        var complete = new LuaValue[] { player, "forward", false };
        // Each loop stops at its first fault, which the case after the timed loop reports.
        for (var i = 0; i < WarmUp && fault == null; i++)
            fault = s.Call(control, "on.control", i % 2 == 0 ? output : complete);

        // The warm-up's 2000 calls end on an up, so the jet starts cleared. Even i then presses
        // and odd i releases, so notes equals Suite only when every call changed the state.
        notes = 0;
        stopwatch.Restart();
        for (var i = 0; i < Suite && fault == null; i++)
            fault = s.Call(control, "on.control", i % 2 == 0 ? output : complete);
        stopwatch.Stop();
        // For example, 250 ms over 100000 calls gives 2.5 us a call.
        report.CallMicroseconds = stopwatch.Elapsed.TotalMilliseconds * 1000 / Suite;
        report.Case(fault == null && notes == Suite,
            $"{Suite:N0} calls of on.control, each calling back: {report.CallMicroseconds:0.00} us a call"
            + (fault != null ? ": " + fault : ""));
        report.Case(report.CallMicroseconds < MostCallMicroseconds,
            $"a call costs under {MostCallMicroseconds} us");

        // This first spin is untimed and its result is dropped; only the second, through Hostile,
        // is timed and judged.
        s.Call(on["spin"], "on.spin");
        report.LoopStoppedMs = Hostile(report, s, on, "spin", "an endless loop", "steps");
        report.Case(report.LoopStoppedMs < MostLoopMs,
            $"an endless loop at {callSteps:N0} steps is stopped in under {MostLoopMs} ms");
        Hostile(report, s, on, "spin_pcall", "an endless loop inside pcall", "steps");
        var bombMs = Hostile(report, s, on, "bomb", "a string doubled without end", "memory");
        report.Case(bombMs < 100, "a string doubled without end is stopped in under 100 ms");
        // "deep" matches the message for a LuaStackOverflowException, which names DepthLimit.
        Hostile(report, s, on, "deep", "a function calling itself without end", "deep");
        Hostile(report, s, on, "fail", "a nil indexed", "nil value");

        // Steps rise to Script.StepLimit with no time limit, so hoard can reach only the memory
        // limit first.
        s.Budget(Script.StepLimit, callMemory, 0);
        Hostile(report, s, on, "hoard", "a table filled without end, with steps to spare", "memory");

        s.Budget(Script.StepLimit, callMemory, 1);
        // The expected text follows ErrorFrom's "0.#" format: one millisecond in ticks converts
        // back to "1 ms".
        Hostile(report, s, on, "spin", "an endless loop given a millisecond", "longer than 1 ms");

        s.Budget(Script.StepLimit, Script.MemoryLimit, 0);
        var stepsMs = Hostile(report, s, on, "spin", $"an endless loop at the rules' budget ({Script.StepLimit:N0} steps)", "steps");
        // For example, 20 ms for 1,000,000 steps gives 20 ns a step.
        report.StepNanoseconds = stepsMs * 1e6 / Script.StepLimit;
        report.Lines.Add($"      a step of Lua: {report.StepNanoseconds:0.0} ns");

        s.Budget(callSteps, callMemory, callMilliseconds);
        notes = 0;
        // The second call runs only if the first returned no fault. Two notes mean both calls
        // still changed the jet state, which the timed loop left cleared.
        fault = s.Call(control, "on.control", output) ?? s.Call(control, "on.control", complete);
        report.Case(fault == null && notes == 2,
            "after every hostile call the state still answers");
    }

    static void Counter(Report report, string name, Func<long> read)
    {
        // grew shows whether a counter moves when 4 MB is kept alive; for Stopwatch it is the
        // ticks that passed. sum is accumulated so that every read is used.
        const int Size = 4 << 20;
        const int Reads = 100000;
        var before = read();
        var kept = new byte[Size];
        var grew = read() - before;
        GC.KeepAlive(kept);
        long sum = 0;
        var stopwatch = Stopwatch.StartNew();
        for (var i = 0; i < Reads; i++) sum += read();
        stopwatch.Stop();
        report.Lines.Add($"      {name}: {grew:N0} for 4 MB kept, {stopwatch.Elapsed.TotalMilliseconds * 1e6 / Reads:0.0} ns a read");
    }

    static double Hostile(Report report, Script s, LuaTable on, string name, string what, string said)
    {
        var stopwatch = Stopwatch.StartNew();
        var fault = s.Call(on[name], "on." + name);
        stopwatch.Stop();
        var ms = stopwatch.Elapsed.TotalMilliseconds;
        // A case passes only with a fault whose message contains the expected text and whose line
        // inside its file is above zero.
        var stop = fault != null && fault.Message.IndexOf(said, StringComparison.Ordinal) >= 0 && fault.Line > 0;
        report.Case(stop, $"{what}: stopped in {Ms(ms)}: " + (fault == null ? "NOT STOPPED" : fault.ToString()));
        return ms;
    }

    /// <summary>
    /// The invariant culture keeps the decimal point the same on every machine.
    /// </summary>
    static string Ms(double ms) => ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
}
