namespace EllaRa.Core.Chat;

/// <summary>
/// 历史拉取节奏（FEISHU_COLLAB_PLAN §7.5/§7.5.2/§7.5.4）。回合库是飞书消息的
/// 唯一入口，lark-cli 每次拉取是百毫秒级的进程启动 —— 1s 统一轮询会把
/// CPU 和延迟白白浪费在无变化的拉取上。
/// </summary>
public static class HistoryPollPolicy
{
    /// <summary>轮询计时器的基准节拍。</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    /// <summary>静止态（BusyWindow 内没有本机发送）的间隔。直链发送永不开 run,
    /// 只能靠轮询发现外部直链 —— 旧 8–12s 退避是不可接受的延迟。</summary>
    public static readonly TimeSpan Shared = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan Standalone = TimeSpan.FromSeconds(5);
    /// <summary>刚发完送的短窗口：1s,让回合实际耗时决定活动态节奏。</summary>
    public static readonly TimeSpan Busy = TimeSpan.FromSeconds(1);
    /// <summary>发送后多久内认定为活动态。必须 ≥ 慢启动 run 的创建间隔
    /// 估计(memory run 启动常超过 5s)—— 活动态 1s,一发即停。</summary>
    public static readonly TimeSpan BusyWindow = TimeSpan.FromSeconds(10);

    /// <summary>给定上下文需要的拉取间隔。sinceSend 为负表示从未发送。</summary>
    public static TimeSpan Interval(string? sync, TimeSpan sinceSend)
    {
        if (sinceSend >= TimeSpan.Zero && sinceSend <= BusyWindow)
        {
            return Busy;
        }
        return ChatSendPolicy.IsSharedFeishu(sync) ? Shared : Standalone;
    }

    /// <summary>本次 tick 是否该轮询。</summary>
    public static bool Due(bool ready, bool inFlight, string? sync, TimeSpan sinceHistory, TimeSpan sinceSend)
    {
        if (!ready || inFlight)
        {
            return false;
        }
        if (sinceHistory < TimeSpan.Zero)
        {
            return false;
        }
        return sinceHistory >= Interval(sync, sinceSend);
    }
}
