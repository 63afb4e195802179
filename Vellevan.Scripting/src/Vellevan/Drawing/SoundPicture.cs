using System;
using Vellevan.Core;

namespace Vellevan.Drawing;

/// <summary>Pictures of sounds, for a script that cannot hear: the frequencies heard at each instant of the sound.</summary>
public static class SoundPicture
{
    /// <summary>
    /// Picture size in pixels; the RGBA buffer holds Width * Height * 4 bytes, so 640 x 200 takes
    /// 512000.
    /// </summary>
    public const int Width = 640, Height = 200;

    /// <summary>The frequencies pictured, lowest and highest, in hertz.</summary>
    public const double Lowest = 40, Highest = 16000;

    /// <summary>
    /// Samples per transform, a power of two; bin k is k * Hz / Size hertz, about 15.6 Hz apart at
    /// 32000 Hz.
    /// </summary>
    private const int Size = 2048;

    /// <summary>
    /// The sample rate the bins are reckoned at; samples at another rate would be pictured at the
    /// wrong heights.
    /// </summary>
    private const double Hz = 32000;

    /// <summary>Darkness to light: silence is a space, and the loudest sound the last mark.</summary>
    public const string Marks = " .:-=+*#%@";

    /// <summary>The frequencies in the samples at every instant, a column each, lowest at the bottom.  A Hann window keeps each column from spilling into its neighbours.</summary>
    public static Picture Of(float[] samples)
    {
        Picture picture = new(Width, Height);
        double[] re = new double[Size], im = new double[Size];
        double[] window = new double[Size];
        // The Hann window runs over the whole frame, zero at both ends and one in the middle.
        for (int i = 0; i < Size; i++) window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Size - 1));
        // rows are spaced evenly on a logarithmic scale from the lowest frequency to the highest
        int[] first = new int[Height], last = new int[Height];
        for (int row = 0; row < Height; row++)
        {
            double low = Lowest * Math.Pow(Highest / Lowest, row / (double)Height);
            double high = Lowest * Math.Pow(Highest / Lowest, (row + 1.0) / Height);
            // Bin 0 is the steady offset, so no row may start below bin 1; at the bottom, 40 Hz *
            // 2048 / 32000 is bin 1.
            first[row] = Math.Max(1, (int)Math.Floor(low * Size / Hz));
            // Capped below the Nyquist bin and never under first, so every row has at least one
            // bin even where rows are narrower than a bin.
            last[row] = Math.Max(first[row], Math.Min(Size / 2 - 1, (int)Math.Ceiling(high * Size / Hz)));
        }
        for (int x = 0; x < Width; x++)
        {
            // Each column is centred on its share of the sound; column 0 of 640 over 64000 samples
            // sits at sample 50.
            long at = samples.Length <= 1 ? 0 : (long)((x + 0.5) / Width * samples.Length);
            for (int i = 0; i < Size; i++)
            {
                long p = at - Size / 2 + i;
                // Samples before the start or past the end count as silence, so the first and last
                // columns are only half filled.
                re[i] = p >= 0 && p < samples.Length ? samples[p] * window[i] : 0;
                im[i] = 0;
            }
            Synth.Fft(re, im);
            for (int row = 0; row < Height; row++)
            {
                double power = 0;
                // Takes the loudest bin in the row, not the sum, so wide high rows are not made
                // brighter by their width.
                for (int k = first[row]; k <= last[row]; k++) power = Math.Max(power, re[k] * re[k] + im[k] * im[k]);
                // Divides twice by Size / 4, the windowed amplitude of a full-scale sine, so such
                // a sine reads near 0 dB; 1e-12 keeps the log finite on silence.
                double db = 10 * Math.Log10(power / (Size / 4.0) / (Size / 4.0) + 1e-12);
                double s = Math.Max(0, Math.Min(1, (db + 66) / 66));                     // -66 dB is the floor
                // Row 0 is the lowest frequency, so it is written to the bottom line of the
                // picture.
                int o = ((Height - 1 - row) * Width + x) * 4;
                picture.Rgba[o] = (byte)(14 + 241 * s);
                picture.Rgba[o + 1] = (byte)(14 + 200 * s * s);
                picture.Rgba[o + 2] = (byte)(22 + 80 * s * s * s);
                picture.Rgba[o + 3] = 255;
            }
        }
        // ruled lines at 100, 1000 and 10000 hertz
        foreach (double hz in new[] { 100.0, 1000.0, 10000.0 })
        {
            // The same log scale as the rows: 1000 Hz lands at row 200 * ln(25) / ln(400), about
            // 107.
            int row = (int)(Math.Log(hz / Lowest) / Math.Log(Highest / Lowest) * Height);
            if (row < 0 || row >= Height) continue;
            for (int x = 0; x < Width; x += 4)
            {
                int o = ((Height - 1 - row) * Width + x) * 4;
                // Max keeps bright sound showing through the dashed lines, which only lift dark
                // pixels.
                picture.Rgba[o] = Math.Max(picture.Rgba[o], (byte)70);
                picture.Rgba[o + 1] = Math.Max(picture.Rgba[o + 1], (byte)74);
                picture.Rgba[o + 2] = Math.Max(picture.Rgba[o + 2], (byte)96);
            }
        }
        return picture;
    }

    /// <summary>How loud the sound is over its time: so many parts from the start to the end, a mark each, standing in a row.  A line a test parses well enough to compare.</summary>
    public static string Loudness(float[] samples, int parts = 24)
    {
        double[] loud = new double[parts];
        double max = 0;
        for (int i = 0; i < parts; i++)
        {
            // Each part holds at least one sample, so the division below never divides by zero,
            // even when there are fewer samples than parts.
            long from = (long)samples.Length * i / parts, to = Math.Max(from + 1, (long)samples.Length * (i + 1) / parts);
            double sum = 0;
            // With an empty sound this adds nothing, and every part stays silent.
            for (long p = from; p < to && p < samples.Length; p++) sum += (double)samples[p] * samples[p];
            // Root mean square of the part.
            loud[i] = Math.Sqrt(sum / (to - from));
            max = Math.Max(max, loud[i]);
        }
        var text = new System.Text.StringBuilder(parts);
        // Marks are scaled to the loudest part, so the line shows shape, not level; an all-silent
        // sound gives all spaces.
        for (int i = 0; i < parts; i++) text.Append(max <= 0 ? ' ' : Marks[Math.Min(Marks.Length - 1, (int)(loud[i] / max * (Marks.Length - 1) + 0.5))]);
        return text.ToString();
    }
}
