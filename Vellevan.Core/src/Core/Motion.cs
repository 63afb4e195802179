using System;

namespace Vellevan.Core;

/// <summary>
/// What a being's motion is made of. Everything in the core is whole numbers, 65536 to a metre.
///
/// MotionState is the whole of a being's position, velocity and movement this tick.
/// It is a struct of numbers, so two of them can be compared, serialised,
/// and carried across a wall between rooms without anything deciding twice.
/// </summary>
public struct MotionState
{
    public long X, Y, Z;            // position
    public int VX, VY, VZ;          // velocity per tick
    public int UX, UY, UZ;          // displacement taken this tick
    public int Phase;              // where the gait cycle is
    public bool Grounded;          // standing on something: not falling
    public bool TickGrounded;      // there at the end of the tick
    public int JumpWait;           // ticks until another jump is allowed
    public bool Flying;            // with no gravity at all
    public ushort TickBlock;       // what barred the way this tick
    public bool Swimming;
    public byte Rebound;
    public byte OnPlatform;        // what the latest step rested on

    /// <summary>
    /// Field order is part of the hash; reordering these lines changes every hash and breaks sync
    /// between sides.
    /// </summary>
    public uint Hash(uint hash)
    {
        hash = Fix.Hash(hash, X); hash = Fix.Hash(hash, Y); hash = Fix.Hash(hash, Z);
        hash = Fix.Hash(hash, VX); hash = Fix.Hash(hash, VY); hash = Fix.Hash(hash, VZ);
        hash = Fix.Hash(hash, UX); hash = Fix.Hash(hash, UY); hash = Fix.Hash(hash, UZ);
        hash = Fix.Hash(hash, Phase);
        hash = Fix.Hash(hash, JumpWait);
        hash = Fix.Hash(hash, TickGrounded ? 1 : 0);
        hash = Fix.Hash(hash, Grounded ? 1 : 0);
        // the rarer fields add to the hash only when set
        if (TickBlock != 0) hash = Fix.Hash(hash, 0x100 | TickBlock);
        if (Swimming) hash = Fix.Hash(hash, 0x200);
        if (Rebound != 0) hash = Fix.Hash(hash, 0x400 | Rebound);
        if (OnPlatform != 0) hash = Fix.Hash(hash, 0x2100 | OnPlatform);
        return Flying ? Fix.Hash(hash, 0x01) : hash;
    }

    /// <summary>How far the being moved across its ground this tick in metres, upward held apart.</summary>
    public double Across => Math.Sqrt((double)UX * UX + (double)UZ * UZ) / 65536d;
}

/// <summary>
/// Something done to a being's velocity by something else: a blow, a push, a lift off a wind.
/// The across part scales the sideways velocity and adds; the upward part scales and adds.
/// </summary>
public struct Knock
{
    public int ScaleAcross;
    public int ScaleUp;
    public int AddX, AddY, AddZ;
    /// <summary>Added to the upward velocity after the ceiling.</summary>
    public int Lift;
    /// <summary>A ceiling on the upward velocity, applied before the lift; zero for none.</summary>
    public int UpTo;

    /// <summary>
    /// UpTo alone is not a knock: with zero scales and no adds it would still wipe velocity, so
    /// only the listed fields count.
    /// </summary>
    public bool Any => ScaleAcross != 0 || ScaleUp != 0 || AddX != 0 || AddY != 0 || AddZ != 0 || Lift != 0;

    /// <summary>A knock that only adds a fixed velocity, keeping the rest.</summary>
    public static Knock Adding(int x, int y, int z) =>
        new() { ScaleAcross = 65536, ScaleUp = 65536, AddX = x, AddY = y, AddZ = z };

    public uint Hash(uint hash)
    {
        hash = Fix.Hash(hash, ScaleAcross); hash = Fix.Hash(hash, ScaleUp);
        hash = Fix.Hash(hash, AddX); hash = Fix.Hash(hash, AddY); hash = Fix.Hash(hash, AddZ);
        hash = Fix.Hash(hash, UpTo);
        return Fix.Hash(hash, Lift);
    }

    /// <summary>
    /// Scales are fixed point with 65536 as one; a zero scale stops that velocity before the add.
    /// The ceiling bites only on the upward velocity before Lift, so a lift can carry a being past
    /// it.
    /// </summary>
    public void Apply(ref MotionState s)
    {
        s.VX = Fix.Mul(s.VX, ScaleAcross) + AddX;
        s.VZ = Fix.Mul(s.VZ, ScaleAcross) + AddZ;
        int up = Fix.Mul(s.VY, ScaleUp) + AddY;
        if (UpTo != 0 && up > UpTo) up = UpTo;
        s.VY = up + Lift;
    }
}
