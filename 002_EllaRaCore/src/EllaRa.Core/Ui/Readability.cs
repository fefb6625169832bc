using System;
using System.Collections.Generic;

namespace EllaRa.Core.Ui;

/// <summary>Headless helpers for reading icon parts on animated Grok fills.</summary>
public static class Readability
{
    /// <summary>sRGB channel to linear light (WCAG 2.x relative luminance).</summary>
    public static double Luminance(byte r, byte g, byte b) =>
        0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);

    static double Channel(byte value)
    {
        double c = value / 255d;
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>WCAG contrast ratio between two relative luminances, 1 to 21.</summary>
    public static double Contrast(double first, double second)
    {
        double bright = Math.Max(first, second),
               dark = Math.Min(first, second);
        return (bright + 0.05) / (dark + 0.05);
    }

    static double ColumnContrast(
        ReadOnlySpan<double> column, double background)
    {
        // The ink is the pixel furthest from the background, lighter or
        // darker.
        double ink = background;
        foreach (var luminance in column)
            if (Math.Abs(luminance - background)
                > Math.Abs(ink - background))
                ink = luminance;
        return Contrast(ink, background);
    }

    /// <summary>Per-column contrast of a straight BGRA pixel buffer, judged against
    /// the median of its opaque pixels. Columns with no opaque pixel read as
    /// a contrast of 1 rather than an error, so a transparent margin shows
    /// up as failure instead of vanishing from the result.</summary>
    /// <remarks>Straight alpha is the precondition, not a by-product: a
    /// premultiplied buffer carries energy in its transparent pixels and
    /// reads near-black everywhere, so callers must unpremultiply first.</remarks>
    public static double[] ColumnContrasts(
        ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        var luminance = new double[width * height];
        var opaque = new bool[width * height];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int offset = y * stride + x * 4;
            int index = y * width + x;
            if (pixels[offset + 3] != 255) continue;
            opaque[index] = true;
            luminance[index] = Luminance(pixels[offset + 2],
                                         pixels[offset + 1],
                                         pixels[offset]);
        }

        var seen = new List<double>(width * height);
        for (int i = 0; i < luminance.Length; i++)
            if (opaque[i]) seen.Add(luminance[i]);
        if (seen.Count == 0)
            return new double[width];
        seen.Sort();
        double background = seen[seen.Count / 2];

        var result = new double[width];
        var column = new List<double>(height);
        for (int x = 0; x < width; x++)
        {
            column.Clear();
            for (int y = 0; y < height; y++)
            {
                int index = y * width + x;
                if (opaque[index]) column.Add(luminance[index]);
            }
            result[x] = column.Count == 0
                ? 1
                : ColumnContrast(System.Runtime.InteropServices.CollectionsMarshal
                    .AsSpan(column), background);
        }
        return result;
    }

    /// <summary>Result of a scan: how many ink columns were compared, the
    /// column with the lowest contrast and that contrast, and the column
    /// with the lowest contrast ratio to the reference and that ratio.</summary>
    public readonly record struct InkScan(
        int Columns, int WeakestColumn, double Contrast,
        int DimmestColumn, double Ratio);

    /// <summary>Compares ink (the columns a reference frame shows at or
    /// above [ink]) between a safe fill and an animated one, reporting
    /// both the weakest column and the worst RELATIVE loss. Returns null
    /// when no column counts as ink.
    ///
    /// The relative ratio says whether the ink dimmed at all; a light fill
    /// can hide that behind a high absolute number. Both are reported
    /// because either alone is easy to satisfy.</summary>
    public static InkScan? Scan(
        double[] reference, double[] candidate, double ink)
    {
        if (reference.Length != candidate.Length)
            throw new ArgumentException(
                $"两张图宽度不一样:{reference.Length} vs {candidate.Length}",
                nameof(candidate));
        int columns = 0,
            weakest = -1,
            dimmest = -1;
        double minimum = double.MaxValue,
               maximum = double.MaxValue;
        for (int x = 0; x < reference.Length; x++)
        {
            if (reference[x] < ink) continue;
            columns++;
            if (candidate[x] < minimum)
            {
                minimum = candidate[x];
                weakest = x;
            }
            double ratio = candidate[x] / reference[x];
            if (ratio < maximum)
            {
                maximum = ratio;
                dimmest = x;
            }
        }
        return columns == 0
            ? null
            : new InkScan(columns, weakest, minimum, dimmest, maximum);
    }
}
