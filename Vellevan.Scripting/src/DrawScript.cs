/*
 * Runs a Lua drawing script under limits and turns what it draws into a Picture. When the script
 * put depth down, a relief picture and a heights picture come beside it; a flipbook instead gives
 * a square sheet of frames. Run drives everything: each pass of Once builds a fresh DrawScript,
 * whose constructor wires the script's globals through Language and FieldLanguage, and whose
 * Canvas is made lazily by Page on the first call that touches the page. A script that drew
 * heights is run a second time with less painted light, and a flipbook is run once per frame and
 * copied into the sheet. Fields travel between calls as LuaField userdata that share one
 * metatable, and each mistake is raised as a ScriptFail written for the script's author.
 */
using System.Globalization;
using Vellevan.Core;
using Vellevan.Drawing;
using Lua;

namespace Vellevan.Scripting;

/// <summary>
/// A picture drawn by a script: a level's <c>draw.lua</c>, a skin's script, or a model's or an effect's picture.
/// A script lays pixels onto a blank page, shape by shape, and relief it draws comes out beside the colours,
/// so a script's blocks fit into the game without any special cases.
/// <para>
/// A skin's script, whose name begins with <c>skin_</c>, may ask for a bigger page than other scripts.
/// </para>
/// <para>
/// The language is a small set of global functions made of <b>fields</b>: smooth noise, cell partitions,
/// brick and plank layouts, stripes, checkers, rings and slopes, and the operations on fields (mix, clamp,
/// smooth, blur, warp, tile). Colours map onto a <i>ramp</i>: one colour at each value, darkest first.
/// Generators take their settings in <c>{}</c>, like
/// <c>noise { scale = 4, octaves = 5, gain = 0.5, seed = 7 }</c> and
/// <c>cells { count = 8, jitter = 0.8, seed = 1 }</c>: every setting is named, and a misspelled name is
/// answered with the ones it may have meant. Values outside sane ranges are refused so a mistake cannot
/// hang the game, and the whole script runs under a step, time and memory limit.
/// </para>
/// <para>
/// A picture may <c>stamp</c> another picture of the same level onto its own, as it stands or resized and moved.
/// </para>
/// </summary>
public sealed class DrawScript
{
    /// <summary>The names a script can call, listed when it uses one the language does not have.</summary>
    public static readonly string[] Names =
    [
        "size", "grid", "seed", "face", "body", "frames", "noise", "cells", "bricks", "planks", "stripes", "checker", "rings", "slope", "grain",
        "value", "blank", "alpha", "fill", "paint", "ramp", "shade", "light", "darken", "lighten", "tint",
        "saturate", "contrast", "brighten", "clear",
        "rect", "circle", "ellipse", "ring", "line", "poly", "set", "get",
        "outline", "bevel", "mirror", "stamp", "cut", "rgb", "mix",
        "relief", "raise", "sink", "rough", "shine", "metal",
    ];

    /// <summary>The methods a field has, called with <c>:</c> on a field.</summary>
    public static readonly string[] FieldMethods = ["mix", "min", "max", "pow", "invert", "clamp", "smooth", "levels", "blur", "warp", "tile", "turn", "get", "set"];

    /// <summary>No side smaller than this.</summary>
    public const int LeastSize = 8;

    /// <summary>The widest a flipbook's sheet may be.</summary>
    public const int MostSize = 512;

    /// <summary>The side a picture is when a script says nothing.</summary>
    public const int DefaultSize = 128;

    /// <summary>
    /// The step budget handed to the Script when it is constructed; MostSeconds and Memory also
    /// limit the thread itself while Once runs the script.
    /// </summary>
    private const long Steps = 150_000_000;
    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648; the same figure goes both to the Script's constructor and
    /// to Script.LimitThisThread.
    /// </summary>
    private const long Memory = 2L << 30;

    /// <summary>A script that runs longer than this is stopped: more is never needed to draw one picture, and a hung game is worse.</summary>
    public const double MostSeconds = 30;

    /// <summary>The painted light a script's colours are drawn with on the second run, when it drew heights.</summary>
    public const float PaintedLightWithRelief = 0.5f;
    /// <summary>
    /// Each instance owns one Script, so every pass and every frame starts from a fresh Lua state
    /// that carries none of an earlier pass's globals.
    /// </summary>
    private readonly Script script;
    /// <summary>
    /// Looks up another picture of the level by name for stamp; when it is null, every stamp fails
    /// with a "no picture" message.
    /// </summary>
    private readonly Func<string, Picture> pictures;
    /// <summary>
    /// The script's file name without folder or extension, or empty when no file was given; it sets
    /// the largest size() allowed and is named in stamp's message about the script's own picture.
    /// </summary>
    private readonly string own;
    /// <summary>
    /// size is the side of every field and of the canvas; seed is what each generator uses when its
    /// braces give no seed of their own.
    /// </summary>
    private int size = DefaultSize, seed = 1;
    /// <summary>
    /// Set as soon as anything is made or drawn; after that size(...) refuses, because fields
    /// already made would no longer match the page.
    /// </summary>
    private bool started;
    /// <summary>
    /// Null until Page creates it on the first call that draws on or reads the page; Once treats a
    /// canvas still null after the run as a script that drew nothing.
    /// </summary>
    private Canvas canvas;
    /// <summary>
    /// Zero until grid(n) is called; only a positive value is handed to the canvas, and face()
    /// falls back to size while it is zero.
    /// </summary>
    private double grid;
    /// <summary>
    /// Copied onto the canvas when Page makes it: 1 on a first pass, PaintedLightWithRelief on the
    /// second pass of a script that drew heights.
    /// </summary>
    private float paintedLight = 1;
    /// <summary>
    /// frame is the 1-based frame this pass draws, handed back by frames(n); framesSaid is the
    /// count the script asked for, and stays zero when it never calls frames.
    /// </summary>
    private int frame = 1, framesSaid;

    /// <summary>The most frames a flipbook may have.</summary>
    public const int MostFrames = 64;
    /// <summary>
    /// The non-person body chosen by body(name); while it is null, face(part, side) uses the
    /// character skin's own parts and sides.
    /// </summary>
    private Figure figure;
    /// <summary>
    /// What the level's game.lua declares, or null; body(name) looks among its figures before the
    /// built-in ones.
    /// </summary>
    private readonly LevelBodies levelBodies;
    /// <summary>
    /// bodied stops a second body(...); faced stops a body(...) that comes after a face(...) has
    /// already picked a window.
    /// </summary>
    private bool bodied, faced;
    /// <summary>
    /// One metatable shared by every field this instance hands out; it gives fields their methods
    /// and + - * / and unary minus, and FieldLanguage fills it.
    /// </summary>
    private readonly LuaTable fieldMeta = new();

    /// <summary>
    /// Only Once and Flipbook construct an instance; Language runs here so the globals exist before
    /// the script is compiled and run.
    /// </summary>
    private DrawScript(string file, Func<string, Picture> pictures, LevelBodies bodies)
    {
        script = new Script(file, Steps, Memory);
        this.pictures = pictures;
        levelBodies = bodies;
        // A null file becomes an empty name instead of throwing.
        own = System.IO.Path.GetFileNameWithoutExtension(file ?? "");
        Language();
    }

    /// <summary>
    /// Runs a script and gives the picture it drew, or the first error.
    /// </summary>
    /// <param name="pictures">Another picture of the same level, by its name, for <c>stamp</c>; otherwise <c>null</c>.</param>
    public static ScriptError Run(string file, string text, Func<string, Picture> pictures, out Picture picture)
        => Run(file, text, pictures, out picture, out _, out _);

    /// <summary>
    /// As <see cref="Run"/>, and a drawn depth and its shine come beside the colours when the script put any down;
    /// <paramref name="heights"/> is the depths' own page.
    /// </summary>
    public static ScriptError Run(string file, string text, Func<string, Picture> pictures, out Picture picture, out Picture relief, out Picture heights)
        => Run(file, text, pictures, null, out picture, out relief, out heights);

    /// <summary>As <see cref="Run"/>, and <paramref name="bodies"/> is what this level's own <c>game.lua</c> says (when there is one), so <c>body(name)</c> knows the level's own bodies.</summary>
    public static ScriptError Run(string file, string text, Func<string, Picture> pictures, LevelBodies bodies,
        out Picture picture, out Picture relief, out Picture heights)
    {
        // The out values are cleared first, so each early return leaves all three null.
        heights = null;
        picture = relief = null;
        // The first pass always uses full painted light and frame 1; its canvas shows whether the
        // script is a flipbook and whether it drew heights.
        var error = Once(file, text, pictures, bodies, paintedLight: 1, out var c, frame: 1, out var frames);
        if (error is not null)
        {
            return error;
        }

        // A flipbook skips the second pass, since Once has already refused any flipbook with
        // relief; its first canvas becomes frame 1 of the sheet.
        if (frames > 1)
        {
            return Flipbook(file, text, pictures, bodies, c!, frames, out picture);
        }

        // a script that drew heights runs again with less painted light, so the heights light it;
        // one that drew none is drawn once
        if (c!.HasHeights)
        {
            // The whole script is compiled and run again from the start; the first canvas is
            // dropped, and the picture, relief and heights all come from this one.
            error = Once(file, text, pictures, bodies, PaintedLightWithRelief, out c);
            if (error is not null)
            {
                return error;
            }
        }

        // relief is null when the canvas holds none, and heights is only asked for when relief
        // exists, so a plain picture comes back with two nulls beside it.
        picture = c.ToPicture();
        relief = c.ReliefPicture();
        if (relief is not null)
        {
            heights = c.HeightsPicture();
        }

        // Null means success; any ScriptError from either pass is returned just as it came.
        return null;
    }

    /// <summary>Runs a script once, as its first frame.</summary>
    private static ScriptError Once(string file, string text, Func<string, Picture> pictures, LevelBodies bodies,
        float paintedLight, out Canvas canvas)
        => Once(file, text, pictures, bodies, paintedLight, out canvas, 1, out _);

    /// <summary>Runs a script once as the given frame, and says how many frames it asked for.</summary>
    private static ScriptError Once(string file, string text, Func<string, Picture> pictures, LevelBodies bodies,
        float paintedLight, out Canvas canvas, int frame, out int frames)
    {
        // On failure canvas stays null and frames stays zero.
        canvas = null;
        frames = 0;
        // A fresh instance for each pass; the initializer sets paintedLight and frame before the
        // script runs, so Page and frames(n) see them.
        var d = new DrawScript(file, pictures, bodies) { paintedLight = paintedLight, frame = frame };
        // A compile error returns before any limit is placed on the thread.
        var error = d.script.Compile(text, out var func);
        if (error is not null)
        {
            return error;
        }

        // The time and memory limit covers only the run, and the finally removes it even when Run
        // throws, so it never stays on the thread afterwards.
        Script.LimitThisThread(MostSeconds, Memory);
        try
        {
            error = d.script.Run(func!);
        }
        finally
        {
            Script.UnlimitThisThread();
        }

        if (error is not null)
        {
            return error;
        }

        // Making fields never creates the canvas, only Page does, so a script that builds fields
        // but never draws on, fills or reads the page ends here.
        if (d.canvas is null)
        {
            return d.script.Error("the script drew nothing: start with fill(\"#888888\") for a block's face, or clear() and shapes for an item",
                0, "loading");
        }

        canvas = d.canvas;
        // Zero or one means a plain picture to Run; only counts above one make a flipbook.
        frames = d.framesSaid;
        // This is checked on every pass, so each frame of a flipbook is held to it, not only the
        // first.
        if (frames > 1 && canvas.HasRelief)
        {
            return d.script.Error("a flipbook has no depth or shine (its frames are an effect's pieces, seen in the air): take "
                + "relief, raise, sink, rough, shine and metal away", 0, "loading");
        }

        return null;
    }

    /// <summary>Runs a script once for each of its frames and lays them out in a square sheet, frames right and down; the first mistake stops it.</summary>
    private static ScriptError Flipbook(string file, string text, Func<string, Picture> pictures, LevelBodies bodies,
        Canvas first, int frames, out Picture sheet)
    {
        sheet = null;
        // frames(n) only lets through square counts from 4 to 64, so across is exact: 16 frames
        // lay out 4 across.
        var across = (int)Math.Round(Math.Sqrt(frames));
        var side = first.N;                  // every frame must be drawn at frame 1's size
        // The sheet is square: a frame side of 64 with 16 frames gives 256 by 256, which frames(n)
        // has already kept within MostSize.
        sheet = new Picture(side * across, side * across);
        for (var n = 1; n <= frames; n++)
        {
            // Frame 1 reuses the canvas from Run's first pass instead of running the script again.
            var canvas = first;
            if (n > 1)
            {
                // Later frames run at full painted light, each in a fresh instance whose frames(n)
                // hands back n.
                var error = Once(file, text, pictures, bodies, 1, out canvas, n, out var said);
                if (error is not null)
                {
                    return error;
                }

                // Each frame must ask for the same count at the same side, or its pixels would not
                // fit the cell laid out for it.
                if (said != frames || canvas.N != side)
                {
                    // A throwaway instance supplies a Script only to format this error the same
                    // way as the others.
                    return new DrawScript(file, pictures, bodies).script.Error(
                        $"a flipbook draws the same: frame {n} said frames({said}) at size {canvas.N}, frame 1 frames({frames}) at size {side}. Say frames(n) once, after size(...), for every frame alike",
                        0, "loading");
                }
            }

            var picture = canvas.ToPicture();
            // Frames fill a row left to right and then move down: with across 4 and side 64, frame
            // 6 lands at column 64 of row 64.
            var at = (n - 1) % across * side;
            var down = (n - 1) / across * side;
            for (var y = 0; y < side; y++)
            {
                // Copies one row of side pixels at a time, four bytes each; the target row is down
                // + y in a sheet whose width is side * across.
                Array.Copy(picture.Rgba, y * side * 4, sheet.Rgba, ((down + y) * side * across + at) * 4, side * 4);
            }
        }

        return null;
    }

    /// <summary>
    /// Makes the canvas on first use at the current size and painted light, and returns that same
    /// canvas on every later call.
    /// </summary>
    private Canvas Page()
    {
        started = true;
        if (canvas is null)
        {
            // A positive grid set before the page existed is applied here; grid(n) applies it
            // directly once the page exists.
            canvas = new Canvas(size) { PaintedLight = paintedLight };
            if (grid > 0)
            {
                canvas.Grid = grid;
            }

            // The page starts as all-transparent pixels, so anything a script never draws stays
            // see-through.
            canvas.Fill(new Rgba(0, 0, 0, 0));
        }

        return canvas;
    }

    /// <summary>A form for relief: a field, a number, or what bricks, planks or cells give.</summary>
    private Field Form(LuaValue v, string call)
    {
        // Tables are tried in order, and a mask wins, so bricks or planks give their mask even
        // with other fields beside it.
        if (v.TryRead<LuaTable>(out var t))
        {
            // bricks and planks give a mask
            if (t["mask"].TryRead<LuaField>(out _))
            {
                return FieldOf(t["mask"], call);
            }
            if (t["edge"].TryRead<LuaField>(out _) && t["dist"].TryRead<LuaField>(out _))
            {
                // cells: sunk along their edges, a little higher toward their middles
                var edge = FieldOf(t["edge"], call);
                var dist = FieldOf(t["dist"], call);
                var page = new Field(size);
                for (var index = 0; index < page.V.Length; index++)
                {
                    // Up to edge 0.09 the height ramps smoothly toward 0.8, beyond that it stays
                    // 0.8, and the middles add up to 0.2. A pixel on an edge with dist 1 gives 0;
                    // one well inside with dist 0 gives 1.0.
                    page.V[index] = Field.Smoothstep(0, 0.09f, edge.V[index]) * 0.8f + (1 - Math.Clamp(dist.V[index], 0, 1)) * 0.2f;
                }
                return page;
            }

            // Any other table, such as cells lacking edge or dist, is refused instead of guessed
            // at.
            throw new ScriptFail(call + ": that table is not a form: give a field, or what bricks, planks or cells give, like relief(bricks { rows = 4 }, 0.8)", 0);
        }
        else if (v.Type == LuaValueType.String)
        {
            // Strings are refused here because relief has already handled "auto" before it calls
            // Form.
            throw new ScriptFail(call + $": \"{v.Read<string>()}\" is not a form: give a field, or what bricks, planks or cells "
                + $"give, like relief(bricks {{ rows = 4 }}, 0.8); or \"auto\" for heights read from the picture itself", 0);
        }

        // Only fields and numbers reach FieldOf, which turns a number into a constant field of the
        // page's size.
        if (!(v.TryRead<LuaField>(out _) || v.Type == LuaValueType.Number))
        {
            throw new ScriptFail(call + $" needs a form: a field, or what bricks, planks or cells give, like relief(bricks {{ rows = 4 }}, 0.8), not {Show(v)}", 0);
        }

        return FieldOf(v, call);
    }

    /// <summary>
    /// Each field given to a script carries the shared fieldMeta, which is how a:blur(...) and a +
    /// b find their code.
    /// </summary>
    private LuaValue Wrap(Field f) => new(new LuaField { F = f, Metatable = fieldMeta });

    /// <summary>A script value as a mistake shows it: a field is just "a field".</summary>
    private static string Show(LuaValue v)
    {
        // Fields get their own wording; every other value is shown by Fields.Show.
        if (v.TryRead<LuaField>(out _))
        {
            return "a field";
        }

        return Fields.Show(v);
    }

    /// <summary>
    /// Argument i is 0-based, so the message counts from 1; the negated range test also rejects
    /// NaN, which fails every comparison.
    /// </summary>
    private static double Number(LuaFunctionExecutionContext ctx, int i, string call,
        double min = double.NegativeInfinity, double max = double.PositiveInfinity)
    {
        if (!ctx.HasArgument(i) || ctx.GetArgument(i).Type is not LuaValueType.Number)
        {
            throw new ScriptFail($"{call}: number {i + 1} in the brackets must be a number{(ctx.HasArgument(i) ? ", not " + Show(ctx.GetArgument(i)) : " and is missing")}", 0);
        }

        var n = ctx.GetArgument(i).Read<double>();
        if (!(n >= min && n <= max))
        {
            throw new ScriptFail($"{call}: {Fields.Show(n)} must be from {Fields.Show(min)} to {Fields.Show(max)}", 0);
        }

        return n;
    }

    /// <summary>
    /// A missing or nil argument gives the fallback without checking it against min and max; any
    /// other value must be a number in range.
    /// </summary>
    private static double Number(LuaFunctionExecutionContext ctx, int i, string call, double fallback,
        double min, double max)
        => ctx.HasArgument(i) && ctx.GetArgument(i).Type != LuaValueType.Nil
            ? Number(ctx, i, call, min, max)
            : fallback;

    /// <summary>
    /// Only strings that Rgba.Parse accepts are colours; numbers and tables are refused with an
    /// example.
    /// </summary>
    private static Rgba Colour(LuaValue v, string call)
        => v.Type == LuaValueType.String && Rgba.Parse(v.Read<string>(), out Rgba c)
            ? c
            : throw new ScriptFail(call + $": a colour is written \"#RRGGBB\" (or \"#RRGGBBAA\" for a see-through one), like \"#7BE08A\", not {Show(v)}", 0);

    /// <summary>A required colour argument.</summary>
    private static Rgba Colour(LuaFunctionExecutionContext ctx, int i, string call)
        => ctx.HasArgument(i)
            ? Colour(ctx.GetArgument(i), call)
            : throw new ScriptFail(call + " needs a colour, like \"#7BE08A\"", 0);

    /// <summary>A value as a field at the script's own size; a number makes a constant one.</summary>
    private Field FieldOf(LuaValue v, string call)
    {
        // A field made at another size is refused, not resampled, so every field in one script
        // shares the page's side.
        if (v.TryRead<LuaField>(out var f))
        {
            return f.F.N == size ? f.F : throw new ScriptFail(call + ": that field was made at another size", 0);
        }

        // A number becomes a constant field; this counts as making something, so size(...) can no
        // longer follow.
        if (v.Type == LuaValueType.Number)
        {
            started = true;                              // a constant field, made at the right size
            return new Field(size, (float)v.Read<double>());
        }

        if (v.Type == LuaValueType.Table)
        {
            throw new ScriptFail(call + " needs a field, and was given a table: cells, bricks and planks give several fields in one table, so name one, like cells{}.edge or bricks{}.mask", 0);
        }

        throw new ScriptFail(call + $" needs a field (what noise, cells, bricks, planks, stripes ... give), not {Show(v)}", 0);
    }

    /// <summary>A required field argument.</summary>
    private Field FieldArg(LuaFunctionExecutionContext ctx, int i, string call)
        => ctx.HasArgument(i)
            ? FieldOf(ctx.GetArgument(i), call)
            : throw new ScriptFail(call + " needs a field (what noise, cells, bricks, planks, stripes ... give)", 0);

    /// <summary>An optional mask: <c>null</c>, the whole page, when it is missing or nil.</summary>
    private Field Mask(LuaFunctionExecutionContext ctx, int i, string call)
        => !ctx.HasArgument(i) || ctx.GetArgument(i).Type == LuaValueType.Nil
            ? null
            : FieldOf(ctx.GetArgument(i), call);

    /// <summary>
    /// Wraps a C# body as a Lua function: a nil result returns no values at all, and anything else
    /// returns exactly one value.
    /// </summary>
    private LuaFunction Fn(string name, Func<LuaFunctionExecutionContext, LuaValue> body)
        => new(name, (ctx, _) =>
        {
            LuaValue result = body(ctx);
            return new ValueTask<int>(result.Type == LuaValueType.Nil ? ctx.Return() : ctx.Return(result));
        });

    /// <summary>A call that returns nothing, as a brush does.</summary>
    private LuaFunction Do(string name, Action<LuaFunctionExecutionContext> body)
        => Fn(name, ctx => { body(ctx); return LuaValue.Nil; });

    /// <summary>
    /// Two lowercase hex digits per channel; alpha is added only below 0.999, so an opaque colour
    /// has six digits: red 1, green 0.2, blue 0 gives "#ff3300".
    /// </summary>
    private static string Hex(Rgba c) => "#" + F(c.R).ToString("x2", CultureInfo.InvariantCulture)
                                               + F(c.G).ToString("x2", CultureInfo.InvariantCulture)
                                               + F(c.B).ToString("x2", CultureInfo.InvariantCulture)
                                               + (c.A < 0.999f ? F(c.A).ToString("x2", CultureInfo.InvariantCulture) : "");

    // ---- the language ----

    /// <summary>A channel from 0 to 1 as a byte from 0 to 255, clamped.</summary>
    internal static int F(float value) => Math.Clamp((int)Math.Round(value * 255), 0, 255);
    private void Language()
    {
        // api holds every global of the language; it is never put into the environment itself and
        // is only reached through __index below.
        var api = new LuaTable();
        api[(LuaValue)"size"] = Do("size", ctx =>
        {
            // started is set by generators, constant fields, frames(n) and Page, so size(...)
            // works only before all of these.
            if (started)
            {
                throw new ScriptFail("size(...) must come first, before anything is made or drawn", 0);
            }

            // how big a side may be depends on the script's name: a skin's may be bigger
            var most = Skin.MostSideOf(own);
            // The value must pass Fields.Whole and lie from LeastSize to the largest side
            // Skin.MostSideOf allows for this script's name.
            if (!ctx.HasArgument(0) || !Fields.Whole(ctx.GetArgument(0), out var side) || side < LeastSize || side > most)
            {
                throw new ScriptFail($"size(n): the picture's side in pixels, a whole number from {LeastSize} to {most}, like size(256)" +
                          $"{(most < 1024 ? "; only a skin, whose script is named skin_..., may be up to 1024" : "")}", 0);
            }

            // Only stored here; the canvas and every field are made at this side later.
            size = side;
        });

        api[(LuaValue)"grid"] = Do("grid", ctx =>
        {
            // Required, from 1 to 4096; nothing checks for a whole number, so fractions pass.
            var cells = Number(ctx, 0, "grid(n)", 1, 4096);
            grid = cells;
            // Applied at once when the page exists; otherwise Page applies it when it makes the
            // canvas.
            if (canvas is not null)
            {
                canvas.Grid = cells;
            }
        });

        // ---- a character's skin, section by section ----
        // face(part, side) draws into the window of one side of one part on a skin's page; face() is the whole page again.
        api[(LuaValue)"face"] = new LuaFunction("face", (ctx, _) =>
        {
            // Set before any argument check, so a bare face() also counts for body(...)'s ordering
            // rule.
            faced = true;
            if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type == LuaValueType.Nil)
            {
                // With no grid set, the whole-page window is size units across.
                Page().Whole(grid > 0 ? grid : size);    // the whole picture again
                return new ValueTask<int>(ctx.Return());
            }

            var sides = string.Join(", ", Skin.Faces);
            // Once body(name) has picked a non-person figure, its parts and layout replace the
            // character skin's.
            if (figure is not null)
            {
                return FigureFace(ctx, "face(part, side)", sides);
            }
            var parts = string.Join(", ", Skin.Parts);
            if (ctx.GetArgument(0).Type != LuaValueType.String || !ctx.HasArgument(1) || ctx.GetArgument(1).Type != LuaValueType.String)
            {
                throw new ScriptFail($"{"face(part, side)"}: a part of a character ({parts}) and one of its sides ({sides}), both in quotes, "
                    + "like face(\"head\", \"front\"); face() alone is the whole picture again", 0);
            }

            var part = ctx.GetArgument<string>(0);
            var side = ctx.GetArgument<string>(1);
            var p = Skin.PartNamed(part);
            var f = Skin.FaceNamed(side);
            if (p < 0)
            {
                throw new ScriptFail($"{"face(part, side)"}: \"{part}\" is not a part of a character; the parts are {parts}", 0);
            }

            if (f < 0)
            {
                throw new ScriptFail($"{"face(part, side)"}: \"{side}\" is not a side; the sides are {sides} "
                    + "(on an arm or a leg, outer and inner too)", 0);
            }

            // The skin layout is measured in units of a 64-pixel page, so the side must be a
            // multiple of 64 to scale it evenly.
            if (size % 64 != 0)
            {
                throw new ScriptFail($"{"face(part, side)"} draws on a character's skin, whose side is 64, 128, "
                    + "256 or 512 pixels: begin with size(256)", 0);
            }

            Skin.FaceAt(p, f, out var left, out var top, out var width, out var height);
            // The window is given in the 64-pixel layout and scaled by size / 64: at size 256 each
            // unit is 4 pixels, so a face 8 by 8 in the layout becomes 32 by 32.
            var at = size / 64;
            Page().Window(left * at, top * at, width * at, height * at, width);
            // The face's width and height are returned in layout units, not scaled pixels.
            return new ValueTask<int>(ctx.Return((LuaValue)width, (LuaValue)height));
        });

        api[(LuaValue)"body"] = Do("body", ctx =>
        {
            // The built-in body names, with Figures' names added once each, used by the messages
            // and the check below.
            var known = new List<string>(KitBodies.Names);
            foreach (var named in Figures.Names)
            {
                if (!known.Contains(named))
                {
                    known.Add(named);
                }
            }

            var built = string.Join(", ", known);
            // what this level's own game.lua says it has
            var said = levelBodies is null ? [] : levelBodies.Figures.ConvertAll(f => f.Name);
            // The message tail has three cases: the level's own names, a note that it declares
            // none, or nothing when there is no game.lua or it could not be read.
            var also = levelBodies is not null && levelBodies.Problem is null
                ? said.Count > 0 ? ", and this level's own are " + Words.List(said)
                : ", and this level writes none of its own (bodies { ... } in its game.lua)"
                : "";
            // The name is checked before the order rules, so a call without a name always gets the
            // list of bodies.
            if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type != LuaValueType.String)
            {
                throw new ScriptFail($"{"body(name)"}: the name of a body, in quotes, like body(\"chicken\"); the bodies are {built}{also}", 0);
            }

            var name = ctx.GetArgument<string>(0);
            if (bodied)
            {
                throw new ScriptFail("body(name) is said once, at the top: this script already paints the skin of a "
                    + (figure is not null ? figure.Name : "person"), 0);
            }

            if (faced)
            {
                throw new ScriptFail("body(name) must come before the first face(...): it says whose faces they are, "
                    + "so say it at the top, after size(...)", 0);
            }

            // The level's own body of that name is preferred over a built-in one with the same
            // name.
            var mine = levelBodies?.Figures.Find(f => f.Name == name);
            if (mine is null && !known.Contains(name))
            {
                // Suggestions also weigh the level's own names; known is rebuilt on every call, so
                // adding them here changes nothing later.
                known.AddRange(said);
                throw new ScriptFail($"{"body(name)"}: \"{name}\" is not a body the game has"
                    + $"{Words.Suggest(name, known)}; the bodies are"
                    + $" {built}{also}"
                    + $"{(levelBodies?.Problem is null ? "" : ". The level's own bodies could not be read, as its game.lua has a mistake: " + levelBodies.Problem)}", 0);
            }

            // Lookup order is the level's own, then KitPieces.Body, then Figures.Make.
            bodied = true;
            figure = mine ?? KitPieces.Body(name) ?? Figures.Make(name);
            // a person is painted with the character skin's own parts
            if (figure.Person)
            {
                // Clearing figure sends face(...) back to the character skin's layout, while
                // bodied stays true so body(...) still cannot be said again.
                figure = null;
            }
        });

        api[(LuaValue)"frames"] = new LuaFunction("frames", (ctx, _) =>
        {
            // This tests the canvas, not started, so fields may be made before frames(n), but
            // nothing may have touched the page.
            if (canvas is not null)
            {
                throw new ScriptFail("frames(n) must come before anything is drawn: right after size(...), "
                    + $"like size(64) then local frame, t = frames(16)", 0);
            }

            // a square number, so the frames make a square sheet
            if (!ctx.HasArgument(0) || !Fields.Whole(ctx.GetArgument(0), out var count) || count < 4 || count > MostFrames
                || (int)Math.Round(Math.Sqrt(count)) * (int)Math.Round(Math.Sqrt(count)) != count)
            {
                // Refuses non-whole values, counts outside 4 to 64, and any count whose rounded
                // square root squared is not the count itself, such as 10.
                throw new ScriptFail($"{"frames(n)"}: how many frames the flipbook has, a square number from 4 to {MostFrames} "
                    + $"(4, 9, 16, 25, 36, 49, 64: laid out row by row), like frames(16)", 0);
            }

            // A square count gives a whole side: 16 frames lay out 4 across.
            var across = (int)Math.Round(Math.Sqrt(count));
            // The sheet side is size times across: size 128 with frames 16 makes 512, the most
            // allowed; with frames 25 it would be 640 and is refused.
            if (size * across > MostSize)
            {
                throw new ScriptFail($"{"frames(n)"}: {count} frames of size({size}) make a sheet {size * across} pixels wide; a picture is at most "
                    + $"{MostSize}. Draw each frame at size({MostSize / across}) or smaller (size(64) with frames(16) makes 256)", 0);
            }

            // Saying the same count again is allowed; only a different count fails.
            if (framesSaid != 0 && framesSaid != count)
            {
                throw new ScriptFail($"{"frames(n)"} is said once: this script already said frames({framesSaid})", 0);
            }

            framesSaid = count;
            // Marks the script as started, so size(...) can no longer follow frames(n).
            started = true;
            // Returns the frame number and a t running from 0 to 1: with 16 frames, frame 1 gives
            // 0, frame 6 gives 5/15 and frame 16 gives 1. count is at least 4, so the divisor is
            // never zero.
            return new ValueTask<int>(ctx.Return((LuaValue)frame, (LuaValue)((frame - 1) / (double)(count - 1))));
        });

        api[(LuaValue)"seed"] = Do("seed", ctx =>
        {
            if (!ctx.HasArgument(0) || !Fields.Whole(ctx.GetArgument(0), out var n))
            {
                throw new ScriptFail("seed(n) takes a whole number, like seed(7)", 0);
            }

            // Affects only generators called after it, since each reads seed at the moment it is
            // called.
            seed = n;
        });

        api[(LuaValue)"noise"] = Fn("noise", ctx =>
        {
            // Settings refuses unknown names; the defaults are scale 4, octaves 4, gain 0.5 and
            // the current seed.
            var s = new Settings(ctx, "noise", ["scale", "octaves", "gain", "seed"], "noise { scale = 4, octaves = 4 }");
            started = true;
            return Wrap(Field.Noise(size, s.Whole("scale", 4, 1, 64), s.Whole("octaves", 4, 1, 8), s.Number("gain", 0.5, 0.1, 1),
                s.Whole("seed", seed, int.MinValue, int.MaxValue)));
        });

        api[(LuaValue)"cells"] = Fn("cells", ctx =>
        {
            var s = new Settings(ctx, "cells", ["count", "jitter", "seed"], "cells { count = 8 }");
            started = true;
            // Cells gives three fields, handed back in one table so a script names the one it
            // wants, as in cells{}.edge.
            var (dist, edge, id) = Field.Cells(size, s.Whole("count", 8, 1, 64), s.Number("jitter", 1, 0, 1),
                s.Whole("seed", seed, int.MinValue, int.MaxValue));
            return new LuaTable { ["dist"] = Wrap(dist), ["edge"] = Wrap(edge), ["id"] = Wrap(id) };
        });

        api[(LuaValue)"bricks"] = Fn("bricks", ctx =>
        {
            var s = new Settings(ctx, "bricks", ["rows", "columns", "shift", "gap", "soft", "seed"], "bricks { rows = 4, columns = 2 }");
            started = true;
            // Bricks gives a mask, an id and two more fields, which the table exposes as u and v.
            var (mask, id, along, thickness) = Field.Bricks(size, s.Whole("rows", 4, 1, 64), s.Whole("columns", 2, 1, 64),
                s.Number("shift", 0.5, 0, 1), s.Number("gap", 0.03, 0, 0.5), s.Number("soft", 0.01, 0, 0.5),
                s.Whole("seed", seed, int.MinValue, int.MaxValue));
            return new LuaTable {
                ["mask"] = Wrap(mask), ["id"] = Wrap(id), ["u"] = Wrap(along), ["v"] = Wrap(thickness),
            };
        });

        api[(LuaValue)"planks"] = Fn("planks", ctx =>
        {
            var s = new Settings(ctx, "planks", ["count", "lengths", "gap", "soft", "seed"], "planks { count = 4 }");
            started = true;
            // Planks gives a mask, an id and an along field; lengths is a whole number from 1 to
            // 16.
            var (mask, id, along) = Field.Planks(size, s.Whole("count", 4, 1, 64), s.Whole("lengths", 2, 1, 16),
                s.Number("gap", 0.015, 0, 0.5), s.Number("soft", 0.008, 0, 0.5), s.Whole("seed", seed, int.MinValue, int.MaxValue));
            return new LuaTable { ["mask"] = Wrap(mask), ["id"] = Wrap(id), ["along"] = Wrap(along) };
        });

        api[(LuaValue)"stripes"] = Fn("stripes", ctx =>
        {
            var s = new Settings(ctx, "stripes", ["count", "soft"], "stripes { count = 4 }");
            started = true;
            // count is a whole number from 1 to 128; soft is capped at 0.25 and defaults to 0.
            return Wrap(Field.Stripes(size, s.Whole("count", 4, 1, 128), s.Number("soft", 0, 0, 0.25)));
        });

        api[(LuaValue)"checker"] = Fn("checker", ctx =>
        {
            var s = new Settings(ctx, "checker", ["count"], "checker { count = 4 }");
            started = true;
            return Wrap(Field.Checker(size, s.Whole("count", 4, 1, 128)));
        });

        api[(LuaValue)"rings"] = Fn("rings", ctx =>
        {
            var s = new Settings(ctx, "rings", ["count", "wobble", "seed"], "rings { count = 6 }");
            started = true;
            // Here count may be fractional, from 0.5 to 64, unlike the whole-number counts of the
            // other generators.
            return Wrap(Field.Rings(size, s.Number("count", 6, 0.5, 64), s.Number("wobble", 0.1, 0, 1),
                s.Whole("seed", seed, int.MinValue, int.MaxValue)));
        });

        api[(LuaValue)"slope"] = Fn("slope", ctx =>
        {
            // A missing or non-string argument means "down"; any string other than the three ways
            // is refused.
            var way = ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String ? ctx.GetArgument(0).Read<string>() : "down";
            if (way is not ("down" or "across" or "out"))
            {
                throw new ScriptFail("slope(way): \"down\" (0 at the top to 1 at the bottom), \"across\" (left to right) or \"out\" (the middle to the corners), not \"" + way + "\"", 0);
            }

            started = true;
            return Wrap(Field.Slope(size, way));
        });

        api[(LuaValue)"grain"] = Fn("grain", ctx =>
        {
            var s = new Settings(ctx, "grain", ["seed", "clump"], "grain { clump = 2 }");
            started = true;
            // clump defaults to 1, from 1 to 64.
            return Wrap(Field.Grain(size, s.Whole("seed", seed, int.MinValue, int.MaxValue), s.Whole("clump", 1, 1, 64)));
        });

        api[(LuaValue)"value"] = Fn("value", ctx =>
        {
            started = true;
            // value(x) takes any number, with no range, and the field holds it as a float.
            return Wrap(new Field(size, (float)Number(ctx, 0, "value(x)")));
        });

        api[(LuaValue)"blank"] = Fn("blank", ctx =>
        {
            started = true;
            return Wrap(new Field(size));
        });

        // Reading the alpha makes the page if none exists yet, so a first call reads the freshly
        // cleared page.
        api[(LuaValue)"alpha"] = Fn("alpha", _ => Wrap(Page().Alpha()));

        // brushes: colours laid over what is there
        api[(LuaValue)"fill"] = Do("fill", ctx => Page().Fill(Colour(ctx, 0, "fill(colour)")));

        // A nil or missing mask means the whole page.
        api[(LuaValue)"paint"] = Do("paint", ctx => Page().Paint(Colour(ctx, 0, "paint(colour, mask)"), Mask(ctx, 1, "paint(colour, mask)")));

        // a field's values mapped onto a list of colours, darkest value first
        api[(LuaValue)"ramp"] = Do("ramp", ctx =>
        {
            var f = FieldArg(ctx, 0, "ramp(field, { colours }, mask)");
            if (!ctx.HasArgument(1) || !ctx.GetArgument(1).TryRead<LuaTable>(out var t))
            {
                throw new ScriptFail("ramp(field, { colours }, mask): the colours come in braces, darkest value first, like ramp(n, { \"#5A6068\", \"#9AA2AC\" })", 0);
            }

            var palette = new List<Rgba>();
            // Colours are read from index 1 up to the first nil, so anything after a gap in the
            // list is ignored.
            for (var i = 1; t[(LuaValue)i].Type != LuaValueType.Nil; i++)
            {
                palette.Add(Colour(t[(LuaValue)i], "ramp(field, { colours }, mask)"));
            }

            if (palette.Count == 0)
            {
                throw new ScriptFail("ramp(field, { colours }, mask) needs at least one colour", 0);
            }

            // The mask is read after the palette, so colour mistakes are reported first.
            Page().Ramp(f, palette, Mask(ctx, 2, "ramp(field, { colours }, mask)"));
        });

        api[(LuaValue)"shade"] = Do("shade", ctx =>
        {
            Field f = FieldArg(ctx, 0, "shade(field, amount)");
            // amount defaults to 0.3 and may be negative, from -4 to 4.
            Page().Shade(f, (float)Number(ctx, 1, "shade(field, amount)", 0.3, -4, 4));
        });

        // a light from a direction over a height field, so a surface reads as raised or sunk
        api[(LuaValue)"light"] = Do("light", ctx =>
        {
            var height = FieldArg(ctx, 0, "light(height, strength, degrees)");
            // strength defaults to 1, from -20 to 20; the direction defaults to 135 degrees, and
            // angles up to ±3600 are accepted.
            Page().Light(height, (float)Number(ctx, 1, "light(height, strength, degrees)", 1, -20, 20),
                Number(ctx, 2, "light(height, strength, degrees)", 135, -3600, 3600));
        });

        api[(LuaValue)"darken"] = Do("darken", ctx =>
        {
            Field mask = FieldArg(ctx, 0, "darken(mask, amount)");
            // amount defaults to 0.5, from 0 to 1; the mask is required.
            Page().Darken(mask, (float)Number(ctx, 1, "darken(mask, amount)", 0.5, 0, 1));
        });

        api[(LuaValue)"lighten"] = Do("lighten", ctx =>
        {
            Field mask = FieldArg(ctx, 0, "lighten(mask, amount)");
            Page().Lighten(mask, (float)Number(ctx, 1, "lighten(mask, amount)", 0.5, 0, 1));
        });

        // tinting, saturation, contrast and brightness of what is already drawn
        api[(LuaValue)"tint"] = Do("tint", ctx => Page().Tint(Colour(ctx, 0, "tint(colour, amount, mask)"),
            (float)Number(ctx, 1, "tint(colour, amount, mask)", 1, 0, 1), Mask(ctx, 2, "tint(colour, amount, mask)")));

        // saturate, contrast and brighten each need an amount from 0 to 4; none of them has a
        // default.
        api[(LuaValue)"saturate"] = Do("saturate", ctx => Page().Saturate((float)Number(ctx, 0, "saturate(amount)", 0, 4)));

        api[(LuaValue)"contrast"] = Do("contrast", ctx => Page().Contrast((float)Number(ctx, 0, "contrast(amount)", 0, 4)));

        api[(LuaValue)"brighten"] = Do("brighten", ctx => Page().Brighten((float)Number(ctx, 0, "brighten(amount)", 0, 4)));

        // clear takes no arguments and, like every brush, makes the page first if needed.
        api[(LuaValue)"clear"] = Do("clear", _ => Page().Clear());

        // The corners accept any numbers; round is optional, 0 by default, up to 4096.
        api[(LuaValue)"rect"] = Do("rect", ctx => Page().Rect(
            Number(ctx, 0, "rect(x0, y0, x1, y1, colour, round)"),
            Number(ctx, 1, "rect(x0, y0, x1, y1, colour, round)"),
            Number(ctx, 2, "rect(x0, y0, x1, y1, colour, round)"),
            Number(ctx, 3, "rect(x0, y0, x1, y1, colour, round)"),
            Colour(ctx, 4, "rect(x0, y0, x1, y1, colour, round)"),
            Number(ctx, 5, "rect(x0, y0, x1, y1, colour, round)", 0, 0, 4096)));
        api[(LuaValue)"circle"] = Do("circle", ctx =>
        {
            // A circle is drawn as an ellipse with both radii equal; the radius is required, from
            // 0 to 4096.
            var r = Number(ctx, 2, "circle(x, y, radius, colour)", 0, 4096);
            Page().Ellipse(Number(ctx, 0, "circle(x, y, radius, colour)"), Number(ctx, 1, "circle(x, y, radius, colour)"), r, r,
                Colour(ctx, 3, "circle(x, y, radius, colour)"));
        });
        api[(LuaValue)"ellipse"] = Do("ellipse", ctx => Page().Ellipse(
            Number(ctx, 0, "ellipse(x, y, across, down, colour)"), Number(ctx, 1, "ellipse(x, y, across, down, colour)"),
            Number(ctx, 2, "ellipse(x, y, across, down, colour)", 0, 4096),
            Number(ctx, 3, "ellipse(x, y, across, down, colour)", 0, 4096),
            Colour(ctx, 4, "ellipse(x, y, across, down, colour)")));
        api[(LuaValue)"ring"] = Do("ring", ctx => Page().Ring(
            Number(ctx, 0, "ring(x, y, radius, width, colour)"), Number(ctx, 1, "ring(x, y, radius, width, colour)"),
            Number(ctx, 2, "ring(x, y, radius, width, colour)", 0, 4096), Number(ctx, 3, "ring(x, y, radius, width, colour)", 0, 4096),
            Colour(ctx, 4, "ring(x, y, radius, width, colour)")));
        // Coordinates accept any numbers; the width is required, from 0 to 4096, and the colour
        // comes last.
        api[(LuaValue)"line"] = Do("line", ctx => Page().Line(
            Number(ctx, 0, "line(x0, y0, x1, y1, width, colour)"), Number(ctx, 1, "line(x0, y0, x1, y1, width, colour)"),
            Number(ctx, 2, "line(x0, y0, x1, y1, width, colour)"), Number(ctx, 3, "line(x0, y0, x1, y1, width, colour)"),
            Number(ctx, 4, "line(x0, y0, x1, y1, width, colour)", 0, 4096), Colour(ctx, 5, "line(x0, y0, x1, y1, width, colour)")));
        api[(LuaValue)"poly"] = Do("poly", ctx =>
        {
            // Corners are read from index 1 up to the first nil, and each must be a table holding
            // numbers at 1 and 2.
            if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaTable>(out var pts))
            {
                throw new ScriptFail("poly({ {x, y}, {x, y}, {x, y} ... }, colour): the corners come first, in braces", 0);
            }

            var list = new List<(double, double)>();
            for (var i = 1; pts[(LuaValue)i].Type != LuaValueType.Nil; i++)
            {
                if (!pts[(LuaValue)i].TryRead<LuaTable>(out var pt) || pt[(LuaValue)1.0].Type != LuaValueType.Number
                    || pt[(LuaValue)2.0].Type != LuaValueType.Number)
                {
                    throw new ScriptFail($"{"poly({ {x, y}, {x, y}, {x, y} ... }, colour)"}: corner {i} must be two numbers in braces, like {{ 4, 10 }}", 0);
                }

                list.Add((pt[(LuaValue)1.0].Read<double>(), pt[(LuaValue)2.0].Read<double>()));
            }

            // Fewer than three corners enclose nothing, so two or fewer are refused.
            if (list.Count < 3)
            {
                throw new ScriptFail("poly({ {x, y}, {x, y}, {x, y} ... }, colour) needs at least three corners", 0);
            }

            Page().Poly(list, Colour(ctx, 1, "poly({ {x, y}, {x, y}, {x, y} ... }, colour)"));
        });
        api[(LuaValue)"set"] = Do("set", ctx => Page().Set(
            Number(ctx, 0, "set(x, y, colour)"), Number(ctx, 1, "set(x, y, colour)"), Colour(ctx, 2, "set(x, y, colour)")));
        // a pixel's colour, written "#RRGGBB"
        api[(LuaValue)"get"] = Fn("get", ctx =>
            Hex(Page().Get(Number(ctx, 0, "get(x, y)"), Number(ctx, 1, "get(x, y)"))));
        // width defaults to 1, from 0 to 64.
        api[(LuaValue)"outline"] = Do("outline", ctx => Page().Outline(Colour(ctx, 0, "outline(colour, width)"),
            Number(ctx, 1, "outline(colour, width)", 1, 0, 64)));
        // amount defaults to 0.4, up to 2; width defaults to 1, up to 64.
        api[(LuaValue)"bevel"] = Do("bevel", ctx => Page().Bevel((float)Number(ctx, 0, "bevel(amount, width)", 0.4, 0, 2),
            Number(ctx, 1, "bevel(amount, width)", 1, 0, 64)));
        api[(LuaValue)"mirror"] = Do("mirror", ctx =>
        {
            // A missing or non-string argument means "across"; only "across" and "down" are
            // accepted.
            var way = ctx.HasArgument(0) && ctx.GetArgument(0).Type == LuaValueType.String ? ctx.GetArgument(0).Read<string>() : "across";
            if (way is not ("across" or "down"))
            {
                throw new ScriptFail("mirror(way): \"across\" (the left half copied onto the right) or \"down\" (the top onto the bottom), not \"" + way + "\"", 0);
            }

            Page().Mirror(way == "across");
        });

        api[(LuaValue)"stamp"] = Do("stamp", ctx =>
        {
            // another picture of the same level, by its name, laid from x0, y0 to x1, y1 (the whole page when not given)
            if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type != LuaValueType.String)
            {
                throw new ScriptFail("stamp(\"picture\", x0, y0, x1, y1): the name of another picture of this level comes first, in quotes", 0);
            }

            var name = ctx.GetArgument(0).Read<string>();
            // A null delegate counts as having no picture of that name.
            var other = pictures?.Invoke(name);
            // Asking for the script's own name gets a message about its own png being missing.
            if (other is null && name == own)
            {
                throw new ScriptFail($"stamp: there is no picture \"{name}\" beside this script. It lays its own picture, {name}.png, as it is and adds to it, "
                    + $"so that picture must be there first: vellevan kit add {name} brings the kit's", 0);
            }

            if (other is null)
            {
                throw new ScriptFail($"stamp: this level has no picture \"{name}\" (a picture must be drawn before another can stamp it)", 0);
            }

            // page is read only for its Grid, the default far corner; corners may reach off the
            // page, from -4096 to 4096.
            var page = Page();
            Page().Stamp(other, Number(ctx, 1, "stamp(\"picture\", x0, y0, x1, y1)", 0, -4096, 4096),
                Number(ctx, 2, "stamp(\"picture\", x0, y0, x1, y1)", 0, -4096, 4096),
                Number(ctx, 3, "stamp(\"picture\", x0, y0, x1, y1)", page.Grid, -4096, 4096),
                Number(ctx, 4, "stamp(\"picture\", x0, y0, x1, y1)", page.Grid, -4096, 4096));
        });
        // cut needs a field argument, and a number becomes a constant field.
        api[(LuaValue)"cut"] = Do("cut", ctx => Page().Cut(FieldArg(ctx, 0, "cut(mask)")));
        // Channels run from 0 to 255 and are divided down to 0..1; solid defaults to 255, so
        // rgb(255, 128, 0) gives "#ff8000".
        api[(LuaValue)"rgb"] = Fn("rgb", ctx => Hex(new Rgba(
            (float)Number(ctx, 0, "rgb(red, green, blue, solid)", 0, 255) / 255, (float)Number(ctx, 1, "rgb(red, green, blue, solid)", 0, 255) / 255,
            (float)Number(ctx, 2, "rgb(red, green, blue, solid)", 0, 255) / 255,
            (float)Number(ctx, 3, "rgb(red, green, blue, solid)", 255, 0, 255) / 255)));
        // Gives back the mixed colour as text; share defaults to 0.5, from 0 to 1.
        api[(LuaValue)"mix"] = Fn("mix", ctx => Hex(Rgba.Mix(Colour(ctx, 0, "mix(colour, colour, share)"),
            Colour(ctx, 1, "mix(colour, colour, share)"), (float)Number(ctx, 2, "mix(colour, colour, share)", 0.5, 0, 1))));

        api[(LuaValue)"relief"] = Do("relief", ctx =>
        {
            // A missing or nil form gets its own message before depth is read.
            if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type == LuaValueType.Nil)
            {
                throw new ScriptFail("relief(form, depth): the form comes first: a field, or what bricks, planks or cells give, "
                    + $"like relief(bricks {{ rows = 4 }}, 0.8); or \"auto\" for heights read from the picture itself", 0);
            }

            LuaValue form = ctx.GetArgument(0);
            var depth = (float)Number(ctx, 1, "relief(form, depth)", 0.5, 0, 1);
            // "auto" is tested before Form, which would refuse any string.
            if (form.Type == LuaValueType.String && form.Read<string>() == "auto")
            {
                // heights read from the picture's own colours
                Page().ReliefFromPicture(depth);
            }
            else
            {
                var f = Form(form, "relief(form, depth)");
                Page().Relief(f, depth);
            }
        });

        // raise and sink both write Raise, so the last call wins; sink stores its amount negated,
        // giving 0 to -1.
        api[(LuaValue)"raise"] = Do("raise", ctx => Page().Raise = Number(ctx, 0, "raise(amount)", 0, 1));
        api[(LuaValue)"sink"] = Do("sink", ctx => Page().Raise = -Number(ctx, 0, "sink(amount)", 0, 1));
        api[(LuaValue)"rough"] = Do("rough", ctx =>
        {
            // rough is relief with a smaller default depth of 0.15, and it takes only a field or
            // number, not a bricks or cells table.
            var f = FieldArg(ctx, 0, "rough(field, amount)");
            Page().Relief(f, (float)Number(ctx, 1, "rough(field, amount)", 0.15, 0, 1));
        });
        // The shine value is required, from 0 to 1; the mask is optional.
        api[(LuaValue)"shine"] = Do("shine", ctx => Page().Shine((float)Number(ctx, 0, "shine(value, mask)", 0, 1),
            Mask(ctx, 1, "shine(value, mask)")));
        api[(LuaValue)"metal"] = Do("metal", ctx => Page().Metal(Mask(ctx, 0, "metal(mask)")));

        FieldLanguage();

        // Every global name, used to suggest close spellings when a script misspells one.
        var known = new List<string>();
        foreach (var e in api)
        {
            known.Add(e.Key.Read<string>());
        }

        var meta = new LuaTable();
        // Lua calls this only for names the environment does not hold; __newindex keeps api names
        // out of it, so every api name is served from here.
        meta[(LuaValue)"__index"] = new LuaFunction("index", (ctx, _) =>
        {
            LuaValue key = ctx.GetArgument(1);
            LuaValue found = api[key];
            if (found.Type != LuaValueType.Nil)
            {
                return new ValueTask<int>(ctx.Return(found));
            }

            // An unknown name gets close spellings when Words.Suggest finds any, and otherwise the
            // whole list of Names.
            var name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
            var mistake = Words.Suggest(name, known);
            throw new ScriptFail(mistake.Length > 0
                ? "unknown name '" + name + "'" + mistake
                : "unknown name '" + name + "': it is not part of the drawing language and nothing was given that name "
                  + "before this line. A drawing can call " + Words.List(Names), 0);
        });
        // a script cannot replace a name of the drawing language
        meta[(LuaValue)"__newindex"] = new LuaFunction("newindex", (ctx, _) =>
        {
            // Fires only for a key the environment lacks: any api name is refused, and any other
            // is stored on the environment.
            LuaValue key = ctx.GetArgument(1);
            if (api[key].Type != LuaValueType.Nil)
            {
                throw new ScriptFail($"'{key}' is part of the drawing language and cannot be replaced: give your own variable another name", 0);
            }

            ctx.GetArgument<LuaTable>(0)[key] = ctx.GetArgument(2);
            return new ValueTask<int>(ctx.Return());
        });
        // With __metatable set, getmetatable returns "locked" and setmetatable fails, so a script
        // cannot remove these rules.
        meta[(LuaValue)"__metatable"] = (LuaValue)"locked";
        // Set on the script's environment, so every global lookup and assignment passes through
        // meta.
        script.L.Environment.Metatable = meta;
    }

    /// <summary>
    /// The face(part, side) path for a body other than a person: the same checks as the character
    /// skin, but against the figure's own parts and layout side.
    /// </summary>
    private ValueTask<int> FigureFace(LuaFunctionExecutionContext ctx, string call, string sides)
    {
        // every part's name, once
        var parts = new List<string>();
        // Part names can repeat across parts, so each name is listed once.
        foreach (FigurePart p in figure.Parts)
        {
            if (!parts.Contains(p.Name))
            {
                parts.Add(p.Name);
            }
        }

        var built = string.Join(", ", parts);
        if (ctx.GetArgument(0).Type != LuaValueType.String || !ctx.HasArgument(1) || ctx.GetArgument(1).Type != LuaValueType.String)
        {
            throw new ScriptFail($"{call}: a part of a {figure.Name} ({built}) and one of its sides ({sides}), "
                      + $"both in quotes, like face(\"{parts[0]}\", \"front\"); face() alone is the whole picture again", 0);
        }

        var name = ctx.GetArgument<string>(0);
        var side = ctx.GetArgument<string>(1);
        var part = figure.PartNamed(name);
        var f = Skin.FaceNamed(side);
        if (part < 0)
        {
            throw new ScriptFail($"{call}: \"{name}\" is not a part of a {figure.Name}{Words.Suggest(name, parts)}; its parts are {built}", 0);
        }

        var drawn = figure.Parts[part].Skin;        // a part drawn like another is painted through that one
        // A part that borrows another's skin cannot be painted itself; the message names the part
        // to paint instead.
        if (drawn != part)
        {
            throw new ScriptFail($"{call}: \"{name}\" is drawn like \"{figure.Parts[drawn].Name}\": paint {figure.Parts[drawn].Name}", 0);
        }

        // outer and inner are sides only of a part that a twin is drawn through; the pattern binds
        // before &&, so the test reads !paired && (side is outer or inner).
        var paired = figure.Parts.Exists(p => p.Twin && p.Skin == part);
        if (f < 0 || !paired && side is "outer" or "inner")
        {
            throw new ScriptFail($"{call}: \"{side}\" is not a side of a {figure.Name}'s {name}; the sides are {sides}{(paired ? ", and outer and inner, as it is one of a pair" : "")}", 0);
        }

        // The figure's layout is measured in units of figure.Side, so size must be a whole
        // multiple of it; the message suggests eight times the side, at most 1024.
        if (size % figure.Side != 0)
        {
            throw new ScriptFail($"{call} draws on a {figure.Name}'s skin, whose side is {figure.Side}, {figure.Side * 2}, "
                      + $"{figure.Side * 4} or {figure.Side * 8} pixels: begin with size({Math.Min(1024, figure.Side * 8)})", 0);
        }

        figure.FaceAt(part, f, out var left, out var top, out var width, out var height);
        // Scales the layout window to pixels: a figure side of 32 on a page of 128 makes each unit
        // 4 pixels.
        var at = size / figure.Side;
        Page().Window(left * at, top * at, width * at, height * at, width);
        return new ValueTask<int>(ctx.Return((LuaValue)width, (LuaValue)height));
    }

    /// <summary>A field's methods and its arithmetic.</summary>
    private void FieldLanguage()
    {
        // a method checks it was called with a colon, then works on the field it was called on
        LuaFunction Method(string name, string example, Func<LuaFunctionExecutionContext, Field, LuaValue> body)
            => new(name, (ctx, _) =>
            {
                // A colon call puts the field in argument 0, so each method's own arguments start
                // at index 1 in the bodies below.
                if (!ctx.HasArgument(0) || !ctx.GetArgument(0).TryRead<LuaField>(out LuaField self))
                {
                    throw new ScriptFail($"{name} is a field's: call it with a colon, like {example}", 0);
                }

                LuaValue result = body(ctx, self.F);
                return new ValueTask<int>(result.Type == LuaValueType.Nil ? ctx.Return() : ctx.Return(result));
            });

        var methods = new Dictionary<string, LuaValue>
        {
            ["mix"] = Method("mix", "a:mix(b, 0.5)", (ctx, f) =>
            {
                // share may be a field or a number, and defaults to a constant 0.5.
                Field other = FieldArg(ctx, 1, "a:mix(b, share)");
                Field share = ctx.HasArgument(2) ? FieldOf(ctx.GetArgument(2), "a:mix(b, share)") : new Field(size, 0.5f);
                var page = new Field(size);
                for (var i = 0; i < page.V.Length; i++)
                {
                    // A linear blend with share clamped to 0..1 per pixel: f 0.2, other 1 and
                    // share 0.5 give 0.6.
                    page.V[i] = f.V[i] + (other.V[i] - f.V[i]) * Math.Clamp(share.V[i], 0, 1);
                }
                return Wrap(page);
            }),
            ["min"] = Method("min", "a:min(b)", (ctx, f) => Wrap(f.With(FieldArg(ctx, 1, "a:min(b)"), Math.Min))),
            ["max"] = Method("max", "a:max(b)", (ctx, f) => Wrap(f.With(FieldArg(ctx, 1, "a:max(b)"), Math.Max))),
            ["pow"] = Method("pow", "a:pow(2)", (ctx, f) =>
            {
                // Negative values become 0 before the power, so a fractional exponent never yields
                // NaN; p runs from 0.01 to 100.
                var p = (float)Number(ctx, 1, "a:pow(n)", 0.01, 100);
                return Wrap(f.Map(v => (float)Math.Pow(Math.Max(0, v), p)));
            }),
            ["invert"] = Method("invert", "a:invert()", (_, f) => Wrap(f.Map(v => 1 - v))),
            ["clamp"] = Method("clamp", "a:clamp(0, 1)", (ctx, f) =>
            {
                // The bounds default to 0 and 1, and a reversed pair is swapped by the Min and Max
                // below.
                var lo = (float)Number(ctx, 1, "a:clamp(lo, hi)", 0, -1e6, 1e6);
                var hi = (float)Number(ctx, 2, "a:clamp(lo, hi)", 1, -1e6, 1e6);
                return Wrap(f.Map(v => Math.Clamp(v, Math.Min(lo, hi), Math.Max(lo, hi))));
            }),
            ["smooth"] = Method("smooth", "a:smooth(0.4, 0.6)", (ctx, f) =>
                Wrap(f.Smooth((float)Number(ctx, 1, "a:smooth(from, to)", -1e6, 1e6), (float)Number(ctx, 2, "a:smooth(from, to)", -1e6, 1e6)))),
            ["levels"] = Method("levels", "a:levels(0.2, 0.8)", (ctx, f) =>
                Wrap(f.Levels((float)Number(ctx, 1, "a:levels(lo, hi)", -1e6, 1e6), (float)Number(ctx, 2, "a:levels(lo, hi)", -1e6, 1e6)))),
            ["blur"] = Method("blur", "a:blur(0.02)", (ctx, f) => Wrap(f.Blur(Number(ctx, 1, "a:blur(radius)", 0, 0.5)))),
            ["warp"] = Method("warp", "a:warp(noise{}, 0.05)", (ctx, f) => Wrap(f.Warp(
                FieldArg(ctx, 1, "a:warp(by, amount)"), Number(ctx, 2, "a:warp(by, amount)", 0.05, -1, 1)))),
            ["tile"] = Method("tile", "a:tile(2, 1)", (ctx, f) => Wrap(f.Repeat(
                Number(ctx, 1, "a:tile(across, down)", 0.01, 64), Number(ctx, 2, "a:tile(across, down)", 0.01, 64)))),
            ["turn"] = Method("turn", "a:turn()", (_, f) => Wrap(f.Turn())),
            ["get"] = Method("get", "a:get(x, y)", (ctx, f) =>
            {
                // Page is made if needed, because the grid lives on the canvas.
                Canvas page = Page();
                var grid = f.N / page.Grid;     // the coordinates are in the canvas's grid; a field's pixels are at its own side
                // With a 128-pixel field and grid 16, each cell is 8 pixels, so a:get(3, 2) reads
                // pixel (24, 16); the 1e-6 keeps a product like 23.9999 from landing a whole pixel
                // short.
                return (LuaValue)(double)f.At((int)Math.Floor(Number(ctx, 1, "a:get(x, y)") * grid + 1e-6),
                    (int)Math.Floor(Number(ctx, 2, "a:get(x, y)") * grid + 1e-6));
            }),
            // sets the value over every pixel of the field under one cell of the grid
            ["set"] = Method("set", "a:set(x, y, 0.5)", (ctx, f) =>
            {
                Canvas page = Page();
                var grid = f.N / page.Grid;     // the coordinates are in the canvas's grid; a field's pixels are at its own side
                var x = Number(ctx, 1, "a:set(x, y, value)");
                var y = Number(ctx, 2, "a:set(x, y, value)");
                var value = (float)Number(ctx, 3, "a:set(x, y, value)");
                // The cell spans l to r across and t to b down, with at least one pixel each way:
                // at 8 pixels per cell, x 3 covers pixels 24 to 31, and a grid finer than the
                // field still covers one pixel.
                var (l, t) = ((int)Math.Floor(x * grid + 1e-6), (int)Math.Floor(y * grid + 1e-6));
                var (r, b) = (Math.Max(l + 1, (int)Math.Floor((x + 1) * grid + 1e-6)), Math.Max(t + 1, (int)Math.Floor((y + 1) * grid + 1e-6)));
                // The span is clipped to the field, so a cell partly or wholly off the page
                // changes only what lies on it.
                for (var py = Math.Max(0, t); py < Math.Min(f.N, b); py++)
                {
                    for (var px = Math.Max(0, l); px < Math.Min(f.N, r); px++)
                    {
                        // Writes into f itself, so the field changes in place and every Lua value
                        // holding this userdata sees it, unlike mix, which builds a new field.
                        f.V[py * f.N + px] = value;
                    }
                }

                return LuaValue.Nil;
            }),
        };
        // Only the names in methods answer; anything else, including a misspelling, fails with
        // suggestions drawn from FieldMethods.
        fieldMeta[(LuaValue)"__index"] = new LuaFunction("index", (ctx, _) =>
        {
            LuaValue key = ctx.GetArgument(1);
            if (key.Type == LuaValueType.String && methods.TryGetValue(key.Read<string>(), out LuaValue found))
            {
                return new ValueTask<int>(ctx.Return(found));
            }

            var name = key.Type == LuaValueType.String ? key.Read<string>() : Fields.Show(key);
            throw new ScriptFail($"a field has no '{name}'{Words.Suggest(name, FieldMethods)}. A field can: {Words.List(FieldMethods)}, and + - * / "
                      + "with another field or a number", 0);
        });

        LuaFunction Arith(string name, string sign, Func<float, float, float> f)
            => new(name, (ctx, _) =>
            {
                // Lua calls these when either operand is a field, so a number on either side
                // becomes a constant field: 2 - a gives 2 minus each value.
                Field a = FieldOf(ctx.GetArgument(0), $"field {sign} field");
                Field b = FieldOf(ctx.GetArgument(1), $"field {sign} field");
                return new ValueTask<int>(ctx.Return(Wrap(a.With(b, f))));
            });
        fieldMeta[(LuaValue)"__add"] = Arith("add", "+", (a, b) => a + b);
        fieldMeta[(LuaValue)"__sub"] = Arith("sub", "-", (a, b) => a - b);
        fieldMeta[(LuaValue)"__mul"] = Arith("mul", "*", (a, b) => a * b);
        // A zero divisor gives 0 at that pixel instead of infinity or NaN.
        fieldMeta[(LuaValue)"__div"] = Arith("div", "/", (a, b) => b == 0 ? 0 : a / b);
        fieldMeta[(LuaValue)"__unm"] = new LuaFunction("unm", (ctx, _) =>
        {
            // Negates each value into a new field through Map.
            Field f = FieldOf(ctx.GetArgument(0), "-field");
            return new ValueTask<int>(ctx.Return(Wrap(f.Map(v => -v))));
        });
        // Locks the field metatable the same way the environment's is locked.
        fieldMeta[(LuaValue)"__metatable"] = (LuaValue)"locked";
    }

    /// <summary>A field as a script holds it.</summary>
    private sealed class LuaField : ILuaUserData
    {
        /// <summary>
        /// The wrapped field; every Lua value holding this userdata shares the same object.
        /// </summary>
        public Field F;
        /// <summary>
        /// Set by Wrap to the shared fieldMeta.
        /// </summary>
        public LuaTable Metatable { get; set; }
    }

    /// <summary>A generator's settings, given in braces and nowhere else, and every mistake in them answered with what they mean.</summary>
    private sealed class Settings
    {
        private readonly string call;
        /// <summary>
        /// Holds only names found in allowed, each with its raw value; types and ranges are checked
        /// later, when a generator asks for the setting.
        /// </summary>
        private readonly Dictionary<string, LuaValue> named = new();
        public Settings(LuaFunctionExecutionContext ctx, string call, string[] allowed, string example)
        {
            this.call = call;
            // No argument, or nil, leaves named empty, so every setting takes its fallback.
            if (!ctx.HasArgument(0) || ctx.GetArgument(0).Type == LuaValueType.Nil)
            {
                return;
            }

            if (!ctx.GetArgument(0).TryRead<LuaTable>(out LuaTable braces))
            {
                throw new ScriptFail($"{call} takes its settings in braces, like {example}, not {Show(ctx.GetArgument(0))}", 0);
            }

            // Every key is checked at once, so a misspelt setting fails even if the generator
            // never asks for it.
            foreach (KeyValuePair<LuaValue, LuaValue> pair in braces)
            {
                // Positional entries, as in noise{4}, have number keys and are refused.
                if (pair.Key.Type != LuaValueType.String)
                {
                    throw new ScriptFail(call + " takes named settings, like " + example, 0);
                }

                var name = pair.Key.Read<string>();
                if (Array.IndexOf(allowed, name) < 0)
                {
                    throw new ScriptFail($"{call}: unknown setting '{name}'{Words.Suggest(name, allowed)}. Its settings are {Words.List(allowed)}, like {example}", 0);
                }

                named[name] = pair.Value;
            }
        }

        /// <summary>
        /// A setting left out gives its fallback unchecked; one that is given must be a number in
        /// range, and NaN fails the test.
        /// </summary>
        public double Number(string name, double fallback, double min, double max)
        {
            if (!named.TryGetValue(name, out LuaValue value))
            {
                return fallback;
            }

            if (value.Type != LuaValueType.Number || !(value.Read<double>() >= min && value.Read<double>() <= max))
            {
                throw new ScriptFail($"{call}: {name} must be a number from {Fields.Show(min)} to {Fields.Show(max)}, not {Show(value)}", 0);
            }

            return value.Read<double>();
        }

        /// <summary>
        /// Works as Number does, but the value must pass Fields.Whole and lie from min to max; the
        /// generators pass int.MinValue to int.MaxValue for seeds.
        /// </summary>
        public int Whole(string name, int fallback, int min, int max)
        {
            if (!named.TryGetValue(name, out LuaValue value))
            {
                return fallback;
            }

            return !Fields.Whole(value, out var n) || n < min || n > max
                ? throw new ScriptFail($"{call}: {name} must be a whole number from {min} to {max}, not {Show(value)}", 0)
                : n;
        }
    }
}
