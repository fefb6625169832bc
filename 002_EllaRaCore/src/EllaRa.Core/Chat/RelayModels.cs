namespace EllaRa.Core.Chat;

/// <summary>State of one relayed exchange.</summary>
public enum ExchangeState
{
    /// <summary>
    /// Waiting is the default value, before any reply or failure.
    /// </summary>
    Waiting,
    Replied,
    Failed,
}

/// <summary>Phase of a relay run.</summary>
public enum RelayRunPhase
{
    Started,
    Replied,
    Failed,
}
