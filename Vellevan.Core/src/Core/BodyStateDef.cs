using System;

namespace Vellevan.Core;

/// <summary>
/// One state an animal's body is drawn in, the animal's counterpart of <see cref="PlayerStateDef"/>:
/// a situation by its name, a variant used in place of a situation while its words hold, or a
/// state of another name that the rules play.
/// </summary>
public sealed class BodyStateDef
{
    public string Name = "";

    /// <summary>The situation a variant is used in place of (<see cref="Situation"/>), or -1.</summary>
    public int Of = -1;

    /// <summary>A variant's words, a bit each as in <see cref="BodyStates.WordNames"/>; zero for
    /// any other state.</summary>
    public int When;

    public MoveUse[] Moves = Array.Empty<MoveUse>();

    /// <summary>Only for a state the rules play: whether the animal holds still while it plays,
    /// whether it plays on until stopped, its own round in hundredths of a second, and a sound.</summary>
    public bool Holds, Stays;
    public int Seconds;
    public string Sound = "";

    public bool Variant => When != 0;

    /// <summary>Whether the rules play it: it is neither a situation nor a variant.</summary>
    public bool Played => !Variant && BodyStates.SituationNamed(Name) < 0;

    /// <summary>Whether it says anything only a played state may.</summary>
    public bool SaysPlay => Holds || Stays || Seconds > 0 || !string.IsNullOrEmpty(Sound);

    /// <summary>Whether it takes one of the game's ready movements.</summary>
    public bool Has(BodyMove move)
    {
        foreach (MoveUse u in Moves)
            if (u.Written <= 0 && u.Move == move) return true;
        return false;
    }
}
