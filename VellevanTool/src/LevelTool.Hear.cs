using Vellevan.Core;
using Vellevan.Scripting;

/// <summary>Sounds heard on this computer, and what plays where.</summary>
public static partial class LevelTool
{
    /// <summary>A sound file of the level (sounds/name.wav, .ogg or .mp3; a site's own by site.name), or null.</summary>
    static string SoundFileOf(string id, string name)
    {
        if (!Pictures.IsAnyName(name)) return null;
        foreach (var ending in SoundEndings)
        {
            var file = Path.Combine(LevelDir(id), Pictures.SoundPathOf(name, ending));
            if (File.Exists(file)) return file;
        }
        return null;
    }

    /// <summary>Plays a sound file of the level as it is, through this computer's player of sound files.</summary>
    static int HearFile(string file, string name)
    {
        // A sound file is at most 8 MB: ten minutes is longer than any of them plays.
        if (!Play(file, name, 600)) return 1;
        Console.WriteLine("Played on this computer: the sound file " + file);
        Console.WriteLine("You cannot hear it: ask the player how it sounded.");
        return 0;
    }

    /// <summary>What hear x z reads of a level: its map and definitions, and where one stands.</summary>
    private sealed class HearState
    {
        public string id, why;
        public LevelSource source;
        public Definitions defs;
        public GameMap map;
        public World world;
        public Standing standing;

        public void Load() => why = Tried(() => map = MapOf(new LuaGame("game", GameFile, source, LevelFolder.Anything(LevelDir(id))), out defs));

        /// <summary>One line: which background or music plays there, and why: a place of sound, the land, or the level's own.</summary>
        public string DescribeSound(string what, string line, int from, string level)
        {
            static string Heard(string sound) => sound == "off" ? "silence" : sound;
            if (from >= 0) return $"  {what}: {Heard(line)}, from the place of sound #{from + 1}" + (defs.SoundPlaces[from].Where != null ? " (where " + defs.SoundPlaces[from].Where + ")" : "");
            if (from == SoundPlaces.FromLand) return $"  {what}: {Heard(line)}, from the land there (terrain {{ regions = {{ ... }} }})";
            return !string.IsNullOrEmpty(level) ? $"  {what}: {Heard(level)}, the level's own (sound {{ {what} = ... }}): no place of sound or land names one there" : $"  {what}: none: the level names none";
        }
    }
}
