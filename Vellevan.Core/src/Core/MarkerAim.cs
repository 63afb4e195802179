using System;
using System.Globalization;

namespace Vellevan.Core {
  /// <summary>What a marker points at: nothing, a place, or a thing by id, with its colour.</summary>
  public struct MarkerAim {
    public MarkerAimKind Kind;
    public int Id;
    public long X, Y, Z;
    public uint Colour;

    public bool On => Kind != MarkerAimKind.None;

    /// <summary>Aimed at the same thing; places count as the same within one 1/256 step of a cell.</summary>
    public bool SameThing(in MarkerAim o) {
      if (Kind != o.Kind) return false;
      if (Kind == MarkerAimKind.None) return true;
      // Shifting by 8 keeps 1/256 steps of a fix16 cell, so tiny drifts within a step still match.
      if (Kind == MarkerAimKind.Place) return X >> 8 == o.X >> 8 && Y >> 8 == o.Y >> 8 && Z >> 8 == o.Z >> 8;
      return Id == o.Id;
    }

    /// <summary>
    /// Colour only matters when aimed at something.
    /// </summary>
    public bool Same(in MarkerAim o) => SameThing(o) && (Kind == MarkerAimKind.None || Colour == o.Colour);

    /// <summary>The colour to draw, the usual marker colour when none is set.</summary>
    public int Rgb => Colour == 0 ? WorldWords.MarkerColour : (int)Colour & 0xFFFFFF;

    public override string ToString() {
      switch (Kind) {
        case MarkerAimKind.None: return "none";
        case MarkerAimKind.Place:
          // Invariant culture keeps the decimal point a dot whatever the locale.
          return string.Format(CultureInfo.InvariantCulture, "a place ({0:0.##}, {1:0.##}, {2:0.##})", X / 65536.0, Y / 65536.0, Z / 65536.0);
        default: return Kind.ToString().ToLowerInvariant() + " " + Id;
      }
    }
  }
}
