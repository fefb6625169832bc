namespace EllaRa.Core.Net;

/// <summary>How the message pipeline should treat a send attempt.</summary>
public enum SendOutcome
{
    Sent,
    /// <summary>
    /// NotConnected is separate from Failed: one means no connection, the other a failed send.
    /// </summary>
    NotConnected,
    Failed,
}
