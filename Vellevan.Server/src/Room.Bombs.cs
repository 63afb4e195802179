/*
 * Runs explosions, fused bombs, thrown items and their trails, forced player moves, the dropping
 * of loose things and aimed effects for a match room. A bomb is lit by Placed or by a nearby
 * blast, and each lit bomb waits in a list that Bombs scans. When a bomb is due and MayBlast
 * allows it, Blow hurts and pushes players and animals and breaks blocks. Blow also lights further
 * bombs with a chain count that stops at 8, and sets the settle flag that Settle clears. Explosive
 * thrown items reach the same Blow through Landed. Each block change made here is followed by
 * Record, and all sends share one writer that is reset before each message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vellevan.Api;
using Vellevan.Net;
using Vellevan.Core;

namespace Vellevan.Server
{
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>Sends <paramref name="news"/> as one aimed effect to <paramref name="s"/>.</summary>
        void SendAimed(Session s, in EffectNews news)
        {
            // The writer is shared by the room's sends, so it is emptied first. The message is a
            // Msg.Event byte, then an EventKind.Effect byte, then the news. No Welcomed or Peer
            // check is made here: AimEffect checks both before it calls this.
            writer.Reset();
            writer.Byte((byte) Msg.Event);
            writer.Byte((byte) EventKind.Effect);
            Codec.WriteEffectNews(writer, news);
            s.Peer.Send(writer.Buffer, 0, writer.Length,
                LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Sends a blast to <paramref name="s"/>: where and how big.</summary>
        void SendBlast(Session s, in BlastNews b)
        {
            // Skipping sessions that are not welcomed or have no peer lets Blow offer the blast to
            // every session.
            if (!s.Welcomed || s.Peer == null) return;
            writer.Reset();
            writer.Byte((byte) Msg.Event);
            writer.Byte((byte) EventKind.Blast);
            Codec.WriteBlast(writer, b);
            s.Peer.Send(writer.Buffer, 0, writer.Length,
                LiteNetLib.DeliveryMethod.ReliableOrdered);
        }

        /// <summary>Explodes <paramref name="blast"/> at (<paramref name="fx"/>, <paramref name="fy"/>, <paramref name="fz"/>): hurts and pushes the players and animals it reaches, breaks the blocks around it and lights the bombs among them.</summary>
        void Blow(long fx, long fy, long fz, Blast blast, Session by, int chain)
        {
            blastsThisTick++;
            blastTicks.Enqueue(this.Tick);
            double cx = Fix.ToFloat(fx), cy = Fix.ToFloat(fy), cz = Fix.ToFloat(fz), power = blast.Power;
            // An attacker who has left the match counts as nobody, so no credit, friendliness or
            // kill goes to a departed session.
            if (by != null && !sessions.Contains(by)) by = null;
            int count = 0;
            PlayerTuning pt = Defs.Tuning;
            double pr = Fix.ToFloat(pt.HalfWidth), ph = Fix.ToFloat(pt.Height), pe = Fix.ToFloat(pt.EyeHeight);
            // The loop walks a copy because Beaten and Push run inside it. The Contains check
            // skips any player who has been dropped from sessions during the loop.
            foreach (Session t in sessions.ToArray())
            {
                if (t.State.Out || !sessions.Contains(t)) continue;
                MotionState m = t.State.Motion;
                double tx = Fix.ToFloat(m.X), ty = Fix.ToFloat(m.Y), tz = Fix.ToFloat(m.Z);
                double d = Math.Sqrt((tx - cx) * (tx - cx) + (ty - cy) * (ty - cy) + (tz - cz) * (tz - cz));
                // Players are reached out to twice the power. With power 3 the range is 6, and a
                // player 3 away gets a distance factor of 1 - 3/6 = 0.5.
                double range = 2 * power;
                if (d >= range) continue;
                int reaching = 0, total = 0;
                // Twelve points on the player's box (four corners at three heights) are tested for
                // a clear line from the centre. Exposure is the distance factor times the share of
                // points reached: 0.5 with 9 of 12 reached gives 0.375.
                foreach (double dx in new[] { -pr, pr })
                foreach (double dz in new[] { -pr, pr })
                foreach (double dy in new[] { 0.1, ph / 2, ph - 0.1 })
                {
                    total++;
                    if (Reaches(cx, cy, cz, tx + dx, ty + dy, tz + dz, true)) reaching++;
                }
                double exposure = (1 - d / range) * reaching / total;
                // Inside the range the distance factor is positive, so this skips only players
                // with no point reached.
                if (exposure <= 0) continue;
                count++;
                // Teammates of the attacker are spared, but the attacker's own blast is not
                // friendly to them, so it hurts them.
                bool friendly = by != null && by != t && Friendly(by, t);
                // Damage follows (e² + e)/2. Full exposure gives the whole blast damage, and
                // exposure 0.375 gives about 0.258 of it. Shield then takes its share off.
                double dealt = (friendly || !HasHealth) ? 0
                    : blast.Damage * (exposure * exposure + exposure) / 2 * (1 - Shield(t));
                // HitGap in milliseconds becomes ticks, rounded up and at least 1. At 20 ticks a
                // second, 500 ms gives 10999/1000 = 10 ticks and 30 ms gives 1 tick. A HitGap of
                // zero or less gives no gap.
                int gap = Defs.World.HitGap <= 0 ? 0 : Math.Max(1, (Defs.World.HitGap * this.TickRate + 999) / 1000);
                // A StruckAt of zero means the player was never struck, so their first hit is
                // never gapped.
                bool gapped = gap > 0 && t.StruckAt != 0 && this.Tick - t.StruckAt < (uint)gap;
                if (dealt > 0 && !gapped)
                {
                    t.StruckAt = this.Tick; t.Hurts++;
                    if (by != null && by != t) { t.LastHitBy = by; t.LastHitAt = this.Tick; }
                    t.Health = Math.Max(0, t.Health - dealt);
                    // A player beaten by their own blast is credited to nobody.
                    if (t.Health <= 0) Beaten(t, by != t ? by : null);
                }
                else if (by != null && by != t && !friendly) { t.LastHitBy = by; t.LastHitAt = this.Tick; }
                // The push runs from the centre to the player's eye height. A near-zero vector is
                // replaced by straight up, so the division stays finite.
                double rx = tx - cx, ry = ty + pe - cy, rz = tz - cz;
                double rd = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                if (rd < 1e-6) { rx = 0; ry = 1; rz = 0; rd = 1; }
                // Knockback scales with exposure, and a push of 0.01 or less is dropped.
                double knockMag = blast.Knockback * exposure;
                // Out is read again after the damage step, so the push follows the state left by
                // Beaten.
                if (knockMag > 0.01 && !t.State.Out)
                {
                    Knock k = Knock.Adding(Fix.From(rx / rd * knockMag), Fix.From(ry / rd * knockMag), Fix.From(rz / rd * knockMag));
                    this.Push(t, k);
                }
            }
            foreach (Animal a in animals.ToArray())
            {
                // Gone animals and carried animals are left out.
                if (a.Gone || a.Carrier != null) continue;
                double px = Fix.ToFloat(a.Motion.X), py = Fix.ToFloat(a.Motion.Y), pz = Fix.ToFloat(a.Motion.Z);
                double dist = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy) + (pz - cz) * (pz - cz));
                double rng = 2 * power;
                if (dist >= rng) continue;
                double hr = Fix.ToFloat(a.Def.HalfWidth), hh = Fix.ToFloat(a.Def.Height);
                int reaching = 0, total = 0;
                // The sample heights are clamped for short animals. With a height of 0.3 they are
                // 0.075, 0.15 and 0.2, so every point stays within the body.
                foreach (double dx in new[] { -hr, hr })
                foreach (double dz in new[] { -hr, hr })
                foreach (double dy in new[] { Math.Min(0.1, hh / 4), hh / 2, Math.Max(hh / 2, hh - 0.1) })
                {
                    total++;
                    if (Reaches(cx, cy, cz, px + dx, py + dy, pz + dz, true)) reaching++;
                }
                double frac = (1 - dist / rng) * reaching / total;
                if (frac <= 0) continue;
                // Animals take the same (f² + f)/2 share as players. No shield or friendliness is
                // applied in this loop.
                double curDmg = blast.Damage * (frac * frac + frac) / 2;
                // The push aims at seven eighths of the animal's height, and a push of 0.01 or
                // less becomes an empty Knock.
                double ax2 = px - cx, ay2 = py + hh * 7 / 8 - cy, az2 = pz - cz;
                double ad = Math.Sqrt(ax2 * ax2 + ay2 * ay2 + az2 * az2);
                if (ad < 1e-6) { ax2 = 0; ay2 = 1; az2 = 0; ad = 1; }
                double km = blast.Knockback * frac;
                Knock kv = km > 0.01 ? Knock.Adding(Fix.From(ax2 / ad * km), Fix.From(ay2 / ad * km), Fix.From(az2 / ad * km)) : default(Knock);
                HitAnimal(a, by, null, curDmg, kv, false, out _);
            }
            // Blocks are searched in a cube reaching ceil(power) cells around the blast's cell. A
            // block is kept when it is non-empty and its centre lies within power. Power 2.5
            // searches 3 cells each way, which is a 7x7x7 cube.
            int n = (int) Math.Ceiling(power);
            int ax = (int) Math.Floor(cx), ay = (int) Math.Floor(cy), az = (int) Math.Floor(cz);
            var cells = new List<(double dist, Cell cell)>();
            for (int y = ay - n; y <= ay + n; y++)
            for (int z = az - n; z <= az + n; z++)
            for (int x = ax - n; x <= ax + n; x++)
            {
                if (!World.Inside(x, y, z) || World.Get(x, y, z) == 0) continue;
                double dx = x + 0.5 - cx, dy = y + 0.5 - cy, dz = z + 0.5 - cz;
                double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (dist > power) continue;
                cells.Add((dist, new Cell(x, y, z)));
            }
            // Nearest cells come first, and ties go by Y, then Z, then X. This makes the same
            // blast always choose the same cells when MostBrokenABlast cuts the list short.
            cells.Sort((a, b) => a.dist != b.dist ? a.dist.CompareTo(b.dist)
                : a.cell.Y != b.cell.Y ? a.cell.Y.CompareTo(b.cell.Y)
                : a.cell.Z != b.cell.Z ? a.cell.Z.CompareTo(b.cell.Z)
                : a.cell.X.CompareTo(b.cell.X));
            var broken = new List<Cell>();
            int lit = 0;
            foreach (var hit in cells)
            {
                Cell c = hit.cell;
                if (broken.Count >= MostBrokenABlast) break;
                if (!Breaks(c) || !Reaches(cx, cy, cz, c.X + .5, c.Y + .5, c.Z + .5, false)) continue;
                BlockDef bd = Defs.Block(this.World.Get(c));
                // A bomb block within eight links of the chain is lit with a 500 ms fuse instead
                // of being broken, and one already burning is skipped. If Light refuses, or the
                // chain is at 8, the bomb block is broken without going off.
                if (bd.FuseMs > 0 && bd.Explode != null && chain < 8)
                {
                    if (bombs.Exists(b => b.Cell == c)) continue;
                    if (Light(c, this.World.Get(c), by, chain + 1, 500)) { lit++; continue; }
                }
                broken.Add(c);
            }
            // Cells are cleared only after the whole list is chosen, so the Reaches checks above
            // see the blocks as they stood before the blast.
            foreach (Cell c in broken)
                if (this.World.Get(c) != 0)
                {
                    this.World.Clear(c);
                    Record(new BlockOp { Cell = c, By = 255 });
                }
            // Breaking can leave blocks unsupported, so Edits.Collapse runs and each cell it
            // returns is recorded. The settle flag then asks Settle to drop loose things.
            if (broken.Count > 0)
            {
                foreach (Cell c in Edits.Collapse(this.World))
                    Record(new BlockOp { Cell = c, By = 255 });
                settle = true;
            }
            BlastNews bn = default(BlastNews);
            bn.X = fx; bn.Y = fy; bn.Z = fz; bn.Power = power;
            foreach (Session s in sessions) SendBlast(s, in bn);
            log.Info("[" + this.Id + "] an explosion of power " + power.ToString("0.#")
                + " at (" + cx.ToString("0.0") + ", " + cy.ToString("0.0") + ", " + cz.ToString("0.0") + ")"
                + (by != null ? " by " + by.Name : "") + ": " + broken.Count + " blocks, " + lit + " bombs lit, " + count + " players reached");
            // Exploded listeners get the same counts that are logged, plus the chain depth and the
            // attacker.
            if (Exploded != null)
                Exploded(new BlastReport { X = fx, Y = fy, Z = fz, Power = power,
                    Broken = broken.Count, Lit = lit, Reached = count, Chain = chain, By = by });
            Dispatch();
        }

        /// <summary>Lights the block at <paramref name="c"/> so it blows up once its fuse has burned; false when too many bombs already burn.</summary>
        bool Light(Cell c, ushort block, Session by, int chain, int fuseMs)
        {
            // The MostLitBombs limit is checked before anything is stored, so a refused bomb
            // leaves nothing behind.
            if (bombs.Count >= MostLitBombs) return false;
            // The fuse in milliseconds becomes ticks added to now, and the Fuse op carries that
            // tick along with the cell.
            var lit = new LitBomb { Cell = c, Block = block, GoesAt = this.Tick + (uint) ItemDef.Ticks(fuseMs, this.TickRate), By = by, Chain = chain };
            bombs.Add(lit);
            Record(new BlockOp { Kind = OpKind.Fuse, Cell = c, GoesAt = lit.GoesAt, By = 255 });
            return true;
        }

        /// <summary>Blows up the bombs whose fuse has run out, soonest first.</summary>
        void Bombs()
        {
            if (bombs.Count == 0) return;
            // Sorting by fuse end lets the scan stop at the first bomb that is not yet due.
            bombs.Sort((a, b) => a.GoesAt.CompareTo(b.GoesAt));
            for (int i = 0; i < bombs.Count; i++)
            {
                LitBomb b = bombs[i];
                if (this.Tick < b.GoesAt) break;
                // A bomb whose cell no longer holds its block is dropped, and i-- keeps the index
                // on the next bomb.
                if (this.World.Get(b.Cell) != b.Block) { bombs.RemoveAt(i--); continue; }
                // Outside play, a due bomb stays in the list and can go off once play resumes.
                if (this.Phase != MatchPhase.Playing) continue;
                // When MayBlast refuses, the scan stops and the due bombs wait for a later run.
                if (!MayBlast()) break;
                bombs.RemoveAt(i--);
                // The bomb's own block is cleared and recorded before it blows, so the blast does
                // not find it among the cells to break.
                this.World.Clear(b.Cell);
                Record(new BlockOp { Cell = b.Cell, By = 255 });
                Blast blast = Defs.Block(b.Block).Explode;
                // A block without an Explode is removed with no blast.
                if (blast == null) continue;
                Blow(Fix.MiddleOf(b.Cell.X), Fix.MiddleOf(b.Cell.Y), Fix.MiddleOf(b.Cell.Z), blast, b.By, b.Chain);
                // Blow can append bombs through Light, so the list is sorted again and the scan
                // restarts: i becomes 0 after the increment.
                i = -1;
                bombs.Sort((x, y) => x.GoesAt.CompareTo(y.GoesAt));
            }
        }

        /// <summary>Lights a bomb block <paramref name="s"/> placed on <paramref name="c"/> while the match is running.</summary>
        void Placed(Session s, Cell c, ushort block)
        {
            BlockDef def = Defs.Block(block);
            // Only bomb blocks placed during play are lit, each starting a chain at 0 with its own
            // fuse.
            if (def.FuseMs > 0 && def.Explode != null && this.Phase == MatchPhase.Playing)
                Light(c, block, s, 0, def.FuseMs);
        }

        /// <summary>Throws item <paramref name="id"/> from <paramref name="s"/> the way <paramref name="input"/> aims.</summary>
        void Throw(Session s, in PlayerInput input, uint seq, byte id)
        {
            ItemDef item = Defs.Item(id);
            if (item == null || this.Phase != MatchPhase.Playing) return;
            // When 32 or more thrown items are flying, the first thrown one in the list is ended
            // before the new one joins. The MostArrows limit then ends the first arrow of any
            // kind.
            int flying = 0;
            foreach (Arrow other in arrows)
                if (other.Bow.Kind == ItemKind.Throw) flying++;
            if (flying >= 32)
                End(arrows.Find(x => x.Bow.Kind == ItemKind.Throw), ArrowEnd.Gone, (Session) null);
            if (arrows.Count >= MostArrows)
                End(arrows[0], ArrowEnd.Gone, (Session) null);
            // Ids wrap from the largest value back to 1, so 0 is never used.
            if (++nextArrow == 0) nextArrow = 1;
            // The flight is launched from the thrower's motion along the input's yaw and pitch at
            // the item's speed, and Spread is then applied. Born is SeenAt times 16, rounded.
            var a = new Arrow
            {
                Id = nextArrow, Shooter = s, Bow = item, Power = Fix.One, Seq = seq,
                Flight = Spread(Combat.Launch(ref s.State.Motion, input.Move.Yaw, input.Pitch, item.Speed, Fix.One, Defs.Tuning), item, Fix.One, seq, s),
                Born = (uint) Math.Round(SeenAt(in input) * 16)
            };
            arrows.Add(a);
            ArrowNews news = default(ArrowNews);
            news.Kind = ArrowNewsKind.Shot;
            news.Id = a.Id;
            news.Shooter = s.Id;
            news.Item = item.Id;
            news.Born = a.Born;
            news.Flight = a.Flight;
            Tell(in news);
            Say(s.Name + " threw " + item.Name);
        }

        /// <summary>Lays the trail of <paramref name="a"/> along its flight from <paramref name="from"/> to <paramref name="to"/> in one tick.</summary>
        void Lay(Arrow a, in Flight from, in Flight to)
        {
            ItemDef kind = a.Bow;
            // No trail is laid for an item without one, once TrailLength blocks are down, outside
            // play, or when the world disallows building.
            if (kind.Trail == 0 || a.Laid >= kind.TrailLength || this.Phase != MatchPhase.Playing || !Defs.World.Building) return;
            long dX = to.X - from.X, dY = to.Y - from.Y, dZ = to.Z - from.Z;
            // The step count is the longest axis move divided by 16384, plus one: a move of 40000
            // gives 2 + 1 = 3 steps. Because i starts at 1, the start point is never sampled and
            // the end point always is.
            int steps = (int) (Math.Max(Math.Abs(dX), Math.Max(Math.Abs(dY), Math.Abs(dZ))) / 16384L) + 1;
            // A shooter who has left the match lays blocks with team -1.
            int team = a.Shooter != null && sessions.Contains(a.Shooter) ? a.Shooter.Team : -1;
            for (int i = 1; i <= steps && a.Laid < kind.TrailLength && trailThisTick < MostTrailATick; i++)
            {
                // A block below where the arrow was, so what it leaves is a floor to walk on rather than a wall at shoulder height.
                var c = new Cell(Fix.Cell((int) (from.X + dX * i / steps)), Fix.Cell((int) (from.Y + dY * i / steps)) - 2, Fix.Cell((int) (from.Z + dZ * i / steps)));
                // Repeated hits on the same cell are skipped, and LastLaid carries across ticks.
                if (c == a.LastLaid) continue;
                a.LastLaid = c;
                if (Edits.CanPlace(this.World, c, kind.Trail, team) != EditResult.Ok) continue;
                bool under = false;
                // A cell touching any player in play is skipped, so the trail is never placed
                // inside a player.
                foreach (Session s in sessions)
                    if (!s.State.Out && Motion.Touches(in s.State.Motion, Defs.Tuning, c)) { under = true; break; }
                if (under) continue;
                this.World.Place(c, (ulong) kind.Trail);
                Record(new BlockOp { Cell = c, Value = this.World.Value(c), Placed = true, By = 255 });
                a.Laid++;
                // Each block counts toward this arrow's TrailLength and toward the MostTrailATick
                // limit shared by all arrows in the tick.
                trailThisTick++;
            }
        }

        /// <summary>An arrow came down at <paramref name="at"/> of its tick, on <paramref name="met"/> if it hit a player.</summary>
        void Landed(Arrow a, Session met, double at)
        {
            ItemDef item = a.Bow;
            Session thrower = a.Shooter != null && sessions.Contains(a.Shooter) ? a.Shooter : null;
            if (this.Phase != MatchPhase.Playing) return;
            // Explosive items blow at the flight point with a fresh chain. They return whether or
            // not MayBlast allowed the blast, so they neither hit a player nor announce a landing.
            if (item.Explode != null)
            { if (MayBlast()) Blow(a.Flight.X, a.Flight.Y, a.Flight.Z, item.Explode, thrower, 0); return; }
            if (met != null)
            {
                if (item.Damage > 0 || item.Knockback > 0)
                {
                    long hitX, feetY, hitZ;
                    Where(met, at, out hitX, out feetY, out hitZ);
                    // The push runs on X and Z from the thrower to the hit point. With no thrower,
                    // it follows the arrow's own horizontal velocity.
                    long kx = thrower != null ? hitX - thrower.State.Motion.X : a.Flight.VX;
                    long kz = thrower != null ? hitZ - thrower.State.Motion.Z : a.Flight.VZ;
                    // The thrower's Damage stat scales the item damage, and without a thrower the
                    // damage is used as it is.
                    double part = item.Damage * (thrower != null ? StatOf(thrower, Stat.Damage) : 1);
                    Knock blow = Combat.Hit(kx, kz, item.Knockback, false, 0);
                    bool landed;
                    double dealt = Hit(met, thrower, item, part, blow, out landed, a.ByAnimal, Fix.One, false, 0L, 0L);
                    if (Struck != null)
                        Struck(new Strike { By = a.Shooter, Target = met, Seq = a.Seq, Tick = this.Tick, Arrow = true, Amount = dealt, InGap = !landed, ShotBy = a.ByAnimal });
                }
            }
            // Trail items stop here, and so do items whose shooter has left. A landing with no
            // shooter at all is still announced.
            if (item.Trail != 0 || thrower == null && a.Shooter != null) return;
            var cell = new Cell(Fix.Cell(a.Flight.X), Fix.Cell(a.Flight.Y), Fix.Cell(a.Flight.Z));
            Say(thrower != null ? thrower.Name + "'s " + item.Name + " landed at " + cell
                : "a " + item.Name + " nobody threw landed at " + cell);
            Raise("land", () => this.Mod.Landed((IMatch) this, thrower, item, cell));
            Dispatch();
        }

        /// <summary>Moves <paramref name="s"/> to (<paramref name="x"/>,<paramref name="y"/>,<paramref name="z"/>), nudged to a nearby place that fits so it is never inside a block.</summary>
        public void MovePlayer(Session s, long x, long y, long z)
        {
            // Moves are spaced a quarter second apart in ticks, at least one tick: at 20 ticks a
            // second that is 5 ticks.
            int asked = Math.Max(1, (int) Math.Round(this.TickRate / 4d));
            if (s.MovedAt != 0 && this.Tick - s.MovedAt < (uint) asked)
                throw new InvalidOperationException("a player can be moved at most 4 times a second");
            if (s.State.Out) throw new InvalidOperationException("the player is out of play: bring them back with p:spawn");
            // A finished match ignores the move quietly, but only after the rate and Out checks
            // have passed.
            if (this.Phase == MatchPhase.Over) return;
            // X and Z are kept HalfWidth + 1024 inside the world's sides, and Y between the floor
            // and two cells below the top.
            int side = Defs.Tuning.HalfWidth + 1024;
            x = Math.Max(side, Math.Min(Fix.Of(this.World.SizeX) - side, x));
            z = Math.Max(side, Math.Min(Fix.Of(this.World.SizeZ) - side, z));
            y = Math.Max(0, Math.Min(Fix.Of(this.World.SizeY - 2), y));
            bool found = false;
            long bx = x, by = y, bz = z;
            // At each height from 0 to 2 cells up, the spot itself is tried, then one cell along
            // +X, -X, +Z and -Z. The first spot Player.Fits accepts wins, so a sideways spot at
            // the same height beats a higher one.
            for (int up = 0; up <= 2 && !found; up++)
            {
                foreach (var off in new (int, int)[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    long tx = x + off.Item1 * Fix.One, ty = y + up * Fix.One, tz = z + off.Item2 * Fix.One;
                    if (tx < side || tz < side || tx > Fix.Of(this.World.SizeX) - side || tz > Fix.Of(this.World.SizeZ) - side) continue;
                    if (!Player.Fits(this.World, tx, ty, tz)) continue;
                    bx = tx; by = ty; bz = tz; found = true;
                    break;
                }
            }
            if (!found) throw new InvalidOperationException("there is no room for the player there");
            // MovedAt is at least 1, so zero keeps meaning the player was never moved.
            s.MovedAt = Math.Max(1, this.Tick);
            s.State.MoveX = bx; s.State.MoveY = by; s.State.MoveZ = bz;
            // The move is stored, not applied here. MoveAtSeq becomes LastSeq plus Lead(s) unless
            // a value still ahead of LastSeq is set, so a second quick move keeps the earlier
            // sequence.
            if (s.State.MoveAtSeq == 0 || s.State.MoveAtSeq <= s.LastSeq) s.State.MoveAtSeq = s.LastSeq + (uint) Lead(s);
            Say(s.Name + " is moved to (" + Fix.ToFloat(bx).ToString("0.0") + ", " + Fix.ToFloat(by).ToString("0.0") + ", " + Fix.ToFloat(bz).ToString("0.0") + ")");
        }

        /// <summary>Drops every thing no longer standing on a solid block to the ground below it, or takes it away when there is none.</summary>
        void Settle()
        {
            // The flag is cleared first, so a blast that happens later sets it again.
            settle = false;
            // A copy is walked because Remove changes things. Carried things and things already
            // removed are skipped.
            foreach (Thing t in things.ToArray())
            {
                if (t.State.Carried || !things.Contains(t)) continue;
                int cellX = Fix.Cell(t.State.X), cellZ = Fix.Cell(t.State.Z);
                if (this.World.Solid(cellX, Fix.Cell(t.State.Y - 1), cellZ)) continue;
                long ground;
                // A thing drops to the height Ground reports when that height is below it;
                // otherwise the thing is removed.
                if (Ground(t.State.X, t.State.Y, t.State.Z, out ground) && ground < t.State.Y)
                { t.State.Y = ground; Changed(t); continue; }
                // The name comes from the thing's kind when Kind is 0 or more, and otherwise from
                // its item, which may be null.
                Say((t.State.Kind >= 0 ? Defs.Things[t.State.Kind].Name : Defs.Item(t.State.Item)?.Name) + " fell into the void");
                Remove(t);
            }
        }

        /// <summary>The aimed effects lasting now.</summary>
        public IReadOnlyList<AimedLasting> AimedEffects { get { return this.aimedEffects; } }

        public int Sweeps { get; private set; }

        void IBreathMatch.AimEffect(int kind, BreathAim from, BreathAim toward, double seconds)
        {
            // Both the interface call and the public call run the same checks.
            this.AimEffect(kind, from, toward, seconds);
        }

        public void AimEffect(int kind, BreathAim from, BreathAim toward, double seconds)
        {
            if (kind < 0 || kind >= this.Defs.Effects.Count)
                throw new ArgumentException(this.Defs.Effects.Count == 0 ? "this game defines no effects" : "there is no effect " + kind);
            // The duration, 0.1 to 10 seconds, is checked before anything is stored, so bad input
            // leaves the match unchanged.
            if (double.IsNaN(seconds) || seconds < 0.1 || seconds > 10)
                throw new ArgumentException("an aimed effect lasts " + Words(0.1) + " to " + Words(10)
                    + " seconds, not " + Words(seconds));
            var a = new AimedLasting { Kind = kind };
            if (from.Ahead)
                throw new ArgumentException("an aimed effect is born at a player, an animal or a place: ahead is only where it may be aimed");
            // A player origin must be in the match and in play, and an animal origin must be in
            // this room and not gone; any other origin is copied as a place.
            if (from.Player != null) a.FromPlayer = InPlay(from.Player, "rides on");
            else if (from.Animal != null) a.FromAnimal = Here(from.Animal, "rides on");
            else { a.FromX = from.X; a.FromY = from.Y; a.FromZ = from.Z; }
            if (toward.Ahead)
            {
                if (from.IsPlace) throw new ArgumentException("an effect from a place cannot be aimed ahead: a place faces no way. Aim it at a player, an animal or a place");
                a.Ahead = true;
            }
            else if (toward.Player != null) a.TowardPlayer = InPlay(toward.Player, "is aimed at");
            else if (toward.Animal != null) a.TowardAnimal = Here(toward.Animal, "is aimed at");
            else { a.TowardX = toward.X; a.TowardY = toward.Y; a.TowardZ = toward.Z; }
            // Hitting the MostAimedEffects limit throws, while the rate limit below drops the
            // effect silently.
            if (this.aimedEffects.Count >= MostAimedEffects)
                throw new InvalidOperationException("at most 16 aimed effects last at once in a match, and " + this.aimedEffects.Count + " do: let one end first (fire shorter ones, or fewer)");
            // The count window restarts once TickRate ticks, one second, have passed. Past 8
            // effects in a window, calls return without storing anything, yet each of those calls
            // still raises the count.
            if (this.Tick - this.effectsSince >= (uint) this.TickRate)
            {
                this.effectsSince = this.Tick;
                this.effectsCounted = 0;
            }
            if (++this.effectsCounted > 8) return;
            this.EffectsPlayed++;
            // Serials are bytes that skip 0 and skip any serial still in use.
            do { this.lastAimed = (byte) (this.lastAimed + 1); if (this.lastAimed == 0) this.lastAimed = 1; }
            while (this.aimedEffects.Exists(x => x.Serial == this.lastAimed));
            a.Serial = this.lastAimed;
            a.Began = this.Tick;
            // The end tick is seconds times TickRate, rounded and at least 1: 0.1 s at 20 ticks a
            // second is 2 ticks, and 2.5 s is 50.
            a.Ends = this.Tick + (uint) Math.Max(1, Math.Round(seconds * this.TickRate));
            this.aimedEffects.Add(a);
            foreach (Session s in this.sessions)
            {
                EffectNews news;
                // Each viewer gets their own news, because NewsFor may hide the effect or rewrite
                // it for that viewer.
                if (!s.Welcomed || s.Peer == null || !NewsFor(s, a, seconds, out news)) continue;
                SendAimed(s, in news);
            }
            Say("aimed effect " + this.Defs.Effects[kind].Name + " for " + Words(seconds) + " s");
        }

        /// <summary>
        /// Invariant culture with at most two decimals: 1.5 prints as 1.5 and 2.0 prints as 2.
        /// </summary>
        static string Words(double v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }

        Session InPlay(IMatchPlayer p, string what)
        {
            // Only a Session still in this room and in play is accepted, and the exception names
            // what the effect does with that player.
            Session s = p as Session;
            if (s == null || !sessions.Contains(s)) throw new InvalidOperationException("the player it " + what + " is no longer in the match");
            if (s.State.Out) throw new InvalidOperationException("the player it " + what + " is out of play");
            return s;
        }

        Animal Here(IMatchAnimal animal, string what)
        {
            var a = animal as Animal;
            if (a == null || a.Gone || a.Room != this) throw new InvalidOperationException("the animal it " + what + " is no longer in the match");
            return a;
        }

        /// <summary>What <paramref name="viewer"/> is told of <paramref name="a"/>: nothing when it rides on a player they cannot see, and aimed at a place when it is aimed at a player they cannot see.</summary>
        bool NewsFor(Session viewer, AimedLasting a, double seconds, out EffectNews news)
        {
            // Seconds is sent no lower than 0.1.
            news = new EffectNews { Kind = a.Kind, Seconds = (float) Math.Max(0.1, seconds), Aimed = true,
                Serial = a.Serial };
            if (a.FromPlayer != null)
            {
                // A player always sees effects riding on themselves, while other viewers need
                // Sees.
                if (a.FromPlayer != viewer && !Sees(viewer, a.FromPlayer)) return false;
                news.From = EffectAim.AtPlayer(a.FromPlayer.Id);
                (news.X, news.Y, news.Z) = Fixed(MouthOf(a.FromPlayer));
            }
            else if (a.FromAnimal != null)
            {
                // Effects riding on an animal are told to every viewer.
                news.From = EffectAim.AtAnimal(a.FromAnimal.Id);
                (news.X, news.Y, news.Z) = Fixed(MouthOf(a.FromAnimal));
            }
            else
            {
                news.From = EffectAim.AtPlace(a.FromX, a.FromY, a.FromZ);
                news.X = a.FromX; news.Y = a.FromY; news.Z = a.FromZ;
            }
            // An effect aimed at a player the viewer cannot see is sent as aimed at that player's
            // middle, as a place, so the viewer learns where but not who.
            if (a.Ahead) news.Toward = EffectAim.Ahead;
            else if (a.TowardPlayer != null)
                news.Toward = a.TowardPlayer == viewer || Sees(viewer, a.TowardPlayer)
                    ? EffectAim.AtPlayer(a.TowardPlayer.Id) : AtPlace(this.MiddleOf(a.TowardPlayer));
            else if (a.TowardAnimal != null) news.Toward = EffectAim.AtAnimal(a.TowardAnimal.Id);
            else news.Toward = EffectAim.AtPlace(a.TowardX, a.TowardY, a.TowardZ);
            return true;
        }

        static (int, int, int) Fixed((double X, double Y, double Z) p)
        {
            // Each coordinate is multiplied by 65536 and rounded: 1.5 becomes 98304 and -0.25
            // becomes -16384.
            return ((int) Math.Round(p.X * 65536d), (int) Math.Round(p.Y * 65536d), (int) Math.Round(p.Z * 65536d));
        }

        static EffectAim AtPlace((double X, double Y, double Z) p)
        {
            (int x, int y, int z) = Fixed(p);
            return EffectAim.AtPlace(x, y, z);
        }
    }
}
