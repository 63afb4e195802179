using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

/// <summary>
/// Drives a level's client script against a recorded stage. A short run presses every control on two players in
/// each state the script can hear about. A line of test steps is played in order, and what each step made is read
/// off the stage.
/// </summary>
public sealed class ClientRun
{
    /// <summary>A frame as a script would see one: sixty a second.</summary>
    public const double FrameSeconds = 1.0 / 60.0;

    public readonly LuaClient Script;
    public readonly StageRecorder Stage;

    /// <summary>A body's description as it was last told, so a change can be found and reminded of.</summary>
    private readonly Dictionary<BodyRef, BodyLook> told = new();

    /// <summary>What the script wrote (or was given at start), when, and as how many lines.</summary>
    public readonly List<(double When, string Line, int At)> Played = new();

    /// <summary>Which of the level's animals a later step names, its index, or -1 while none is named.</summary>
    private int animalKind = -1;

    private readonly Definitions defs;

    public ClientRun(string source, string file, Definitions defs, IEnumerable<string>? teamIds = null)
    {
        this.defs = defs ?? new Definitions();
        Stage = new StageRecorder(this.defs, teamIds);
        Script = new LuaClient(source, file, this.defs, 1);
    }

    /// <summary>A body standing where the eye is: what a player is before anything moves them.</summary>
    public static BodyLook Standing(bool me) => new()
    {
        Me = me, Team = -1, Kind = -1, Driver = -1,
        Height = 1.8, Grounded = true, Gravity = 1, Drag = 1, Push = 1, Ground = 1, Jump = 1,
    };

    /// <summary>Puts the script on and lets it say what it would have the room show.</summary>
    public void Start()
    {
        Script.Start(Stage);
        Show(Stage.Me, Standing(true));
        Frame();
    }

    /// <summary>Says a body's state, reminding the script of each handler hearing what has changed in it.</summary>
    public void Show(BodyRef body, BodyLook look)
    {
        Stage.Show(body, look);
        // A body arriving: every control it already holds is news and is reported as a press.
        if (!told.TryGetValue(body, out var before)) // a body arriving: every control it already holds is news
        {
            told[body] = look;
            Script.Seen(body);
            for (var b = 0; b < Controls.Told(defs); b++)
                if ((look.Controls & (1 << b)) != 0) Script.Control(body, 1 << b, true);
            return;
        }

        told[body] = look;
        // XOR keeps only the bits that differ. For example, 0b0101 before and 0b0110 now give
        // 0b0011: the second control is let go and the first is pressed.
        var changed = look.Controls ^ before.Controls; // a body keeps pressing or letting go: only the buttons that moved are news
        for (var b1 = 0; b1 < Controls.Told(defs); b1++)
            if ((changed & (1 << b1)) != 0) Script.Control(body, 1 << b1, (look.Controls & (1 << b1)) != 0);
        if (body.IsPlayer)
        {
            Change(body, BodyChange.Floats, look.Floating, before.Floating);
            Change(body, BodyChange.Touches, look.Grounded, before.Grounded);
            Change(body, BodyChange.Swims, look.Swimming, before.Swimming);
            Change(body, BodyChange.Sneaks, look.Sneaking, before.Sneaking);
            Change(body, BodyChange.Flies, look.Flying, before.Flying);
            if (look.Holding != before.Holding && Script.Hears(BodyChange.Holds))
                Script.Changed(body, BodyChange.Holds, look.Holding, before.Holding);
            if (look.Riding != before.Riding && Script.Hears(BodyChange.Rides))
                Script.Changed(body, BodyChange.Rides, look.Riding, before.Riding);
        }
        else // an animal is only told of flying and sleeping
        {
            Change(body, BodyChange.Flies, look.Flying, before.Flying);
            Change(body, BodyChange.Sleeps, look.Asleep, before.Asleep);
        }
    }

    private void Change(BodyRef body, BodyChange change, bool now, bool before)
    {
        if (now != before && Script.Hears(change)) Script.Changed(body, change, now ? 1 : 0, before ? 1 : 0);
    }

    /// <summary>What the stage holds for a body now.</summary>
    public bool Look(BodyRef body, out BodyLook look) => Stage.Look(body, out look);

    /// <summary>A body going away: the room stops showing it, then the script hears it.</summary>
    public void Gone(BodyRef body)
    {
        // A body that was never shown is ignored. Removing it from told means a later Show treats
        // it as arriving again.
        if (!told.Remove(body)) return;
        Stage.Hide(body);
        Script.Gone(body);
    }

    /// <summary>Presses or lets go of one control on a body that is on the stage.</summary>
    public void Hold(BodyRef body, int control, bool down)
    {
        if (!Stage.Look(body, out var look)) return;
        look.Controls = down ? look.Controls | control : look.Controls & ~control;
        Show(body, look);
    }

    /// <summary>One frame of time for the script and the room.</summary>
    public void Frame()
    {
        // The clock moves before the script's frame, so anything the script writes in this frame
        // is stamped with the new time.
        Stage.Clock += FrameSeconds;
        Script.Frame(FrameSeconds);
        Stage.Tick();
    }

    /// <summary>Lets time pass a little; a wait shorter than a frame still passes as one.</summary>
    public void Wait(double seconds)
    {
        // The wait is rounded to whole frames. For example, 0.25 s is 15 frames, 0.01 s rounds to
        // 1 frame, and 0.001 s rounds to 0 but is raised to 1. The loop stops early once the
        // script has stopped.
        var frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
        for (var f = 0; f < frames && !Script.Stopped; f++) Frame();
    }

    /// <summary>
    /// The short test: two players and up to eight of the level's animals on the stage, and in each state the script
    /// can hear about every control pressed on both players and let go, a frame between so the script may answer.
    /// </summary>
    public void ShortRun()
    {
        Start();
        var me = Stage.Me;
        var other = BodyRef.Player(1);
        Show(other, Standing(false));

        // The level's first animals, eight at most, standing in a row for the script to meet.
        var animals = Math.Min(8, defs.Animals.Count);
        for (var h = 0; h < animals; h++)
        {
            var animal = Standing(false);
            animal.Kind = h;
            animal.X = 3 + h;
            // The definition's height is divided by 65536, so a value of 117965 gives about 1.8.
            animal.Height = defs.Animals[h].Height / 65536.0;
            Show(BodyRef.Animal((ushort)(100 + h)), animal);
        }
        Frame();

        // This is the first animal whose figure index is in range and has a driver's seat, or -1.
        // At -1 the riding case below changes nothing.
        var ridden = defs.Animals.FindIndex(a => defs.Figures.Count > a.Figure && a.Figure >= 0 && defs.Figures[a.Figure].DriverSeat >= 0);
        // One state the script can hear about per round, set on both players; the riding one needs an animal with
        // a driver's seat.
        var cases = new List<Action<BodyLook[]>>
        {
            _ => { },
            b => { for (var i = 0; i < b.Length; i++) { b[i].Floating = true; b[i].Grounded = false; b[i].Gravity = 0; b[i].Drag = 0.02; } },
            b => { for (var i = 0; i < b.Length; i++) b[i].Grounded = false; },
            b => { for (var i = 0; i < b.Length; i++) b[i].Swimming = true; },
            b => { for (var i = 0; i < b.Length; i++) b[i].Sneaking = true; },
            b => { for (var i = 0; i < b.Length; i++) b[i].Holding = defs.Items.Count > 0 ? 1 : 0; },
            b => { if (ridden >= 0) for (var i = 0; i < b.Length; i++) { b[i].Riding = (ushort)(100 + ridden); b[i].Driving = i == 0; } },
        };
        foreach (var set in cases)
        {
            // Each round starts from fresh standing bodies. Show then tells the script of every
            // state the last round set as a change back.
            var looks = new[] { Standing(true), Standing(false) };
            set(looks);
            Show(me, looks[0]);
            Show(other, looks[1]);
            Frame();
            // Every control the level tells of is pressed on both players, and after a frame let
            // go on both. The loop stops at once if the script has stopped.
            for (var c = 0; c < Controls.Told(defs) && !Script.Stopped; c++)
            {
                Hold(me, 1 << c, true);
                Hold(other, 1 << c, true);
                Frame();
                Hold(me, 1 << c, false);
                Hold(other, 1 << c, false);
                Frame();
            }
            // A stopped script ends the run here. Nothing is taken off the stage after that.
            if (Script.Stopped) return;
        }

        Wait(2);
        // Animals and the other player leave first, and a frame passes before the script's own
        // player leaves.
        for (var h = 0; h < animals; h++) Gone(BodyRef.Animal((ushort)(100 + h)));
        Gone(other);
        Frame();
        Gone(me);
        Wait(0.25);
    }

    /// <summary>
    /// Starts the script and plays a line of steps split by semicolons, noting where each one's lines begin on the
    /// stage. Returns what was wrong with the first step that could not be played, or null.
    /// </summary>
    public string? Steps(string steps)
    {
        Start();
        Played.Add((Stage.Clock, "the script starts", 0));
        foreach (var step in (steps ?? "").Split(';'))
        {
            var s = step.Trim();
            if (s.Length == 0) continue;
            // The stage's line count is taken before the step runs. Lines written from here until
            // the next entry's index belong to this step. Report depends on that order.
            var at = Stage.Lines.Count;
            var wrong = Step(s);
            if (wrong != null) return $"\"{s}\": {wrong}";
            Played.Add((Stage.Clock, s, at));
            if (Script.Stopped) break;
        }

        return null;
    }

    private string? Step(string step)
    {
        // The step is trimmed and non-empty, so there is always a first word.
        var words = step.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        var what = words[0];
        words.RemoveAt(0);
        switch (what)
        {
            case "wait":
            {
                if (words.Count != 1 || !double.TryParse(words[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var wait) || wait is < 0 or > 600)
                    return "wait takes seconds, 0 to 600: wait 0.5";
                Wait(wait);
                return null;
            }
            case "press": case "release":
            {
                var known = Controls.Names.ToList();
                foreach (var declared in defs.Controls) known.Add(declared.Name);
                if (words.Count == 0) return $"{what} takes a control: {Words.List(known)}";
                var control = Controls.Bit(words[0], defs);
                if (control == 0) return $"\"{words[0]}\" is not a control{Words.Suggest(words[0], known)}; they are {Words.List(known)}";
                words.RemoveAt(0);
                var who = Stage.Me;
                // With no more words the press goes to the script's own player.
                if (words.Count > 0) { var wrong = WhoOf(words, out who); if (wrong != null) return wrong; }
                // A control can only be held on a body already on the stage, because Hold does
                // nothing otherwise.
                if (!Stage.Has(who)) return $"{Stage.Name(who)} is not here yet: say it first (other floating)";
                Hold(who, control, what == "press");
                Frame();
                return null;
            }
            case "gone":
            {
                var wrong = WhoOf(words, out var who);
                if (wrong != null) return wrong;
                if (!Stage.Has(who)) return $"{Stage.Name(who)} is not here";
                Gone(who);
                Frame();
                return null;
            }
            case "me": case "other": case "animal":
            {
                words.Insert(0, what);
                var wrong = WhoOf(words, out var looking);
                if (wrong != null) return wrong;
                // A body not yet on the stage starts standing. An animal takes the kind most
                // recently named by WhoOf and its height; with no kind named it gets kind -1 and
                // height 1. A body already present keeps its kind.
                if (!Stage.Look(looking, out var look))
                {
                    look = Standing(looking.Equals(Stage.Me));
                    if (looking.IsAnimal)
                    {
                        look.Kind = animalKind;
                        look.Height = animalKind >= 0 ? defs.Animals[animalKind].Height / 65536.0 : 1;
                    }
                }
                foreach (var field1 in words)
                {
                    // Fields are applied in order to one copy, so a later field overrides an
                    // earlier one. The first wrong field ends the step before anything is shown.
                    var wrongField = Field(ref look, field1);
                    if (wrongField != null) return wrongField;
                }
                Show(looking, look);
                Frame();
                return null;
            }
            default:
            {
                var begins = new[] { "me", "other", "animal", "press", "release", "wait", "gone" };
                return $"\"{what}\" is not a step{Words.Suggest(what, begins)}; a step begins with {Words.List(begins)}";
            }
        }
    }

    /// <summary>Which body the next words of a step mean: me, another player's number, or an animal kind and its number.</summary>
    private string? WhoOf(List<string> words, out BodyRef body)
    {
        body = Stage.Me;
        if (words.Count == 0) return "say whom: me, other [n] or animal kind [n]";
        var who = words[0];
        words.RemoveAt(0);
        // Without a number, other and animal both mean number 1.
        var at = 1;
        if (who == "me")
        {
            body = Stage.Me;
            return null;
        }

        if (who == "other")
        {
            if (words.Count > 0 && int.TryParse(words[0], out var number))
            {
                at = number;
                words.RemoveAt(0);
            }

            // The 1 to 30 range keeps the number within the byte cast below.
            if (at is < 1 or > 30) return "other takes a number from 1 to 30: other 2";
            body = BodyRef.Player((byte)at);
            return null;
        }

        if (who == "animal")
        {
            if (words.Count == 0) return "animal takes a kind of the level's animals: animal horse";
            var named = words[0];
            words.RemoveAt(0);
            var kind = defs.AnimalIndex(named);
            if (kind < 0)
            {
                var kinds = new List<string>();
                foreach (var def in defs.Animals) kinds.Add(def.Name);
                return $"the level has no kind of animal \"{named}\"{Words.Suggest(named, kinds)}{(kinds.Count > 0 ? $"; its kinds are {Words.List(kinds)}" : "; it has none")}";
            }

            if (words.Count > 0 && int.TryParse(words[0], out var number))
            {
                at = number;
                words.RemoveAt(0);
            }

            // This is remembered for the animal's first appearance in the calling step.
            animalKind = kind;
            // Animals named in steps use ids 100 plus their number, the same range the short run
            // gives the first animals.
            body = BodyRef.Animal((ushort)(100 + at));
            return null;
        }

        return $"\"{who}\" is not someone here: me, other [n] or animal kind [n]";
    }

    private string? Field(ref BodyLook look, string field)
    {
        var negate = false;
        var spelled = field;
        if (spelled.StartsWith("not-", StringComparison.Ordinal))
        {
            negate = true;
            // "not-" is four characters. The rest is read as a field with its meaning reversed.
            spelled = spelled[4..];
        }

        var equals = spelled.IndexOf('=');
        var name = equals < 0 ? spelled : spelled[..equals];
        var value = equals < 0 ? null : spelled[(equals + 1)..];
        switch (name)
        {
            case "floating":
                look.Floating = !negate;
                // Floating turns gravity off and sets drag to 0.02. not-floating sets both back to
                // 1 but leaves grounded as it was.
                look.Gravity = negate ? 1 : 0;
                look.Drag = negate ? 1 : 0.02;
                if (!negate) look.Grounded = false;
                return null;
            case "grounded": look.Grounded = !negate; return null;
            case "swimming": look.Swimming = !negate; return null;
            case "sneaking": look.Sneaking = !negate; return null;
            case "flying":
                look.Flying = !negate;
                // A flying body is no longer grounded. not-flying does not put it back on the
                // ground.
                if (!negate) look.Grounded = false;
                return null;
            case "asleep": look.Asleep = !negate; return null;
            case "driving": look.Driving = !negate; return null;
            case "holding":
                // "holding" with no value clears what is held, the same as not-holding.
                if (negate || value == null) { look.Holding = 0; return null; }
                var held = defs.Item(value);
                if (held == null)
                {
                    var named = new List<string>();
                    foreach (var item in defs.Items) named.Add(item.Name);
                    return $"the level has no item \"{value}\"{Words.Suggest(value, named)}";
                }

                look.Holding = held.Id;
                return null;
            case "riding":
                // Getting off an animal also stops driving it.
                if (negate || value == null) { look.Riding = 0; look.Driving = false; return null; }
                if (defs.AnimalIndex(value) < 0) return $"the level has no kind of animal \"{value}\"";
                // A mount's id is 200 plus the kind's index, one per kind. A mount already on the
                // stage is reused, and a new one is shown to the script before the rider names it.
                var mount = BodyRef.Animal((ushort)(200 + defs.AnimalIndex(value)));
                if (!Stage.Has(mount))
                {
                    var appears = Standing(false);
                    appears.Kind = defs.AnimalIndex(value);
                    Show(mount, appears);
                }
                look.Riding = mount.Id;
                look.Driving = true;
                return null;
            case "at":
            {
                var at = (value ?? "").Split(',');
                // All three numbers must parse. A failure after the first parse still leaves the
                // coordinates already read in this copy, but the step returns before it is shown.
                if (at.Length != 3 || !double.TryParse(at[0], NumberStyles.Float, CultureInfo.InvariantCulture, out look.X) ||
                    !double.TryParse(at[1], NumberStyles.Float, CultureInfo.InvariantCulture, out look.Y) ||
                    !double.TryParse(at[2], NumberStyles.Float, CultureInfo.InvariantCulture, out look.Z))
                    return "at=x,y,z in blocks: at=10,20,5";
                return null;
            }
            case "speed":
                if (!double.TryParse(value ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) || speed < 0)
                    return "speed=n in blocks a second: speed=6";
                // Speed sets both the speed and the moving value to the same number.
                look.Speed = look.Moving = speed;
                return null;
            default:
            {
                var known = new[] { "floating", "grounded", "swimming", "sneaking", "flying", "asleep", "driving", "holding=item", "riding=kind", "at=x,y,z", "speed=n" };
                return $"\"{field}\" is not something a body can be{Words.Suggest(name, Array.ConvertAll(known, k => k.Split('=')[0]))}; it can be {Words.List(known)} (not-floating clears one)";
            }
        }
    }

    /// <summary>The test's talk made whole: each step and beside it the lines it made, then the script's mistakes and why it stopped.</summary>
    public List<string> Report()
    {
        var made = new List<string>();
        for (var s = 0; s < Played.Count; s++)
        {
            var (at, step, from) = Played[s];
            // A step's lines run up to where the next entry began. The last step runs to the end
            // of the stage's lines.
            var to = s + 1 < Played.Count ? Played[s + 1].At : Stage.Lines.Count;
            var left = $"{at.ToString("0.00", CultureInfo.InvariantCulture),6}  {step}";
            // A step that wrote nothing gets a line of its own with only its time and text.
            if (from >= to) { made.Add(left); continue; }
            for (var n = from; n < to; n++)
            {
                var line = Stage.Lines[n];
                // The first line sits beside the step. Further lines are indented under a blank
                // 36-character column so they stay aligned.
                made.Add(n == from ? $"{left,-36}  {line.Text}" : $"{"",-36}  {line.Text}");
            }
        }

        foreach (var mistake in Script.Mistakes) made.Add("mistake: " + mistake);
        // A reason is only reported when the script stopped and gave one.
        if (Script.Stopped && Script.Why != null) made.Add("stopped: " + Script.Why);
        return made;
    }
}
