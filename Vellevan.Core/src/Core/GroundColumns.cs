namespace Vellevan.Core;

/// <summary>
/// The ground of one column of 16 × 16 cells as the terrain made it (see Terrain.Columns), kept
/// whole so the world reads each cell from it instead of holding the cells. A column is indexed
/// x | z &lt;&lt; 4; heights are cells of the world.
/// </summary>
public sealed class GroundColumns
{
    /// <summary>The cell the ground's top lies in, -1 where there is no ground.</summary>
    public readonly short[] Top = new short[256];
    public readonly ushort[] TopForm = new ushort[256], UnderForm = new ushort[256], DeepForm = new ushort[256],
        WaterForm = new ushort[256], PlantForm = new ushort[256];
    /// <summary>The first cell the water does not reach, the first cell of ground over the bottom,
    /// and how many cells under the top are of the under form.</summary>
    internal readonly short[] Water = new short[256], Bottom = new short[256];
    internal readonly byte[] UnderDepth = new byte[256];
    /// <summary>The fine heights of the columns and one more all round, 18 × 18, for the normals.</summary>
    internal readonly long[] Fine = new long[18 * 18];
    /// <summary>The forms of the caves' fills (by Caves.Fills) and the heights they fill below; null without fills.</summary>
    public ushort[] FillForm;
    internal int[] FillBelow;
    /// <summary>The cells a column holds apart from its layers (ores, faces, plants of the dark): their forms and heights; null where none.</summary>
    public ushort[][] SpeckForm;
    public short[][] SpeckY;
    /// <summary>The lowest and highest cell any hollow is cut in; -1 where there is none.</summary>
    public int HollowLow = -1, HollowHigh = -1;
    internal ulong[] Hollows;
    internal int HollowWords;
    /// <summary>The lowest and highest top; MaxTop also covers the water and plants (-1: nothing at all).</summary>
    public int MinTop, MaxTop = -1;
    /// <summary>Whether every form under the tops is opaque (set by World.SetGround).</summary>
    public bool Buriable;
    /// <summary>Whether any column has air under its ground.</summary>
    public bool AnyBottom;

    /// <summary>Whether the caves cut the cell at a height of a column.</summary>
    public bool Hollow(int cell, int y)
    {
        if (y < HollowLow || y > HollowHigh) return false;
        int bit = y - HollowLow;
        return (Hollows[cell * HollowWords + (bit >> 6)] >> (bit & 63) & 1) != 0;
    }

    /// <summary>The speck at a height of a column, if there is one.</summary>
    public bool SpeckAt(int cell, int y, ref ushort form)
    {
        var ys = SpeckY?[cell];
        if (ys == null) return false;
        for (int i = 0; i < ys.Length; i++)
            if (ys[i] == y) { form = SpeckForm[cell][i]; return true; }
        return false;
    }

    /// <summary>The form at a cell: x and z within the column, y in the world.</summary>
    public ushort FormAt(int x, int y, int z)
    {
        int i = x | z << 4, top = Top[i];
        if (y > top)
        {
            if (y == top + 1 && PlantForm[i] != 0) return PlantForm[i];
            return y < Water[i] ? WaterForm[i] : (ushort)0;
        }
        if (y < Bottom[i]) return 0;
        ushort form = 0;
        if (SpeckY != null && SpeckAt(i, y, ref form)) return form;
        if (Hollow(i, y))
        {
            if (y < Water[i]) return WaterForm[i];
            if (FillForm != null)
                for (int k = 0; k < FillForm.Length; k++)
                    if (y < FillBelow[k]) return FillForm[k];
            return 0;
        }
        return y == top ? TopForm[i] : y > top - UnderDepth[i] ? UnderForm[i] : DeepForm[i];
    }
}
