using System.Text.Json.Serialization;

namespace EllaRa.Core.Protocol;

/// <summary>
/// One claw group as the server sees it — members, display names, timing.
/// Mirrors the server BFF <c>group.list</c> RPC payload shape.
/// </summary>
public sealed record ServerGroup(
    string Id,
    string Name,
    IReadOnlyList<string> Members,
    IReadOnlyDictionary<string, string> MemberNames,
    string CreatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? LastMessageAt)
{
    /// <summary>Display name for a member id, falling back to the raw id.</summary>
    public string MemberName(string agentId) =>
        MemberNames.TryGetValue(agentId, out var n) && n.Trim().Length > 0
            ? n.Trim()
            : agentId;

    /// <summary>
    /// The group's owning user id — the authoritative identity of the HUMAN
    /// side of a one-on-one conversation, decoupled from display name
    /// collisions. Sent explicitly by the server on both the <c>group.list</c>
    /// wire payload and the incremental <c>group.created</c> /
    /// <c>group.updated</c> events; <c>null</c> when
    /// the payload pre-dates the field or the group hasn't been claimed.
    /// <para>
    /// Deliberately NOT derived from the <see cref="Humans"/> roster here:
    /// that roster also carries role="member" humans invited to a shared
    /// group (Server v0.8.25+), which would mislabel a group's owner
    /// whenever one of them happened to be the only/first non-self roster
    /// entry. UI callers that need the roster-fallback semantics can keep
    /// using <see cref="Humans"/>' <c>role == "owner"</c> directly.
    /// </para>
    /// </summary>
    [JsonPropertyName("ownerUserId")]
    public string? OwnerUserId { get; init; }

    /// <summary>
    /// Newer humans-aware payload (v0.8.25+): each non-self human on the
    /// roster with their role. Empty for older servers, which never shipped
    /// this field; client falls back to <c>OwnerUserId</c> there. May also
    /// include role="member" humans (co-owners-to-be) invited via the
    /// explicit-members create path.
    /// </summary>
    [JsonPropertyName("humans")]
    public IReadOnlyList<GroupHuman> Humans { get; init; } = Array.Empty<GroupHuman>();

    /// <summary>Display name per user id for <see cref="Humans"/> (from explicit <c>humanNames</c> or the relay).</summary>
    [JsonPropertyName("humanNames")]
    public IReadOnlyDictionary<string, string> HumanNames { get; init; } = new Dictionary<string, string>();

    /// <summary>This user's role in the group: "owner" or "member". Null on older servers.</summary>
    [JsonPropertyName("myRole")]
    public string? MyRole { get; init; }

    /// <summary>True when invitees joined via a member-invitable group's invite link — relationships are frozen but members can still chat.</summary>
    [JsonPropertyName("readOnly")]
    public bool ReadOnly { get; init; }

    /// <summary>Per-user state this relay has seen: "invited" | "joined" | null.</summary>
    [JsonPropertyName("userState")]
    public string? UserState { get; init; }

    /// <summary>True when this group has a human side (humans on it, or this user is a joined member) — it's a one-on-one conversation with the human, not a claw channel.</summary>
    public bool IsHumanGroup => Humans.Count > 0 || MyRole == "member";

    /// <summary>True when this user is (or, for pre-8.25 groups, is treated as) the owner: MyRole == "owner", or MyRole is absent.</summary>
    public bool IAmOwner => MyRole is null or "owner";

    /// <summary>Display name for a human user id from <see cref="HumanNames"/>, falling back to the raw id.</summary>
    public string HumanName(string userId) =>
        HumanNames.TryGetValue(userId, out var n) && n.Trim().Length > 0
            ? n.Trim()
            : userId;

    /// <summary>Per-member detail (display name + owner + spawn audit), keyed by agent id. Empty on pre-8.27 servers.</summary>
    [JsonPropertyName("memberInfo")]
    public IReadOnlyDictionary<string, GroupMemberInfo> MemberInfo { get; init; } = new Dictionary<string, GroupMemberInfo>();

    /// <summary>True when this user may add humans to an EXISTING group (owner, or creator/joiner of a read-only group) — gates the client's "add people" affordance.</summary>
    public bool CanAddPeople { get; init; }
}

/// <summary>
/// Per-member detail for a group — who owns this agent, and for a lent synthetic
/// member chosen at spawn, which human asked for it and when. Mirrors the server
/// <c>group.list / group.info</c> per-member info object; all fields optional so
/// an older relay (which never sends it) deserializes to all-null.
///
/// Do not re-derive attribution from
/// <c>Peer.OwnerUserId</c> or the end-user store at read time: an
/// end-user's person-id can change on re-pair.
/// </summary>
public sealed record GroupMemberInfo(
    string? Name,
    string? OwnerUserId,
    string? OwnerName,
    string? AddedByUserId);
