namespace EllaRa.Core.Net;

/// <summary>
/// ChatSocket 的一次状态快照，随 <c>StatusChanged</c> 发出。
/// </summary>
/// <param name="State">连接处在哪个阶段。</param>
/// <param name="Detail">给界面看的一句说明（目标主机、重连倒计时、失败原因），没有时为 null。</param>
/// <param name="Attempt">这是第几次重连；0 表示首次连接或已连稳。</param>
public sealed record SocketStatus(SocketState State, string? Detail = null, int Attempt = 0);
