using System;


namespace Vellevan.Core
{
/// <summary>One voice of a made sound: the notes it plays in turn, each Time long, and its envelope.</summary>
public sealed class VoiceDef
{
    /// <summary>The notes this voice plays in turn: Rest, Hold, Hit, or FirstNote and up for the
    /// chromatic scale.</summary>
    public byte[] Steps = { Hit };
    /// <summary>
    /// A step of FirstNote + k plays the k-th chromatic note. The highest step allowed is FirstNote
    /// - 1 + Notes, which is 110.
    /// </summary>
    public const byte Rest = 0, Hold = 1, Hit = 2, FirstNote = 3;
    /// <summary>How many notes of the chromatic scale a voice can play.</summary>
    public const int Notes = 108;
    /// <summary>A voice plays at most this many steps.</summary>
    public const int MostSteps = 1024;
    /// <summary>How long each step lasts.</summary>
    public float Time = 0.25f;
    public const float LeastTime = 0.05f, MostTime = 8f;
    /// <summary>The voice's pitch.</summary>
    public float Pitch = 440f;
    public const float LeastPitch = 20f, MostPitch = 16000f;
    /// <summary>How far a voice bends, at most MostBend either way.</summary>
    public float Bend;
    public const float MostBend = 60f;
    public const float LeastAttack = 0.001f, LeastRelease = 0.005f, MostEnvelope = 5f;
    /// <summary>How far up and down a voice's sound wobbles: 0 none, and at most MostVibrato.</summary>
    public float Vibrato;
    public const float MostVibrato = 4f;
    /// <summary>How often it wobbles a second.</summary>
    public float VibratoSpeed = 6f;
    public const float LeastVibratoSpeed = 0.5f, MostVibratoSpeed = 30f;
    public const float LeastFilter = 30f, MostFilter = 16000f;
    /// <summary>How long a pass of this voice is: its steps, each Time long.</summary>
    public double Pass => Steps.Length * (double)Time;

    /// <summary>Repeated forever.</summary>
    public bool Repeat;
    /// <summary>The voice's filters: 0 for none.</summary>
    public float LowPass, HighPass;
    /// <summary>The envelope a new voice starts from.</summary>
    public float Attack = 0.005f, Decay = 0.08f, Sustain = 0.7f, Release = 0.06f, Volume = 0.3f;

    /// <summary>Which wave it is made of, and a square wave's high part, from 0.05 to 0.95.</summary>
    public Wave Wave;
    public float Duty = 0.5f;
}

/// <summary>One sound a game makes itself: up to MostVoices voices, with its own volume and echo.</summary>
public sealed class MadeSoundDef
{
    /// <summary>
    /// These bounds, and every Least and Most of VoiceDef, are enforced only by Problem.
    /// </summary>
    public const float MostEcho = 0.8f, LeastEchoTime = 0.03f, MostEchoTime = 1f;
    public float Echo;
    public bool Loop;
    /// <summary>The most voices a made sound may have.</summary>
    public const int MostVoices = 8;
    public const int MostStepsOfALevel = 8192;
    /// <summary>How long a made sound's notes may last.</summary>
    public const float MostSeconds = 60f;
    public const int SiteContentLevel = 44;
    /// <summary>The most work a made sound's notes may take to make.</summary>
    public const long MostWork = 40_000_000;

    /// <returns>Why this could not be made, in a sentence, or null when it could.</returns>
    public string Problem()
    {
        if (!Pictures.IsAnyName(Name)) return "its name is not a name";
        if (Voices.Count == 0 || Voices.Count > MostVoices) return $"it has {Voices.Count} voices (1 to {MostVoices})";
        // The "!(x >= a)" form makes NaN fail too, since every comparison with NaN is false.
        if (!(Volume >= 0) || !(Volume <= 1) || !(Echo >= 0) || !(Echo <= MostEcho)
            || !(EchoTime >= LeastEchoTime) || !(EchoTime <= MostEchoTime)) return "its volume or echo is out of range";
        bool repeats = true;
        foreach (VoiceDef v in Voices)
        {
            // Null, empty or over-long step lists are rejected before they are read.
            if (v.Steps == null || v.Steps.Length == 0 || v.Steps.Length > VoiceDef.MostSteps)
                return "a voice has no notes or too many";
            foreach (byte s in v.Steps)
                if (s > VoiceDef.FirstNote - 1 + VoiceDef.Notes) return "a voice has a note that is none";
            // Only waves 0 to 4 are accepted.
            if ((int)v.Wave < 0 || (int)v.Wave > 4) return "a voice has no such wave";
            if (!(v.Time >= VoiceDef.LeastTime) || !(v.Time <= VoiceDef.MostTime)
                || !(v.Pitch >= VoiceDef.LeastPitch) || !(v.Pitch <= VoiceDef.MostPitch)
                || !(Math.Abs(v.Bend) <= VoiceDef.MostBend)
                || !(v.Attack >= VoiceDef.LeastAttack) || !(v.Attack <= VoiceDef.MostEnvelope)
                || !(v.Decay >= 0) || !(v.Decay <= VoiceDef.MostEnvelope)
                || !(v.Sustain >= 0) || !(v.Sustain <= 1)
                || !(v.Release >= VoiceDef.LeastRelease) || !(v.Release <= VoiceDef.MostEnvelope)
                || !(v.Volume >= 0) || !(v.Volume <= 1)
                || !(v.Vibrato >= 0) || !(v.Vibrato <= VoiceDef.MostVibrato)
                || !(v.VibratoSpeed >= VoiceDef.LeastVibratoSpeed) || !(v.VibratoSpeed <= VoiceDef.MostVibratoSpeed)
                || !(v.Duty >= 0.05f) || !(v.Duty <= 0.95f)
                || (v.LowPass != 0 && !(v.LowPass >= VoiceDef.LeastFilter) || !(v.LowPass <= VoiceDef.MostFilter))
                || (v.HighPass != 0 && !(v.HighPass >= VoiceDef.LeastFilter) || !(v.HighPass <= VoiceDef.MostFilter)))
                return "a number of one of its voices is out of range";
            // At least one voice must not repeat, so that NotesSeconds has a finite end.
            repeats &= v.Repeat;
        }
        if (repeats) return "every voice repeats, so none says how long it is";
        // The 0.001 allows for rounding, so 240 steps of 0.25 (exactly 60 seconds) still pass.
        if (NotesSeconds > MostSeconds + 0.001) return $"its notes take more than {MostSeconds} seconds";
        // The work limit is checked last, only once every number is known to be in range.
        if (Synth.Work(this) > MostWork) return "its notes ring too long together";
        return null;
    }

    /// <summary>The longest pass of a voice: how long its notes ring, before they repeat or stop.</summary>
    public double NotesSeconds { get { double most = 0; foreach (VoiceDef v in Voices) most = Math.Max(most, v.Pass); return most; } }

    public string Name = "";
    public float Volume = 1f;
    /// <summary>How long the echo waits between hearing a note and hearing it again.</summary>
    public float EchoTime = 0.25f;
    /// <summary>
    /// This is readonly, so only its contents change. Problem demands between 1 and MostVoices
    /// voices.
    /// </summary>
    public readonly System.Collections.Generic.List<VoiceDef> Voices = new System.Collections.Generic.List<VoiceDef>();
}
}
