namespace EllaRa.Core.Net;

/// <summary>
/// 握手记录：把建立连接走的是哪条路（系统代理还是直连）写进运行日志。
///
/// Core 不依赖应用层；调用方把 <see cref="Sink"/> 指向自己的日志写入方法即可。
/// <see cref="Sink"/> 为空时所有调用都直接跳过（见 <see cref="Write"/>）。
/// </summary>
public static class SocketTrace
{
    /// <summary>所有记录唯一的写入口。为 <c>null</c> 时即关闭。</summary>
    public static Action<string>? Sink { get; set; }

    /// <summary>向 <see cref="Sink"/> 写一行；Sink 为空时什么也不做。</summary>
    public static void Write(string message) => Sink?.Invoke(message);
}
