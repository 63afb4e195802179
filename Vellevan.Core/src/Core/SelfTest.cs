/*
 * Builds a seeded rock world and drives walking bodies and arrow flights through it with seeded
 * inputs, folding each step's state into one running hash. Run and RunFlight each repeat their
 * whole run at rates 60 and 30 into that same hash. They rebuild the world from a fixed seed each
 * time, so the result depends only on the simulation code, and any change in its arithmetic
 * changes the returned value.
 */
namespace Vellevan.Core;

public static class SelfTest
{
    public const uint Expected = 2367339797;
    public const uint ExpectedFlight = 2738539000;

    public static uint Next(ref uint seed)
    {
        // A linear congruential step that wraps modulo 2^32 through uint overflow; the upper 24
        // bits are returned because the low bits of such a generator repeat quickly.
        seed = seed * 1664525 + 1013904223;
        return seed >> 8;
    }

    public static World RoughWorld(uint seed, int size = 48, int height = 24)
    {
        var defs = new Definitions();
        ushort rock = defs.Add(new BlockDef { Name = "rock", Look = "stone" }).Id;
        var w = new World(size, height, size, defs);
        for (int z = 0; z < size; z++)
            for (int x = 0; x < size; x++)
            {
                w.SetMap(x, 0, z, rock);
                // About 12 in 100 columns get a stack of rock from y=1 up to a height of 1 to 4
                // blocks, and 4 in 100 get one floating rock at y 3 to 6; for example, r=14 takes
                // the second branch.
                uint r = Next(ref seed) % 100;
                if (r < 12)
                {
                    for (int y = 1; y <= 1 + (int)(Next(ref seed) % 4); y++) w.SetMap(x, y, z, rock);
                }
                else if (r < 16)
                {
                    w.SetMap(x, 3 + (int)(Next(ref seed) % 4), z, rock);
                }
            }
        // The 4 by 4 hole lets a body fall out of the world, and the cleared shaft keeps Run's
        // start at (24, 2, 24) free of rock.
        for (int z = 4; z < 8; z++)
            for (int x = 4; x < 8; x++) w.SetMap(x, 0, z, 0);
        for (int y = 1; y < height; y++)
            for (int z = 22; z < 26; z++)
                for (int x = 22; x < 26; x++) w.SetMap(x, y, z, 0);
        return w;
    }

    public static uint Run()
    {
        uint h = Fix.SineHash();
        foreach (int rate in new[] { 60, 30 })
        {
            uint seed = 12345;
            var w = RoughWorld(777);
            var t = w.Defs.Tuning;
            var start = new MotionState { X = 24 << 16, Y = 2 << 16, Z = 24 << 16 };
            var s = start;
            var inp = new MoveInput();
            for (int i = 0; i < 6000; i++)
            {
                // Every 17 steps a new input is drawn: each move axis becomes -127, 0 or 127, and
                // jump, sprint and sneak come on for roughly one draw in 3, 2 and 5.
                if (i % 17 == 0)
                {
                    uint r = Next(ref seed);
                    inp.MoveX = (sbyte)((int)(r % 3) * 127 - 127);
                    inp.MoveZ = (sbyte)((int)((r >> 2) % 3) * 127 - 127);
                    inp.Yaw = (ushort)((r >> 4) % 4096);
                    inp.Jump = ((r >> 16) % 3) == 0;
                    inp.Sprint = ((r >> 18) % 2) == 0;
                    inp.Sneak = ((r >> 19) % 5) == 0;
                }
                Motion.Step(ref s, inp, t, w, rate);
                // A body that has fallen 20 blocks below zero is put back at the start.
                if (s.Y < -20 << 16) s = start;
                h = s.Hash(h);
            }
        }
        return h;
    }

    public static uint RunFlight()
    {
        uint h = Fix.SineHash();
        foreach (int rate in new[] { 60, 30 })
        {
            uint seed = 2024;
            var w = RoughWorld(4242);
            var t = w.Defs.Tuning;
            for (int shot = 0; shot < 1000; shot++)
            {
                var shooter = new MotionState
                {
                    X = (int)(Next(ref seed) % (uint)(w.SizeX << 16)),
                    Y = (int)(Next(ref seed) % (uint)(12 << 16)) + (1 << 16),
                    Z = (int)(Next(ref seed) % (uint)(w.SizeZ << 16)),
                };
                ushort yaw = (ushort)(Next(ref seed) % 4096);
                short pitch = (short)((int)(Next(ref seed) % 2048) - 1024);
                int speed = (5 << 16) + (int)(Next(ref seed) % (uint)(55 << 16));
                int bonus = (int)(Next(ref seed) % 58982) + 6553;
                int gravity = (int)((long)Next(ref seed) % 300 * Combat.ArrowGravity / 100);
                var f = Combat.Launch(shooter, yaw, pitch, speed, bonus, t);
                var end = FlightEnd.None;
                // A flight stops when Combat.Step reports an end or after 600 steps, and the kind
                // of end is hashed as well.
                for (int i = 0; i < 600 && end == FlightEnd.None; i++)
                {
                    end = Combat.Step(ref f, w, gravity, rate);
                    h = f.Hash(h);
                }
                h = Fix.Hash(h, (int)end);
            }
        }
        return h;
    }
}
