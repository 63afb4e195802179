namespace Vellevan.Net;

using System.Collections.Generic;
using Vellevan.Core;

/// <summary>
/// The connection's saved piece bodies, parked by column until a request for that column takes
/// them, their packed payloads unpacked as they are handed on.
/// </summary>
public sealed class PieceTable : IPieceOverlay
{
    /// <summary>
    /// Bodies grouped by the key of their column, so one request takes a whole column at once.
    /// </summary>
    readonly Dictionary<long, List<SavedPiece>> byColumn = new();

    /// <summary>How many bodies it holds.</summary>
    public int Count { get; private set; }

    /// <summary>One body, replacing an earlier one at the same base.</summary>
    public void Add(SavedPiece p)
    {
        long column = Worlds.ColumnKey(p.X, p.Z);
        if (!byColumn.TryGetValue(column, out List<SavedPiece> list))
            byColumn[column] = list = [];
        // One body per base height in a column; a second at the same Y replaces the first and
        // leaves Count unchanged.
        int at = list.FindIndex(x => x.Y == p.Y);
        if (at >= 0) list[at] = p;
        else { list.Add(p); Count++; }
    }

    /// <summary>
    /// The bodies parked in this column, payloads read back — handed on as they are,
    /// it keeping none — or null if none are.
    /// </summary>
    public List<SavedPiece> For(int pcx, int pcz)
    {
        long key = Worlds.ColumnKey(pcx, pcz);
        if (!byColumn.TryGetValue(key, out List<SavedPiece> list)) return null;
        // Removed before unpacking, so a column is handed on once and Count drops by all it held,
        // even bodies whose payload fails to unpack and is dropped.
        byColumn.Remove(key);
        Count -= list.Count;
        var pieces = new List<SavedPiece>(list.Count);
        foreach (var p in list)
            if (SaveCodec.UnpackPiece(p.Packed, p)) pieces.Add(p);
        return pieces;
    }
}
