/*
 * Holders for underground and cave declarations: lists of tuples for faces, ores, plants and
 * fills, a mood change for the air, and a cave's shape and sizes.
 */
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Scripting
{
    public sealed class UndergroundDecl
    {
        /// <summary>
        /// Each tuple keeps its block name first; the four lists start empty and are readonly, so
        /// they can be filled but not replaced.
        /// </summary>
        public readonly List<(string Block, CaveFace Face, long In, string Where)> Faces = new List<(string, CaveFace, long, string)>();
        public readonly List<(string Block, int Colour, int Below, int Belt, long Of)> Ores = new List<(string, int, int, int, long)>();
        public readonly List<(string Block, CaveFace Face, int Above, string Where)> Plants = new List<(string, CaveFace, int, string)>();
        public readonly List<(string Block, int Top)> Fills = new List<(string, int)>();
        public MoodChange Air;
        public UndergroundDecl() { }
    }

    public sealed class CaveDecl
    {
        public CaveShape Shape;
        public int Size;
        public int Every;
        public int Width;
        public int Radius;
        public int From, To;
        public long Pillars;
        public string Where, Floor, Roof, Hollow;
    }
}
