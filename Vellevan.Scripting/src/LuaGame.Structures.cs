/*
 * Turns a level's structures table into StructureDecl entries and lays structures, tunnels,
 * bridges and footing into a GameMap. ReadStructures only records each structure's pieces;
 * CheckStructures must run afterwards, because it sets the bounds and cell count that StructureMap
 * uses to size its map. CarveTunnel and LayBridge both go through Along, which finds its two ends
 * with End and can place a style structure along the way. CheckInSite and CheckSiteName check a
 * site's pieces against the site's size and against names already seen, through a dictionary the
 * caller keeps and passes to each call.
 */
using Lua;
using Vellevan.Api;
using Vellevan.Core;

namespace Vellevan.Scripting;

public sealed partial class LuaGame : Mod, ISiteMaker, ISiteRules
{
    /// <summary>structures { name = { fill { ... }, stairs { ... }, animal { ... } } }: buildings the map and the sites place.</summary>
    void ReadStructures(LuaTable t, int line)
    {
        Fields f = Top(t, "structures", line);
        var names = Keys(f, "structure");
        // Counts structures declared earlier as well as these, so several structures tables
        // together cannot pass MostStructures.
        if (Declared.Structures.Count + names.Count > MostStructures)
            throw f.Fail($"structures: a level has at most {MostStructures} structures, and this one has {Declared.Structures.Count + names.Count}");
        foreach (string name in names)
        {
            if (!Words.IsId(name)) throw f.Fail($"structures: \"{name}\" must be a short name of small letters, digits and _, like hut", name);
            var value = f[name];
            if (value.Type != LuaValueType.Table)
                throw f.Fail($"structures.{name} is its pieces in braces, like {name} = {{ fill {{ from = {{ 0, 0, 0 }}, to = {{ 4, 3, 4 }}, block = \"plank\" }} }}; not {Fields.Show(value)}", name);
            var list = new Fields(this, value.Read<LuaTable>(), "structures." + name, f.Call, f.CallLine, f.PathTo(name), "A structure", Array.Empty<string>(), true);
            var s = new StructureDecl { Name = name, Line = f.Line(name) };
            for (int i = 0; i < list.List.Count; i++)
            {
                // Each list entry must read as a Piece whose Kind is one of StructurePieceNames;
                // the error names the entry counting from 1.
                if (!list.List[i].TryRead(out Piece part) || Array.IndexOf(StructurePieceNames, part.Kind) < 0)
                    throw list.Fail($"structures.{name}: entry {i + 1} is {Fields.Show(list.List[i])}; a structure holds {Words.List(StructurePieceNames)}", i + 1);
                // A piece already marked Used is refused, and marking it here makes any later
                // entry that reads as the same piece fail.
                if (part.Used) throw list.Fail($"structures.{name}: entry {i + 1} is a {part.Kind} already used", i + 1);
                part.Used = true;
                s.Pieces.Add(part);
            }
            Declared.Structures.Add(s);
        }
    }

    /// <summary>Each structure's pieces stand in its own room, from 0 up to MostStructureSide; their blocks settle its bounds.</summary>
    void CheckStructures(Action<Piece> block, Action<Piece, ShapeWords> shapeCheck)
    {
        foreach (var s in Declared.Structures)
        {
            // Bounds start at the far ends of int, so the first fill or stairs sets them; animals
            // never touch them.
            s.MinX = s.MinY = s.MinZ = int.MaxValue;
            s.MaxX = s.MaxY = s.MaxZ = int.MinValue;
            foreach (var p in s.Pieces)
            {
                // An animal is checked at its one "at" cell, and any other piece at both its from
                // and to corners, each axis from 0 to MostStructureSide - 1.
                foreach (var (field, x, y, z) in p.Kind == "animal" ? new[] { ("at", p.X, p.Y, p.Z) } : new[] { ("from", p.X, p.Y, p.Z), ("to", p.X2, p.Y2, p.Z2) })
                    if (x < 0 || y < 0 || z < 0 || x >= MostStructureSide || y >= MostStructureSide || z >= MostStructureSide)
                        throw PieceFail(p, field, $"structures.{s.Name}: {p.Kind}.{field} {{ {x}, {y}, {z} }} is outside a structure's room, 0 to {MostStructureSide - 1} each way");
                // Animals get their herd check only: no block or shape check, and no share in the
                // bounds.
                if (p.Kind == "animal") { CheckHerd(p); continue; }
                block(p);
                // Stairs are checked as a stair cut facing their own Facing; other pieces get a
                // shape check only when they name a shape.
                if (p.Kind == "stairs") shapeCheck(p, new ShapeWords { Cut = "stair", Facing = Compass[(int)p.Facing] });
                else if (p.Shape.Any) shapeCheck(p, p.Shape);
                // The from corner feeds the low bounds and the to corner the high ones.
                s.MinX = Math.Min(s.MinX, p.X); s.MinY = Math.Min(s.MinY, p.Y); s.MinZ = Math.Min(s.MinZ, p.Z);
                s.MaxX = Math.Max(s.MaxX, p.X2); s.MaxY = Math.Max(s.MaxY, p.Y2); s.MaxZ = Math.Max(s.MaxZ, p.Z2);
            }
            // MaxX below 0 means it still holds int.MinValue: the structure had no fill or stairs,
            // only animals or nothing.
            if (s.MaxX < 0)
                throw new ScriptFail($"structures.{s.Name} lays no blocks: give it a fill or stairs, like fill {{ from = {{ 0, 0, 0 }}, to = {{ 4, 3, 4 }}, block = \"plank\" }}", s.Line);
            // The cast to long comes before the products, so a large room cannot overflow int;
            // bounds 0..4, 0..3, 0..4 give 5 × 4 × 5 = 100 cells.
            s.Cells = (long)(s.MaxX - s.MinX + 1) * (s.MaxY - s.MinY + 1) * (s.MaxZ - s.MinZ + 1);
        }
    }

    /// <summary>A structure's blocks laid in a map of their own, at the structure's own cells.</summary>
    GameMap StructureMap(StructureDecl s, Definitions defs)
    {
        // The map runs from 0 up to the highest bound, not from the low bounds, so pieces keep
        // their own cells.
        var map = new GameMap(s.MaxX + 1, s.MaxY + 1, s.MaxZ + 1, defs);
        foreach (var p in s.Pieces)
            if (p.Kind == "fill") map.Fill(p.X, p.Y, p.Z, p.X2, p.Y2, p.Z2, p.Block == "air" ? 0 : ValueOf(defs, defs.Block(p.Block).Id, p.Shape));
            else if (p.Kind == "stairs") Stairs(map, defs, defs.Block(p.Block).Id, p);
        map.Built();
        return map;
    }

    /// <summary>Makes the ground level under a copy: what stands above its floor is cleared, and the gap under it filled with footing.</summary>
    static void LayFooting(GameMap map, int x0, int z0, int sizeX, int sizeZ, int baseY, ulong footing)
    {
        for (int z = z0; z < z0 + sizeZ; z++)
            for (int x = x0; x < x0 + sizeX; x++)
            {
                int ground = map.GroundAt(x, z);
                // With baseY 10: ground at 12 clears cells 10 to 12; ground at 8 fills cell 9 with
                // footing; ground at 9 needs nothing, since the cell just under the floor is
                // already ground.
                if (ground >= baseY) map.Fill(x, baseY, z, x, ground, z, 0);
                else if (ground < baseY - 1) map.Fill(x, Math.Max(0, ground + 1), z, x, baseY - 1, z, footing);
            }
    }

    /// <summary>
    /// A tunnel writes 0 (air) over Height cells up; a bridge writes one layer of its block.
    /// </summary>
    void CarveTunnel(GameMap map, Definitions defs, Piece p) => Along(map, defs, p, p.Height, 0);

    void LayBridge(GameMap map, Definitions defs, Piece p) => Along(map, defs, p, 1, defs.Block(p.Block).Id);

    /// <summary>Walks a tunnel's or a bridge's way from one end to the other, a cell a step: at each, its width across and its
    /// height up are filled with value, and its style is laid every so often.</summary>
    void Along(GameMap map, Definitions defs, Piece p, int height, ulong value)
    {
        var (x0, y0, z0) = End(map, p, p.FromName, "from", p.X, p.Y, p.Z);
        var (x1, y1, z1) = End(map, p, p.ToName, "to", p.X2, p.Y2, p.Z2);
        var w = map.World;
        // Both ends must lie inside the map; the error is reported on the piece's to field.
        foreach (var (x, y, z) in new[] { (x0, y0, z0), (x1, y1, z1) })
            if (x < 0 || y < 0 || z < 0 || x >= w.SizeX || y >= w.SizeY || z >= w.SizeZ)
                throw PieceFail(p, "to", $"{p.Kind} from {{ {x0}, {y0}, {z0} }} to {{ {x1}, {y1}, {z1} }} goes outside the map, which is {w.SizeX} across, {w.SizeY} up and {w.SizeZ} along");
        // The step count is the largest difference on any axis, so no axis moves more than one
        // cell per step. From (0,5,0) to (10,8,3) there are 10 steps, and step 4 lands at x 4, y 5
        // + round(1.2) = 6, z round(1.2) = 1.
        int steps = Math.Max(Math.Abs(x1 - x0), Math.Max(Math.Abs(y1 - y0), Math.Abs(z1 - z0)));
        // A tie between the x and z spans counts as along x; facing follows the sign of the longer
        // span.
        bool alongX = Math.Abs(x1 - x0) >= Math.Abs(z1 - z0);
        var facing = alongX ? (x1 >= x0 ? Facing.East : Facing.West) : (z1 >= z0 ? Facing.South : Facing.North);
        for (int i = 0; i <= steps; i++)
        {
            // Math.Max(1, steps) keeps the division valid when both ends are the same cell, which
            // gives a single step.
            int x = x0 + (int)Math.Round((double)(x1 - x0) * i / Math.Max(1, steps));
            int y = y0 + (int)Math.Round((double)(y1 - y0) * i / Math.Max(1, steps));
            int z = z0 + (int)Math.Round((double)(z1 - z0) * i / Math.Max(1, steps));
            // The width is centred across the way and clamped to the map: width 3 at 5 covers 4 to
            // 6, width 4 covers 3 to 6.
            int a0 = Math.Max(0, (alongX ? z : x) - p.Width / 2), a1 = Math.Min((alongX ? w.SizeZ : w.SizeX) - 1, (alongX ? z : x) - p.Width / 2 + p.Width - 1);
            // Height is clipped at the top of the map.
            map.Fill(alongX ? x : a0, y, alongX ? a0 : z, alongX ? x : a1, Math.Min(w.SizeY - 1, y + height - 1), alongX ? a1 : z, value);
            // The style is placed at step 0 and then every Every steps, so the first end always
            // gets one; on a bridge it stands one cell above the deck.
            if (p.Style != null && i % p.Every == 0)
                PlaceStructure(map, defs, new Piece { Kind = "place", Line = p.Line, Structure = p.Style, Used = true, X = x, Y = p.Kind == "bridge" ? y + 1 : y, Z = z, Facing = facing });
        }
    }

    /// <summary>One end of a tunnel or a bridge: its own cell, or the place of the map's piece it names.</summary>
    (int, int, int) End(GameMap map, Piece p, string name, string field, int x, int y, int z)
    {
        // With no name, the piece's own coordinates are used as given.
        if (name == null) return (x, y, z);
        // The piece itself is left out, so an end cannot name its own piece.
        var named = Declared.Map.Pieces.Find(q => q.Name == name && q != p);
        if (named == null)
            throw PieceFail(p, field, $"{p.Kind}.{field} \"{name}\" names no piece of the map{Words.Suggest(name, Declared.Map.Pieces.FindAll(q => q.Name != null).ConvertAll(q => q.Name))}");
        // A named piece on the ground gives the cell one above the ground in its column instead of
        // its own y.
        return (named.X, named.OnGround ? map.GroundAt(named.X, named.Z) + 1 : named.Y, named.Z);
    }

    /// <summary>A block's id by its name, 0 (air) when none is named; "none" also names none.</summary>
    static ushort KindNamed(string name, Definitions defs) => At((null, defs), name);
    /// <summary>
    /// The word NoWord gives 0, the same as naming no block.
    /// </summary>
    static ushort KindOrNone(string name, Definitions defs) => name == NoWord ? (ushort)0 : KindNamed(name, defs);

    void CheckInSite(SiteDecl s, Piece p, int x, int y, int z, string field)
    {
        // Site coordinates count from 0, so the highest valid value on each axis is its size minus
        // 1.
        if (x < 0 || y < 0 || z < 0 || x >= s.SizeX || y >= s.SizeY || z >= s.SizeZ)
            throw PieceFail(p, field, $"site {s.Name}: {p.Kind}.{field} {{ {x}, {y}, {z} }} is outside the site, which is {s.SizeX} across, {s.SizeY} up and {s.SizeZ} along (counting from 0)");
    }

    void CheckSiteName(SiteDecl s, Piece p, Dictionary<string, Piece> names, string kind)
    {
        // The key joins kind and name, so pieces of different kinds may share a name, but two of
        // one kind may not.
        if (names.TryGetValue(kind + " " + p.Name, out var other))
            throw PieceFail(p, "name", $"site {s.Name}: two {kind}s are named \"{p.Name}\" (the other on {PlaceWords(other.Line)})");
        names[kind + " " + p.Name] = p;
    }
}
