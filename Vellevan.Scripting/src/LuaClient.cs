using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Vellevan.Api;
using Vellevan.Core;
using Lua;
using Lua.Runtime;
using Lua.Standard;

namespace Vellevan.Scripting
{
    // One client script of one running game. It changes nothing in the match. It only makes what its own
    // player sees and hears: the level's sounds (hear) and effects (effect), and timers (after, every).
    // It reads the players and animals its player was shown. It hears the events (on.start, on.seen,
    // on.gone, on.control, on.change) in the order the game tells them, and runs them at the next frame.
    //
    // A seed fixes the numbers random gives.
    //
    // A script that uses too much memory or time in one call three times within ten seconds is stopped
    // for that match. So is one whose calls keep waiting past a frame's share, because it cannot keep up.
    public sealed class LuaClient : ClientRules
    {
        public const long CallSteps = 20000;
        public const long CallMemory = 16L * 1024 * 1024;
        public const double CallMilliseconds = 100;
        public const long FrameSteps = 40000;       // of a match's frame
        public const double TopMilliseconds = 1000;  // compiling and running your own lines at the start
        // What one script may keep alive at once (sounds that loop, effects that last), how many sounds and
        // effects it may fire in a second, how many timers may wait, and how close together an every may come.
        public const int MostHandles = 256;
        public const int MostOnceASecond = 16;
        public const int MostTimers = 64;
        public const double LeastEvery = 0.05;
        public const int MostWaiting = 256;
        public const double MostLate = 1;
        public const int GuardTrips = 3;
        public const double GuardSeconds = 10;
        public const int MistakesKept = 20;

        public static readonly string[] EventNames = { "start", "seen", "gone", "control", "change" };
        public static readonly string[] ChangeNames = { "floating", "grounded", "swimming", "sneaking", "flying", "holding", "riding", "asleep" };
        // The match's own words, which a client script does not have. Each word has its own sentence saying why.
        private static readonly Dictionary<string, string> RulesWords = Rules();
        // What a body can be asked: a player's fields, and an animal's.
        public static readonly string[] PlayerFields =
            { "player", "me", "team", "at", "facing", "speed", "moving", "controls", "physics",
              "grounded", "swimming", "sneaking", "flying", "holding", "riding", "driving", "gone" };
        public static readonly string[] AnimalFields =
            { "player", "kind", "at", "facing", "speed", "moving", "grounded", "flying", "asleep", "driver", "gone" };
        private static readonly string[] HeldExtra = { "x", "z" };
        private static readonly string[] Points = { "feet", "middle", "head", "back" };
        private static readonly string[] HearOptions = { "loop", "volume", "pitch", "reach", "on" };
        private static readonly string[] EffectOptions = { "lasts", "seconds", "on", "toward" };
        private static readonly string[] Ways = { "ahead", "behind", "up", "down" };

        private readonly Script script;
        private readonly string source;
        private readonly Definitions defs;   // the level's own: its sounds, effects, items, animals and controls
        private readonly Random random;
        private readonly LuaTable api = new LuaTable();
        private readonly List<string> known = new List<string>();
        private readonly Dictionary<string, LuaValue> handlers = new Dictionary<string, LuaValue>();
        private readonly Queue<Pending> waiting = new Queue<Pending>();
        private readonly List<string> mistakes = new List<string>();
        private readonly List<int> mistakeCounts = new List<int>();
        private readonly List<double> trips = new List<double>();
        private readonly Dictionary<BodyRef, LuaBody> bodies = new Dictionary<BodyRef, LuaBody>();
        private readonly LuaTable bodyMeta = new LuaTable();
        private readonly LuaTable listMeta = new LuaTable();
        private readonly List<BodyRef> shown = new List<BodyRef>();
        private readonly List<LuaHandle> alive = new List<LuaHandle>();   // what is still playing or lasting, stopped at the end
        private readonly List<Timer> timers = new List<Timer>();
        private readonly LuaTable handleMeta = new LuaTable();
        private readonly LuaTable timerMeta = new LuaTable();
        private LuaFunction stopFn, setFn, stopTimerFn;
        private IStage stage;
        private double clock;             // event time: the frame seconds so far; a timer after/every waits on this
        private long frameSteps;
        private bool stopped;
        private string why;
        private int mistakesMade;
        private int onceSecond = -1, onceThisSecond; private bool onceTold;

        public LuaClient(string source, string file, Definitions defs, int seed = 0)
        {
            // A null source compiles as an empty script.
            this.source = source ?? "";
            // A null definitions object becomes an empty level, so sounds, effects and items
            // simply are not found by name.
            this.defs = defs ?? new Definitions();
            // The constructor's budget of a million steps covers whatever runs before Start. Start
            // sets its own budgets.
            script = new Script(file, 1000000L, CallMemory);   // compiling and starting may take a little longer
            // Seed 0 is still a fixed seed: the same seed always gives the same sequence from
            // random.
            random = new Random(seed);
            Language();
        }

        // The file the script came from (for telling its mistakes apart).
        public string File { get { return script.File; } }

        // The script's own timekeeping in seconds: the frame seconds so far.
        public double Clock { get { return clock; } }

        // How many event calls wait for a frame.
        public int Waiting { get { return waiting.Count; } }

        // The event names this script has set.
        public IReadOnlyCollection<string> Events { get { return handlers.Keys; } }

        // The first error this script met (or null).
        public ScriptError FirstError { get; private set; }

        public override bool Stopped { get { return stopped; } }
        public override string Why { get { return why; } }
        public override IReadOnlyList<string> Mistakes
        {
            // Each kept mistake's text, with how many times it happened when that is more than once.
            get
            {
                List<string> lines = new List<string>(mistakes.Count);
                for (int i = 0; i < mistakes.Count; i++)
                {
                    // For example, "bad name" made three times reads as "bad name (3 times)".
                    lines.Add(mistakeCounts[i] > 1 ? mistakes[i] + " (" + mistakeCounts[i] + " times)" : mistakes[i]);
                }
                return lines;
            }
        }

        // How many new mistakes the script has made since it was last asked.
        public override int MistakesMade
        {
            // Reading resets the count, so two reads in a row give the count and then 0.
            get { int m = mistakesMade; mistakesMade = 0; return m; }
        }

        // Runs the file's own lines once (to know its handlers), then tells it on.start.
        public override void Start(IStage stage)
        {
            // Start takes effect only once. A second stage, or a null one, is ignored, and Frame
            // does nothing until a stage is set.
            if (stopped || this.stage != null || stage == null) return;
            this.stage = stage;
            // The script's own lines at the start get a larger step budget and TopMilliseconds of
            // time. Per-call limits are put back right after, whether or not it started.
            script.Budget(1000000L, CallMemory, TopMilliseconds);
            // Run happens only if compiling gave no error. Running the file's lines is what sets
            // the on.* handlers, so on.start can only be looked up afterward.
            ScriptError error = script.Compile(source, out LuaValue entry, 0) ?? script.Run(entry);
            script.Budget(CallSteps, CallMemory, CallMilliseconds);
            // A script that cannot start is stopped at once. No handler of it is ever called.
            if (error != null) { Mistake(error); Halt(File + " could not start: " + error); return; }
            if (handlers.TryGetValue("start", out LuaValue start)) Tell(start, "on.start");
        }

        // What the player now sees.
        public override void Seen(BodyRef body)
        {
            if (stopped) return;
            // The body value is made when the body is seen, even if there is no on.seen. That way
            // players(), animals() and riding can return it later.
            LuaBody b = BodyOf(body, make: true);
            if (handlers.TryGetValue("seen", out LuaValue fn)) Tell(fn, "on.seen", b.Value);
        }

        // What the player saw is gone.
        public override void Gone(BodyRef body)
        {
            // Only bodies this script was shown are forgotten. A gone with nothing shown before it
            // is ignored, and on.gone is not told.
            if (stopped || !bodies.TryGetValue(body, out LuaBody b)) return;   // what this script was never shown: nothing to forget
            // Removing the body means a later on.seen for the same body makes a new Lua value.
            // Values the script kept from before stay gone, and do not compare equal to the new
            // one.
            bodies.Remove(body);
            b.Gone = true;            // a Lua value still holding this body now reads as gone
            // Bodies are removed from the map first, then the sounds and effects on them stop.
            // This happens before on.gone is queued, so the handler already sees them ended.
            StopRidingOn(body);       // a sound or an effect placed on it ends: its body is gone
            if (handlers.TryGetValue("gone", out LuaValue fn)) Tell(fn, "on.gone", b.Value);
        }

        // A press or a letting go, by the control's name (the level's own controls too).
        public override void Control(BodyRef player, int control, bool down)
        {
            if (stopped || !handlers.TryGetValue("control", out LuaValue fn)) return;
            string name = Controls.Name(control, defs);
            // A control number the level does not name is dropped silently.
            if (name == null) return;
            // The player pressing is made into a body if needed, so on.control always gets a
            // value, not nil.
            Tell(fn, "on.control", BodyOf(player, make: true).Value, (LuaValue) name, (LuaValue) down);
        }

        // Whether this script hears changes at all: its on.change.
        public override bool Hears(BodyChange change)
        {
            return !stopped && handlers.ContainsKey("change");
        }

        // A body's attribute changed: on.change(p, name, now, before).
        public override void Changed(BodyRef body, BodyChange change, int now, int before)
        {
            // A change beyond the names this script knows is ignored rather than indexed past the
            // array.
            if (stopped || !handlers.TryGetValue("change", out LuaValue fn) || (int) change >= ChangeNames.Length) return;
            Tell(fn, "on.change", BodyOf(body, make: true).Value,
                (LuaValue) ChangeNames[(int) change], ChangeValue(change, now), ChangeValue(change, before));
        }

        // An attribute as it reads: what is held by the level's own item name (nil when there is none),
        // what is ridden as a body this script was shown (else nil), otherwise whether it is set at all.
        private LuaValue ChangeValue(BodyChange change, int value)
        {
            switch (change)
            {
                case BodyChange.Holding: return ItemName(value);
                // The ridden animal is nil unless this script was shown it; SeenValue never makes
                // a body.
                case BodyChange.Riding: return value != 0 ? SeenValue(BodyRef.Animal((ushort) value)) : LuaValue.Nil;
                // Every other attribute is passed as a boolean: any nonzero value reads as true.
                default: return value != 0;   // whether the attribute is set at all
            }
        }

        // Queues one call of this script, to run at the next frame in the order it was told.
        private void Tell(LuaValue fn, string during, params LuaValue[] args)
        {
            // Each call is stamped with the clock at telling. The keep-up check in Frame measures
            // lateness from this stamp.
            waiting.Enqueue(new Pending { Fn = fn, Args = args, During = during, At = clock });
        }

        // A match's frame: runs what waits, within its share; a script that falls too far behind is stopped.
        public override void Frame(double seconds)
        {
            if (stopped || stage == null) return;

            // The clock only moves forward. A zero or negative frame leaves it where it was, so
            // timers and lateness never go backward.
            if (seconds > 0) clock += seconds;
            // Steps are counted per frame. Each call adds what it used (script.Used) in Run.
            frameSteps = 0;
            // Timers are checked first, so a call they queue lines up behind events told before
            // this frame.
            Timers();
            // Calls run until the frame's share of steps is used up. The check comes before each
            // call, so the last call may end past FrameSteps. Whatever remains waits for the next
            // frame, still in order.
            while (waiting.Count > 0 && !stopped && frameSteps < FrameSteps)
            {
                Pending p = waiting.Dequeue();
                Run(p.Fn, p.During, p.Args);
            }
            if (stopped) return;

            // A script is judged unable to keep up in two cases: more than MostWaiting calls wait,
            // or the oldest call waiting was told more than MostLate seconds of frame time ago.
            // With MostLate 1, a call told at clock 4.0 and still waiting at 5.1 stops the script.
            if (waiting.Count > MostWaiting || (waiting.Count > 0 && clock - waiting.Peek().At > MostLate))
            {
                // The queue is not empty here: either branch of the check above needs a waiting
                // call.
                double late = clock - waiting.Peek().At;
                Halt(File + " cannot keep up: " + waiting.Count + " calls wait, the oldest "
                    + late.ToString("0.0", CultureInfo.InvariantCulture) + " s late "
                    + "(does each call do much, or is something called very often?); it is stopped for this match");
            }
            else EndHandles();   // effects that lasted their seconds are no longer counted
        }

        // One call of the script; hitting a limit too often stops it for the match.
        private void Run(LuaValue fn, string during, LuaValue[] args)
        {
            ScriptError error = script.Call(fn, during, args);
            frameSteps += script.Used;
            if (error == null) return;

            Mistake(error);
            string why = script.StoppedFor;
            // Only the two limits that mean one call did too much count toward stopping the
            // script. Other errors are only kept as mistakes.
            if (why != "memory" && why != "call time") return;

            // Trips are stamped with the frame clock, not wall time, so the ten-second window is
            // measured in match time.
            trips.Add(clock);   // a limit hit: too much happened in one call (a loop, a table grown very big)
            // Only trips from the last GuardSeconds remain. For example, with trips at 1, 4 and 9
            // the third one stops the script. A trip at 12 instead would find the one at 1
            // dropped, leaving two.
            trips.RemoveAll(t => clock - t > GuardSeconds);
            // Halting clears the queue, so the calls still waiting in this frame do not run.
            if (trips.Count >= GuardTrips) Halt(File + " used too much memory or time in one call " + GuardTrips + " times in " + (int) GuardSeconds + " seconds; it is stopped for this match");
        }

        // The match is over for this script.
        public override void Stop()
        {
            if (stopped) return;
            // Stop sets no reason, so Why stays null for a match that simply ended, unlike Halt.
            stopped = true;
            TakeAway();
        }

        // Stops this script for the match, telling why.
        private void Halt(string reason)
        {
            if (stopped) return;

            stopped = true;
            why = reason;
            // The reason is logged once, because Halt returns early when already stopped.
            stage?.Log(reason);   // tells which script stopped: otherwise the game simply stops hearing it
            TakeAway();
        }

        // Ends what this script still has going or waiting.
        private void TakeAway()
        {
            // Stopping handles before clearing means looping sounds and lasting effects are ended
            // on the stage, not just forgotten.
            StopAllHandles();
            timers.Clear();
            waiting.Clear();
        }

        private void Mistake(ScriptError error)
        {
            // Only the very first error is kept here. Later ones go only to the mistake list.
            FirstError ??= error;
            string text = error.ToString();
            int seen = mistakes.IndexOf(text);
            // Repeats are matched by their full text. A repeat neither counts as new nor is logged
            // again.
            if (seen >= 0)          // the same mistake again: move it to the end and count it instead
            {
                int count = mistakeCounts[seen] + 1;
                // Moving a repeat to the end keeps the list ordered by most recent, so the trim
                // below drops the mistake not seen for longest.
                mistakes.RemoveAt(seen);
                mistakeCounts.RemoveAt(seen);
                mistakes.Add(text);
                mistakeCounts.Add(count);
            }
            else
            {
                mistakes.Add(text);
                mistakeCounts.Add(1);
                // The oldest entries are dropped to keep at most MistakesKept. This only happens
                // when a new text is added; a repeat does not grow the list.
                while (mistakes.Count > MistakesKept) { mistakes.RemoveAt(0); mistakeCounts.RemoveAt(0); }
                // This counts only mistakes with new text. The getter resets it to 0 after each
                // read.
                mistakesMade += 1;
                stage?.Log(text);    // a new mistake is logged once
            }
        }

        // The match's own words a script does not have, each with the sentence told when a script uses it.
        private static Dictionary<string, string> Rules()
        {
            Dictionary<string, string> words = new Dictionary<string, string>();
            foreach (string word in new[] { "say", "score", "win", "draw", "lose", "explode", "shoot", "round",
                "pickup", "generator", "menu", "mark", "zone", "label", "hud", "team", "platform", "screen", "atlas", "memory", "options",
                "cone", "line", "mood", "music", "background", "play_video", "alive", "block", "item", "material" })
            {
                // Each word gets a sentence telling why a client script cannot use it. The
                // environment's __index throws it in place of the usual unknown-name message.
                words[word] = word + " is the rules' word (game.lua): a client script changes nothing in the match, it only makes what its own game shows and sounds";
            }
            words["world"] = "world is the rules' (game.lua): a client script changes nothing in the world";
            words["play"] = "play is the rules' word (game.lua), for a sound the match plays: here, in this one game, a sound is hear(name) or hear(name, place)";
            foreach (string word in new[] { "card", "texts", "rules", "blocks", "items", "kit", "kits", "pickups", "counters", "menus", "keepers", "sound", "sounds", "effects", "map", "terrain", "bodies", "moves", "structures", "trees", "shapes", "recipes", "fuel", "slots", "characters", "attributes", "remembers", "regions", "commands", "controls" })
            {
                words[word] = word + " { ... } is declared in game.lua: a client script declares nothing, and uses the level's sounds, effects and items by their names";
            }
            return words;
        }

        // --- the language -------------------------------------------------------------------------------------

        // The script's globals: on (its events), now, hour, random and log, then the bodies and the making.
        // A name the script did not set and the language does not have is a mistake; the rules' words say why.
        private void Language()
        {
            LuaTable on = new LuaTable();
            on.Metatable = Locked(
                (ctx, key) => key.TryRead<string>(out string name) && handlers.TryGetValue(name, out LuaValue fn) ? fn : LuaValue.Nil,
                (ctx, key, value) =>
                {
                    string name = key.Type == LuaValueType.String ? key.Read<string>() : null;
                    if (name == null || Array.IndexOf(EventNames, name) < 0)
                    {
                        throw new ScriptFail($"on.{name ?? Show(key)} is not an event of a client script{(name == null ? "" : Words.Suggest(name, EventNames))}. "
                            + "It hears " + Words.List(Array.ConvertAll(EventNames, e => "on." + e)) + "; the match's events are the rules' (game.lua)");
                    }
                    // Setting on.x = nil clears that handler, so it is no longer called and Hears
                    // turns false for change.
                    if (value.Type == LuaValueType.Nil)
                    {
                        handlers.Remove(name);
                        return;
                    }
                    if (value.Type != LuaValueType.Function)
                    {
                        throw new ScriptFail($"on.{name} must be a function: function on.{name}(...) ... end");
                    }
                    // A handler set again replaces the old one. Calls already queued keep the
                    // function they were told with.
                    handlers[name] = value;
                });
            api[(LuaValue) "on"] = on;
            api[(LuaValue) "now"] = Function("now", ctx => clock);
            api[(LuaValue) "hour"] = Function("hour", ctx => (LuaValue) (stage != null ? stage.Hour : 0d));
            api[(LuaValue) "random"] = Function("random", ctx =>
            {
                if (!ctx.HasArgument(0) || !Whole(ctx.GetArgument(0), out int n) || n < 1)
                {
                    throw new ScriptFail("random(n) needs a whole number of 1 or more, and gives a whole number from 1 to n: random(6)");
                }
                // The numbers range over 1 to n, both included. For example, random(6) gives 1 to
                // 6, and random(1) always gives 1.
                return (double) random.Next(1, n + 1);
            });
            api[(LuaValue) "log"] = Function("log", ctx =>
            {
                StringBuilder line = new StringBuilder();
                for (int i = 0; i < ctx.ArgumentCount; i++)
                {
                    if (i > 0) line.Append(' ');
                    LuaValue v = ctx.GetArgument(i);
                    line.Append(v.Type == LuaValueType.String ? v.Read<string>() : Show(v));
                }
                // A logged line is cut to 500 characters, including joined arguments, before the
                // file name is added.
                if (line.Length > 500) line.Length = 500;
                stage?.Log($"{File}: {line}");
                return LuaValue.Nil;
            });
            BodiesLanguage();
            MakingLanguage();
            // Every key of api is a string, so Read<string> holds. known is filled after all the
            // language is set and feeds the suggestions.
            foreach (KeyValuePair<LuaValue, LuaValue> entry in api) known.Add(entry.Key.Read<string>());

            script.L.Environment.Metatable = Locked(
                (ctx, key) =>
                {
                    // Names the language gives are read from api first. A global the script set
                    // itself is found on the environment table before this metamethod is ever
                    // asked.
                    LuaValue given = api[key];
                    if (given.Type != LuaValueType.Nil) return given;
                    string name = key.Type == LuaValueType.String ? key.Read<string>() : Show(key);
                    if (RulesWords.TryGetValue(name, out string sentence)) throw new ScriptFail(sentence);
                    string suggestion = Words.Suggest(name, known);
                    throw new ScriptFail(suggestion.Length > 0
                        ? "unknown name '" + name + "'" + suggestion
                        : "unknown name '" + name + "': it is not part of a client script's language and nothing was given that name before this line. A client script has " + Words.List(known) + ", and Lua's string, table and math");
                },
                (ctx, key, value) =>
                {
                    // A name the language already has cannot be assigned, so me, hear and the rest
                    // stay the language's own.
                    if (api[key].Type != LuaValueType.Nil)
                    {
                        throw new ScriptFail("'" + Show(key).Trim('"') + "' is part of a client script's language and cannot be replaced: give your own variable another name");
                    }
                    // Argument 0 of __newindex is the environment table itself. A new global is
                    // stored there, so later reads no longer reach __index.
                    ctx.GetArgument<LuaTable>(0)[key] = value;
                });
        }

        // A Lua function that returns one value.
        private static LuaFunction Function(string name, Func<LuaFunctionExecutionContext, LuaValue> body)
        {
            return new LuaFunction(name, (ctx, ct) => new ValueTask<int>(ctx.Return(body(ctx))));
        }

        // A locked metatable that reads and writes through the two given functions.
        private static LuaTable Locked(Func<LuaFunctionExecutionContext, LuaValue, LuaValue> index, Action<LuaFunctionExecutionContext, LuaValue, LuaValue> set)
        {
            return new LuaTable
            {
                [(LuaValue) "__index"] = new LuaFunction("index", (ctx, ct) => new ValueTask<int>(ctx.Return(index(ctx, ctx.GetArgument(1))))),
                [(LuaValue) "__newindex"] = new LuaFunction("newindex", (ctx, ct) =>
                {
                    set(ctx, ctx.GetArgument(1), ctx.GetArgument(2));
                    return new ValueTask<int>(ctx.Return());
                }),
                [(LuaValue) "__metatable"] = "locked",
            };
        }

        // A whole number that fits an int.
        private static bool Whole(LuaValue v, out int n)
        {
            n = 0;
            if (v.Type != LuaValueType.Number) return false;
            double d = v.Read<double>();
            // Fractions, NaN and numbers beyond an int are refused. NaN fails the first test
            // because it is never equal to anything.
            if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue) return false;
            n = (int) d;
            return true;
        }

        // A finite number.
        private static bool Number(LuaValue v, out double d)
        {
            d = 0;
            if (v.Type != LuaValueType.Number) return false;
            d = v.Read<double>();
            // NaN and the infinities do not count as numbers for places, ranges or seconds.
            return !double.IsNaN(d) && !double.IsInfinity(d);
        }

        // A value as the author reads it in a message.
        private static string Show(LuaValue v)
        {
            switch (v.Type)
            {
                case LuaValueType.String: return "\"" + v.Read<string>() + "\"";
                case LuaValueType.Number: return v.Read<double>().ToString("0.###", CultureInfo.InvariantCulture);
                case LuaValueType.Boolean: return v.Read<bool>() ? "true" : "false";
                case LuaValueType.Nil: return "nothing (nil)";
                case LuaValueType.Table: return "a table";
                case LuaValueType.Function: return "a function";
                case LuaValueType.UserData: return "a player, an animal or a handle";
                default: return v.TypeToString();
            }
        }

        // The name of an animal kind in the level's own names, nil when the level has no such kind.
        private LuaValue KindName(int kind)
        {
            return kind >= 0 && kind < defs.Animals.Count ? (LuaValue) defs.Animals[kind].Name : LuaValue.Nil;
        }

        // An item by the level's own name, nil for nothing in hand or an item the level does not name.
        private LuaValue ItemName(int item)
        {
            // Only 1 to 255 can name an item. 0 means nothing in hand and gives nil.
            ItemDef d = item > 0 && item <= 255 ? defs.Item((byte) item) : null;
            return d != null ? (LuaValue) d.Name : LuaValue.Nil;
        }

        // Every name a client script's language has, each with whether it is called rather than read.
        public static List<(string Name, bool Calling)> LanguageNames()
        {
            List<(string, bool)> names = new List<(string, bool)>
            {
                ("me", true), ("now", true), ("log", true), ("hear", true), ("players", true), ("animals", true), ("hour", true), ("random", true), ("effect", true), ("after", true), ("every", true),
            };
            foreach (string e in EventNames) names.Add(("on." + e, false));
            foreach (string f in PlayerFields) names.Add(("p." + f, false));
            foreach (string f in AnimalFields) names.Add(("a." + f, false));
            names.Add(("h.playing", false));
            names.Add(("h:stop", true));
            names.Add(("h:set", true));
            names.Add(("t.waiting", false));
            names.Add(("t:stop", true));
            return names;
        }

        // One body as a script holds it: the same value for the same body (== compares).
        private LuaBody BodyOf(BodyRef body, bool make)
        {
            // With make false, an unknown body gives null, not a new value.
            if (bodies.TryGetValue(body, out LuaBody b) || !make) return b;
            b = new LuaBody { Ref = body, Metatable = bodyMeta };
            // One Lua value per body is kept, so two reads of the same body compare equal with ==.
            b.Value = new LuaValue(b);
            bodies[body] = b;
            return b;
        }

        // A body as a Lua value, nil when this script was not shown it or it is gone.
        private LuaValue SeenValue(BodyRef body)
        {
            return bodies.TryGetValue(body, out LuaBody b) ? b.Value : LuaValue.Nil;
        }

        private void BodiesLanguage()
        {
            bodyMeta[(LuaValue) "__index"] = new LuaFunction("body", (ctx, ct) =>
            {
                LuaBody body = ctx.GetArgument<LuaBody>(0);
                LuaValue key = ctx.GetArgument(1);
                string field = key.Type == LuaValueType.String ? key.Read<string>() : Show(key);
                return new ValueTask<int>(ctx.Return(Field(body, field)));
            });
            bodyMeta[(LuaValue) "__newindex"] = new LuaFunction("body=", (ctx, ct) =>
            {
                LuaBody body = ctx.GetArgument<LuaBody>(0);
                string field = Show(ctx.GetArgument(1)).Trim('"');
                string kind = body.Ref.IsAnimal ? "a" : "p";
                throw new ScriptFail(kind + "." + field + " cannot be set: a client script changes nothing; the rules do (game.lua). " +
                    "Keep the script's own notes in a table of its own, like jets[" + kind + "] = true");
            });
            bodyMeta[(LuaValue) "__tostring"] = new LuaFunction("body text", (ctx, ct) =>
            {
                LuaBody body = ctx.GetArgument<LuaBody>(0);
                string text = body.Ref.IsAnimal ? "animal " + body.Ref.Id : "player " + body.Ref.Id;
                if (body.Ref.IsAnimal && !body.Gone && stage != null && stage.Look(body.Ref, out BodyLook look) && KindName(look.Kind).TryRead<string>(out string kind))
                {
                    text += " (" + kind + ")";
                }
                if (body.Gone) text += " (gone)";
                return new ValueTask<int>(ctx.Return(text));
            });
            bodyMeta[(LuaValue) "__metatable"] = "locked";

            // A list walks itself in a generic for: for i, p in players() do ... end.
            listMeta[(LuaValue) "__call"] = new LuaFunction("list.next", (ctx, ct) =>
            {
                LuaTable t = ctx.GetArgument<LuaTable>(0);
                // A generic for calls the list with its state and the last index, so argument 2 is
                // the index the loop is at. The first call has nil there, which starts at 1.
                int i = ctx.HasArgument(2) && Whole(ctx.GetArgument(2), out int n) ? n + 1 : 1;
                LuaValue at = t[(double) i];
                // The walk ends at the first nil, which ends the for loop.
                return new ValueTask<int>(at.Type == LuaValueType.Nil ? ctx.Return(LuaValue.Nil) : ctx.Return((double) i, at));
            });
            listMeta[(LuaValue) "__metatable"] = "locked";

            api[(LuaValue) "me"] = Function("me", ctx => stage != null ? SeenValue(stage.Me) : LuaValue.Nil);
            api[(LuaValue) "players"] = Function("players", ctx => List(animals: false, kind: -1));
            api[(LuaValue) "animals"] = Function("animals", ctx =>
            {
                int kind = -1;
                if (ctx.HasArgument(0) && ctx.GetArgument(0).Type != LuaValueType.Nil)
                {
                    if (!ctx.GetArgument(0).TryRead<string>(out string name))
                    {
                        throw new ScriptFail("animals(kind) takes the name of a kind of the level's animals, or nothing: animals(\"horse\"), animals()");
                    }
                    kind = defs.AnimalIndex(name);
                    if (kind < 0)
                    {
                        List<string> names = new List<string>();
                        foreach (AnimalDef d in defs.Animals) names.Add(d.Name);
                        throw new ScriptFail("animals(\"" + name + "\"): the level has no kind of animal of that name" + Words.Suggest(name, names) + (names.Count > 0 ? "; its kinds are " + Words.List(names) : "; it has none"));
                    }
                }
                return List(animals: true, kind: kind);
            });
        }

        // The bodies this script was shown, players or animals (of one kind), fresh each time it is read.
        private LuaValue List(bool animals, int kind)
        {
            // Each call builds a new table. Changing it does not change a later list.
            LuaTable list = new LuaTable(bodies.Count, 0);
            int n = 0;
            if (stage != null)
            {
                BodyRef me = stage.Me;
                // My own player comes first in players(), unless it is gone or was never shown.
                if (!animals && bodies.TryGetValue(me, out LuaBody myself) && !myself.Gone) list[(double) ++n] = myself.Value;      // the player itself leads a list of players
                foreach (KeyValuePair<BodyRef, LuaBody> entry in bodies)
                {
                    if (entry.Value.Gone || entry.Key.IsAnimal != animals) continue;
                    if (!animals && entry.Key.Equals(me)) continue;
                    // A body the stage can no longer look at is left out of a kind filter.
                    if (kind >= 0 && !(stage.Look(entry.Key, out BodyLook look) && look.Kind == kind)) continue;

                    list[(double) ++n] = entry.Value.Value;
                }
            }
            list.Metatable = listMeta;
            return list;
        }

        // A body as a script holds it, with its tables reused at each read.
        private sealed class LuaBody : ILuaUserData
        {
            public BodyRef Ref;
            public bool Gone;
            public LuaValue Value;
            public LuaTable At, Held, Felt;

            public LuaTable Metatable { get; set; }
        }

        // One field of a body, read fresh from what the stage tells now.
        private LuaValue Field(LuaBody b, string field)
        {
            bool animal = b.Ref.IsAnimal;
            string[] fields = animal ? AnimalFields : PlayerFields;
            if (Array.IndexOf(fields, field) < 0)
            {
                string name = animal ? "an animal" : "a player";
                string other = animal
                    ? Array.IndexOf(PlayerFields, field) >= 0 ? " (that is a player's)" : ""
                    : Array.IndexOf(AnimalFields, field) >= 0 ? " (that is an animal's)" : "";
                throw new ScriptFail($"{name} has no '{field}'{other}{Words.Suggest(field, fields)}; it has {Words.List(fields)}");
            }
            // player and gone answer even for a gone body, from what is kept here.
            if (field == "player") return !animal;
            if (field == "gone") return b.Gone;

            // Any other field of a gone or no longer visible body reads as nil, not a mistake.
            if (b.Gone || stage == null || !stage.Look(b.Ref, out BodyLook look))
                return LuaValue.Nil;   // a body that is gone or no longer seen

            switch (field)
            {
                case "me": return look.Me;
                case "team":
                    string team = look.Team >= 0 ? stage.TeamId(look.Team) : null;   // the name the level called it, nil for none
                    return !string.IsNullOrEmpty(team) ? (LuaValue) team : LuaValue.Nil;
                case "at":
                    // The same table comes back refilled at each read. A script that keeps p.at
                    // sees it change on the next read; it should copy the numbers to keep them.
                    if (b.At == null) b.At = new LuaTable(0, 3);                     // the same table each time, refilled
                    b.At["x"] = look.X; b.At["y"] = look.Y; b.At["z"] = look.Z;
                    return b.At;
                case "facing": return look.Facing;
                case "speed": return look.Speed;
                case "moving": return look.Moving;
                case "controls":
                    if (b.Held == null) b.Held = new LuaTable(0, Controls.Told(defs) + HeldExtra.Length);
                    // Bits 0 to 8 are the built-in controls, and bit 9 + i is the level's control
                    // i. For example, the level's third control (i 2) is bit 11.
                    for (int i = 0; i < 9; i++) b.Held[Controls.Names[i]] = (look.Controls & (1 << i)) != 0;   // the nine built-in controls
                    for (int i = 0; i < defs.Controls.Count; i++) b.Held[defs.Controls[i].Name] = (look.Controls & (1 << (9 + i))) != 0;   // then the level's own
                    b.Held["x"] = look.StickX;
                    b.Held["z"] = look.StickZ;
                    return b.Held;
                case "physics":
                    if (b.Felt == null) b.Felt = new LuaTable(0, 6);
                    b.Felt["gravity"] = look.Gravity; b.Felt["drag"] = look.Drag; b.Felt["push"] = look.Push;
                    b.Felt["ground"] = look.Ground; b.Felt["jump"] = look.Jump; b.Felt["floating"] = look.Floating;
                    return b.Felt;
                case "grounded": return look.Grounded;
                case "swimming": return look.Swimming;
                case "sneaking": return look.Sneaking;
                case "flying": return look.Flying;
                case "asleep": return look.Asleep;
                case "holding": return ItemName(look.Holding);
                case "riding":
                    return look.Riding != 0 ? SeenValue(BodyRef.Animal(look.Riding)) : LuaValue.Nil;
                case "driving": return look.Driving;
                case "kind": return KindName(look.Kind);   // an animal's kind by the level's own name
                case "driver":
                    // The driver is given only for 0 to 255, and nil for a driver this script was
                    // not shown.
                    return look.Driver >= 0 && look.Driver <= 255 ? (LuaValue) SeenValue(BodyRef.Player((byte) look.Driver)) : LuaValue.Nil;   // an animal's rider, a player
                default:
                    return LuaValue.Nil;   // it checked the names
            }
        }

        // What a script makes: sounds and effects, their handles, and timers.
        private void MakingLanguage()
        {
            api[(LuaValue) "hear"] = Function("hear", Hear);
            api[(LuaValue) "effect"] = Function("effect", Effect);
            api[(LuaValue) "after"] = Function("after", ctx => Timed(ctx, every: false));
            api[(LuaValue) "every"] = Function("every", ctx => Timed(ctx, every: true));

            stopFn = new LuaFunction("stop", (ctx, ct) =>
            {
                if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaHandle>(out LuaHandle h))
                {
                    throw new ScriptFail("stop is a handle's: call it with a colon, h:stop() or h:stop(0.2)");
                }
                float fade = 0;
                if (ctx.HasArgument(1) && ctx.GetArgument(1).Type != LuaValueType.Nil)
                {
                    // The fade is capped at 10 seconds.
                    if (!Number(ctx.GetArgument(1), out double seconds) || seconds < 0 || seconds > 10)
                    {
                        throw new ScriptFail("h:stop(seconds) fades a sound out over 0 to 10 seconds: h:stop(0.2)");
                    }

                    fade = (float) seconds;
                }
                StopHandle(h, fade);
                return new ValueTask<int>(ctx.Return());
            });
            setFn = new LuaFunction("set", (ctx, ct) =>
            {
                if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaHandle>(out LuaHandle h))
                {
                    throw new ScriptFail("set is a sound's: call it with a colon, h:set({ volume = 1, pitch = 1.5 }, 0.3)");
                }
                if (!h.Sound)
                {
                    throw new ScriptFail("set is a sound's: an effect is stopped (e:stop()) or fired again");
                }
                if (!ctx.HasArgument(1) || !ctx.GetArgument(1).TryRead<LuaTable>(out LuaTable changes))
                {
                    throw new ScriptFail("h:set needs what to change: h:set({ volume = 1, pitch = 1.5 }) or h:set({ pitch = 2 }, 0.3) over 0.3 seconds");
                }
                float seconds = 0;
                if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil)
                {
                    if (!Number(ctx.GetArgument(2), out double s) || s < 0 || s > 60)
                    {
                        throw new ScriptFail("h:set(changes, seconds) changes it over 0 to 60 seconds");
                    }

                    seconds = (float) s;
                }
                CheckNames(changes, new[] { "volume", "pitch" }, "h:set");
                // -1 tells the stage to leave that value as it is.
                float volume = changes["volume"].Type == LuaValueType.Nil
                    ? -1 : (float) Ranged(changes["volume"], 0, 1, "h:set({ volume = ... }): a volume is 0 to 1");
                float pitch = changes["pitch"].Type == LuaValueType.Nil
                    ? -1 : (float) Ranged(changes["pitch"], 0.25, 4, "h:set({ pitch = ... }): a pitch is 0.25 to 4 (1: as made)");

                // Setting an ended sound is allowed but does nothing.
                if (!h.Stopped) stage?.HearSet(h.Id, volume, pitch, seconds);   // a handle already ended: does nothing
                return new ValueTask<int>(ctx.Return());
            });
            handleMeta[(LuaValue) "__index"] = new LuaFunction("handle", (ctx, ct) =>
            {
                LuaHandle h = ctx.GetArgument<LuaHandle>(0);
                LuaValue key = ctx.GetArgument(1);
                string field = key.Type == LuaValueType.String ? key.Read<string>() : Show(key);
                switch (field)
                {
                    case "stop": return new ValueTask<int>(ctx.Return(stopFn));
                    case "set": return new ValueTask<int>(ctx.Return(setFn));
                    case "playing":
                        return new ValueTask<int>(ctx.Return(h.Stopped || stopped ? false
                            : h.Sound ? stage?.Hearing(h.Id) ?? false
                            : !h.Alive ? h.Until > clock        // an effect that lasts some seconds: until its time is up
                            : true));
                    default:
                        string[] names = { "playing", "stop", "set" };
                        throw new ScriptFail($"a handle has no '{field}'{Words.Suggest(field, names)}; it has {Words.List(names)}");
                }
            });
            handleMeta[(LuaValue) "__newindex"] = new LuaFunction("handle=", (ctx, ct) =>
            {
                throw new ScriptFail("a handle cannot be changed by setting its fields: use h:set({ ... }) or h:stop()");
            });
            handleMeta[(LuaValue) "__metatable"] = "locked";

            // A timer after/every answers with: its own stopping and whether it still waits.
            stopTimerFn = new LuaFunction("stop", (ctx, ct) =>
            {
                if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<Timer>(out Timer t))
                {
                    throw new ScriptFail("stop is a timer's: call it with a colon, t:stop()");
                }

                t.Stopped = true;
                // Once removed it no longer counts toward MostTimers. Stopping twice is harmless.
                timers.Remove(t);
                return new ValueTask<int>(ctx.Return());
            });
            timerMeta[(LuaValue) "__index"] = new LuaFunction("timer", (ctx, ct) =>
            {
                Timer t = ctx.GetArgument<Timer>(0);
                LuaValue key = ctx.GetArgument(1);
                string field = key.Type == LuaValueType.String ? key.Read<string>() : Show(key);
                if (field == "stop") return new ValueTask<int>(ctx.Return(stopTimerFn));
                if (field == "waiting") return new ValueTask<int>(ctx.Return(!t.Stopped));
                throw new ScriptFail($"a timer has no '{field}'; it has waiting and stop (t:stop())");
            });
            timerMeta[(LuaValue) "__newindex"] = new LuaFunction("timer=", (ctx, ct) =>
            {
                throw new ScriptFail("a timer cannot be changed: stop it (t:stop()) and make another");
            });
            timerMeta[(LuaValue) "__metatable"] = "locked";
        }

        // hear(name) / hear(name, place) / hear(name, place, options): a named sound of the level's own,
        // in the ears without a place, in the air at a place, or on a body.
        private LuaValue Hear(LuaFunctionExecutionContext ctx)
        {
            if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<string>(out string name))
            {
                throw new ScriptFail("hear needs the name of one of the level's sounds: hear(\"coin\") in the ears, hear(\"jet\", p, { loop = true }) at a player");
            }
            if (!defs.HasSound(name))
            {
                List<string> names = new List<string>(defs.OwnSounds);
                foreach (MadeSoundDef d in defs.Sounds) names.Add(d.Name);
                throw new ScriptFail("hear(\"" + name + "\"): the level has no sound of that name" + Words.Suggest(name, names) + (names.Count > 0 ? "; its sounds are " + Words.List(names) : "; it has none: sounds { ... } in game.lua makes them, or a file in its sounds folder"));
            }
            StagePlace place = ctx.HasArgument(1) && ctx.GetArgument(1).Type != LuaValueType.Nil
                ? Place(ctx.GetArgument(1), "hear(\"" + name + "\", place)") : StagePlace.InEars;
            bool loop = false;
            float volume = 1, pitch = 1;
            // 28 is the default reach, and the ears check below compares against it. So asking for
            // reach 28 in the ears passes while any other reach fails.
            float reach = 28f;
            if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil)
            {
                if (!ctx.GetArgument(2).TryRead<LuaTable>(out LuaTable options))
                {
                    throw new ScriptFail("hear(\"" + name + "\", place, options): options is a table, like { loop = true, volume = 0.7 }");
                }
                CheckNames(options, HearOptions, "hear(\"" + name + "\", place, { ... })");
                if (options["loop"].Type != LuaValueType.Nil)
                {
                    if (options["loop"].Type != LuaValueType.Boolean) throw new ScriptFail("hear(\"" + name + "\", place, { loop = ... }): loop is true or false");
                    loop = options["loop"].Read<bool>();
                }
                if (options["volume"].Type != LuaValueType.Nil) volume = (float) Ranged(options["volume"], 0, 1, "hear: a volume is 0 to 1 (1: as loud as the level's sounds are played)");
                if (options["pitch"].Type != LuaValueType.Nil) pitch = (float) Ranged(options["pitch"], 0.25, 4, "hear: a pitch is 0.25 to 4 (1: as made)");
                if (options["reach"].Type != LuaValueType.Nil) reach = (float) Ranged(options["reach"], 8, 96, "hear: reach is 8 to 96 blocks, where the sound is gone (28: an animal's voice)");
                // place.Point is set from the chosen place, so on = ... is refused unless the
                // place is a body.
                if (options["on"].Type != LuaValueType.Nil) place.Point = Point(options["on"], place, "hear(\"" + name + "\", p, { on = ... })");
            }
            if (place.Ears && reach != 28f)
            {
                throw new ScriptFail("hear(\"" + name + "\"): a sound in the ears has no reach: give it a place, hear(\"" + name + "\", p, { reach = " + reach + " })");
            }
            // A looping sound counts against MostHandles and is not held to the per-second share.
            // A one-time sound is the opposite.
            if (loop) Room($"hear(\"{name}\", ..., {{ loop = true }})");
            else if (!Once($"hear(\"{name}\")")) return LuaValue.Nil;   // over this second's share: not played

            // With no stage, or an id of 0 or less, there is no handle and nothing is counted.
            int id = stage != null ? stage.Hear(name, ref place, loop, volume, pitch, reach) : 0;
            if (id <= 0) return LuaValue.Nil;                           // nothing was played

            // Only a looping sound is counted among alive handles. A one-time sound still gets a
            // handle for playing and set.
            return Keep(new LuaHandle { Id = id, Sound = true, Lasting = loop, OnBody = place.OnBody, On = place.Body, Alive = loop });
        }

        // effect(name, place) [, options|seconds]: a named effect of the level's own, at a place; fired once,
        // until stopped, or for a few seconds.
        private LuaValue Effect(LuaFunctionExecutionContext ctx)
        {
            if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<string>(out string name))
            {
                throw new ScriptFail("effect needs the name of one of the level's effects and a place: effect(\"sparks\", p), effect(\"thrust\", p, { lasts = true })");
            }
            int kind = defs.EffectIndex(name);
            if (kind < 0)
            {
                List<string> names = new List<string>();
                foreach (EffectDef d in defs.Effects) names.Add(d.Name);
                throw new ScriptFail("effect(\"" + name + "\"): the level has no effect of that name" + Words.Suggest(name, names) + (names.Count > 0 ? "; its effects are " + Words.List(names) : "; it has none: effects { ... } in game.lua makes them"));
            }
            if (!ctx.HasArgument(1) || ctx.GetArgument(1).Type == LuaValueType.Nil)
            {
                throw new ScriptFail("effect(\"" + name + "\", place) needs a place: a player, an animal, or { x, y, z }");
            }
            StagePlace place = Place(ctx.GetArgument(1), "effect(\"" + name + "\", place)");
            bool lasts = false;
            double seconds = 0;
            var toward = default(StageWay);
            if (ctx.HasArgument(2) && ctx.GetArgument(2).Type != LuaValueType.Nil)
            {
                LuaValue options = ctx.GetArgument(2);
                if (options.Type == LuaValueType.Number)
                {
                    // The seconds may range from 0.1 to 600.
                    seconds = Ranged(options, 0.1, 600, "effect(\"" + name + "\", place, seconds): 0.1 to 600 seconds");
                }
                else if (options.TryRead<LuaTable>(out LuaTable table))
                {
                    CheckNames(table, EffectOptions, "effect(\"" + name + "\", place, { ... })");
                    if (table["lasts"].Type != LuaValueType.Nil)
                    {
                        if (table["lasts"].Type != LuaValueType.Boolean) throw new ScriptFail("effect(\"" + name + "\", place, { lasts = ... }): lasts is true or false");
                        lasts = table["lasts"].Read<bool>();
                    }
                    if (table["seconds"].Type != LuaValueType.Nil) seconds = Ranged(table["seconds"], 0.1, 600, "effect(\"" + name + "\", place, { seconds = ... }): 0.1 to 600 seconds");
                    // lasts and seconds together are refused. With neither, the effect is fired
                    // once.
                    if (lasts && seconds > 0) throw new ScriptFail("effect(\"" + name + "\", place, { ... }): an effect lasts until stopped, or lasts some seconds: not both");
                    if (table["on"].Type != LuaValueType.Nil) place.Point = Point(table["on"], place, "effect(\"" + name + "\", p, { on = ... })");
                    if (table["toward"].Type != LuaValueType.Nil) toward = Way(table["toward"], place, "effect(\"" + name + "\", p, { toward = ... })");
                }
                else
                {
                    throw new ScriptFail("effect(\"" + name + "\", place, ...): the third is the seconds it lasts, or a table like { lasts = true, on = \"back\" }");
                }
            }
            EffectDef d2 = defs.Effects[kind];
            // This is checked before counting room or share, so a refused effect uses neither.
            if ((lasts || seconds > 0) && d2.Rate <= 0)
            {
                // One born all at once (its rate is 0) has nothing to last.
                throw new ScriptFail($"effect(\"{name}\", ...): {name} is born all at once (its rate is 0), so it cannot last: fire it, effect(\"{name}\", place), or give it a rate in game.lua");
            }
            if (lasts || seconds > 0) Room($"effect(\"{name}\", ...)");
            else if (!Once($"effect(\"{name}\")")) return LuaValue.Nil;   // over this second's share: not fired

            int id = stage != null ? stage.Effect(kind, ref place, ref toward, (float) seconds, lasts) : 0;
            // A fired effect returns nil, so only lasting effects have handles.
            if (id <= 0 || (!lasts && seconds <= 0)) return LuaValue.Nil;    // nothing made, or fired once: no handle

            // Until stays 0 for an effect that lasts until stopped, so EndHandles never drops it.
            return Keep(new LuaHandle { Id = id, Lasting = lasts, Until = seconds > 0 ? clock + seconds : 0, OnBody = place.OnBody, On = place.Body, Alive = true });
        }

        // A place the script names: a player, an animal, or { x, y, z } in blocks.
        private StagePlace Place(LuaValue v, string call)
        {
            if (v.TryRead<LuaBody>(out LuaBody b))
            {
                if (b.Gone) throw new ScriptFail($"{call}: that {(b.Ref.IsAnimal ? "animal" : "player")} is gone (on.gone told it)");
                return StagePlace.On(b.Ref, BodyPoint.Feet);
            }
            if (v.TryRead<LuaTable>(out LuaTable t))
            {
                LuaValue x = t["x"], y = t["y"], z = t["z"];
                // Named x, y and z are used if any one is present; otherwise the array form { x,
                // y, z } is read.
                if (x.Type == LuaValueType.Nil && y.Type == LuaValueType.Nil && z.Type == LuaValueType.Nil)
                {
                    x = t[1d];
                    y = t[2d];
                    z = t[3d];
                }
                // All three must be finite numbers. A mix such as { x = 1, 2, 3 } fails.
                if (Number(x, out double px) && Number(y, out double py) && Number(z, out double pz))
                {
                    return StagePlace.At(px, py, pz);
                }
            }
            throw new ScriptFail($"{call}: a place is a player, an animal, or {{ x, y, z }} in blocks (p.at is one)");
        }

        // A point on a body, by its name: on = "feet" (the default), "middle", "head", "back".
        private BodyPoint Point(LuaValue v, StagePlace at, string call)
        {
            if (!at.OnBody)
            {
                throw new ScriptFail(call + ": on = ... names a point of a body; this is a place");
            }
            int i = v.TryRead<string>(out string name) ? Array.IndexOf(Points, name) : -1;
            if (i < 0)
            {
                throw new ScriptFail(call + ": on is one of " + Words.List(Points) + (name != null ? Words.Suggest(name, Points) : ""));
            }
            return (BodyPoint) i;
        }

        // A way for an effect to spray: one of ahead, behind, up, down, a body (toward a player, an animal),
        // or a place (toward a point in the level).
        private StageWay Way(LuaValue v, StagePlace at, string call)
        {
            if (v.TryRead<string>(out string name))
            {
                int i = Array.IndexOf(Ways, name);                  // ahead, behind, up, down
                if (i < 0)
                {
                    throw new ScriptFail($"{call}: toward is one of {Words.List(Ways)}{Words.Suggest(name, Ways)}, a player, an animal or {{ x, y, z }}");
                }
                // ahead and behind need a body's facing. up and down work anywhere.
                if ((i == 0 || i == 1) && !at.OnBody)
                {
                    throw new ScriptFail(call + ": \"" + name + "\" is the way a body faces: this effect is at a place, not on a body");
                }
                return new StageWay { Kind = i == 0 ? WayKind.Ahead : i == 1 ? WayKind.Behind : i == 2 ? WayKind.Up : WayKind.Down };
            }
            if (v.TryRead<LuaBody>(out LuaBody b))
            {
                if (b.Gone) throw new ScriptFail($"{call}: that {(b.Ref.IsAnimal ? "animal" : "player")} is gone");
                return new StageWay { Kind = WayKind.Body, Body = b.Ref };
            }
            // Anything else must be a place. Place raises the mistake when it is not one.
            StagePlace place = Place(v, call);
            return new StageWay { Kind = WayKind.Place, X = place.X, Y = place.Y, Z = place.Z };
        }

        // One number between two, or a mistake told in the given words.
        private static double Ranged(LuaValue v, double low, double high, string words)
        {
            if (!Number(v, out double n) || n < low || n > high)
            {
                throw new ScriptFail(words);
            }
            return n;
        }

        // A table of options holds no names but its own (a mistake in an option is one the author can see).
        private static void CheckNames(LuaTable t, string[] names, string call)
        {
            foreach (KeyValuePair<LuaValue, LuaValue> pair in t)
            {
                // Non-string keys, such as the array part of a table, are refused too.
                if (!pair.Key.TryRead<string>(out string key) || Array.IndexOf(names, key) < 0)
                {
                    string bad = pair.Key.Type == LuaValueType.String ? pair.Key.Read<string>() : Show(pair.Key);
                    throw new ScriptFail($"{call}: '{bad}' is not one of its options{(pair.Key.Type == LuaValueType.String ? Words.Suggest(bad, names) : "")}; they are {Words.List(names)}");
                }
            }
        }

        // Gives a handle its Lua value and its metatable (the methods stop and set), and counts it while alive.
        private LuaValue Keep(LuaHandle h)
        {
            h.Metatable = handleMeta;
            h.Value = new LuaValue(h);
            if (h.Alive) alive.Add(h);
            return h.Value;
        }

        // Whether there is room for one more sound that loops or effect that lasts.
        private void Room(string call)
        {
            // The count includes looping sounds and effects lasting either until stopped or some
            // seconds, until their time is up.
            if (alive.Count >= MostHandles) throw new ScriptFail($"{call}: {MostHandles} sounds that loop and effects that last are already alive in this game: stop the ones no longer needed (h:stop())");
        }

        // Whether one more one-time sound or effect fits this second's share; the first one skipped is logged,
        // the rest are skipped silently.
        private bool Once(string call)
        {
            // Shares go by whole seconds of the frame clock. Clock 3.2 and 3.9 share second 3, so
            // the 17th one-time sound or effect in it is skipped.
            int second = (int) Math.Floor(clock);
            if (second != onceSecond) { onceSecond = second; onceThisSecond = 0; }
            if (++onceThisSecond <= MostOnceASecond) return true;

            // The skip is told once for the life of this script, not once per second.
            if (!onceTold)
            {
                onceTold = true;   // once for this script
                stage?.Log($"{File}: {call} and more were skipped: a client script makes at most {MostOnceASecond} sounds and effects once in a second");
            }
            return false;
        }

        private sealed class LuaHandle : ILuaUserData
        {
            public LuaTable Metatable { get; set; }
            public int Id;
            public bool Sound, Lasting, OnBody, Alive, Stopped;
            public double Until;
            public BodyRef On;
            public LuaValue Value;
        }

        private sealed class Timer : ILuaUserData
        {
            public LuaTable Metatable { get; set; }
            public double Due;
            public double Every;          // 0 for an after; else the seconds between one call and the next
            public LuaValue Fn;
            public bool Stopped;
        }

        private struct Pending
        {
            public LuaValue Fn;
            public LuaValue[] Args;
            public string During;
            public double At;
        }

        // Stops a handle's sound or effect.
        private void StopHandle(LuaHandle h, float fade)
        {
            // Stopping twice does nothing. Handles stopped by a gone body or at the end read as
            // stopped afterward.
            if (h.Stopped) return;
            h.Stopped = true;
            if (h.Alive)
            {
                h.Alive = false;
                alive.Remove(h);
            }
            if (stage == null) return;
            if (h.Sound) stage.HearStop(h.Id, fade);
            else stage.EffectStop(h.Id);
        }

        // A body is gone: the sounds and effects this script placed on it stop.
        private void StopRidingOn(BodyRef body)
        {
            // This walks backward because StopHandle removes from alive while looping.
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                LuaHandle h = alive[i];
                if (h.OnBody && h.On.Equals(body)) StopHandle(h, 0);
            }
        }

        // Every sound and effect still going is stopped.
        private void StopAllHandles()
        {
            for (int i = alive.Count - 1; i >= 0; i--) StopHandle(alive[i], 0);
            // This is a safety clear after every handle removed itself.
            alive.Clear();
        }

        // After each frame: an effect lasting some seconds is no longer counted once its time is up.
        private void EndHandles()
        {
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                LuaHandle h = alive[i];
                // Only effects with seconds are dropped. Their stage effect is not told to stop,
                // since its own seconds end it.
                if (h.Until > 0 && clock >= h.Until) { h.Alive = false; alive.RemoveAt(i); }
            }
        }

        // after(s, fn) / every(s, fn): a call of fn s seconds from now (after), or every s seconds (every).
        private LuaValue Timed(LuaFunctionExecutionContext ctx, bool every)
        {
            string call = every ? "every(s, fn)" : "after(s, fn)";
            string usage = every ? "every(0.5, function() ... end)" : "after(3, function() ... end)";
            if (!ctx.HasArgument(0) || !Number(ctx.GetArgument(0), out double seconds))
            {
                throw new ScriptFail($"{call} needs the seconds {(every ? "between calls" : "to wait")}, then a function: {usage}");
            }
            // An every needs at least LeastEvery (0.05) seconds. An after may be 0 and then runs
            // at the next frame.
            if (every ? seconds < LeastEvery : seconds < 0)
            {
                throw new ScriptFail($"{call}: {(every ? $"at least {LeastEvery} seconds between calls" : "the seconds cannot be below 0")}: {usage}");
            }
            if (seconds > 3600)
            {
                throw new ScriptFail($"{call}: at most an hour (3600 seconds)");
            }
            if (!ctx.HasArgument(1) || ctx.GetArgument(1).Type != LuaValueType.Function)
            {
                throw new ScriptFail($"{call} needs a function to call: {usage}");
            }
            // Timers that have finished or been stopped are removed, so only waiting ones count.
            if (timers.Count >= MostTimers)
            {
                throw new ScriptFail($"{call}: {MostTimers} timers already wait: stop the ones no longer needed (t:stop()), or let one every do the work of many");
            }

            // Due is counted from the clock at the call. An after(0) made during a frame's calls
            // therefore waits for the next frame's Timers.
            Timer t = new Timer { Due = clock + seconds, Every = every ? seconds : 0, Fn = ctx.GetArgument(1), Metatable = timerMeta };
            timers.Add(t);
            return new LuaValue(t);
        }

        // At each frame, before what waits runs: the timers whose time has come are told, in order.
        private void Timers()
        {
            if (timers.Count == 0) return;
            // Sorting by due time makes timers that come due in the same frame queue their calls
            // oldest first. The sort has to be redone each frame because an every moves its own
            // due time forward below.
            timers.Sort((a, b) => a.Due.CompareTo(b.Due));
            int i = 0;
            while (i < timers.Count)
            {
                Timer t = timers[i];
                if (t.Due > clock) break;
                // A timer does not run its function here. It only queues it like an event, so its
                // call shares the frame's step budget and its lateness counts toward the keep-up
                // check.
                Tell(t.Fn, t.Every > 0 ? "every" : "after");
                if (t.Every > 0)
                {
                    // An every keeps its beat from its last due time, not from when it ran. For
                    // example, every 0.5 due at 2.0, with the clock at 2.1, next falls due at 2.5.
                    t.Due += t.Every;
                    // After a long frame the beat could still lie behind the clock. It then
                    // restarts one period from now, so a timer never queues several calls in one
                    // frame. For example, due 2.0, every 0.5, clock 3.3 gives next 3.8 rather than
                    // 2.5, 3.0 and so on.
                    if (t.Due <= clock) t.Due = clock + t.Every;   // missed beats are skipped, not made up
                    // The rescheduled due time is now past the clock, so this loop always ends. It
                    // moves on without re-sorting; the next frame's sort puts the list back in
                    // order.
                    i++;
                }
                else
                {
                    // An after runs once. It is marked stopped so that t.waiting reads false from
                    // the handle the script still holds.
                    t.Stopped = true;
                    timers.RemoveAt(i);
                }
            }
        }
    }
}
