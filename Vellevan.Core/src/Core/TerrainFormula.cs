/*
 * Turns a line of ground formula into a small stack program and works out a height from it at any
 * brick. Parse runs the recursive-descent Parser, which writes the steps into Code in postfix
 * order; Parse then checks the size limits, counts how deep the value stack gets, and builds the
 * formula. At runs those steps, pushing numbers, x, z and part values and popping them for the
 * operators and for Call, which hands off to the noise, shape and picture functions. All values
 * are 16.16 fixed-point, held within ±Most by Sat, Mul and Div. Pictures must be set on the
 * calling thread before Parse for picture(n) to find them.
 */
using System;
using System.Collections.Generic;

namespace Vellevan.Core;

/// <summary>
/// A land your world is made of, written in a line of words. In the words x and
/// z are where you stand in bricks, and what is written comes out as the height
/// of the land there:
///
///     hills(64) - 4
///
/// The functions of the ground: noise, hills, ridges, plains, near, far, dist,
/// edge, min, max, clamp, abs, smooth, lerp, sqrt, step, fractal, ridged,
/// eroded, pow, noise3, ridged3, picture. The numbers are fixed-point, 65536
/// to one.
/// </summary>
public sealed class TerrainFormula
{
    /// <summary>
    /// Fixed-point one: At turns brick x into x * One, so 65536 is one brick or the value 1.0.
    /// </summary>
    public const long One = 65536L;
    /// <summary>
    /// 2^39, which is 8388608 * One, the same bound Number puts on a whole part. Sat clamps sums to
    /// ±Most, so that Mul's shifted product and Div's a &lt;&lt; 16 stay inside a long.
    /// </summary>
    private const long Most = 549755813888L;
    /// <summary>
    /// Limits enforced by Parse and Parser: letters of text, steps of program, and nesting of
    /// brackets, unary signs and function arguments.
    /// </summary>
    public const int MostText = 2000;
    public const int MostOps = 512;
    public const int MostDepth = 32;

    /// <summary>
    /// The pictures in effect, in slot order. A formula that says picture(n)
    /// reads slot n; with no pictures the land there is flat.
    /// </summary>
    [ThreadStatic]
    public static FormulaPicture[] Pictures;

    /// <summary>
    /// Taken from the thread's Pictures when the formula is built; assigning Pictures later does
    /// not change this formula.
    /// </summary>
    private readonly FormulaPicture[] pictures;
    /// <summary>
    /// Index of noise3 in Functions; 20 and 21 are the two functions that read y.
    /// </summary>
    private const int FirstVersion3 = 20;
    public const int MostParts = 32;
    /// <summary>
    /// The steps in postfix order, run from first to last by At.
    /// </summary>
    private readonly Instr[] program;
    /// <summary>
    /// The deepest the value stack gets, counted by Parse, so At can size its stack.
    /// </summary>
    private readonly int stackNeeded;
    /// <summary>
    /// Indices of the parts the formula reads, each once, in order of first use.
    /// </summary>
    public readonly int[] PartsUsed;
    internal uint NeedsParts;
    internal volatile bool NeedsKnown;
    /// <summary>
    /// Set when the formula uses a part, a function from index 16 on, or the longer form of an
    /// older function.
    /// </summary>
    public readonly bool Newer;
    /// <summary>
    /// Set when noise3 or ridged3 is called, the only functions that read the y handed to At.
    /// </summary>
    public readonly bool ThreeD;
    public readonly string Text;
    public readonly uint Seed;
    public readonly int SizeX;
    public readonly int SizeZ;
    /// <summary>
    /// Scales applied to the averaged noise before clamping to 0..One; Fractal and Eroded also add
    /// a half.
    /// </summary>
    private const long FractalSpread = 58982L;
    private const long RidgedSpread = 65536L;
    private const long ErodedSpread = 68812L;

    /// <summary>
    /// Bilinear sample of picture slot k (numbered from 1), giving 0 for byte 0 up to One for byte
    /// 255. Any missing slot, bad size or short Values array gives flat land, 0.
    /// </summary>
    private long PictureAt(int k, long x, long z)
    {
        var f = pictures;
        if (f == null || k < 1 || k > f.Length || f[k - 1] == null)
            return 0;

        var p = f[k - 1];
        int w = p.Width, h = p.Height;
        if (w <= 0 || h <= 0 || p.Values == null || p.Values.Length < w * h || SizeX <= 0 || SizeZ <= 0)
            return 0;

        // The picture is stretched over the whole ground and sampled between
        // the centres of its texels.
        long fx = x * w / SizeX - 32768;
        long fz = z * h / SizeZ - 32768;
        // Example: SizeX 100, w 10, brick 15: 983040 * 10 / 100 = 98304 (1.5 texels), minus a half
        // is 65536, so ix = 1 and tx = 0, the centre of texel 1.
        long ix = fx >> 16, iz = fz >> 16;
        long tx = fx & 65535, tz = fz & 65535;

        // Before the first centre or past the last one, both neighbours clamp to the edge texel,
        // so the border texel repeats.
        int x0 = (int)Math.Max(0, Math.Min(w - 1, ix)), x1 = (int)Math.Max(0, Math.Min(w - 1, ix + 1));
        int z0 = (int)Math.Max(0, Math.Min(h - 1, iz)), z1 = (int)Math.Max(0, Math.Min(h - 1, iz + 1));

        long a = p.Values[z0 * w + x0], b = p.Values[z0 * w + x1];
        long c = p.Values[z1 * w + x0], d = p.Values[z1 * w + x1];
        long top = a * (65536 - tx) + b * tx;          // first row, 65536 times the texel
        long low = c * (65536 - tx) + d * tx;
        // Each row is the byte times 65536; blending rows multiplies by 65536 again, >> 16 takes
        // one factor back, and / 255 maps byte 255 to One.
        return ((top * (65536 - tz) + low * tz) >> 16) / 255;
    }

    /// <summary>The names of the functions of the ground, in the order they are numbered.</summary>
    public static IEnumerable<string> FunctionNames
    {
        // Names come in index order, so the n-th name is the function Call runs as case n.
        get { foreach (var f in Functions) yield return f.Name; }
    }

    private TerrainFormula(string text, Instr[] program, int stack, uint seed, int sizeX, int sizeZ)
    {
        Text = text;
        this.program = program;
        stackNeeded = stack;
        Seed = seed;
        SizeX = sizeX;
        SizeZ = sizeZ;
        // Reads the thread-static array as it stands on the constructing thread.
        pictures = Pictures;
        var used = new List<int>();
        foreach (var i in program)
        {
            // Part indices are collected once each, in the order they first occur in program.
            if (i.Op == Op.Part && !used.Contains(i.Fn))
                used.Add(i.Fn);
            // Parts, the later functions and the longer forms of the older ones
            // are not of the first dialect.
            if (i.Op == Op.Part || (i.Op == Op.Call && (i.Fn >= 16 || i.Args > Functions[i.Fn].Arity)))
                Newer = true;
            // Only indices 20 and 21, noise3 and ridged3, make the formula three-dimensional.
            if (i.Op == Op.Call && i.Fn >= FirstVersion3 && i.Fn <= 21)
                ThreeD = true;
        }
        PartsUsed = used.ToArray();
    }

    /// <summary>Reads a formula; on failure returns null and says why in error.</summary>
    public static TerrainFormula Parse(string text, uint seed, int sizeX, int sizeZ, out string error, IReadOnlyList<string> parts = null)
    {
        // Text that is empty, blank or over MostText letters is turned away before parsing.
        error = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "the formula is empty";
            return null;
        }
        if (text.Length > MostText)
        {
            error = $"the formula is {text.Length} letters long: at most {MostText}";
            return null;
        }

        var parser = new Parser(text, parts);
        try
        {
            // Reads the longest expression it can from the start; any text left after trailing
            // space is an error.
            parser.Expr(0);
            parser.Space();
            if (parser.At < text.Length)
                throw parser.Fail("\"" + text.Substring(parser.At, Math.Min(12, text.Length - parser.At)) + "\" cannot follow there");
            if (parser.Code.Count > MostOps)
                throw parser.Fail($"the formula is too long: {parser.Code.Count} steps, at most {MostOps}");
        }
        catch (FormatException e)
        {
            error = e.Message;
            return null;
        }

        // Each step's effect on the stack: values push one, Neg keeps the count, a call of n
        // numbers leaves one in their place, binary operators take two and leave one. Example:
        // "hills(64) - 4" is Num, Call, Num, Sub, giving depths 1, 1, 2, 1, so deepest is 2.
        int depth = 0, deepest = 0;
        foreach (var instruction in parser.Code)
        {
            depth += instruction.Op switch
            {
                Op.Num or Op.X or Op.Z or Op.Part => 1,
                Op.Neg => 0,
                Op.Call => 1 - instruction.Args,
                _ => -1,
            };
            deepest = Math.Max(deepest, depth);
        }
        return new TerrainFormula(text, parser.Code.ToArray(), deepest, seed, sizeX, sizeZ);
    }

    /// <summary>
    /// Picks the closest name by edit distance, the first in list order winning a tie. It is
    /// offered only within max(1, length / 3) edits: "hils" allows 1 and is 1 from "hills", so it
    /// suggests hills.
    /// </summary>
    private static string Suggest(string word, List<string> names)
    {
        string best = null;
        int bestDistance = int.MaxValue;
        foreach (var name in names)
        {
            int distance = Distance(word, name);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = name;
            }
        }
        if (best == null || bestDistance > Math.Max(1, word.Length / 3))
            return "";
        return " (did you mean " + best + "?)";
    }

    /// <summary>
    /// Edit distance by the usual table: d[i, j] is the fewest inserts, deletes or changes turning
    /// a's first i letters into b's first j.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++)
            d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++)
            d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// True for x, z and the functions of the ground; the names of parts are not counted.
    /// </summary>
    public static bool IsFunctionName(string name) =>
        name == "x" || name == "z" || Array.FindIndex(Functions, f => f.Name == name) >= 0;

    private static int IndexOf(IReadOnlyList<string> names, string name)
    {
        for (int i = 0; i < names.Count; i++)
            if (names[i] == name)
                return i;
        return -1;
    }

    /// <summary>
    /// Names shown in error messages; joined with ", " the brackets mark the optional place, as in
    /// "size, [x, z]".
    /// </summary>
    private static string[] ArgNames(int fn) => Functions[fn].Name switch
    {
        "noise" or "hills" or "ridges" or "plains" => new[] { "size", "[x", "z]" },
        "fractal" or "ridged" => new[] { "size", "octaves", "roughness", "[x", "z]" },
        "eroded" => new[] { "size", "octaves", "[x", "z]" },
        "pow" => new[] { "value", "power" },
        "noise3" => new[] { "size", "[x", "y", "z]" },
        "ridged3" => new[] { "size", "octaves", "roughness", "[x", "y", "z]" },
        "near" or "far" => new[] { "x", "z", "reach" },
        "dist" => new[] { "x", "z" },
        "edge" => new[] { "width" },
        "picture" => new[] { "number", "[x", "z]" },
        "min" or "max" => new[] { "a", "b" },
        "clamp" => new[] { "value", "low", "high" },
        "lerp" => new[] { "a", "b", "share" },
        "step" => new[] { "value", "at" },
        _ => new[] { "value" },
    };

    /// <summary>The height of the land at a brick.</summary>
    public long At(int x, int z) => At(x, z, ReadOnlySpan<long>.Empty);

    /// <summary>The height of the land at a brick, with the values of the ground's parts there.</summary>
    public long At(int x, int z, ReadOnlySpan<long> parts) => At(x, z, parts, 0);

    /// <summary>The whole recipe's value at one point, at a height only the
    /// three-dimensional functions are asked for.</summary>
    public long At(int x, int z, ReadOnlySpan<long> parts, long y)
    {
        // The stack lives on the call stack unless Parse counted more than 64 places.
        Span<long> stack = stackNeeded <= 64 ? stackalloc long[64] : new long[stackNeeded];
        int sp = 0;
        // Bricks become fixed-point here, so brick 3 is 196608.
        long px = x * One, pz = z * One;
        foreach (var instruction in program)
        {
            switch (instruction.Op)
            {
                case Op.Num:
                    stack[sp++] = instruction.Value;
                    continue;
                case Op.X:
                    stack[sp++] = px;
                    continue;
                case Op.Z:
                    stack[sp++] = pz;
                    continue;
                // Binary steps drop the right operand and write the result over the left one.
                case Op.Add: sp--; stack[sp - 1] = Sat(stack[sp - 1] + stack[sp]); continue;
                case Op.Sub: sp--; stack[sp - 1] = Sat(stack[sp - 1] - stack[sp]); continue;
                case Op.Mul: sp--; stack[sp - 1] = Mul(stack[sp - 1], stack[sp]); continue;
                case Op.Div: sp--; stack[sp - 1] = Div(stack[sp - 1], stack[sp]); continue;
                case Op.Neg:
                    stack[sp - 1] = -stack[sp - 1];
                    continue;
                case Op.Part:
                    // A part that was not handed in counts as nothing.
                    stack[sp++] = instruction.Fn < parts.Length ? parts[instruction.Fn] : 0;
                    continue;
                case Op.Call:
                    // The function's numbers sit on the stack in written order; the result goes
                    // where the first one was.
                    int count = instruction.Args;
                    sp -= count;
                    stack[sp] = Call(instruction.Fn, stack.Slice(sp, count), px, y, pz);
                    sp++;
                    continue;
                default:
                    continue;
            }
        }
        // An empty stack gives 0; otherwise the top is the height.
        return sp <= 0 ? 0 : stack[sp - 1];
    }

    /// <summary>
    /// Clamps to ±Most, the range all arithmetic keeps.
    /// </summary>
    private static long Sat(long v)
    {
        if (v > Most)
            return Most;
        if (v < -Most)
            return -Most;
        return v;
    }

    /// <summary>
    /// Small factors multiply exactly: 1.5 * 2 is 98304 * 131072 &gt;&gt; 16 = 196608, that is 3.
    /// When either is 2^31 or more, each drops its low 8 bits first so the product of two values up
    /// to 2^39 still fits.
    /// </summary>
    public static long Mul(long a, long b)
    {
        a = Sat(a);
        b = Sat(b);
        if (a > -2147483648L && a < 2147483648L && b > -2147483648L && b < 2147483648L)
            return a * b >> 16;
        return Sat((a >> 8) * (b >> 8));
    }

    /// <summary>
    /// Division by zero gives 0. Example: Div(One, 131072) = (65536 &lt;&lt; 16) / 131072 = 32768,
    /// that is 0.5.
    /// </summary>
    public static long Div(long a, long b)
    {
        if (b == 0)
            return 0;
        a = Sat(a);
        return Sat((a << 16) / b);
    }

    /// <summary>
    /// Runs function fn on its numbers at fixed-point point x, y, z, with Seed feeding the noise
    /// functions.
    /// </summary>
    private long Call(int fn, Span<long> args, long x, long y, long z)
    {
        int count = args.Length;
        // Numbers not given read as 0.
        long a = count > 0 ? args[0] : 0;
        long b = count > 1 ? args[1] : 0;
        long c = count > 2 ? args[2] : 0;

        // A function given a place of its own reads there instead of at the point.
        if (fn <= 3 && count == 3)
        {
            x = b;
            z = c;
        }
        else if ((fn == 16 || fn == 17) && count == 5)
        {
            x = args[3];
            z = args[4];
        }
        else if (fn == 18 && count == 4)
        {
            x = c;
            z = args[3];
        }
        else if (fn == FirstVersion3 && count == 4)
        {
            x = b;
            y = c;
            z = args[3];
        }
        else if (fn == 21 && count == 6)
        {
            x = args[3];
            y = args[4];
            z = args[5];
        }
        else if (fn == 22 && count == 3)
        {
            x = b;
            z = c;
        }

        // Cases match the index of each name in Functions.
        switch (fn)
        {
            case 0: return Noise(Seed, x, z, a);
            case 1: return Hills(Seed, x, z, a);
            case 2: return Ridges(Seed, x, z, a);
            case 3: return Plains(Seed, x, z, a);
            case 4: return Near(x, z, a, b, c);
            case 5: return One - Near(x, z, a, b, c);
            case 6: return Distance(x - a, z - b);
            case 7: return Edge(x, z, a);
            case 8: return Math.Min(a, b);
            case 9: return Math.Max(a, b);
            // Clamp: with low <= high, value is held between them; if low is above high the answer
            // is low.
            case 10: return b <= c ? Math.Max(b, Math.Min(c, a)) : b;
            case 11: return Math.Abs(a);
            case 12: return Smooth(a);
            // Lerp: a + (b - a) * share, so share 0 gives a and One gives b.
            case 13: return Sat(a + Mul(b - a, c));
            case 14: return a > 0 ? Sqrt(a) : 0;
            // Step: 0 below the threshold, One at or above it.
            case 15: return a < b ? 0 : One;
            case 16: return Fractal(Seed, x, z, a, b, count >= 3 ? c : 32768);
            case 17: return RidgedFractal(Seed, x, z, a, b, count >= 3 ? c : 32768);
            case 18: return Eroded(Seed, x, z, a, b);
            case 19: return Pow(a, b);
            // Gradient3 goes from -One to One; adding One and halving maps it to 0..One.
            case 20: return (Gradient3(Seed, x, y, z, a) + One) / 2;
            case 21: return Ridged3(Seed, x, y, z, a, b, count >= 3 ? c : 32768);
            // The slot number is rounded to nearest: 1.4 gives slot 1, 1.5 gives slot 2.
            case 22: return PictureAt((int)((a + 32768) >> 16), x, z);
            default: return 0;
        }
    }

    /// <summary>
    /// Hashes the seed and both cell coordinates, their high 32 bits included, to a value 0..65535
    /// for that lattice corner.
    /// </summary>
    private static long Lattice(uint seed, long ix, long iz)
    {
        uint h = seed * 2654435761u ^ (uint)ix * 2246822519u ^ (uint)iz * 3266489917u
            ^ (uint)(ix >> 32) * 668265263u ^ (uint)(iz >> 32) * 374761393u;
        h = (h ^ (h >> 15)) * 739982445u;
        h = (h ^ (h >> 12)) * 695872825u;
        return (h ^ (h >> 15)) >> 16;
    }

    /// <summary>
    /// Smoothstep 3t^2 - 2t^3, with 196608 as 3 * One; below 0 gives 0, above One gives One.
    /// Example: Fade(32768) = 16384 * 131072 &gt;&gt; 16 = 32768.
    /// </summary>
    public static long Fade(long t)
    {
        if (t <= 0)
            return 0;
        if (t >= One)
            return One;
        return (t * t >> 16) * (196608L - 2 * t) >> 16;
    }

    public static long Smooth(long v) => Fade(v);

    /// <summary>
    /// Value noise: the point is measured in cells of size, the four corner values are hashed and
    /// blended with Fade. Example: brick 100 at size 64 bricks gives fx = 102400, cell 1 and
    /// fraction 36864. Sizes under one brick count as one. The result is 0..65535.
    /// </summary>
    public static long Noise(uint seed, long x, long z, long size)
    {
        if (size < One)
            size = One;
        long fx = (x << 16) / size;
        long fz = (z << 16) / size;
        long ix = fx >> 16, iz = fz >> 16;
        long tx = Fade(fx & 65535), tz = Fade(fz & 65535);
        long a = Lattice(seed, ix, iz);
        long b = Lattice(seed, ix + 1, iz);
        long c = Lattice(seed, ix, iz + 1);
        long d = Lattice(seed, ix + 1, iz + 1);
        long top = a + ((b - a) * tx >> 16);
        long low = c + ((d - c) * tx >> 16);
        return top + ((low - top) * tz >> 16);
    }

    /// <summary>
    /// Three layers at size, size/2 and size/4 with their own seeds, weighted 4:2:1, so the sum
    /// over 7 stays in noise range.
    /// </summary>
    public static long Hills(uint seed, long x, long z, long size)
    {
        long a = Noise(seed, x, z, size);
        long b = Noise(seed + 101, x, z, size / 2);
        long c = Noise(seed + 202, x, z, size / 4);
        return (4 * a + 2 * b + c) / 7;
    }

    public static long Ridges(uint seed, long x, long z, long size)
    {
        // Fold peaks where the noise is a half: n = 32768 gives One, n = 0 or One gives 0;
        // squaring sharpens the peak.
        long Fold(long n) { long d = One - Math.Abs(2 * n - One); return d * d >> 16; }
        var a = Fold(Noise(seed + 303, x, z, size));
        var b = Fold(Noise(seed + 404, x, z, size / 2));
        var c = Fold(Noise(seed + 505, x, z, size / 4));
        return (4 * a + 2 * b + c) / 7;
    }

    /// <summary>
    /// Fading twice pushes hills values toward 0 and One, widening the flat lows and highs.
    /// </summary>
    public static long Plains(uint seed, long x, long z, long size) => Fade(Fade(Hills(seed + 606, x, z, size)));

    /// <summary>
    /// Length of a fixed-point offset. Each part is cut to 1/256 units so its square fits, and
    /// Sqrt8 takes the root of the sum and shifts back up to 1/65536.
    /// </summary>
    public static long Distance(long dx, long dz)
    {
        dx = Math.Abs(Sat(dx)) >> 8;
        dz = Math.Abs(Sat(dz)) >> 8;
        return Sqrt8(dx * dx + dz * dz);
    }

    private static long Sqrt8(long squareOf8) => Fix.Sqrt(squareOf8) << 8;

    /// <summary>
    /// A fixed-point root is sqrt(v * 65536); below 2^46, v &lt;&lt; 16 fits and keeps full
    /// precision, and above it the root of v is shifted up by 8 instead, as sqrt(v) * 256 is the
    /// same value.
    /// </summary>
    public static long Sqrt(long v)
    {
        if (v < 70368744177664L)
            return Fix.Sqrt(v << 16);
        return Fix.Sqrt(v) << 8;
    }

    /// <summary>
    /// Falls from One at the point to 0 at reach along Fade. Example: halfway out, Div gives 32768,
    /// One - 32768 is 32768, and Fade keeps 32768.
    /// </summary>
    public static long Near(long x, long z, long px, long pz, long reach)
    {
        if (reach <= 0)
            return 0;
        long d = Distance(x - px, z - pz);
        if (d >= reach)
            return 0;
        return Fade(One - Div(d, reach));
    }

    /// <summary>
    /// Distance in fixed-point to the nearest edge of the ground, from 0 to Size - 1 bricks, eased
    /// over width. Example: width 4 bricks, 2 bricks in: Div gives 32768 and Fade keeps it. Width 0
    /// or less gives One everywhere.
    /// </summary>
    private long Edge(long x, long z, long width)
    {
        if (width <= 0)
            return One;
        long d = Math.Min(Math.Min(x, (SizeX - 1) * One - x), Math.Min(z, (SizeZ - 1) * One - z));
        if (d <= 0)
            return 0;
        if (d >= width)
            return One;
        return Fade(Div(d, width));
    }

    /// <summary>
    /// Rounds the fixed-point count to nearest and holds it within 1..10; 3.0 is (196608 + 32768)
    /// &gt;&gt; 16 = 3.
    /// </summary>
    private static int Octaves(long octaves) => (int)Math.Max(1, Math.Min(10, (octaves + 32768) >> 16));

    /// <summary>
    /// 6t^5 - 15t^4 + 10t^3 written as t^3 * (t * (6t - 15) + 10), with 983040 as 15 * One and
    /// 655360 as 10 * One; outside 0..One it clamps.
    /// </summary>
    private static long Quintic(long t)
    {
        if (t <= 0)
            return 0;
        if (t >= One)
            return One;
        return ((t * t >> 16) * t >> 16) * ((t * (6 * t - 983040L) >> 16) + 655360L) >> 16;
    }

    /// <summary>
    /// Four bits of the corner hash choose a direction from SlopeX and SlopeZ; the result is its
    /// dot product with the offset from that corner.
    /// </summary>
    private static long Slope(uint seed, long ix, long iz, long dx, long dz)
    {
        int k = (int)(Lattice(seed, ix, iz) >> 12) & 15;
        return (SlopeX[k] * dx + SlopeZ[k] * dz) >> 16;
    }

    /// <summary>
    /// Gradient noise: each corner's slope is dotted with the offset to the point and blended with
    /// Quintic, then scaled by a fixed factor. The result is signed around 0, unlike Noise.
    /// </summary>
    public static long Gradient(uint seed, long x, long z, long size)
    {
        if (size < One)
            size = One;
        long fx = (Sat(x) << 16) / size;
        long fz = (Sat(z) << 16) / size;
        long ix = fx >> 16, iz = fz >> 16;
        long tx = fx & 65535, tz = fz & 65535;
        long a = Slope(seed, ix, iz, tx, tz);
        long b = Slope(seed, ix + 1, iz, tx - One, tz);
        long c = Slope(seed, ix, iz + 1, tx, tz - One);
        long d = Slope(seed, ix + 1, iz + 1, tx - One, tz - One);
        long sx = Quintic(tx), sz = Quintic(tz);
        long top = a + ((b - a) * sx >> 16);
        long low = c + ((d - c) * sx >> 16);
        return (top + ((low - top) * sz >> 16)) * 92682L >> 16;
    }

    /// <summary>
    /// Like Lattice, for three coordinates.
    /// </summary>
    private static long Lattice3(uint seed, long ix, long iy, long iz)
    {
        uint h = seed * 2654435761u ^ (uint)ix * 2246822519u ^ (uint)iy * 374761393u ^ (uint)iz * 3266489917u
            ^ (uint)(ix >> 32) * 668265263u ^ (uint)(iy >> 32) * 3550635116u ^ (uint)(iz >> 32) * 4251993797u;
        h = (h ^ (h >> 15)) * 739982445u;
        h = (h ^ (h >> 12)) * 695872825u;
        return (h ^ (h >> 15)) >> 16;
    }

    /// <summary>
    /// Twelve directions along the cube's edges, each a sum of two of the offsets; hash values 12
    /// to 15 reuse the first four.
    /// </summary>
    private static long Slope3(uint seed, long ix, long iy, long iz, long dx, long dy, long dz)
    {
        switch ((int)(Lattice3(seed, ix, iy, iz) >> 12) & 15)
        {
            case 0: case 12: return dx + dy;
            case 1: case 13: return -dx + dy;
            case 2: case 14: return dx - dy;
            case 3: case 15: return -dx - dy;
            case 4: return dx + dz;
            case 5: return -dx + dz;
            case 6: return dx - dz;
            case 7: return -dx - dz;
            case 8: return dy + dz;
            case 9: return -dy + dz;
            case 10: return dy - dz;
            default: return -dy - dz;
        }
    }

    /// <summary>
    /// Gradient noise in three dimensions: eight corner slopes blended along x, then y, then z with
    /// Quintic weights.
    /// </summary>
    public static long Gradient3(uint seed, long x, long y, long z, long size)
    {
        if (size < One)
            size = One;
        long fx = (Sat(x) << 16) / size;
        long fy = (Sat(y) << 16) / size;
        long fz = (Sat(z) << 16) / size;
        long ix = fx >> 16, iy = fy >> 16, iz = fz >> 16;
        long tx = fx & 65535, ty = fy & 65535, tz = fz & 65535;
        long sx = Quintic(tx), sy = Quintic(ty), sz = Quintic(tz);
        long c000 = Slope3(seed, ix, iy, iz, tx, ty, tz);
        long c100 = Slope3(seed, ix + 1, iy, iz, tx - One, ty, tz);
        long c010 = Slope3(seed, ix, iy + 1, iz, tx, ty - One, tz);
        long c110 = Slope3(seed, ix + 1, iy + 1, iz, tx - One, ty - One, tz);
        long c001 = Slope3(seed, ix, iy, iz + 1, tx, ty, tz - One);
        long c101 = Slope3(seed, ix + 1, iy, iz + 1, tx - One, ty, tz - One);
        long c011 = Slope3(seed, ix, iy + 1, iz + 1, tx, ty - One, tz - One);
        long c111 = Slope3(seed, ix + 1, iy + 1, iz + 1, tx - One, ty - One, tz - One);
        long x00 = c000 + ((c100 - c000) * sx >> 16);
        long x10 = c010 + ((c110 - c010) * sx >> 16);
        long x01 = c001 + ((c101 - c001) * sx >> 16);
        long x11 = c011 + ((c111 - c011) * sx >> 16);
        long near = x00 + ((x10 - x00) * sy >> 16);
        long far = x01 + ((x11 - x01) * sy >> 16);
        return near + ((far - near) * sz >> 16);
    }

    /// <summary>
    /// Per octave, One - |noise| is squared and added with its amplitude; amplitude is multiplied
    /// by roughness held in 0..One, and the scale halves down to one brick. The weighted sum is
    /// divided by the total weight and held in 0..One.
    /// </summary>
    public static long Ridged3(uint seed, long x, long y, long z, long size, long octaves, long roughness)
    {
        int count = Octaves(octaves);
        long rough = Math.Max(0, Math.Min(One, roughness));
        long amplitude = One, total = 0, sum = 0;
        long scale = Math.Max(One, size);
        for (int i = 0; i < count; i++)
        {
            long ridge = One - Math.Abs(Gradient3(seed + 9001u + (uint)(i * 131), x, y, z, scale));
            sum += Mul(amplitude, Mul(ridge, ridge));
            total += amplitude;
            amplitude = Mul(amplitude, rough);
            scale = Math.Max(One, scale / 2);
        }
        return Math.Max(0, Math.Min(One, Div(sum, total)));
    }

    /// <summary>
    /// Folds Gradient3 and Ridged3 at 300 fixed points through Fix.Hash, so any change in their
    /// output at those points changes the result.
    /// </summary>
    public static uint FunctionsFingerprint3()
    {
        uint hash = 2166136261u;
        for (int i = 0; i < 300; i++)
        {
            long x = (i * 37 - 4000) * One / 3;
            long y = (i * 11 - 900) * One / 7;
            long z = (i * 53 - 7000) * One / 5;
            hash = Fix.Hash(hash, Gradient3(91u, x, y, z, 1507328L));
            hash = Fix.Hash(hash, Ridged3(92u, x, y, z, 3997696L, 196608L, 32768L));
        }
        return hash;
    }

    /// <summary>
    /// Turns the point by the 3-4-5 rotation, length kept apart from truncation: (5, 0) becomes (4,
    /// 3). Each octave thus samples a turned grid.
    /// </summary>
    private static void Turn(ref long x, ref long z)
    {
        long nx = (x * 4 - z * 3) / 5;
        long nz = (x * 3 + z * 4) / 5;
        x = nx;
        z = nz;
    }

    /// <summary>
    /// Octaves of Gradient with amplitudes scaled by roughness and sizes halving; the weighted mean
    /// is spread by FractalSpread around 32768 and held in 0..One.
    /// </summary>
    public static long Fractal(uint seed, long x, long z, long size, long octaves, long roughness)
    {
        int count = Octaves(octaves);
        long rough = Math.Max(0, Math.Min(One, roughness));
        long amplitude = One, total = 0, sum = 0;
        long scale = Math.Max(One, size);
        x = Sat(x);
        z = Sat(z);
        for (int i = 0; i < count; i++)
        {
            sum += Mul(amplitude, Gradient(seed + 7001u + (uint)(i * 131), x, z, scale));
            total += amplitude;
            amplitude = Mul(amplitude, rough);
            scale = Math.Max(One, scale / 2);
            Turn(ref x, ref z);
        }
        long value = 32768 + Mul(Div(sum, total), FractalSpread);
        return Math.Max(0, Math.Min(One, value));
    }

    /// <summary>
    /// Like Fractal with ridges: each octave's squared ridge is multiplied by a weight set from
    /// twice the previous ridge, held in 0..One. Low ridges thus quieten the octaves after them.
    /// </summary>
    public static long RidgedFractal(uint seed, long x, long z, long size, long octaves, long roughness)
    {
        int count = Octaves(octaves);
        long rough = Math.Max(0, Math.Min(One, roughness));
        long amplitude = One, total = 0, sum = 0;
        long weight = One;
        long scale = Math.Max(One, size);
        x = Sat(x);
        z = Sat(z);
        for (int i = 0; i < count; i++)
        {
            long ridge = One - Math.Min(One, Math.Abs(Gradient(seed + 9001u + (uint)(i * 137), x, z, scale)));
            ridge = Mul(Mul(ridge, ridge), weight);
            weight = Math.Max(0, Math.Min(One, 2 * ridge));
            sum += Mul(ridge, amplitude);
            total += amplitude;
            amplitude = Mul(amplitude, rough);
            scale = Math.Max(One, scale / 2);
            Turn(ref x, ref z);
        }
        long value = Mul(Div(sum, total), RidgedSpread);
        return Math.Max(0, Math.Min(One, value));
    }

    /// <summary>
    /// Octaves whose amplitude halves each time. Slopes from central differences, 4 * (ahead -
    /// behind) / 2, add up over octaves, and each octave is damped by 1 / (1 + slopeX^2 +
    /// slopeZ^2), so steep ground keeps finer layers low.
    /// </summary>
    public static long Eroded(uint seed, long x, long z, long size, long octaves)
    {
        int count = Octaves(octaves);
        long amplitude = One, total = 0, sum = 0;
        long slopeX = 0, slopeZ = 0;
        long scale = Math.Max(One, size);
        x = Sat(x);
        z = Sat(z);
        for (int i = 0; i < count; i++)
        {
            uint octaveSeed = seed + 11001u + (uint)(i * 139);
            // The difference step is an eighth of the scale, never under half a brick.
            long step = Math.Max(32768, scale / 8);
            long value = Gradient(octaveSeed, x, z, scale);
            slopeX += 4 * (Gradient(octaveSeed, x + step, z, scale) - Gradient(octaveSeed, x - step, z, scale)) / 2;
            slopeZ += 4 * (Gradient(octaveSeed, x, z + step, scale) - Gradient(octaveSeed, x, z - step, scale)) / 2;
            long damping = Div(One, One + Mul(slopeX, slopeX) + Mul(slopeZ, slopeZ));
            sum += Mul(Mul(amplitude, value), damping);
            total += amplitude;
            amplitude /= 2;
            scale = Math.Max(One, scale / 2);
            Turn(ref x, ref z);
        }
        long result = 32768 + Mul(Div(sum, total), ErodedSpread);
        return Math.Max(0, Math.Min(One, result));
    }

    /// <summary>
    /// Fixed-point log2 of a positive value. bits is the top bit's place; m is normalised into
    /// One..2*One, then 16 squarings each give one bit of the fraction. Example: One gives bits 16
    /// and fraction 0, so 0; 131072 gives 1 &lt;&lt; 16, that is 1.0.
    /// </summary>
    private static long Log2(long v)
    {
        int bits = 0;
        for (long n = v; n > 1; n >>= 1)
            bits++;
        long m = bits >= 16 ? v >> (bits - 16) : v << (16 - bits);
        long fraction = 0;
        for (int i = 0; i < 16; i++)
        {
            m = m * m >> 16;
            fraction <<= 1;
            if (m >= 131072)
            {
                m >>= 1;
                fraction |= 1;
            }
        }
        return ((long)(bits - 16) << 16) + fraction;
    }

    /// <summary>
    /// Splits e into whole and fraction, builds 2^fraction from a polynomial starting at One, then
    /// shifts by the whole part. Above 22 the answer is Most; below -40 it is 0. Example: 65536
    /// gives m = One shifted by 1, that is 2.0.
    /// </summary>
    private static long Exp2(long e)
    {
        long whole = e >> 16;
        long part = e & 65535;
        long m = One + Mul(part, 45427L + Mul(part, 15739L + Mul(part, 3659L + Mul(part, 589L + Mul(part, 123L)))));
        if (whole >= 0)
            return whole <= 22 ? Sat(m << (int)whole) : Most;
        return whole >= -40 ? m >> (int)(-whole) : 0;
    }

    /// <summary>
    /// v^p as 2^(p * log2 v); zero or negative v gives 0, and powers 1 and 2 skip the logarithm.
    /// Example: Pow(262144, 32768), the root of 4: Log2 is 131072, times 0.5 is One, Exp2 gives
    /// 131072, that is 2.
    /// </summary>
    public static long Pow(long v, long p)
    {
        if (v <= 0)
            return 0;
        if (p == One)
            return v;
        if (p == 131072L)
            return Mul(v, v);
        return Exp2(Mul(p, Log2(v)));
    }

    /// <summary>
    /// Folds Fractal, RidgedFractal, Eroded and Pow at 300 points through Fix.Hash, the high 32
    /// bits of each value xored into the low before the cast.
    /// </summary>
    public static uint FunctionsFingerprint2()
    {
        uint hash = 2166136261u;
        for (int i = 0; i < 300; i++)
        {
            long x = (i * 37 - 2000) * One + i * 977;
            long z = (i * 53 - 3000) * One + i * 331;
            foreach (long v in new[]
            {
                Fractal(7u, x, z, 19660800L, 393216L, 32768L),
                Fractal(7u, x, z, 5898240L, 196608L, 45875L),
                RidgedFractal(7u, x, z, 39321600L, 393216L, 32768L),
                Eroded(7u, x, z, 26214400L, 458752L),
                Pow(Math.Abs(x) % 196608L + 1, 98304L),
                Pow(32768L + i * 50, 131072L),
            })
                hash = Fix.Hash(hash, (int)(v ^ (v >> 32)));
        }
        return hash;
    }

    /// <summary>
    /// Folds the first set of functions the same way. Edge needs an instance, so a formula of 4096
    /// by 4096 bricks is parsed for it, and its points are moved by 134217728, that is 2048 bricks.
    /// </summary>
    public static uint FunctionsFingerprint()
    {
        uint hash = 2166136261u;
        var formula = Parse("x", 7u, 4096, 4096, out _, null);
        for (int i = 0; i < 300; i++)
        {
            long x = (i * 37 - 2000) * One + i * 977;
            long z = (i * 53 - 3000) * One + i * 331;
            foreach (long v in new[]
            {
                Noise(7u, x, z, 3276800L),
                Hills(7u, x, z, 5898240L),
                Ridges(7u, x, z, 26214400L),
                Plains(7u, x, z, 13107200L),
                Near(x, z, 6553600L, -3276800L, 39321600L),
                Distance(x, z),
                formula.Edge(x + 134217728L, z + 134217728L, 4194304L),
                Smooth(x / 1000),
                Sqrt(Math.Abs(x)),
            })
                hash = Fix.Hash(hash, (int)(v ^ (v >> 32)));
        }
        return hash;
    }

    /// <summary>The functions of the ground: a name, the fewest numbers it takes
    /// and the most. The index names a function in code.</summary>
    private static readonly (string Name, int Arity, int MostArity)[] Functions =
    {
        ("noise", 1, 3),
        ("hills", 1, 3),
        ("ridges", 1, 3),
        ("plains", 1, 3),
        ("near", 3, 3),
        ("far", 3, 3),
        ("dist", 2, 2),
        ("edge", 1, 1),
        ("min", 2, 2),
        ("max", 2, 2),
        ("clamp", 3, 3),
        ("abs", 1, 1),
        ("smooth", 1, 1),
        ("lerp", 3, 3),
        ("sqrt", 1, 1),
        ("step", 2, 2),
        ("fractal", 3, 5),
        ("ridged", 3, 5),
        ("eroded", 2, 4),
        ("pow", 2, 2),
        ("noise3", 1, 4),
        ("ridged3", 3, 6),
        ("picture", 1, 3),
    };

    /// <summary>
    /// SlopeX[k] and SlopeZ[k] together make one direction; Slope reads both at the same index.
    /// </summary>
    private static readonly int[] SlopeX = { 64277, 54491, 36410, 12785, -12785, -36410, -54491, -64277, -64277, -54491, -36410, -12785, 12785, 36410, 54491, 64277 };
    private static readonly int[] SlopeZ = { 12785, 36410, 54491, 64277, 64277, 54491, 36410, 12785, -12785, -36410, -54491, -64277, -64277, -54491, -36410, -12785 };

    /// <summary>
    /// A picture of bytes in rows: Values[z * Width + x].
    /// </summary>
    public sealed class FormulaPicture
    {
        public int Width;
        public int Height;
        public byte[] Values;
        /// <summary>
        /// The hash Mark keeps after its first call.
        /// </summary>
        private uint mark;
        private bool marked;

        /// <summary>
        /// FNV-1a hash of Values, worked out on the first call and kept; later calls return the
        /// kept value whatever Values then holds.
        /// </summary>
        public uint Mark()
        {
            if (marked)
                return mark;
            uint hash = 2166136261u;
            var values = Values;
            if (values != null)
                for (int i = 0; i < values.Length; i++)
                    hash = (hash ^ values[i]) * 16777619u;
            mark = hash;
            marked = true;
            return hash;
        }
    }

    /// <summary>
    /// Recursive-descent reader: Expr for + and -, Term for * and /, Factor for the rest, each
    /// writing its operands' steps before its own, which gives postfix order.
    /// </summary>
    private sealed class Parser
    {
        private readonly string s;
        private readonly IReadOnlyList<string> parts;
        /// <summary>
        /// Index of the next unread letter.
        /// </summary>
        public int At;
        public readonly List<Instr> Code = new List<Instr>();

        public Parser(string text, IReadOnlyList<string> parts)
        {
            s = text;
            this.parts = parts;
        }

        /// <summary>
        /// Returns the exception and does not throw it, so callers write throw Fail(...).
        /// </summary>
        public FormatException Fail(string why) => new FormatException(why);

        public void Space()
        {
            while (At < s.Length && char.IsWhiteSpace(s[At]))
                At++;
        }

        /// <summary>
        /// Skips space, then takes c only if it comes next.
        /// </summary>
        private bool Eat(char c)
        {
            Space();
            if (At < s.Length && s[At] == c)
            {
                At++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Left to right, so "2 - 3 - 4" becomes 2 3 Sub 4 Sub, that is (2 - 3) - 4.
        /// </summary>
        public void Expr(int depth)
        {
            if (depth > MostDepth)
                throw Fail($"the formula is nested more than {MostDepth} deep");
            Term(depth);
            while (true)
            {
                if (Eat('+'))
                {
                    Term(depth);
                    Code.Add(new Instr { Op = Op.Add });
                }
                else if (Eat('-'))
                {
                    Term(depth);
                    Code.Add(new Instr { Op = Op.Sub });
                }
                else
                    break;
            }
        }

        /// <summary>
        /// Binds tighter than Expr, so "1 + 2 * 3" writes 1 2 3 Mul Add.
        /// </summary>
        private void Term(int depth)
        {
            Factor(depth);
            while (true)
            {
                if (Eat('*'))
                {
                    Factor(depth);
                    Code.Add(new Instr { Op = Op.Mul });
                }
                else if (Eat('/'))
                {
                    Factor(depth);
                    Code.Add(new Instr { Op = Op.Div });
                }
                else
                    break;
            }
        }

        private void Factor(int depth)
        {
            // Checked here as well, since unary signs nest Factor without passing through Expr.
            if (depth > MostDepth)
                throw Fail($"the formula is nested more than {MostDepth} deep");
            Space();
            if (At >= s.Length)
                throw Fail("the formula ends where a number, x, z or a function should be");

            char c = s[At];
            // A leading minus negates just the next factor, so "-2 * 3" is (-2) * 3.
            if (c == '-')
            {
                At++;
                Factor(depth + 1);
                Code.Add(new Instr { Op = Op.Neg });
                return;
            }
            // A leading plus writes nothing.
            if (c == '+')
            {
                At++;
                Factor(depth + 1);
                return;
            }
            if (c == '(')
            {
                At++;
                Expr(depth + 1);
                if (!Eat(')'))
                    throw Fail("a bracket is opened and not closed");
                return;
            }
            // A number may start with a dot, as ".5".
            if (char.IsDigit(c) || c == '.')
            {
                Code.Add(new Instr { Op = Op.Num, Value = Number() });
                return;
            }
            if (char.IsLetter(c) || c == '_')
            {
                int start = At;
                while (At < s.Length && (char.IsLetterOrDigit(s[At]) || s[At] == '_'))
                    At++;
                string name = s.Substring(start, At - start);
                if (name == "x")
                {
                    Code.Add(new Instr { Op = Op.X });
                    return;
                }
                if (name == "z")
                {
                    Code.Add(new Instr { Op = Op.Z });
                    return;
                }

                // Parts are looked up after x and z but before the functions, so a part named like
                // a function is read as the part.
                int part = parts == null ? -1 : IndexOf(parts, name);
                if (part >= 0)
                {
                    Code.Add(new Instr { Op = Op.Part, Fn = (byte)part });
                    return;
                }

                int fn = Array.FindIndex(Functions, f => f.Name == name);
                if (fn < 0)
                {
                    var names = new List<string>();
                    if (parts != null)
                        names.AddRange(parts);
                    names.Add("x");
                    names.Add("z");
                    names.AddRange(FunctionNames);
                    throw Fail($"\"{name}\" is not a function of the ground{Suggest(name, names)}; they are {string.Join(", ", FunctionNames)}, with x and z"
                        + (parts != null && parts.Count > 0 ? ", and the ground's parts " + string.Join(", ", parts) : ""));
                }

                // A function name must be followed by a bracket, even with no numbers.
                if (!Eat('('))
                    throw Fail($"{name} needs its numbers in brackets: {name}({string.Join(", ", ArgNames(fn))})");

                // "f()" counts zero numbers; otherwise each comma-separated expression counts one.
                int count = 0;
                if (!Eat(')'))
                {
                    do
                    {
                        Expr(depth + 1);
                        count++;
                    } while (Eat(','));
                    if (!Eat(')'))
                        throw Fail(name + "( is not closed");
                }

                var (_, fewest, most) = Functions[fn];
                // Only the two counts in Functions are accepted: noise3 takes 1 or 4 numbers,
                // never 2 or 3.
                if (count != fewest && count != most)
                {
                    string why = fewest != most
                        ? $"{name} takes {fewest} number{(fewest == 1 ? "" : "s")}, or {most} with a place of its own (its x{(fn >= FirstVersion3 ? ", y" : "")} and its z): {name}({string.Join(", ", ArgNames(fn))}), not {count}"
                        : $"{name} takes {fewest} number{(fewest == 1 ? "" : "s")}: {name}({string.Join(", ", ArgNames(fn))}), not {count}";
                    throw Fail(why);
                }
                Code.Add(new Instr { Op = Op.Call, Fn = (byte)fn, Args = (byte)count });
                return;
            }
            throw Fail($"\"{c}\" cannot stand in a formula: only numbers, x, z, + - * /, brackets and the ground's functions");
        }

        /// <summary>
        /// Reads decimal digits into fixed-point, rounding the fraction to nearest.
        /// </summary>
        private long Number()
        {
            int start = At;
            long whole = 0;
            while (At < s.Length && char.IsDigit(s[At]))
            {
                whole = whole * 10 + (s[At] - '0');
                // Above 8388608 the whole part times One would pass Most.
                if (whole > 8388608L)
                    throw Fail("a number in the formula is too large");
                At++;
            }
            long fraction = 0;
            long scale = 1;
            if (At < s.Length && s[At] == '.')
            {
                At++;
                while (At < s.Length && char.IsDigit(s[At]))
                {
                    // Digits past the ninth decimal place are read over but not counted.
                    if (scale < 1000000000L)
                    {
                        fraction = fraction * 10 + (s[At] - '0');
                        scale *= 10;
                    }
                    At++;
                }
            }
            // A lone dot is refused; "5." and ".5" are both numbers.
            if (At == start || (At == start + 1 && s[start] == '.'))
                throw Fail("a number is not written right");
            // Example: "1.5" has whole 1, fraction 5, scale 10: (327680 + 5) / 10 = 32768, giving
            // 98304.
            return whole * One + (fraction * One + scale / 2) / scale;
        }
    }

    /// <summary>
    /// One step of the program; which fields count depends on Op.
    /// </summary>
    private struct Instr
    {
        public Op Op;
        /// <summary>
        /// The fixed-point value pushed by Num.
        /// </summary>
        public long Value;
        /// <summary>
        /// Index in Functions for Call, or in the parts list for Part.
        /// </summary>
        public byte Fn;
        public byte Args;
    }

    /// <summary>
    /// Num, X, Z and Part push a value; Add, Sub, Mul and Div pop two and push one; Neg changes the
    /// top; Call pops Args values and pushes one.
    /// </summary>
    private enum Op : byte
    {
        Num,
        X,
        Z,
        Add,
        Sub,
        Mul,
        Div,
        Neg,
        Call,
        Part,
    }
}
