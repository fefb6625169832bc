using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

/// <summary>
/// One person the agent is shared with. Mirrors <c>Sharing.fromPeer</c> over
/// the <c>agent_share</c> view (migration 014), carried in the
/// <c>agent-share.list / agent-share.update</c> responses.
/// </summary>
public sealed record AgentShare(
    [property: JsonPropertyName("userId")] string UserId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("grantedBy")] string GrantedBy,
    [property: JsonPropertyName("grantedByName")] string GrantedByName,
    [property: JsonPropertyName("createdAt")] DateTimeOffset? CreatedAt)
{
    /// <summary>Name when the target set one, else the username, else the id.</summary>
    public string DisplayName => Name.Trim().Length > 0
        ? Name.Trim()
        : (Username.Trim().Length > 0 ? Username.Trim() : UserId);

    /// <summary>Settings-UI label for the stored role. Unknown roles show as Viewer (closest to no access).</summary>
    public string RoleLabel => AgentShareRules.RoleLabel(Role);
}
