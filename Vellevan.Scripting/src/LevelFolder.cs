namespace Vellevan.Scripting;
using Vellevan.Core;
using Vellevan.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
// A level brought onto disk as its files: a folder holding its game.lua, textures/ (a PNG per picture,
// beside an optional .lua of its drawing script), sounds/ (an ogg, wav or mp3 per sound) and videos/.
public sealed class LevelFolder
{
    public readonly string Path;
    public readonly string Name;
    /// <summary>
    /// 2 &lt;&lt; 20 is 2 MB, 2097152 bytes.
    /// </summary>
    public const int MostPictureBytes = 2 << 20;    // one PNG
    public const int MostPictures = 8192;           // how many of them
    public const string SoundsFolder = "sounds";
    /// <summary>
    /// 8 &lt;&lt; 20 is 8 MB.
    /// </summary>
    public const int MostSoundBytes = 8 << 20;      // one sound file
    bool anything;                          // anything: no level to judge against; every well-formed name is in reach then
    readonly LevelFolder? level;            // what a site view is a view of: the level folder every site is under
    public readonly string? Site;           // this one's name, or null for the level
    readonly SortedSet<string> pictures = new(StringComparer.Ordinal);
    readonly SortedSet<string> reliefs = new(StringComparer.Ordinal);  // pictures with a relief file beside them (picture_dark.png)
    readonly SortedDictionary<string, string> sounds = new(StringComparer.Ordinal);  // name -> its file
    readonly SortedSet<string> videos = new(StringComparer.Ordinal);  // videos/<name>.mp4
    readonly Dictionary<string, string?> problems = new();  // per picture, its problem or null, read once
    readonly Dictionary<string, LevelFolder> siteViews = new(); // one view per site, built once
    readonly object builtGate = new();      // built.txt is read once per folder
    bool builtRead;
    string? builtText;
    string? builtProblem;
    public LevelFolder(string path)
    {
        // Full paths, so a site view's combined path and Name do not depend on the working folder.
        Path = System.IO.Path.GetFullPath(path);
        // The trailing separator is trimmed first, or GetFileName would return an empty name.
        Name = System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar)) ?? "";
        var textures = System.IO.Path.Combine(Path, "textures");
        if (System.IO.Directory.Exists(textures))
            foreach (var file in System.IO.Directory.GetFiles(textures, "*.png"))
            {   // A relief is read beside its picture, never as a picture of its own.
                var name = System.IO.Path.GetFileNameWithoutExtension(file);
                // A relief is recorded under its picture's name, so it is never counted among the
                // pictures.
                if (Vellevan.Core.Pictures.IsRelief(name, out var picture)) reliefs.Add(picture!);
                else if (Vellevan.Core.Pictures.IsName(name)) pictures.Add(name);
            }
        var songs = System.IO.Path.Combine(Path, SoundsFolder);
        if (System.IO.Directory.Exists(songs))
            foreach (var file in System.IO.Directory.GetFiles(songs))
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(file);
                // Endings are lowered so .OGG and .ogg both count; names are not.
                var ending = System.IO.Path.GetExtension(file).ToLowerInvariant();
                // When two files share a name with different endings, the one GetFiles returns
                // first keeps it, and GetFiles promises no order.
                if (Vellevan.Core.Pictures.IsName(name) && Array.IndexOf(SoundEndings, ending) >= 0
                    && !sounds.ContainsKey(name))   // the first file of a name keeps it
                    sounds[name] = file;
            }
        var tapes = System.IO.Path.Combine(Path, "videos");
        if (System.IO.Directory.Exists(tapes))
            foreach (var file in System.IO.Directory.GetFiles(tapes, "*.mp4"))
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(file);
                // The exact-name check keeps only files ending in lowercase .mp4, since the *.mp4
                // pattern can match other casings.
                if (Vellevan.Core.Videos.IsName(name) && System.IO.Path.GetFileName(file) == name + ".mp4")
                    videos.Add(name);
            }
    }

    // The folder a level's .lua is in, or none: when not strict, a folder without textures/ is none.
    public static LevelFolder? Of(string gameFile, bool strict)
    {
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(gameFile));
        if (folder == null) return null;
        if (!strict && !System.IO.Directory.Exists(System.IO.Path.Combine(folder, "textures")))
            return null;
        return new LevelFolder(folder);
    }
    // A folder with no level of its own to judge against: every well-formed name is in reach.
    public static LevelFolder Anything(string path) => new(path) { anything = true };
    public bool TakesAnything => anything;

    /// <summary>
    /// A site view scans sites/&lt;site&gt;/ through the public constructor, then takes the level
    /// and the anything flag from it.
    /// </summary>
    private LevelFolder(LevelFolder level, string site)
        : this(System.IO.Path.Combine(level.Path, "sites", site))
    { this.level = level; Site = site; anything = level.anything; }
    // A site's own textures and sounds, a view over the level, built once per site.
    // A site no folder has is an empty view.
    public LevelFolder ForSite(string site)
    {
        // A view passes the call on to its level, so views are only ever built and cached by the
        // level.
        if (level != null) return level.ForSite(site);
        // One view per site even when several threads ask together.
        lock (siteViews)
        {
            if (!siteViews.TryGetValue(site, out var view)) siteViews[site] = view = new LevelFolder(this, site);
            return view;
        }
    }
    /// <summary>
    /// Only a site view owns pictures; the level itself answers false.
    /// </summary>
    public bool Own(string picture) => level != null && pictures.Contains(picture);
    public bool OwnSound(string name) => level != null && sounds.ContainsKey(name);

    // The level folder's sites/<name>/ folders, ordinally; none for a site view.
    List<string> SiteFolders()
    {
        var names = new List<string>();
        var root = System.IO.Path.Combine(Path, "sites");
        if (level != null || !System.IO.Directory.Exists(root)) return names;
        foreach (var folder in System.IO.Directory.GetDirectories(root))
        { var name = System.IO.Path.GetFileName(folder); if (Vellevan.Core.Pictures.IsName(name)) names.Add(name); }
        names.Sort(StringComparer.Ordinal);
        return names;
    }
    public bool Has(string picture)
    {
        // With no level to judge against, the name's form alone decides.
        if (anything) return Vellevan.Core.Pictures.IsAnyName(picture);
        if (level != null) return pictures.Contains(picture) || level.Has(picture);
        // On the level, a site-prefixed name is looked up only in that site's own pictures, not in
        // the level's.
        if (Vellevan.Core.Pictures.SiteOf(picture, out var site, out var own))
            return ForSite(site).pictures.Contains(own);
        return pictures.Contains(picture);
    }
    // How many animation frames a drawing script calls for (frames(n)), read from the file's
    // text with its comments taken out; 1 when it names none or cannot be read.
    public int FramesOf(string picture)
    {
        if (anything || string.IsNullOrEmpty(picture)) return 1;
        // A picture the site does not own falls back to the level's script.
        if (level != null && !pictures.Contains(picture)) return level.FramesOf(picture);
        if (level == null && Vellevan.Core.Pictures.SiteOf(picture, out var site, out var own))
            return ForSite(site).FramesOf(own);
        var script = System.IO.Path.Combine(Path, "textures", picture + ".lua");
        if (!System.IO.File.Exists(script)) return 1;
        string text;
        try { text = System.IO.File.ReadAllText(script); }
        catch (System.IO.IOException) { return 1; }
        catch (UnauthorizedAccessException) { return 1; }
        // Block comments before line comments, so a --[[ ]] block is removed whole; Singleline
        // lets it span lines.
        text = Regex.Replace(text, @"--\[\[.*?\]\]|--[^\n]*", "",
            RegexOptions.Singleline);
        // At most two digits, so the int parse cannot overflow; EffectLayer then decides which
        // counts are allowed.
        var match = Regex.Match(text, @"\bframes\s*\(\s*(\d{1,2})\s*\)");
        return match.Success && int.TryParse(match.Groups[1].Value, out var n)
            && EffectLayer.IsFrames(n) ? n : 1;
    }
    public IReadOnlyCollection<string> Pictures
    {
        get
        {
            // The level's set is returned as is; a site view builds a new union each call.
            if (level == null) return pictures;
            var all = new SortedSet<string>(pictures, StringComparer.Ordinal);   // the site's own and the level's
            all.UnionWith(level.pictures);
            return all;
        }
    }
    // Whether a picture has a relief beside it.
    public bool HasRelief(string picture)
    {
        if (anything) return false;
        if (level != null)
            return pictures.Contains(picture) ? reliefs.Contains(picture) : level.HasRelief(picture);  // its own, else the level's
        if (Vellevan.Core.Pictures.SiteOf(picture, out var site, out var own)) return ForSite(site).HasRelief(own);
        return pictures.Contains(picture) && reliefs.Contains(picture);
    }

    // The folder's built.txt, read once; null when there is none or it cannot be read.
    public string? Built(out string? problem)
    {
        lock (builtGate)
        {
            // Set before reading, so a failed read is kept and not tried again.
            if (!builtRead)
            {
                builtRead = true;
                string? text = null, failed = null;
                var built = System.IO.Path.Combine(Path, "built.txt");
                try
                {
                    if (!anything && System.IO.File.Exists(built))
                    {
                        var length = new FileInfo(built).Length;
                        // 32L << 20 is 32 MB; the long shift keeps the size comparison in 64 bits.
                        if (length > (32L << 20)) failed =
                            $"the file is {length >> 20} MB; built.txt is at most 32 MB";
                        else text = File.ReadAllText(built);
                    }
                }
                catch (Exception error) when (error is IOException or
                       UnauthorizedAccessException) { failed = "the file cannot be read: " + error.Message; }
                builtText = text;
                builtProblem = failed;
            }
            problem = builtProblem;
            return builtText;
        }
    }
    // The reliefs this folder's textures/ hold without their picture, named by the picture,
    // with each site's own prefixed by the site's name.
    public List<string> LostReliefs
    {
        get
        {
            var lost = new List<string>();
            if (anything) return lost;
            // A relief with no picture of its own name in the same folder is lost; a site's relief
            // does not match the level's picture.
            foreach (var relief in reliefs)
                if (!pictures.Contains(relief)) lost.Add(relief);
            if (level == null)
                foreach (var name in SiteFolders())
                    foreach (var relief in ForSite(name).LostReliefs) lost.Add(name + "." + relief);
            return lost;
        }
    }
    public static string LostRelief(string picture) =>
        Vellevan.Core.Pictures.PathOf(picture, true) + " is the relief of a picture \"" + picture + "\", which this level does not have "
        + "(the file " + Vellevan.Core.Pictures.PathOf(picture, false) + "). A relief lies beside its picture: draw " + picture + " (its script draws both), or take " + System.IO.Path.GetFileName(Vellevan.Core.Pictures.PathOf(picture, true)) + " away";

    public bool HasSound(string name)
    {
        if (anything) return Vellevan.Core.Pictures.IsAnyName(name);
        if (level != null) return sounds.ContainsKey(name) || level.HasSound(name);
        if (Vellevan.Core.Pictures.SiteOf(name, out var site, out var own))
            return ForSite(site).sounds.ContainsKey(own);
        return sounds.ContainsKey(name);
    }
    // This folder's own sound files alone.
    public bool HasSoundFile(string name) => sounds.ContainsKey(name);
    public bool HasVideo(string name)
    {
        if (anything) return Vellevan.Core.Videos.IsName(name);
        // Videos belong to the level alone; a site view answers from the level's set.
        return (level ?? this).videos.Contains(name);
    }
    // A level's videos; a site view answers with the level's.
    public IReadOnlyCollection<string> Videos => (level ?? this).videos;
    // The sounds in reach: a site's own and the level's, or the level's own and each site's prefixed by its name.
    public IReadOnlyCollection<string> Sounds
    {
        get
        {
            if (level != null)
            {
                var all = new SortedSet<string>(sounds.Keys, StringComparer.Ordinal);
                all.UnionWith(level.sounds.Keys);
                return all;
            }
            var subsites = SiteFolders();
            // With no sites the level's own keys are handed back without copying.
            if (subsites.Count == 0) return sounds.Keys;
            var names = new List<string>(sounds.Keys);
            foreach (var name in subsites)
                foreach (var own in ForSite(name).sounds.Keys) names.Add(name + "." + own);
            return names;
        }
    }
    // What is wrong with textures/<name>.png, or null; read once per picture.
    public string? Problem(string picture)
    {
        if (anything) return null;
        if (level != null && !pictures.Contains(picture)) return level.Problem(picture);
        if (level == null && Vellevan.Core.Pictures.SiteOf(picture, out var site, out var own))
            return ForSite(site).Problem(own);
        if (!pictures.Contains(picture)) return null;
        // The verdict, null included, is cached; a file changed later is not seen again.
        lock (problems) if (problems.TryGetValue(picture, out var verdict)) return verdict;
        string? uncertain = null;
        try
        {
            var file = System.IO.Path.Combine(Path, "textures", picture + ".png");
            var length = new FileInfo(file).Length;
            if (length > MostPictureBytes)
                uncertain = $"its file is {length / 1024} KB; a picture is at most {MostPictureBytes / 1024} KB";
            else
            {
                using var stream = File.OpenRead(file);        // only the header, never the whole file
                // Only the first 64 bytes at most; a file shorter than that gives a shorter head.
                var head = new byte[Math.Min(length, 64)];
                int read = 0;
                while (read < head.Length)
                { var n = stream.Read(head, read, head.Length - read); if (n <= 0) break; read += n; }
                Vellevan.Drawing.Png.Header(head, out var width, out var height, out var why);
                // The size limit depends on the name, and the message says skins alone may reach
                // 1024 a side.
                var most = Skin.MostSideOf(picture);
                if (why != null) uncertain = why;
                else if (width > most || height > most) uncertain =
                    $"it is {width} x {height}; a picture is at most {most} x {most} (only a skin, a picture whose name begins skin_, may be 1024 a side)";
                // The relief is judged only once the picture itself passes, since it needs the
                // picture's width and height.
                if (uncertain == null && reliefs.Contains(picture))
                    uncertain = ReliefProblem(picture, width, height);
            }
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        { uncertain = "its file cannot be read"; }
        lock (problems) problems[picture] = uncertain;
        return uncertain;
    }
    // A relief is held to its own file size limit and must be its picture's size or half of it.
    string? ReliefProblem(string picture, int width, int height)
    {
        // ReliefProblem runs inside Problem's try, so an unreadable relief is reported as the
        // picture's file being unreadable.
        var file = Vellevan.Core.Pictures.Relief(picture) + ".png";
        var folder = System.IO.Path.Combine(Path, "textures", file);
        var length = new FileInfo(folder).Length;
        if (length > MostPictureBytes)
            return $"its relief {file} is {length / 1024} KB; a relief is at most {MostPictureBytes / 1024} KB";
        var head = new byte[Math.Min(length, 64)];
        using (var stream = File.OpenRead(folder))
        { int read = 0; while (read < head.Length) { var n = stream.Read(head, read, head.Length - read); if (n <= 0) break; read += n; } }
        var readable = Png.Header(head, out var rw, out var rh, out var why);
        if (!readable) return "its relief " + file + ": " + why;

        // An exact size or exactly half: a 64 x 32 picture takes 64 x 32 or 32 x 16.
        if ((rw == width && rh == height) || (rw * 2 == width && rh * 2 == height)) return null;
        return $"its relief {file} is {rw} x {rh} pixels; a relief is its picture's size, {width} x {height}, or half of it, "
             + $"{width / 2} x {height / 2}. Draw the picture again (vellevan draw {picture}: its script draws both), or take {file} away";
    }
    // What is wrong with a skin's picture: it must be square, a multiple of its side (64 when none
    // is given) and at most 1024 pixels a side.
    public string? SkinProblem(string picture, int side = 64)
    {
        if (anything) return null;
        if (level != null && !pictures.Contains(picture))
            return level.SkinProblem(picture, side);
        if (level == null && Vellevan.Core.Pictures.SiteOf(picture, out var site, out var own))
            return ForSite(site).SkinProblem(own, side);
        if (!pictures.Contains(picture)) return null;
        try
        {
            // A fixed 64 bytes; a shorter file leaves zeros in the rest of the buffer.
            var head = new byte[64];
            using (var stream = File.OpenRead(System.IO.Path.Combine(Path, "textures", picture + ".png")))
            { int read = 0; while (read < head.Length) { var n = stream.Read(head, read, head.Length - read); if (n <= 0) break; read += n; } }
            Png.Header(head, out var width, out var height, out var why);
            if (why != null) return why;
            // A side below 1 falls back to 64, which also keeps the % below from dividing by zero.
            if (side < 1) side = 64;
            // With side 64, 128 and 192 are both accepted while the message names only 64, 128,
            // 256 and 512.
            if (width != height || width % side != 0 || width > 1024)
                return $"it is {width} x {height} pixels; a skin is square, its side {side}, {side * 2}, {side * 4} or {side * 8} pixels (size({side * 4}) in its drawing script), "
                     + "and at most 1024";
            return null;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        { return "its file cannot be read"; }
    }
    public string? SoundProblem(string name)
    {
        if (level != null && !sounds.ContainsKey(name)) return level.SoundProblem(name);
        if (level == null && Vellevan.Core.Pictures.SiteOf(name, out var site, out var own))
            return ForSite(site).SoundProblem(own);
        // A sound no folder holds has no problem to report.
        if (!sounds.TryGetValue(name, out var file)) return null;
        try
        { var length = new FileInfo(file).Length; return length > MostSoundBytes
                ? $"its file is {length / 1024} KB; a sound is at most {LevelFolder.MostSoundBytes / 1024} KB" : null; }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        { return "its file cannot be read"; }
    }
    public static readonly string[] SoundEndings = [".ogg", ".wav", ".mp3"];
}
