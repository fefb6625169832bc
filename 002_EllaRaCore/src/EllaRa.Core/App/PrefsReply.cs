namespace EllaRa.Core.App;

/// <summary>
/// 配对型偏好写请求（主 Bot 设置、侧栏分组改名/重排/解散）的回音：
/// 成功与否、错误码和文案（Message），以及服务端回带的分组 id。
/// </summary>
public sealed record PrefsReply(
    bool Ok,
    string? Code,
    string? Message,
    bool WorkPlacementStale = false,
    string? SidebarGroupId = null)
{
    // 没连上或帧没发出去。
    public static PrefsReply Offline { get; } = new(false, "offline", "网络未连接，请稍后再试");

    // 帧发出去了，但等不到回音。
    public static PrefsReply Timeout { get; } = new(false, "timeout", "服务器没有及时回应，请稍后再试");

    /// <summary>等回音超时（不是被服务端拒绝）。</summary>
    public bool TimedOut => Code == Timeout.Code;
}
