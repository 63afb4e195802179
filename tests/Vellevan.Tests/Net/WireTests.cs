/*
 * Checks that data written by the network and save codecs reads back unchanged. The Defs and
 * SmallWorld helpers build a three-block world, and SameCells compares two worlds cell by cell.
 * One test writes a full welcome message in the order the server writes it and loads it through
 * GameClient. The others round-trip a batch of block ops, player-state tables, and a packed
 * region.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Tests.Net;

public class WireTests
{
    static Definitions Defs()
    {
        var defs = new Definitions();
        // The welcome and region tests look blocks up by name, so all three names must be added
        // here.
        foreach (var b in new[] { "grass", "earth", "stone" }) defs.Add(new BlockDef { Name = b });
        return defs;
    }

    // Earth under grass, with a stone tower placed by the game: 40 x 20 x 24, so over one piece across and high.
    static World SmallWorld(Definitions defs)
    {
        var world = new World(40, 20, 24, defs);
        // The ids come from the definitions, so the world stores whatever ids Add gave out.
        ulong grass = defs.Block("grass").Id, earth = defs.Block("earth").Id;
        for (int z = 0; z < 24; z++) for (int x = 0; x < 40; x++)
        {
            // Each column gets earth at y 0 to 3 and grass at y 4, all set with SetMap. The
            // welcome test expects Placed to hold only the tower, so these ground cells are not
            // counted there.
            for (int y = 0; y < 4; y++) world.SetMap(x, y, z, earth);
            world.SetMap(x, 4, z, grass);
        }
        // This places y 5 through 17, which is 13 cells at x 17, z 3. That is the count the
        // welcome test asserts, and Cell(17, 9, 3) is one of them.
        for (int y = 5; y < 18; y++) world.Place(new Cell(17, y, 3), defs.Block("stone").Id);
        return world;
    }

    static void SameCells(World a, World b)
    {
        // Sizes are compared first, so the cell loops below read inside both worlds.
        Assert.Equal((a.SizeX, a.SizeY, a.SizeZ), (b.SizeX, b.SizeY, b.SizeZ));
        for (int y = 0; y < a.SizeY; y++) for (int z = 0; z < a.SizeZ; z++) for (int x = 0; x < a.SizeX; x++)
            Assert.Equal(a.Value(x, y, z), b.Value(x, y, z));
    }

    [Fact]
    public void AWelcomeTheServerWritesReadsBackToTheSameWorld()
    {
        var defs = Defs();
        var world = SmallWorld(defs);
        // In the order the server's welcome writes it.
        var w = new BitWriter();
        // Id 3, tick rate 20, server tick 500 and world rev 7 are the values asserted on the
        // client below.
        w.Byte((byte)Msg.Welcome); w.Byte(3); w.Byte(20); w.UInt(500); w.UInt(7); w.String("mod");
        Codec.WriteTeams(w, new List<TeamInfo> { new TeamInfo { Id = "red", Name = "Red", Colour = 0xff0000 } });
        Codec.WriteDefs(w, defs);
        Codec.WriteWorld(w, world);
        Codec.WriteThings(w, new List<ThingState>());
        Codec.WriteAnimals(w, new List<AnimalState>());
        Codec.WriteFuses(w, new List<(Cell, uint)>());
        var state = new PlayerState();
        Codec.WriteState(w, in state);
        Codec.WriteView(w, new MatchView());
        Codec.WriteOwn(w, new OwnView());
        Codec.WriteMood(w, new Mood());
        w.UInt(0);
        BreathCodec.WriteLasting(w, new List<EffectNews>());
        w.String("Meadow");
        w.Bool(false);
        var bytes = w.ToArray();

        // A null problem means the whole buffer is accepted, so Welcomed should then build a
        // joined client.
        Assert.Null(GameClient.WelcomeProblem(bytes, bytes.Length));
        var client = GameClient.Welcomed(bytes, bytes.Length);
        Assert.True(client.Joined);
        Assert.Equal(((byte)3, 20, 500u, 7u), (client.Id, client.TickRate, client.ServerTick, client.WorldRev));
        Assert.Equal("Red", client.Teams[0].Name);
        Assert.Equal("Meadow", client.WorldTitle);
        SameCells(world, client.World);
        Assert.Equal(13, client.World.Placed.Count);
        Assert.True(client.World.IsPlaced(new Cell(17, 9, 3)));

        // Cut short, it is refused with a reason rather than taken.
        Assert.NotNull(GameClient.WelcomeProblem(bytes, bytes.Length / 2));
    }

    [Fact]
    public void AnOpsBatchOfPlacedAndBrokenBlocksReadsBackTheSame()
    {
        // The second op uses x of -3 and z of 70000, so the cell encoding has to carry negative
        // and large coordinates.
        var ops = new[]
        {
            new BlockOp { Kind = OpKind.Block, Cell = new Cell(5, 6, 7), Value = BlockValue.Of(3, 0, 2, 0, false), Placed = true, By = 4, BySeq = 99 },
            new BlockOp { Kind = OpKind.Block, Cell = new Cell(-3, 0, 70000), Value = 0, By = Codec.Nobody },
        };
        var w = new BitWriter();
        // The reader below reads the type byte, the uint and the VarUInt count in this same order.
        w.Byte((byte)Msg.Ops); w.UInt(41); w.VarUInt((uint)ops.Length);
        foreach (var op in ops) Codec.WriteOp(w, in op);

        var r = new BitReader(w.ToArray());
        Assert.Equal((byte)Msg.Ops, r.Byte());
        Assert.Equal(41u, r.UInt());
        Assert.Equal((uint)ops.Length, r.VarUInt());
        foreach (var op in ops)
        {
            var back = Codec.ReadOp(r);
            Assert.Equal((op.Kind, op.Cell, op.Value, op.Placed, op.By, op.BySeq), (back.Kind, back.Cell, back.Value, back.Placed, back.By, back.BySeq));
        }
        // The reads must not set Overrun, since they consumed only what was written.
        Assert.False(r.Overrun);
    }

    [Fact]
    public void ALevelWithNoPlayersStatesReadAfterOneWithThemLeavesNone()
    {
        var had = Defs();
        had.PlayerConditions.Add("tired");
        had.PlayerStates.Add(new PlayerStateDef { Name = "resting" });
        var read = Defs();
        // Both tables are read into the same read definitions. The second level has no conditions
        // or states, so reading it has to empty what the first level filled, not keep it.
        foreach (var level in new[] { had, Defs() })
        {
            var w = new BitWriter();
            PlayerStatesCodec.WriteTables(w, level);
            PlayerStatesCodec.ReadTables(new BitReader(w.ToArray()), read);
        }
        Assert.Empty(read.PlayerStates);
        Assert.Empty(read.PlayerConditions);
    }

    [Fact]
    public void SavedRegionsUnpackToTheSameCells()
    {
        var defs = Defs();
        var world = SmallWorld(defs);
        // Every piece of region 0, 0 packed as the server's capture packs them.
        var pieces = new List<SaveCodec.RegionPiece>();
        // This 3 x 2 x 2 loop yields the 12 pieces that the unpack is expected to return.
        for (int px = 0; px < 3; px++) for (int pz = 0; pz < 2; pz++) for (int py = 0; py < 2; py++)
        {
            var forms = new ushort[4096];
            world.PieceForms(px, py, pz, forms);
            pieces.Add(new SaveCodec.RegionPiece { X = px, Y = py, Z = pz, Forms = forms });
        }
        // Kinds are named through the definitions. That is how region.Kinds can later map the
        // stone id back to "stone".
        var data = SaveCodec.PackRegion(0, 0, pieces, world.FormValues(), k => defs.Block(k).Name, s => "");

        var region = SaveCodec.UnpackRegion(data, 0, 0);
        Assert.Equal(12, region.Pieces.Count);
        Assert.Equal("stone", region.Kinds[defs.Block("stone").Id]);
        var table = new PieceTable();
        foreach (var p in region.Pieces) table.Add(p);
        // The world is built from the unpacked pieces alone, so SameCells checks what the pack
        // kept.
        var back = new World(40, 20, 24, defs) { Overlay = table };
        SameCells(world, back);
        // The data was packed for region 0, 0. Unpacking it as region 1, 0 throws
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SaveCodec.UnpackRegion(data, 1, 0));
    }
}
