using System.Collections.Generic;

namespace Vellevan.Api;

// The world's picture of a round as one colony member sees it.
public interface IStage
{
    // Which body the member is dealt with in.
    BodyRef Me { get; }

    // The hour of the day.
    double Hour { get; }

    /// <summary>
    /// Adds the bodies shown to the member into the caller's list.
    /// </summary>
    void Shown(List<BodyRef> into);

    // Whether the member sees a body.
    bool Look(BodyRef body, out BodyLook look);

    // The id a round names a team by.
    string TeamId(int team);

    // Plays a sound at a place; returns its handle.
    int Hear(string sound, in StagePlace at, bool loop, float volume, float pitch, float reach);

    // Changes a playing sound's volume, pitch and remaining seconds.
    void HearSet(int handle, float volume, float pitch, float seconds);

    // Stops a playing sound with a fade.
    void HearStop(int handle, float fade);

    // Whether a sound still plays.
    bool Hearing(int handle);

    // Starts an effect at a place, toward some way; returns its handle.
    int Effect(int kind, in StagePlace at, in StageWay toward, float seconds, bool lasting);

    // Stops an effect.
    void EffectStop(int handle);

    // A line for the doings list.
    void Log(string line);
}
