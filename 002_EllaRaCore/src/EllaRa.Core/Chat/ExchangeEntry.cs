/*
 * Holds one immutable snapshot of a message passed from a sender to a recipient, with its reply or
 * error, state, timing and retry links, and derives display names and deadline flags from those
 * stored fields.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public sealed record ExchangeEntry
{
    public required string Id { get; init; }
    public string FromAgentId { get; init; } = string.Empty;
    public string FromName { get; init; } = string.Empty;
    public string ToAgentId { get; init; } = string.Empty;
    public string ToName { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string Reply { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
    public ExchangeState State { get; init; }
    public string? WireState { get; init; }
    public string? Reason { get; init; }
    public string? Detail { get; init; }
    public RelayRetry? Retry { get; init; }
    public string? RetryOf { get; init; }
    public string? MergedInto { get; init; }
    public string? TurnId { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    public DateTimeOffset? LastActivityAt { get; init; }
    public bool ByAgent { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public bool TimedOut { get; init; }
    /// <summary>
    /// True only when all four conditions hold: state Failed, TimedOut set, ExecutionClosed false
    /// and WireState null. Any non-null WireState, even an empty string, makes it false.
    /// </summary>
    public bool UnconfirmedTimeout => State == ExchangeState.Failed && TimedOut && !ExecutionClosed && WireState is null;
    public bool Observing { get; init; }
    /// <summary>
    /// Either flag alone is enough, so an entry still Observing counts as past its deadline even
    /// when TimedOut is false.
    /// </summary>
    public bool PastDeadline => TimedOut || Observing;
    public bool RunInFlight { get; init; }
    public bool Late { get; init; }
    public bool Incident { get; init; }
    public string IncidentId { get; init; } = string.Empty;
    public string IncidentSummary { get; init; } = string.Empty;
    public bool BackgroundWait { get; init; }
    public bool ExecutionClosed { get; init; }
    public long? EventSeq { get; init; }
    /// <summary>
    /// The name is trimmed before use, and an all-blank name falls back to the untrimmed id:
    /// FromName "  " with FromAgentId "a1" gives "a1", while " Ann " gives "Ann".
    /// </summary>
    public string DisplayFrom => FromName.Trim().Length > 0 ? FromName.Trim() : FromAgentId;
    public string DisplayTo => ToName.Trim().Length > 0 ? ToName.Trim() : ToAgentId;
}
