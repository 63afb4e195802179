using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using LuaValue = Lua.LuaValue;
using LuaTable  = Lua.LuaTable;
using LuaValueType = Lua.LuaValueType;

namespace Vellevan.Scripting
{
    public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
    {
        /// <summary>
        /// Builds a case-sensitive, culture-free set of the names the selector gives. Two items
        /// with the same name leave one entry, so the set can have fewer entries than the list.
        /// </summary>
        internal static HashSet<string> Set<T>(List<T> list, Func<T, string> name)
        {
            var s = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in list) s.Add(name(item));
            return s;
        }

        /// <summary>the one line for "no such item": surfaces what it should have been instead of leaving the player to guess</summary>
        private static string UnknownItem(string name, (HashSet<string> itemNames, List<string> items) a) =>
            a.itemNames.Count == 0
                ? $"\"{name}\" is not an item: the game declares no items {{ ... }}"
                : $"\"{name}\" is not an item{Words.Suggest(name, a.itemNames)}. Items: {Words.List(a.itemNames)}";

        /// <summary>
        /// The message gives a suggestion, then the declared keys. When no keys are declared, it
        /// shows how to add one instead: key "hello" ends with ": add it, like texts { hello =
        /// "..." }". The doubled braces are literal braces in the interpolated text.
        /// </summary>
        private static string UnknownText(string key, (List<string> texts, List<string> textKeys) a) =>
            $"\"{key}\" is not declared in texts {{ ... }}{Words.Suggest(key, a.textKeys)}" +
            (a.textKeys.Count > 0
                ? ". Texts: " + Words.List(a.textKeys)
                : $": add it, like texts {{ {key} = \"...\" }}");

        /// <summary>
        /// Groups names first by the file Script.FileOf gives for the place, then by call. Each
        /// inner collection is created the first time it is needed. Ordinal sorted collections keep
        /// the order of files' calls and names the same from run to run.
        /// </summary>
        private static void Churned(int place, string call, string name, IDictionary<int, SortedDictionary<string, SortedSet<string>>> byFile)
        {
            var file = Script.FileOf(place);
            if (!byFile.TryGetValue(file, out var byCall))
                byFile[file] = byCall = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            if (!byCall.TryGetValue(call, out var names)) 
                byCall[call] = names = new SortedSet<string>(StringComparer.Ordinal);
            names.Add(name);   // once per name, so a module that repeats itself is not counted twice
        }

        /// <summary>
        /// Sorts the list in place by ordinal name, so the result does not depend on the machine's
        /// culture. List.Sort is not stable, so items with equal names may end up in either order.
        /// </summary>
        internal static void ByName<T>(List<T> list, Func<T, string> name)
        {
            list.Sort(new Comparison<T>((a, b) => string.CompareOrdinal(name(a), name(b))));   // portable across machines
        }

        /// <summary>
        /// True as soon as any entry of a.texts passes the test; List.Exists stops at the first
        /// match.
        /// </summary>
        private static bool Has(Func<string, bool> test,
            (List<string> texts, List<string> items) a)
        {
            return a.texts.Exists(new Predicate<string>(test));
        }

        /// <summary>
        /// "air" is id 0 without a lookup; every other name goes through the definitions.
        /// </summary>
        private static ushort Resolve(string name, (HashSet<string> files, Definitions defs) a)
        {
            return name == "air" ? (ushort)0 : a.defs.Block(name).Id;
        }

        /// <summary>a number, or nil when the field is not given</summary>
        private float? Number(string field, (Fields f, string where) a, double min = 0, double max = 1)
        {
            // An absent field gives null, so a caller can tell "not given" apart from a given 0.
            if (!a.f.Has(field)) return null;
            return (float)a.f.Number(field, 0, min, max);
        }

        /// <summary>a colour, read as "#RRGGBB", with the file and field named in the failure</summary>
        private int? Colour(string field, (Fields f, string where) a)
        {
            if (!a.f.Has(field)) return null;
            var text = a.f.Text(field, null, null);
            // Throws when Words.Colour cannot read the text. The message quotes the text as
            // written, so the player sees exactly what was refused.
            return Words.Colour(text, out var colour) ? colour : throw a.f.Fail($"{a.where}.{field} must be written \"#RRGGBB\", like \"#7BE08A\", not \"{text}\"", field);
        }

        /// <summary>a picture's name: checked against the level's folder when there is one, otherwise only as a name</summary>
        private string Picture(string field, (Fields f, string where) a)
        {
            if (!a.f.Has(field)) return null;
            var name = a.f.Text(field, null, null);
            // A given but empty name is returned as it stands, skipping both checks below.
            if (name.Length == 0) return name;
            // With a level folder the picture must exist there (NeedPicture). Without one, only
            // the shape of the name can be checked.
            if (Folder != null) 
                NeedPicture(a.f, a.where, field, name);
            else if (!Vellevan.Core.Pictures.IsName(name)) 
                throw a.f.Fail($"{a.where}.{field}: \"{name}\" cannot be a picture's name: small letters, digits and _, starting with a letter", field);
            return name;
        }

        /// <summary>how many frames a picture is laid out in: a square number, or what the level's folder says of the picture</summary>
        private int Frames(string field, string pictureField, string picture, (Fields f, string where) a)
        {
            // Frames only make sense with a picture, so an explicit count without one is refused.
            // The count read is 1 to 64, and EffectLayer.IsFrames decides which of those are
            // accepted. Without the field, the folder's count is used when there is a picture and
            // a folder, otherwise 1.
            int frames;
            if (a.f.Has(field))
            {
                if (string.IsNullOrEmpty(picture)) 
                    throw a.f.Fail($"{a.where}.{field} says how many frames its {pictureField} picture holds, and it names none" +
                        $": give it {pictureField} = \"dust\" too (a flipbook drawn with frames(16): ./vellevan guide pictures)", field);
                frames = a.f.Whole(field, 1, 1, 64, null);
                if (!EffectLayer.IsFrames(frames)) 
                    throw a.f.Fail($"{a.where}.{field} is how many frames its picture holds, a square number laid out row by row: 4, 9, 16, 25, 36, 49 or 64" +
                        $" (the kit's flipbooks have 16, four by four), or 1 for a picture of one, not {frames}", field);
            }
            else frames = !string.IsNullOrEmpty(picture) && Folder != null ? Folder.FramesOf(picture) : 1;
            // UsesAirFrames is only ever set here, never cleared, so one picture with several
            // frames marks it for the whole level.
            if (frames > 1) UsesAirFrames = true;
            return frames;
        }

        /// <summary>a number by name, within its bounds, or nil when the field is not given</summary>
        private float? Number(string field, double min, double max, string says, (Fields f, string where) a)
        {
            if (!a.f.Has(field)) return null;
            var v = a.f[field];
            // A non-number fails on the type test before anything is read. The range test is
            // negated rather than written as n < min || n > max, so NaN also fails, since every
            // comparison with NaN is false. With min 0 and max 1, the value 1.5 fails, and so does
            // the text "x", shown through Fields.Show.
            if (v.Type != LuaValueType.Number || v.Read<double>() is var n && !(n >= min && n <= max)) 
                throw a.f.Fail($"{a.where}.{field} is {says}, not {Fields.Show(v)}", field);
            return (float)v.Read<double>();
        }

        /// <summary>
        /// Reads a platform table into the piece in a fixed order. Name, box and size come first.
        /// The path, speed and wait follow, then loop and running. The path check comes last
        /// because it needs the loop.
        /// </summary>
        private void ReadPlatform(Fields f, Piece p)
        {
            p.Name = f.Text("name", null, "name = \"lift\"");
            if (!Words.IsId(p.Name))
                throw f.Fail($"platform.name \"{p.Name}\" must be a short name of small letters, digits and _, like lift_1", "name");
            Box(f, p);
            // The box is inclusive at both ends: X 0 to X2 15 is 16 across.
            int[] size = { p.X2 - p.X + 1, p.Y2 - p.Y + 1, p.Z2 - p.Z + 1 };
            if (Math.Max(size[0], Math.Max(size[1], size[2])) > 16)
                throw f.Fail($"platform \"{p.Name}\" is {size[0]} across, {size[1]} up and {size[2]} along: a platform is at most 16 blocks on each side", "to");
            ReadPlatformPath(f, p);
            var speed = f.Number("speed", 2, 0.5, 8);
            var wait = f.Number("wait", 1, 0, 60);
            // Speed is kept in sixteenths of a block. Speed 2 gives 32, and the bounds 0.5 and 8
            // give exactly the clamp's 8 and 128.
            p.Speed16 = (int)Math.Max(8, Math.Min(128, Math.Round(speed * 16)));
            // The wait is kept in tenths. Wait 1 gives 10, and it is capped at Platform.MostRest even
            // though wait itself may reach 60.
            p.Rest10 = (int)Math.Max(0, Math.Min(Platform.MostRest, Math.Round(wait * 10)));
            var loop = f.Text("loop", "back", null);
            // The loop's position in PlatformLoops is cast straight to PlatformLoop. The two must
            // list their entries in the same order.
            var index = Array.IndexOf(PlatformLoops, loop);
            if (index < 0)
                throw f.Fail($"platform.loop \"{loop}\" is not one of {Words.List(PlatformLoops)}{Words.Suggest(loop, PlatformLoops)}: " +
                    "\"back\" goes the same way back, \"round\" goes straight from the last stop to the first, \"once\" stays at the last", "loop");
            p.Loop = (PlatformLoop)index;
            p.Running = f.Flag("running", true);
            // Returns null when the stops and the loop make a usable path, otherwise the reason it
            // is refused.
            var refusal = Platform.PathRefusal(p.StopX, p.StopY, p.StopZ, p.Loop);
            if (refusal != null)
                throw f.Fail($"platform \"{p.Name}\": {refusal}. Each place of path is {{ dx, dy, dz }} in whole blocks from where it was built, " +
                    "and moves along one of them from the one before, like path = { { 8, 0, 0 }, { 8, 0, 6 } }", "path");
        }

        private int RecipeLine(int recipesLine, object[] path)
        {
            // Recipes are always located under the "recipes" call with the line given here.
            return LineOf("recipes", recipesLine, path);
        }

        private void Note(string name, int line, Dictionary<string, int> at)
        {
            // Only the first line seen for a name is kept; repeats and null names change nothing.
            if (name != null && !at.ContainsKey(name)) at[name] = line;
        }

        private int LineOf(string call, object[] path)
        {
            return LineOf(call, declaredAt.TryGetValue(call, out var line) ? line : 0, path);
        }

        private static ushort At((HashSet<string> files, Definitions defs) a, string name)
        {
            // A null name is id 0, the same id Resolve gives "air".
            return name == null ? (ushort)0 : a.defs.Block(name).Id;
        }

        /// <summary>
        /// Fails in two ways: the name is not a declared block, or it is declared but not a liquid.
        /// Both failures point at the terrain declaration's line.
        /// </summary>
        private void CheckLiquid(string name, string where, TerrainDecl d)
        {
            var block = Declared.Blocks.Find(b => b.Name == name);
            if (block == null)
            {
                var liquids = Declared.Blocks.FindAll(b => b.Shape == BlockShape.Liquid).ConvertAll(b => b.Name);
                // The water sea level gets its own message. It also names the first declared
                // liquid, when there is one, as an alternative.
                var message = name == "water" && where == "terrain.water"
                    ? "terrain.water is the sea's level, and the sea is made of the block named water, which this level does not have: " +
                        "add water = { look = \"water\", shape = \"liquid\" } to blocks" +
                        (liquids.Count > 0 ? ", or name one of its liquids with liquid = \"" + liquids[0] + "\"" : "")
                    : $"{where}: \"{name}\" is not a kind of block{Words.Suggest(name, Declared.Blocks.ConvertAll(b => b.Name))}: " +
                        $"declare it, like {name} = {{ look = \"water\", shape = \"liquid\" }}";
                throw new ScriptFail(message, d.Line);
            }
            if (block.Shape != BlockShape.Liquid)
                throw new ScriptFail(where + ": \"" + name + "\" is not a liquid: water stands in a liquid's block, like water = { look = \"water\", shape = \"liquid\" }" +
                    (name == "water" && d.Liquid == null ? ", or name a liquid with liquid = \"...\"" : ""), d.Line);
        }

        internal static bool MovesOrGrips((string, string) key)
        {
            // Only the first part of the key is tested; the second can be anything.
            return key.Item1 == "moves" || key.Item1 == "grips";
        }

        private sealed class RawKind
        {
            /// <summary>
            /// Name starts as an empty string rather than null; the other references may stay null.
            /// </summary>
            public string              Name   = "";
            public string?             Like;
            public LuaTable?           Table;
            public string?             Call;
            public int                 CallLine;
            public object[]?           Path;
            public LuaGame             Owner;
        }

        private sealed class LuaPlayer : Lua.ILuaUserData
        {
            /// <summary>
            /// Wraps a match player for Lua, along with the tables and value that go with it there.
            /// </summary>
            public IMatchPlayer Player;
            public LuaTable Data;
            public LuaValue Value;
            public LuaTable Drawer;
            public string Marked;
            public LuaTable Metatable { get; set; }
        }

        private sealed class LuaAway : Lua.ILuaUserData
        {
            public LuaTable Metatable { get; set; }
            /// <summary>
            /// Key and Name start empty rather than null.
            /// </summary>
            public string Key = "";
            public string Name = "";
        }

        /// <summary>where a structure's cells land when it is turned by quarters and centred on a spot</summary>
        private readonly struct CopyFrame
        {
            public readonly int Quarters;
            public readonly int Width;
            public readonly int Depth;
            public readonly int OriginX;
            public readonly int OriginZ;
            public readonly int BaseY;
            public readonly int MinX;
            public readonly int MinY;
            public readonly int MinZ;

            public CopyFrame(StructureDecl s, int quarters, int atX, int atZ, int baseY)
            {
                // Keeps only the low two bits, so 5 turns like 1, and -1 turns like 3.
                Quarters = quarters & 3;
                MinX = s.MinX;
                MinY = s.MinY;
                MinZ = s.MinZ;
                Width = s.MaxX - s.MinX + 1;
                Depth = s.MaxZ - s.MinZ + 1;
                // An odd number of quarters swaps the footprint: a 5 by 3 structure covers 3 by 5
                // once turned.
                var sizeX = (Quarters & 1) == 0 ? Width : Depth;
                var sizeZ = (Quarters & 1) == 0 ? Depth : Width;
                // Centres by integer halving: size 5 at x 10 starts at 8 and covers 8 to 12. Size
                // 4 also starts at 8 and covers 8 to 11, so an even size sits one cell past the
                // middle.
                OriginX = atX - sizeX / 2;
                OriginZ = atZ - sizeZ / 2;
                BaseY = baseY;
            }

            public Cell At(int x, int y, int z)
            {
                // Offsets are taken from the structure's minimum corner, so every turned offset
                // lands in 0 to size minus 1.
                var dx = x - MinX;
                var dz = z - MinZ;
                int turnedX, turnedZ;
                switch (Quarters)
                {
                    // With Width 3 and Depth 2, cell (0, 0) goes to (0, 2) and cell (2, 1) goes to
                    // (1, 0). Both fall inside the turned 2 by 3 footprint.
                    case 1:
                        turnedX = dz;
                        turnedZ = Width - 1 - dx;
                        break;
                    case 2:
                        turnedX = Width - 1 - dx;
                        turnedZ = Depth - 1 - dz;
                        break;
                    case 3:
                        turnedX = Depth - 1 - dz;
                        turnedZ = dx;
                        break;
                    default:
                        turnedX = dx;
                        turnedZ = dz;
                        break;
                }
                // Height is only shifted onto the base, never turned.
                return new Cell(OriginX + turnedX, BaseY + (y - MinY), OriginZ + turnedZ);
            }

            /// <summary>
            /// Matches the sizes the constructor centred on, so callers can size the turned
            /// footprint.
            /// </summary>
            public int SizeX => (Quarters & 1) != 0 ? Depth : Width;

            public int SizeZ => (Quarters & 1) != 0 ? Width : Depth;
        }
    }
}
