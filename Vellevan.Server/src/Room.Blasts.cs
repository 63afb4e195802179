/*
 * Each player's attribute totals are computed here from their character, their own adjustments,
 * timed boosts, team bonuses and items. Every change to those sources runs ApplyStats and then
 * HearAttributes, which recomputes the totals, caps most health and raises an "attribute" event
 * for each value that moved. The same partial class also restores saved atlas fog and markers,
 * pushes and kicks animals, keeps up to four screen bars per list, and limits explosions. Explode
 * checks the blast numbers and the rate limit before handing off to Blow, and Reaches traces a ray
 * through cells to decide what a blast can get to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Server
{
    public sealed partial class Room
    {
        /// <summary>
        /// Bounds the input to ChangeAttribute, and every total from AttributesOf is clamped to
        /// plus or minus this value.
        /// </summary>
        private const double MostAttribute = 1000d;
        private const double MostTeamChange = 2000d;
        /// <summary>
        /// Stat index handed to Attrs.Number to derive a player's most health.
        /// </summary>
        private const int MostHealthStat = 15;
        private const int MostSlotLength = 24;
        private const int MostBars = 4;
        /// <summary>
        /// MayBlast compares these two limits against blastsThisTick and the timestamps queued in
        /// blastTicks.
        /// </summary>
        private const int MostBlastsPerTick = 4;
        private const int MostBlastsPerSecond = 16;
        private const double MostPower = 8d;
        private const double MostDamage = 100d;
        private const double MostKnockback = 40d;
        /// <summary>
        /// Spacing in blocks between samples along a ray in Reaches, so a ray one block long is cut
        /// into four steps.
        /// </summary>
        private const double RayStep = 0.25;

        /// <summary>
        /// Rebuilds fog for each key, the shared fog and all markers from a save. Anything that no
        /// longer matches the current definitions or overflows a cap is dropped without error.
        /// </summary>
        private void RestoreAtlas(SaveAtlas a)
        {
            if (a == null || Defs.Atlas == null) return;
            foreach (var fog in a.Fogs)
            {
                AtlasSeen seen = new AtlasSeen();
                foreach (var chunk in fog.Item2) seen.Take(chunk.Item1, chunk.Item2);
                fogs[fog.Item1] = seen;
            }
            foreach (var chunk in a.ForAll) fogForAll.Take(chunk.Item1, chunk.Item2);
            foreach (var party in a.Markers)
            {
                // Party markers are skipped when their icon is no longer one of the atlas icons.
                if (Array.IndexOf(Defs.Atlas.Icons, party.Item3.Icon) < 0) continue;
                List<ValueTuple<AtlasMarker, string>> list;
                if (!partyMarkers.TryGetValue(party.Item1, out list)) partyMarkers[party.Item1] = list = new List<ValueTuple<AtlasMarker, string>>();
                // Each party keeps at most 32 markers, and any beyond that are discarded.
                if (list.Count < 32) list.Add(new ValueTuple<AtlasMarker, string>(party.Item3, party.Item2));
            }
            foreach (var game in a.GameMarkers)
            {
                // A negative index means the saved text is unknown, so that marker is skipped.
                int text = Defs.TextIndex(game.Item3);
                if (text < 0) continue;
                AtlasMarker marker = game.Item4;
                marker.Text = text;
                marker.Owner = 255;
                // An empty player key puts the marker in the room-wide list. Any other key files
                // it under that player, and each list holds at most 64.
                if (game.Item1.Length == 0)
                {
                    if (gameMarkers.Count < 64) gameMarkers.Add(new ValueTuple<string, AtlasMarker>(game.Item2, marker));
                }
                else
                {
                    List<ValueTuple<string, AtlasMarker>> list;
                    if (!playerMarkers.TryGetValue(game.Item1, out list)) playerMarkers[game.Item1] = list = new List<ValueTuple<string, AtlasMarker>>();
                    if (list.Count < 64) list.Add(new ValueTuple<string, AtlasMarker>(game.Item2, marker));
                }
            }
            // Max keeps the marker counter from moving backwards, so ids already handed out are
            // not reused.
            nextMarker = Math.Max(nextMarker, a.NextMarker);
        }

        private AttributeRules Attrs { get { return Defs.Attributes; } }

        /// <summary>
        /// Totals are built in a fixed order: character or rule start, own adjustment, unexpired
        /// timed boosts, team bonus, hotbar items, worn and off-hand items, then equipped items,
        /// and the result is clamped. For example, a start of 10 with own 5 and a live timed +3
        /// gives 18.
        /// </summary>
        public double[] AttributesOf(Session s)
        {
            AttributeRules rules = Attrs;
            double[] values = new double[rules.Names.Length];
            if (values.Length == 0) return values;
            // A character index out of range gives null, so every start then comes from the rule
            // defaults.
            CharacterDef character = s.Character >= 0 && s.Character < Defs.CharacterDefs.Count ? Defs.CharacterDefs[s.Character] : null;
            for (int i = 0; i < values.Length; i++)
            {
                // A NaN in the character's own array means that attribute falls back to the rule's
                // start value.
                double start = character != null && i < character.Attributes.Length && !double.IsNaN(character.Attributes[i]) ? character.Attributes[i] : rules.Starts[i];
                values[i] = start + (s.AttributeOwn != null ? s.AttributeOwn[i] : 0d);
            }
            foreach (ValueTuple<int, double, uint> timed in s.AttributeTimed)
            {
                // An entry counts only while its end tick is still ahead of Tick. Entries are not
                // removed here, and indices past the attribute count are ignored.
                if (timed.Item3 > Tick && timed.Item1 < values.Length) values[timed.Item1] += timed.Item2;
            }
            if (teamAttributes != null && s.Team >= 0 && s.Team < teamAttributes.Length && teamAttributes[s.Team] != null)
            {
                for (int i = 0; i < values.Length; i++) values[i] += teamAttributes[s.Team][i];
            }
            Hotbar hotbar = s.State.Hotbar;
            if (hotbar != null)
            {
                for (int slot = 0; slot < hotbar.Size; slot++)
                {
                    ItemDef item = Defs.Item(hotbar.Item(slot));
                    if (item == null || item.Attributes.Length == 0) continue;
                    // Carried items count from any slot. Held items count only in the slot the
                    // player is holding.
                    if (item.When == ItemWhen.Carried || (item.When == ItemWhen.Held && slot == s.State.Held))
                    {
                        for (int i = 0; i < values.Length && i < item.Attributes.Length; i++) values[i] += item.Attributes[i];
                    }
                }
            }
            // The worn and off-hand ids add their attributes only when the item is defined as
            // Worn.
            foreach (byte id in new byte[] { s.State.Worn, s.State.OffHand })
            {
                ItemDef item = Defs.Item(id);
                if (item == null || item.When != ItemWhen.Worn) continue;
                for (int i = 0; i < values.Length && i < item.Attributes.Length; i++) values[i] += item.Attributes[i];
            }
            foreach (ItemDef item in EquippedDefs(s))
            {
                if (!CountsWorn(item)) continue;
                for (int i = 0; i < values.Length && i < item.Attributes.Length; i++) values[i] += item.Attributes[i];
            }
            // Clamping happens last, so a sum of 1200 is returned as 1000.
            for (int i = 0; i < values.Length; i++) values[i] = Math.Max(-MostAttribute, Math.Min(MostAttribute, values[i]));
            return values;
        }

        public double AttributeOf(Session s, string name)
        {
            int index = Array.IndexOf(Attrs.Names, name);
            if (index < 0) throw new ArgumentException("the level has no attribute \"" + name + "\"");
            return AttributesOf(s)[index];
        }

        /// <summary>
        /// With set, own is moved by the gap between x and the current total, so the total lands on
        /// x. For example, a total of 12 set to 20 adds 8 to own. Without set, x is added straight
        /// to own. Either way x must be inside the attribute range.
        /// </summary>
        public void ChangeAttribute(Session s, string name, double x, bool set)
        {
            int index = Array.IndexOf(Attrs.Names, name);
            if (index < 0) throw new ArgumentException("the level has no attribute \"" + name + "\"");
            if (double.IsNaN(x) || x < -MostAttribute || x > MostAttribute) throw new ArgumentException(string.Format("an attribute is {0} to {1}, not {2}", -MostAttribute, MostAttribute, x));
            // Created on first use with one slot per attribute name, matching the index used
            // below.
            if (s.AttributeOwn == null) s.AttributeOwn = new double[Attrs.Names.Length];
            if (set) s.AttributeOwn[index] += x - AttributesOf(s)[index];
            else s.AttributeOwn[index] += x;
            ApplyStats(s, false);
            HearAttributes(s);
        }

        /// <summary>
        /// A new timed boost replaces any earlier one on the same attribute, so boosts do not
        /// stack. Seconds are rounded to ticks with a minimum of one: 1.5 seconds at 20 ticks a
        /// second gives 30 ticks.
        /// </summary>
        public void AttributeFor(Session s, string name, double x, double seconds)
        {
            int index = Array.IndexOf(Attrs.Names, name);
            if (index < 0) throw new ArgumentException("the level has no attribute \"" + name + "\"");
            s.AttributeTimed.RemoveAll(delegate(ValueTuple<int, double, uint> t) { return t.Item1 == index; });
            s.AttributeTimed.Add(new ValueTuple<int, double, uint>(index, x, Tick + (uint)Math.Max(1d, Math.Round(seconds * TickRate))));
            timedCount++;
            ApplyStats(s, false);
            HearAttributes(s);
        }

        /// <summary>
        /// The team table and the team's row are created on first use. Afterwards every session on
        /// that team is recomputed and heard.
        /// </summary>
        public void AddTeamAttribute(int team, string name, double x)
        {
            int index = Array.IndexOf(Attrs.Names, name);
            if (index < 0) throw new ArgumentException("the level has no attribute \"" + name + "\"");
            if (team < 0 || team >= Lobby.Teams.Length) throw new ArgumentException(string.Format("there is no team {0}", team));
            if (double.IsNaN(x) || Math.Abs(x) > MostTeamChange) throw new ArgumentException(string.Format("an attribute changes by at most {0}, not {1}", MostTeamChange, x));
            if (teamAttributes == null) teamAttributes = new double[Lobby.Teams.Length][];
            if (teamAttributes[team] == null) teamAttributes[team] = new double[Attrs.Names.Length];
            teamAttributes[team][index] += x;
            foreach (Session member in sessions)
            {
                if (member.Team != team) continue;
                ApplyStats(member, false);
                HearAttributes(member);
            }
        }

        public void GivePoints(Session s, int n)
        {
            // Points are clamped to 0 through 1000, and nothing is marked dirty when the value
            // does not change.
            int points = Math.Max(0, Math.Min(1000, s.Points + n));
            if (points == s.Points) return;
            s.Points = points;
            s.OwnDirty = true;
        }

        /// <summary>
        /// Spending needs an attribute sheet, a valid index and a point, and the mod may refuse.
        /// Points are checked again after the mod call in case it changed them; one point then buys
        /// +1.
        /// </summary>
        public void Spend(Session s, int i)
        {
            if (!Attrs.Sheet || i < 0 || i >= Attrs.Names.Length || s.Points <= 0) return;
            if (!Mod.Spending(this, s, Attrs.Names[i])) return;
            if (s.Points <= 0) return;
            s.Points--;
            s.OwnDirty = true;
            ChangeAttribute(s, Attrs.Names[i], 1d, false);
        }

        public OwnView OwnOf(Session s)
        {
            // The own view is rebuilt lazily, only when something has marked it dirty since the
            // last read.
            if (s.OwnDirty) RebuildOwn(s);
            return s.Own;
        }

        /// <summary>
        /// Sends the raw totals plus 16 derived numbers from Attrs.Number. Numbers the rules do not
        /// define become NaN.
        /// </summary>
        private void OwnSheet(Session s, OwnView o)
        {
            if (!Attrs.Sheet || !Attrs.Any) return;
            double[] values = AttributesOf(s);
            o.Attributes = new float[values.Length];
            for (int i = 0; i < values.Length; i++) o.Attributes[i] = (float)values[i];
            o.Made = new float[16];
            for (int i = 0; i < o.Made.Length; i++)
            {
                double? number = Attrs.Number(i, values);
                o.Made[i] = number.HasValue ? (float)number.Value : float.NaN;
            }
            o.Points = s.Points;
        }

        private double? AttributeNumber(Session s, Stat stat)
        {
            if (!Attrs.Any) return null;
            return Attrs.Number((int)stat, AttributesOf(s));
        }

        private void MostHealthOf(Session s, double[] attributes)
        {
            if (Attrs.MostHealth == null || !HasHealth) return;
            double? number = Attrs.Number(MostHealthStat, attributes);
            // The derived number is rounded and clamped to 1 through MostMaxHealth, and with no
            // number the current most is kept. For example, 37.6 becomes 38, and health above the
            // new most is lowered to match.
            double most = Math.Max(1d, Math.Min(MostMaxHealth, Math.Round(number ?? s.MostHealth)));
            if (most == s.MostHealth) return;
            s.MostHealth = most;
            if (s.Health > most) s.Health = most;
        }

        /// <summary>
        /// The first call only stores the totals as a baseline and raises no events. Later calls
        /// compare each value with that baseline, update it and raise one event per changed
        /// attribute with the new and old values.
        /// </summary>
        private void HearAttributes(Session s)
        {
            if (!Attrs.Any) return;
            double[] values = AttributesOf(s);
            MostHealthOf(s, values);
            if (s.AttributeSeen == null)
            {
                s.AttributeSeen = values;
                return;
            }
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == s.AttributeSeen[i]) continue;
                if (Attrs.Sheet) s.OwnDirty = true;
                double was = s.AttributeSeen[i];
                s.AttributeSeen[i] = values[i];
                string name = Attrs.Names[i];
                // These locals are scoped to each loop pass, so every raised delegate keeps its
                // own name, value and was.
                double value = values[i];
                Raise("attribute", delegate { Mod.AttributeChanged(this, s, name, value, was); });
            }
        }

        /// <summary>
        /// Pushes an animal horizontally away from (x, z) with an optional lift. The call does
        /// nothing while the animal is carried or the match is over.
        /// </summary>
        public void PushAnimal(Animal a, long x, long z, double strength, double lift)
        {
            CheckAnimal(a);
            if (double.IsNaN(strength) || strength < 0d || strength > StrongestPush) throw new ArgumentException(string.Format("a push is 0 to {0} blocks a second across, not {1}", StrongestPush, strength.ToString(CultureInfo.InvariantCulture)));
            if (double.IsNaN(lift) || lift < 0d || lift > 15d) throw new ArgumentException(string.Format("a push lifts 0 to {0} blocks a second, not {1}", 15d, lift.ToString(CultureInfo.InvariantCulture)));
            if (a.Carrier != null || Phase == MatchPhase.Over) return;
            // The counting window restarts once a full second of ticks has passed since it began,
            // and only four pushes per window take effect.
            if (Tick - a.PushesSince >= (uint)TickRate)
            {
                a.PushesSince = Tick;
                a.PushesCounted = 0;
            }
            if (++a.PushesCounted > 4) return;
            double dx = (double)a.Motion.X - x, dz = (double)a.Motion.Z - z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            // When the point is within 1 of the animal, the animal's own facing is used as the
            // push direction instead.
            if (dist < 1d)
            {
                dx = Fix.ToFloat(Fix.Sin((int)a.Yaw));
                dz = Fix.ToFloat(Fix.Cos((int)a.Yaw));
                dist = Math.Sqrt(dx * dx + dz * dz);
            }
            // The offset is normalised and then scaled. For example, an offset of (3, 4) has
            // length 5, and a strength of 10 gives (6, 8).
            Shove(a, Fix.From(dx / dist * strength), Fix.From(lift), Fix.From(dz / dist * strength));
            Say(string.Format("animal {0} is pushed at {1:0.#}", a.Id, strength));
        }

        /// <summary>
        /// A kick needs the player to move faster than 1 across and to be closing on the animal.
        /// The same player cannot kick the same animal again within 0.2 seconds, at least
        /// one tick.
        /// </summary>
        private void Kick(Animal a, Session s)
        {
            MotionState m = s.State.Motion;
            double speed = m.Across;
            if (speed <= 1d) return;
            uint last;
            // The cooldown is 0.2 seconds, rounded to ticks and at least one: 4 ticks at 20 ticks
            // a second.
            if (a.KickedAt.TryGetValue(s.Id, out last) && Tick - last < (uint)Math.Max(1, (int)Math.Round(0.2 * TickRate))) return;
            double dx = (double)a.Motion.X - m.X, dz = (double)a.Motion.Z - m.Z;
            double dist = Math.Sqrt(dx * dx + dz * dz);
            // When the player stands almost on the animal, the player's velocity gives the
            // direction instead.
            if (dist < 1d)
            {
                dx = m.UX;
                dz = m.UZ;
                dist = Math.Sqrt(dx * dx + dz * dz);
            }
            dx /= dist;
            dz /= dist;
            // The relative velocity must point toward the animal along that direction, otherwise
            // the kick is ignored.
            if (((double)m.UX - a.Motion.UX) * dx + ((double)m.UZ - a.Motion.UZ) * dz <= 0d) return;
            a.KickedAt[s.Id] = Tick;
            // Power is speed times the animal's kick factor, clamped to 2 through StrongestPush.
            // For example, speed 3 with a factor of 1.5 gives 4.5.
            double power = Math.Max(2d, Math.Min(StrongestPush, speed * Fix.ToFloat(a.Def.Kicked)));
            Shove(a, Fix.From(dx * power), s.Sprinted ? Fix.From(2.5) : 0, Fix.From(dz * power));
            Say(string.Format("{0} kicked animal {1}", s.Name, a.Id));
        }

        /// <summary>
        /// When a knock is already pending, this shove is added to it, so several shoves in one
        /// tick sum instead of replacing each other.
        /// </summary>
        private static void Shove(Animal a, int x, int y, int z)
        {
            if (a.Knock.Any)
            {
                a.Knock.AddX += x;
                a.Knock.AddY += y;
                a.Knock.AddZ += z;
                return;
            }
            a.Knock = Knock.Adding(x, y, z);
        }

        public void SetOwnBar(IMatchPlayer player, string slot, double value, double most, Text text, int colour)
        {
            Session s = SessionOf(player);
            if (Change(s.OwnBars, slot, value, most, text, colour, "a player's own screen", "p:bar(\"" + slot + "\")")) s.OwnDirty = true;
        }

        public void SetBar(string slot, double value, double most, Text text, int colour)
        {
            if (Change(bars, slot, value, most, text, colour, "the screen", "hud.bar(\"" + slot + "\")")) viewDirty = true;
        }

        /// <summary>
        /// Returns whether the list changed, and the caller uses that to mark its view dirty. A
        /// most of zero or less removes the slot before the NaN check, so a NaN value with most 0
        /// still removes it.
        /// </summary>
        private bool Change(List<ScreenBar> list, string slot, double value, double most, Text text, int colour, string where, string example)
        {
            if (string.IsNullOrEmpty(slot) || slot.Length > MostSlotLength) throw new ArgumentException(string.Format("a bar's slot is a name of 1 to {0} characters", MostSlotLength));
            int index = list.FindIndex(delegate(ScreenBar b) { return b.Slot == slot; });
            if (most <= 0d)
            {
                if (index < 0) return false;
                list.RemoveAt(index);
                return true;
            }
            if (double.IsNaN(value) || double.IsNaN(most)) throw new ArgumentException("a bar's value and most are numbers");
            if (text != null) CheckText(text);
            // Fill is value over most clamped to 0 through 1, so 30 of 120 gives 0.25. A negative
            // colour becomes -1, and any other colour keeps only its low 24 bits.
            ScreenBar bar = new ScreenBar
            {
                Slot = slot,
                Fill = (float)Math.Max(0d, Math.Min(1d, value / most)),
                Text = text,
                Colour = colour < 0 ? -1 : colour & 0xFFFFFF
            };
            if (index >= 0)
            {
                ScreenBar old = list[index];
                // A fill change under 0.0005 with the same colour and text counts as unchanged,
                // which avoids needless resends.
                if (Math.Abs(old.Fill - bar.Fill) < 0.0005f && old.Colour == bar.Colour && (old.Text == null ? text == null : text != null && old.Text.Same(text))) return false;
                list[index] = bar;
                return true;
            }
            // The error's example swaps in the first existing slot name so it shows a bar that
            // could actually be removed.
            if (list.Count >= MostBars) throw new InvalidOperationException(string.Format("{0} has at most {1} bars; take one away first, like {2}", where, MostBars, example.Replace(slot, list[0].Slot)));
            list.Add(bar);
            return true;
        }

        private void OwnBars(Session s, OwnView o)
        {
            o.Bars.AddRange(s.OwnBars);
        }

        private void ViewBars(MatchView v)
        {
            v.Bars.AddRange(bars);
        }

        public int BombsLit { get { return bombs.Count; } }
        public event Action<BlastReport> Exploded;
        private List<ValueTuple<Cell, uint>> Fuses()
        {
            // Gives a fresh list of each lit bomb's cell and fuse tick, so changes to it do not
            // touch bombs.
            return bombs.ConvertAll(delegate(LitBomb b) { return new ValueTuple<Cell, uint>(b.Cell, b.GoesAt); });
        }
        /// <summary>
        /// Drops timestamps a second or more old, then checks both limits. It only reads the counts
        /// and does not record a blast.
        /// </summary>
        private bool MayBlast()
        {
            while (blastTicks.Count > 0 && Tick - blastTicks.Peek() >= (uint)TickRate) blastTicks.Dequeue();
            return blastsThisTick < MostBlastsPerTick && blastTicks.Count < MostBlastsPerSecond;
        }

        /// <summary>
        /// Checks run in order: blast numbers, the player belongs to this match, match not over
        /// (silent return), then the rate limit (throws). Blow is then started at depth 0.
        /// </summary>
        public void Explode(long x, long y, long z, Vellevan.Core.Blast blast, IMatchPlayer by)
        {
            if (blast == null) throw new ArgumentException("an explosion needs its numbers");
            CheckBlast(blast);
            if (by != null && !(by is Session)) throw new ArgumentException("not a player of this match");
            if (Phase == MatchPhase.Over) return;
            if (!MayBlast()) throw new InvalidOperationException("at most " + MostBlastsPerTick + " explosions in one tick and " + MostBlastsPerSecond + " in a second");
            Blow(x, y, z, blast, by as Session, 0);
        }
        private static void CheckBlast(Vellevan.Core.Blast b)
        {
            if (double.IsNaN(b.Power) || b.Power < 1 || b.Power > MostPower) throw new ArgumentException("an explosion's power is 1 to " + MostPower + ", not " + b.Power);
            if (double.IsNaN(b.Damage) || b.Damage < 0 || b.Damage > MostDamage) throw new ArgumentException("an explosion's damage is 0 to " + MostDamage + ", not " + b.Damage);
            if (double.IsNaN(b.Knockback) || b.Knockback < 0 || b.Knockback > MostKnockback) throw new ArgumentException("an explosion's knockback is 0 to " + MostKnockback + " metres a second, not " + b.Knockback);
        }
        /// <summary>
        /// A cell breaks only if it holds a block that can be broken and is not blast-proof. It
        /// must also not be its team mark's own block, not an unplaced map block when the level
        /// keeps map blocks, and not in a NoBreak zone.
        /// </summary>
        private bool Breaks(Cell c)
        {
            ushort id = World.Get(c);
            if (id == 0) return false;
            BlockDef d = Defs.Block(id);
            if (d.BreakMs <= 0 || d.BlastProof) return false;
            Mark m = World.Marks.Count > 0 ? World.MarkAt(c) : null;
            if (m != null && m.Team >= 0 && m.Block == id) return false;
            if (Defs.World.KeepMapBlocks && !World.IsPlaced(c)) return false;
            if ((World.EffectsAt(c) & ZoneEffect.NoBreak) != 0) return false;
            return true;
        }
        /// <summary>
        /// Samples the segment at fractions i/steps and looks only at newly entered cells. Reaching
        /// the target cell succeeds, while a solid cell stops the ray if solidStops is set or the
        /// cell cannot break. The start cell is never tested, and a ray of length 1 samples t =
        /// 0.25, 0.5 and 0.75.
        /// </summary>
        private bool Reaches(double ox, double oy, double oz, double tx, double ty, double tz, bool solidStops)
        {
            double dx = tx - ox, dy = ty - oy, dz = tz - oz;
            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (dist < 1e-6) return true;
            int steps = (int)Math.Ceiling(dist / RayStep);
            int px = (int)Math.Floor(ox), py = (int)Math.Floor(oy), pz = (int)Math.Floor(oz);
            int ex = (int)Math.Floor(tx), ey = (int)Math.Floor(ty), ez = (int)Math.Floor(tz);
            for (int i = 1; i < steps; i++)
            {
                double t = (double)i / steps;
                int cx = (int)Math.Floor(ox + dx * t), cy = (int)Math.Floor(oy + dy * t), cz = (int)Math.Floor(oz + dz * t);
                if (cx == px && cy == py && cz == pz) continue;
                px = cx; py = cy; pz = cz;
                if (cx == ex && cy == ey && cz == ez) return true;
                var c = new Cell(cx, cy, cz);
                if (!World.Solid(c)) continue;
                if (solidStops || !Breaks(c)) return false;
            }
            return true;
        }
    }
}
