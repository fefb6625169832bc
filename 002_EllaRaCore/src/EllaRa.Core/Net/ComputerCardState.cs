namespace EllaRa.Core.Net;

/// <summary>State shown on the computer card.</summary>
public enum ComputerCardState
{
    /// <summary>
    /// Connecting is the default value, so a new card starts as connecting.
    /// </summary>
    Connecting,
    Live,
    Sleeping,
    NotEnabled,
    Waking,
    Unavailable,
}
