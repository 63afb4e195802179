using System;
using System.Text;


namespace Vellevan.Core
{

/// <summary>One sound a game may name: its name, whether it is a background or music,
/// and the sentence that tells an author when to choose it.</summary>
public sealed class SoundDef
{
    public readonly string Name;
    public readonly SoundKind Kind;
    public readonly string ChooseBy;

    public SoundDef(string name, SoundKind kind, string chooseBy) { Name = name; Kind = kind; ChooseBy = chooseBy; }

    /// <summary>The clip's name: "background_" or "music_" then the sound's name.</summary>
    public string Clip => (Kind == SoundKind.Background ? "background_" : "music_") + Name;
}

/// <summary>Every sound a game may name, in one place, and the catalogue written from them.</summary>
public static class SoundLibrary
{
    public const int ContentLevel = 3;

    /// <summary>A background or music written as this plays nothing of that kind.</summary>
    public const string Off = "off";
    public const string None = "none";
    public const string Places = "places";

    /// <summary>All sounds, in the order the catalogue lists them.</summary>
    public static readonly SoundDef[] All = new[]
    {
        new SoundDef("meadow", SoundKind.Background, "Songbirds near and far and a light breeze over a sunny meadow; for calm building and everyday games on green, grassy islands."),
        new SoundDef("sky", SoundKind.Background, "A steady airy wind with slow gusts high among floating islands; for sky-island games, bridge races and anything played far above the ground."),
        new SoundDef("forest", SoundKind.Background, "Leaves rustling in a steady breeze with birds singing between the trees; for games in woods, jungles, tree houses and hide-and-seek."),
        new SoundDef("stadium", SoundKind.Background, "The even, warm murmur of a huge crowd filling a stadium; for sports, races, arenas and team matches."),
        new SoundDef("castle", SoundKind.Background, "A sunny castle courtyard with flapping flags, a trickling fountain, cooing pigeons and hooves far away; for castle, kingdom and capture-the-flag games."),
        new SoundDef("cave", SoundKind.Background, "Water drops echoing in a big cool cave over a low hum of air; for mining, digging, treasure hunts and underground games."),
        new SoundDef("night", SoundKind.Background, "Crickets chirping all around on a calm, warm summer night; for night-time games, camping, hide-and-seek in the dark and quiet endings."),
        new SoundDef("seaside", SoundKind.Background, "Gentle waves on a sandy beach with gulls far away; for beach, island, pirate, boat and summer games."),
        new SoundDef("snow", SoundKind.Background, "A soft cold wind and drifting snow on a mountain top; for snow, ice, winter and mountain-climbing games."),
        new SoundDef("lava", SoundKind.Background, "A low warm rumble with slow bubbling lava far below; for volcano, lava-rising, 'floor is lava' and fire-world games, exciting but not scary."),
        new SoundDef("market", SoundKind.Background, "A busy little village market with soft far-off chatter, cart wheels and clinking pots; for trading, shop, village and town games."),

        new SoundDef("adventure", SoundKind.Music, "Hopeful, bouncy music for setting out, with flute, glockenspiel, marimba and plucked strings; for quests, exploring and the start of a game."),
        new SoundDef("build", SoundKind.Music, "Calm, warm music with marimba, soft guitar and piano for concentrating; for building, creative mode and relaxed games."),
        new SoundDef("battle", SoundKind.Music, "Fast, exciting music with driving strings, bright brass and drums, tense but never frightening; for fights, team battles and races against the clock."),
        new SoundDef("mystery", SoundKind.Music, "Curious, tiptoeing music with plucked bass, celesta and clarinet; for puzzles, mazes, detective and hide-and-seek games."),
        new SoundDef("silly", SoundKind.Music, "Goofy, bouncy cartoon music with bassoon, tuba, ukulele and a slide whistle; for silly mini-games, party games and funny challenges."),
        new SoundDef("finale", SoundKind.Music, "Triumphant music with bold horns, trumpets and soaring strings; for the last round, boss fights, victory and award screens."),
    };

    /// <summary>Every background's name, in the catalogue's own order.</summary>
    public static readonly string[] Backgrounds = Names(SoundKind.Background);

    /// <summary>Every track's name, in the catalogue's own order.</summary>
    public static readonly string[] Music = Names(SoundKind.Music);

    static string[] Names(SoundKind kind)
    {
        return Array.ConvertAll(Array.FindAll(All, s => s.Kind == kind), s => s.Name);
    }

    /// <summary>The sound a name belongs to, or null if none goes by that name.</summary>
    public static SoundDef Find(string name)
    {
        return Array.Find(All, s => s.Name == name);
    }

    /// <summary>Whether a name is one this library knows as a background (not as music).</summary>
    public static bool IsBackground(string name)
    {
        return Array.IndexOf(Backgrounds, name) >= 0;
    }

    /// <summary>Whether a name is one this library knows as music (not as a background).</summary>
    public static bool IsMusic(string name)
    {
        return Array.IndexOf(Music, name) >= 0;
    }

    /// <summary>Whether a written background or music is empty, "off", or names a sound this library
    /// knows of that kind.</summary>
    public static bool Fits(string value, SoundKind kind)
    {
        return value == "" || value == Off || (kind == SoundKind.Background
            ? IsBackground(value) : IsMusic(value));
    }

    /// <summary>The sound catalogue's file, as written by tools/game-check.sh --sounds.</summary>
    public static string Catalogue()
    {
        StringBuilder b = new StringBuilder();
        b.Append("{\n  \"about\": ");
        Json.Quote(b, "The background sounds and the music a game can name, each with the sentence to choose it by. Written by tools/game-check.sh --sounds from Assets/_Game/Scripts/Core/SoundLibrary.cs: do not edit.");
        b.Append(",\n  \"how\": ");
        Json.Quote(b, "sound { background = \"stadium\", music = \"adventure\" } at the top (both optional; a game that names no background keeps the game's own quiet meadow). In a match: music(\"finale\") or background(\"cave\") changes one, music() or background() stops it.");
        foreach (SoundKind kind in new[] { SoundKind.Background, SoundKind.Music })
        {
            b.Append(",\n  ").Append(kind == SoundKind.Background ? "\"background\"" : "\"music\"").Append(": [");
            bool first = true;
            foreach (SoundDef s in All)
            {
                if (s.Kind != kind) continue;
                b.Append(first ? "\n" : ",\n").Append("    { \"name\": ");
                Json.Quote(b, s.Name);
                b.Append(", \"choose_by\": ");
                Json.Quote(b, s.ChooseBy);
                b.Append(" }");
                first = false;
            }
            b.Append("\n  ]");
        }
        return b.Append("\n}\n").ToString();
    }
}
}
