using System;
using System.Collections.Generic;
using System.Globalization;


namespace Vellevan.Core
{
/// <summary>A place a game names a sound for, with the conditions it holds under: an empty or missing
/// condition holds anywhere.</summary>
public sealed class SoundPlace
{
    /// <summary>
    /// Null says nothing about the background and leaves it to other places or the land. The value
    /// "off" chooses to play none.
    /// </summary>
    public string Background;
    public string Music;
    public string Where;
    /// <summary>
    /// Block ids the player must stand on. Empty accepts any block.
    /// </summary>
    public ushort[] On = Array.Empty<ushort>();
    public bool SaysZone;
    /// <summary>
    /// Indices into the world's zones, filled by Resolve. When SaysZone is set and this is empty,
    /// the place can never hold.
    /// </summary>
    public int[] Zones = Array.Empty<int>();
    /// <summary>-1: roofed or not; 1: only under a roof; 0: only under the open sky.</summary>
    public sbyte Under = -1;
    /// <summary>-1: whatever the head is in; 0: only out of the water; 1: only under it.</summary>
    public sbyte Water = -1;
    /// <summary>The name or tag of the zone the sound holds in.</summary>
    public string ZoneName;
    /// <summary>The height the player must be above for the sound to hold.</summary>
    public long Above = long.MinValue;
    /// <summary>The height the player must be below for the sound to hold.</summary>
    public long Below = long.MaxValue;
    /// <summary>
    /// A place with a Site is looked at before every other place, and only while the player is
    /// inside one of its Copies.
    /// </summary>
    public string Site;
    public int[] Copies = Array.Empty<int>();

    /// <summary>The formula Where is read into, once.</summary>
    public TerrainFormula Formula;
    /// <summary>Whether the formula has been read, so an unreadable one is read only once.</summary>
    public bool FormulaTried;

    /// <summary>Whether this place names any sound at all.</summary>
    public bool SaysSomething => Background != null || Music != null;
    /// <summary>Whether this place asks anything at all of where the player is.</summary>
    public bool HasCondition => Where != null || On.Length > 0 || SaysZone || Under >= 0 || Water >= 0 || Above != long.MinValue || Below != long.MaxValue;
}

/// <summary>The places a game makes a sound about: where the player stands, and which background and music
/// those places settle on.</summary>
public static class SoundPlaces
{
    public const int ContentLevel = 49;

    /// <summary>The most places a game can name.</summary>
    public const int Most = 256;

    /// <summary>How many blocks above the head are searched for a roof.</summary>
    public const int RoofReach = 64;

    /// <summary>How long a new choice must hold before the sound changes (<see cref="SoundPicker"/>).</summary>
    public const float Hold = 1f;
    public const float Every = 0.25f;

    /// <summary>The source given when a sound came from the land under the player rather than from a place.</summary>
    public const int FromLand = -2;

    /// <summary>Where the player stands: her point, the block under her feet, whether a solid block is above
    /// her head, and whether her head is under water.</summary>
    public static Standing At(World world, in MotionState m, PlayerTuning tuning)
    {
        // With no world, the block underfoot, Roofed and Wet keep their defaults.
        Standing s = new Standing { X = m.X, Y = m.Y, Z = m.Z };
        if (world == null) return s;
        int headX = Fix.Cell(m.X), headZ = Fix.Cell(m.Z);
        // The cell just above the head, and the cell under the feet.
        int above = Fix.Cell(m.Y + tuning.EyeHeight) + 1;
        int feet = Fix.Cell(m.Y - 1);
        // Off the map, the block underfoot stays at its default and Roofed stays false.
        bool inside = headX >= 0 && headZ >= 0 && headX < world.SizeX && headZ < world.SizeZ;
        if (inside && feet >= 0 && feet < world.SizeY) s.On = world.Get(headX, feet, headZ);
        // A roof is any solid block from just above the head up to RoofReach blocks higher.
        int top = Math.Min(world.SizeY - 1, above + RoofReach);
        if (inside)
            for (int y = Math.Max(0, above); y <= top; y++)
                if (world.Solid(headX, y, headZ)) { s.Roofed = true; break; }
        // Water is checked even when the head is off the map.
        s.Wet = Water.Under(world, in m, tuning, out ushort _);
        return s;
    }

    /// <summary>The background and music these places settle on: places inside a copy of a site first,
    /// then the other places, then the land under the player.</summary>
    public static (string Background, string Music) Choose(IReadOnlyList<SoundPlace> places, World world, in Standing s)
        => Choose(places, world, in s, out _, out _);

    /// <summary>The same, and where each of the two came from: the index into the list of places,
    /// FromLand when the land under the player gave it, or -1 when nothing named one.</summary>
    public static (string Background, string Music) Choose(IReadOnlyList<SoundPlace> places, World world, in Standing s,
        out int backgroundFrom, out int musicFrom)
    {
        string background = null, music = null;
        // -1 stays when no place and no land names that sound.
        backgroundFrom = musicFrom = -1;
        // Background and music are each taken from the first place that holds and names one.
        int total = places != null ? places.Count : 0;
        // Pass 0 takes the site places and pass 1 the rest, so any site place outranks every other
        // place. The passes stop early once both sounds are found.
        for (int priority = 0; priority < 2 && total > 0 && (background == null || music == null); priority++)
            for (int i = 0; i < places.Count; i++)
            {
                SoundPlace p = places[i];
                // Each place is looked at in exactly one of the two passes.
                if ((p.Site != null) != (priority == 0)) continue;
                // A copy's sounds hold only in a copy of its site.
                if (priority == 0 && !InAny(p.Copies, world, s)) continue;
                // A place that could add nothing still missing is skipped before Holds, so its
                // formula is never read. The background and the music may therefore come from two
                // different places.
                if (!(p.Background != null && background == null || p.Music != null && music == null) || !Holds(p, world, s)) continue;
                if (background == null && p.Background != null) { background = p.Background; backgroundFrom = i; }
                if (music == null && p.Music != null) { music = p.Music; musicFrom = i; }
                if (background != null && music != null) break;
            }
        // With nothing else left, the sound the land under the player names.
        Regions regions = world?.Recipe?.Terrain?.Regions;
        if (background == null && regions != null)
        {
            // The land is asked only for whichever sound no place gave.
            Region region = LandAt(world, s, regions.Overlays(r => r.Background != null));
            if (region != null && region.Background != null)
            {
                background = region.Background;
                backgroundFrom = FromLand;
            }
        }
        if (music == null && regions != null)
        {
            Region region = LandAt(world, s, regions.Overlays(r => r.Music != null));
            if (region != null && region.Music != null)
            {
                music = region.Music;
                musicFrom = FromLand;
            }
        }
        return (background, music);
    }

    /// <summary>The strongest region of the land at the player's column, leaving out the unlaid ones,
    /// or null when there is none or the player is off the map.</summary>
    public static Region LandAt(World world, in Standing s, ulong unlaid = 0)
    {
        Terrain terrain = world?.Recipe?.Terrain;
        if (terrain?.Regions == null) return null;
        int x = Fix.Cell(s.X), z = Fix.Cell(s.Z);
        if (x < 0 || z < 0 || x >= world.SizeX || z >= world.SizeZ) return null;
        int index = terrain.StrongestRegion(x, z, unlaid);
        // Region index 0 counts as no region.
        return index > 0 ? terrain.Regions[index] : null;
    }

    /// <summary>Whether any region of this world's land names a sound.</summary>
    public static bool LandsSound(World world)
    {
        Regions regions = world?.Recipe?.Terrain?.Regions;
        if (regions == null) return false;
        for (int i = 0; i < regions.All.Count; i++)
            if (regions.All[i].Background != null || regions.All[i].Music != null) return true;
        return false;
    }

    /// <summary>Looks each place's names up against the game's zones: the zones called or tagged with the
    /// zone name, and the copies tagged with the site's name.</summary>
    public static void Resolve(IReadOnlyList<SoundPlace> places, IReadOnlyList<Zone> zones)
    {
        // This must run before Choose or NeverHolds. Until then Zones and Copies are empty, so
        // zone and site places never hold.
        foreach (SoundPlace p in places)
        {
            if (p.ZoneName != null)
            {
                List<int> named = new List<int>();
                for (int i = 0; i < zones.Count; i++)
                    if (zones[i].Name == p.ZoneName || zones[i].Tag == p.ZoneName) named.Add(i);
                p.Zones = named.ToArray();
                // This is set even when nothing matched, so such a place never holds rather than
                // holding everywhere.
                p.SaysZone = true;
            }
            // An empty Site is never resolved. Because it is still not null, the place is treated
            // as a site place with no copies and never holds.
            if (!string.IsNullOrEmpty(p.Site))
            {
                List<int> copies = new List<int>();
                for (int i = 0; i < zones.Count; i++)
                    if (zones[i].Copy && zones[i].Tag == p.Site) copies.Add(i);
                p.Copies = copies.ToArray();
            }
        }
    }

    /// <summary>One place, its sound then its conditions, all in words.</summary>
    public static string Describe(SoundPlace p, Definitions defs)
    {
        List<string> sound = new List<string>();
        if (p.Background != null) sound.Add(p.Background == SoundLibrary.Off ? "no background" : "background \"" + p.Background + "\"");
        if (p.Music != null) sound.Add(p.Music == SoundLibrary.Off ? "no music" : "music \"" + p.Music + "\"");
        List<string> where = new List<string>();
        if (p.Site != null) where.Add("inside a copy of the site " + p.Site);
        if (p.Where != null) where.Add("where " + p.Where);
        if (p.On.Length > 0)
        {
            // A block id beyond the definitions is shown as its number.
            string[] names = Array.ConvertAll(p.On, b => b < defs.Blocks.Count ? defs.Blocks[b].Name : b.ToString());
            where.Add("on " + string.Join(" or ", names));
        }
        // A place can ask for a zone without naming one.
        if (p.SaysZone) where.Add("in the zone " + (p.ZoneName ?? "(by its place)"));
        if (p.Under >= 0) where.Add(p.Under == 1 ? "under a roof" : "under the open sky");
        if (p.Water >= 0) where.Add(p.Water == 1 ? "with the head under water" : "with the head out of water");
        if (p.Above != long.MinValue) where.Add("above " + Fix.ToFloat(p.Above).ToString("0.##", CultureInfo.InvariantCulture));
        if (p.Below != long.MaxValue) where.Add("below " + Fix.ToFloat(p.Below).ToString("0.##", CultureInfo.InvariantCulture));
        return string.Join(", ", sound) + (where.Count > 0 ? ": " + string.Join(", ", where) : ": anywhere");
    }

    /// <summary>Why a place of this world could never hold, or null when it can.</summary>
    public static string NeverHolds(SoundPlace p, World world)
    {
        // Height bounds are strict in Holds. An Above at or over the world's top therefore leaves
        // no height the player can be at.
        if (p.Above != long.MinValue && p.Above >= Fix.Of(world.SizeY))
            return $"above {Fix.ToFloat(p.Above):0.##} is higher than the world ({world.SizeY} blocks high)";
        // A Below of 0 or less means the player would need to stand under the world's floor.
        if (p.Below != long.MaxValue && p.Below <= 0)
            return $"below {Fix.ToFloat(p.Below):0.##} is under the world's floor";
        if (p.SaysZone && p.Zones.Length == 0) return "the map has no zone " + p.ZoneName;
        if (p.Site != null && p.Copies.Length == 0) return "the site " + p.Site + " is never placed on the map";
        return null;
    }

    /// <summary>
    /// An index outside the world's zones is ignored rather than thrown on. With no world, nothing
    /// is inside.
    /// </summary>
    static bool InAny(int[] zones, World world, in Standing s)
    {
        if (world == null) return false;
        foreach (int i in zones)
            if (i >= 0 && i < world.Zones.Count && world.Zones[i].Contains(s.X, s.Y, s.Z)) return true;
        return false;
    }

    /// <summary>
    /// Cheap field checks come first. The formula is read and evaluated only when every other
    /// condition passed.
    /// </summary>
    public static bool Holds(SoundPlace p, World world, in Standing s)
    {
        // A height a place holds between is strict at both ends.
        if (p.Above != long.MinValue && s.Y <= p.Above) return false;
        if (p.Below != long.MaxValue && s.Y >= p.Below) return false;
        // Under 1 needs a roof and 0 needs open sky. -1 skips the check.
        if (p.Under >= 0 && s.Roofed != (p.Under == 1)) return false;
        if (p.Water >= 0 && s.Wet != (p.Water == 1)) return false;
        if (p.On.Length > 0 && Array.IndexOf(p.On, s.On) < 0) return false;
        if (p.SaysZone && !InAny(p.Zones, world, s)) return false;
        if (p.Where != null && !WhereHolds(p, world, s)) return false;
        return true;
    }

    /// <summary>Whether the place's Where formula, read once against the land's height formula, reaches
    /// 32768 at the player's column and height.</summary>
    static bool WhereHolds(SoundPlace p, World world, in Standing s)
    {
        Terrain terrain = world?.Recipe?.Terrain;
        if (terrain == null || terrain.Height == null) return false;
        // FormulaTried is set before parsing. A Where that fails to parse is therefore never
        // parsed again, and the place then never holds.
        if (!p.FormulaTried)
        {
            p.FormulaTried = true;
            TerrainFormula h = terrain.Height;
            p.Formula = TerrainFormula.Parse(p.Where, h.Seed, h.SizeX, h.SizeZ, out _, terrain.WhereNames);
        }
        if (p.Formula == null) return false;
        int x = Fix.Cell(s.X), z = Fix.Cell(s.Z);
        if (x < 0 || z < 0 || x >= world.SizeX || z >= world.SizeZ) return false;
        // The cell must also be on the map. A column off the map never satisfies a Where.
        return terrain.WhereAtColumn(p.Formula, x, z, s.Y) >= 32768;
    }
}

/// <summary>A sound that changes only when a new choice has held for <see cref="SoundPlaces.Hold"/>,
/// so a player hovering between two places does not flip it back and forth.</summary>
public sealed class SoundPicker
{
    /// <summary>
    /// This is the candidate that has not yet held long enough, and the time it was first seen.
    /// </summary>
    string waiting;
    bool hasWaiting;
    bool started;
    float since;

    /// <summary>The sound playing now.</summary>
    public string Now { get; private set; }
    /// <param name="chosen">The sound the places say holds this instant, or null for nothing.</param>
    /// <param name="time">The current time in seconds.</param>
    public string Pick(string chosen, float time)
    {
        if (!started) { started = true; Now = chosen; hasWaiting = false; return Now; } // the first choice plays at once
        // Coming back to the sound already playing drops any candidate.
        if (chosen == Now) { hasWaiting = false; return Now; }
        // A new or different candidate restarts the wait. Flickering between B and C while A plays
        // keeps A.
        if (!hasWaiting || chosen != waiting) { hasWaiting = true; waiting = chosen; since = time; return Now; }
        // For example, with Hold at 1, B first chosen at 10.0 is still waiting at 10.8 and plays
        // from the first Pick at or after 11.0. The switch happens only on a Pick call. A null
        // choice waits like any other sound.
        if (time - since >= SoundPlaces.Hold) { Now = chosen; hasWaiting = false; }
        return Now;
    }

    /// <summary>Forgets what was playing: the next choice is heard at once.</summary>
    public void Reset() { started = false; Now = null; hasWaiting = false; }
}
}
