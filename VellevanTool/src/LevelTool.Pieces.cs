using System.Text.RegularExpressions;
using Vellevan.Core;
using Vellevan.Drawing;
using Vellevan.Scripting;

/// <summary>The kit's animals and grips brought into a level, a piece checked alone, and what a drawing needs.</summary>
public static partial class LevelTool
{
    /// <summary>vellevan check --piece name [level]: animals/name.lua alone, in a small level of its own making.</summary>
    static int CheckPiece(string name, string named)
    {
        string id = Level(named), folder = Path.Combine(LevelDir(id), "animals");
        string file = Path.Combine(folder, name + ".lua");
        if (!File.Exists(file))
        {
            var pieces = KitPieceNames(folder);
            throw new Problem($"{id} has no piece animals/{name}.lua{Suggest(name, pieces)}"
                + (pieces.Count > 0 ? ". Its pieces of animals: " + string.Join(", ", pieces) : ": it has no pieces of animals (vellevan kit add chicken brings one)"), 1);
        }
        string text = File.ReadAllText(file), trial = KitPieces.Trial(name, PieceKinds(name, text, LevelDir(id)));
        var source = LevelSource.Of(trial);
        source.Pieces.Add(new LevelSource.File { Path = "animals/" + name + ".lua", Text = text });
        var result = RunCheck("piece-" + name, trial, LevelFolder.Anything(LevelDir(id)), source);
        Report("animals/" + name + ".lua", result, false);
        return result.Ok ? 0 : 1;
    }

    /// <summary>Reads, on a deep stack, every picture a level's game.lua names and its blocks.</summary>
    private sealed class LevelNameCollector
    {
        public string levelDir, text, problem;
        public List<string> names;
        public List<BlockDef> kinds;
        public LevelFolder real;

        // The level is read as though every picture were there, so one it lacks is named, not refused.
        public void CollectNames() => problem = Tried(() =>
        {
            var defs = DefsOf(new LuaGame("game", GameFile, text, LevelFolder.Anything(levelDir)), out _);
            names = Pictures.Needed(defs, real.Has);
            kinds = defs.Blocks;
        });
    }

    /// <summary>The kind names quoted in a level's game.lua and its pieces, and the kinds its own files declare.</summary>
    static (HashSet<string> Named, HashSet<string> Declared) LevelKinds(string levelDir)
    {
        var files = new List<string> { Path.Combine(levelDir, GameFile) };
        foreach (var folder in LevelSource.PieceFolders)
            if (Directory.Exists(Path.Combine(levelDir, folder))) files.AddRange(Directory.GetFiles(Path.Combine(levelDir, folder), "*.lua"));
        var named = new HashSet<string>();
        var declared = new HashSet<string>();
        foreach (var file in files.Where(File.Exists))
        {
            var text = File.ReadAllText(file);
            foreach (Match m in Regex.Matches(text, "\"([a-z][a-z0-9_]*)\"")) named.Add(m.Groups[1].Value);
            declared.UnionWith(KitBodies.NamesIn(text, "animals"));
        }
        return (named, declared);
    }

    /// <summary>Copies the kit's animals whose kinds the level names and does not declare itself.</summary>
    static void FillPieces(string levelDir, string shown, string animals)
    {
        var (named, declared) = LevelKinds(levelDir);
        var brought = new List<string>();
        foreach (var piece in KitPieceNames(animals))
        {
            var text = File.ReadAllText(Path.Combine(animals, piece + ".lua"));
            var kinds = KitBodies.NamesIn(text, "animals");
            if (File.Exists(Path.Combine(levelDir, "animals", piece + ".lua")) || !kinds.Exists(k => named.Contains(k) && !declared.Contains(k))) continue;
            Directory.CreateDirectory(Path.Combine(levelDir, "animals"));
            File.Copy(Path.Combine(animals, piece + ".lua"), Path.Combine(levelDir, "animals", piece + ".lua"));
            CopySkins(text, Path.Combine(levelDir, "textures"), Path.Combine(Path.GetDirectoryName(animals) ?? animals, "textures"));
            brought.Add(piece);
        }
        if (brought.Count > 0) Console.WriteLine($"{shown}: {brought.Count} of the kit's animals copied into animals/, with their skins: {string.Join(", ", brought)}");
    }

    /// <summary>The kit's skins a piece names, copied beside the level's pictures where it lacks them.</summary>
    static List<string> CopySkins(string text, string textures, string kit)
    {
        var copied = new List<string>();
        if (!Directory.Exists(kit)) return copied;
        foreach (var file in Directory.GetFiles(kit, "*.png"))
        {
            var skin = Path.GetFileNameWithoutExtension(file);
            if (Skin.IsSkin(skin) && text.Contains("\"" + skin.Substring(Skin.Prefix.Length) + "\"") && CopyFromKit(kit, skin, textures, replace: false)) copied.Add(skin);
        }
        return copied;
    }

    /// <summary>vellevan kit add name: copies the kit's animal piece into the level's animals/, with its skins.</summary>
    static void AddPiece(string id, string name)
    {
        var text = File.ReadAllText(Path.Combine(KitAnimalsDir, name + ".lua"));
        Directory.CreateDirectory(Path.Combine(LevelDir(id), "animals"));
        File.Copy(Path.Combine(KitAnimalsDir, name + ".lua"), Path.Combine(LevelDir(id), "animals", name + ".lua"), true);
        var skins = CopySkins(text, TexturesDir(id), KitDir);
        Console.WriteLine($"{id}: the kit's {name} copied into animals/{name}.lua (its kinds: {string.Join(", ", KitBodies.NamesIn(text, "animals"))})"
            + (skins.Count > 0 ? ", with its skins " + string.Join(", ", skins) : ""));
    }

    /// <summary>vellevan kit add grip name ...: the kit's grips copied into items/name_grip.lua, to read and change.</summary>
    static int AddGrips(string id, List<string> names)
    {
        if (names.Count == 0) return Usage("name the grips: vellevan kit add grip sword bow [--to level]");
        var grips = KitGrips.Names.ToList();
        foreach (var name in names)
        {
            if (!grips.Contains(name))
                throw new Problem($"the kit has no grip '{name}'{Suggest(name, grips)}" + (grips.Count > 0 ? ". Its grips: " + string.Join(", ", grips) : ": it has none"), 1);
            if (File.Exists(Path.Combine(LevelDir(id), KitGrips.LevelCopy(name))))
                throw new Problem($"{id} has its own {KitGrips.LevelCopy(name)} already: change that one, or take it away first", 1);
        }
        foreach (var name in names)
        {
            var to = Path.Combine(LevelDir(id), KitGrips.LevelCopy(name));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.WriteAllText(to, KitGrips.Text(name));
            Console.WriteLine($"{id}: the kit's grip {name} copied into {KitGrips.LevelCopy(name)}");
        }
        return 0;
    }

    static void KitAnimalsListed()
    {
        var pieces = KitPieceNames(KitAnimalsDir);
        Console.WriteLine("  animals, each a piece with its skins (vellevan kit add chicken): " + (pieces.Count == 0 ? "none" : string.Join(", ",
            pieces.Select(p => p + " (" + string.Join(", ", KitBodies.NamesIn(File.ReadAllText(Path.Combine(KitAnimalsDir, p + ".lua")), "animals")) + ")"))));
    }

    static void KitGripsListed() =>
        Console.WriteLine("  weapons' grips (vellevan kit add grip sword): " + (KitGrips.Names.Count == 0 ? "none" : string.Join(", ", KitGrips.Names)));

    /// <summary>One drawing script run, on the thread that draws it.</summary>
    private sealed class DrawJob
    {
        public string shownName, text;
        public Func<string, Picture> pictures;
        public Picture picture, relief, heights;
        public ScriptError error;
        public LevelBodies bodies;

        public void Run() => error = DrawScript.Run(shownName, text, pictures, bodies, out picture, out relief, out heights);
    }

    /// <summary>A level's pictures to draw: a site's own are in its folder, the rest in the level's.</summary>
    private sealed class DrawTarget
    {
        public string id, folder;

        public string TextureFolderFor(string name) =>
            Pictures.SiteOf(name, out var site, out _) ? Path.Combine(LevelDir(id), "sites", site, "textures") : folder;
    }

    /// <summary>The pictures a script stamps: a site's by its site name, else the script's own folder's, else the level's.</summary>
    private sealed class FallbackPictureLoader
    {
        public DrawTarget Locator;
        public string from;

        public Picture LoadWithFallback(string name) => Pictures.SiteOf(name, out _, out var own)
            ? Stamped(Locator.TextureFolderFor(name), own)
            : Stamped(from, name) ?? Stamped(Locator.folder, name);
    }
}
