using System.Windows;
using System.Windows.Data;

namespace EllaRa.App.Views;

/// <summary>Viewport width → reading-column cap. The column is centered and
/// widens with the window (about 78%) between a floor and a ceiling. It is
/// never wider than the viewport minus a gutter and room for the
/// scrollbar.</summary>
public sealed class ReadingWidthConverter : IValueConverter
{
    internal const double Floor = 680;
    /// <summary>
    /// With Fill at 0.78, the ceiling is reached from a viewport of about 1003 (923 × 0.78 ≈ 720).
    /// </summary>
    internal const double Ceiling = 720;
    private const double Fill = 0.78;
    private const double Gutter = 80;
    /// <summary>
    /// The viewport cap wins over Floor. At 700, the clamp gives 680 but the cap gives 602. At
    /// 1000, the result is 717.6.
    /// </summary>
    private const double ScrollBarAllowance = 18;

    // Until a viewport width is known, the floor is used.
    internal static double Column(object? available) =>
        available is double w && !double.IsNaN(w) && w > 0
            ? Math.Min(Math.Clamp((w - Gutter) * Fill, Floor, Ceiling),
                       Math.Max(0, w - Gutter - ScrollBarAllowance))
            : Floor;

    /// <summary>
    /// The offset is added after capping, so a positive parameter can exceed the viewport cap.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo? culture) => Column(value) + Offset(parameter);

    // ConverterParameter is an invariant-culture number string. A missing or
    // unparsable one adds nothing.
    private static double Offset(object? parameter) => parameter switch
    {
        string s when double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
        _ => 0,
    };

    public object ConvertBack(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo? culture) =>
        throw new NotSupportedException();
}

/// <summary>(viewport width, is user, fills column, is image) → this row's
/// bubble cap. A user's bubble gets 71% of the column and an image the column
/// capped at 500. A flagged row gets the whole column, and any other row at
/// most 560.</summary>
public sealed class BubbleWidthConverter : IMultiValueConverter
{
    private const double UserShare = 0.71;
    private const double Image = 500;
    private const double Notice = 560;

    public object Convert(object?[] values, Type targetType, object? parameter,
        System.Globalization.CultureInfo? culture)
    {
        // A missing or unknown width falls back to Floor.
        double column = ReadingWidthConverter.Column(values.Length > 0 ? values[0] : null);
        // The image check comes first, so a user's image is capped at 500 rather than 71%. For a
        // 720 column: image 500, user 511.2, other 560, flagged 720.
        if (Flag(values, 3)) return Math.Min(Image, column);
        if (Flag(values, 1)) return column * UserShare;
        return Flag(values, 2) ? column : Math.Min(Notice, column);
    }

    // Flags arrive as CLR bools; a string form is accepted too.
    private static bool Flag(object?[] values, int index) => index < values.Length && values[index] switch
    {
        bool b => b,
        string s when bool.TryParse(s, out var b) => b,
        _ => false,
    };

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter,
        System.Globalization.CultureInfo? culture) =>
        throw new NotSupportedException();
}
