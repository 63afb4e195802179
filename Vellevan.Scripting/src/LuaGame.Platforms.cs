/*
 * Reads and checks what a level's Lua declares about physics factors, moving platforms and player
 * states, and builds Physics, Piece and PlayerStateDecl values from it. Bad input throws a
 * ScriptFail or a Fields failure whose message names the field and shows a correct form. Platforms
 * are checked one piece at a time, against a names dictionary the caller carries from piece to
 * piece, and then cut out of the map. CheckPlatformWays then tests all their ways together against
 * the map's blocks, each other and whatever stands in them. During a match, platforms reach
 * scripts as cached handles built by PlatformValue. ReadPlayerStates drives ReadOf, ReadWhen and
 * ReadStrength, which share Word and Measure to build each test.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Vellevan.Api;
using Vellevan.Core;
using Lua;

namespace Vellevan.Scripting
{
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        // physics is a table of the level's own factors: each of the five has
        // its range, and a number outside it, or a key that is not one of
        // these, is the error.
        private Physics PhysicsFrom(LuaValue v, string example)
        {
            // Anything but a table, such as a bare number or nil, fails here before any field is
            // read.
            if (v.Type != LuaValueType.Table)
            {
                throw new ScriptFail(example + ": physics is a table of factors of the " +
                    "level's (gravity, drag, push, ground, jump), not " + Fields.Show(v), 0);
            }
            // Only the factors the table names are set on this Physics; the others keep what new
            // Physics() gives them, so an empty table yields that default.
            Physics p = new Physics();
            foreach (KeyValuePair<LuaValue, LuaValue> c in v.Read<LuaTable>())
            {
                // A non-string key, such as the array entry in physics = { 2 }, becomes null here
                // and fails below, shown through Fields.Show instead of with a spelling
                // suggestion.
                string key = c.Key.Type == LuaValueType.String ? c.Key.Read<string>() : null;
                if (key == null || Array.IndexOf(PhysicsFields, key) < 0)
                {
                    throw new ScriptFail("physics has " + (key != null ?
                        "no " + key + Words.Suggest(key, PhysicsFields) : Fields.Show(c.Key)) +
                        "; it has " + Words.List(PhysicsFields), 0);
                }
                if (c.Value.Type != LuaValueType.Number)
                {
                    throw new ScriptFail("physics." + key + " is a number (a factor of the level's), not " +
                        Fields.Show(c.Value), 0);
                }
                double factor = c.Value.Read<double>();
                // Ranges per key: gravity -4 to 8, drag 0 to 20, push 0 to 10, ground 0 to 4, and
                // 0 to 10 for the remaining listed key, which is stored as Jump below. For
                // example, drag = 25 fails with "physics.drag is 0 to 20".
                double low = key == "gravity" ? -4 : 0;
                double high = key == "gravity" ? 8 :
                    key == "drag" ? 20 : key == "push" ? 10 :
                    key == "ground" ? 4 : 10;
                // The comparisons are negated so that NaN, which fails every comparison, is
                // rejected too; the plain form factor < low || factor > high would let NaN
                // through.
                if (!(factor >= low) || !(factor <= high))
                {
                    throw new ScriptFail("physics." + key + " is " + low + " to " + high + ", not " +
                        Fields.Show(factor), 0);
                }
                // Fix.From turns the factor into the integer units Physics holds. The key-to-field
                // chain below follows the same order as the range chain above.
                int units = Fix.From(factor);
                if (key == "gravity") p.Gravity = units;
                else if (key == "drag") p.Drag = units;
                else if (key == "push") p.Push = units;
                else if (key == "ground") p.Ground = units;
                else p.Jump = units;
            }
            return p;
        }

        // A level uses its own physics when its rules name gravity, a piece
        // carries physics, an item's numbers name a physics factor, or its
        // source sets one. The source is searched once and the answer kept.
        private bool UsesPhysics()
        {
            // The declared data is checked first, and each of these checks returns true without
            // touching the cached source answer.
            if (Declared.Rules.Gravity != null) return true;
            if (Declared.Map != null && Declared.Map.Pieces.Exists(delegate (Piece p)
            {
                return p.Physics != null;
            }))
            {
                return true;
            }
            foreach (SiteDecl site in Declared.Sites)
            {
                if (site.Pieces.Exists(delegate (Piece p)
                {
                    return p.Physics != null;
                }))
                {
                    return true;
                }
            }
            foreach (ItemDecl item in Declared.Items)
            {
                foreach (ItemNumber n in item.Numbers)
                {
                    // A single item number at or above this stat index is enough to need physics.
                    if (n.Stat >= 10) return true;
                }
            }
            // callsPhysics is a nullable cache in which null means not searched yet. It is set to
            // false before the search, so a level with no Source also keeps false and is not
            // searched again.
            if (callsPhysics == null)
            {
                callsPhysics = false;
                if (Source != null)
                {
                    foreach (LevelSource.File f in Source.All)
                    {
                        // Comments are stripped first, so commented-out code does not count. The
                        // pattern matches a :set( call whose first argument is "gravity", "push",
                        // "ground" or "physics" in either quote style with spaces allowed, or any
                        // .physics member access.
                        if (Regex.IsMatch(SourceMap.WithoutComments(f.Text),
                            @":\s*set\s*\(\s*[""'](gravity|push|ground|physics)[""']|\.physics\b"))
                        {
                            callsPhysics = true;
                            break;
                        }
                    }
                }
            }
            // The cast is safe here because every path above leaves callsPhysics non-null.
            return (bool)callsPhysics;
        }

        private void PlatformPiece()
        {
            // The maker is stored in the api table under "platform", so a level script writes
            // platform { ... } to make this piece.
            api[new LuaValue("platform")] = PieceMaker("platform", PlatformPieceFields, ReadPlatform, false);
        }

        // The path is 1 to 7 places, each { dx, dy, dz } in whole blocks from
        // where the platform was built; place 0 is where it was built.
        private void ReadPlatformPath(Fields f, Piece p)
        {
            // Each place is three whole-block offsets from the built position.
            LuaTable points = f.Table("path", "path = { { 0, 12, 0 } }");
            // The empty key list with true makes pf, and each q below, read the table as a plain
            // list, and failures point at platform.path and the place's index.
            Fields pf = new Fields(this, points, "platform.path", f.Call, f.CallLine,
                f.PathTo("path"), "", new string[0], true);
            int count = pf.List.Count;
            // For example, path = {} gives 0 places and fails here, and so do eight places.
            if (count < 1 || count > 7)
            {
                throw f.Fail("platform.path has " + count + " places: it needs 1 to " +
                    7 + ", each { dx, dy, dz } in whole blocks from where it was " +
                    "built, like path = { { 0, 12, 0 } }", "path");
            }
            // The arrays are one longer than the path. Index 0 is the built position and keeps the
            // zero that a new int array holds; the path's places go in 1 to count. For example,
            // path = { { 0, 12, 0 } } gives StopY = { 0, 12 }.
            p.StopX = new int[count + 1]; p.StopY = new int[count + 1]; p.StopZ = new int[count + 1];
            for (int i = 0; i < count; i++)
            {
                LuaValue v = pf.List[i];
                string place = "platform.path's place " + (i + 1) + " is three whole numbers, { dx, dy, dz } " +
                    "in blocks from where it was built, like path = { { 0, 12, 0 } }";
                if (v.Type != LuaValueType.Table)
                {
                    throw pf.Fail(place + "; not " + Fields.Show(v), i + 1);
                }
                Fields q = new Fields(this, v.Read<LuaTable>(), "platform.path[" + (i + 1) + "]", f.Call,
                    f.CallLine, pf.PathTo(i + 1), "", new string[0], true);
                // A place with two or four numbers fails here, reported at its own index within
                // the path.
                if (q.List.Count != 3)
                {
                    throw pf.Fail(place, i + 1);
                }
                int[] off = new int[3];
                for (int d = 0; d < 3; d++)
                {
                    // Fields.Whole rejects a non-integer or non-number, and the failure points at
                    // element d + 1 of that place.
                    if (!Fields.Whole(q.List[d], out off[d]))
                    {
                        throw q.Fail(place, d + 1);
                    }
                    // Each offset on each axis is limited to plus or minus 127 blocks, so { 0,
                    // 200, 0 } fails on its second number.
                    if (Math.Abs(off[d]) > 127)
                    {
                        throw q.Fail("platform.path's place " + (i + 1) + ": " + off[d] +
                            " is further than a platform goes (" + 127 + " blocks from " +
                            "where it was built)", d + 1);
                    }
                }
                p.StopX[i + 1] = off[0]; p.StopY[i + 1] = off[1]; p.StopZ[i + 1] = off[2];
            }
        }

        // A platform's name is its own, a map has at most 8 platforms, and the
        // platform stays inside the map where it was built and at each place
        // of its path.
        private void CheckPlatformPiece(Piece p, MapDecl map, Dictionary<string, Piece> names)
        {
            // names is carried across calls by the caller. Each call adds this platform, so a
            // duplicate name or the count is judged against every platform checked with that same
            // dictionary.
            Piece had;
            if (names.TryGetValue(p.Name, out had))
            {
                throw PieceFail(p, "name", "two platforms are named \"" + p.Name + "\" (the other on " +
                    PlaceWords(had.Line) + ")");
            }
            // The platform is added before the count test, so the ninth one is the first to fail,
            // reported as "this is the 9th".
            names[p.Name] = p;
            if (names.Count > 8)
            {
                throw PieceFail(p, null, "a map has at most " + 8 + " platforms, and this is the " +
                    names.Count + "th");
            }
            // The loop starts at s = 0, the built position with zero offset, so a box outside the
            // map at its start is reported against "from" rather than "path".
            for (int s = 0; s < p.StopX.Length; s++)
            {
                // The box from (X,Y,Z) to (X2,Y2,Z2) is shifted by the stop's offset. Its low
                // corner must be at least 0 and its high corner below the map's size. For example,
                // with SizeY 32, Y2 20 and a stop dy of 12, hy is 32 and the piece fails at path
                // place 1.
                int lx = p.X + p.StopX[s], ly = p.Y + p.StopY[s], lz = p.Z + p.StopZ[s];
                int hx = p.X2 + p.StopX[s], hy = p.Y2 + p.StopY[s], hz = p.Z2 + p.StopZ[s];
                if (lx < 0 || ly < 0 || lz < 0 || hx >= map.SizeX || hy >= map.SizeY || hz >= map.SizeZ)
                {
                    throw PieceFail(p, s == 0 ? "from" : "path", s == 0
                        ? "platform \"" + p.Name + "\" from { " + p.X + ", " + p.Y + ", " + p.Z + " } to { " +
                            p.X2 + ", " + p.Y2 + ", " + p.Z2 + " } is outside the map, which is " + map.SizeX +
                            " across, " + map.SizeY + " up and " + map.SizeZ + " along (counting from 0)"
                        : "platform \"" + p.Name + "\" at the place " + s + " of its path (" +
                            "{ " + p.StopX[s] + ", " + p.StopY[s] + ", " + p.StopZ[s] + " }) would reach from { " + lx +
                            ", " + ly + ", " + lz + " } to { " + hx + ", " + hy + ", " + hz + " }, outside the map, " +
                            "which is " + map.SizeX + " across, " + map.SizeY + " up and " + map.SizeZ + " along");
                }
            }
        }

        // The platform is made of the map's blocks in its box, cut out of the
        // map; a box that holds no block is the error.
        private void CutPlatform(GameMap map, Piece p)
        {
            // GameMap.CutPlatform gets the box, every stop and the motion settings (speed, rest,
            // loop, running), and returns null when the box holds no block. That depends on the
            // map as the pieces before this one left it, which is why the message asks for the
            // platform to come after the pieces that build its blocks.
            if (map.CutPlatform(p.Name, p.X, p.Y, p.Z, p.X2, p.Y2, p.Z2, p.StopX, p.StopY, p.StopZ,
                p.Speed16, p.Rest10, p.Loop, p.Running) == null)
            {
                throw PieceFail(p, "from", "platform \"" + p.Name + "\" from { " + p.X + ", " + p.Y + ", " + p.Z +
                    " } to { " + p.X2 + ", " + p.Y2 + ", " + p.Z2 + " } holds no block as the map stands when it is reached: " +
                    "a platform is made of the map's blocks in its box, so put it after the pieces that build them, " +
                    "like fill { ... } then platform { ... }");
            }
        }

        // Each platform's way (every cell its blocks pass through) must hold
        // none of the map's blocks, must not share a cell with another
        // platform's way, and nothing may stand in it.
        private void CheckPlatformWays(GameMap map)
        {
            // all may be null. The local functions capture it but only run after the null check
            // further down.
            Platforms all = map.World.Platforms;
            Piece PieceOf(Platform pl)
            {
                // The declaring piece is found by kind and name, which works because
                // CheckPlatformPiece lets no two platforms on a map share a name.
                return Declared.Map.Pieces.Find(delegate (Piece o)
                {
                    return o.Kind == "platform" && o.Name == pl.Name;
                });
            }
            // A spawn or a keeper takes two cells upward, a generator or an
            // animal of a herd one.
            void Standing(string what, string name, long cx, long cy, long cz, int high)
            {
                // The column starts at the cell of the standing position and goes high cells
                // upward.
                for (int dy = 0; dy < high; dy++)
                {
                    // Fix.Cell turns the stored position into a cell coordinate before the InWay
                    // test.
                    Cell cell = new Cell(Fix.Cell(cx), Fix.Cell(cy) + dy, Fix.Cell(cz));
                    // InWay is the single check for each cell. Only on a hit is the owning
                    // platform found, by rebuilding each platform's boxes and testing whether one
                    // holds the cell.
                    if (all.InWay(cell))
                    {
                        Platform hit = all.List.Find(delegate (Platform pl)
                        {
                            List<(Cell, Cell)> boxes = new List<(Cell, Cell)>();
                            pl.Way(boxes);
                            return boxes.Exists(b =>
                                cell.X >= b.Item1.X && cell.X <= b.Item2.X &&
                                cell.Y >= b.Item1.Y && cell.Y <= b.Item2.Y &&
                                cell.Z >= b.Item1.Z && cell.Z <= b.Item2.Z);
                        });
                        throw PieceFail(PieceOf(hit), "path", what + (name != null ? " \"" + name + "\"" : "") +
                            " stands at { " + cell.X + ", " + cell.Y + ", " + cell.Z + " }, in the way of platform \"" +
                            hit.Name + "\": nothing may stand where a platform's blocks pass. Move one of them");
                    }
                }
            }
            // A map with no platforms has nothing to check, so the method returns before Ways() or
            // any standing test.
            if (all == null || all.Count == 0)
            {
                return;
            }
            // Ways() is called once, before any Way or InWay query below.
            all.Ways();
            // Blocks are read from map.Asking, and any nonzero block in a way cell fails. The
            // platform's own blocks are not found because CutPlatform cut them out of the map.
            World asking = map.Asking;
            // One list is reused for every platform and cleared before each fill, which saves an
            // allocation per platform.
            List<(Cell, Cell)> way = new List<(Cell, Cell)>();
            for (int d = 0; d < all.Count; d++)
            {
                Platform platform = all[d];
                Piece piece = PieceOf(platform);
                way.Clear();
                platform.Way(way);
                foreach ((Cell, Cell) box in way)
                {
                    Cell lo = box.Item1;
                    Cell hi = box.Item2;
                    // Cells are scanned y, then z, then x, inclusive of both corners; the first
                    // occupied cell in that order is the one reported.
                    for (int y = lo.Y; y <= hi.Y; y++)
                    {
                        for (int z = lo.Z; z <= hi.Z; z++)
                        {
                            for (int x = lo.X; x <= hi.X; x++)
                            {
                                ushort block = asking.Get(x, y, z);
                                if (block != 0)
                                {
                                    throw PieceFail(piece, "path", "platform \"" + platform.Name +
                                        "\" would pass through the block \"" + map.World.Defs.Block(block).Name +
                                        "\" at { " + x + ", " + y + ", " + z + " }, which is not its own: " +
                                        "its way (every cell its blocks pass through, from where it was built to each " +
                                        "place of its path) must be empty. Clear it, or move the platform or its path");
                                }
                            }
                        }
                    }
                    // Each platform is compared only with the ones before it, so each pair of
                    // platforms is tested once and the later one is blamed.
                    for (int earlier = 0; earlier < d; earlier++)
                    {
                        // The earlier platform's boxes are rebuilt for every box of this platform.
                        List<(Cell, Cell)> other = new List<(Cell, Cell)>();
                        all[earlier].Way(other);
                        foreach ((Cell, Cell) ob in other)
                        {
                            // Two inclusive boxes overlap when, on every axis, the larger of the
                            // lows is at most the smaller of the highs. For example, x 2 to 5
                            // against x 4 to 8 gives sx 4, which is at most 5, so they meet; (sx,
                            // sy, sz) is the overlap's lowest corner, which the message reports.
                            int sx = Math.Max(lo.X, ob.Item1.X);
                            int sy = Math.Max(lo.Y, ob.Item1.Y);
                            int sz = Math.Max(lo.Z, ob.Item1.Z);
                            if (sx <= Math.Min(hi.X, ob.Item2.X) && sy <= Math.Min(hi.Y, ob.Item2.Y) &&
                                sz <= Math.Min(hi.Z, ob.Item2.Z))
                            {
                                throw PieceFail(piece, "path", "the ways of platforms \"" + all[earlier].Name +
                                    "\" and \"" + platform.Name + "\" share the cell { " + sx + ", " + sy + ", " + sz +
                                    " }: two platforms could meet there. Give each a way of its own");
                            }
                        }
                    }
                }
            }
            // Standing is checked only after the blocks and the overlaps between ways, so those
            // errors come first.
            foreach (Spawn spawn in map.Spawns)
            {
                Standing("the spawn", spawn.Name, spawn.X, spawn.Y, spawn.Z, 2);
            }
            foreach (Keeper keeper in map.Keepers)
            {
                Standing("the keeper", keeper.Name, keeper.X, keeper.Y, keeper.Z, 2);
            }
            foreach (Generator generator in map.Generators)
            {
                Standing("the generator", generator.Name, generator.X, generator.Y, generator.Z, 1);
            }
            foreach (PlacedAnimal animal in map.Animals)
            {
                Standing("an animal of a herd", null, animal.X, animal.Y, animal.Z, 1);
            }
        }

        // One handle per platform, made the first time a script sees it.
        private LuaValue PlatformValue(Platform platform)
        {
            // The metatable's __index stays nil until PlatformLanguage fills it, so the platform
            // methods are set up on the first handle any script asks for.
            if (platformMeta["__index"].Type == LuaValueType.Nil)
            {
                PlatformLanguage();
            }
            LuaMovingPlatform handle;
            // Handles are kept per Platform object, so asking again for the same platform returns
            // the same stored LuaValue rather than a new one.
            if (!platformHandles.TryGetValue(platform, out handle))
            {
                handle = new LuaMovingPlatform { Platform = platform, Metatable = platformMeta };
                // The handle keeps its own LuaValue so the reuse above can hand back exactly that
                // value.
                handle.Value = new LuaValue(handle);
                platformHandles[platform] = handle;
            }
            return handle.Value;
        }

        private LuaValue PlatformNamed(string name)
        {
            InMatch("platform(\"" + name + "\")");
            Platforms all = match.Map.World.Platforms;
            // With no platform list, ?. gives null and the code falls through to the error with an
            // empty name list.
            Platform platform = all?.Find(name);
            if (platform != null)
            {
                return PlatformValue(platform);
            }
            List<string> names = all == null ? new List<string>() : all.List.ConvertAll<string>(delegate (Platform q)
            {
                return q.Name;
            });
            // The message depends on whether the map has any platforms, and only with some does it
            // suggest a close name and list them all.
            throw new ScriptFail(names.Count == 0
                ? "platform(\"" + name + "\"): the map has no platforms"
                : "platform(\"" + name + "\"): the map has no platform of that name" + Words.Suggest(name, names) +
                    "; its platforms are " + Words.List(names), 0);
        }

        private LuaMovingPlatform PlatformSelf(LuaFunctionExecutionContext ctx, string name, string example)
        {
            LuaMovingPlatform self;
            // A colon call passes the handle as argument 0. A dot call, or a first argument that
            // is not a platform, fails here with the example of the right form.
            if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaMovingPlatform>(out self))
            {
                throw new ScriptFail(name + " is a platform's: call it with a colon, " + example, 0);
            }
            // InMatch runs only after the receiver is known to be a platform.
            InMatch("platform:" + name);
            return self;
        }

        // The platform a player stands on, or nil.
        private LuaValue PlatformOf(IMatchPlayer player)
        {
            // player.Platform is an index into the world's platform list. A negative or
            // out-of-range index, or no current match, gives nil.
            int index = player.Platform;
            Platforms all = match?.Map.World.Platforms;
            if (all == null || index < 0 || index >= all.Count)
            {
                return LuaValue.Nil;
            }
            return PlatformValue(all[index]);
        }

        // A platform that reaches a place of its path fires the level's
        // platform handler with the platform and the place.
        public override void PlatformStopped(IMatch m, Platform platform, int stop)
        {
            // The match is set before Fire, so the handler's calls (platform(), p:...) work
            // against the match that raised the event.
            match = m;
            // The event fires only when copy is null and the level has registered a "platform"
            // handler; otherwise it just updates match.
            if (copy == null && handlers.ContainsKey("platform"))
            {
                // The place is passed as a Lua number, 1 to the path's length when counted as
                // ReadPlatformPath stores it, or 0 for the built position.
                Fire("platform", new LuaValue[] { PlatformValue(platform), (double)stop });
            }
        }

        private bool UsesPlatforms()
        {
            return Declared.Map != null && Declared.Map.Pieces.Exists(delegate (Piece p)
            {
                return p.Kind == "platform";
            });
        }

        private void ReadPlayerStates(Fields f)
        {
            // states is optional, and without it Declared.Rules.States is left as it was.
            if (!f.Has("states")) return;
            LuaValue states = f["states"];
            if (states.Type != LuaValueType.Table)
            {
                throw f.Fail("rules.states is a table of the players' states by name, like states = " +
                    "{ fly = { \"superman\" }, shiver = { \"hug_arms\", when = { \"cold\" } } }; not " +
                    Fields.Show(states), "states");
            }
            Fields listed = new Fields(this, states.Read<LuaTable>(), "rules.states", f.Call, f.CallLine,
                f.PathTo("states"), "", null, false);
            List<PlayerStateDecl> decls = new List<PlayerStateDecl>();
            foreach (string name in Keys(listed, "state"))
            {
                string where = "rules.states." + name;
                // Key names must pass Words.IsId, so a name like "Fly" or "soar-high" fails here
                // with the key pointed at.
                if (!Words.IsId(name))
                {
                    throw listed.Fail("rules.states: \"" + name + "\" must be a short name of small letters" +
                        ", digits and _, like shiver or soar", name);
                }
                LuaValue entry = listed[name];
                if (entry.Type != LuaValueType.Table)
                {
                    throw listed.Fail(where + " is a list of the level's movements (moves { ... }) by name with " +
                        "what it holds in, like " + name + " = { \"" + name + "_pose\", when = { \"cold\" } }, not " +
                        Fields.Show(entry), name);
                }
                // PlayerStateKeys limits which named keys an entry may carry, while its list part
                // holds the movement names read below.
                Fields st = new Fields(this, entry.Read<LuaTable>(), where, listed.Call, listed.CallLine,
                    listed.PathTo(name), "A player's state", PlayerStateKeys, true);
                PlayerStateDecl decl = new PlayerStateDecl();
                decl.Name = name;
                decl.Where = where;
                decl.Line = listed.Line(name);
                // Named gives a situation's index, or a negative value for any other name. A state
                // named after a situation holds exactly in that situation, so of is refused for
                // it.
                int situation = PlayerStates.Named(name);
                if (situation >= 0 && st.Has("of"))
                {
                    throw st.Fail(where + " is named as a situation, so it holds in " + name + "; of is for a " +
                        "state of another name, like soar = { \"superman\", of = \"air\" }", "of");
                }
                // decl.Of is a bitmask with bit s set for situation s, and 0 means the state holds
                // in any situation. For example, a state named after the situation at index 3 gets
                // 1 << 3 = 8.
                decl.Of = situation >= 0 ? 1 << situation : st.Has("of") ? ReadOf(st, where) : 0;
                if (st.Has("when")) ReadWhen(st, where, decl);
                if (st.Has("strength")) decl.Strength = ReadStrength(st, where);
                if (st.Has("priority")) decl.Priority = st.Whole("priority", 0, -100, 100, null);
                if (st.Has("along"))
                {
                    // along is for a state off the ground: fly, hover or air.
                    const int Air = 22;
                    // along fails only for a state limited to situations (Of not 0) that shares no
                    // bit with the off-ground mask; a state of any situation may carry along.
                    if (decl.Of != 0 && (decl.Of & Air) == 0)
                    {
                        throw st.Fail(where + ".along says whether a body off the ground lies along its way, so it " +
                            "is for a state of fly, hover or air: take it out, or say of = \"air\"", "along");
                    }
                    // along is stored as 1 or 0, and a state that does not mention it keeps its
                    // default.
                    decl.Along = (sbyte)(st.Flag("along", true) ? 1 : 0);
                }
                // st.List is the list part of the entry, the state's movement names.
                if (st.List.Count > 8)
                {
                    throw st.Fail(where + " lists " + st.List.Count + " movements; a state lists at most " +
                        8, null);
                }
                List<string> moved = new List<string>();
                for (int i = 0; i < st.List.Count; i++)
                {
                    LuaValue it = st.List[i];
                    if (it.Type != LuaValueType.String || !Words.IsId(it.Read<string>()))
                    {
                        throw st.Fail(where + " lists movements of the level's own (moves { ... }) by name in " +
                            "quotes, like " + name + " = { \"" + (name == "fly" ? "superman" : name + "_pose") +
                            "\" }; place " + (i + 1) + " is " + Fields.Show(it) + ". A player's state names no ready " +
                            "movement (stride, flap ...): those are an animal's", i + 1);
                    }
                    string move = it.Read<string>();
                    // A repeated name fails at its second place, so { "a", "b", "a" } is reported
                    // at place 3.
                    if (moved.Contains(move))
                    {
                        throw st.Fail(where + " lists " + move + " twice: list each movement once", i + 1);
                    }
                    moved.Add(move);
                }
                decl.Moves = moved.ToArray();
                decls.Add(decl);
            }
            // The total is checked after every entry is read, so a fault inside any entry is
            // reported before this one.
            if (decls.Count > 32)
            {
                throw listed.Fail("rules.states says " + decls.Count + " states; a level says at most " +
                    32, null);
            }
            // Sorting by ordinal name makes the stored order follow the names rather than the
            // order the table was walked in.
            decls.Sort(delegate (PlayerStateDecl a, PlayerStateDecl b)
            {
                return string.CompareOrdinal(a.Name, b.Name);
            });
            Declared.Rules.States = decls;
        }

        private int ReadOf(Fields st, string at)
        {
            LuaValue of = st["of"];
            List<string> names = new List<string>();
            if (of.Type == LuaValueType.String)
            {
                names.Add(of.Read<string>());
            }
            else if (of.Type == LuaValueType.Table)
            {
                Fields list = new Fields(this, of.Read<LuaTable>(), at + ".of", st.Call, st.CallLine, st.PathTo("of"),
                    "", System.Array.Empty<string>(), true);
                foreach (LuaValue item in list.List)
                {
                    // A non-string item is kept as its shown text, so it fails the situation
                    // lookup below with that text in the message.
                    names.Add(item.Type == LuaValueType.String ? item.Read<string>() : Fields.Show(item));
                }
            }
            else
            {
                throw st.Fail(at + ".of is a situation, like of = \"air\", or a list of them, like of = " +
                    "{ \"stand\", \"walk\" } (the situations: " + Words.List(PlayerStates.Names) + "); not " +
                    Fields.Show(of), "of");
            }
            int mask = 0;
            foreach (string name in names)
            {
                int s = PlayerStates.Named(name);
                if (s < 0)
                {
                    throw st.Fail(at + ".of \"" + name + "\" is not a situation of a player" +
                        Words.Suggest(name, PlayerStates.Names) + "; the situations are " + Words.List(PlayerStates.Names),
                        "of");
                }
                // Each name sets its situation's bit, and repeating a name changes nothing. For
                // example, if stand were index 0 and walk index 2, of = { "stand", "walk" } would
                // give 1 | 4 = 5.
                mask |= 1 << s;
            }
            // The mask is zero only when no name was given, as with of = {}, since every accepted
            // name sets a bit.
            if (mask == 0)
            {
                throw st.Fail(at + ".of names no situation: leave of out for a state that holds in any", "of");
            }
            return mask;
        }

        private void ReadWhen(Fields st, string at, PlayerStateDecl state)
        {
            // The measure names are the only named keys a when table may carry; its list part
            // holds conditions.
            List<string> tests = new List<string>(PlayerStates.MeasureNames);
            if (st["when"].Type == LuaValueType.String)
            {
                // A lone string is one condition. It returns early, since one test cannot pass the
                // limit of 8.
                state.When.Add(Word(st, at + ".when", st["when"].Read<string>(), "when"));
                return;
            }
            if (st["when"].Type != LuaValueType.Table)
            {
                throw st.Fail(at + ".when is a list of what must hold: conditions by name and measures, like " +
                    "when = { \"cold\", speed = { 0, 1 } }; not " + Fields.Show(st["when"]), "when");
            }
            Fields f = new Fields(this, st["when"].Read<LuaTable>(), at + ".when", st.Call, st.CallLine, st.PathTo("when"),
                "A state's when", tests.ToArray(), true);
            for (int i = 0; i < f.List.Count; i++)
            {
                LuaValue v = f.List[i];
                if (v.Type != LuaValueType.String)
                {
                    throw f.Fail(at + ".when lists conditions by name in quotes, like when = { \"cold\" }, and " +
                        "measures by name, like speed = { 4 }; place " + (i + 1) + " is " + Fields.Show(v), i + 1);
                }
                // Word rejects a listed name that is a situation or a measure, so those cannot be
                // used as conditions.
                state.When.Add(Word(f, at + ".when", v.Read<string>(), i + 1));
            }
            foreach (string measure in PlayerStates.MeasureNames)
            {
                // The measures are added after the conditions, in the order of MeasureNames. With
                // strength false, one number means "that or more".
                if (f.Has(measure)) state.When.Add(Measure(f, at + ".when", measure, false));
            }
            // Conditions and measures count together, so six conditions and three measures give 9
            // and fail.
            if (state.When.Count > 8)
            {
                throw st.Fail(at + ".when says " + state.When.Count + " tests; a state says at most " +
                    8, "when");
            }
        }

        private PlayerTestDecl ReadStrength(Fields st, string at)
        {
            LuaValue v = st["strength"];
            // A string strength is a condition, checked by Word like a when entry.
            if (v.Type == LuaValueType.String) return Word(st, at + ".strength", v.Read<string>(), "strength");
            if (v.Type == LuaValueType.Table)
            {
                Fields f = new Fields(this, v.Read<LuaTable>(), at + ".strength", st.Call, st.CallLine,
                    st.PathTo("strength"), "A state's strength", PlayerStates.MeasureNames, false);
                // A table must name exactly one measure, and holding is excluded because it has no
                // range to scale. A table with none, several or only holding falls through to the
                // error below, as does any other type.
                List<string> shown = new List<string>(PlayerStates.MeasureNames).FindAll(f.Has);
                if (shown.Count == 1 && shown[0] != "holding")
                {
                    // With strength true, Measure requires both ends, where the state begins to
                    // show and where it shows whole.
                    return Measure(f, at + ".strength", shown[0], true);
                }
            }
            throw st.Fail(at + ".strength is how much of the state shows: a condition, like strength = " +
                "\"cold\", or one measure from nought to all of it, like strength = { speed = { 5, 12 } }; not " +
                Fields.Show(v), "strength");
        }

        private static PlayerTestDecl Word(Fields f, string where, string word, object field)
        {
            // The checks run in this order: name shape, then not a situation, then not a measure,
            // so each of those misuses gets its own message.
            if (!Words.IsId(word))
            {
                throw f.Fail(where + ": \"" + word + "\" is not a condition's name: small letters, digits and _, " +
                    "like \"cold\" (the rules give it: p:condition(\"cold\", 0.7))", field);
            }
            if (PlayerStates.Named(word) >= 0)
            {
                throw f.Fail(where + ": \"" + word + "\" is a situation; say it as of = \"" + word + "\", and keep " +
                    "when for conditions and measures", field);
            }
            if (PlayerStates.MeasureNamed(word) != PlayerMeasure.None)
            {
                throw f.Fail(where + ": \"" + word + "\" is a measure; say how much, like " + word + " = { 4 } " +
                    "(4 or more) or " + word + " = { 0, 2 }", field);
            }
            return new PlayerTestDecl { Kind = PlayerMeasure.Condition, Word = word };
        }

        private PlayerTestDecl Measure(Fields w, string where, string name, bool strength)
        {
            PlayerMeasure measure = PlayerStates.MeasureNamed(name);
            // holding is the only measure that takes an item name instead of numbers; it returns
            // before any range is read.
            if (measure == PlayerMeasure.Holding)
            {
                LuaValue named = w[name];
                if (named.Type != LuaValueType.String || !Words.IsId(named.Read<string>()))
                {
                    throw w.Fail(where + ".holding names an item of the level's, like holding = \"torch\"; not " +
                        Fields.Show(named), name);
                }
                return new PlayerTestDecl { Kind = measure, Word = named.Read<string>() };
            }
            double low, high;
            (low, high) = MeasureBounds[(int)measure - 2];
            string unit, shown;
            switch (measure)
            {
                case PlayerMeasure.Turning: unit = "degrees a second"; break;
                case PlayerMeasure.Altitude: case PlayerMeasure.Height: unit = "blocks"; break;
                default: unit = "blocks a second"; break;
            }
            shown = strength ? name + " = { 5, 12 }" : name + " = { 4 } (" + name + " 4 or more) or " + name + " = { 0, 2 }";
            LuaValue v = w[name];
            List<double> bounds = new List<double>();
            if (v.Type == LuaValueType.Table)
            {
                foreach (LuaValue it in new Fields(this, v.Read<LuaTable>(), where + "." + name, w.Call, w.CallLine,
                    w.PathTo(name), "", System.Array.Empty<string>(), true).List)
                {
                    // A non-number becomes NaN, so the single IsNaN test below rejects it with the
                    // general message. A non-table value leaves bounds empty and fails on the
                    // count.
                    bounds.Add(it.Type == LuaValueType.Number ? it.Read<double>() : double.NaN);
                }
            }
            // A when measure takes one or two numbers and a strength takes exactly two. For
            // example, strength = { speed = { 5 } } fails here.
            if (bounds.Count < (strength ? 2 : 1) || bounds.Count > 2 || bounds.Exists(double.IsNaN))
            {
                throw w.Fail(where + "." + name + " is " + (strength ? "from where it begins to show to " +
                    "where it shows whole" : "a range") + " in " + unit + ", like " + shown + "; not " + Fields.Show(v), name);
            }
            foreach (double n in bounds)
            {
                // Each number must lie in the measure's own range from MeasureBounds, in the unit
                // chosen above.
                if (n < low || n > high) throw w.Fail(where + "." + name + ": " + n + " is outside " + low +
                    " to " + high + " " + unit, name);
            }
            // The ends must strictly increase, so { 5, 5 } and { 12, 5 } both fail.
            if (bounds.Count == 2 && bounds[1] <= bounds[0])
            {
                throw w.Fail(where + "." + name + " is { from, to }, the smaller first, like " + shown + "; not " +
                    "{ " + bounds[0] + ", " + bounds[1] + " }", name);
            }
            // A single number is open above: speed = { 4 } gives Lo 4 and Hi positive infinity, so
            // any speed of 4 or more passes.
            return new PlayerTestDecl {
                Kind = measure, Lo = bounds[0],
                Hi = bounds.Count == 2 ? bounds[1] : double.PositiveInfinity
            };
        }
    }
}
