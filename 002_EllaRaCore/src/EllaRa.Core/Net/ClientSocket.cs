using System.Net.WebSockets;

namespace EllaRa.Core.Net;

/// <summary>
/// Pure message socket boundary so production and test implementations stay swappable.
/// </summary>
public interface IClientSocket : IAsyncDisposable
{
    /// <summary>Connects one WebSocket.</summary>
    Task ConnectAsync(Uri url, CancellationToken cancellationToken);

    /// <summary>Sends one complete text frame.</summary>
    Task SendTextAsync(ReadOnlyMemory<byte> utf8, CancellationToken cancellationToken);

    /// <summary>Reads one complete text frame, or null after a clean close.</summary>
    Task<string?> ReceiveTextAsync(CancellationToken cancellationToken);

    /// <summary>Initiates a clean close.</summary>
    Task CloseAsync(CancellationToken cancellationToken);

    /// <summary>How the peer or network closed the socket.</summary>
    SocketClosed Closed { get; }
}

/// <summary>Creates client sockets.</summary>
public interface IClientSocketFactory
{
    /// <summary>Creates a new, not-yet-connected socket.</summary>
    IClientSocket Create();
}
