namespace EllaRa.Core.Net;

/// <summary>
/// ChatSocket 的时间参数。默认值对齐服务端心跳（hello_ok 的 heartbeat_interval_ms 默认 15 s）：
/// 每 15 s 发一次 ping，30 s（两个心跳）收不到任何帧就判定连接已死。
/// hello_ok 里带了心跳间隔时，静默超时会改成它的两倍。
/// </summary>
public sealed record ChatSocketOptions
{
    /// <summary>发出 hello 后等 hello_ok 的上限。</summary>
    public TimeSpan HelloTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>就绪后多久发一次 ping。</summary>
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>就绪后多久收不到任何帧就断开重连（服务端没下发心跳间隔时用这个）。</summary>
    public TimeSpan SilenceTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>连上并保持这么久才算“连稳了”，掉线后退避从头算。</summary>
    public TimeSpan SteadyAfter { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>掉线后的重连退避。</summary>
    public ReconnectPolicy Reconnect { get; init; } = ReconnectPolicy.Default;
}
