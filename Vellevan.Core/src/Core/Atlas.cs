namespace Vellevan.Core;

// -----------------------------------------------------------------------------------------
/// <summary>A map's atlas: what it is drawn as, what a player needs to open it, how far a
/// player reveals it and what its pages show.</summary>
/// -----------------------------------------------------------------------------------------
public sealed class AtlasDef
{
    public AtlasFog Fog;

    /// <summary>The item a player needs in the hotbar to open the atlas; zero needs none.</summary>
    public byte Needs;

    public bool Minimap;

    public bool CanOpen(Hotbar hotbar) => Needs == 0 || hotbar != null && hotbar.Total(Needs) > 0;

    public AtlasLook Look = AtlasLook.Land;
    public string Picture = "";

    /// <summary>How far around a player the atlas is revealed.</summary>
    public int Reveal = 48;

    public AtlasShows Shows = AtlasShows.Party | AtlasShows.Sites | AtlasShows.Regions | AtlasShows.Markers;

    public byte[] Icons = Atlas.UsualIcons;

    /// <summary>The least and the most the atlas may be zoomed.</summary>
    public int ZoomLeast = 1;
    public int ZoomMost = 8;

    public string Frame = "";
    public readonly List<AtlasSite> Sites = new();
}

/// <summary>A mark on the atlas: its icon and colour, where it is, its text and who put it.</summary>
public struct AtlasMarker
{
    public int Id;
    public byte Icon, Colour;
    public int X, Z;
    public int Text;
    public byte Owner;

    public bool Game => Text >= 0;
}

/// <summary>Which cells of the atlas have been seen.</summary>
public sealed class AtlasSeen
{
    /// <summary>The regions seen, by their key, each region's 16x16 cells one bit apiece.</summary>
    public readonly Dictionary<long, ulong[]> Regions = new();

    /// <summary>Every region changed since the last time regions were sent, while Tracks is set.</summary>
    public readonly HashSet<long> Touched = new();

    public bool Tracks;
    public bool AllTouched;
    public int Count { get; private set; }

    public bool Seen(int ax, int az)
        => ax >= 0 && az >= 0 && Regions.TryGetValue(Atlas.RegionKey(ax >> 4, az >> 4), out var bits)
           && (bits[Atlas.Word(ax, az)] & Atlas.Bit(ax, az)) != 0;

    /// <summary>Marks a cell seen; false when it already was.</summary>
    public bool See(int ax, int az)
    {
        if (ax < 0 || az < 0) return false;
        long key = Atlas.RegionKey(ax >> 4, az >> 4);
        // Four 64-bit words hold a region's 16 by 16 = 256 cells.
        if (!Regions.TryGetValue(key, out var bits)) Regions[key] = bits = new ulong[4];
        ulong bit = Atlas.Bit(ax, az);
        int word = Atlas.Word(ax, az);
        if ((bits[word] & bit) != 0) return false;
        bits[word] |= bit;
        Count++;
        // Only a real change marks a region touched.
        if (Tracks) Touched.Add(key);
        return true;
    }

    /// <summary>Marks a cell unseen; false when it was not seen.</summary>
    public bool Unsee(int ax, int az)
    {
        if (ax < 0 || az < 0) return false;
        long key = Atlas.RegionKey(ax >> 4, az >> 4);
        if (!Regions.TryGetValue(key, out var bits)) return false;
        ulong bit = Atlas.Bit(ax, az);
        int word = Atlas.Word(ax, az);
        if ((bits[word] & bit) == 0) return false;
        bits[word] &= ~bit;
        Count--;
        if (Tracks) Touched.Add(key);
        return true;
    }

    /// <summary>Puts a whole region's bits in place of what it had; a region with none set is
    /// removed.</summary>
    public void Take(long key, ulong[] bits)
    {
        // An array of any other length is ignored and the region left as it was.
        if (bits == null || bits.Length != 4) return;
        if (Tracks) Touched.Add(key);
        // The old bits leave the count first so the count stays right whether the region is
        // replaced or removed.
        if (Regions.TryGetValue(key, out var old)) Count -= Atlas.Ones(old);
        bool any = false;
        foreach (ulong word in bits) any |= word != 0;
        if (!any) { Regions.Remove(key); return; }
        // A copy is kept, so the caller's array can change afterwards without touching the atlas.
        Regions[key] = (ulong[])bits.Clone();
        Count += Atlas.Ones(bits);
    }

    public void Clear()
    {
        Regions.Clear();
        Count = 0;
        if (Tracks)
        {
            Touched.Clear();
            // Touched is emptied and AllTouched set in its place, since every region has gone at
            // once.
            AllTouched = true;
        }
    }
}

/// <summary>A player's request to put a mark on the atlas or remove one.</summary>
public struct AtlasMarkInput
{
    public bool Put, Remove;
    public byte Icon, Colour;
    public int X, Z;
    public int Id;

    public bool Any => Put || Remove;
}
