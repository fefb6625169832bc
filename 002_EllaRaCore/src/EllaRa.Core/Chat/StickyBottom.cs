namespace EllaRa.Core.Chat;

/// <summary>"Is the transcript pinned to its bottom?" — a decision the whole
/// chat view asks on every keystroke and streamed token, taken from the
/// position the scroll viewer reports with each viewport change. This class
/// applies the extent/position rules once and owns the pinned state, so no
/// call site can forget one rule or drift on the slack.
/// </summary>
public sealed class StickyBottom
{
    /// <summary>Distance from the bottom still counted as "at the bottom"
    /// (px): forgives the sub-pixel drift scrolling leaves behind and small
    /// layout steps.</summary>
    public const double Slack = 80;

    /// <summary>True once pinned. Starts pinned: every transcript opens at its
    /// bottom until told otherwise.</summary>
    public bool IsPinned { get; private set; } = true;

    /// <summary>Update from a raw viewport observation.
    /// <list type="bullet">
    /// <item>An offset-only update (extent unchanged — ordinary scrolling)
    /// takes the observed position directly: pinned means exactly "at the
    /// bottom". Returns false.</item>
    /// <item>An extent-changing update never changes the state. It returns
    /// true when the transcript is pinned but the change left it off the
    /// bottom, so the caller should scroll back down; an unpinned transcript
    /// is never scrolled.</item>
    /// </list></summary>
    public bool Observe(double offset, double scrollableHeight, double extentChange)
    {
        var atBottom = IsAtBottom(offset, scrollableHeight);
        if (extentChange == 0) { IsPinned = atBottom; return false; }
        return IsPinned && !atBottom; // pinned and pushed off the bottom → scroll back; otherwise nothing.
    }

    public void Pin() => IsPinned = true;

    public void Unpin() => IsPinned = false;

    public static bool IsAtBottom(double offset, double scrollableHeight)
        => offset >= scrollableHeight - Slack;
}
