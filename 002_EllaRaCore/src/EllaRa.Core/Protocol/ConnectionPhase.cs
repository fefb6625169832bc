namespace EllaRa.Core.Protocol;

/// <summary>
/// The phases the account connection moves through. The chat surface
/// binds to this, so which phase a reconnect sits in decides what people see:
/// a connection pause while one was already open, a reduced preparing state
/// only on the very first open.
/// </summary>
public enum ConnectionPhase
{
    /// <summary>
    /// Quietly closed. The next start call brings the connection up.
    /// </summary>
    Idle,

    /// <summary>
    /// The first connection of a session.
    /// </summary>
    Connecting,

    /// <summary>
    /// The client hello is accepted and the persisted conversations have been
    /// replayed.
    /// </summary>
    Ready,

    /// <summary>
    /// The socket dropped and is coming back. Settings and pending work
    /// survive.
    /// </summary>
    Reconnecting,

    /// <summary>
    /// Locally paused in the background until realtime returns or another surface
    /// opens and wakes the same account connection.
    /// </summary>
    Asleep,

    /// <summary>
    /// The account connection stopped after the server rejected the client build as unsupported. The shell shows the update state and waits for relogin or an explicit start.
    /// </summary>
    NeedsUpdate,
}

/// <summary>Side effect a server reply has on the session.</summary>
public enum SessionEffect
{
    /// <summary>
    /// None is the default value, so a reply that sets no effect leaves the session as it is.
    /// ForceSignOut and ForbiddenAgent are the only effects a reply can carry.
    /// </summary>
    None,
    ForceSignOut,
    ForbiddenAgent,
}
