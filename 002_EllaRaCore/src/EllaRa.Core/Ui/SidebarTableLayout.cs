/*
 * Column-width rules for Markdown tables in chat bubbles. ColumnWidths takes each row's measured
 * text widths and clamps every cell with ClampText. It then keeps the maximum per column and adds
 * padding. Callers sum the result with TotalWidth and pass the sum to Overflows to decide whether
 * to scroll horizontally.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// 聊天气泡 Markdown 中表格块的横向布局规则：
/// 每列宽度取该列各格自然文字宽度的最大值（单格有上限）加内边距；
/// 总宽超过可用宽度时横向滚动。
/// </summary>
public static class TableLayout
{
    /// <summary>单格文字宽度上限。</summary>
    public const double CellMaxTextWidth = 360;

    /// <summary>
    /// 单元格水平内边距。
    /// </summary>
    public const double CellPaddingX = 10;

    /// <summary>垂直内边距。</summary>
    public const double CellPaddingY = 8;

    /// <summary>整个表格的圆角。</summary>
    public const double CornerRadius = 10;

    /// <summary>
    /// 每列宽度：该列各格钳位后的自然文字宽度最大值，加两侧内边距后向上取整。
    /// </summary>
    /// <param name="naturalTextWidths">
    /// 每行的每列自然文字宽度。
    /// </param>
    /// <param name="columns">表格列数。</param>
    public static double[] ColumnWidths(
        IReadOnlyList<IReadOnlyList<double>> naturalTextWidths,
        int columns)
    {
        // A zero or negative column count yields an empty array.
        if (columns <= 0)
        {
            return Array.Empty<double>();
        }

        var widths = new double[columns];
        foreach (var row in naturalTextWidths)
        {
            // Ragged rows are tolerated: cells beyond the column count are ignored, and short rows
            // leave the missing columns untouched.
            for (var c = 0; c < columns && c < row.Count; c++)
            {
                widths[c] = Math.Max(widths[c], ClampText(row[c]));
            }
        }

        for (var c = 0; c < columns; c++)
        {
            // Padding is added to every column, even one where no row had a cell, so such a column
            // ends up 20 wide. Example: a maximum text width of 120.3 becomes ceil(140.3) = 141.
            widths[c] = Math.Ceiling(widths[c] + CellPaddingX * 2);
        }

        return widths;
    }

    /// <summary>
    /// 把单格自然文字宽度钳进 [0, <see cref="CellMaxTextWidth"/>]（NaN 归零）。
    /// </summary>
    /// <param name="naturalTextWidth">自然文字宽度。</param>
    public static double ClampText(double naturalTextWidth) =>
        double.IsNaN(naturalTextWidth) || naturalTextWidth < 0
            ? 0
            : Math.Min(naturalTextWidth, CellMaxTextWidth);

    /// <summary>全部列宽求和，给调用方做 overflow 判定用。</summary>
    /// <param name="columnWidths">列宽数组。</param>
    public static double TotalWidth(IReadOnlyList<double> columnWidths)
    {
        // An empty list totals 0.
        var total = 0.0;
        foreach (var w in columnWidths)
        {
            total += w;
        }

        return total;
    }

    /// <summary>总宽是否超出可用宽度（超出时横向滚动）。</summary>
    /// <param name="totalWidth">表格的总自然宽度。</param>
    /// <param name="availableWidth">可用宽度。</param>
    public static bool Overflows(double totalWidth, double availableWidth) =>
        availableWidth > 0 && !double.IsNaN(availableWidth)
        && totalWidth > availableWidth + 0.5;
}
