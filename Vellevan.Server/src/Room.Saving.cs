using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    public sealed partial class Room : IMatch, IAtlasMatch, IBreathMatch, IChestMatch, IEquipMatch, IHoldingMatch, IScreensMatch, IShootingMatch, ISiteMatch, IToolsMatch, IWordsMatch
    {
        // Gives a returning player what was saved of him: his team, his place (if it still holds him), his health, his items,
        // his counters, his memory, his recipes and what he was making. What the level no longer knows is skipped, and the rest
        // stands as the player left it.
        private void GiveBack(Session s, SavePlayer p, bool place)
        {
            // The memory is made only once per session, so a player who returns a second time
            // keeps what he remembers now.
            if (remembers != null && s.Remembered == null) s.Remembered = new Memory(remembers.Player);
            // An empty team name means no team; an unknown one leaves the current team as it is.
            int team = p.Team.Length > 0 ? Lobby.TeamIndex(p.Team) : -1;
            if (team >= 0) { s.Team = team; s.State.Team = team; }
            var where = new Spawn { X = p.X, Y = p.Y, Z = p.Z, Yaw = p.Yaw };
            var held = new MotionState { X = p.X, Y = p.Y, Z = p.Z };
            // The saved place is used only if it is inside the world, above the void and not
            // overlapping a block; otherwise the player stays where he was set.
            if (place
                && World.Inside(Fix.Cell(p.X), Math.Max(0, Fix.Cell(p.Y)), Fix.Cell(p.Z))
                && Fix.Cell(p.Y) > Defs.World.VoidY
                && !Motion.Overlaps(World, ref held, Defs.Tuning))
            {
                Place(s, where);                                         // the place he is in, if it holds him, or his spawn if not
                s.State.Pitch = p.Pitch;
            }
            if (HasHealth)
            {
                // The most health is held between 1 and the level's highest; a saved value of zero
                // or less keeps the current most.
                s.MostHealth = Math.Max(1, Math.Min(MostMaxHealth, p.MostHealth > 0 ? p.MostHealth : s.MostHealth));
                // A saved health of zero or less means full health, so a player saved dead does
                // not come back dead.
                s.Health = p.Health > 0 ? Math.Min(s.MostHealth, p.Health) : s.MostHealth;
            }
            // His slots: the first ones into the hotbar, the rest added where they fit.
            if (s.State.Hotbar != null && !ByHand)
            {
                int size = s.State.Hotbar.Size;
                byte[] onThe = new byte[size];
                int[] amount = new int[size];
                var backpack = new List<(byte, int, ItemState)>();
                ItemState[] tools = new ItemState[size];
                for (int at = 0; at < p.Slots.Count; at++)
                {
                    var (name, count) = p.Slots[at];
                    var def = name.Length > 0 ? Defs.Item(name) : null;
                    // A stacking item saved with no count is dropped, while an item that does not
                    // stack is kept whatever its count.
                    if (def == null || (Inventory.Stacks(def) && count <= 0)) continue;
                    ItemState state = p.Own.TryGetValue(at, out var kept) ? LoadItem(kept, def) : null;
                    // Slots past the hotbar size, including the held item and the crafting grid
                    // kept at save time, go into the backpack.
                    if (at < size) { onThe[at] = def.Id; amount[at] = count; tools[at] = state; }
                    else backpack.Add((def.Id, count, state));
                }
                var hotbar = Hotbar.Of(onThe, amount, Defs.World.Backpack);
                for (int at = 0; at < size; at++) if (tools[at] != null) hotbar = hotbar.WithState(at, tools[at]);
                foreach (var (item, count, state) in backpack)
                    hotbar = Inventory.Add(hotbar, item, count, state, Defs, false, out _);   // on the first free place, or not at all
                s.State.Hotbar = hotbar;
                // The held slot is held between 0 and 8.
                s.State.Held = (byte)Math.Max(0, Math.Min(8, p.Held));
            }
            // What he wore and held in his off hand: worn again, if it is still one.
            var worn = p.Worn.Length > 0 ? Defs.Item(p.Worn) : null;
            if (worn != null && worn.Kind == ItemKind.Armour) s.State.Worn = worn.Id;
            var offhand = !string.IsNullOrEmpty(p.OffHand) ? Defs.Item(p.OffHand) : null;
            if (offhand != null && offhand.Kind == ItemKind.Shield) s.State.OffHand = offhand.Id;
            EquippedFromSave(s, p);
            PacksFromSave(s, p);
            // His numbers: those the level still keeps, and none above the most a score can be.
            foreach (var (name, value) in p.Counters)
            {
                int which = Defs.CounterIndex(name);
                // A counter is held between 0 and the most a counter can be; names the level no
                // longer has are skipped.
                if (which >= 0) s.Counters[which] = Math.Max(0, Math.Min(Definitions.MostCount, value));
            }
            if (s.Remembered != null)
                foreach (var (name, value) in p.Memory) s.Remembered.Take(name, value, remembers.Words);
            // What he knew of the recipes the level still has.
            if (Defs.Recipes.Count > 0)
            {
                var knows = KnownBy(s);
                foreach (var (name, known) in p.Recipes)
                {
                    int which = Defs.RecipeIndex(name);
                    if (which >= 0) knows[which] = known;
                }
            }
            if (p.Making.Length > 0) MakingAgain(s, p);
            s.OwnDirty = true;
        }

        // What he was making carries on if it is made by hand and he still knows it; otherwise what it took and what he paid
        // are given back.
        private void MakingAgain(Session s, SavePlayer p)
        {
            int which = Defs.RecipeIndex(p.Making);
            var took = new List<RecipePart>();
            foreach (var (name, count) in p.MakingTook)
            {
                var def = Defs.Item(name);
                if (def != null) took.Add(new RecipePart { Item = def.Id, Count = count });
            }
            var paid = new List<Cost>();
            foreach (var (name, amount) in p.MakingPaid)
            {
                int counter = Defs.CounterIndex(name);
                if (counter >= 0) paid.Add(new Cost { Counter = counter, Amount = amount });
            }
            // Only a recipe made at no station can carry on; one needing a station, or one he no
            // longer knows, is undone.
            if (which >= 0 && Defs.Recipes[which].At == 0 && KnownBy(s)[which])   // made by his hand alone
            {
                s.MakingTook = took.ToArray(); s.MakingPaid = paid.ToArray();
                // At least one tick is left, so saved work always ends in the future.
                s.Making = which; s.MakingEnds = Tick + (uint)Math.Max(1, p.MakingTicks);
                s.MakingLeft = Math.Max(0, p.MakingLeft);
            }
            else
            {
                foreach (var part in took)                                 // given back, or laid at his feet where it does not fit
                {
                    int left = GiveMade(s, part.Item, part.Count);
                    // Items are laid half a cell above his position, taking 65536 units as one
                    // cell.
                    if (left > 0) Lay(part.Item, left, s.State.Motion.X, s.State.Motion.Y + 32768, s.State.Motion.Z);
                }
                foreach (var cost in paid) AddCount(s, cost.Counter, cost.Amount);       // what he paid is given back
            }
        }

        // Saved columns near an arriving player are made at once.
        private void ArrivedInWorld(Session s)
        {
            if (saved != null && World.Lazy) MakeSavedNear(s);
        }

        // A level that stays keeps the record of a player who leaves it; when the last one has left, a checkpoint is asked for.
        private void LeftWorld(Session s)
        {
            if (!Info.Stays) return;
            away[s.Key] = PlayerRecord(s);
            // A checkpoint is asked for only when the last player has left, and only in a level
            // that stays.
            if (sessions.Count == 0) checkpointSoon = true;
        }

        // One world step.
        private bool WorldStep()
        {
            worldSteps++;
            Drain();
            if (piecesLaid.Count > 0) FlushPieces();
            // Saved every thirty seconds, or at once when asked for.
            if (store != null) { if (checkpointSoon || worldSteps - lastCheckpoint >= CheckpointSeconds * TickRate) if (Checkpoint()) { checkpointSoon = false; lastCheckpoint = worldSteps; } }
            // A level played by hand counts as busy even with no session in it, so it never goes
            // idle.
            if (sessions.Count > 0 || ByHand) busySince = worldSteps;
            // Ten seconds without a player, counted in steps: at 20 steps a second that is 200
            // steps.
            Idle = worldSteps - busySince > IdleSeconds * TickRate;
            if (Idle) { ChestsStill(worldSteps); return false; }   // no player for ten seconds: sleep until one comes
            ChestsWake(worldSteps);
            playedTicks++;
            // Once a second, counted by the tick, waiting saved columns are looked at for every
            // player.
            if (saved != null && World.Lazy && saved.Waiting > 0 && Tick % TickRate == 0) MakeSavedNear(null);  // the saved columns, where a player's reach has come to
            return true;
        }

        // Makes the saved columns that are within reach of a player, or of the one player given.
        private void MakeSavedNear(Session? only)
        {
            if (saved == null || saved.Waiting == 0) return;
            foreach (long id in saved.Columns())
            {
                // The column id packs X in the high 32 bits and Z in the low 32; the cast through
                // uint keeps a negative Z from sign-extending into the X half.
                int cx = (int)(id >> 32), cz = (int)(uint)id;
                // A column is sixteen cells wide, so its middle cell is sixteen times its index
                // plus eight: column 3 has its middle at cell 56.
                int mx = (cx << 4) + 8, mz = (cz << 4) + 8;
                foreach (var s in sessions)
                {
                    if (only != null && s != only) continue;
                    // A column is made when its middle lies within 456 cells of the player on both
                    // X and Z; the test is a square, not a circle.
                    if (Math.Abs(Fix.Cell(s.State.Motion.X) - mx) > 456 || Math.Abs(Fix.Cell(s.State.Motion.Z) - mz) > 456) continue;
                    World.MakeColumn(cx, cz);
                    break;
                }
            }
        }

        // The pieces laid since the last flush, each recorded as a whole packed piece with what was placed in it.
        private void FlushPieces()
        {
            // The laid pieces are copied out and the list cleared before recording, so a piece
            // laid while recording waits for the next flush.
            var comes = piecesLaid.ToArray();
            piecesLaid.Clear();
            // The form values and the placed map are built at most once per flush, and only if
            // some piece has to be packed anew.
            Dictionary<long, List<ushort>>? all = null; ulong[]? defaults = null;
            foreach (var one in comes)
            {
                // A piece kept whole and unchanged goes as it is; any other is packed anew.
                long id = Worlds.PieceKey(one.X, one.Y, one.Z);
                World.WholePieces.TryGetValue(id, out var kept);
                // A whole piece that has changed since it was packed, or has no packed form, is
                // packed again from its forms.
                byte[]? whole = kept != null && !kept.Changed && kept.Packed != null ? kept.Packed : null;
                ushort[] lets;
                if (whole == null)
                {
                    defaults ??= World.FormValues();
                    var forms = new ushort[4096]; // a piece's 16 × 16 × 16 cells
                    World.PieceForms(one.X, one.Y, one.Z, forms);
                    whole = SaveCodec.PackPiece(forms, defaults);
                    all ??= World.PlacedByPiece();
                    lets = all.TryGetValue(id, out var here) ? here.ToArray() : Array.Empty<ushort>();
                }
                else lets = one.Placed;
                // By 255 marks the operation as made by the level itself rather than by a player.
                Record(new BlockOp { Kind = OpKind.Piece, Piece = new SavedPiece { X = one.X, Y = one.Y, Z = one.Z, Packed = whole, Placed = lets }, By = 255 });
            }
        }

        // How many of the operations from a point on come before the first piece, or the end.
        private int WithoutPieces(int from, int repeat)
        {
            for (int k = 0; k < repeat; k++)
            {
                int at = from + k;
                // A negative start, or a start at or past the end of the record, gives zero.
                if (at < 0 || at >= recent.Count || recent[at].Kind == OpKind.Piece) return k;
            }
            return repeat;
        }

        // What the level keeps of itself now. With all, every region a piece was ever whole, touched or loaded in is kept too;
        // without it, only the regions of the pieces changed since.
        public WorldCapture Capture(bool all = true)
        {
            var stop = System.Diagnostics.Stopwatch.StartNew();
            var cap = new WorldCapture { ChangeMark = World.ChangeCount, Head = HeadNow(), Players = PlayersNow(), Animals = AnimalsNow() };
            foreach (var s in SitesForSave())
            {
                string? key = Worlds.SiteKey(s.Copy);
                if (key == null) { log.Warn($"[{Id}] the copy {s.Copy} of the site {s.Site} has a name a save cannot keep it by: it is not kept"); continue; }
                cap.Sites.Add(new SavePart { Key = key, Data = SaveCodec.PackSite(s) });
            }
            // Sites are sorted by key with ordinal comparison, so the same level gives the same
            // order in every save.
            cap.Sites.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            cap.Chests.AddRange(ChestsForSave());
            cap.Atlas = AtlasForSave();
            cap.Dig = DigForSave();
            var regions = new HashSet<long>();
            foreach (long piece in World.DirtyPieces.Keys) regions.Add(RegionOf(piece));
            if (all)
            {
                foreach (long piece in World.WholePieces.Keys) regions.Add(RegionOf(piece));
                foreach (long piece in World.TouchedPieces) regions.Add(RegionOf(piece));
                if (saved != null) regions.UnionWith(saved.Regions());    // a column nobody came to: its pieces go on as found
            }
            if (regions.Count > 0)
            {
                cap.Values = World.FormValues();
                cap.KindNames = Defs.Blocks.ConvertAll(b => b.Name).ToArray();
                cap.ShapeNames = Defs.Shapes.ConvertAll(s => s?.Name ?? "").ToArray();
                var placed = World.PlacedByPiece();
                void Ride(long piece, byte[]? packed)
                {
                    var at = RegionPieces(piece, cap, regions);
                    if (at != null) at.Add(MadePiece(piece, packed, cap, placed));
                }
                foreach (var pair in World.WholePieces) Ride(pair.Key, !pair.Value.Changed ? pair.Value.Packed : null);
                // Touched pieces that are also whole have already been taken from WholePieces and
                // are not added twice.
                foreach (long piece in World.TouchedPieces) if (!World.IsWhole(piece)) Ride(piece, null);
                if (saved != null)
                    foreach (long id in regions)
                        foreach (var p in saved.In((int)(id >> 32), (int)(uint)id))
                        {
                            // Saved pieces of columns never made are carried on unchanged into
                            // their region in the capture.
                            if (!cap.Regions.TryGetValue(id, out var list)) cap.Regions[id] = list = new List<SaveCodec.RegionPiece>();
                            list.Add(new SaveCodec.RegionPiece { X = p.X, Y = p.Y, Z = p.Z, Packed = p.Packed, Placed = p.Placed });
                        }
            }
            CaptureMs = stop.Elapsed.TotalMilliseconds;
            return cap;
        }

        // The region a piece belongs to: sixteen by sixteen pieces to a region.
        private static long RegionOf(long piece) => SaveImage.RegionId(Worlds.PieceX(piece) >> 4, Worlds.PieceZ(piece) >> 4);

        // What the save keeps of this level as a whole.
        private SaveHead HeadNow()
        {
            var head = new SaveHead
            {
                Level = Info.Id, ContentLevel = Info.ContentLevel,
                MadeAt = madeAt, SavedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                PlayedSeconds = playedBefore + playedTicks / Math.Max(1, TickRate),
                Seq = seq, Mood = MoodNow,
            };
            if (worldMemory != null) head.Memory.AddRange(worldMemory.All());
            var names = new List<string>(rulesAmounts.Keys); names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
                if (rulesAmounts[name] != 0 && head.Signals.Count < MostSavedSignals) head.Signals.Add((name, rulesAmounts[name]));  // a count at zero is not kept
            for (int z = 0; z < World.Zones.Count && z < zonesAtStart.Length; z++)
            {
                var zone = World.Zones[z];
                var was = zonesAtStart[z];
                // Only zones that differ from how they were at the start are saved; zones added
                // after the start are not looked at.
                if (zone.Effects != was.Item1 || zone.Team != was.Item2 || zone.Hurt != was.Item3 || zone.Heal != was.Item4 || ZoneChangedSinceStart(z))
                {
                    var saved = new SavedZone { Name = zone.Name, Effects = zone.Effects, Team = zone.Team >= 0 && zone.Team < Lobby.TeamIds.Length ? Lobby.TeamIds[zone.Team] : "", Hurt = zone.Hurt, Heal = zone.Heal };
                    if (ZoneChangedSinceStart(z)) KeepZone(zone, saved);
                    head.Zones.Add(saved);
                }
            }
            foreach (var thing in things)
            {
                var st = thing.State;
                long x = st.X, y = st.Y, z = st.Z;
                if (st.Carried)
                {
                    Session? by = sessions.Find(s => s.Id == st.Carrier);
                    // A carried thing whose carrier is not in the level is not kept.
                    if (by == null || st.Kind < 0) continue;        // no carrier here, or a carried item: not kept
                    var at = by.State.Motion;
                    // A carried thing is set on the ground under its carrier; if no ground is
                    // found, it is not kept.
                    if (!Ground(at.X, at.Y + 32768, at.Z, out y)) continue;   // set it where the carrier stands
                    x = at.X; z = at.Z;
                }
                // GoesIn of -1 means the thing never goes; otherwise at least one tick is left.
                head.Things.Add(new SavedThing { Kind = st.Kind >= 0 ? Defs.Things[st.Kind].Name : "", Item = st.Kind >= 0 ? "" : (Defs.Item(st.Item)?.Name ?? ""), Count = st.Count, X = x, Y = y, Z = z, From = thing.From?.Name ?? "", TakeableIn = thing.TakeableAt > Tick ? (int)(thing.TakeableAt - Tick) : 0, GoesIn = thing.GoesAt == 0 ? -1 : (int)Math.Max(1, (long)thing.GoesAt - Tick) });
            }
            for (int i = 0; i < Map.Generators.Count; i++)
            {
                var g = Map.Generators[i];
                // A generator's timing is saved only if it changed since the start, or if it was
                // added after the start; zero means the starting value.
                bool setting = i >= generatorsAtStart.Length || generatorsAtStart[i].Item1 != g.Running || generatorsAtStart[i].Item2 != g.EveryMs || generatorsAtStart[i].Item3 != g.Holds;
                head.Generators.Add(new SavedGenerator { Name = g.Name, Running = g.Running, EveryMs = setting ? g.EveryMs : 0, Holds = setting ? g.Holds : 0, NextIn = generatorAt[i] == 0 ? -1 : (int)Math.Max(0, (long)generatorAt[i] - Tick) });
            }
            foreach (var (at, cell, kind, state) in comingBack)
                head.Coming.Add(new SavedComing { Cell = cell, Kind = Defs.Block(kind).Name, State = state, TicksLeft = (int)Math.Max(1, (long)at - Tick) });
            head.HerdsDone.AddRange(herdsDone);
            head.HerdsDone.Sort();
            KeepLabels(head);
            KeepScreens(head);
            return head;
        }

        // Everyone in the level now, and everyone who has been and gone in it: someone still here is his record now, someone
        // gone is the record he left.
        private List<SavePlayer> PlayersNow()
        {
            var by = new Dictionary<string, SavePlayer>(away, StringComparer.Ordinal);   // those away, then those here over them
            // A player still here overwrites the record he left behind before.
            foreach (var s in sessions) by[s.Key] = PlayerRecord(s);
            var keys = new List<string>(by.Keys); keys.Sort(StringComparer.Ordinal);     // in key order, so that saves of the same come alike
            var list = new List<SavePlayer>(keys.Count);
            foreach (string key in keys) list.Add(by[key]);
            return list;
        }

        // What the save keeps of one player.
        private SavePlayer PlayerRecord(Session s)
        {
            var at = s.State.Motion;
            var p = new SavePlayer
            {
                Key = s.Key, X = at.X, Y = at.Y, Z = at.Z, Yaw = s.State.Yaw, Pitch = s.State.Pitch,
                Health = s.Health, MostHealth = s.MostHealth,
                Team = s.Team >= 0 && s.Team < Lobby.TeamIds.Length ? Lobby.TeamIds[s.Team] : "",
                Held = s.State.Held, Worn = Defs.Item(s.State.Worn)?.Name ?? "", OffHand = OffHandOf(s)?.Name ?? "",
            };
            PacksToSave(s, p);
            EquippedToSave(s, p);
            var hotbar = s.State.Hotbar;
            if (hotbar != null && !ByHand)
            {
                for (int i = 0; i < hotbar.Size; i++)
                {
                    p.Slots.Add((Defs.Item(hotbar.Item(i))?.Name ?? "", hotbar.Count(i)));
                    if (hotbar.State(i) != null && Defs.Item(hotbar.Item(i)) != null) p.Own[i] = SaveItem(hotbar.State(i), Defs.Item(hotbar.Item(i)));
                }
                if (hotbar.CursorItem != 0 && Defs.Item(hotbar.CursorItem) != null)
                {
                    // The item on the cursor takes the first empty slot, or is added at the end,
                    // so it is not lost on saving.
                    int hand = p.Slots.FindIndex(x => x.Item1.Length == 0);
                    var carried = (Defs.Item(hotbar.CursorItem).Name, hotbar.CursorCount);
                    if (hand >= 0) p.Slots[hand] = carried; else p.Slots.Add(carried);
                    if (hotbar.CursorState != null) p.Own[hand >= 0 ? hand : p.Slots.Count - 1] = SaveItem(hotbar.CursorState, Defs.Item(hotbar.CursorItem));
                }
                var grid = s.State.Grid;
                if (grid != null)                        // what lies in his crafting grid is kept among his slots
                    for (int i = 0; i < grid.Size; i++)
                    {
                        var def = Defs.Item(grid.Item(i));
                        if (def == null) continue;
                        p.Slots.Add((def.Name, grid.Count(i)));
                        if (grid.State(i) != null) p.Own[p.Slots.Count - 1] = SaveItem(grid.State(i), def);
                    }
            }
            for (int i = 0; i < s.Counters.Length && i < Defs.Counters.Count; i++) p.Counters.Add((Defs.Counters[i].Name, s.Counters[i]));
            if (s.Remembered != null) p.Memory.AddRange(s.Remembered.All());
            if (Defs.Recipes.Count > 0)
            {
                var knows = KnownBy(s);
                for (int i = 0; i < knows.Length; i++) p.Recipes.Add((Defs.Recipes[i].Name, knows[i]));   // every recipe, by name
            }
            if (s.Making >= 0 && s.Making < Defs.Recipes.Count)
            {
                p.Making = Defs.Recipes[s.Making].Name;
                // At least one tick is kept, so work due on this very tick still has one tick left
                // when given back.
                p.MakingTicks = (int)Math.Max(1, (long)s.MakingEnds - Tick);
                p.MakingLeft = s.MakingLeft;
                if (s.MakingTook != null) foreach (var part in s.MakingTook) { var d = Defs.Item(part.Item); if (d != null) p.MakingTook.Add((d.Name, part.Count)); }
                if (s.MakingPaid != null) foreach (var cost in s.MakingPaid) if (cost.Counter >= 0 && cost.Counter < Defs.Counters.Count) p.MakingPaid.Add((Defs.Counters[cost.Counter].Name, cost.Amount));
            }
            return p;
        }

        // Every animal that is not gone and not of a copy, where it (or whoever carries it) stands.
        private List<SaveAnimal> AnimalsNow()
        {
            var all = new List<SaveAnimal>(animals.Count);
            foreach (var animal in animals)
            {
                if (animal.Gone || OfACopy(animal)) continue;
                var at = animal.Carrier != null ? animal.Carrier.State.Motion : animal.Motion;
                var kept = new SaveAnimal
                {
                    Kind = animal.Def.Name, X = at.X, Y = at.Y, Z = at.Z, Yaw = animal.Yaw,
                    Health = animal.Health, Tint = animal.Tint, Asleep = animal.Asleep, SleepLeft = animal.Asleep && animal.SleepUntil > Tick ? (int)(animal.SleepUntil - Tick) : 0,
                    Right = animal.Right == animal.Def.HoldsRight && animal.Left == animal.Def.HoldsLeft ? null : (Defs.Item(animal.Right)?.Name ?? ""),
                    Left = animal.Right == animal.Def.HoldsRight && animal.Left == animal.Def.HoldsLeft ? null : (Defs.Item(animal.Left)?.Name ?? ""),
                    Flying = animal.Flying && animal.Carrier == null,
                    HomeX = animal.HomeX, HomeZ = animal.HomeZ, HomeRadius = animal.HomeRadius,
                    Height = animal.Height, Walk = animal.Walk, Run = animal.Run,
                };
                MindsOf(animal, kept.Meters, kept.Memory);
                all.Add(kept);
            }
            return all;
        }

        // Captures the world and keeps it on another thread, one checkpoint at a time. The images last written go along with it.
        public bool Checkpoint()
        {
            // Only one checkpoint is kept at a time: while one is still being written, a new
            // request returns false, and WorldStep keeps asking on later steps.
            if (store == null || keeping) return false;
            // A checkpoint keeps only the regions of pieces changed since the last one; the full
            // set of regions is captured only when Capture is called with all left true.
            var cap = Capture(all: false);
            // The sequence number is raised before the capture is handed over, so each checkpoint
            // carries a number higher than any before it.
            long at = cap.Head.Seq = ++seq;
            keeping = true;
            // The last images are read into locals here on the world thread, so the background
            // task works from the values as they stood when it was started.
            var head = lastHead;
            var players = lastPlayers;
            var animalsWere = lastAnimals;
            var sitesWere = lastSites;
            var chestsWere = lastChests;
            var atlasWas = lastAtlas;
            var digWas = lastDig;
            var keeper = store;
            // The task is not awaited; the work runs off the world thread while the world goes on
            // stepping.
            _ = System.Threading.Tasks.Task.Run(() => Keep(keeper, cap, at, head, players, animalsWere, sitesWere, chestsWere, atlasWas, digWas));
            return true;
        }
    }
}
