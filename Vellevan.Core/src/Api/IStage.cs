using System.Collections.Generic;

namespace Vellevan.Api;

/// <summary>
/// Which kind of way a StageWay gives; only some of its fields count for each kind.
/// </summary>
public enum WayKind : byte
{
    None = 0,
    Ahead = 1,
    Behind = 2,
    Up = 3,
    Down = 4,
    Place = 5,
    Body = 6,
}

/// <summary>Which way an effect goes.</summary>
public struct StageWay
{
    /// <summary>
    /// Place uses X, Y and Z; Body uses Body; the other kinds use neither.
    /// </summary>
    public WayKind Kind;
    public double X, Y, Z;
    public BodyRef Body;
}

/// <summary>What bodies are on screen, where each stands, and what is heard and seen.</summary>
public interface IStage
{
    /// <summary>The body the rule means.</summary>
    BodyRef Me { get; }

    /// <summary>The bodies on screen.</summary>
    void Shown(List<BodyRef> into);

    /// <summary>Where a body is and what it is doing, if it is on screen.</summary>
    bool Look(BodyRef body, out BodyLook look);

    /// <summary>The match's hour.</summary>
    double Hour { get; }

    /// <summary>One team's id.</summary>
    string? TeamId(int team);

    /// <summary>Make a sound.</summary>
    int Hear(string sound, in StagePlace at, bool loop,
        float volume, float pitch, float reach);

    /// <summary>Change a sound as it plays.</summary>
    void HearSet(int handle, float volume, float pitch, float seconds);

    /// <summary>Fade a sound away, or stop it now.</summary>
    void HearStop(int handle, float fade);

    /// <summary>Whether a sound is still playing.</summary>
    bool Hearing(int handle);

    /// <summary>Make an effect, going in a direction, and keep it if it lasts.</summary>
    int Effect(int kind, in StagePlace at, in StageWay toward, float seconds, bool lasting);

    /// <summary>Stop an effect that was kept going.</summary>
    void EffectStop(int handle);

    /// <summary>A line of text from the rule.</summary>
    void Log(string line);
}
