namespace Vellevan.Scripting;
using Vellevan.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
// The pieces a kit carries, and the trial level a piece is tried on.
// A kit's pieces are Lua files compiled into this assembly as resources under kit/animals/<name>.lua.
public static class KitPieces
{
    public const int ContentLevel = 37;
    public const string Resources = "kit/animals/";  // a piece's resource prefix (<name>.lua follows it)

    static readonly object gate = new();
    static SortedDictionary<string, string>? texts;
    // the kit's piece files, read once: the assembly's resources do not change.
    // ordinal, not culture order: the same order here on any machine.

    static SortedDictionary<string, string> Texts()  // the whole kit's files, read once
    {
        // One lock around the check and the fill, so two threads starting together read the
        // resources once and share one dictionary.
        lock (gate)
        {
            if (texts is not null) return texts;
            var read = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var assembly = typeof(KitPieces).Assembly;
            foreach (var resource in assembly.GetManifestResourceNames())
                if (resource.StartsWith(Resources, StringComparison.Ordinal)
                    && resource.EndsWith(".lua", StringComparison.Ordinal))
                {
                    // The resource name with the prefix and the four characters of ".lua" cut off:
                    // kit/animals/cow.lua gives cow.
                    var name = resource[Resources.Length..^4];
                    using (var stream = assembly.GetManifestResourceStream(resource))
                    using (var reader = new StreamReader(stream!, Encoding.UTF8))
                        read[name] = reader.ReadToEnd();
                }
            // Stored only once complete, so a reader never sees a half-filled dictionary.
            return texts = read;
        }
    }

    // The names the kit carries.
    public static IReadOnlyCollection<string> Names => Texts().Keys;

    /// <summary>
    /// A null name answers null rather than reaching TryGetValue, which would throw on it.
    /// </summary>
    public static string? Text(string name) =>
        name is not null && Texts().TryGetValue(name, out var text) ? text : null;

    // A piece's body, when the kit's bodies know it and the kit carries its file.
    public static Figure? Body(string name)
        => KitBodies.Has(name) && Text(name) is { } text ? KitBodies.Read(text, name, out var problem) : null;

    /// <summary>
    /// A name the kit does not carry is read as empty text.
    /// </summary>
    public static List<string> KindsOf(string name)
        => KitBodies.NamesIn(Text(name) ?? "", "animals");

    // Which piece in the kit holds the kind, or null.
    public static string? PieceOfKind(string? kind)
    {
        if (kind is null) return null;
        // Names are in ordinal order, so when two pieces hold a kind the first by that order wins,
        // the same on every machine.
        foreach (var name in Names)
            if (KindsOf(name).Contains(kind)) return name;
        return null;
    }

    // The hint appended to a refusal, naming the kit's piece that has the kind, or nothing.
    public static string BringKind(string kind)
    {
        var piece = PieceOfKind(kind);
        return piece is not null
            ? ". The kit's piece " + piece + " has it: ./vellevan kit add " + piece +
              " copies it into the level (animals/" + piece + ".lua, the " + piece +
              " whole with its states and voice, and its skins)" : "";
    }

    public static string Trial(string piece, IReadOnlyList<string> kinds)
    {   // a level the piece stands on its own in, one animal of every kind on a plain ground.
        // Names past 30 characters are cut to 30 for the card's name.
        var name = piece.Length > 30 ? piece[..30] : piece;
        var scene = new StringBuilder();
        scene.Append($"card {{ name = \"Piece {name}\", max_players = 1 }}\nblocks {{ trial_ground = {{ look = \"grass\" }} }}\nmap {{\n  size = {{ 96, 48, 96 }},\n  fill {{ from = {{ 0, 0, 0 }}, to = {{ 95, 3, 95 }}, block = \"trial_ground\" }},\n");
        // Eight animals to a row, 11 apart along x from 8 and rows 16 apart from 16: the tenth
        // kind (i = 9) stands at 19, 32.
        for (int i = 0; i < kinds.Count; i++)
            scene.Append($"  animal {{ kind = \"{kinds[i]}\", at = {{ {8 + 11 * (i % 8)}, {16 + 16 * (i / 8)} }}, facing = \"south\" }},\n");
        // The spawn is near the far z edge and faces north toward the rows, all inside the 96 by
        // 96 ground filled above.
        scene.Append("  spawn { name = \"start\", at = { 48, 90 }, facing = \"north\" },\n}\n");
        return scene.ToString();
    }
}
