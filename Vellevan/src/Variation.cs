using UnityEngine;

namespace Vellevan;

/// <summary>
/// How a block differs from the next one: a little, unevenly, deterministically, so the world's
/// tones vary in places and a place looks the same each time the game starts.
/// </summary>
public static class Variation
{
    /// <summary>A block's own few percent of light, drawn from its coordinates.</summary>
    public const float Own = 0.035f;

    /// <summary>How far the broad patches move lightness either side of 1.</summary>
    public const float Drift = 0.08f;

    /// <summary>How far the broad patches warm or cool a tone either side of plain.</summary>
    public const float Warmth = 0.045f;

    /// <summary>A face's turn, drawn from its block and side: faces below 4 may only flip, the others may also rotate.</summary>
    public static int Turn(int x, int y, int z, int face)
    {
        var b = Hash(x + face * 31, y, z - face * 17);
        // Faces below 4 use one bit (0 or 1, a flip only); the others use three bits (0 to 7),
        // flipping and turning in quarter steps.
        return face < 4 ? (int)(b & 1) : (int)(b & 7);
    }

    /// <summary>Where a face's corner reads its picture, once the face carries its turn.</summary>
    public static Vector2 Corner(int turn, int a, int b)
    {
        // The low bit mirrors the first axis before the quarter-turn from the upper bits is
        // applied. Turned keeps the same order, so the two stay consistent.
        if ((turn & 1) != 0) a = 1 - a;
        return (turn >> 1) switch
        {
            1 => new(b, 1 - a),
            2 => new(1 - a, 1 - b),
            3 => new(1 - b, a),
            _ => new(a, b),
        };
    }

    /// <summary>Where a point within a block is read, once the block carries its Turn.</summary>
    public static Vector2 Turned(int turn, Vector2 at)
    {
        var x = (turn & 1) != 0 ? 1 - at.x : at.x;
        var y = at.y;
        return (turn >> 1) switch
        {
            1 => new(y, 1 - x),
            2 => new(1 - x, 1 - y),
            3 => new(1 - y, x),
            _ => new(x, y),
        };
    }

    /// <summary>A block's own lightness around 1, a hash of its coordinates within <see cref="Own"/> either side.</summary>
    public static float OfBlock(int x, int y, int z) => 1f + ((Hash(x, y + 7919, z) & 0xFFFF) / 65535f * 2f - 1f) * Own;

    /// <summary>
    /// Bilinear value noise over a cell <paramref name="size"/> across, the lattice's values
    /// derived from its own coordinates so this belongs to no particular level.
    /// </summary>
    static float Smooth(float x, float z, int size, int salt)
    {
        var ax = x / size;
        var bz = z / size;
        var i = Mathf.FloorToInt(ax);
        var k = Mathf.FloorToInt(bz);
        var fx = ax - i;
        var fz = bz - k;
        // Smoothstep eases the blend, so lightness changes with no creases at cell edges.
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        var n00 = (Hash(i, salt, k) & 0xFFFF) / 65535f;
        var n10 = (Hash(i + 1, salt, k) & 0xFFFF) / 65535f;
        var n01 = (Hash(i, salt, k + 1) & 0xFFFF) / 65535f;
        var n11 = (Hash(i + 1, salt, k + 1) & 0xFFFF) / 65535f;
        return Mathf.Lerp(Mathf.Lerp(n00, n10, fx), Mathf.Lerp(n01, n11, fx), fz);
    }

    static uint Hash(int x, int y, int z)
    {
        // Multiplying in int may wrap around; the wrapped result is still deterministic, so the
        // same coordinates always give the same tone.
        var h = (uint)(x * 73856093) ^ (uint)(y * 19349663) ^ (uint)(z * 83492791);
        h = (h ^ (h >> 13)) * 1540483477U;
        h = (h ^ (h >> 15)) * 739982445U;
        return h ^ (h >> 12);
    }

    /// <summary>The broad tint at a point, as red, green and blue factors.</summary>
    public static Vector3 Slow(float x, float y, float z)
    {
        Slow(x, y, z, out var light, out var warm);
        // Warmth adds to red and takes from blue while green stays plain: at light 1 and warm
        // 0.045 the factors are (1.045, 1, 0.955).
        return new Vector3(light * (1 + warm), light, light * (1 - warm));
    }

    /// <summary>
    /// The broad variation at a point: its lightness around 1, and its warmth around 0
    /// (above warmer, below cooler).
    /// </summary>
    public static void Slow(float x, float y, float z, out float light, out float warm)
    {
        // Height shifts the pattern, so the patches slant through the layers.
        x += y * 0.6f;
        z -= y * 0.6f;
        // Two sizes of patch are mixed at 0.65 and 0.35. Both lie between 0 and 1, so lightness
        // stays within 1 ± 0.08.
        var broad = Smooth(x, z, 53, 1) * 0.65f + Smooth(x, z, 17, 2) * 0.35f;
        light = 1f + (broad * 2f - 1f) * Drift;
        warm = (Smooth(x, z, 89, 3) * 2f - 1f) * Warmth;
    }
}
