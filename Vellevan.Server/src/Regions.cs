using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan.Server
{
/// <summary>
/// A world save taken from a room, gathered in one place and packed into the
/// save's parts (spec/16.world-save.md §61, §62).
/// </summary>
public sealed class WorldCapture
{
	public SaveHead Head;
	public List<SavePlayer> Players;
	public List<SaveAnimal> Animals;

	/// <summary>What the values' bits name, by this room's numbering — every region's table in one, so a brick another room's bits there mean keeps that room's numbering through this one (spec/16.world-save.md §62).</summary>
	public ulong[] Values;
	public string[] KindNames;
	public string[] ShapeNames;

	public long ChangeMark;
	public SaveAtlas Atlas;

	/// <summary>A digging room's pile to save, or none; held digging is what the sitting does too and is not in the save (spec/13.entities.md §36, §39).</summary>
	public SaveDig Dig;

	/// <summary>Where each region's pieces travel, keyed by <c>(rx &lt;&lt; 32) | rz</c> so the parts come out in a fixed order; a region with nothing changed in it is left out, as a whole save leaves out what is still there.</summary>
	public readonly Dictionary<long, List<Net.SaveCodec.RegionPiece>> Regions = new Dictionary<long, List<Net.SaveCodec.RegionPiece>>();

	public readonly List<string> Gone = new List<string>();

	/// <summary>Every activated piece's packed cells, by place; written as each piece goes in, so the body closing the service rewrites only the parts that changed (spec/14.lookups-sounds.md §35).</summary>
	public readonly Dictionary<long, byte[]> Packed = new Dictionary<long, byte[]>();

	public readonly List<SavePart> Sites = new List<SavePart>();
	public readonly List<SavePart> Chests = new List<SavePart>();

	/// <summary>The tables already packed, the manifest part first, which is what every part is packed under once; what the packs run on together (spec/15.protocol.md §38).</summary>
	public List<SavePart> Pack()
	{
		List<SavePart> parts = new List<SavePart>();
		parts.Add(new SavePart { Key = "head", Data = SaveCodec.PackHead(Head) });
		parts.Add(new SavePart { Key = "players", Data = SaveCodec.PackPlayers(Players) });
		parts.Add(new SavePart { Key = "animals", Data = SaveCodec.PackAnimals(Animals) });
		// The parts are added in a fixed order: head, players and animals, then regions, sites and
		// chests, then atlas and dig only when they are present.
		parts.AddRange(PackRegions());
		parts.AddRange(Sites);
		parts.AddRange(Chests);
		if (Atlas != null) parts.Add(new SavePart { Key = "atlas", Data = SaveCodec.PackAtlas(Atlas) });
		if (Dig != null) parts.Add(new SavePart { Key = "dig", Data = SaveCodec.PackDig(Dig) });
		return parts;
	}

	/// <summary>The region parts, already packed (spec/16.world-save.md §61), kept packed for the pack to run on together (spec/15.protocol.md §38).</summary>
	public List<SavePart> PackRegions()
	{
		List<SavePart> parts = new List<SavePart>();
		List<long> keys = new List<long>(Regions.Keys);
		// Sorting the keys makes the region parts come out in the same order on every save,
		// whatever order the dictionary holds them in.
		keys.Sort();
		foreach (long k in keys)
		{
			// This undoes the (rx << 32) | rz key; the cast through uint keeps the low half as rz
			// with its sign bits, so a negative rz comes back as itself.
			int rx = (int) (k >> 32), rz = (int) (uint) k;
			// The pieces still unpacked are taken before PackRegion runs, because packing fills in
			// p.Packed and they could not be found afterwards.
			List<SaveCodec.RegionPiece> pieces = Regions[k].FindAll(p => p.Packed == null);
			parts.Add(new SavePart
			{
				Key = Worlds.RegionKey(rx, rz),
				Data = SaveCodec.PackRegion(rx, rz, Regions[k], Values,
					i => i >= 0 && i < KindNames.Length ? KindNames[i] : "",
					s => s >= 0 && s < ShapeNames.Length ? ShapeNames[s] : "")
			});
			foreach (SaveCodec.RegionPiece p in pieces)
				Packed[Worlds.PieceKey(p.X, p.Y, p.Z)] = p.Packed;
		}
		return parts;
	}
}

/// <summary>
/// The saved pieces still waiting to come in (spec/16.world-save.md §57): what
/// stands over the player's body until the pieces around it have been
/// activated. Kept packed, the way a table of pieces waiting is held per region
/// rather than decoded (spec/17.services.md §55); what the tick's move to a
/// column hands over is decoded when it is handed over.
/// </summary>
internal sealed class SaveOverlay : IPieceOverlay
{
	readonly Dictionary<long, List<SavedPiece>> waiting = new Dictionary<long, List<SavedPiece>>();
	public int Waiting { get; private set; }
	public int Lost;
	public readonly SortedSet<string> LostKinds = new SortedSet<string>(StringComparer.Ordinal);

	public SaveOverlay(SaveImage image, Definitions defs)
	{
		foreach (SaveRegion region in image.Regions.Values)
		{
			// A null map means the saved numbering matches this build, so the pieces are kept
			// exactly as packed.
			Func<ulong, ulong> map = MapOf(region, defs, out HashSet<int> missing);
			foreach (SavedPiece p in region.Pieces)
			{
				if (map != null)
				{
					// only a piece that changes is decoded and kept again; an unchanged one stays packed.
					if (!SaveCodec.UnpackPiece(p.Packed, p)) continue;
					// A piece holds 4096 cells, which is 16 × 16 × 16.
					ulong[] v = new ulong[4096];
					for (int i = 0; i < 4096; i++)
					{
						ulong value = p.Palette[p.Cells[i]];
						ulong local = map(value);
						// A cell only counts as lost when its kind has no match in this build, not
						// when it was air (kind 0) to begin with.
						if (local == 0 && BlockValue.Kind(value) != 0 && missing.Contains(BlockValue.Kind(value)))
						{
							Lost++;
							LostKinds.Add(region.Kinds[BlockValue.Kind(value)]);
						}
						v[i] = local;
					}
					// The remapped values are packed again and the palette and cells are dropped,
					// so only the packed form stays in memory until For decodes it.
					p.Packed = SaveCodec.PackValues(v);
					p.Palette = null; p.Cells = null;
				}
				long key = Worlds.ColumnKey(p.X, p.Z);
				if (!waiting.TryGetValue(key, out List<SavedPiece> list)) waiting[key] = list = new List<SavedPiece>();
				list.Add(p);
				Waiting++;
			}
		}
	}

	/// <summary>The remap from one saving's numbers to this build's, or none where the table is already this build's — no copy is made then, our pieces' own table being replaced outright (spec/16.world-save.md §62).</summary>
	static Func<ulong, ulong> MapOf(SaveRegion region, Definitions defs, out HashSet<int> missing)
	{
		missing = new HashSet<int>();
		Dictionary<int, int> kinds = new Dictionary<int, int>(), shapes = new Dictionary<int, int>();
		bool same = true;
		foreach (KeyValuePair<int, string> kv in region.Kinds)
		{
			int local = defs.Blocks.FindIndex(b => b.Name == kv.Value);
			// Index 0 is treated as missing, just like a name that is not found, so a saved kind
			// can never be mapped onto block 0.
			if (local <= 0) { local = 0; missing.Add(kv.Key); }
			kinds[kv.Key] = local;
			same &= local == kv.Key;
		}
		foreach (KeyValuePair<int, string> kv in region.Shapes)
		{
			int local = defs.Shape(kv.Value)?.Id ?? 0;
			shapes[kv.Key] = local;
			same &= local == kv.Key;
		}
		// A region whose kind and shape numbers all map to themselves needs no remap.
		if (same) return null;
		return v =>
		{
			int k = BlockValue.Kind(v);
			if (k == 0) return 0ul;
			// A kind that is missing in this build turns the whole cell into air, whatever its
			// shape.
			if (!kinds.TryGetValue(k, out int local) || local == 0) return 0ul;
			int s = BlockValue.Shape(v);
			int shape = s == 0 ? 0 : shapes.TryGetValue(s, out int sl) ? sl : 0;
			// The kind sits in the low 16 bits and the shape in bits 32 to 47. Both fields are
			// cleared and the local ids are put in their place; every other bit is kept. For
			// example, kind 7 with shape 3 becomes local 12 with local 5, and nothing else
			// changes.
			return (v & ~0xFFFFul & ~0xFFFF00000000ul) | (ushort) local | ((ulong) (ushort) shape << 32);
		};
	}

	/// <summary>The pieces waiting in a column, decoded; none where there are none (spec/16.world-save.md §57).</summary>
	public List<SavedPiece> For(int pcx, int pcz)
	{
		long key = Worlds.ColumnKey(pcx, pcz);
		if (!waiting.TryGetValue(key, out List<SavedPiece> list)) return null;
		// A column is handed over only once: after this it is removed, so a second call for it
		// returns null.
		waiting.Remove(key);
		Waiting -= list.Count;
		List<SavedPiece> packs = new List<SavedPiece>(list.Count);
		// Pieces that fail to unpack are left out of the list, but they have already been taken
		// off the Waiting count.
		foreach (SavedPiece p in list) if (SaveCodec.UnpackPiece(p.Packed, p)) packs.Add(p);
		return packs;
	}

	public List<long> Columns() => new List<long>(waiting.Keys);

	/// <summary>The pieces waiting in a region, for the room that is the one standing where that region was saved (spec/21.performance.md §41).</summary>
	public IEnumerable<SavedPiece> In(int rx, int rz)
	{
		foreach (var kv in waiting)
		{
			int pcx = (int) (kv.Key >> 32), pcz = (int) (uint) kv.Key;
			// Shifting right by 4 turns a column into its region, 16 columns to a region; the
			// arithmetic shift keeps negative columns in the right region, so -1 lands in region
			// -1.
			if (pcx >> 4 != rx || pcz >> 4 != rz) continue;
			foreach (SavedPiece p in kv.Value) yield return p;
		}
	}

	public HashSet<long> Regions()
	{
		HashSet<long> r = new HashSet<long>();
		foreach (long key in waiting.Keys) r.Add(SaveImage.RegionId((int) (key >> 32) >> 4, (int) (uint) key >> 4));
		return r;
	}
}
}
