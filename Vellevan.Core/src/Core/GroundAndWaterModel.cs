/*
 * Hooks keyed by pcx and pcz: one builds a World column, the other returns saved pieces.
 */
using System.Collections.Generic;

namespace Vellevan.Core;

public interface IColumnMaker
{
    void MakeColumn(World w, int pcx, int pcz);
}

public interface IPieceOverlay
{
    List<SavedPiece> For(int pcx, int pcz);
}
