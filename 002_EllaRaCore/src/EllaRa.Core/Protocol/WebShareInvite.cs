namespace EllaRa.Core.Protocol;

/// <summary>One invitation to a shared agent, with its owner, mode and decision state.</summary>
public sealed record WebShareInvite(
    long Id,
    string AgentId,
    string AgentName,
    string? OwnerUsername,
    string Mode,
    string CreatedAt,
    string? OwnerName = null,
    string? InvitedByName = null,
    string Status = "pending",
    string? DecidedAt = null)
{
    /// <summary>The owner as the user should see it — display name, falling back to username.</summary>
    public string Owner => (!string.IsNullOrEmpty(OwnerName) ? OwnerName : OwnerUsername) ?? "";
}
