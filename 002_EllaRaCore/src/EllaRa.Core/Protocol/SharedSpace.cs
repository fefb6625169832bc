/*
 * Immutable records describe a shared space, its member agents with owners and access mode,
 * pending entries, and agents with space ids; computed properties turn raw kind, role and mode
 * strings into flags and labels.
 */
namespace EllaRa.Core.Protocol;

public sealed record SharedSpace(
    long Id,
    string Name,
    string Purpose,
    string Kind,
    string Role,
    string Status,
    bool CanRename,
    bool CanDelete,
    bool CanAddOwn,
    bool CanInvite,
    IReadOnlyList<SharedSpaceMember> Members,
    IReadOnlyList<SharedSpacePending> Pending,
    bool SyncOk,
    string SyncAt)
{
    /// <summary>
    /// Ordinal comparison is case-sensitive, so "Owner" yields false.
    /// </summary>
    public bool IsOwner => string.Equals(Role, "owner", StringComparison.Ordinal);
    public bool IsDefault => string.Equals(Kind, "default", StringComparison.Ordinal);
    public bool IsPublic => string.Equals(Kind, "public", StringComparison.Ordinal);
    /// <summary>
    /// Kinds other than default or public give null, so callers must handle a missing tag.
    /// </summary>
    public string? Tag => IsDefault ? "我的团队" : IsPublic ? "公共空间" : null;
}

public sealed record SharedSpaceOwner(string Id, string Name);

public sealed record SharedSpaceMember(
    string AgentId,
    string Name,
    IReadOnlyList<SharedSpaceOwner> Owners,
    bool Mine,
    bool Shared,
    string Mode,
    bool CanRemove)
{
    /// <summary>
    /// Only the exact mode "rw" allows editing; any other or empty mode gets the read-only label.
    /// </summary>
    public bool CanEdit => string.Equals(Mode, "rw", StringComparison.Ordinal);
    public string PermissionLabel => CanEdit ? "成员，可读写" : "旁观，只读";
}

public sealed record SharedSpacePending(string AgentId, string Name, string OwnerName);

public sealed record SharedSpaceAgent(
    string AgentId,
    string Name,
    bool Shared,
    IReadOnlyList<long> SpaceIds);
