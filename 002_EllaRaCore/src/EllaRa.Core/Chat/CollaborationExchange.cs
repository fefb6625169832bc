namespace EllaRa.Core.Chat;

/// <summary>
/// Envelope for one A↔B collaboration exchange: a request from one agent to
/// another and its eventual reply, identified by the relay it belongs to.
/// </summary>
public sealed record CollaborationExchange(
    string RelayId,
    string FromAgentId,
    string FromName,
    string ToAgentId,
    string ToName,
    string State,
    long StartedMs,
    long? FinishedMs = null,
    string RequestText = "",
    string? ReplyText = null,
    string? IncidentSummary = null,
    string? Reason = null,
    string? Detail = null,
    long? LastActivityMs = null,
    bool Resendable = false,
    string? TurnId = null,
    string? RetryOf = null,
    string? MergedInto = null);

/// <summary>
/// One collaboration event with its role, time and text, optionally tied to a
/// run and a relay leg.
/// </summary>
public sealed record CollaborationBody(string Id, string Role, long At, string Text = "", string? RunId = null, string? RelayId = null, string? RelayLeg = null);

/// <summary>A single agent-to-agent hop within a relay.</summary>
public sealed record CollaborationLeg(string Id, string RelayId, string From, string FromName, string To, string ToName, string Kind, long At, string Text);
