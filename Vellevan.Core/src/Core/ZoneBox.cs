using System;
using System.Globalization;

namespace Vellevan.Core {
  /// <summary>Where a zone is, in world units: fix16, the same units a position is, 65536 to a cell.</summary>
  public struct ZoneBox : IEquatable<ZoneBox> {
    public long X0, Y0, Z0, X1, Y1, Z1;

    public ZoneBox(long x0, long y0, long z0, long x1, long y1, long z1) {
      X0 = x0; Y0 = y0; Z0 = z0; X1 = x1; Y1 = y1; Z1 = z1;
    }

    public static ZoneBox OfCells(Cell min, Cell max)
      => new ZoneBox((long)min.X * 65536, (long)min.Y * 65536, (long)min.Z * 65536,
                     (long)(max.X + 1) * 65536, (long)(max.Y + 1) * 65536, (long)(max.Z + 1) * 65536);

    public bool Empty => X1 <= X0 || Y1 <= Y0 || Z1 <= Z0;

    public bool Holds(long x, long y, long z)
      => x >= X0 && x < X1 && y >= Y0 && y < Y1 && z >= Z0 && z < Z1;

    /// <summary>The cells this box covers, each edge rounded to the nearest cell wall (a half rounds down): one spanning exactly [0, 4) covers cells 0 through 3.</summary>
    public void Cells(out Cell min, out Cell max) {
      min = new Cell((int)FloorCell(X0), (int)FloorCell(Y0), (int)FloorCell(Z0));
      // The max is inclusive, so one cell is taken off the upper wall.
      max = new Cell((int)FloorCell(X1) - 1, (int)FloorCell(Y1) - 1, (int)FloorCell(Z1) - 1);
    }

    static long FloorCell(long edge) {
      long v = edge - 32768; // half a cell off, so the edge rounds to the nearest wall
      // Floor on fix16 towards minus infinity: v > 0 rounds up here, so a rounded half lands low
      // after the shift. Edge 65536 gives v 32768 and cell 1.
      long floor = v > 0 ? v + 65536 - 1 >> 16 : -((-v) >> 16);
      // Held within about a billion cells so the int casts cannot wrap.
      return Math.Max(-1073741824, Math.Min(1073741824, floor));
    }

    /// <summary>Where a box drawn from one place to another is after <paramref name="done"/> of <paramref name="span"/> ticks, each edge rounded to the nearest unit, halves away from zero.</summary>
    public static ZoneBox Between(in ZoneBox a, in ZoneBox b, long done, long span) {
      return new ZoneBox(
        Along(a.X0, b.X0, done, span), Along(a.Y0, b.Y0, done, span), Along(a.Z0, b.Z0, done, span),
        Along(a.X1, b.X1, done, span), Along(a.Y1, b.Y1, done, span), Along(a.Z1, b.Z1, done, span));
    }

    static long Along(long from, long to, long done, long span) {
      if (span <= 0 || done >= span) return to;
      if (done <= 0) return from;
      long scaled = (to - from) * done;
      // Rounds halves away from zero on both sides: from 0 to 3 over 2 ticks, 1 tick done gives 2,
      // and 0 to -3 gives -2.
      return from + (scaled >= 0 ? (scaled + span / 2) / span : -((-scaled + span / 2) / span));
    }

    /// <summary>Whatever part of this box lies inside <paramref name="bounds"/>; where nothing is left, a flat box on the touched edge.</summary>
    public ZoneBox HeldWithin(in ZoneBox bounds) {
      var b = new ZoneBox(
        Clamp(X0, bounds.X0, bounds.X1), Clamp(Y0, bounds.Y0, bounds.Y1), Clamp(Z0, bounds.Z0, bounds.Z1),
        Clamp(X1, bounds.X0, bounds.X1), Clamp(Y1, bounds.Y0, bounds.Y1), Clamp(Z1, bounds.Z0, bounds.Z1));
      // A box wholly outside the bounds clamps both edges past each other; pulling the low edge up
      // leaves it flat, not turned inside out.
      if (b.X0 > b.X1) b.X0 = b.X1;
      if (b.Y0 > b.Y1) b.Y0 = b.Y1;
      if (b.Z0 > b.Z1) b.Z0 = b.Z1;
      return b;
    }

    static long Clamp(long v, long lo, long hi) => v < lo ? lo : v > hi ? hi : v;

    /// <summary>The whole volume of a world's grid.</summary>
    public static ZoneBox Whole(World w)
      => new ZoneBox(0, 0, 0, (long)w.SizeX * 65536, (long)w.SizeY * 65536, (long)w.SizeZ * 65536);

    public bool Equals(ZoneBox o) => X0 == o.X0 && Y0 == o.Y0 && Z0 == o.Z0 && X1 == o.X1 && Y1 == o.Y1 && Z1 == o.Z1;
    public override bool Equals(object obj) => obj is ZoneBox b && Equals(b);
    /// <summary>
    /// unchecked so overflow in the mix just wraps, whatever the project's overflow setting.
    /// </summary>
    public override int GetHashCode() => unchecked((int)(X0 * 73856093L ^ Y0 * 19349663L ^ Z0 * 83492791L ^ X1 * 2654435761L ^ Y1 * 40503L ^ Z1 * 97L));
    public static bool operator ==(ZoneBox a, ZoneBox b) => a.Equals(b);
    public static bool operator !=(ZoneBox a, ZoneBox b) => !a.Equals(b);

    public override string ToString() {
      string Unit(long v) => (v / 65536.0).ToString("0.###", CultureInfo.InvariantCulture);
      return "(" + Unit(X0) + ", " + Unit(Y0) + ", " + Unit(Z0) + ") to (" + Unit(X1) + ", " + Unit(Y1) + ", " + Unit(Z1) + ")";
    }
  }

  /// <summary>One setting of a <see cref="ZoneBox"/> changed to another over a span of ticks: where a zone is on each end, and when it starts and ends getting from one to the other.</summary>
  public sealed class ZoneMove {
    public ZoneBox From, To;
    public uint Start, End;

    /// <summary>The move that was under way before this one, if any: it answers for ticks before this one starts.</summary>
    public ZoneMove Before;

    /// <summary>The longest a move may last, in seconds.</summary>
    public const double MostSeconds = 3600;

    public const int ContentLevel = 33;

    /// <summary>Where the zone is at a tick, each edge rounded to a whole unit.</summary>
    public ZoneBox At(uint tick) {
      // Earlier ticks go to the move before, which may itself pass further back.
      if (tick < Start && Before != null) return Before.At(tick);
      if (tick >= End) return To;
      if (tick <= Start) return From;
      return ZoneBox.Between(From, To, tick - Start, End - Start);
    }

    /// <summary>Where the zone is at a fractional tick, in cells and unrounded.</summary>
    public void AtMoment(double tick, out double x0, out double y0, out double z0, out double x1, out double y1, out double z1) {
      if (tick < Start && Before != null) { Before.AtMoment(tick, out x0, out y0, out z0, out x1, out y1, out z1); return; }
      // Start and End are widened to long first so the span cannot wrap; a zero length move jumps
      // at End.
      double t = End > Start ? Math.Max(0, Math.Min(1, (tick - Start) / (double)((long)End - (long)Start))) : (tick >= End ? 1.0 : 0.0);
      double Value(long a, long b) => (a + (b - a) * t) / 65536.0;
      x0 = Value(From.X0, To.X0); y0 = Value(From.Y0, To.Y0); z0 = Value(From.Z0, To.Z0);
      x1 = Value(From.X1, To.X1); y1 = Value(From.Y1, To.Y1); z1 = Value(From.Z1, To.Z1);
    }
  }
}
