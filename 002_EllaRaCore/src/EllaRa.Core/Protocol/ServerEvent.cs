#pragma warning disable IDE0060

namespace EllaRa.Core.Protocol;

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using EllaRa.Core.App;
using EllaRa.Core.Chat;

/// <summary>
/// Hub's protocol.ts ServerEvent discriminated union. Flat superset of optional fields.
/// </summary>
public sealed record ServerEvent
{
    /// <summary>
    /// Discriminator for the whole record. Every other member is optional and only meaningful for
    /// the Type values grouped above it. Nothing here clears or checks a field that was set for a
    /// different type.
    /// </summary>
    public required string Type { get; init; }

    // connected / error scope
    public string? AgentId { get; init; }

    // stream
    public string? RunId { get; init; }
    public string? Text { get; init; }
    /// <summary>
    /// Non-nullable flags such as this default to false, so a frame that omits them cannot be told
    /// apart from one that sends false. Ok, Shared and the other bool? members keep that
    /// distinction.
    /// </summary>
    public bool Replace { get; init; }
    public bool VoiceFinal { get; init; }
    public int? VoiceSampleRate { get; init; }
    public string? VoiceOrigin { get; init; }
    public bool VoiceFormatted { get; init; }
    public CallFrame? Call { get; init; }
    public VoiceCallInfo? VoiceCall { get; init; }

    // progress
    public string? Status { get; init; }
    public AgentActivity? Activity { get; init; }

    // transcript
    public int? Offset { get; init; }
    public string? TerminalReason { get; init; }
    public bool StopCommand { get; init; }

    // error
    public string? FailureCode { get; init; }

    // queued
    public string? StopReason { get; init; }

    // subscribed / authFail
    public int? HeartbeatIntervalMs { get; init; }
    public string? Scope { get; init; }
    public string? ProtocolName { get; init; }
    public int? ProtocolMin { get; init; }
    public int? ProtocolMax { get; init; }
    public string? UpdateUrl { get; init; }

    // R10: durable per-agent event seq
    public long? EventSeq { get; init; }

    // authFail code (session / versionUnsupported / consoleVersionUnsupported)
    public string? Code { get; init; }

    // serviceNotice
    public ServiceGate? UsageLimit { get; init; }
    public string? ErrorText { get; init; }      // serviceNotice text (renamed to avoid collision)

    // authOk
    public bool? Ok { get; init; }
    public UserProfile? User { get; init; }
    /// <summary>
    /// Collection members default to an empty array, so they are never null after construction
    /// unless explicitly set to null. An absent field therefore reads the same as an empty one.
    /// Record equality compares these lists by reference, so two events with identical contents are
    /// not Equal unless they share the same list instances.
    /// </summary>
    public IReadOnlyList<AgentSummary> Agents { get; init; } = Array.Empty<AgentSummary>();
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    public ClientEntitlement? Entitlement { get; init; }
    /// <summary>
    /// Unlike Agents this is nullable, so an event without placements and one with an empty list
    /// stay distinct.
    /// </summary>
    public IReadOnlyList<AgentPlacement>? Placements { get; init; }

    // agentRuntime
    public IReadOnlyList<ModelOption> Models { get; init; } = Array.Empty<ModelOption>();
    public EllaRa.Core.Workspace.WorkspaceListing? WorkspaceListing { get; init; }
    public EllaRa.Core.Workspace.WorkspaceFile? WorkspaceFile { get; init; }
    public IReadOnlyList<EllaRa.Core.Workspace.WorkspaceDevice> Devices { get; init; } = Array.Empty<EllaRa.Core.Workspace.WorkspaceDevice>();
    public string? CurrentModel { get; init; }
    public string? CurrentModelLabel { get; init; }
    public string? NewAgentDefaultModel { get; init; }
    public string? Operation { get; init; }
    public AgentAssetInventory? AgentAssets { get; init; }

    public string? RelayToAgentId { get; init; }
    public string? RelayToName { get; init; }
    public string? RelayReply { get; init; }
    public string? Outcome { get; init; }
    public bool? ExecutionClosed { get; init; }

    public AgentSummary? Agent { get; init; }
    public string? RelayId { get; init; }
    public string? RelayLeg { get; init; }
    public string? RelayState { get; init; }
    public string? RelayReason { get; init; }
    public string? RelayDetail { get; init; }
    public bool RelayObserving { get; init; }

    /// <summary>v1.2.7: delivery-retry observability on data.relayProgress.</summary>
    public RelayRetry? RelayRetry { get; init; }

    /// <summary>v1.2.7: on the retry leg, the id of the leg it replaces.</summary>
    public string? RelayRetryOf { get; init; }

    /// <summary>v1.2.7: on the merged leg, the leg absorbed into it.</summary>
    public string? RelayMergedInto { get; init; }

    /// <summary>v1.2.7: read-time marker on data.messages/data.history.get rows: a row the
    /// server already emitted live. Surfaced on the CLIENT'S OWN WebSocket (never a bridge),
    /// and only to the session's creating owner — which reconnects and re-reads by design.
    /// dedup SHOULD key on RelayLeg/MergedLegs (always present on work-cell rows); this flag
    /// is diagnostic/render guidance only: a missing flag must not be able to resurface a
    /// seen card.</summary>
    public bool Replayed { get; init; }

    /// <summary>v1.2.7: on the triggering deliveryOutcome, the soft group-advisory marker
    /// projected off the child-leg row.</summary>
    public bool Soft { get; init; }

    /// <summary>v1.2.7: the relay turn id keying one cell alongside fromAgentId.</summary>
    public string? RelayTurnId { get; init; }

    /// <summary>v1.2.7: leg creation instant (epoch ms) for other_finished liveness
    /// attribution.</summary>
    public long? RelayCreatedMs { get; init; }

    /// <summary>v1.2.7: leg terminal instant (epoch ms).</summary>
    public long? RelayFinishedMs { get; init; }

    /// <summary>v1.2.7: this update is a stale echo racing a card the client already
    /// concluded locally — conclude-once, drop it, do not resurface the card.</summary>
    public bool RelayLateResult { get; init; }

    public IReadOnlyList<ExchangeEntry> ExchangeEntries { get; init; } = Array.Empty<ExchangeEntry>();
    public bool ExchangeHasMore { get; init; }
    public long? ExchangeNextBeforeMs { get; init; }

    public string? RelayFromAgentId { get; init; }
    public string? RelayFromName { get; init; }
    public string? RelayText { get; init; }
    public string? RelayOrigin { get; init; }
    public long? RelayOccurredAt { get; init; }
    public bool? Incident { get; init; }
    public string? IncidentId { get; init; }
    public string? IncidentSummary { get; init; }

    // history
    public IReadOnlyList<HistoryMessage> Messages { get; init; } = Array.Empty<HistoryMessage>();

    // notice
    public string? RequestId { get; init; }

    // user / message
    public string? MessageId { get; init; }
    public DateTimeOffset? MessageTimestamp { get; init; }
    public string? ReplyToMessageId { get; init; }
    public bool IsBackgroundInjected { get; init; }
    public bool IsProgress { get; init; }

    // deleted (M-03b R7): message_deleted echo carrying the printed storage ids of
    // web-speaker rows hard-deleted by a CLEAR-all. Suppression is keyed strictly
    // on THESE DGRAM ids (mirrored into the transcript row's messageId at
    // snapshot time by Hub's recordChat) - never on runId/role/timestamp.
    public IReadOnlyList<string> DeletedMessageIds { get; init; } = Array.Empty<string>();

    // call
    public string? Method { get; init; }
    /// <summary>
    /// A byte array's contents can still be mutated through an init-only property, and record
    /// equality compares it by reference.
    /// </summary>
    public byte[]? ParamsData { get; init; }

    // placement / message fields
    public string? Via { get; init; }
    public MessageRole? Role { get; init; }
    public string? DeviceId { get; init; }
    public bool? Shared { get; init; }
    public IReadOnlyList<ChatAttachment> Attachments { get; init; } = Array.Empty<ChatAttachment>();
    public ProgressCardEntry? ProgressCard { get; init; }

    // history.get
    public int? HistoryOffset { get; init; }
    public int? NextHistoryOffset { get; init; }
    public bool? HistoryHasMore { get; init; }
    public int? HistoryTotalMessages { get; init; }
    public string? HistorySessionId { get; init; }
    public string? HistorySyncCursor { get; init; }
    public bool HistoryReset { get; init; }
    public bool HistoryStale { get; init; }
    public string? HistoryMode { get; init; }
    public bool HistoryIncremental { get; init; }
    public bool? HistoryIncrementalHasMore { get; init; }

    // group lifecycle (EG-11).
    public string? GroupId { get; init; }
    public IReadOnlyList<ServerGroup> Groups { get; init; } = Array.Empty<ServerGroup>();
    public ServerGroup? Group { get; init; }
    public IReadOnlyList<GroupInvite> GroupInvites { get; init; } = Array.Empty<GroupInvite>();
    /// <summary>
    /// Nullable like Colleagues below, so null and an empty list are separate states. The
    /// empty-array defaults elsewhere cannot express that difference.
    /// </summary>
    public IReadOnlyList<WebDirectoryPerson>? GroupColleagues { get; init; }
    public AgentShareList? AgentShares { get; init; }
    public AgentShareNotice? ShareNotice { get; init; }
    public IReadOnlyList<WebDirectoryPerson>? Colleagues { get; init; }
    public GroupJoinedNotice? GroupJoined { get; init; }
    public GroupInvite? GroupInvite { get; init; }
    public string? GroupReason { get; init; }
    public string? GroupUserId { get; init; }

    // capabilities.
    public IReadOnlyList<CapabilityItem> Catalog { get; init; } = Array.Empty<CapabilityItem>();

    /// <summary>True when the frame actually carried a catalog array (server returns
    /// resultForEvent for capabilities.list/recommend/search, but JsonValueKind!=Array must
    /// NOT clobber the existing catalog with []).</summary>
    public bool HasCatalog { get; init; }
    /// <summary>
    /// There is no HasCatalog-style flag for this list, so an empty PublicCatalog alone cannot show
    /// whether a catalog arrived at all.
    /// </summary>
    public IReadOnlyList<PublicCapabilityItem> PublicCatalog { get; init; } = Array.Empty<PublicCapabilityItem>();
    public string? PublicCatalogVersion { get; init; }
    public int? PublicCatalogTotal { get; init; }
    public int? PublicCatalogOffset { get; init; }
    public int? PublicCatalogNext { get; init; }
    public bool PublicCatalogUnchanged { get; init; }
    public bool PublicCatalogLite { get; init; }
    public int? PublicCatalogFullTotal { get; init; }
    public string? PublicSearchQuery { get; init; }
    public int? PublicSearchTotal { get; init; }

    // bots.*.
    public JsonNode? BotTemplates { get; init; }
    public string? BotTemplatesVersion { get; init; }
    public bool BotTemplatesUnchanged { get; init; }
    public JsonNode? BotTemplate { get; init; }
    public BotImportResult? BotImport { get; init; }
    public string? BotTemplateId { get; init; }
    public string? BotMessage { get; init; }
    public string? BotCode { get; init; }
    public BotTemplateDraft? BotDraft { get; init; }
    public BotPublishResult? BotPublished { get; init; }
    public JsonNode? RoutinePayload { get; init; }
    public BotRoutinesResult? BotRoutines { get; init; }

    // agent.workProgress / capabilities.installations.
    public string? ConversationKey { get; init; }
    public string? Phase { get; init; }
    public string? Label { get; init; }
    public string? PeerName { get; init; }
    public string? PeerAgentId { get; init; }
    public string? WorkSource { get; init; }
    public string? WorkSourceId { get; init; }
    public long? WorkUpdatedMs { get; init; }
    public IReadOnlyList<string>? CapabilityRequests { get; init; }
    public IReadOnlyList<(string Key, bool Installed)>? Installations { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>>? InstallationInputs { get; init; }

    /// <summary>Hub's terminal authorization state per installation (capabilities.installations):
    /// no codex → [] expected; terminal ready with no env → [] "not usable here", retry
    /// forbidden; one-shot failure → failed, not silently empty.</summary>
    public IReadOnlyDictionary<string, CapabilityAuthState>? InstallationAuth { get; init; }

    public bool CapabilityRequested { get; init; }
    public string? CapabilityKey { get; init; }

    // agent.groupMessage.
    public HistoryMessage? GroupMessage { get; init; }
    public IReadOnlyList<string> GroupTargets { get; init; } = Array.Empty<string>();

    // sent (accepted envelope echo).
    public string? IdempotencyKey { get; init; }
    public string? Kind { get; init; }
    public string? DeliveryState { get; init; }
    public string? SessionId { get; init; }
    public string? SessionReset { get; init; }

    // question card signals.
    public string? QuestionId { get; init; }
    public IReadOnlyList<QuestionCard> QuestionCards { get; init; } = Array.Empty<QuestionCard>();

    // prefs.conversation (server-authoritative pin/mute/rule/automation push).
    public IReadOnlyList<ConversationPref> ConversationPrefs { get; init; } = Array.Empty<ConversationPref>();
    public string? PrimaryKey { get; init; }
    public MainBotSettings? MainBot { get; init; }
    public string? ReplyErrorCode { get; init; }

    // sidebar.organization — REPLACE-whole snapshot (EG-11).
    public string? SidebarGroupId { get; init; }
    /// <summary>
    /// The sidebar is a REPLACE-whole snapshot, so null must stay distinct from an empty list. Only
    /// the empty list describes an organization with no groups.
    /// </summary>
    public IReadOnlyList<SidebarGroup>? SidebarGroups { get; init; }

    // conversations.readState — server-authoritative unread cursors (R-WEB4).
    public IReadOnlyList<ConversationRead> ConversationReads { get; init; } = Array.Empty<ConversationRead>();
    public bool ConversationReadsFull { get; init; }

    // spaces.* responses (API_PROPAGATION R1-headline / SPACE-COEVOLUTION D-SE4).
    public int? SpaceApiStatus { get; init; }
    public JsonNode? SpaceApiData { get; init; }

    // spaces.* typed payloads (2026-07-20 SharedSpaces UX pass "Basics").
    public IReadOnlyList<SharedSpace> Spaces { get; init; } = Array.Empty<SharedSpace>();
    public SharedSpace? Space { get; init; }
    /// <summary>
    /// Space and invite ids are numeric here, while SpaceAgentId below is a string. The two kinds
    /// of id are not interchangeable.
    /// </summary>
    public long? SpaceId { get; init; }
    public IReadOnlyList<SharedSpaceAgent> SpaceAgents { get; init; } = Array.Empty<SharedSpaceAgent>();
    public IReadOnlyList<SharedSpaceInvite> SpaceInvites { get; init; } = Array.Empty<SharedSpaceInvite>();
    public int? SpaceInvitesPending { get; init; }
    public SharedSpaceInvite? SpaceInvite { get; init; }
    public SharedSpaceLookupUser? SpaceLookupUser { get; init; }
    public IReadOnlyList<SharedSpaceLookupAgent> SpaceLookupAgents { get; init; } = Array.Empty<SharedSpaceLookupAgent>();
    public IReadOnlyList<string> SpaceCreatedIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SpaceSkippedIds { get; init; } = Array.Empty<string>();

    // spaces.clockIn response echo (which agent, the paging cursor) + the
    // acceptedClockIn push: OUR agent joined a space (id + "space:<id>" target).
    public string? SpaceAgentId { get; init; }
    public long? SpaceInviteId { get; init; }
    public bool? SpaceInviteAccepted { get; init; }

    // Server monotonic per-delivery sequence (message / user history rows) or replay seq.
    public long? Sequence { get; init; }
    /// <summary>
    /// Only "final", "inbound", "user" and "message" events expose their Sequence here. Any other
    /// Type yields null even when Sequence is set, since for those types Sequence may be a replay
    /// seq rather than a stored per-delivery one. The value is evaluated on every read, so it
    /// always follows the current Type and Sequence.
    /// </summary>
    public long? StoredSequence =>
        Type is "final" or "inbound" or "user" or "message" ? Sequence : null;
}
