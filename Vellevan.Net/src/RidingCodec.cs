/*
 * Writes and reads riding data on a bit stream: seat tables for figures and ride rules for
 * animals, each player's full ride state, and a small mount-and-seat pair for per-tick deltas.
 * Each Write method has a Read partner that must consume the same fields in the same order and bit
 * widths, so a change to one side has to be mirrored in the other. Readers clamp values to fixed
 * ranges and call Refuse on inconsistent data. Their counted loops also stop once the reader
 * reports Overrun. ReadTables changes the given Definitions in place, appending seats and
 * replacing each listed animal's rule, meters and feeding list.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Net
{
    public static class RidingCodec
    {
        /// <summary>Figures with seats, then animals that carry a ride rule.</summary>
        public static void WriteTables(BitWriter w, Definitions d)
        {
            // Both counts are written ahead of their entries so the reader knows how many
            // index-and-payload pairs follow.
            int figs = 0, riders = 0;
            foreach (var f in d.Figures)
                if (f.Seats.Count > 0) figs++;
            foreach (var a in d.Animals)
                if (a.Ride != null) riders++;
            // A single presence bit covers both tables; when both counts are zero nothing else is
            // written and ReadTables returns after reading false.
            w.Bool(figs + riders > 0);
            if (figs + riders == 0) return;

            w.VarUInt((uint)figs);
            for (int f = 0; f < d.Figures.Count; f++)
            {
                var fg = d.Figures[f];
                if (fg.Seats.Count == 0) continue;
                // The figure's position in d.Figures is sent, not its rank among seated figures,
                // so the reader's Definitions must list figures in the same order.
                w.VarUInt((uint)f);
                // The seat count is sent minus one in 3 bits and the reader adds one back; a
                // figure with 3 seats writes 2.
                w.Write((uint)(fg.Seats.Count - 1), 3);
                foreach (var st in fg.Seats)
                {
                    // A negative part index is written as 0.
                    w.Write((uint)Math.Max(0, st.Part), 4);
                    // Math.Round rounds to the nearest quarter: X = 1.3 gives 5.2, which is sent
                    // as 5 and read back as 1.25.
                    w.Signed(Round(st.X * 4f), 10);           // fourths: a half-unit
                    w.Signed(Round(st.Y * 4f), 10);           // is 2 on the
                    w.Signed(Round(st.Z * 4f), 10);           // wire
                    w.Signed(st.Facing, 9);
                    w.Bool(st.Driver);
                    // Pose shrinks to one bit, so any pose other than Astride reads back as Sit.
                    w.Bool(st.Pose == SeatPose.Astride);
                }
            }

            w.VarUInt((uint)riders);
            for (int i = 0; i < d.Animals.Count; i++)
            {
                var a = d.Animals[i];
                if (a.Ride == null) continue;
                w.VarUInt((uint)i);
                WriteRule(w, a.Ride);
                WriteMeters(w, a.Meters);
                var eats = a.Eats;
                // A null feeding list writes a count of 0, and the reader turns 0 back into null,
                // so an empty list also returns as null.
                w.VarUInt((uint)(eats?.Count ?? 0));
                if (eats != null)
                    foreach (var e in eats) w.Write((uint)e.Item, 8);
            }
        }

        public static void ReadTables(BitReader r, Definitions d)
        {
            if (!r.Bool()) return;
            int figs = (int)r.VarUInt();
            // Stopping on Overrun keeps a truncated stream from driving the loop through its whole
            // claimed count.
            for (int k = 0; k < figs && !r.Overrun; k++)
            {
                int f = (int)r.VarUInt();
                // An index outside the figure list refuses the stream and abandons the rest of
                // both tables.
                if (f < 0 || f >= d.Figures.Count) { r.Refuse("Saddle for a figure that is not there."); return; }
                var fg = d.Figures[f];
                int n = (int)r.Read(3) + 1;
                for (int j = 0; j < n; j++)
                {
                    var st = new Seat
                    {
                        Part = (int)r.Read(4),
                        X = r.Signed(10) / 4f,
                        Y = r.Signed(10) / 4f,
                        Z = r.Signed(10) / 4f,
                        Facing = r.Signed(9),
                        Driver = r.Bool(),
                        Pose = r.Bool() ? SeatPose.Astride : SeatPose.Sit
                    };
                    // Seats already added for this figure before the bad one stay in its list.
                    if (st.Part >= fg.Parts.Count) { r.Refuse("Saddle on a part the figure does not have."); return; }
                    // Seats are appended to any the figure already holds, and the driver check
                    // below counts all of them.
                    fg.Seats.Add(st);
                }
                // Each listed figure must end with exactly one seat marked Driver; zero or two
                // refuse the stream.
                if (fg.Seats.FindAll(s => s.Driver).Count != 1)
                { r.Refuse("A figure needs exactly one driver's seat."); return; }
            }

            int riders = (int)r.VarUInt();
            for (int k = 0; k < riders && !r.Overrun; k++)
            {
                int i = (int)r.VarUInt();
                if (i < 0 || i >= d.Animals.Count) { r.Refuse("Rule for an animal that is not there."); return; }
                // Rule, meters and feeding list all replace what the animal held before.
                d.Animals[i].Ride = ReadRule(r);
                d.Animals[i].Meters = ReadMeters(r);
                uint n = r.VarUInt();
                if (n > 256) { r.Refuse("A feeding that long."); return; }
                // A count of 0 stores null, matching how the writer sends a null list.
                d.Animals[i].Eats = n == 0 ? null : new List<FoodRule>();
                for (int j = 0; j < n && !r.Overrun; j++)
                    d.Animals[i].Eats.Add(new FoodRule { Item = (int)r.Read(8) });
            }
        }

        /// <summary>
        /// ZigZag maps signed to unsigned so small values of either sign stay short: 0→0, -1→1,
        /// 1→2, -2→3.
        /// </summary>
        private static void ZigZag(BitWriter w, int v) => w.VarUInt((uint)((v << 1) ^ (v >> 31)));
        /// <summary>
        /// Inverse of the writer: 3 gives (3&gt;&gt;1) ^ -(3&amp;1) = 1 ^ -1 = -2.
        /// </summary>
        private static int ZigZag(BitReader r) { uint r2 = r.VarUInt(); return (int)(r2 >> 1) ^ -((int)r2 & 1); }

        public static void WriteMeter(BitWriter w, MeterRule m)
        {
            w.String(m.Name);
            // Negative Max and Start are written as 0, and ReadMeter refuses any Max of 0.
            w.VarUInt((uint)Math.Max(0, m.Max));
            w.VarUInt((uint)Math.Max(0, m.Start));
            // Change carries no length on the wire; the reader fills the Change array of a new
            // MeterRule, so both sides depend on that array having the same length.
            foreach (int c in m.Change) ZigZag(w, c);
            ZigZag(w, m.Ridden);
            ZigZag(w, m.TiredBelow);
            w.VarUInt((uint)Math.Max(0, m.TiredSpeed));
            w.Write(m.Empty, 4);
            w.VarUInt((uint)Math.Max(0, m.RestMs));
            // A null Shown is sent as an empty string and read back as empty, not null.
            w.String(m.Shown ?? "");
        }

        public static MeterRule ReadMeter(BitReader r)
        {
            var m = new MeterRule
            {
                Name = r.String(),
                Max = (int)Math.Min(int.MaxValue, r.VarUInt()),
                Start = (int)Math.Min(int.MaxValue, r.VarUInt())
            };
            for (int i = 0; i < m.Change.Length; i++) m.Change[i] = ZigZag(r);
            m.Ridden = ZigZag(r);
            m.TiredBelow = ZigZag(r);
            // TiredSpeed is capped at 65536 and RestMs at 60000.
            m.TiredSpeed = (int)Math.Min(65536u, r.VarUInt());
            m.Empty = (byte)r.Read(4);
            m.RestMs = (int)Math.Min(60000u, r.VarUInt());
            m.Shown = r.String();
            // The checks run after every field is read, so the stream stays in step even when
            // refused; Max 100 with Start 120 is refused.
            if (m.Max <= 0 || m.Max > 1_000_000_000 || m.Start > m.Max || m.TiredBelow > m.Max)
                r.Refuse("A meter that would empty or overflow at once.");
            return m;
        }

        private static void WriteMeters(BitWriter w, List<MeterRule> meters)
        {
            w.VarUInt((uint)(meters?.Count ?? 0));
            if (meters != null) foreach (var m in meters) WriteMeter(w, m);
        }

        private static List<MeterRule> ReadMeters(BitReader r)
        {
            uint n = r.VarUInt();
            if (n == 0) return null;
            // More than 256 meters refuses the stream and returns null.
            if (n > 256) { r.Refuse("A rule with that many meters."); return null; }
            var list = new List<MeterRule>((int)n);
            // On Overrun the list can hold fewer than n meters.
            for (int i = 0; i < n && !r.Overrun; i++) list.Add(ReadMeter(r));
            return list;
        }

        public static void WriteRule(BitWriter w, RideRule rule)
        {
            w.Write(rule.Ride, 2);
            var g = rule.Ground;
            // The ground fields are always present, in this order, which ReadRule mirrors one by
            // one.
            foreach (int v in new[] { g.Speed, g.Run, g.Accel, g.Turn, g.TurnFast,
                                      g.Coast, g.Brake, g.Reverse, g.JumpSpeed })
                w.Int(v);
            w.Bool(g.Pivot);

            // Each optional block (Air, Hover, Water, Thrust) is preceded by a presence bit.
            w.Bool(rule.Air != null);
            if (rule.Air != null)
            {
                var a = rule.Air;
                foreach (int v in new[] { a.MinSpeed, a.MaxSpeed, a.Accel, a.Turn, a.Bank,
                                          a.PitchRate, a.Climb, a.Dive, a.SelfLevel,
                                          a.LandSpeed, a.LandAngle, a.RunUp })
                    w.Int(v);
            }
            w.Bool(rule.Crashes);
            w.Int(rule.CrashSpeed);
            w.Int(rule.CrashThrow);
            // GroundWay shrinks to one bit: 1 survives, any other value reads back as 0.
            w.Bool(rule.GroundWay == 1);

            w.Bool(rule.Hover != null);
            if (rule.Hover != null)
            {
                var h = rule.Hover;
                foreach (int v in new[] { h.Speed, h.Accel, h.Coast, h.Rise, h.Turn })
                    w.Int(v);
            }
            w.Bool(rule.Water != null);
            if (rule.Water != null)
            {
                var s = rule.Water;
                foreach (int v in new[] { s.Speed, s.Accel, s.Turn, s.Coast }) w.Int(v);
                w.Bool(s.Dives);
            }

            // Look and aim angles use fixed widths; the reader caps LookSide at 150, LookUp and
            // LookDown at 85, and AimCone at 180.
            w.Write((uint)rule.LookSide, 8);
            w.Write((uint)rule.LookUp, 7);
            w.Write((uint)rule.LookDown, 7);
            w.Write((uint)rule.AimCone, 8);
            // RiderAttack is shifted up by one so -1 travels as VarUInt 0; the reader subtracts
            // one again, so 5 goes out as 6 and returns as 5.
            w.VarUInt((uint)(rule.RiderAttack + 1));
            w.Bool(rule.Thrust != null);
            if (rule.Thrust != null)
            {
                var t = rule.Thrust;
                foreach (int v in new[] { t.Accel, t.Reverse, t.Side, t.Lift, t.MaxSpeed,
                                          t.Turn, t.LandSpeed })
                    w.Int(v);
            }
            // EngineLow and EngineHigh follow only a non-empty engine name.
            string ek = rule.Engine ?? "";
            w.String(ek);
            if (ek.Length > 0) { w.Int(rule.EngineLow); w.Int(rule.EngineHigh); }
        }

        public static RideRule ReadRule(BitReader r)
        {
            var rule = new RideRule { Ride = (byte)r.Read(2) };
            var g = rule.Ground;
            g.Speed = r.Int();
            g.Run = r.Int();
            g.Accel = r.Int();
            g.Turn = r.Int();
            g.TurnFast = r.Int();
            g.Coast = r.Int();
            g.Brake = r.Int();
            g.Reverse = r.Int();
            g.JumpSpeed = r.Int();
            g.Pivot = r.Bool();

            // Object initializers evaluate in written order, so these reads follow the writer's
            // field order.
            if (r.Bool())
                rule.Air = new GlideRule
                {
                    MinSpeed = r.Int(), MaxSpeed = r.Int(), Accel = r.Int(), Turn = r.Int(),
                    Bank = r.Int(), PitchRate = r.Int(), Climb = r.Int(), Dive = r.Int(),
                    SelfLevel = r.Int(), LandSpeed = r.Int(), LandAngle = r.Int(), RunUp = r.Int()
                };
            rule.Crashes = r.Bool();
            rule.CrashSpeed = r.Int();
            rule.CrashThrow = r.Int();
            rule.GroundWay = (byte)(r.Bool() ? 1 : 0);

            if (r.Bool())
                rule.Hover = new HoverRule
                {
                    Speed = r.Int(), Accel = r.Int(), Coast = r.Int(), Rise = r.Int(), Turn = r.Int()
                };
            if (r.Bool())
                rule.Water = new SwimRule
                {
                    Speed = r.Int(), Accel = r.Int(), Turn = r.Int(), Coast = r.Int(), Dives = r.Bool()
                };

            rule.LookSide = (int)Math.Min(150u, r.Read(8));
            rule.LookUp = (int)Math.Min(85u, r.Read(7));
            rule.LookDown = (int)Math.Min(85u, r.Read(7));
            rule.AimCone = (int)Math.Min(180u, r.Read(8));
            // The cap of 4096 minus one gives RiderAttack a range of -1 to 4095.
            rule.RiderAttack = (int)Math.Min(4096u, r.VarUInt()) - 1;
            if (r.Bool())
                rule.Thrust = new ThrustRule
                {
                    Accel = r.Int(), Reverse = r.Int(), Side = r.Int(), Lift = r.Int(),
                    MaxSpeed = r.Int(), Turn = r.Int(), LandSpeed = r.Int()
                };
            string rk = r.String();
            // A name Pictures.IsAnyName rejects is stored as empty, yet its two numbers are still
            // read below so the stream stays aligned.
            rule.Engine = rk.Length > 0 && Pictures.IsAnyName(rk) ? rk : "";
            if (rk.Length > 0) { rule.EngineLow = r.Int(); rule.EngineHigh = r.Int(); }
            // At most one of Air, Hover and Thrust may be present; Water is not counted.
            if ((rule.Air != null ? 1 : 0) + (rule.Hover != null ? 1 : 0) + (rule.Thrust != null ? 1 : 0) > 1)
                r.Refuse("A rider that both glides and hovers and drives.");
            return rule;
        }

        public static void WriteState(BitWriter w, in PlayerState s)
        {
            var ride = s.Ride;
            // Mount 0 means not riding, and then only this bit is sent.
            w.Bool(ride.Mount != 0);
            if (ride.Mount == 0) return;
            w.VarUInt(ride.Mount);
            w.Write(ride.Seat, 3);
            w.Bool(ride.Drives);
            // Negative Kind values are written as 0; the reader caps Kind at 32767.
            w.VarUInt((uint)Math.Max(0, (int)ride.Kind));
            w.Bool(ride.SneakDown);
            // Body, heading, speed, drift and meter state travel only for the rider who drives.
            if (ride.Drives)
            {
                WriteBody(w, ride.Body);
                w.Write(ride.Heading, 16);
                w.Signed(ride.Nose, 17);
                w.Int(ride.Speed);
                w.Write(ride.Model, 2);
                w.Int(ride.AcrossSpeed);
                // The OR is nonzero when any drift component is; all-zero drift costs one bit and
                // reads back as zeros.
                bool drift = (ride.DriftX | ride.DriftY | ride.DriftZ) != 0;
                w.Bool(drift);
                if (drift) { w.Int(ride.DriftX); w.Int(ride.DriftY); w.Int(ride.DriftZ); }
                w.Bool(ride.Meter != null);
                if (ride.Meter != null)
                {
                    w.VarUInt((uint)ride.Meter.Length);
                    foreach (int v in ride.Meter) w.VarUInt((uint)v);
                    w.VarUInt(ride.Still);
                    w.Write(ride.MeterTick, 8);
                }
            }
            // Tuned rule and tuned meters are sent for any rider, driving or not.
            w.Bool(ride.Tuned != null);
            if (ride.Tuned != null) WriteRule(w, ride.Tuned);
            w.Bool(ride.TunedMeters != null);
            if (ride.TunedMeters != null)
            {
                w.VarUInt((uint)ride.TunedMeters.Length);
                foreach (var m in ride.TunedMeters)
                {
                    // Each tuned meter slot has its own presence bit, so null slots survive the
                    // round trip.
                    w.Bool(m != null);
                    if (m != null) WriteMeter(w, m);
                }
            }
        }

        public static void ReadState(BitReader r, ref PlayerState s)
        {
            // No ride bit clears the whole ride state to default.
            if (!r.Bool()) { s.Ride = default; return; }
            var ride = new RideState
            {
                Mount = (ushort)Math.Min(ushort.MaxValue, r.VarUInt()),
                Seat = (byte)r.Read(3),
                Drives = r.Bool()
            };
            ride.Kind = (short)Math.Min(32767u, r.VarUInt());
            ride.SneakDown = r.Bool();
            if (ride.Drives)
            {
                ride.Body = ReadBody(r);
                ride.Heading = (ushort)r.Read(16);
                // A 17-bit signed value is clamped into short range.
                ride.Nose = (short)Math.Max(-32768, Math.Min(32767, r.Signed(17)));
                ride.Speed = r.Int();
                ride.Model = (byte)r.Read(2);
                ride.AcrossSpeed = r.Int();
                // Model has 2 bits, so 0 to 3 arrive; 3 is refused.
                if (ride.Model > 2) r.Refuse("A ride in no kind anyone wrote.");
                if (r.Bool())
                {
                    ride.DriftX = r.Int();
                    ride.DriftY = r.Int();
                    ride.DriftZ = r.Int();
                }
                if (r.Bool())
                {
                    uint n = r.VarUInt();
                    // On refusal n becomes 0, an empty array is stored, and Still and MeterTick
                    // are still read.
                    if (n == 0 || n > Meters.Length(256)) { r.Refuse("A meter list out of range."); n = 0; }
                    ride.Meter = new int[n];
                    for (int i = 0; i < n && !r.Overrun; i++) ride.Meter[i] = (int)r.VarUInt();
                    ride.Still = (ushort)Math.Min(65535u, r.VarUInt());
                    ride.MeterTick = (byte)r.Read(8);
                }
            }
            if (r.Bool()) ride.Tuned = ReadRule(r);
            if (r.Bool())
            {
                uint n = r.VarUInt();
                // Up to 256 tuned meters are accepted; out of range yields an empty array after
                // refusing.
                if (n == 0 || n > 256) { r.Refuse("A tuned meter out of range."); n = 0; }
                ride.TunedMeters = new MeterRule[n];
                for (int i = 0; i < n && !r.Overrun; i++)
                    if (r.Bool()) ride.TunedMeters[i] = ReadMeter(r);
            }
            // The mount check runs after all fields are read, and the ride is still stored in s
            // when refused.
            if (ride.Mount == 0) r.Refuse("A rider without a mount.");
            s.Ride = ride;
        }

        private static void WriteBody(BitWriter w, in MotionState m)
        {
            // Field order here must match the initializer order in ReadBody.
            w.Place(m.X);
            w.Place(m.Y);
            w.Place(m.Z);
            w.Int(m.VX);
            w.Int(m.VY);
            w.Int(m.VZ);
            w.Int(m.UX);
            w.Int(m.UY);
            w.Int(m.UZ);
            // The reader caps Phase at 1000 and TickBlock at 65535.
            w.VarUInt((uint)m.Phase);
            w.Write((uint)m.JumpWait, 7);
            w.Bool(m.Grounded);
            w.Bool(m.TickGrounded);
            w.VarUInt(m.TickBlock);
            w.Bool(m.Flying);
            w.Bool(m.Swimming);
            w.Write(m.Rebound, 3);
        }

        private static MotionState ReadBody(BitReader r)
        {
            // Initializer order is read order, so these lines must follow WriteBody's sequence.
            return new MotionState
            {
                X = r.Place(), Y = r.Place(), Z = r.Place(),
                VX = r.Int(), VY = r.Int(), VZ = r.Int(),
                UX = r.Int(), UY = r.Int(), UZ = r.Int(),
                Phase = (int)Math.Min(1000u, r.VarUInt()),
                JumpWait = (int)r.Read(7),
                Grounded = r.Bool(),
                TickGrounded = r.Bool(),
                TickBlock = (ushort)Math.Min(65535u, r.VarUInt()),
                Flying = r.Bool(),
                Swimming = r.Bool(),
                Rebound = (byte)r.Read(3)
            };
        }

        /// <summary>What the per-tick delta carries: whether the rider is on a mount,
        /// and if so which mount and which seat.</summary>
        public static void WriteRemote(BitWriter w, in PlayerState s)
        {
            w.Bool(s.Ride.Mount != 0);
            if (s.Ride.Mount == 0) return;
            // Only mount and seat travel per tick; the rest of the ride goes through WriteState.
            w.VarUInt(s.Ride.Mount);
            w.Write(s.Ride.Seat, 3);
        }

        public static (ushort Mount, byte Seat) ReadRemote(BitReader r)
        {
            // A cleared bit yields mount 0 and seat 0.
            if (!r.Bool()) return (0, 0);
            // Oversized mount numbers are clamped to ushort.MaxValue instead of wrapping.
            ushort m = (ushort)Math.Min(ushort.MaxValue, r.VarUInt());
            byte s = (byte)r.Read(3);
            if (m == 0) r.Refuse("A rider without a mount.");
            return (m, s);
        }

        /// <summary>
        /// Math.Round rounds midpoints to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static int Round(float v) => (int)Math.Round(v);
    }
}
