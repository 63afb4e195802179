/*
 * Pixel layout of character skin textures: constants name parts and faces, and two tables give
 * each part's box size and its row origin. FaceAt lays a part's faces left to right in face order,
 * with a one-pixel gap after each, so any face's rectangle follows from the sizes of the faces
 * before it. The remaining helpers map names to indices and pick looks.
 */
using System;
using System.Collections.Concurrent;

namespace Vellevan.Core
{
  public static class Skin
  {
    public const int Side = 64;
    public const float Square = 1.0f / 16;
    public const string Prefix = "skin_";
    /// <summary>
    /// Skin pictures may be up to 1024 pixels on a side; other pictures get half, 512.
    /// </summary>
    public const int MostSide = Side * 16;
    public const int MostOtherSide = MostSide / 2;
    public const int Head = 0;
    public const int Body = 1;
    public const int Arm = 2;
    public const int Leg = 3;
    public const int Front = 0;
    public const int Back = 1;
    public const int Left = 2;
    public const int Right = 3;
    public const int Top = 4;
    public const int Bottom = 5;

    public static readonly string[] Parts = {"head", "body", "arm", "leg"};
    public static readonly string[] Faces = {"front", "back", "left", "right", "top", "bottom"};
    static readonly int[][] Sizes =
    {
      new[] {8, 8, 8}, // head
      new[] {8, 10, 4}, // body (torso)
      new[] {3, 10, 4}, // each arm
      new[] {4, 10, 4}, // each leg
    };
    /// <summary>
    /// Each entry is an {x, y} origin, so the y values work out to 0, 10, 22 and 34.
    /// </summary>
    static readonly int[][] Rows =
    {
      new[] {0, 0}, // head
      new[] {0, Side * 10 / Side}, // body (torso)
      new[] {0, Side * 22 / Side}, // arms (left and right)
      new[] {0, Side * 34 / Side}, // legs (left and right)
    };

    /// <summary>
    /// The prefix test is case-insensitive and applies to the whole name or to the name part that
    /// Pictures.SiteOf splits out.
    /// </summary>
    public static bool IsSkin(string picture)
    { return picture != null && (picture.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
        Pictures.SiteOf(picture, out _, out var name) && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)); }

    public static int MostSideOf(string picture)
    { return IsSkin(picture) ? MostSide : MostOtherSide; }

    public static int Wide(int part)
    { return Sizes[part][0]; }

    public static int Tall(int part)
    { return Sizes[part][1]; }

    public static int Deep(int part)
    { return Sizes[part][2]; }

    public static void FaceSize(int part, int face, out int across, out int down)
    {
      int wide = Sizes[part][0], tall = Sizes[part][1], deep = Sizes[part][2];
      // Faces 4 and 5, and any other index, fall through to width by depth.
      if (face == Front || face == Back) { across = wide; down = tall; }
      else if (face == Left || face == Right) { across = deep; down = tall; }
      else { across = wide; down = deep; }
    }

    public static void FaceAt
      (int part, int face, out int x, out int y, out int across, out int down)
    {
      x = Rows[part][0]; y = Rows[part][1];
      // For the body's left face (2), front and back add 9 each, giving x = 18, y = 10 and a size
      // of 4 by 10.
      for (int i = 0; i < face; i++)
      { FaceSize(part, i, out var wide, out var tall); x += wide + 1; }
      FaceSize(part, face, out across, out down);
    }

    public static int PartNamed(string name)
    { return Array.IndexOf(Parts, name); }

    public static int FaceNamed(string name)
    {
      // "outer" and "inner" alias the right and left faces; unknown names give -1.
      if (name == "outer") return Right;
      if (name == "inner") return Left;
      return Array.IndexOf(Faces, name);
    }

    public static string PictureOf(string look)
    {
      var dot = look?.IndexOf('.') ?? -1;
      // "pack.red" becomes "pack.skin_red", while "red" or ".red" simply gets the prefix.
      return dot <= 0 ? Prefix + look : look.Substring(0, dot + 1) + Prefix + look.Substring(dot + 1);
    }

    public static bool IsLook(string look)
    { return !string.IsNullOrEmpty(look) && Pictures.IsAnyName(PictureOf(look)); }

    public static string LookOf(Definitions defs, int number)
    {
      // The number is made non-negative, then wrapped by modulo over the definitions' skins or
      // over the built-in looks.
      if (number < 0) number = -number;
      if (defs != null && defs.Skins.Count > 0) return defs.Skins[number % defs.Skins.Count];
      return CharacterLooks.All[number % CharacterLooks.All.Length];
    }
  }
}
