namespace EllaRa.Core.Net;

/// <summary>User's choice after an interrupted attempt shows buffered content.</summary>
public enum PlayRecoveryKind
{
    /// <summary>Request a fresh stream resuming from the buffered seconds.</summary>
    Resume,

    /// <summary>Start a new stream at the chosen seek position.</summary>
    Other,

    /// <summary>Give up without another request.</summary>
    GiveUp,
}

/// <summary>Playback preparation state.</summary>
public enum PlayState
{
    /// <summary>Ready to play.</summary>
    Ready,

    /// <summary>A first artifact request is currently pending.</summary>
    Transcoding,

    /// <summary>The last preparation attempt closed without a usable artifact.</summary>
    Failed,

    /// <summary>The original source is used instead of the artifact.</summary>
    Fallback,

    /// <summary>Access token was expired or rejected.</summary>
    Unauthorized,

    /// <summary>Access is not allowed.</summary>
    Forbidden,
}

/// <summary>Per-frame play window state reported by the player.</summary>
public enum StreamHealth
{
    /// <summary>Current media seconds remain inside the play window.</summary>
    Ok,

    /// <summary>Inside the lead-time margin before expiry.</summary>
    Renew,

    /// <summary>Past expiry.</summary>
    Broken,
}
