/*
 * Plays a Lua client script against a recorded stage and keeps the two in step. Show is the one
 * path by which looks reach both: it writes the look to the stage, then compares it with the last
 * look told to the script and reports only new bodies, flipped control bits and changed state
 * flags. Frame moves the stage clock on by one sixtieth of a second, then runs the script's frame
 * and the stage tick. ShortRun plays a fixed sequence, while Steps parses text into steps and
 * records each in Played with the index of the first stage line written after it. Report uses that
 * index to set stage lines beside their steps. Both ShortRun and Steps call Start before anything
 * else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

/// <summary>One client script played against a recorded stage: bodies shown to it, controls pressed, and what it said and did wrong.</summary>
public sealed class ClientRun
{
    /// <summary>The length of one frame, sixty to the second.</summary>
    public const double FrameSeconds = 1.0 / 60.0;
    public readonly LuaClient Script;
    public readonly StageRecorder Stage;
    private readonly Definitions defs;
    /// <summary>
    /// The last look reported to the script for each body. A body enters it on its first Show and
    /// leaves it on Gone, and Gone ignores any body not in it.
    /// </summary>
    private readonly Dictionary<BodyRef, BodyLook> told = new();

    public ClientRun(string source, string file, Definitions defs, IEnumerable<string> teamIds = null)
    {
        // A null Definitions becomes an empty one, so the stage and the script are always given
        // the same instance.
        this.defs = defs ?? new Definitions();
        Stage = new StageRecorder(this.defs, teamIds);
        Script = new LuaClient(source, file, this.defs, 1);
    }

    /// <summary>The steps played: when, what, and the first stage line that came after.</summary>
    public readonly List<(double time, string what, int line)> Played = new();

    /// <summary>The kind of animal last named in a step, for a look made up for it.</summary>
    private int animalKind = -1;

    /// <summary>
    /// The default look: no team, kind or driver (-1), 1.8 high, on the ground, every multiplier at
    /// 1 and no controls down.
    /// </summary>
    public static BodyLook Standing(bool me) => new()
    {
        Me = me, Team = -1, Kind = -1, Driver = -1, Height = 1.8,
        Grounded = true, Gravity = 1, Drag = 1, Push = 1, Ground = 1, Jump = 1
    };

    public void Start()
    {
        // The script is started before the own body is shown, so its Seen for that body comes
        // after Start; one frame then runs.
        Script.Start(Stage);
        Show(Stage.Me, Standing(true));
        Frame();
    }

    public void Show(BodyRef body, BodyLook look)
    {
        Stage.Show(body, look);
        // On first sight the script gets Seen and then each control already down, one bit at a
        // time. No state changes are reported, since there is no earlier look to compare with.
        if (!told.TryGetValue(body, out BodyLook before))
        {
            told[body] = look;
            Script.Seen(body);
            // Only the first Controls.Told(defs) bits are checked, so higher bits are never
            // reported.
            for (int i = 0; i < Controls.Told(defs); i++)
                if ((look.Controls & (1 << i)) != 0) Script.Control(body, 1 << i, true);
            return;
        }
        told[body] = look;
        // XOR keeps the bits that differ. For example, before 0b0101 and now 0b0110 give turned
        // 0b0011: bit 0 is reported as let go and bit 1 as pressed.
        int turned = look.Controls ^ before.Controls;
        for (int i = 0; i < Controls.Told(defs); i++)
            if ((turned & (1 << i)) != 0) Script.Control(body, 1 << i, (look.Controls & (1 << i)) != 0);
        // changes of state: players are told all of these, animals only flying and asleep
        if (body.IsPlayer)
        {
            Change(body, BodyChange.Floating, look.Floating, before.Floating);
            Change(body, BodyChange.Grounded, look.Grounded, before.Grounded);
            Change(body, BodyChange.Swimming, look.Swimming, before.Swimming);
            Change(body, BodyChange.Sneaking, look.Sneaking, before.Sneaking);
            Change(body, BodyChange.Flying, look.Flying, before.Flying);
            // Holding and Riding pass their numeric values rather than 1 and 0, and only when the
            // script hears that change.
            if (look.Holding != before.Holding && Script.Hears(BodyChange.Holding)) Script.Changed(body, BodyChange.Holding, look.Holding, before.Holding);
            if (look.Riding != before.Riding && Script.Hears(BodyChange.Riding)) Script.Changed(body, BodyChange.Riding, look.Riding, before.Riding);
        }
        else
        {
            Change(body, BodyChange.Flying, look.Flying, before.Flying);
            Change(body, BodyChange.Asleep, look.Asleep, before.Asleep);
        }
    }

    private void Change(BodyRef body, BodyChange change, bool now, bool before)
    {
        // Reports a flag only when it flipped and the script hears that kind of change; true and
        // false are passed as 1 and 0.
        if (now != before && Script.Hears(change)) Script.Changed(body, change, now ? 1 : 0, before ? 1 : 0);
    }

    public bool Look(BodyRef body, out BodyLook look) => Stage.Look(body, out look);

    public void Gone(BodyRef body)
    {
        // A second Gone for the same body, or one for a body never shown, does nothing.
        if (!told.Remove(body)) return;
        Stage.Hide(body);
        Script.Gone(body);
    }

    /// <summary>Presses or lets go a control of a body that is here.</summary>
    public void Hold(BodyRef body, int control, bool down)
    {
        // A body not on the stage is skipped silently. Otherwise the look is read back, one bit is
        // set or cleared (controls 0b011 with 0b100 pressed gives 0b111), and it goes through
        // Show, so the script hears only that change.
        if (!Stage.Look(body, out BodyLook look)) return;
        look.Controls = down ? look.Controls | control : look.Controls & ~control;
        Show(body, look);
    }

    public void Frame()
    {
        // The clock moves before the script's frame, so any Played time taken after a frame
        // already includes it.
        Stage.Clock += FrameSeconds;
        Script.Frame(FrameSeconds);
        Stage.Tick();
    }

    /// <summary>Time passing, a frame at a time, until the script stops.</summary>
    public void Wait(double seconds)
    {
        // Rounds to the nearest whole frame, with at least one: 0.5 s gives 30 frames, 0 or 0.005
        // s gives 1. The loop ends early once the script stops.
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
        for (int i = 0; i < frames && !Script.Stopped; i++) Frame();
    }

    /// <summary>A short fixed run: bodies appear, go through each state with every control pressed and let go, then leave.</summary>
    public void ShortRun()
    {
        Start();
        BodyRef me = Stage.Me, other = BodyRef.Player(1);
        Show(other, Standing(false));
        // At most eight animals appear, with ids 100 to 107, placed at x = 3, 4 and so on. Height
        // is a fixed-point value divided by 65536, so 131072 gives 2.0.
        int creatures = Math.Min(8, defs.Animals.Count);
        for (int a = 0; a < creatures; a++)
        {
            BodyLook look = Standing(false);
            look.Kind = a; look.X = 3 + a;
            look.Height = defs.Animals[a].Height / 65536.0;
            Show(BodyRef.Animal((ushort)(100 + a)), look);
        }
        Frame();
        // The first animal kind whose figure index is in range and whose figure has a driver seat.
        // It is -1 when there is none, and the riding entry then changes nothing.
        int ridden = defs.Animals.FindIndex(a => defs.Figures.Count > a.Figure && a.Figure >= 0 && defs.Figures[a.Figure].DriverSeat >= 0);
        // Each entry sets one state on both players' looks. Every pass starts again from fresh
        // Standing looks, so showing the next state clears the previous one. The first entry
        // leaves both players standing.
        foreach (Action<BodyLook[]> freedom in new Action<BodyLook[]>[]
        {
            _ => { },
            a => { for (int i = 0; i < a.Length; i++) { a[i].Floating = true; a[i].Grounded = false; a[i].Gravity = 0; a[i].Drag = 0.02; } },
            a => { for (int i = 0; i < a.Length; i++) a[i].Grounded = false; },
            a => { for (int i = 0; i < a.Length; i++) a[i].Swimming = true; },
            a => { for (int i = 0; i < a.Length; i++) a[i].Sneaking = true; },
            a => { for (int i = 0; i < a.Length; i++) a[i].Holding = defs.Items.Count > 0 ? 1 : 0; },
            a => { if (ridden >= 0) for (int i = 0; i < a.Length; i++) { a[i].Riding = (ushort)(100 + ridden); a[i].Driving = i == 0; } },
        })
        {
            var looks = new[] { Standing(true), Standing(false) };
            freedom(looks);
            Show(me, looks[0]); Show(other, looks[1]);
            Frame();
            // For each control, both players press and a frame runs, then both let go and a frame
            // runs. If the script stops, ShortRun returns before the bodies leave.
            for (int c = 0; c < Controls.Told(defs) && !Script.Stopped; c++)
            {
                Hold(me, 1 << c, true); Hold(other, 1 << c, true);
                Frame();
                Hold(me, 1 << c, false); Hold(other, 1 << c, false);
                Frame();
            }
            if (Script.Stopped) return;
        }
        // After two seconds the animals and the other player leave, a frame runs, and the own body
        // leaves last.
        Wait(2);
        for (int a = 0; a < creatures; a++) Gone(BodyRef.Animal((ushort)(100 + a)));
        Gone(other);
        Frame();
        Gone(me);
        Wait(0.25);
    }

    /// <summary>Plays steps parted by semicolons; what was wrong with the first bad step, or null when all played.</summary>
    public string Steps(string steps)
    {
        Start();
        Played.Add((Stage.Clock, "the script starts", 0));
        // Null is treated as empty and empty pieces are skipped, so "wait 1;;press jump" plays two
        // steps.
        foreach (string raw in ((steps ?? "")).Split(';'))
        {
            string step = raw.Trim();
            if (step.Length == 0) continue;
            // The line count is taken before the step runs, so the step's entry points at the
            // first line it caused.
            int line = Stage.Lines.Count;
            string complaint = Step(step);
            // The first bad step ends the run; the steps before it stay in Played.
            if (complaint != null) return "\"" + step + "\": " + complaint;
            Played.Add((Stage.Clock, step, line));
            if (Script.Stopped) break;
        }
        return null;
    }

    /// <summary>One step of the conversation: a look, a control, time passing, or a body leaving.</summary>
    private string Step(string step)
    {
        // Since the step is trimmed and non-empty, there is always a first word.
        var words = new List<string>(step.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        string word = words[0];
        words.RemoveAt(0);
        switch (word)
        {
            case "wait":
                // Seconds are read with the invariant culture and must lie from 0 to 600.
                if (words.Count != 1 || !double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds < 0 || seconds > 600)
                    return "wait takes seconds, 0 to 600: wait 0.5";
                Wait(seconds);
                return null;
            case "press": case "release":
                // The names offered in messages are the built-in controls followed by the level's
                // own; Controls.Bit returns 0 for an unknown name.
                var controls = new List<string>(Controls.Names);
                foreach (var control in defs.Controls) controls.Add(control.Name);
                if (words.Count == 0) return word + " takes a control: " + Words.List(controls);
                int bit = Controls.Bit(words[0], defs);
                if (bit == 0) return "\"" + words[0] + "\" is not a control" + Words.Suggest(words[0], controls) + "; they are " + Words.List(controls);
                words.RemoveAt(0);
                // With no one named, the control goes to the own body.
                var who = Stage.Me;
                if (words.Count > 0)
                {
                    string complaint = WhoOf(words, out who);
                    if (complaint != null) return complaint;
                }
                // A body must have been shown by an earlier step before its controls can be
                // pressed.
                if (!Stage.Has(who)) return Stage.Name(who) + " is not here yet: say it first (other floating)";
                Hold(who, bit, word == "press");
                Frame();
                return null;
            case "gone":
                {
                    string complaint = WhoOf(words, out var here);
                    if (complaint != null) return complaint;
                    if (!Stage.Has(here)) return Stage.Name(here) + " is not here";
                    Gone(here);
                    Frame();
                    return null;
                }
            case "me": case "other": case "animal":
                {
                    // The word is put back so WhoOf reads it as the body; whatever words remain
                    // are fields.
                    words.Insert(0, word);
                    string complaint = WhoOf(words, out var body);
                    if (complaint != null) return complaint;
                    // a body already here keeps its look, so each field changes only what it names
                    if (!Stage.Look(body, out BodyLook look))
                    {
                        // A new animal takes the kind WhoOf has just recorded and that kind's
                        // height.
                        look = Standing(body.Equals(Stage.Me));
                        if (body.IsAnimal)
                        {
                            look.Kind = animalKind;
                            look.Height = animalKind >= 0 ? defs.Animals[animalKind].Height / 65536.0 : 1;
                        }
                    }
                    // Fields apply in order, so a later one overrides an earlier one. A bad field
                    // returns before the body is shown.
                    foreach (string field in words)
                    {
                        complaint = Field(ref look, field);
                        if (complaint != null) return complaint;
                    }
                    Show(body, look);
                    Frame();
                    return null;
                }
        }
        var nouns = new[] { "me", "other", "animal", "press", "release", "wait", "gone" };
        return "\"" + word + "\" is not a step" + Words.Suggest(word, nouns) + "; a step begins with " + Words.List(nouns);
    }

    /// <summary>Who a step is about, taken from the front of the words: me, other [n] or animal kind [n].</summary>
    private string WhoOf(List<string> words, out BodyRef body)
    {
        // The body is the own body even when an error is returned.
        body = Stage.Me;
        if (words.Count == 0) return "say whom: me, other [n] or animal kind [n]";
        string who = words[0];
        words.RemoveAt(0);
        // Without a number, "other" is player 1 and "animal horse" is animal 101.
        int n = 1;
        if (who == "me") { body = Stage.Me; return null; }
        if (who == "other")
        {
            // A following number is taken only if it parses; otherwise it stays for the caller as
            // a field. For example, "other 2 floating" gives player 2 and leaves ["floating"].
            if (words.Count > 0 && int.TryParse(words[0], out int id)) { n = id; words.RemoveAt(0); }
            // The range is checked before the cast to byte.
            if (n < 1 || n > 30) return "other takes a number from 1 to 30: other 2";
            body = BodyRef.Player((byte)n);
            return null;
        }
        if (who == "animal")
        {
            if (words.Count == 0) return "animal takes a kind of the level's animals: animal horse";
            string kind = words[0];
            words.RemoveAt(0);
            int index = defs.AnimalIndex(kind);
            if (index < 0) return "the level has no kind of animal \"" + kind + "\"" + Words.Suggest(kind, defs.Animals.Select(a => a.Name).ToList()) + (defs.Animals.Count > 0 ? "; its kinds are " + Words.List(defs.Animals.Select(a => a.Name).ToList()) : "; it has none");
            if (words.Count > 0 && int.TryParse(words[0], out int id)) { n = id; words.RemoveAt(0); }
            animalKind = index;
            // The id depends only on the number, so "animal horse 1" and "animal cow 1" name the
            // same body.
            body = BodyRef.Animal((ushort)(100 + n));
            return null;
        }
        return "\"" + who + "\" is not someone here: me, other [n] or animal kind [n]";
    }

    /// <summary>One change to a look, by name: "floating", "not-floating", "holding=torch", "riding=horse", "at=x,y,z", "speed=n".</summary>
    private string Field(ref BodyLook look, string field)
    {
        bool clear = false;
        string text = field;
        // "not-floating" becomes the name floating with clear set.
        if (text.StartsWith("not-", StringComparison.Ordinal)) { clear = true; text = text[4..]; }
        int equals = text.IndexOf('=');
        // Splits at the first '=': "holding=torch" gives the name holding and the value torch.
        string name = equals < 0 ? text : text[..equals];
        string value = equals < 0 ? null : text[(equals + 1)..];
        switch (name)
        {
            case "floating":
                // While floating, gravity is 0, drag is 0.02 and the body leaves the ground.
                // Clearing puts gravity and drag back to 1 but does not ground the body.
                look.Floating = !clear; look.Gravity = clear ? 1 : 0; look.Drag = clear ? 1 : 0.02;
                if (!clear) look.Grounded = false;
                return null;
            case "grounded": look.Grounded = !clear; return null;
            case "swimming": look.Swimming = !clear; return null;
            case "sneaking": look.Sneaking = !clear; return null;
            case "flying": look.Flying = !clear; if (!clear) look.Grounded = false; return null;
            case "asleep": look.Asleep = !clear; return null;
            case "driving": look.Driving = !clear; return null;
            case "holding":
                // "holding" with no value, or "not-holding", empties the hands.
                if (clear || value == null) { look.Holding = 0; return null; }
                var item = defs.Item(value);
                if (item == null) return "the level has no item \"" + value + "\"" + Words.Suggest(value, defs.Items.Select(i => i.Name).ToList());
                look.Holding = item.Id;
                return null;
            case "riding":
                if (clear || value == null) { look.Riding = 0; look.Driving = false; return null; }
                int index = defs.AnimalIndex(value);
                if (index < 0) return "the level has no kind of animal \"" + value + "\"";
                // Mounts get ids 200 plus the kind's index and are shown standing on first use, so
                // every rider of a kind shares one mount. The rider is set as driving.
                var beast = BodyRef.Animal((ushort)(200 + index));
                if (!Stage.Has(beast))
                {
                    BodyLook made = Standing(false); made.Kind = index; Show(beast, made);
                }
                look.Riding = beast.Id;
                look.Driving = true;
                return null;
            case "at":
                var three = (value ?? "").Split(',');
                // The numbers are parsed straight into X, Y and Z; a failure returns before the
                // look is shown.
                if (three.Length != 3 || !double.TryParse(three[0], NumberStyles.Float, CultureInfo.InvariantCulture, out look.X)
                    || !double.TryParse(three[1], NumberStyles.Float, CultureInfo.InvariantCulture, out look.Y)
                    || !double.TryParse(three[2], NumberStyles.Float, CultureInfo.InvariantCulture, out look.Z))
                    return "at=x,y,z in blocks: at=10,20,5";
                return null;
            case "speed":
                if (!double.TryParse(value ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out double speed) || speed < 0)
                    return "speed=n in blocks a second: speed=6";
                // Speed sets both Moving and Speed.
                look.Moving = look.Speed = speed;
                return null;
        }
        var fields = new[] { "floating", "grounded", "swimming", "sneaking", "flying", "asleep", "driving", "holding=item", "riding=kind", "at=x,y,z", "speed=n" };
        // Suggestions are matched against field names without their "=…" part.
        return "\"" + field + "\" is not something a body can be" + Words.Suggest(name, fields.Select(x => x.Split('=')[0]).ToArray()) + "; it can be " + Words.List(fields) + " (not-floating clears one)";
    }

    /// <summary>
    /// Each Played step owns the stage lines from its index up to the next step's index, or to the
    /// end. The time is two decimals padded to six characters, so 0.0167 gives "  0.02". Mistakes
    /// and the stop reason follow.
    /// </summary>
    public List<string> Report()
    {
        var lines = new List<string>();
        for (int s = 0; s < Played.Count; s++)
        {
            var (time, what, line) = Played[s];
            int next = s + 1 < Played.Count ? Played[s + 1].line : Stage.Lines.Count;
            string first = $"{time.ToString("0.00", CultureInfo.InvariantCulture),6}  {what}";
            // A step that caused no lines is listed alone.
            if (line >= next) { lines.Add(first); continue; }
            for (int i = line; i < next; i++)
            {
                var told = Stage.Lines[i];
                // the first stage line beside its step, the rest beneath it
                lines.Add(i == line ? $"{first,-36}  {told.Text}" : $"{"",-36}  {told.Text}");
            }
        }
        foreach (string mistake in Script.Mistakes) lines.Add("mistake: " + mistake);
        if (Script.Stopped && Script.Why != null) lines.Add("stopped: " + Script.Why);
        return lines;
    }
}
