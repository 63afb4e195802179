using Vellevan.Core;

namespace Vellevan.Tests.Core;

public class InventoryTests
{
    private static Definitions Defs()
    {
        var defs = new Definitions();
        defs.Add(new ItemDef { Name = "stone", Kind = ItemKind.Material });   // 1: stacks
        defs.Add(new ItemDef { Name = "pick", Kind = ItemKind.Tool, Uses = 10 });   // 2: one to a slot
        return defs;
    }

    private static Hotbar Move(Hotbar h, InvMove move, int slot, Definitions defs, int to = 0) =>
        Inventory.Apply(h, new InvAction(move, slot, to), defs, true, out _, out _, out _, out _);

    [Fact]
    public void TakesStacksUpToTheMostAndLonePiecesOneToASlot()
    {
        var defs = Defs();
        var h = Inventory.Add(Hotbar.EmptyWith(3), 1, 1500, defs, false, out int left);
        Assert.Equal(0, left);
        Assert.Equal(999, h.Count(0));
        Assert.Equal(501, h.Count(1));
        h = Inventory.Add(h, 2, 2, defs, false, out left);
        Assert.Equal(0, left);
        Assert.Equal(2, h.Item(2));
        Assert.Equal(2, h.Item(3));
        Assert.Equal(1500, h.Total(1));

        // A full hotbar takes nothing and hands back the same hotbar.
        var full = Hotbar.Of(new byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2 }, new int[9], 0);
        Assert.Same(full, Inventory.Add(full, 1, 5, defs, false, out left));
        Assert.Equal(5, left);
    }

    [Fact]
    public void SwordsStayOneToASlot()
    {
        var defs = Defs();
        byte sword = defs.Add(new ItemDef { Name = "sword", Kind = ItemKind.Sword }).Id;
        var h = Inventory.Add(Hotbar.Empty, sword, 2, defs, false, out _);
        Assert.Equal((1, 1), (h.Count(0), h.Count(1)));
    }

    [Fact]
    public void MovesAndSplitsStacksWithTheCursor()
    {
        var defs = Defs();
        var h = Inventory.Add(Hotbar.Empty, 1, 7, defs, false, out _);

        // A right click takes the larger half up: 4 of 7.
        h = Move(h, InvMove.Half, 0, defs);
        Assert.Equal(4, h.CursorCount);
        Assert.Equal(3, h.Count(0));

        // One put down elsewhere, then the rest by a click.
        h = Move(h, InvMove.One, 5, defs);
        Assert.Equal(1, h.Count(5));
        h = Move(h, InvMove.Click, 5, defs);
        Assert.Equal(4, h.Count(5));
        Assert.Equal(0, h.CursorItem);

        // Picked up, the stack gathers the rest of its kind, then goes back onto the bar slot 8.
        h = Move(h, InvMove.Gather, 5, defs);
        Assert.Equal(7, h.CursorCount);
        Assert.Equal(0, h.Total(1));
        h = Move(h, InvMove.Click, 8, defs);
        Assert.Equal(7, h.Count(8));

        // The number key swaps it into slot 2; a drop takes one off it.
        h = Move(h, InvMove.Number, 8, defs, 2);
        Assert.Equal(7, h.Count(2));
        h = Inventory.Apply(h, new InvAction(InvMove.Drop, 2), defs, true, out bool dropped, out byte item, out int count, out _);
        Assert.True(dropped);
        Assert.Equal(1, item);
        Assert.Equal(1, count);
        Assert.Equal(6, h.Count(2));
    }

    [Fact]
    public void ARightClickSetsALonePieceIntoAChestWithItsState()
    {
        var defs = Defs();
        var chest = new BlockDef { Name = "chest" };
        chest.Holds.Add(new HoldPart { Size = 3 });
        var c = new ChestState(default, chest);
        var worn = ItemState.Of(defs.Item(2), 4, null);
        var h = Chests.Apply(c, chest, Hotbar.Empty.WithCursor(2, 1, worn), new ChestMove(InvMove.Half, 1), defs, new());
        Assert.Equal(0, h.CursorItem);
        Assert.Same(worn, c.State(1));
    }
}
