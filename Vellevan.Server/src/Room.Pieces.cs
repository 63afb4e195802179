using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
    public sealed partial class Room
    {
        // The list of a piece's region in the capture, made on first use; null where its region is not kept.
        private static List<SaveCodec.RegionPiece>? RegionPieces(long piece, WorldCapture cap, HashSet<long> regions)
        {
            long id = RegionOf(piece);
            if (!regions.Contains(id)) return null;
            if (!cap.Regions.TryGetValue(id, out var list)) cap.Regions[id] = list = new List<SaveCodec.RegionPiece>();
            return list;
        }

        // A piece as the save keeps it: its packed cells where they are still as laid, else its forms to be packed with
        // its region, and its placed cells.
        private SaveCodec.RegionPiece MadePiece(long piece, byte[]? packed, WorldCapture cap, Dictionary<long, List<ushort>> placed)
        {
            var p = new SaveCodec.RegionPiece { X = Worlds.PieceX(piece), Y = Worlds.PieceY(piece), Z = Worlds.PieceZ(piece), Packed = packed };
            if (packed == null) { p.Forms = new ushort[4096]; World.PieceForms(p.X, p.Y, p.Z, p.Forms); }
            if (placed.TryGetValue(piece, out var lets)) p.Placed = lets.ToArray();
            return p;
        }
    }
}
