using System;
using System.Buffers;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Vellevan.Server
{
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch,
                               IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        /// <summary>
        /// Packs a captured world and hands what changed since the last kept
        /// checkpoint to the store. When the store is done, the outcome is
        /// queued for <see cref="Drain"/>.
        /// </summary>
        private void Keep(IWorldStore keeper, WorldCapture cap, long at, byte[] headWas, byte[] playersWere, byte[] animalsWere,
                          Dictionary<string, byte[]> sitesWere, Dictionary<string, byte[]> chestsWere, byte[] atlasWas, byte[] digWas)
        {
            var kept = new Kept { Seq = at, ChangeMark = cap.ChangeMark };

            List<SavePart> parts;
            // A copy, so names added here for sites and chests that vanished since the last kept
            // checkpoint do not touch the capture's own list.
            var gone = new List<string>(cap.Gone);
            try
            {
                var head = cap.Head;
                // The instant, the playing time and the sequence are left out
                // of the bytes the next checkpoint compares with: their moving
                // alone is no reason to write again.
                long savedAt = head.SavedAt, played = head.PlayedSeconds;
                // The head is packed for comparison with these three zeroed, then restored, so a
                // checkpoint where only time moved writes nothing; the restored head is what goes
                // into the "head" part.
                head.SavedAt = head.PlayedSeconds = head.Seq = 0;
                kept.Head = SaveCodec.PackHead(head);
                head.SavedAt = savedAt;
                head.PlayedSeconds = played;
                head.Seq = at;
                kept.Players = SaveCodec.PackPlayers(cap.Players);
                kept.Animals = SaveCodec.PackAnimals(cap.Animals);
                var changed = cap.PackRegions();
                kept.Packed = cap.Packed;

                kept.Sites = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                var sitesChanged = new List<SavePart>();
                foreach (SavePart s in cap.Sites)
                {
                    kept.Sites[s.Key] = s.Data;
                    // With no earlier checkpoint every site counts as changed, so the first
                    // checkpoint writes them all.
                    if (sitesWere == null || !sitesWere.TryGetValue(s.Key, out byte[] then) || !Same(s.Data, then)) sitesChanged.Add(s);
                }
                if (sitesWere != null)
                {
                    foreach (string old in sitesWere.Keys)
                        if (!kept.Sites.ContainsKey(old) && !gone.Contains(old)) gone.Add(old);
                }
                kept.Chests = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                var chestsChanged = new List<SavePart>();
                foreach (SavePart s in cap.Chests)
                {
                    kept.Chests[s.Key] = s.Data;
                    if (chestsWere == null || !chestsWere.TryGetValue(s.Key, out byte[] then) || !Same(s.Data, then)) chestsChanged.Add(s);
                }
                if (chestsWere != null)
                {
                    foreach (string old in chestsWere.Keys)
                        if (!kept.Chests.ContainsKey(old) && !gone.Contains(old)) gone.Add(old);
                }
                // Sorted ordinally so the same set of deletions always reaches the store in the
                // same order.
                gone.Sort(StringComparer.Ordinal);

                bool players = !Same(kept.Players, playersWere);
                bool animals = !Same(kept.Animals, animalsWere);
                kept.Atlas = cap.Atlas != null ? SaveCodec.PackAtlas(cap.Atlas) : null;
                // A null atlas or dig is neither written nor counted as a change; Drain then keeps
                // the last kept bytes for comparison.
                bool atlas = kept.Atlas != null && !Same(kept.Atlas, atlasWas);
                kept.Dig = cap.Dig != null ? SaveCodec.PackDig(cap.Dig) : null;
                bool dig = kept.Dig != null && !Same(kept.Dig, digWas);
                // Any one difference writes the head along with what changed; with none, the store
                // still gets a call with no parts and no deletions, so the outcome reaches Drain
                // and the waiters.
                bool wrote = changed.Count > 0 || gone.Count > 0 || players || animals || sitesChanged.Count > 0 || chestsChanged.Count > 0 || atlas || dig || !Same(kept.Head, headWas);
                parts = new List<SavePart>();
                if (wrote)
                {
                parts.Add(new SavePart { Key = "head", Data = SaveCodec.PackHead(head) });
                if (players) parts.Add(new SavePart { Key = "players", Data = kept.Players });
                if (animals) parts.Add(new SavePart { Key = "animals", Data = kept.Animals });
                parts.AddRange(changed);
                parts.AddRange(sitesChanged);
                parts.AddRange(chestsChanged);
                if (atlas) parts.Add(new SavePart { Key = "atlas", Data = kept.Atlas });
                if (dig) parts.Add(new SavePart { Key = "dig", Data = kept.Dig });
                }
                kept.Wrote = wrote;
            }
            catch (Exception e)
            {
                log.Warn($"[{Id}] the world could not be packed: {e.Message}");
                kept.Ok = false;
                // A failed pack is queued like a failed write so that keeping is cleared and the
                // region bits stay set.
                keptQueue.Enqueue(kept);
                return;
            }

            try
            {
                // The callback may come on the store's thread, so the outcome goes through the
                // queue and is only applied by Drain on the room's thread.
                keeper.Write(at, parts,
                    kept.Wrote ? (IReadOnlyList<string>)gone : System.Array.Empty<string>(),
                    (bool ok) =>
                    {
                        kept.Ok = ok;
                        keptQueue.Enqueue(kept);
                    });
            }
            catch (Exception e)
            {
                // The writer was stopped while this went out: what could not
                // be kept stays marked, and the next checkpoint tries again.
                log.Warn($"[{Id}] the world could not be kept: {e.Message}");
                kept.Ok = false;
                keptQueue.Enqueue(kept);
            }
        }

        /// <summary>Whether two packs say the same thing.</summary>
        private static bool Same(byte[] a, byte[] b)
        {
            // Null never equals anything, not even null: a missing earlier pack always counts as
            // changed.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>If a checkpoint's bytes were kept, they become what the
        /// saves now say and what the next one is compared to, and the region
        /// bits they had are let go. If they were not, the bits stay, and the
        /// next checkpoint tries again.</summary>
        private void Drain()
        {
            while (keptQueue.TryDequeue(out Kept k))
            {
                // Every outcome, kept or not, ends the checkpoint on the way; lastOk follows the
                // most recent one.
                keeping = false;
                lastOk = k.Ok;
                if (!k.Ok)
                {
                    // The bits were not let go, so the next checkpoint writes
                    // the same pieces again.
                    CheckpointsFailed++;
                    log.Warn($"[{Id}] checkpoint {k.Seq} was not kept: the next one tries again");
                    continue;
                }
                // Only marks up to the capture's change mark are cleared, so changes made while
                // the write was out stay dirty.
                World.ClearDirty(k.ChangeMark);
                lastHead = k.Head;
                lastPlayers = k.Players;
                lastAnimals = k.Animals;
                // Null leaves the last compared bytes in place, so a part with nothing captured is
                // not seen as changed next time.
                if (k.Sites != null) lastSites = k.Sites;
                if (k.Chests != null) lastChests = k.Chests;
                if (k.Atlas != null) lastAtlas = k.Atlas;
                if (k.Dig != null) lastDig = k.Dig;
                // The regions this checkpoint wrote are done. Anything a later
                // tick changed has its own mark still, and goes in the next.
                if (k.Packed != null) foreach (var p in k.Packed) packedKept[p.Key] = p.Value;
                // A checkpoint with nothing to write still clears and updates, but is not counted
                // nor announced.
                if (k.Wrote)
                {
                    Checkpoints++;
                    WorldKept?.Invoke(k.Seq);
                }
            }
        }

        /// <summary>Keeps the last of a closing match: the rooms of its other
        /// worlds first, then this one, and closes the store. With no store
        /// there is nothing to keep.</summary>
        public bool KeepAtLast(double seconds)
        {
            if (store == null) return true;
            var clock = Stopwatch.StartNew();
            bool done = true;
            // Only the main room closes its world rooms, each with what is left of the time, but
            // never less than half a second.
            if (MainRoom == null) foreach (var next in worldRooms.Values)
                done &= next.KeepAtLast(System.Math.Max(0.5, seconds - clock.Elapsed.TotalSeconds));
            // A checkpoint already out is waited for first, since a new one is not started while
            // one is on the way.
            while (keeping && clock.Elapsed.TotalSeconds < seconds)
            {
                Drain();
                if (keeping) Thread.Sleep(5);
            }
            // The final checkpoint goes out last, and is waited for in turn.
            bool checkpoint = !keeping && Checkpoint();
            while (keeping && clock.Elapsed.TotalSeconds < seconds)
            {
                Drain();
                if (keeping) Thread.Sleep(5);
            }
            Drain();
            // True only when every write finished, the last one was kept, the final checkpoint
            // started and every world room kept its own.
            bool kept = !keeping && lastOk && checkpoint && done;
            // The store is closed even when waiting ran out.
            store.Close();
            return kept;
        }

        /// <summary>Waits until the checkpoint on the way is kept, or until
        /// the time runs out. If there is nothing on the way it says so at
        /// once.</summary>
        public bool WaitForCheckpoint(double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (keeping && clock.Elapsed.TotalSeconds < seconds)
            {
                Drain();
                if (keeping) Thread.Sleep(2);
            }
            Drain();
            return !keeping;
        }

        /// <summary>Who is out, and where each one is out.</summary>
        public IReadOnlyDictionary<string, SavePlayer> Away { get { return away; } }

        /// <summary>Screen changes that were sent, and ones that were not
        /// because too many came for the same screen within a second.</summary>
        public int ScreenChangesSent { get; private set; }
        public int ScreenChangesLetGo { get; private set; }

        private int ScreenIndex(MapScreen screen)
        {
            int i = screen != null ? World.Screens.IndexOf(screen) : -1;
            if (i < 0) throw new ArgumentException("no such screen");
            // The rate counters are remade, and so reset, whenever the number of screens changes.
            if (screenSince == null || screenSince.Length != World.Screens.Count)
            {
                screenSince = new uint[World.Screens.Count];
                screenCounted = new int[World.Screens.Count];
            }
            return i;
        }

        public bool PlayScreen(MapScreen screen, string video, bool once)
        {
            int i = ScreenIndex(screen);
            int v = Defs.OwnVideos.IndexOf(video);
            if (v < 0) throw new ArgumentException("\"" + video + "\" is not one of the level's videos");
            // Changes are counted over a second from the first of them; tick 0
            // is taken as 1, so that 0 can mean none yet.
            uint now = System.Math.Max(1u, Tick);
            // Example at 20 ticks a second: changes at ticks 100 to 119 share one window; the
            // fifth in it is refused, and tick 120 opens a new window.
            if (screenSince[i] == 0u || now - screenSince[i] >= TickRate) { screenSince[i] = now; screenCounted[i] = 0; }
            // A refused change still counts, so a flood keeps being refused until the window ends.
            if (++screenCounted[i] > 4) { ScreenChangesLetGo++; return false; }
            screen.Play = new ScreenPlay { Video = v, Since = Tick, Once = once };
            TellScreen(i);
            return true;
        }

        public bool StopScreen(MapScreen screen)
        {
            int i = ScreenIndex(screen);
            // Stopping a screen that plays nothing sends nothing and still reports success.
            if (!screen.Play.On) return true;
            screen.Play = ScreenPlay.None;
            TellScreen(i);
            return true;
        }

        public string ScreenVideo(MapScreen screen)
        {
            int v = screen != null ? screen.Play.Video : -1;
            // A stopped screen, or an index past the level's videos, gives null.
            return v >= 0 && v < Defs.OwnVideos.Count ? Defs.OwnVideos[v] : null;
        }

        private void TellScreen(int i)
        {
            ScreenChangesSent++;
            // 255 as the doer marks the change as the match's own, not a player's.
            Record(new BlockOp { Kind = OpKind.Screen, Screen = i, Play = World.Screens[i].Play, By = 255 });
        }

        /// <summary>Checks the level's screens and notes how they stood before
        /// the first tick, so that a save keeps only what changed since.</summary>
        private void ScreensAtStart()
        {
            // Screens.MostScreens bounds how many screens a map may have, copies in its sites included.
            if (World.Screens.Count > Screens.MostScreens)
                throw new InvalidOperationException($"{Info.Id}: a map has at most {Screens.MostScreens} screens, its sites' copies' too, and this one has {World.Screens.Count}");
            if (World.Screens.Count > 0 && Info.ContentLevel < Screens.ContentLevel)
                throw new InvalidOperationException($"{Info.Id}: a map with screens needs content level {Screens.ContentLevel}, and says {Info.ContentLevel}");
            screensAtStart = new ScreenPlay[World.Screens.Count];
            for (int i = 0; i < screensAtStart.Length; i++)
            {
                MapScreen s = World.Screens[i];
                if (s.Width < 1 || s.Height < 1 || s.Width > 64 || s.Height > 64
                    || s.Volume < 0 || s.Volume > 10 || s.Facing < Facing.North || s.Facing > Facing.West
                    || !World.Inside(s.Min) || !World.Inside(s.Max) || s.Play.Video >= Defs.OwnVideos.Count)
                    throw new InvalidOperationException($"{Info.Id}: screen '{s.Name}' is outside the map, larger than {64} blocks, louder than {10} tenths or shows a video the level has not");
                // A screen playing at load starts from the first tick, and that is the state a
                // save is compared with.
                if (s.Play.On) s.Play.Since = Tick;
                screensAtStart[i] = s.Play;
            }
        }

        /// <summary>The screens that left what the level said, by name.</summary>
        private void KeepScreens(SaveHead h)
        {
            if (screensAtStart == null) return;
            for (int i = 0; i < World.Screens.Count && i < screensAtStart.Length; i++)
            {
                MapScreen s = World.Screens[i];
                // A change of once-ness counts only while the screen plays; a stopped screen is
                // saved with an empty video name.
                if (s.Play.Video != screensAtStart[i].Video || s.Play.On && s.Play.Once != screensAtStart[i].Once)
                    h.Screens.Add(new SavedScreen { Name = s.Name, Video = ScreenVideo(s) ?? "", Once = s.Play.Once });
            }
        }

        private void RestoreScreens(SaveHead h)
        {
            foreach (SavedScreen r in h.Screens)
            {
                MapScreen s = World.Screens.Find(x => x.Name == r.Name);
                // Saved screens whose name the map no longer has, and videos the level no longer
                // lists, are passed over.
                if (s == null) continue;
                if (r.Video.Length == 0) s.Play = ScreenPlay.None;
                else
                {
                    int v = Defs.OwnVideos.IndexOf(r.Video);
                    if (v >= 0) s.Play = new ScreenPlay { Video = v, Since = Tick, Once = r.Once };
                }
            }
        }

        public event Action<ShotReport> Shot;
        public event Action<ushort, ArrowEnd, Flight, int> ArrowStopped;

        /// <summary>An animal of this match, aiming at a player of this match or
        /// at another animal of this match, or at a place of the world.</summary>
        bool IShootingMatch.Shoot(IMatchAnimal from, AnimalAim at, ItemDef item, double spread)
        {
            Animal a = from as Animal;
            if (a == null) throw new ArgumentException("that is not an animal of this match");
            return ShootFrom(a, at, item, spread);
        }

        /// <summary>A place of the room shooting, or throwing, at a player, an
        /// animal or a place.</summary>
        bool IShootingMatch.Shoot(long x, long y, long z, AnimalAim at, ItemDef item, double spread)
        {
            return ShootFrom(x, y, z, at, item, spread);
        }

        /// <summary>An animal shooting, or throwing, at another animal or at a
        /// player, or at a place of the world.</summary>
        public bool ShootFrom(Animal a, AnimalAim at, ItemDef item, double spread)
        {
            CheckAnimal(a);
            // A negative spread means the animal's own: its aim spread if it aims, else none.
            if (spread < 0) spread = a.OwnAim >= 0 || (a.Def.Shoots != null && a.Def.Shoots.Aims) ? SpreadOf(a) : 0;
            CheckShot(item, spread);
            // Checked before the phase, so a bad call throws even when the shot could not be fired
            // anyway.
            if (at.Animal != null && at.Animal == (IMatchAnimal)a) throw new ArgumentException("an animal does not shoot at itself: aim at a player, another animal or a place");

            // A refusal here spends no cooldown and no share of the tick's shots.
            if (Phase != MatchPhase.Playing || a.Carrier != null || Tick < a.ShotReadyAt) return false;
            if (!AimPoint(at, out long tx, out long ty, out long tz)) return false;
            // Shots leave from four fifths of the animal's height.
            long ox = a.Motion.X, oy = a.Motion.Y + a.Def.Height * 4 / 5, oz = a.Motion.Z;
            Lead(a, at, item, ox, oy, oz, ref tx, ref ty, ref tz);
            if (!Loose(ox, oy, oz, tx, ty, tz, item, spread, a, at)) return false;
            a.ShotReadyAt = Tick + (uint)Wait(item);
            // The animal is turned to where it shot.
            if (tx != ox || tz != oz) a.Yaw = Fauna.Heading(tx - ox, tz - oz);
            AnimalAttacks(a);
            return true;
        }

        /// <summary>A place of the room shooting, or throwing, at a player, an
        /// animal or a place. One place shoots at most once per wait.</summary>
        public bool ShootFrom(long x, long y, long z, AnimalAim at, ItemDef item, double spread)
        {
            if (spread < 0) spread = 0;
            CheckShot(item, spread);
            if (Phase != MatchPhase.Playing) return false;
            var place = new Cell(Fix.Cell(x), Fix.Cell(y), Fix.Cell(z));
            // A place cell has its own wait; cells at different fine positions inside one block
            // share it.
            if (placesReady.TryGetValue(place, out uint free) && Tick < free) return false;
            if (!AimPoint(at, out long tx, out long ty, out long tz)) return false;
            // With no shooter, the arrow starts a block above the place, so
            // that it does not start inside the block it is shot from.
            if (!Loose(x, y + 1 * 65536L, z, tx, ty, tz, item, spread, null, at)) return false;
            // Past 256 cells, those whose wait has passed are dropped; cells still waiting stay,
            // so the map can exceed 256.
            if (placesReady.Count >= PlacesKept)
            {
                var passed = new List<Cell>();
                foreach (var kv in placesReady) if (kv.Value <= Tick) passed.Add(kv.Key);
                foreach (Cell k in passed) placesReady.Remove(k);
            }
            placesReady[place] = Tick + (uint)Wait(item);
            return true;
        }

        /// <summary>What either kind of shooter may be shot with.</summary>
        private void CheckShot(ItemDef item, double spread)
        {
            if (item == null || Defs.Item(item.Id) != item || (item.Kind != ItemKind.Bow && item.Kind != ItemKind.Throw))
                throw new ArgumentException("an animal or a place shoots one of the match's bows, or throws one of its things to throw");
            if (double.IsNaN(spread) || spread < 0 || spread > StrongestPush)
                throw new ArgumentException("a shot is off its aim by 0 to " + StrongestPush.ToString(CultureInfo.InvariantCulture) + " degrees, not " + spread.ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>The ticks between the shots of one source: the item's draw
        /// or cooldown, and at least a quarter of a second.</summary>
        private int Wait(ItemDef item) => System.Math.Max(ItemDef.Ticks(item.Kind == ItemKind.Bow ? item.DrawMs : item.CooldownMs, TickRate), (int)System.Math.Ceiling(0.25 * TickRate));

        /// <summary>Where an aim points: a player, the middle of his body, an
        /// animal, the middle of its body, or a point of the world. A target
        /// that is not there any more, or that is in another match, is not a
        /// target.</summary>
        private bool AimPoint(in AnimalAim at, out long x, out long y, out long z)
        {
            x = at.X; y = at.Y; z = at.Z;
            if (at.Player != null)
            {
                // A player who left or is out is no target, and the shot is not fired.
                if (!(at.Player is Session s) || !sessions.Contains(s) || s.State.Out) return false;
                MotionState m = s.State.Motion;
                x = m.X; y = m.Y + Defs.Tuning.Height / 2; z = m.Z;
                return true;
            }
            if (at.Animal != null)
            {
                // An animal that is gone, carried or in another room is no target.
                if (!(at.Animal is Animal t) || t.Gone || !ReferenceEquals(t.Room, this) || t.Carrier != null) return false;
                x = t.Motion.X; y = t.Motion.Y + t.Def.Height / 2; z = t.Motion.Z;
            }
            return true;
        }

        /// <summary>Turns an aim into an arrow from the point. Refused once
        /// sixteen went this tick, so that a swarm cannot be told to shoot
        /// past what a tick can carry.</summary>
        private bool Loose(long ox, long oy, long oz, long tx, long ty, long tz, ItemDef item, double spread, Animal by, in AnimalAim at)
        {
            if (shotsTick != Tick) { shotsTick = Tick; shotsThisTick = 0; }
            // The sixteenth shot in one tick is the last; later ones that tick fail with no wait
            // spent.
            if (shotsThisTick >= MostShotsATick) return false;
            shotsThisTick++;

            double dx = (tx - ox) / 65536.0, dy = (ty - oy) / 65536.0, dz = (tz - oz) / 65536.0;
            var (dirx, diry, dirz) = Aimed(dx, dy, dz, item, TickRate);
            if (spread > 0) (dirx, diry, dirz) = Spread(dirx, diry, dirz, spread);
            double kmh = item.Speed / 65536.0;

            // What a room may have loose at once: past that, the oldest goes
            // first.
            if (item.Kind == ItemKind.Throw)
            {
                int thrown = 0;
                foreach (Arrow t in arrows) if (t.Bow.Kind == ItemKind.Throw) thrown++;
                // Past 32 thrown things, the oldest thrown one goes; past 64 arrows of any kind,
                // the oldest arrow of all.
                if (thrown >= 32) End(arrows.Find(x => x.Bow.Kind == ItemKind.Throw), ArrowEnd.Gone, null);
            }
            if (arrows.Count >= MostArrows) End(arrows[0], ArrowEnd.Gone, null);

            // Ids wrap around and skip 0.
            ++nextArrow; if (nextArrow == 0) nextArrow = 1;
            var shot = new Arrow
            {
                Id = nextArrow, Bow = item, Power = Fix.One, ByAnimal = by, ShooterKind = by != null ? by.Kind : -1,
                AimedAt = at.Animal as Animal,
                Flight = Combat.Rounded(new Flight { X = ox, Y = oy, Z = oz, VX = Fix.From(dirx * kmh), VY = Fix.From(diry * kmh), VZ = Fix.From(dirz * kmh) }),
                Born = Tick * 16,
            };
            arrows.Add(shot);
            Tell(new ArrowNews { Kind = ArrowNewsKind.Shot, Id = shot.Id, Shooter = 255, Item = item.Id, Born = shot.Born, Flight = shot.Flight });
            Say(by != null ? $"animal {by.Id} shot {item.Name}" : $"a place shot {item.Name}");
            Shot?.Invoke(new ShotReport { By = by, Item = item, Arrow = shot.Id, Tick = Tick, Flight = shot.Flight,
                                          AtPlayer = at.Player as Session, AtAnimal = at.Animal as Animal });
            return true;
        }

        /// <summary>Whether a shooter's arrow passes by this animal: the
        /// shooter itself, and a fellow of its kind other than the one it
        /// aimed at.</summary>
        private static bool Spared(Arrow a, Animal animal)
        {
            if (a.ByAnimal == null) return false;
            // An animal's arrow passes through its own kind, except the one it aimed at.
            return animal == a.ByAnimal || (animal.Kind == a.ShooterKind && animal != a.AimedAt);
        }

        /// <summary>Draws and looses at the nearest there. Keeps the draw
        /// between arrows, and lets it go when nothing is there any more.</summary>
        private void ShootByItself(Animal a)
        {
            ShootsDef sh = a.Def.Shoots;
            if (sh == null || a.Gone || a.Asleep || a.Carrier != null)
            {
                // An animal that cannot shoot lets go of its draw, unless it is gone.
                if (a.DrawnAt != 0 && !a.Gone) Draw(a, 0);
                return;
            }
            ItemDef item = Defs.Item(sh.Item);
            if (item == null) return;

            ItemDef drawing = DrawnBow(a, item);
            uint held = System.Math.Max(a.ShootsAt, a.ShotReadyAt);
            uint due = drawing != null ? (uint)ItemDef.Ticks(drawing.DrawMs, TickRate) : 0;
            // With a draw, drawing may start early enough to end just as the wait ends; without,
            // nothing happens until the wait is over.
            if (drawing != null ? (a.DrawnAt == 0 && Tick + due < held) : Tick < held) return;

            long ox = a.Motion.X, oy = a.Motion.Y + a.Def.Height * 4 / 5, oz = a.Motion.Z;
            double range = sh.Range / 65536.0;
            double best = double.MaxValue;
            Session pick = null;
            foreach (Session s in sessions)
            {
                if (s.State.Out) continue;
                if (sh.Targets != -1 && s.Team != sh.Targets) continue;
                MotionState m = s.State.Motion;
                double dx = (m.X - ox) / 65536.0, dy = (m.Y + Defs.Tuning.Height / 2 - oy) / 65536.0, dz = (m.Z - oz) / 65536.0;
                double d = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Ties keep the first player found; players behind blocks are skipped.
                if (d > range || d >= best || !InSight(ox, oy, oz, dx, dy, dz)) continue;
                best = d; pick = s;
            }

            if (drawing != null)
            {
                if (pick != null) FaceTowards(a, pick);
                if (a.DrawnAt == 0)
                {
                    // Tick 0 becomes 1, since a DrawnAt of 0 means not drawn.
                    if (pick != null) Draw(a, System.Math.Max(1u, Tick));
                    return;
                }
                if (pick == null)
                {
                    // With nobody in view, the draw is held three seconds past its full time
                    // before it is let go.
                    if (Tick - a.DrawnAt > due + (uint)(3 * TickRate)) Draw(a, 0);
                    return;
                }
                if (Tick - a.DrawnAt < due || Tick < held) return;
            }

            if (pick != null && ShootFrom(a, AnimalAim.At(pick), item, SpreadOf(a)))
                a.ShootsAt = Tick + (uint)ItemDef.Ticks(sh.EveryMs, TickRate);
        }

        /// <summary>Whether an animal's eyes have a view along the offset: the
        /// world's cast must not stop short of its length.</summary>
        private bool InSight(long ox, long oy, long oz, double dx, double dy, double dz)
        {
            double len = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A zero-length view is taken as clear.
            if (len < 1e-6) return true;
            var eye = new System.Numerics.Vector3(Fix.ToFloat(ox), Fix.ToFloat(oy), Fix.ToFloat(oz));
            var aim = new System.Numerics.Vector3((float)dx, (float)dy, (float)dz);
            float stop = 0;
            Cell hit = default, before = default;
            // The view is clear when the cast hits nothing, or hits no nearer than the target.
            if (Aim.Cast(World, eye, aim, (float)len, out hit, out before, out stop)) return !(stop < len);
            return true;
        }

        /// <summary>Checks every animal kind of the mode that shoots: its item
        /// is a bow or a thing to throw, its shooting is sound, the team it
        /// shoots at exists, and the content level allows shooting animals.</summary>
        private void CheckShooters()
        {
            bool any = false;
            foreach (AnimalDef k in Defs.Animals)
            {
                ShootsDef sh = k.Shoots;
                if (sh == null) continue;
                any = true;
                ItemDef item = Defs.Item(sh.Item);
                if (item == null || (item.Kind != ItemKind.Bow && item.Kind != ItemKind.Throw))
                    throw new InvalidOperationException($"{Info.Id}: the animal '{k.Name}' shoots {(item == null ? "an item the mode does not declare" : $"'{item.Name}', which is not a bow nor a thing to throw")}");
                string problem = sh.Problem();
                if (problem != null) throw new InvalidOperationException($"{Info.Id}: the animal '{k.Name}' cannot be: {problem}");
                if (sh.Targets != -1 && (sh.Targets < 0 || sh.Targets >= Lobby.Teams.Length))
                    throw new InvalidOperationException($"{Info.Id}: the animal '{k.Name}' shoots at a team the mode does not have");
            }
            if (any && Info.ContentLevel < Shots.ContentLevel)
                throw new InvalidOperationException($"{Info.Id}: a mode with animals that shoot needs content level {Shots.ContentLevel}, and says {Info.ContentLevel}");
        }

        /// <summary>The direction to loose at so the arrow crosses the target.
        /// With gravity the pitch is searched; without, it points straight at
        /// the target.</summary>
        private static (double x, double y, double z) Aimed(double dx, double dy, double dz, ItemDef item, int tickRate)
        {
            double dist = System.Math.Sqrt(dx * dx + dz * dz);
            double kmh = item.Speed / 65536.0;
            // Under 0.05 blocks across, or with no gravity or speed, the aim points straight at
            // the target.
            double pitch = item.Gravity > 0 && dist >= 0.05 && kmh > 0
                         ? Pitch(dist, dy, new Flier(kmh, item.Gravity, tickRate))
                         : System.Math.Atan2(dy, dist);
            double cos = System.Math.Cos(pitch);
            // With no ground distance the aim is straight up or down.
            double bx = dist > 1e-9 ? dx / dist : 0, bz = dist > 1e-9 ? dz / dist : 0;
            return (bx * cos, System.Math.Sin(pitch), bz * cos);
        }

        /// <summary>The smallest pitch a flier reaches the height at over the
        /// distance, searching up; when none does, the pitch that gives it the
        /// most height.</summary>
        private static double Pitch(double across, double up, in Flier flier)
        {
            double low = -89 * System.Math.PI / 180, high = System.Math.PI / 2;
            double highestHeight = double.NegativeInfinity, highestPitch = double.NaN;
            // The search steps two degrees at a time from -89 up to just under straight up.
            for (double pitch = low; pitch < high; pitch += 2 * System.Math.PI / 180)
            {
                if (flier.Over(pitch, across, up, out double h, out bool arrived) >= 0)
                {
                    // Reaching at the lowest pitch needs no refining.
                    if (pitch == low) return pitch;
                    // Refine between the highest that falls short and this one.
                    double a = pitch - 2 * System.Math.PI / 180, b = pitch;
                    // Forty halvings narrow the two-degree step to far below any measurable angle.
                    for (int i = 0; i < 40; i++)
                    {
                        double m = (a + b) / 2;
                        if (flier.Over(m, across, up, out _, out _) >= 0) b = m; else a = m;
                    }
                    return b;
                }
                // Among what falls short of the distance, the one that got
                // furthest up is the aim — including a high pitch that came
                // down early, which must not lose to a low one flown out.
                if (arrived && h > highestHeight) { highestHeight = h; highestPitch = pitch; }
            }
            // With no pitch that even arrived, the straight line to the target is the aim.
            return !double.IsNaN(highestPitch) ? highestPitch : System.Math.Atan2(up, across);
        }

        /// <summary>The seconds a shot along the offset takes to cover its
        /// ground distance, at the pitch it would be loosed at.</summary>
        private static double FlightSeconds(double dx, double dy, double dz, ItemDef item, int tickRate)
        {
            double dist = System.Math.Sqrt(dx * dx + dz * dz), kmh = item.Speed / 65536.0;
            // A flier with no speed is taken to arrive at once.
            if (kmh <= 0) return 0;
            var flier = new Flier(kmh, item.Gravity, tickRate);
            double pitch = item.Gravity > 0 && dist >= 0.05 ? Pitch(dist, dy, flier) : System.Math.Atan2(dy, dist);
            return flier.Seconds(pitch, dist, System.Math.Sqrt(dx * dx + dy * dy + dz * dz) / kmh);
        }

        /// <summary>An aim turned off by up to the given degrees, in a random
        /// direction.</summary>
        private (double x, double y, double z) Spread(double x, double y, double z, double degrees)
        {
            // The turn off the aim is uniform in angle up to the given degrees, in any direction
            // around it.
            double pitch = degrees * chance.NextDouble() * System.Math.PI / 180, yaw = 2 * System.Math.PI * chance.NextDouble();
            return Turned(x, y, z, pitch, yaw);
        }

        /// <summary>Notes whether any block of the mode takes signals or reacts
        /// to being stepped on, and if any takes signals, watches every such
        /// block of the world, also those of columns the world makes later.</summary>
        private void StartSignals()
        {
            anySignals = Defs.Blocks.Exists(b => b.Signals);
            anyStepped = Defs.Blocks.Exists(b => b.Stepped != null);
            if (!anySignals) return;
            World.ForEachBlock((x, y, z, k) =>
            {
                if (Defs.Blocks[k].Signals) Watch(new Cell(x, y, z));
            });
            // Lazily made worlds watch each new column as it is made, since a scan at start sees
            // only what exists.
            if (World.Lazy) World.ColumnMadeNow += WatchColumn;
            watching = true;
            HearSignals();
        }

        /// <summary>Watches the level blocks of a column the world is making
        /// now.</summary>
        private void WatchColumn(int pcx, int pcz)
        {
            for (int y = 0; y < World.SizeY; y++)
                for (int cz = pcz << 4; cz < (pcz << 4) + 16; cz++)
                    for (int cx = pcx << 4; cx < (pcx << 4) + 16; cx++)
                    {
                        ushort b = World.Get(cx, y, cz);
                        // Block 0 is skipped without looking it up.
                        if (b != 0 && Defs.Blocks[b].Signals) Watch(new Cell(cx, y, cz));
                    }
        }

        /// <summary>The name of the copy zone a cell is in, or empty.</summary>
        private string ScopeOf(Cell c)
        {
            foreach (Zone z in World.Zones) if (z.Copy && z.Contains(c)) return z.Name;
            return "";
        }

        /// <summary>The name a signal's entry is kept under: its copy, and its
        /// own name.</summary>
        private static string Key(string scope, string signal) => scope + "/" + signal;
    }
}
