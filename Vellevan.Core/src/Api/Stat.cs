namespace Vellevan.Api;

/// <summary>The numbers a mod can set on a player or a team.</summary>
public enum Stat : int
{
    /// <summary>
    /// Numbers are sent as they stand, so existing values must not move.
    /// </summary>
    Damage = 0,
    Protection = 1,
    Dig = 2,
    Speed = 3,
    Jump = 4,
    Regen = 5,
    Reach = 6,
    Walk = 7,
    Run = 8,
    Sneak = 9,
    Gravity = 10,
    Push = 11,
    Ground = 12,
    Accuracy = 13,
    Dodge = 14,
}
