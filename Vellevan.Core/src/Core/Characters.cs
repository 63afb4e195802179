namespace Vellevan.Core;

/// <summary>A body's pace and jump, said in blocks and turned into its tuning.</summary>
public static class Characters
{
    /// <summary>The launch speed that carries a body of this tuning that many blocks high, stepped
    /// as Motion steps it: a twentieth of the speed each tick, then gravity off and drag on.</summary>
    public static int JumpSpeedFor(double blocks, PlayerTuning t)
    {
        if (!(blocks > 0)) return 0;
        double low = 0, high = 64;
        for (int i = 0; i < 40; i++)
        {
            double mid = (low + high) / 2;
            if (Height(mid, t) < blocks) low = mid; else high = mid;
        }
        return Fix.From(high);
    }

    static double Height(double speed, PlayerTuning t)
    {
        double gravity = Fix.ToFloat(t.Gravity), drag = Fix.ToFloat(t.Drag), up = 0;
        for (int tick = 0; speed > 0 && tick < 1000; tick++)
        {
            up += speed / PlayerTuning.TicksPerSecond;
            speed = (speed - gravity) * drag;
        }
        return up;
    }

    /// <summary>Sets the speeds walking, running and sneaking settle at, in blocks a second, and
    /// the height of a jump in blocks; the air's pace follows the ground's.</summary>
    public static void Tune(PlayerTuning t, double walk, double run, double sneak, double jump)
    {
        // Walking settles at GroundAccel * InputShare / (1 - GroundFriction).
        int ground = Fix.From(walk * (1 - Fix.ToFloat(t.GroundFriction)) / Fix.ToFloat(t.InputShare));
        if (t.GroundAccel > 0)
        {
            t.AirAccel = (int)((long)t.AirAccel * ground / t.GroundAccel);
            t.AirSprintAccel = (int)((long)t.AirSprintAccel * ground / t.GroundAccel);
        }
        t.GroundAccel = ground;
        t.SprintFactor = walk > 0 ? Fix.From(run / walk) : 65536;
        t.SneakShare = walk > 0 ? Fix.From(sneak / walk) : 65536;
        t.JumpSpeed = JumpSpeedFor(jump, t);
    }
}
