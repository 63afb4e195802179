using System;
using System.Runtime.InteropServices;

namespace Vellevan.Core
{
    // A shot in flight: its position and its velocity, in the same fixed point
    // units as a motion.
    public struct Flight
    {
        public long X;
        public long Y;
        public long Z;
        public int VX;
        public int VY;
        public int VZ;

        /// <summary>
        /// The hash folds in every field in a fixed order; a change to that order changes every
        /// hash.
        /// </summary>
        public uint Hash(uint hash)
        {
            hash = Fix.Hash(hash, X);
            hash = Fix.Hash(hash, Y);
            hash = Fix.Hash(hash, Z);
            hash = Fix.Hash(hash, VX);
            hash = Fix.Hash(hash, VY);
            return Fix.Hash(hash, VZ);
        }
    }

    // Pure arithmetic for reach and flight; the world and players do their own
    // bookkeeping.
    public static class Combat
    {
        // How far a body's box is grown for the reach and flight tests.
        public const double Slack = 0.1;

        // How far outside the volume a flight may go before it is let go.
        private const int Beyond = 32;

        // Pull and drag, per second; they are scaled by the tick rate before
        // they are used.
        public static readonly int ArrowGravity = Fix.From(20d);
        public static readonly int ArrowDrag = Fix.From(0.99);
        public static readonly int MostFall = Fix.From(80d);

        // How hard a blow throws someone: so much straight away from the
        // striker and so much up, and still more out ahead of a striker who
        // was sprinting.
        public static readonly int KnockAway = Fix.From(8d);
        public static readonly int KnockUp = Fix.From(8d);
        public static readonly int SprintKnockForward = Fix.From(10d);
        public static readonly int SprintKnockUp = Fix.From(2d);

        // Moves a tracked shot one tick and stops it against anything solid.
        public static FlightEnd Step(ref Flight f, World w, int gravity, int tickRate)
        {
            // Velocities are per second; divided by the tick rate they give this tick's move.
            int stepX = f.VX / tickRate;
            int stepY = f.VY / tickRate;
            int stepZ = f.VZ / tickRate;
            int drag = Fix.PerStep(ArrowDrag, tickRate);

            // The medium of the cell it is starting in changes its pull and
            // its drag.
            if (w.Feel(f.X, f.Y, f.Z, BodyPhysics.None, out Felt medium))
            {
                gravity = Fix.Mul(gravity, medium.Gravity);
                // The medium scales how much speed drag takes off, capped so the kept fraction
                // never goes below zero.
                drag = Fix.PerStep(Fix.One - Math.Min(Fix.One,
                    Fix.Mul(Fix.One - ArrowDrag, medium.Drag)), tickRate);
            }

            // Air resistance first, so the next position is built from the
            // slower speed; the fall is added on top, the way a body is pulled.
            f.VX = Fix.Mul(f.VX, drag);
            f.VZ = Fix.Mul(f.VZ, drag);
            // Gravity is per second too, so each tick takes off its share.
            f.VY = Fix.Mul(f.VY, drag) - gravity / tickRate;
            if (f.VY < -MostFall)
            {
                f.VY = -MostFall;
            }

            // Enough pieces that none is longer than a quarter of a block, so the
            // first one it hits pins the spot.
            int pieces = Math.Max(Math.Max(Math.Abs(stepX), Math.Abs(stepY)), Math.Abs(stepZ)) / (Fix.One / 4) + 1;
            long lastX = f.X, lastY = f.Y, lastZ = f.Z;
            // Platforms are checked only once some have been seen.
            Platforms platforms = w.Platforms != null && w.Platforms.Seen != 0
                ? w.Platforms : null;
            // Solid tiles stop a shot, and so do the platforms where they
            // stand.
            bool Filled(long x, long y, long z) =>
                w.FilledAt(x, y, z)
                || (platforms != null && platforms.Meets(w, x, x + 1,
                    y, y + 1, z, z + 1));
            for (int i = 1; i <= pieces; i++)
            {
                long nx = f.X + (int)((long)stepX * i / pieces);
                long ny = f.Y + (int)((long)stepY * i / pieces);
                long nz = f.Z + (int)((long)stepZ * i / pieces);
                if (!Filled(nx, ny, nz))
                {
                    lastX = nx;
                    lastY = ny;
                    lastZ = nz;
                    continue;
                }
                // Ten halvings of a piece of a quarter block or less pin the contact to within
                // about 1/4096 of a block.
                for (int search = 0; search < 10; search++)
                {
                    long midX = lastX + (nx - lastX) / 2;
                    long midY = lastY + (ny - lastY) / 2;
                    long midZ = lastZ + (nz - lastZ) / 2;
                    if (Filled(midX, midY, midZ))
                    {
                        nx = midX;
                        ny = midY;
                        nz = midZ;
                    }
                    else
                    {
                        lastX = midX;
                        lastY = midY;
                        lastZ = midZ;
                    }
                }
                // The shot comes to rest at the last open point, just before the solid, and loses
                // all its speed.
                f.X = lastX;
                f.Y = lastY;
                f.Z = lastZ;
                f.VX = f.VY = f.VZ = 0;
                return FlightEnd.Block;
            }
            // With nothing hit the full step is taken, not the sum of the pieces, so no rounding
            // from the division builds up.
            f.X += stepX;
            f.Y += stepY;
            f.Z += stepZ;
            int cx = Fix.Cell(f.X), cy = Fix.Cell(f.Y), cz = Fix.Cell(f.Z);
            // Out of the volume by more than the allowance: the shot is gone.
            if (cy < w.Defs.World.VoidY - Beyond || cx < -Beyond ||
                cz < -Beyond || cx >= w.SizeX + Beyond ||
                cz >= w.SizeZ + Beyond || cy >= w.SizeY + Beyond)
            {
                return FlightEnd.Gone;
            }
            return FlightEnd.None;
        }

        // A shot leaving the shooter's eye along where they look: power scales
        // the speed, so a full draw goes that much faster.
        public static Flight Launch(in MotionState m, ushort yaw, short pitch,
            int speed, int power, PlayerTuning t)
        {
            int cos = Fix.Cos(pitch), sin = Fix.Sin(pitch);
            int dirX = Fix.Mul(Fix.Sin(yaw), cos);
            int dirY = sin;
            int dirZ = Fix.Mul(Fix.Cos(yaw), cos);
            // Power is in fixed point, so Fix.One keeps the speed as given and half of it halves
            // it.
            int v = Fix.Mul(speed, power);
            return Rounded(new Flight
            {
                X = m.X,
                Y = m.Y + t.EyeHeight,
                Z = m.Z,
                VX = Fix.Mul(dirX, v),
                VY = Fix.Mul(dirY, v),
                VZ = Fix.Mul(dirZ, v),
            });
        }

        // All components to a multiple of 256: about 0.004 blocks, far below a
        // player's 0.1 slack, so the rounding cannot change when or whom a
        // flight hits.
        public static Flight Rounded(Flight f)
        {
            // The shifts floor, so negative numbers round down, away from zero.
            f.X = f.X >> 8 << 8;
            f.Y = f.Y >> 8 << 8;
            f.Z = f.Z >> 8 << 8;
            f.VX = f.VX >> 8 << 8;
            f.VY = f.VY >> 8 << 8;
            f.VZ = f.VZ >> 8 << 8;
            return f;
        }

        // The push of a blow: none when the hit pushes nothing, otherwise
        // straight away from where it came from and up, and a striker who was
        // sprinting adds more out ahead of where they faced and a little up.
        public static Knock Hit(long wayX, long wayZ,
            double knockback, bool sprinting, ushort yaw)
        {
            // Written as a negation so NaN gives no push as well.
            if (!(knockback > 0d))
            {
                return default;
            }

            // The knockback is capped.
            int strength = Fix.From(Math.Min(10d,
                knockback));

            // Where the struck came from; straight ahead when that is
            // nowhere.
            long reach = Fix.Sqrt(wayX * wayX + wayZ * wayZ);
            if (reach == 0)
            {
                wayX = 0;
                wayZ = 1;
                reach = 1;
            }

            long magnitude = Fix.Mul(KnockAway, strength);
            long height = Fix.Mul(KnockUp, strength);
            var push = new Knock
            {
                ScaleAcross = Fix.One / 2,
                ScaleUp = Fix.One / 2,
                AddX = (int)(wayX * magnitude / reach),
                AddZ = (int)(wayZ * magnitude / reach),
                AddY = (int)height,
                UpTo = (int)height,
            };
            if (sprinting)
            {
                int forward = Fix.Mul(SprintKnockForward, strength);
                push.AddX += Fix.Mul(Fix.Sin(yaw), forward);
                push.AddZ += Fix.Mul(Fix.Cos(yaw), forward);
                push.Lift = Fix.Mul(SprintKnockUp, strength);
            }
            return push;
        }

        // The direction of a look: no negation anywhere, z forward.
        public static void Look(ushort yaw, short pitch, out double x, out double y, out double z)
        {
            // 4096 steps make a full turn: yaw 1024 is a quarter turn, facing plus x.
            double rads = yaw * (2.0 * Math.PI / 4096.0);
            double pit = pitch * (2.0 * Math.PI / 4096.0);
            x = Math.Sin(rads) * Math.Cos(pit);
            y = Math.Sin(pit);
            z = Math.Cos(rads) * Math.Cos(pit);
        }

        // Slab test against a player's bounding box grown by `Slack`.
        public static double RayToPlayer(double ox, double oy, double oz,
            double dx, double dy, double dz, double most, long fx, long fy, long fz,
            PlayerTuning t)
        {
            return RayToBox(ox, oy, oz, dx, dy, dz, most, fx, fy, fz, t.HalfWidth, t.Height);
        }

        // The same test for any standing box; mobs are wider and taller but
        // stand on a point the same way.
        public static double RayToBox(double ox, double oy, double oz,
            double dx, double dy, double dz, double most, long fx, long fy, long fz,
            int halfWidth, int height)
        {
            double half = Fix.ToFloat(halfWidth) + Slack;
            // Fixed point to blocks: 65536 is one block.
            double cx = fx / 65536.0, cy = fy / 65536.0, cz = fz / 65536.0;
            double near = 0.0, far = most;
            if (!Slab(ox, dx, cx - half, cx + half, ref near, ref far))
                return -1.0;
            // The box stands on its point: from Slack below the feet to Slack above the head.
            if (!Slab(oy, dy, cy - Slack, cy + Fix.ToFloat(height) + Slack, ref near, ref far))
                return -1.0;
            if (!Slab(oz, dz, cz - half, cz + half, ref near, ref far))
                return -1.0;
            // The entry distance, zero when the origin is already inside the box.
            return near;
        }

        private static bool Slab(double origin, double direction, double low, double high,
            ref double near, ref double far)
        {
            // A ray parallel to a slab meets it only if it starts between its sides.
            if (Math.Abs(direction) < 1e-12)
            {
                return origin >= low && origin <= high;
            }
            double a = (low - origin) / direction;
            double b = (high - origin) / direction;
            if (a > b)
            {
                double t = a;
                a = b;
                b = t;
            }
            if (a > near)
            {
                near = a;
            }
            if (b < far)
            {
                far = b;
            }
            return near <= far;
        }

        // Whether a swing from the attacker's eye reaches the target's box
        // within `reach` with nothing solid in between: the distance to the
        // box, or -1 when it does not.
        public static double SwingReaches(World w, in MotionState from, ushort yaw,
            short pitch, int reach, long fx, long fy, long fz)
        {
            return SwingReaches(w, in from, yaw, pitch, reach, fx, fy, fz,
                w.Defs.Tuning.HalfWidth, w.Defs.Tuning.Height);
        }

        public static double SwingReaches(World w, in MotionState from, ushort yaw,
            short pitch, int reach, long fx, long fy, long fz, int halfWidth, int height)
        {
            PlayerTuning t = w.Defs.Tuning;
            Look(yaw, pitch, out double dx, out double dy, out double dz);
            double ox = Fix.ToFloat(from.X), oy = Fix.ToFloat(from.Y + t.EyeHeight), oz = Fix.ToFloat(from.Z);
            double most = Fix.ToFloat(reach);
            double near = RayToBox(ox, oy, oz, dx, dy, dz, most, fx, fy, fz, halfWidth, height);
            if (near < 0)
            {
                return -1.0;
            }
            System.Numerics.Vector3 origin = new System.Numerics.Vector3(
                (float)ox, (float)oy, (float)oz);
            System.Numerics.Vector3 direction = new System.Numerics.Vector3(
                (float)dx, (float)dy, (float)dz);
            // Anything solid met before the box blocks the swing.
            if (Aim.Cast(w, origin, direction, (float)near,
                out _, out _, out float dist) && dist < near)
            {
                return -1.0;
            }
            return near;
        }

        // Whether two consecutive flights cross a standing body, and the fraction along the segment between
        // them where that starts. A zero-length segment reports the test at the
        // shared point, so a shot parked in a body still counts.
        public static double CrossesPlayer(in Flight a, in Flight b,
            long fx, long fy, long fz, PlayerTuning t)
        {
            return CrossesBox(in a, in b, fx, fy, fz, t.HalfWidth, t.Height);
        }

        public static double CrossesBox(in Flight a, in Flight b,
            long fx, long fy, long fz, int halfWidth, int height)
        {
            double ax = a.X / 65536.0, ay = a.Y / 65536.0, az = a.Z / 65536.0;
            double dx = (b.X - a.X) / 65536.0, dy = (b.Y - a.Y) / 65536.0, dz = (b.Z - a.Z) / 65536.0;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 1e-9)
            {
                // Standing still: the test at the shared point rather than a
                // direction out of nothing, so a zero-length step into the body
                // counts and one beside it does not.
                return RayToBox(ax, ay, az, 0, 1, 0, 0, fx, fy, fz, halfWidth, height) >= 0
                    ? 0 : -1;
            }
            double hit = RayToBox(ax, ay, az, dx / len, dy / len, dz / len, len,
                fx, fy, fz, halfWidth, height);
            // A distance along the unit direction, divided by the length to give a fraction from 0
            // to 1 along the step.
            return hit < 0 ? -1 : hit / len;
        }
    }
}
