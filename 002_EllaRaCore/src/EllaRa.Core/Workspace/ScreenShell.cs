namespace EllaRa.Core.Workspace;

/// <summary>
/// The shape of the main screen, and the arithmetic that keeps it inside
/// the display.
/// </summary>
public static class ScreenShell
{
    /// <summary>
    /// The wide screen's shape, width over height: 16:10.
    /// </summary>
    public const double Ratio = 1.6;

    /// <summary>
    /// What the screen gives back outside the width the window asked for:
    /// one 8 pt margin each side.
    /// </summary>
    public const double SidePad = 16d;

    /// <summary>
    /// Portrait - width over height - for the screens that grow taller than
    /// the 16:10 block through <see cref="Grow"/>.
    /// </summary>
    public const double TallRatio = 4d / 3d;

    /// <summary>
    /// The room every tile screen keeps beside its scrolling content.
    /// </summary>
    public const double ContentInset = 24d;

    /// <summary>
    /// Fits a window to the display it is about to occupy.
    ///
    /// <paramref name="available"/> is the width the display can give.
    /// <paramref name="ceiling"/> is as much of the height the caller will
    /// use. Either argument, or <paramref name="ratio"/>, may be zero,
    /// negative or non-finite and still gets an answer: the width falls back
    /// to the screen's floor, the ceiling to no limit at all, and a bad ratio
    /// to the screen's own shape.
    ///
    /// <paramref name="ratio"/> is width over height, so 1.6 is the wide
    /// screen and about 1.33 the portrait screens.
    /// </summary>
    public static (double Width, double Height) Fit(double available, double ceiling, double ratio = Ratio)
    {
        // An unusable ratio would divide to zero or a negative window.
        // Fall back to the screen's own shape rather than to a ratio it never had.
        if (ratio <= 0 || double.IsNaN(ratio) || double.IsInfinity(ratio))
            ratio = Ratio;

        double width  = Sane(available, 280d);
        double height = width / ratio;

        // A height past the ceiling is cut to it, and the width follows so
        // the shape stays the same.
        double cap = Sane(ceiling, double.MaxValue);
        if (height > cap)
        {
            height = cap;
            width  = height * ratio;
        }

        return (width, height);
    }

    /// <summary>
    /// A screen whose content is the reason the window is its height. It
    /// keeps the <see cref="Fit"/> width and grows the height towards the
    /// portrait shape as far as the ceiling allows.
    /// </summary>
    public static (double Width, double Height) Grow(double available, double ceiling)
    {
        double width = Sane(available, 280d);

        // No ceiling to measure against: the screen's own 16:10 shape.
        double free = width / Ratio;
        double portrait = width / TallRatio;
        if (double.IsNaN(ceiling) || double.IsInfinity(ceiling) || ceiling <= 0d)
            return (width, free);

        // Less room than the 16:10 block needs: fit the block to the ceiling.
        if (ceiling < free)
            return Fit(width, ceiling);

        // Room to grow: portrait, as far as the ceiling holds.
        return (width, Math.Min(portrait, ceiling));
    }

    /// <summary>
    /// The measurements for a compact or a roomy screen.
    /// </summary>
    public static ScreenMetrics Metrics(bool compact) => compact ? Compact : Roomy;

    /// <summary>
    /// The nav bar and the status line, at a screen's metrics - the two
    /// bands that are not the tile grid.
    /// </summary>
    public static double ChromeHeight(ScreenMetrics metrics) => metrics.ChromeButton + 7d;

    public static double StatusHeight(ScreenMetrics metrics) => metrics.ChromeFont + 12d;

    /// <summary>
    /// One tile row, icon and name, at a screen's metrics - what
    /// <see cref="TileRowsThatFit"/> divides the free height by.
    /// </summary>
    public static double TileHeight(ScreenMetrics metrics) =>
        metrics.TileIcon + 4d + metrics.NameHeight + metrics.TileMargin * 2d;

    /// <summary>
    /// How many full tile rows a screen of this height can show, at these
    /// metrics. 0 when there is no room for one.
    /// </summary>
    public static int TileRowsThatFit(double screenWidth, double screenHeight, ScreenMetrics metrics)
    {
        double free = screenHeight - ChromeHeight(metrics) - StatusHeight(metrics) - 12d;
        double row = TileHeight(metrics);
        return row <= 0 || free <= 0 ? 0 : (int)(free / row);
    }

    /// <summary>
    /// How many tile columns a screen's width holds, at these metrics.
    /// </summary>
    public static int TileColumnsThatFit(double screenWidth, ScreenMetrics metrics)
    {
        double inner = screenWidth - ContentInset;
        double width = metrics.TileWidth + metrics.TileMargin * 2d;
        return width <= 0 || inner <= 0 ? 0 : (int)(inner / width);
    }

    /// <summary>
    /// The value itself when it is a positive finite number, otherwise the fallback.
    /// </summary>
    static double Sane(double value, double fallback) =>
        double.IsNaN(value) || double.IsInfinity(value) || value <= 0d ? fallback : value;

    public static readonly ScreenMetrics Roomy =
        new(76d, 32d, 5d, 30d, 11d, 15d, 16d, 12.5, 10.5, 26d, 10.5, 320d);

    public static readonly ScreenMetrics Compact =
        new(60d, 20d, 4d, 24d, 9.5, 12d, 14d, 11d, 9.5, 22d, 9.5, 96d);

    /// <summary>
    /// The sizes a screen's tiles, rows and chrome are drawn at, in points.
    /// </summary>
    public readonly record struct ScreenMetrics(
        double TileWidth,
        double TileIcon,
        double TileMargin,
        double NameHeight,
        double NameFont,
        double NameLine,
        double RowIcon,
        double RowFont,
        double RowSubFont,
        double ChromeButton,
        double ChromeFont,
        double NoteWidth);
}
