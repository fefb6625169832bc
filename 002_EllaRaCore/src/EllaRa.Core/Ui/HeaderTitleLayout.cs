using System;

namespace EllaRa.Core.Ui;

/// <summary>Width and height rules for the assistant title.</summary>
public static class HeaderTitleLayout
{
    public const int MaxLines = 1;
    /// <summary>One rendered line on the integer pixel grid, with no extra
    /// leading.</summary>
    public const double LineHeight = 20;
    public const double MaxWidth = 316;
    public const double CompactMaxWidth = 140;
    public const double MinWidth = 100;
    /// <summary>Right-side room subtracted from the header when fitting the
    /// name beside the model display.</summary>
    public const double ModelReserve = 120;
    public const double HeaderHeight = 52;

    public static double NameWidth(
        double headerWidth, double othersWidth, bool compactHeader,
        bool showsModel)
    {
        double max = compactHeader ? CompactMaxWidth : MaxWidth;
        if (!showsModel || headerWidth <= 0) return max;
        return Math.Clamp(headerWidth - othersWidth - ModelReserve,
            MinWidth, max);
    }

    /// <summary>Width for the middle widget when the leading and trailing
    /// controls are in anchored control groups (not a balanced header).</summary>
    public static double CenteredNameWidth(
        double headerWidth, double leftWidth, double rightWidth,
        double pillChrome, bool compactHeader)
    {
        double max = compactHeader ? CompactMaxWidth : MaxWidth;
        if (headerWidth <= 0)
            return max;
        double widest = Math.Max(leftWidth, rightWidth);
        double room = headerWidth - 2 * widest - pillChrome;
        return Math.Clamp(room, MinWidth, max);
    }

    /// <summary>Half of the header width that is left once the leading pad
    /// and the width covered on the trailing side are taken off.</summary>
    public static double ChatCenter(
        double headerWidth, double leadingPad, double trailingCovered) =>
        (headerWidth - leadingPad - trailingCovered) / 2;

    /// <summary>Room for a title balanced about the given point: twice the
    /// smaller distance from it to the controls on either side, less the gap,
    /// never negative.
    ///
    /// Balanced about the given point rather than the header's own midpoint,
    /// so the budget is measured out from where the title rests.</summary>
    public static double CenteredRoom(
        double headerWidth, double center, double leftWidth, double rightWidth, double gap)
    {
        double distance = Math.Min(center - leftWidth,
            headerWidth - rightWidth - center) - gap;
        return Math.Max(0, 2 * distance);
    }

    /// <summary>Places the title: at the chat center when the room there is at
    /// least [minRoom], otherwise in the middle of the corridor between the
    /// two control groups, with that whole corridor (less a gap on each side)
    /// as its room.</summary>
    public static (double Center, double Room) PlaceIsland(
        double headerWidth, double chatCenter,
        double leftWidth, double rightWidth, double gap, double minRoom)
    {
        double room = CenteredRoom(headerWidth, chatCenter, leftWidth, rightWidth, gap);
        if (room >= minRoom)
            return (chatCenter, room);
        double corridor = Math.Max(0, headerWidth - rightWidth - leftWidth - 2 * gap);
        return ((leftWidth + headerWidth - rightWidth) / 2, corridor);
    }

    /// <summary>A title width that fits the given room: the room less the pill
    /// chrome, clamped between zero and the header's maximum.</summary>
    public static double NameWidthInRoom(
        double room, double pillChrome, bool compactHeader)
    {
        double max = compactHeader ? CompactMaxWidth : MaxWidth;
        double reserved = Math.Max(0, pillChrome);
        return Math.Clamp(room - reserved, 0, max);
    }

    /// <summary>Height budget for the widget: one line, whatever the header
    /// size.</summary>
    public static double MaxHeight(bool compactHeader) =>
        LineHeight;
}
