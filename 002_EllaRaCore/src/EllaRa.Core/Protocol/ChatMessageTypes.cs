using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

/// <summary>How a chat message is rendered.</summary>
public enum ChatMessageStyle
{
    /// <summary>
    /// Normal is the default value.
    /// </summary>
    Normal,
    SessionStart,
    Notice,
    RelayCard,
    RelayWaiting,
    PersonaAck,
    RelaySummary,
    Question,
    Credential,
    BotTemplateShare,
    GroupLink,
}

/// <summary>Delivery state of an outgoing message.</summary>
public enum MessageDelivery
{
    /// <summary>
    /// Sent is the default value, so a delivery state that was never set reads as sent.
    /// </summary>
    Sent,
    Queued,
    Failed,
}

/// <summary>Retry state of a turn.</summary>
public enum TurnRetryState
{
    /// <summary>
    /// None is the default value.
    /// </summary>
    None,
    Failed,
    Unprocessed,
    Retrying,
    Retried,
    Resend,
}
