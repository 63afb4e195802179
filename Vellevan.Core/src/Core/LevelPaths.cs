using System;

namespace Vellevan.Core;

/// <summary>
/// Which files make up a level, as paths relative to its folder with '/' between parts, and the
/// rules a level's file meets on our servers: its size, its first bytes, its fingerprint (the
/// lowercase hex of the SHA-256 of its bytes) and the game's id it is kept under.
/// </summary>
public static class LevelPaths
{
    /// <summary>What a path is to a level; None (Unknown) is no part of one. Sound and Audio,
    /// Picture and Image, Lua and Piece name the same kinds.</summary>
    public enum Kind
    {
        None = 0, Unknown = 0,
        Directory = 1,
        Lua = 2, Piece = 2,
        Picture = 3, Image = 3,
        Sound = 4, Audio = 4,
        Video = 5,
        Built = 6,
    }

    /// <summary>The folders a level's pieces are read from.</summary>
    public static readonly string[] PieceFolders = { "shapes", "blocks", "items", "animals", "trees", "structures" };

    static readonly string[] SoundEndings = { ".ogg", ".wav", ".mp3" };

    public static Kind KindOf(string path)
    {
        if (string.IsNullOrEmpty(path) || path.IndexOfAny(new[] { '\\', ':' }) >= 0 || path.Contains("..")) return Kind.None;
        if (path.EndsWith("/", StringComparison.Ordinal)) return Kind.Directory;
        if (path == "built.txt") return Kind.Built;
        if (path == "game.lua" || path == "client.lua") return Kind.Lua;
        string[] parts = path.Split('/');
        if (parts.Length == 2)
        {
            int dot = parts[1].LastIndexOf('.');
            string name = dot < 0 ? parts[1] : parts[1].Substring(0, dot), ending = dot < 0 ? "" : parts[1].Substring(dot);
            switch (parts[0])
            {
                case "textures":
                    if (ending == ".png" && (Pictures.IsName(name) || Pictures.IsRelief(name, out _))) return Kind.Picture;
                    return ending == ".lua" && Pictures.IsName(name) ? Kind.Lua : Kind.None;
                case "sounds":
                    return Array.IndexOf(SoundEndings, ending.ToLowerInvariant()) >= 0 && Pictures.IsName(name) ? Kind.Sound : Kind.None;
                case "videos":
                    return ending == ".mp4" && Videos.IsName(name) ? Kind.Video : Kind.None;
                case "sites":
                    return ending == ".lua" && Pictures.IsName(name) ? Kind.Lua : Kind.None;
            }
            return ending == ".lua" && Pictures.IsName(name) && Array.IndexOf(PieceFolders, parts[0]) >= 0 ? Kind.Lua : Kind.None;
        }
        if (parts.Length == 3 && parts[0] == "worlds" && Pictures.IsName(parts[1]) && parts[2] == "world.lua") return Kind.Lua;
        // A site's folder holds its site.lua beside textures and sounds of its own.
        if (parts.Length >= 3 && parts[0] == "sites" && Pictures.IsName(parts[1]))
        {
            if (parts.Length == 3) return parts[2] == "site.lua" ? Kind.Lua : Kind.None;
            if (parts.Length == 4 && (parts[2] == "textures" || parts[2] == "sounds")) return KindOf(parts[2] + "/" + parts[3]);
        }
        return Kind.None;
    }

    /// <summary>The most bytes one file of a kind may have on our servers.</summary>
    public static long MostBytes(Kind kind) => kind switch
    {
        Kind.Lua => 256L << 10,
        Kind.Picture => 2L << 20,
        Kind.Sound => 8L << 20,
        Kind.Video => 64L << 20,
        Kind.Built => 32L << 20,
        _ => 0,
    };

    /// <summary>Why a file's first bytes are not what its kind's files begin with, or null.</summary>
    public static string FirstBytesWrong(Kind kind, string path, byte[] bytes, int length)
    {
        bool Starts(int at, string sign)
        {
            if (length < at + sign.Length) return false;
            for (int i = 0; i < sign.Length; i++) if (bytes[at + i] != sign[i]) return false;
            return true;
        }
        switch (kind)
        {
            case Kind.Picture:
                return Starts(0, "\x89PNG\r\n\x1a\n") ? null : path + " is not a PNG picture";
            case Kind.Sound:
                return Starts(0, "OggS") || Starts(0, "RIFF") && Starts(8, "WAVE") || Starts(0, "ID3")
                       || length >= 2 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0
                    ? null : path + " is not an ogg, wav or mp3 sound";
            case Kind.Video:
                return Starts(4, "ftyp") ? null : path + " is not an mp4 video";
            case Kind.Lua:
                // A compiled chunk begins with ESC; a level's Lua is its text.
                return length > 0 && bytes[0] == 0x1B ? path + " is compiled Lua: a level's Lua is sent as its text" : null;
        }
        return null;
    }

    /// <summary>Bytes as lowercase hex, two characters a byte.</summary>
    public static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    /// <summary>Whether a name is a file's fingerprint: 64 lowercase hex characters.</summary>
    public static bool IsFingerprint(string s)
    {
        if (s == null || s.Length != 64) return false;
        foreach (char c in s) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
        return true;
    }

    /// <summary>Whether a string is a game's id: "g_" and twelve lowercase letters or digits.</summary>
    public static bool IsGameId(string s)
    {
        if (s == null || s.Length != 14 || !s.StartsWith("g_", StringComparison.Ordinal)) return false;
        for (int i = 2; i < s.Length; i++)
            if ((s[i] < 'a' || s[i] > 'z') && (s[i] < '0' || s[i] > '9')) return false;
        return true;
    }

    /// <summary>How long a file of that many bytes may take to send: the base, and a second more
    /// for every 128 KB.</summary>
    public static TimeSpan TimeFor(TimeSpan first, long bytes) => first + TimeSpan.FromSeconds(bytes / (128.0 * 1024));
}
