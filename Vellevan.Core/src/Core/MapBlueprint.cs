/*
 * Rules for scattering plants and herds over a map, with a lazily computed plant footprint.
 */
using System;
using System.Collections.Generic;

namespace Vellevan.Core
{
	public sealed class GrowRule
	{
		public ushort Plant;
		public MapRecipe.CellValue[] Pattern;
		public int Reach;
		public int OneIn = 8;
		public ushort On;
		public TreeKind Tree;
		public TerrainFormula Where;
		public int Region = -1;
		int cover = -1;

		public int Cover
		{
			get
			{
				// Computed once, then cached; -1 means not yet known.
				if (cover >= 0) return cover;
				if (Tree != null)
				{
					int d = (Tree.WidthMin + Tree.WidthMax + 1) / 2;
					// Approximates a disc's area, d²·π/4: widths 3 and 4 give d=4, cover 12.
					cover = System.Math.Max(1, d * d * 785 / 1000);
				}
				else if (Pattern != null)
				{
					var once = new HashSet<long>();
					// Packs X and Z into one key so repeated cells count once.
					foreach (var v in Pattern) once.Add(((long)v.X << 32) | (uint)v.Z);
					cover = once.Count;
				}
				else cover = 0;
				return cover;
			}
		}
	}

	public sealed class HerdRule
	{
		public int Kind;
		public ushort On;
		public TerrainFormula Where;
		public int Count = 4;
		public int OneIn = 20;
		public int Region = -1;
	}
}
