namespace EllaRa.Core.Net;

/// <summary>Client-socket lifecycle stages.</summary>
public enum SocketState
{
    /// <summary>
    /// Idle is the default value. Only Waiting retries on its own; Stopped and NeedsUpdate wait for
    /// outside action.
    /// </summary>
    Idle,
    Connecting,
    Ready,

    /// <summary>Temporary network failure; automatic retry is running.</summary>
    Waiting,

    /// <summary>Local background sleep; connection can be opened later.</summary>
    Asleep,

    /// <summary>Account-level socket is disabled.</summary>
    Stopped,

    /// <summary>Server rejected authentication or protocol and updating or relogin is required.</summary>
    NeedsUpdate,
}
