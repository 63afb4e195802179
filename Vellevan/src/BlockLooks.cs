/*
 * Translates a block's look name into the values used to draw it: a texture layer index per face
 * axis, a material class, a step class derived from that material, and a linear tint colour.
 * Unknown looks fall back to the last layer or to "soft".
 */
using System.Collections.Generic;
using Vellevan.Core;
using UnityEngine;
using static Vellevan.Core.World;

namespace Vellevan
{
    // Block look → texture, tint, material-class, breaking-step vocabulary.
    public static class BlockLooks
    {
        // Texture layers.
        public static readonly string[] Layers =
        {"grass_top", "grass_side", "dirt", "stone", "planks", "brick", "sand", "leaves", "log_side", "log_top", "snow", "cloth"};
        // per look: [x,y,z] face-axis indices into Layers
        static readonly Dictionary<string, (int x, int y, int z)> looks = new()
        {
            ["grass"] = (0, 1, 2), ["dirt"] = (2, 2, 2), ["stone"] = (3, 3, 3),
            ["planks"] = (4, 4, 4), ["brick"] = (5, 5, 5), ["sand"] = (6, 6, 6),
            ["leaves"] = (7, 7, 7), ["log"] = (9, 8, 9), ["snow"] = (10, 10, 10),
            ["cloth"] = (11, 11, 11),
        };

        // texture layer for a look + face axis
        public static int Layer(string look, int face)
        {
            // A null look is turned into "" because Dictionary lookups throw on a null key. Any
            // unmatched look uses layer 11 on every face.
            if (!looks.TryGetValue(look ?? "", out var t)) t = (11, 11, 11); // cloth
            // Any face other than FaceY or FaceZ reads the x entry, so "grass" gives 1 on FaceY, 2
            // on FaceZ and 0 otherwise.
            return face == FaceY ? t.y : face == FaceZ ? t.z : t.x;
        }

        /// <summary>
        /// Looks not listed, null included, fall to "soft".
        /// </summary>
        public static string Material(string look) => look switch
        {
            "stone" or "brick" => "stone", "planks" or "log" => "wood", "sand" => "sand",
            "snow" => "snow", "leaves" => "leaves", "cloth" => "cloth", _ => "soft"
        };

        /// <summary>
        /// Snow reuses the sand step and leaves reuse soft. Every other material passes through
        /// unchanged.
        /// </summary>
        public static string Step(string material) => material switch
        {
            "snow" => "sand", "leaves" => "soft", _ => material
        };

        // authored tints are display (sRGB) values, converted to linear
        public static Color Tint(BlockDef def) => def.Tint == 0xffffff ? Color.white
            : new Color(((def.Tint >> 16) & 255) / 255f, ((def.Tint >> 8) & 255) / 255f, (def.Tint & 255) / 255f).linear;
    }
}
