using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>
/// Which kind of body a sweep collects.
/// </summary>
public enum SweepWho : byte { Players, Animals }

/// <summary>
/// Only one of Player and Animal is filled, as chosen by SweepWho; Distance is from the aim start.
/// </summary>
public struct Swept { public IMatchPlayer Player; public IMatchAnimal Animal; public double Distance; }

/// <summary>Aiming a breath, laying its pose, and picking out what it hits.</summary>
public interface IBreathMatch
{
    /// <summary>Lay the aiming pose, as part of the state it goes with.</summary>
    void AimEffect(int kind, BreathAim from, BreathAim toward, double seconds);

    /// <summary>What is caught inside a cone; player or animal.</summary>
    List<Swept> Cone(BreathAim from, BreathAim toward, double length, double angle,
        SweepWho who, bool walls);

    /// <summary>What is caught along a segment, and where it stops.</summary>
    List<Swept> Line(BreathAim from, BreathAim toward, double length, double width,
        SweepWho who, bool walls, out (long x, long y, long z) end);

    /// <summary>Which way a player faces.</summary>
    ushort FacingOf(IMatchPlayer player);

    /// <summary>Which way an animal faces.</summary>
    ushort FacingOf(IMatchAnimal animal);

    /// <summary>Play a state aimed at a target.</summary>
    bool PlayAimed(IMatchAnimal animal, int state, int rounds, BreathAim target);
}
