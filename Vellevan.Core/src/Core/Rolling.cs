using System;

namespace Vellevan.Core;

/// <summary>How hard things with a velocity slow down: rolling, sliding and gliding instead
/// of stopping the instant the force stops, on the ground and in the air.</summary>
public static class Rolling
{
    /// <summary>The content level with rolling, sliding, and gliding.</summary>
    public const int ContentLevel = 38;

    /// <summary>How much of the speed going into a landing is kept on the way back out.</summary>
    public const double MostBounce = 0.95;

    /// <summary>The most a kick gets from a fall.</summary>
    public const double MostKicked = 3.0;

    /// <summary>The fall that gets the least kick, in paces.</summary>
    public const double KickFrom = 1.0;
    /// <summary>The least kick there is.</summary>
    public const double LeastKick = 2.0;
    /// <summary>The most a kick gives a player.</summary>
    public const double MostKick = MostPush;
    /// <summary>The most a push gives a sprint.</summary>
    public const double SprintLift = 2.5;

    /// <summary>How far one step of a kick has to carry a body.</summary>
    public const double KickGap = 0.2;
    /// <summary>The most a kick gives a loose object.</summary>
    public const double MostPush = 30.0;

    /// <summary>The most a lift gives a player's way up.</summary>
    public const double MostLift = 15.0;

    /// <summary>The fraction of a speed that is kept on the ground, in fixed point.</summary>
    public static readonly int GroundFrictionRolling = Fix.From(0.985);
    /// <summary>The fraction that is kept in the air.</summary>
    public static readonly int AirFrictionRolling = Fix.From(0.995);

    /// <summary>What is left of a speed in one tick's friction: the still part, plus the
    /// difference to the rolling part scaled by how far along the roll is.</summary>
    public static int Friction(int still, int rolling, int rolls)
        => still + Fix.Mul(rolling - still, Math.Max(0, Math.Min(65536, rolls)));
}
