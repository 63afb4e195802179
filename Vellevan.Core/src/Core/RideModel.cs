namespace Vellevan.Core;

/// <summary>How a ride goes, as RideState.Model holds it (two bits on the wire).</summary>
public static class RideModel
{
    public const byte Ground = 0, Flying = 1, Swimming = 2;
}
