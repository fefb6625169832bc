namespace EllaRa.Core.Protocol;

/// <summary>Inspect an uploaded file with the agent's sandboxed Python, and fetch the recent
/// files back out (C.4.2). The reply carries a summary for every file in the chat plus bytes for
/// recently-referenced files, so the web console can show a chip/thumbnail for "the image I
/// uploaded the day before yesterday".</summary>
public sealed record WebInspect(
    bool Ok,
    string? Error,
    IReadOnlyList<WebInspectFile> Files,
    IReadOnlyList<WebInspectFile> Recent,
    bool Truncated);

/// <summary>Owner-side view of one invitation this user received on a <em>shared</em> agent — the
/// host has <c>ccsw_owner_invitations</c> (C.9.3.9) but the web console never surfaced it, so a
/// shared agent sat there with no way to accept. Fetched lazily with <c>ccsw_owner_invites</c>.</summary>
public sealed record WebOwnerInvite(
    long Id,
    long ShareId,
    string AgentId,
    string AgentName,
    string ShareDisplayName,
    string ShareName,
    string? InvitedByUsername,
    string Mode,
    string? InvitedByName = null)
{
    /// <summary>Who sent it, as the user should see it — display name, falling back to username.</summary>
    public string Inviter => (!string.IsNullOrEmpty(InvitedByName) ? InvitedByName : InvitedByUsername) ?? "对方";
}

/// <summary>The invitations sent to this user, split by what they did about them (C.9.7.3) — the
/// ones still waiting, and the invitation they accepted that their agent is still waiting on.</summary>
public sealed record WebOwnerInvites(IReadOnlyList<WebOwnerInvite> Pending, IReadOnlyList<WebOwnerInvite> Joined);
