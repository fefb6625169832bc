namespace EllaRa.Core.Chat;

/// <summary>What the reveal should do after one tick of waiting for a target
/// message. Pure data so the loop's every exit — found, page history back
/// (bounded), honest "no more" after the head is loaded and the slice has
/// settled, and an honest stall instead of walking forever with no usable
/// slice — is reachable from a table test without driving the widget.</summary>
public static class RevealPaging
{
    /// <summary>Bounded back-paging, so the overlay ends after 10 pages,
    /// not forever.</summary>
    public const int MaxPages = 10;

    /// <summary>This many consecutive idle ticks with no usable slice is a
    /// stall.</summary>
    public const int StallTicks = 20;

    /// <summary>Idle ticks before "no more" may be claimed once the head is
    /// loaded, so a page that has just settled gets a moment for its rows to
    /// appear before we conclude they never will.</summary>
    public const int SettleTicks = 3;

    /// <summary>How many times a not-started reply may be deferred before the
    /// not-started copy ends the overlay.</summary>
    public const int MaxDeferrals = 5;

    public const string NoMoreText =
        "翻到最早的记录也没找到原消息，可能已经删除，或不在这个对话里。";
    public const string StalledText =
        "定位原消息超时：更早的记录没拉回来。检查网络后点「重试」。";
    /// <summary>The connection never came up. A distinct copy so a connection
    /// failure is never read as "the message no longer exists".</summary>
    public const string NotStartedText =
        "更早的记录暂时拉不了（连接没就绪）。稍后点「重试」。";
    public static readonly string PageLimitText = $"往前翻了 {MaxPages} 页还没找到原消息，可能比较早。点「重试」再往前找。";

    public enum Step { Wait, PageBack, FailPageLimit, FailNoMore, FailStalled }

    /// <summary>The single source of each failure's wording, so callers never
    /// write it as a literal that could drift from these.</summary>
    public static string FailureText(Step step) => step switch
    {
        Step.FailPageLimit => PageLimitText,
        Step.FailNoMore => NoMoreText,
        _ => StalledText,
    };

    public static Step Next(
        bool hasRows, bool busy, bool canLoadOlder, int pages, int idleTicks) =>
        idleTicks >= StallTicks ? Step.FailStalled : hasRows && !busy
            ? canLoadOlder
                ? pages < MaxPages ? Step.PageBack : Step.FailPageLimit
                : idleTicks >= SettleTicks ? Step.FailNoMore : Step.Wait
            : Step.Wait;

    /// <summary>Whether a not-started reply may be deferred (its wait refunded)
    /// instead of ending the overlay: only while the connection is ready and
    /// fewer than <see cref="MaxDeferrals"/> deferrals were spent, so this
    /// request cannot spin forever.</summary>
    public static bool DeferNotStarted(bool connectionReady, int deferrals) =>
        connectionReady && deferrals < MaxDeferrals;

    /// <summary>The reveal's status copy while it pages — shared by the live
    /// bar and its screen reader mirror, so the two never disagree and the copy
    /// is pinned once: pages is also simple context for a non-technical user.</summary>
    public static string Locating(int pages) => pages > 0
        ? $"正在定位原消息…已往前翻 {pages} 页"
        : "正在定位原消息…";
}
