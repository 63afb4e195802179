namespace Vellevan.Scripting;
using Vellevan.Core;
using System;

// A level's Lua source as the folder it is worked in: game.lua, an optional client.lua, its pieces,
// its sites and its worlds, each a file of its own, read under size and count limits.
public sealed class LevelSource
{
    public File? Client;
    public File? WorldOwn;
    public const int MostWorlds = 64;
    public string? Problem;
    public string? ProblemFile;
    public const string GameFile = "game.lua";
    public const string SitesFolder = "sites";
    public const string SiteFile = "site.lua";
    public const int MostPieces = 256;
    public const int MostSites = 128;
    public const long MostLuaBytes = 2L << 20;
    public File Game = new() { Path = "game.lua" };
    public readonly System.Collections.Generic.List<File> Pieces = new();
    public readonly System.Collections.Generic.List<File> Sites = new();
    public readonly System.Collections.Generic.List<File> Worlds = new();
    public readonly System.Collections.Generic.List<string> Unread = new();

    /// <summary>
    /// A null text becomes an empty game, with no folder read.
    /// </summary>
    public static LevelSource Of(string text)       // One file whatever it holds, worked on in memory
        => new() { Game = new File { Path = GameFile, Text = text ?? "" } };

    // Every file of it at once
    public System.Collections.Generic.IEnumerable<File> All
    {
        // Pieces, then sites, then game.lua, then the world's own file; the client file is not
        // included.
        get { foreach (var piece in Pieces) yield return piece; foreach (var site in Sites) yield return site; yield return Game; if (WorldOwn != null) yield return WorldOwn; }
    }
    public bool Many => Pieces.Count > 0 || Sites.Count > 0;  // None at all is a game of one file alone.

    // The folders a level's pieces are read from
    public static readonly string[] PieceFolders = ["shapes", "blocks", "items", "animals", "trees", "structures"];

    // Reads a level's folder. A file past a limit, or one that cannot be read, stops the read and
    // is reported in Problem and ProblemFile; files that are none of the level's are listed in Unread.
    public static LevelSource? Read(string folder, string? gameText = null)
    {
        var bring = new LevelSource();
        var root = System.IO.Path.GetFullPath(folder);
        // The running Lua total of the whole level, shared by every ReadText call.
        long all = 0;
        string ReadText(string path)                  // one file, held to the per-file and whole-level limits
        {
            var at = System.IO.Path.Combine(root, path.Replace('/', System.IO.Path.DirectorySeparatorChar));
            var length = new System.IO.FileInfo(at).Length;
            // 256 << 10 is 256 KB, the limit for one file.
            if (length > 256 << 10) throw new Refused(path, $"it is {length / 1024} KB; a Lua file of a level is at most 256 KB");
            all += length;
            // Only the file that pushes the total past 2 MB is refused; earlier files stay read.
            if (all > MostLuaBytes) throw new Refused(path, $"the level's Lua files come to more than {MostLuaBytes >> 20} MB with this one; a level's Lua is at most {MostLuaBytes >> 20} MB in all");
            return System.IO.File.ReadAllText(at);
        }
        try
        {
            bring.Game = new File { Path = GameFile, Text = gameText ?? ReadText(GameFile) };
            // Given game text counts toward the total by its UTF-8 byte length, since no file was
            // read for it.
            if (gameText != null) all += System.Text.Encoding.UTF8.GetByteCount(gameText);
            if (System.IO.File.Exists(System.IO.Path.Combine(root, "client.lua")))
                bring.Client = new File { Path = "client.lua", Text = ReadText("client.lua") };
            foreach (var folder2 in PieceFolders)
            {
                var bringview = System.IO.Path.Combine(root, folder2);
                if (System.IO.Directory.Exists(bringview))           // its Lua files are its pieces
                    foreach (var at in Sorted(bringview))
                    {
                        var name = System.IO.Path.GetFileName(at);
                        var path = folder2 + "/" + name;
                        if (System.IO.Directory.Exists(at)
                            || Vellevan.Core.LevelPaths.KindOf(path) != Vellevan.Core.LevelPaths.Kind.Piece)
                        { if (name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) || System.IO.Directory.Exists(at)) bring.Unread.Add(path + (System.IO.Directory.Exists(at) ? "/" : "")); }
                        else
                        {
                            // The count is checked before the add, so the 257th piece is refused
                            // and 256 are kept.
                            if (bring.Pieces.Count >= MostPieces)
                                throw new Refused(path, "a level has at most " + MostPieces + " pieces (the .lua files of " + string.Join(", ", PieceFolders) + "); this one is past it");
                            bring.Pieces.Add(new File { Path = path, Text = ReadText(path) });
                        }
                    }
            }
            var sitesFolder = System.IO.Path.Combine(root, SitesFolder);
            if (System.IO.Directory.Exists(sitesFolder))
                foreach (var at in Sorted(sitesFolder))
                {
                    var name = System.IO.Path.GetFileName(at);
                    var isSite = System.IO.Directory.Exists(at);
                    // A site is either sites/<name>/ holding site.lua, or sites/<name>.lua;
                    // anything else has no site.
                    var site = isSite ? name : name.EndsWith(".lua", StringComparison.Ordinal)   // A site's folder: its file when it has one,
                        ? name[..^4] : null;                                                 // its pictures and sounds either way
                    var path = isSite ? SitesFolder + "/" + name + "/" + SiteFile : SitesFolder + "/" + name;
                    if (site == null || !Pictures.IsName(site)
                        || isSite && !System.IO.File.Exists(System.IO.Path.Combine(at, SiteFile)))
                    { if (name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) || isSite) bring.Unread.Add(SitesFolder + "/" + name + (isSite ? "/" : "")); }
                    else
                    {
                        // Folder and file forms of one name both end up here; the second in
                        // ordinal order is refused.
                        var taken = bring.Sites.Find(file => file.Site == site);
                        if (taken != null) throw new Refused(path,
                            $"{taken.Path} and {path} are both the site \"{site}\": a site is one file, {SitesFolder}/{site}.lua, or a folder of its own, {SitesFolder}/{site}/{SiteFile} beside its textures and sounds. Keep one");
                        if (bring.Sites.Count >= MostSites)
                            throw new Refused(path, "a level has at most " + MostSites + " sites; this one is past it");
                        if (isSite && System.IO.File.Exists(System.IO.Path.Combine(at, "client.lua")))   // a site's client.lua is not read
                            bring.Unread.Add(SitesFolder + "/" + name + "/client.lua");
                        bring.Sites.Add(new File { Path = path, Text = ReadText(path), Site = site, Folder = isSite });
                    }
                }
            var worlds = System.IO.Path.Combine(root, "worlds");   // each world a folder with its world.lua
            if (System.IO.Directory.Exists(worlds))
                foreach (var at in Sorted(worlds))
                {
                    var name = System.IO.Path.GetFileName(at);
                    var path = "worlds/" + name + "/world.lua";
                    if (!System.IO.Directory.Exists(at) || !Pictures.IsName(name) || !System.IO.File.Exists(System.IO.Path.Combine(at, "world.lua")))
                        bring.Unread.Add("worlds/" + name + (System.IO.Directory.Exists(at) ? "/" : ""));
                    else
                    {
                        // The name main is kept for game.lua's own map.
                        if (name == "main")
                            throw new Refused(path, "a world cannot be called \"main\": that is the level's own map, game.lua's");
                        if (bring.Worlds.Count >= MostWorlds)
                            throw new Refused(path, $"a level has at most {MostWorlds} worlds of its own; this one is past it");
                        bring.Worlds.Add(new File { Path = path, Text = ReadText(path), World = name });
                    }
                }
        }
        catch (Refused refused) { bring.Problem = refused.Message; bring.ProblemFile = refused.Path; }
        catch (Exception error) when (error is System.IO.IOException || error is UnauthorizedAccessException)
        { bring.Problem = "cannot read the level's files: " + error.Message; bring.ProblemFile = "game.lua"; }
        return bring;
    }

    // One Lua file of a level, with the site or world it is when it is one.
    public sealed class File
    {
        public string? Site;
        public bool Folder;
        public string? World;
        public string Path = "";
        public string Text = "";
    }

    private sealed class Refused : System.Exception
    { public readonly string Path; public Refused(string path, string message) : base(message) { Path = path; } }
    static System.Collections.Generic.List<string> Sorted(string folder)
    {
        var holding = new System.Collections.Generic.List<string>(System.IO.Directory.GetFileSystemEntries(folder));
        // Names beginning with a dot are dropped before any check, so they are never listed as
        // unread.
        holding.RemoveAll(path => System.IO.Path.GetFileName(path).StartsWith(".", StringComparison.Ordinal));  // hidden entries are no part of a level
        // Ordinal order makes the read order and the piece and site limits fall the same way on
        // every machine.
        holding.Sort(StringComparer.Ordinal);
        return holding;
    }
}
