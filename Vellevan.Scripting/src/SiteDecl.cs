/*
 * A mutable record of one site declaration: its sizes and flags, remembered values for the site
 * and per player, the names it shares and hears, its pieces, and its handler names.
 */
using Lua;
using Lua.Standard;

namespace Vellevan.Scripting;

internal sealed class SiteDecl
{
    public string? Title;
    public int File;
    public int Line;
    public int StructureLine;
    public bool Folder;
    public int SizeX;
    public int SizeY;
    public int SizeZ;
    /// <summary>
    /// Nullable, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? Building;
    public bool? Breaking;
    public int Copies;
    public string Name = "";
    public string Path = "";
    public string Text = "";
    public bool Level = true;
    public int Wakes = 48;
    public readonly List<KeyValuePair<string, object>> Remembers = new();
    public readonly List<KeyValuePair<string, object>> PlayerRemembers = new();
    public readonly List<string> Shares = new();
    public readonly List<string> Hears = new();
    public readonly List<Piece> Pieces = new();
    /// <summary>
    /// Ordinal sorting keeps handler names in a fixed, culture-independent order and drops
    /// duplicates silently.
    /// </summary>
    public readonly SortedSet<string> Handlers = new(StringComparer.Ordinal);
}
