using System;
using System.Globalization;
using System.Numerics;

namespace Vellevan.Core;

/// <summary>
/// The states animals' bodies are drawn in, the counterpart of <see cref="PlayerStates"/>: the
/// ready movements, the situations the game sees by itself, the words of what an animal is doing,
/// and how a state is picked.
/// </summary>
public static class BodyStates
{
    /// <summary>The ready movements, in <see cref="BodyMove"/>'s order.</summary>
    public static readonly string[] MoveNames =
        { "stride", "sway", "breathe", "graze", "look", "flap", "hang", "lie", "flinch", "roll" };

    /// <summary>The situations, in <see cref="Situation"/>'s order.</summary>
    public static readonly string[] SituationNames =
        { "carried", "sleep", "fly", "air", "run", "walk", "stand", "hurt" };

    /// <summary>What an animal may be doing, a bit each: the first four follow
    /// <see cref="AnimalMove"/> from Wander on, and ridden is bit 4.</summary>
    public static readonly string[] WordNames = { "wandering", "fleeing", "following", "going", "ridden" };

    const int Ridden = 16;

    /// <summary>A share of its running speed above which an animal runs.</summary>
    const float RunShare = 0.75f;

    /// <summary>What each situation shows when a kind has no state of its own for it.</summary>
    public static readonly BodyStateDef[] Defaults =
    {
        Default(0, BodyMove.Hang, BodyMove.Breathe),
        Default(1, BodyMove.Lie, BodyMove.Breathe),
        Default(2, BodyMove.Flap, BodyMove.Sway),
        Default(3, BodyMove.Sway),
        Default(4, BodyMove.Stride, BodyMove.Sway, BodyMove.Breathe),
        Default(5, BodyMove.Stride, BodyMove.Sway, BodyMove.Breathe),
        Default(6, BodyMove.Breathe, BodyMove.Graze, BodyMove.LookAbout, BodyMove.Sway),
        Default(7, BodyMove.Flinch),
    };

    static BodyStateDef Default(int situation, params BodyMove[] moves)
        => new() { Name = SituationNames[situation], Moves = Array.ConvertAll(moves, m => new MoveUse(m, 80, 40)) };

    public static int MoveNamed(string name) => Array.IndexOf(MoveNames, name);
    public static int SituationNamed(string name) => Array.IndexOf(SituationNames, name);
    public static int WordNamed(string name) => Array.IndexOf(WordNames, name);

    /// <summary>
    /// The order sets precedence, as in <see cref="PlayerStates.Of"/>: a carried animal is
    /// carried even asleep, and a flyer is flying whether or not it is on the ground.
    /// </summary>
    public static Situation SituationOf(bool onSomeone, bool asleep, bool grounded, bool flying,
                                        float speed, float fullSpeed)
    {
        if (onSomeone) return Situation.Carried;
        if (asleep) return Situation.Sleep;
        if (flying) return Situation.Fly;
        if (!grounded) return Situation.Air;
        if (speed > fullSpeed * RunShare) return Situation.Run;
        return speed > PlayerStates.Still ? Situation.Walk : Situation.Stand;
    }

    /// <summary>
    /// The state shown in a situation: the kind's first variant of it whose words hold now, else
    /// its own state named after it, else the default.
    /// </summary>
    public static BodyStateDef Pick(List<BodyStateDef> states, Situation situation, AnimalMove move, bool ridden)
    {
        // While ridden its own mind waits, so ridden is the only word that holds.
        int now = ridden ? Ridden : move == AnimalMove.Stand ? 0 : 1 << ((int)move - 1);
        int of = (int)situation;
        BodyStateDef own = null;
        foreach (BodyStateDef s in states)
        {
            if (s.Variant) { if (s.Of == of && (s.When & ~now) == 0) return s; }
            else if (own == null && s.Name == SituationNames[of]) own = s;
        }
        return own ?? Defaults[of];
    }

    public static int Count(int when) => BitOperations.PopCount((uint)when);

    /// <summary>Whether words can hold together: an animal does one thing at a time, and while
    /// ridden it does nothing of its own, so at most one word holds at once.</summary>
    public static bool CanHold(int when) => (uint)when < 1u << WordNames.Length && (when & when - 1) == 0;

    public static string Words(int when)
    {
        var words = new List<string>();
        for (int i = 0; i < WordNames.Length; i++)
            if ((when & 1 << i) != 0) words.Add(WordNames[i]);
        return string.Join(", ", words);
    }

    /// <summary>The movements the states list together; a state that lists none counts as one.</summary>
    public static int Counted(List<BodyStateDef> states)
    {
        int n = 0;
        foreach (BodyStateDef s in states) n += Math.Max(1, s.Moves.Length);
        return n;
    }

    /// <summary>Every state a kind's body may show: each situation's (the kind's own or the
    /// default; fly only for a kind that flies), then the kind's other states.</summary>
    public static List<BodyStateDef> All(List<BodyStateDef> states, bool flies)
    {
        var all = new List<BodyStateDef>();
        foreach (BodyStateDef d in Defaults)
            if (flies || d.Name != "fly") all.Add(states.Find(s => s.Name == d.Name) ?? d);
        foreach (BodyStateDef s in states)
            if (!all.Contains(s)) all.Add(s);
        return all;
    }

    /// <summary>A ready movement in words, with its amount and speed where they are not the
    /// game's own.</summary>
    public static string Describe(ref MoveUse use)
    {
        string name = (int)use.Move < MoveNames.Length ? MoveNames[(int)use.Move] : "?";
        if (use.Amount == 80 && use.Speed == 40) return name;
        return name + " (amount " + (use.Amount / 80.0).ToString("0.##", CultureInfo.InvariantCulture)
            + ", speed " + (use.Speed / 40.0).ToString("0.##", CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>What is wrong with a kind's states, or null when nothing is; moves is how many
    /// movements the game writes of its own.</summary>
    public static string Problem(List<BodyStateDef> states, int moves)
    {
        var names = new HashSet<string>();
        foreach (BodyStateDef s in states)
        {
            if (!names.Add(s.Name)) return "two states are named " + s.Name;
            if (s.Variant ? s.Of < 0 || s.Of >= SituationNames.Length || !CanHold(s.When) || SituationNamed(s.Name) >= 0 : s.Of != -1)
                return "the state " + s.Name + " is neither a situation, nor used in place of one while words that can hold do, nor one the rules play";
            if (s.SaysPlay && !s.Played)
                return "the state " + s.Name + " holds, stays, lasts or sounds, which only a state the rules play does";
            foreach (MoveUse u in s.Moves)
                if (u.Written > moves || u.Written <= 0 && (int)u.Move >= MoveNames.Length)
                    return "the state " + s.Name + " names a movement the game has not";
        }
        return null;
    }
}
