namespace EllaRa.Core.Net;

/// <summary>
/// <see cref="ClientWebSocketChannel"/> 的工厂。
/// </summary>
public sealed class ClientWebSocketFactory(int maxFrameBytes = 16_065_536) : IClientSocketFactory
{
    /// <inheritdoc />
    public IClientSocket Create() => new ClientWebSocketChannel(maxFrameBytes);
}
