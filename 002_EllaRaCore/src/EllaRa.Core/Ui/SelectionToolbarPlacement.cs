/*
 * Pure geometry for placing the selection toolbar. Vertical picks above, below or a fallback at
 * the top; Horizontal centers on an anchor and clamps to the viewport edges. AnchorX chooses that
 * anchor, and SelectionVisible tells callers when to hide the toolbar.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// 选区工具条的定位判定。放在 Core 里让各平台和测试共用一份算式；
/// 平台那边只管把坐标喂进来。
/// </summary>
public static class SelectionToolbarPlacement
{
    /// <summary>toolbar 和选区之间的间隙。</summary>
    public const double Gap = 8;

    /// <summary>toolbar 离可视区边缘至少这么远。</summary>
    public const double Edge = 4;

    /// <summary>
    /// 纵向位置：优先贴在选区上方，放不下就贴下方；两边都放不下就放在可视区顶部。
    /// 回参 [0] 是 toolbar 顶边，[1] 标记它跑到了选区下方。
    /// </summary>
    public static (double Top, bool BelowSelection) Vertical(
        double selectionTop,
        double selectionBottom,
        double height,
        double viewportHeight)
    {
        // Example: a selection top of 100 and a toolbar height of 36 give 100 − 8 − 36 = 56.
        var above = selectionTop - Gap - height;
        if (above >= 0)
        {
            return (above, false);
        }

        var below = selectionBottom + Gap;
        if (below + height <= viewportHeight)
        {
            return (below, true);
        }

        // The fallback sits Gap below the top and reports not-below, even if it then overlaps the
        // selection.
        return (Gap, false);
    }

    /// <summary>
    /// 选区是否至少有一部分还在可视区里。调用方在 false 的时候该收起 toolbar。
    /// </summary>
    public static bool SelectionVisible(
        double selectionTop,
        double selectionBottom,
        double viewportHeight)
    {
        // Both comparisons are strict, so a selection that exactly touches an edge counts as
        // hidden.
        return selectionBottom > 0 && selectionTop < viewportHeight;
    }

    /// <summary>横向居中到锚点 x，再夹回可视区。</summary>
    public static double Horizontal(double anchorX, double width, double viewportWidth)
    {
        var left = anchorX - width / 2;
        var max = viewportWidth - Edge - width;
        if (left > max)
        {
            left = max;
        }

        // Example: anchor 20, width 120, viewport 400 gives left −40, which is under max 276 and
        // is raised to Edge 4. When width exceeds the viewport, max falls below Edge and Edge
        // wins.
        return left < Edge ? Edge : left;
    }

    /// <summary>
    /// 多行选区横向以首行起点、单行以整体中点为基准。
    /// </summary>
    public static double AnchorX(
        double startX,
        double startTop,
        double endX,
        double endTop)
    {
        // Tops within 2 pixels count as one line. A NaN top makes the comparison false, so it is
        // treated as multi-line.
        var multiLine = !(Math.Abs(startTop - endTop) < 2);
        return multiLine ? startX : (startX + endX) / 2;
    }
}
