/*
 * Holds the layout constants and heading rules for the reading view. Heading sizes are ratios of a
 * fixed size table to the 17-point body, so they scale with whatever body size the caller passes
 * in.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// 阅读视图的排版常量与标题字号规则。
/// </summary>
public static class ReadingLayout
{
    public const double MacBody = 17;
    public const double ListMarkerSlot = 22;
    public const double BulletMarkerSlot = 12;
    public const double ListMarkerGap = 6;
    public const double ListItemGap = 6;
    public const string BulletMarker = "•";
    public const double QuoteBarWidth = 3;
    public const double QuoteBarOpacity = 0.55;
    public const double QuoteTextIndent = 12;

    private static readonly double[] MacHeadings = { 22, 19, 17 };

    public static double HeadingScale(int level)
    {
        if (level < 1 || level > MacHeadings.Length)
        {
            return 1;
        }

        // Example: level 1 gives 22/17 ≈ 1.294. Levels outside 1..3 get a scale of 1.
        return MacHeadings[level - 1] / MacBody;
    }

    /// <summary>
    /// With body 15 and level 1, 15 × 1.294 = 19.41, which rounds to one decimal as 19.4.
    /// </summary>
    public static double HeadingFontSize(int level, double body) =>
        Math.Round(body * HeadingScale(level), 1);

    public static double HeadingSpaceAbove(int level) => level switch
    {
        1 => 28,
        2 => 24,
        _ => 22,
    };

    public static double HeadingSpaceBelow(int level) => level switch
    {
        1 => 10,
        2 => 8,
        _ => 6,
    };

    /// <summary>
    /// index is zero-based, so 0 yields "1.".
    /// </summary>
    public static string OrderedMarker(int index) => $"{index + 1}.";
}
