using System.Collections.Generic;
using System.Globalization;

namespace Vellevan.Lobby;

/// <summary>The judgement of a level's newest version, as the lobby returns it.</summary>
public sealed class LevelState
{
    /// <summary>The level this is the judgement of.</summary>
    public string GameId = "";

    public string Name = "";

    /// <summary>The newest version: the one the lobby would pick.</summary>
    public int Version;

    /// <summary>checking|stands|fails.</summary>
    public string? State;

    /// <summary>The version that stands, when one of them does.</summary>
    public int Standing;

    /// <summary>
    /// Why a version does not stand.
    /// </summary>
    public readonly List<LevelReason> Reasons = new();

    /// <summary>
    /// The version's files and their fingerprints, by path.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<string, string> Files = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Any other State, null included, makes all three of these false.
    /// </summary>
    public bool Checking => State == "checking";

    public bool Stands => State == "stands";

    public bool Fails => State == "fails";

    public static LevelState Of(Dictionary<string, object> d)
    {
        // Missing strings become empty and missing numbers 0. A missing or odd State is kept as
        // null.
        var state = new LevelState
        {
            GameId = LobbyJson.Str(d, "gameId") ?? "",
            Name = LobbyJson.Str(d, "name") ?? "",
            Version = LobbyJson.Int(d, "version", 0),
            State = LobbyJson.Str(d, "state"),
            Standing = LobbyJson.Int(LobbyJson.Obj(d, "standing"), "version", 0),
        };
        foreach (var r in LobbyJson.Objects(d, "reasons"))
        {
            state.Reasons.Add(LevelReason.Of(r));
        }

        foreach (var f in LobbyJson.Objects(d, "files"))
        {
            var path = LobbyJson.Str(f, "path");
            var fingerprint = LobbyJson.Str(f, "fingerprint");
            // Entries with no path or fingerprint are skipped. A repeated path keeps the last
            // fingerprint.
            if (path != null && fingerprint != null)
            {
                state.Files[path] = fingerprint;
            }
        }

        return state;
    }
}

/// <summary>One reason a level version does not stand, and where it holds.</summary>
public sealed class LevelReason
{
    public string Kind = "";

    /// <summary>The reason, in a sentence.</summary>
    public string Message = "";

    /// <summary>The file the mistake is in.</summary>
    public string? File;

    /// <summary>The path of the file.</summary>
    public string? Path;

    /// <summary>The word the reason is about.</summary>
    public string? Word;

    /// <summary>The line it starts on, 1-based.</summary>
    public int Line;

    /// <summary>
    /// This kind is only a note; every other kind counts against the version.
    /// </summary>
    public bool OnlyANote => Kind == "sound_left_out";

    public static LevelReason Of(Dictionary<string, object> d)
    {
        return new LevelReason
        {
            Kind = LobbyJson.Str(d, "kind") ?? "",
            Message = LobbyJson.Str(d, "message") ?? "",
            File = LobbyJson.Str(d, "file"),
            Path = LobbyJson.Str(d, "path"),
            Word = LobbyJson.Str(d, "word"),
            Line = LobbyJson.Int(d, "line", 0),
        };
    }

    public override string ToString()
    {
        // Only a mistake that names a file is prefixed with it, and the line is shown only when it
        // is 1 or more, as "file:3: message".
        return Kind != "mistake" || string.IsNullOrEmpty(File)
            ? Message
            : Line <= 0
                ? File + ": " + Message
                : File + ":" + Line.ToString(CultureInfo.InvariantCulture) + ": " + Message;
    }
}
