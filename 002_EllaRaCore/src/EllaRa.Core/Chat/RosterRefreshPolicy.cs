namespace EllaRa.Core.Chat;

/// <summary>The roster is the server's answer to *which assistants are online*.
/// The server's push of roster changes is best-effort, so a missed edge could
/// leave the picker showing a machine as online indefinitely. This policy is
/// what re-runs the ask while the connection stays up. Pure: the caller owns
/// the clock, the transport and the bool that ends the schedule.</summary>
public static class RosterRefreshPolicy
{
    /// <summary>How often an idle, connected client re-reads the roster. 30 s
    /// keeps a machine's pause/join visible inside half a minute even when the
    /// push is lost, at the cost of one small frame every half minute per
    /// connected client.</summary>
    public static readonly TimeSpan Idle = TimeSpan.FromSeconds(30);

    /// <summary>Floor between requests, however clustered the wakeups are, so
    /// a burst of refresh triggers within the same second becomes one frame.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(3);

    /// <summary>Whether an idle, connected client is due a roster re-read, by
    /// recency of the last one received from the server. A negative interval
    /// is never due.</summary>
    public static bool Due(bool ready, TimeSpan sinceRoster)
        => ready && sinceRoster >= Idle;

    /// <summary>The throttle: a forced request always passes; otherwise at
    /// least <see cref="MinInterval"/> must have passed since the last request,
    /// and a negative interval does not pass.</summary>
    public static bool Allowed(bool force, TimeSpan sinceRequest)
        => force || sinceRequest >= MinInterval;
}
