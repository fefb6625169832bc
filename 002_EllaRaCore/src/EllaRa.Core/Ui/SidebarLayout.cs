namespace EllaRa.Core.Ui;

/// <summary>
/// 侧栏布局计算——侧边栏可拖宽。这里只有 UI 规则：宽度夹到范围内、
/// 拖拽越过阈值是塌成 rail 还是展开、重置回默认。平台侧只管把像素喂进来。
/// </summary>
public static class SidebarLayout
{
    /// <summary>默认宽度。</summary>
    public const double DefaultWidth = 318;

    /// <summary>升级前的默认宽度。</summary>
    public const double LegacyDefaultWidth = 276;

    /// <summary>可拖出的最小宽度。</summary>
    public const double MinWidth = 200;

    /// <summary>可拖出的最大宽度。</summary>
    public const double MaxWidth = 360;

    /// <summary>拖拽宽度低于这个阈值就塌成 rail。</summary>
    public const double CollapseBelow = 180;

    /// <summary>rail 的宽度。</summary>
    public const double RailWidth = 72;

    /// <summary>把宽度收进 [MinWidth, MaxWidth]；NaN/±∞/非正值回退到默认值。</summary>
    public static double Clamp(double width)
    {
        // Zero, negative and non-finite widths fall back to DefaultWidth (318) instead of being
        // clamped to MinWidth.
        if (!double.IsFinite(width) || width <= 0)
        {
            return DefaultWidth;
        }

        return Math.Clamp(width, MinWidth, MaxWidth);
    }

    /// <summary>
    /// 可视宽度比列宽窄时，行宽固定为可视宽度；否则返回 NaN（不固定）。
    /// </summary>
    public static double FrozenRowWidth(double viewport, double column)
    {
        // The negated comparisons make a NaN in either input return NaN (not frozen).
        if (!double.IsFinite(viewport) || !(viewport > 0) || !double.IsFinite(column) || !(viewport < column))
        {
            return double.NaN;
        }

        return viewport;
    }

    /// <summary>
    /// 拖拽松手后该显示什么。从 rail 开始拖，拖出的宽度不到 MinWidth 就仍是 rail；
    /// 从展开状态拖，宽度低于 CollapseBelow 就塌成 rail。
    /// 回参 [0] 是否 rail，[1] 是要显示的宽度（rail 时为起始宽度）。
    /// </summary>
    public static (bool IsRail, double Width) Resolve(
        bool startedAsRail,
        double startWidth,
        double totalDelta)
    {
        var anchor = Clamp(startWidth);
        if (startedAsRail)
        {
            var candidate = RailWidth + totalDelta;
            // The negation keeps the rail when the delta is NaN. Example: 72 + 120 = 192 < 200
            // stays rail; 72 + 140 = 212 expands.
            if (!(candidate >= MinWidth))
            {
                return (true, anchor);
            }

            return (false, Clamp(candidate));
        }

        // Example: a start of 318 dragged by −150 gives 168 < 180 and collapses; dragged by −100
        // it gives 218 and stays expanded.
        var width = anchor + totalDelta;
        if (width < CollapseBelow)
        {
            // The rail keeps the clamped start width, so expanding again returns to it.
            return (true, anchor);
        }

        return (false, Clamp(width));
    }
}
