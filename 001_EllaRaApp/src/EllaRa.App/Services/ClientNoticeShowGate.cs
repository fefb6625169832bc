/*
 * Lets at most one notice occupy the screen at a time, taking the next from whichever poller the
 * caller passes in, and only after Dismissed frees the slot. The notice on screen is tied to the
 * poller instance and to that poller's Generation at the moment it was dequeued. If either differs
 * on a later call, the slot is treated as free. Dismissed acknowledges the notice through the
 * poller that supplied it.
 */
namespace EllaRa.App.Services;

/// <summary>
/// 公告一次只弹一张：上一张关掉（<see cref="Dismissed"/>）才放下一张；新手引导开着时先压着，关掉后再放。
/// 关掉算「看过」，已读游标由拉取器记下。退出登录时被收走、没等到 Dismissed 的那张，
/// 在拉取器重新 Start 之后不再占着位置（按拉取器的 Generation 认出来），它本身也会被重新拉到。
/// 只在界面线程上调用。
/// </summary>
public sealed class ClientNoticeShowGate
{
    private readonly Func<bool> _holding;
    private ClientNoticePoller? _poller;
    private ClientNotice? _showing;
    private int _showingGeneration;

    /// <param name="holding">此刻要不要先压着（新手引导开着）。</param>
    public ClientNoticeShowGate(Func<bool> holding) => _holding = holding;

    /// <summary>能弹下一张就取出来并记成「正在显示」。</summary>
    public bool TryNext(ClientNoticePoller poller, out ClientNotice? notice)
    {
        notice = null;
        if (_showing is not null)
        {
            if (ReferenceEquals(_poller, poller) && _showingGeneration == poller.Generation) return false;
            // 拉取器停过又开了：那张卡已经被收走，不再占位。
            _showing = null;
        }
        // Checked after clearing a stale slot but before dequeuing, so held notices remain in the
        // poller's queue.
        if (_holding()) return false;
        if (!poller.TryDequeue(out notice) || notice is null) return false;
        _poller = poller;
        _showing = notice;
        _showingGeneration = poller.Generation;
        return true;
    }

    /// <summary>正在显示的那张被关掉了：记为已读，放行下一张。</summary>
    public void Dismissed()
    {
        var shown = _showing;
        _showing = null;
        if (shown is not null) _poller?.Acknowledge(shown);
    }
}
