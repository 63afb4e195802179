namespace Vellevan.Core;

/// <summary>A body drawn as blocks cut from a structure: its size in blocks, where its lowest
/// corner lay in the structure, and the value of each of its cells.</summary>
public sealed class BlockBody
{
    /// <summary>The structure it is cut from.</summary>
    public string Structure = "";

    public int SizeX, SizeY, SizeZ;
    public int MinX, MinY, MinZ;

    /// <summary>The cells, x fastest, then z, then y.</summary>
    public ulong[] Values = System.Array.Empty<ulong>();

    public int Index(int x, int y, int z) => (y * SizeZ + z) * SizeX + x;

    public ulong At(int x, int y, int z) => Values[Index(x, y, z)];

    /// <summary>How many of its cells hold a block.</summary>
    public int Count
    {
        get
        {
            int n = 0;
            foreach (ulong v in Values) if (v != 0) n++;
            return n;
        }
    }

    /// <summary>A point of the body, in blocks from its lowest corner, in squares (sixteen to a
    /// block) from the middle of its floor, as a figure's seats and lights are placed.</summary>
    public (float X, float Y, float Z) Squares(double x, double y, double z)
        => ((float)((x - SizeX / 2.0) * 16), (float)(y * 16), (float)((z - SizeZ / 2.0) * 16));
}
