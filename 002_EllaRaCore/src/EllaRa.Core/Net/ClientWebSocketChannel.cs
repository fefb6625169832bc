/*
 * Connects one ClientWebSocket and exchanges whole UTF-8 text messages over it. ConnectAsync runs
 * first and may replace the socket: when SystemProxy reports a proxy for the URL, it tries that
 * route for up to ProxyProbe, then falls back to a fresh socket with no proxy. ReceiveTextAsync
 * joins chunks through the shared buffer and FrameAssembler, so receives must not overlap. Closed
 * records why the link ended and is set by a receive or by CloseAsync.
 */
using System.Diagnostics;
using System.Net.WebSockets;

namespace EllaRa.Core.Net;

/// <summary>
/// 直接用 <see cref="ClientWebSocket"/> 连接 WebSocket。
///
/// <list type="bullet">
/// <item><b>KeepAliveInterval = 0</b>：关掉 <see cref="ClientWebSocketOptions.KeepAliveInterval"/> 自带的保活 PING。</item>
/// <item>先经系统代理试连，走不通再换一个新的连接直连。</item>
/// </list>
/// </summary>
public sealed class ClientWebSocketChannel(int maxFrameBytes = 16_065_536, int chunkBytes = 16 * 1024) : IClientSocket, IAsyncDisposable
{
    private readonly byte[] _chunk = new byte[chunkBytes];
    private readonly FrameAssembler _assembler = new(maxFrameBytes);

    // 不是 readonly：经代理连不上时，要丢掉这个连接，换一个新的。
    private ClientWebSocket _socket = Fresh();

    /// <summary>连接为什么断了；连接还在时为 null。</summary>
    public SocketClosed? Closed { get; private set; }

    /// <summary>
    /// A ClientWebSocket that has attempted a connect cannot connect again, so the proxy fallback
    /// needs a new instance from here.
    /// </summary>
    private static ClientWebSocket Fresh() => new()
    {
        Options =
        {
            KeepAliveInterval = TimeSpan.Zero
        }
    };

    /// <summary>
    /// 经系统代理试连的时限。超时或失败就丢掉这个连接，换一个新的直连重试。
    /// </summary>
    private static readonly TimeSpan ProxyProbe = TimeSpan.FromSeconds(8);

    /// <inheritdoc />
    public async Task ConnectAsync(Uri url, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        var via = SystemProxy.For(url);
        if (via is not null)
        {
            // Ends the probe when either the caller cancels or the ProxyProbe timeout passes.
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            probe.CancelAfter(ProxyProbe);
            try
            {
                await _socket.ConnectAsync(url, probe.Token);
                SocketTrace.Write($"经系统代理 {via} 连上，用时 {Stopwatch.GetElapsedTime(started).TotalSeconds:0.#}s");
                return;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // This point is reached only when the caller has not cancelled. A probe timeout or
                // a connect error therefore retries directly, while the caller's own cancellation
                // propagates.
                SocketTrace.Write($"系统代理 {via} 走不通（{ex.GetBaseException().Message}），改直连重试");
                _socket.Dispose();
                _socket = Fresh();
                // Clearing Proxy keeps the retry off the system proxy.
                _socket.Options.Proxy = null;
            }
        }

        await _socket.ConnectAsync(url, cancellationToken);
        SocketTrace.Write($"已连上 {url.Host}，用时 {Stopwatch.GetElapsedTime(started).TotalSeconds:0.#}s");
    }

    /// <inheritdoc />
    public Task SendTextAsync(ReadOnlyMemory<byte> utf8, CancellationToken cancellationToken) =>
        _socket.SendAsync(utf8, WebSocketMessageType.Text, endOfMessage: true, cancellationToken).AsTask();

    /// <inheritdoc />
    public async Task<string?> ReceiveTextAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            ValueWebSocketReceiveResult result;
            try
            {
                result = await _socket.ReceiveAsync(_chunk.AsMemory(), cancellationToken);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException)
            {
                // ??= keeps a reason that was already set, such as the size-limit reason. The
                // close code may be null if no close status was received.
                Closed ??= new SocketClosed(
                    Code: _socket.CloseStatus is WebSocketCloseStatus status ? (int)status : null,
                    Reason: _socket.CloseStatusDescription,
                    Fault: ex);
                return null;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                Closed = new SocketClosed(
                    Code: _socket.CloseStatus is WebSocketCloseStatus status ? (int)status : null,
                    Reason: _socket.CloseStatusDescription);
                return null;
            }

            // 协议只收文本帧；收到二进制片段就丢掉，免得被当成 JSON 误判。
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                // Binary chunks are never appended. Resetting at the end of the message readies
                // the assembler for the next text message.
                if (result.EndOfMessage) _assembler.Reset();
                continue;
            }

            // Append fails as soon as the running total passes the cap. With the default of
            // 16,065,536 bytes, a message is cut off partway through rather than after it ends.
            if (!_assembler.Append(_chunk.AsSpan(0, result.Count)))
            {
                Closed = new SocketClosed(Reason: $"单条消息超过 {_assembler.MaxBytes} 字节上限");
                Abort();
                return null;
            }

            // Non-final chunks loop back, so one call may read many times before it returns.
            if (result.EndOfMessage) return _assembler.Take();
        }
    }

    /// <inheritdoc />
    public async Task CloseAsync(CancellationToken cancellationToken)
    {
        // 只有连接还开着（或对端已先发来关闭）时才走关闭握手；其余状态没有可关的。
        if (_socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
        await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
        // ??= keeps a reason recorded earlier, such as a peer close seen by a receive.
        Closed ??= new SocketClosed(
            Code: _socket.CloseStatus is WebSocketCloseStatus status ? (int)status : null,
            Reason: _socket.CloseStatusDescription);
    }

    private void Abort()
    {
        try { _socket.Abort(); } catch (ObjectDisposedException) { }
    }

    /// <inheritdoc />
    #pragma warning disable MA0042
    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
    #pragma warning restore MA0042
}
