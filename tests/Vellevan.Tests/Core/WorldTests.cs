/*
 * Checks that terrain generation is repeatable: two maps built from the same recipe must match
 * cell for cell and by fingerprint, whatever order their columns are made in. Map builds a 48 by
 * 48 by 48 ground with hills, sand by water, grass, trees, flowers, tunnels and iron ore.
 */
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Tests.Core;

public class WorldTests
{
    // A ground as a level would give it: hills over a sea, grass over earth over stone, flowers and trees, caves and ore.
    static GameMap Map()
    {
        var defs = new Definitions();
        foreach (var b in new[] { "grass", "earth", "stone", "sand", "wood", "leaves", "iron" }) defs.Add(new BlockDef { Name = b });
        defs.Add(new BlockDef { Name = "water", Shape = BlockShape.Liquid, Solid = false });
        defs.Add(new BlockDef { Name = "flower", Shape = BlockShape.Plant, Solid = false });
        ushort Id(string name) => defs.Block(name).Id;
        var t = new Terrain { Step = GroundStep.Half, Under = Id("earth"), Deep = Id("stone"), Water = 18, WaterKind = Id("water") };
        // The lift part is set up before the height formula, which refers to it by name through
        // t.PartNames.
        Terrain.OrderParts(new List<(string, string)> { ("lift", "8*hills(40)") }, 7, 64, 64, t.PartNames, t.Parts);
        t.Height = TerrainFormula.Parse("14 + lift", 7, 64, 64, out _, t.PartNames);
        t.Rules.Add(new GroundRule { Test = GroundRule.When.NearWater, Kind = Id("sand") });
        t.Rules.Add(new GroundRule { Test = GroundRule.When.Always, Kind = Id("grass") });
        var tree = new TreeKind { Name = "oak", Trunk = Id("wood"), Leaves = Id("leaves"), HeightMin = 5, HeightMax = 7, WidthMin = 3, WidthMax = 5 };
        t.Trees.Add(tree);
        t.Grows.Add(new GrowRule { Tree = tree, Reach = tree.Reach, OneIn = 40 });
        t.Grows.Add(new GrowRule { Plant = Id("flower"), OneIn = 6, On = Id("grass") });
        t.Caves = new Caves();
        t.Caves.Kinds.Add(new CaveKind { Shape = CaveShape.Tunnels, Size = 3, Every = 16 });
        t.Caves.Ores.Add(new OreRule { Kind = Id("iron"), From = 2, To = 40, Veins = 6, Share = 4000 });
        return new GameMap(48, 48, 48, defs, t);
    }

    [Fact]
    public void TheSameRecipeMakesTheSameGround()
    {
        GameMap a = Map(), b = Map();
        Assert.Equal(a.Recipe.Fingerprint(), b.Recipe.Fingerprint());
        // A lazy world makes its columns as they are read, which is what lets the two reading
        // orders below differ.
        Assert.True(a.World.Lazy);
        // The second world makes its columns in the other order, and the first of them again after dropping it.
        var cells = new List<ulong>();
        // Cells go into the list in y, z, x order, so the index is (y*48 + z)*48 + x. For x=3,
        // y=1, z=2 that gives (48+2)*48+3 = 2403.
        for (int y = 0; y < 48; y++) for (int z = 0; z < 48; z++) for (int x = 0; x < 48; x++) cells.Add(a.World.Value(x, y, z));
        a.World.DropColumnAt(0, 0);
        // i starts at 110592, one past the last cell. Going backwards, --i gives 110591 for
        // (47,47,47), which matches the forward list.
        int solid = 0, wet = 0, i = cells.Count;
        for (int y = 47; y >= 0; y--) for (int z = 47; z >= 0; z--) for (int x = 47; x >= 0; x--)
        {
            Assert.Equal(cells[--i], b.World.Value(x, y, z));
            solid += b.World.Solid(x, y, z) ? 1 : 0;
            wet += b.World.Liquid(x, y, z) ? 1 : 0;
        }
        for (int y = 0; y < 48; y++) Assert.Equal(b.World.Value(3, y, 5), a.World.Value(3, y, 5));
        // Requires between 10 and 40 full layers' worth of solid cells, that is 23040 to 92160.
        Assert.InRange(solid, 48 * 48 * 10, 48 * 48 * 40);
        Assert.True(wet > 0);
        Assert.Equal(a.World.ContentFingerprint(), b.World.ContentFingerprint());
    }
}
