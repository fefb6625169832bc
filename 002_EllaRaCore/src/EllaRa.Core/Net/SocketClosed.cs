namespace EllaRa.Core.Net;

/// <summary>
/// 一条 WebSocket 为什么断了。
///
/// 这是判断“要不要接着连”的唯一依据，所以两种情况必须分开：
/// <list type="bullet">
/// <item><b>传输层失败</b>：TLS 握手被掐断、对端复位、DNS 解析失败。这时 <see cref="Fault"/> 有值，
/// <see cref="Code"/> 没有值。这只说明“现在连不上”，必须接着重连，否则客户端会一直断线。</item>
/// <item><b>服务器主动关闭</b>：<see cref="Code"/> 有值，其中 4003（见 <see cref="SocketFailure.RequiresSignIn(SocketClosed?)"/>）表示
/// 凭据被拒；这时重连只会再次被拒。</item>
/// </list>
/// </summary>
/// <param name="Code">服务器发来的关闭码；握手可能在此之前就失败了，那时没有值。</param>
/// <param name="Reason">服务器给出的关闭原因，没有时为 null。</param>
/// <param name="Fault">导致关闭的传输层异常；服务器主动关闭时为 null。</param>
public sealed record SocketClosed(int? Code = null, string? Reason = null, Exception? Fault = null);
