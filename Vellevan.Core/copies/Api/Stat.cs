namespace Vellevan.Api;

// The numbers a player's level can change.
public enum Stat
{
    /// <summary>
    /// Values run 0 to 14 in this order; reordering changes any stored numbers.
    /// </summary>
    Damage,
    Protection,
    Dig,
    Speed,
    Jump,
    Regen,
    Reach,
    Walk,
    Run,
    Sneak,
    Gravity,
    Push,
    Ground,
    Accuracy,
    Dodge,
}
