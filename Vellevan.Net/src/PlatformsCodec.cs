using System;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>How moving platforms travel: their blocks, their stops, and the run each is on, so a newcomer joining
/// mid-session sees the same world everyone else does.</summary>
public static class PlatformsCodec
{
    public static void WriteWorld(BitWriter w, World world)
    {
        Platforms? platforms = world.Platforms;
        // A level holds at most eight; clamping here keeps the count inside the wire's 4-bit nibble.
        int count = platforms == null ? 0 : Math.Min(Platforms.Most, platforms.Count);
        w.Write((uint)count, 4);
        for (int p = 0; p < count; p++)
        {
            Platform pl = platforms![p];
            Codec.WriteCell(w, pl.Min);
            // Sizes travel minus one, so the 4-bit field covers sizes from 1 to 16.
            w.Write((uint)(pl.SizeX - 1), 4);
            w.Write((uint)(pl.SizeY - 1), 4);
            w.Write((uint)(pl.SizeZ - 1), 4);
            // The number of values is not written, because the reader works it out from the three
            // sizes.
            foreach (ulong v in pl.Values) w.VarULong(v);
            w.Write((uint)pl.Stops, 4);
            for (int s = 0; s < pl.Stops; s++)
            {
                // Stop offsets use 8 signed bits, so each lies between -128 and 127.
                w.Signed(pl.StopX[s], 8);
                w.Signed(pl.StopY[s], 8);
                w.Signed(pl.StopZ[s], 8);
            }
            w.Write((uint)pl.Speed, 8);
            // Speed, rest and loop share their widths with ReadWorld, which refuses speed outside
            // 8 to 128, rest above 600 and loop above 2.
            w.Write((uint)pl.Rest, 10);
            w.Write((uint)pl.Loop, 2);
            WriteRun(w, pl.Run);
            w.Bool(pl.HasBefore);
            if (pl.HasBefore) WriteRun(w, pl.Before);
        }
    }

    public static void ReadWorld(BitReader r, World world)
    {
        int count = (int)r.Read(4);            // a level holds at most eight, so a larger count is a corrupt world
        if (count > Platforms.Most) { r.Refuse(); return; }
        if (count == 0) return;
        var list = new Platforms();
        // A refusal partway returns before world.Platforms is set, so the world keeps its old
        // platforms.
        for (int p = 0; p < count && !r.Overrun; p++)
        {
            var pl = new Platform
            {
                Min = Codec.ReadCell(r),
                SizeX = (int)r.Read(4) + 1,
                SizeY = (int)r.Read(4) + 1,
                SizeZ = (int)r.Read(4) + 1,
            };
            pl.Values = new ulong[pl.Cells];
            pl.Forms = new ushort[pl.Cells];
            for (int i = 0; i < pl.Cells && !r.Overrun; i++)
            {
                ulong value = r.VarULong();
                // An unknown block id is refused.
                if (BlockValue.Kind(value) >= world.Defs.Blocks.Count) { r.Refuse(); return; }
                ulong normal = world.Normal(value);
                pl.Values[i] = normal;
                pl.Forms[i] = world.FormOf(normal);
            }
            // A platform needs at least two stops to travel between.
            int stops = (int)r.Read(4);
            if (stops < 2 || stops > Platform.MostStops) { r.Refuse(); return; }
            pl.StopX = new int[stops]; pl.StopY = new int[stops]; pl.StopZ = new int[stops];
            for (int s = 0; s < stops; s++)
            {
                pl.StopX[s] = r.Signed(8);
                pl.StopY[s] = r.Signed(8);
                pl.StopZ[s] = r.Signed(8);
            }
            pl.Speed = (int)r.Read(8);
            pl.Rest = (int)r.Read(10);
            uint loop = r.Read(2);
            if (r.Overrun || loop > 2 || pl.Speed < Platform.LeastSpeed || pl.Speed > Platform.MostSpeed || pl.Rest > Platform.MostRest) { r.Refuse(); return; }
            pl.Loop = (PlatformLoop)loop;
            // Its stops meet the path rules and the whole platform fits inside the world.
            if (Platform.PathRefusal(pl.StopX, pl.StopY, pl.StopZ, pl.Loop) != null || !Inside(world, pl)) { r.Refuse(); return; }
            pl.Run = ReadRun(r);
            pl.HasBefore = r.Bool();
            if (pl.HasBefore) pl.Before = ReadRun(r);
            // A run addressing a stop the platform does not have is refused.
            if (!Fits(pl, pl.Run) || pl.HasBefore && !Fits(pl, pl.Before)) { r.Refuse(); return; }
            list.List.Add(pl);
        }
        // After an overrun, any platforms read so far are thrown away rather than half-installed.
        if (!r.Overrun) world.Platforms = list;
    }

    /// <summary>Every one of a platform's stops lands inside the level's own bounds.</summary>
    private static bool Inside(World world, Platform p)
    {
        for (int s = 0; s < p.Stops; s++)
        {
            // Long sums keep a large minimum plus an offset from overflowing before the bounds
            // test.
            long x = (long)p.Min.X + p.StopX[s], y = (long)p.Min.Y + p.StopY[s], z = (long)p.Min.Z + p.StopZ[s];
            if (x < 0 || y < 0 || z < 0 || x + p.SizeX > world.SizeX || y + p.SizeY > world.SizeY || z + p.SizeZ > world.SizeZ) return false;
        }
        return true;
    }

    /// <summary>A run either goes to a stop the platform has, or is not going anywhere.</summary>
    public static bool Fits(Platform p, in PlatformRun run) => !run.Sent || run.To >= 0 && run.To < p.Stops;

    public static void WriteRun(BitWriter w, in PlatformRun run)
    {
        w.UInt(run.Start);
        w.Bool(run.Sent);
        w.Bool(run.Going);
        if (run.Sent)
        {
            // The position is clamped to the 32-bit wire.
            w.Int((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, run.From)));
            // The stop index uses 4 bits, and Fits limits it to the stops the platform has.
            w.Write((uint)run.To, 4);
        }
        else w.UInt(run.Into);
    }

    public static PlatformRun ReadRun(BitReader r)
    {
        var run = new PlatformRun { Start = r.UInt(), Sent = r.Bool(), Going = r.Bool() };
        if (run.Sent) { run.From = r.Int(); run.To = (int)r.Read(4); }
        else run.Into = r.UInt();
        return run;
    }

    /// <summary>One platform's run as it changed, in the same terms as a block.</summary>
    public static void WriteChange(BitWriter w, in BlockOp op)
    {
        w.Write((uint)op.Platform, 3);
        WriteRun(w, op.Run);
    }

    /// <summary>
    /// By = 255 marks that no player made the change.
    /// </summary>
    public static BlockOp ReadChange(BitReader r) => new() { Kind = OpKind.Platform, Platform = (int)r.Read(3), Run = ReadRun(r), By = 255 };

    /// <summary>The world tick an input was made against, written as an 8-bit offset from the newest; an offset
    /// outside the wire's range means none.</summary>
    public static void WriteInput(BitWriter w, in PlayerInput input, uint newest)
    {
        // Example: with newest at 1000, world 990 travels as -10; world 1200 is 200 ticks ahead,
        // outside the sbyte range, so nothing is carried.
        long later = (long)input.World - newest;
        // A world tick of zero means none, so it is never carried.
        bool carried = input.World != 0 && later >= sbyte.MinValue && later <= sbyte.MaxValue;
        w.Bool(carried);
        if (carried) w.Signed((int)later, 8);
    }

    public static void ReadInput(BitReader r, ref PlayerInput input, uint newest)
    {
        if (!r.Bool()) return;
        long local = newest + r.Signed(8);
        // A rebuilt tick at or below zero, or above the uint range, becomes zero, which means
        // none.
        input.World = local > 0 && local <= uint.MaxValue ? (uint)local : 0;
    }

    /// <summary>Which platform a player rides and by how many ticks it lags.</summary>
    public static void WriteRemote(BitWriter w, byte onPlatform, int tickLess)
    {
        // Ids count from one: an absent ride writes nothing past its nibble.
        w.Write((uint)Math.Min(Platforms.Most, (int)onPlatform), 4);
        // The lag is clamped to one signed byte, and a missing ride writes no lag.
        if (onPlatform != 0) w.Signed(Math.Max(-128, Math.Min(127, tickLess)), 8);
    }

    public static void ReadRemote(BitReader r, ref RemoteState s)
    {
        s.OnPlatform = (byte)r.Read(4);
        if (s.OnPlatform > Platforms.Most) { r.Refuse(); return; }
        s.PlatformLess = s.OnPlatform != 0 ? (sbyte)r.Signed(8) : (sbyte)0;
    }
}
