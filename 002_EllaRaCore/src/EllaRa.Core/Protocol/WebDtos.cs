using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

/// <summary>
/// Web admin share detail DTO.
/// </summary>
public sealed record WebShare
{
    public long Id { get; init; }
    public long NodeId { get; init; }
    public string Name { get; init; } = "";
    public string? DisplayName { get; init; }
    /// <summary>
    /// When not set, these lists default to empty arrays rather than null, so callers can enumerate
    /// them directly.
    /// </summary>
    public IReadOnlyList<string> Members { get; init; } = Array.Empty<string>();
    public IReadOnlyList<WebOneway> Oneway { get; init; } = Array.Empty<WebOneway>();
    public IReadOnlyList<WebShareGroup> Groups { get; init; } = Array.Empty<WebShareGroup>();
    public IReadOnlyList<WebShareExtra> Extras { get; init; } = Array.Empty<WebShareExtra>();
    public IReadOnlyList<WebBoxMember> BoxMembers { get; init; } = Array.Empty<WebBoxMember>();
    public string? BoxLastPullAt { get; init; }
    public string? Leader { get; init; }
    public string? Purpose { get; init; }
    public string Status { get; init; } = "active";
    public string? LastSyncAt { get; init; }
    public int? LastSyncOk { get; init; }
    public string? LastSyncError { get; init; }
    public string? CreatedAt { get; init; }
    public bool CanManage { get; init; }
    public bool CanEdit { get; init; }
    /// <summary>The share is editable (CanEdit) but not managed (CanManage) and
    /// not archived.</summary>
    public bool IsCollaborator => CanEdit && !CanManage && !IsArchived;
    public string CreationSource { get; init; } = "account";
    public string? CreatorUsername { get; init; }
    public string? CreatorName { get; init; }
    public string? SystemForUsername { get; init; }
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive. When not set, the map is empty rather
    /// than null.
    /// </summary>
    public IReadOnlyDictionary<string, WebAgentPeople> AgentPeople { get; init; }
        = new Dictionary<string, WebAgentPeople>(StringComparer.Ordinal);

    /// <summary>display_name or name.</summary>
    public string Title => string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;

    /// <summary>
    /// Exact, case-sensitive match: "Archived" or a padded value counts as not archived, and so
    /// does the default "active".
    /// </summary>
    public bool IsArchived => string.Equals(Status, "archived", StringComparison.Ordinal);
    /// <summary>
    /// Only the exact string "system" marks a system share; the default "account" and any other
    /// casing do not.
    /// </summary>
    public bool IsSystem => string.Equals(CreationSource, "system", StringComparison.Ordinal);
}

/// <summary>A person as the web UI renders it: {id, name}.</summary>
public sealed record WebPersonRef(long Id, string Name);

/// <summary>One agent's metadata: {name, owners}.</summary>
public sealed record WebAgentPeople(string Name, IReadOnlyList<WebPersonRef> Owners);

/// <summary>One row of the directory's agent list: id, name, title, state and
/// owners[{id,name}].</summary>
public sealed record WebDirectoryAgent(
    string AgentId,
    string Name,
    string Title,
    string State,
    IReadOnlyList<WebPersonRef> Owners);
