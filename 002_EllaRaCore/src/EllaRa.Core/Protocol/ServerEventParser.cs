/*
 * Turns JSON frames from the server into ServerEvent records and the typed rows they carry. Each
 * Parse overload ends in Parse(JsonObject). That method peels event, notify and push envelopes
 * with UnwrapEnvelope and normalizes the type with NormalizeType. It then returns a voice event,
 * null for reaction acknowledgements, a call frame event, or one wide ServerEvent in which most
 * fields are read from every frame and type-specific ones are gated on the type. The Parse*
 * helpers build groups, spaces, agents, capabilities, history and bot results, and
 * ParseExchangeEntries feeds rebuilt rows back through Parse. The class keeps no state between
 * calls beyond constants, a field-name list and two regexes.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EllaRa.Core.App;
using EllaRa.Core.Ui;
using EllaRa.Core.Chat;

namespace EllaRa.Core.Protocol;

/// <summary>
/// Missing fields map to null, empty collections or fixed defaults such as "member" or "r". Rows
/// without their identifying key are dropped rather than failing the whole frame.
/// </summary>
public static class ServerEventParser
{
    /// <summary>
    /// Keys tried, in order, for RelayTurnId. Parse takes the first one that holds a non-empty
    /// string, so with only turn_id listed, a frame without it leaves RelayTurnId null. Adding a
    /// name here widens the lookup without touching Parse.
    /// </summary>
    public static readonly string[] RelayTurnFields = ["turn_id"];

    /// <summary>
    /// Upper bound for created_ms and finished_ms in ParseExchangeEntries. Rows above it are
    /// skipped before createdMs reaches DateTimeOffset.FromUnixTimeMilliseconds, which throws
    /// ArgumentOutOfRangeException for values outside its range.
    /// </summary>
    const long MaxUnixMs = 253402300799999L;

    /// <summary>
    /// Builds the inventory for agent_assets frames; Parse calls it only for that type. Site and
    /// repo rows that are not objects are ignored and their missing strings become empty, so one
    /// bad row never drops the frame.
    /// </summary>
    static AgentAssetInventory ParseAgentAssets(JsonObject payload)
    {
        var workspace = payload["workspace"] as JsonObject;
        var sites = new List<AgentAssetSite>();
        if (payload["sites"] is JsonArray rawSites)
            foreach (var row in rawSites.OfType<JsonObject>())
                sites.Add(new AgentAssetSite(Json.String(row["token"]) ?? string.Empty, Json.String(row["name"]) ?? string.Empty,
                    Json.String(row["url"]) ?? string.Empty, Json.String(row["since"]) ?? string.Empty));
        // Repository ids are read as long and narrowed to int by a cast; a missing id becomes 0.
        var repos = new List<AgentAssetRepo>();
        if (payload["repos"] is JsonArray rawRepos)
            foreach (var row in rawRepos.OfType<JsonObject>())
                repos.Add(new AgentAssetRepo((int)(Json.Long(row["id"]) ?? 0L), Json.String(row["path"]) ?? string.Empty,
                    Json.String(row["url"]) ?? string.Empty, Json.Bool(row["archived"])));
        // A missing workspace or shared object leaves its counts at 0. For example,
        // {"workspace":{"files":3,"bytes":1048576}} with no shared object yields 3 files, 1048576
        // bytes and 0 shared files; only the byte count stays a long.
        var shared = payload["shared"] as JsonObject;
        return new AgentAssetInventory((int)(Json.Long(workspace?["files"]) ?? 0L), Json.Long(workspace?["bytes"]) ?? 0L,
            sites, repos, (int)(Json.Long(shared?["files"]) ?? 0L));
    }

    /// <summary>
    /// Byte entry point. When Json.Dictionary yields no object for the input the result is null;
    /// otherwise the object goes through Parse(JsonObject).
    /// </summary>
    public static ServerEvent? Parse(ReadOnlySpan<byte> data)
        => Json.Dictionary(data) is { } payload ? Parse(payload) : null;

    public static ServerEvent? Parse(string text)
        => Json.Dictionary(text) is { } payload ? Parse(payload) : null;

    /// <summary>
    /// Core dispatcher. A null result means either that the type is missing, blank or prefix-only
    /// after normalization, or that the frame is one of the three reaction acknowledgements.
    /// </summary>
    public static ServerEvent? Parse(JsonObject raw)
    {
        // Unwrapping runs first so type, agent_id, via and device_id are read from the innermost
        // frame, with the wrapper's values copied down where the inner frame lacks them.
        var payload = UnwrapEnvelope(raw);
        // NormalizeType trims, lower-cases and maps aliases onto the short names tested below,
        // e.g. "Chat.User_Message" becomes "user" and a flat "reply" becomes "assistant".
        var type = NormalizeType(Json.String(payload["type"]));
        if (type is null)
            return null;
        // Voice frames fill only the voice fields and leave the rest of ServerEvent unset.
        // VoiceSampleRate is set only when sample_rate converts to an int. VoiceFormatted is true
        // only if formatted is set and failed is not, so {"formatted":true,"failed":true} gives
        // false.
        if (type is "voice_ready" or "voice_result" or "voice_error" or "voice_cancelled"
            or "voice_polishing" or "voice_polished")
        {
            // Voice replies correlate on request_id, not agent_id/via.
            return new ServerEvent
            {
                Type = type,
                RequestId = Json.String(payload["request_id"]),
                Text = Json.RawString(payload["text"]),
                VoiceFinal = Json.Bool(payload["final"]),
                VoiceSampleRate = payload["sample_rate"] is JsonValue sr && sr.TryGetValue<int>(out var hz) ? hz : null,
                // `origin` echoes whatever produced the text (raw ASR or the
                // agent's rewrite) so the client can keep both behind "before".
                VoiceOrigin = Json.RawString(payload["origin"]),
                VoiceFormatted = Json.Bool(payload["formatted"]) && !Json.Bool(payload["failed"]),
                Code = Json.String(payload["code"]),
                ErrorText = Json.RawString(payload["message"]),
            };
        }
        // Reply acknowledgements are a different contract from the chat streams
        // below: they correlate with the independent `id` field, never with
        // agent_id/via, and must not be swallowed by the call_ prefix check.
        if (type is "message_reaction" or "message_react_error" or "message_reactions")
            return null;
        // Call frames correlate on call_id and are matched against the last entry
        // of the agent's thread, so they skip the chat noise stripping / attachment
        // parsing below and never hit "no terminal event".
        if (type.StartsWith("call_", StringComparison.Ordinal))
            return new ServerEvent { Type = type, AgentId = Json.String(payload["agent_id"]), Call = ParseCallFrame(type, payload) };
        // Text is taken raw here and passed through ChatNoise.Stored only when the ServerEvent is
        // built, so the final-frame unpacking below sees the text exactly as sent.
        var text = ExtractRawText(payload, type);
        // Attachments declared in the payload are collected first. For final frames they are later
        // combined with those unpacked from the text and those discovered in it.
        var attachments = ChatMedia.ParseJson(payload);
        // Only final frames with text are unpacked; streamed deltas and every other type keep
        // their text and attachments as parsed.
        if (type == "final" && text is not null)
        {
            // Strip the remote-file marker the gateway appends so the chat shows
            // the bubble plus a file tile, not a blob of JSON.
            var unpacked = FileAttach.Unpack(text);
            // Merge runs before Discover, so Discover works on the cleaned text with the payload
            // attachments and the unpacked ones already joined.
            attachments = ChatMedia.Discover(unpacked.Text, ChatMedia.Merge(attachments, unpacked.Attachments)); // claws post images/files as runtime lines the platform never packed — recover them
            // The cleaned text replaces the raw one, so the marker never reaches ChatNoise.Stored
            // or the event's Text.
            text = unpacked.Text;
        }
        // Most fields are read from every frame whatever its type, so an absent key just leaves
        // that field empty. Keys that several frame types share, such as total, version and items,
        // are read only under the matching type. Where both snake_case and camelCase spellings are
        // accepted, snake_case is tried first. ErrorText takes error, then message, then text, and
        // only for four types falls back to error.message. Sequence is dropped for history frames.
        // GroupMessage clones the message object first, because a node that already has a parent
        // cannot be added to a new JsonArray.
        return new ServerEvent
        {
            Type = type,
            AgentId = Json.String(payload["agent_id"]) ?? Json.String(payload["agentId"]),
            RunId = Json.String(payload["run_id"]) ?? Json.String(payload["runId"]),
            Text = text is null ? null : ChatNoise.Stored(text),
            Replace = Json.Bool(payload["replace"]),
            Status = Json.String(payload["status"]),
            Activity = string.Equals(Json.String(payload["status"])?.Trim(), "working", StringComparison.OrdinalIgnoreCase)
                ? ParseActivity(payload["activity"]) : null,
            Offset = Json.Int(payload["offset"]),
            TerminalReason = Json.String(payload["terminal_reason"]) ?? Json.String(payload["terminalReason"]),
            StopCommand = Json.Bool(payload["stop_command"]) || Json.Bool(payload["stopCommand"]),
            FailureCode = Json.String(payload["failure_code"]) ?? Json.String(payload["failureCode"]) ?? Json.String(payload["code"]),
            StopReason = Json.String(payload["stop_reason"]) ?? Json.String(payload["stopReason"]),
            HeartbeatIntervalMs = Json.Int(payload["heartbeat_interval_ms"]) ?? Json.Int(payload["heartbeatIntervalMs"]),
            Scope = Json.String(payload["scope"]),
            Code = Json.String(payload["code"]),
            UsageLimit = UsageLimitCard.ParseGate(payload["usage_limit"] ?? payload["usageLimit"]),
            // Staleness detector: one Int on every client frame, negotiated range.
            ProtocolName = Json.String(payload["protocol"]),
            ProtocolMin = Json.Int(payload["protocol_min"]),
            ProtocolMax = Json.Int(payload["protocol_max"]),
            UpdateUrl = Json.String(payload["update_url"]),
            // Multi-device sync cursor — only device_sync_ops and session_changed carry it.
            EventSeq = Json.Long(payload["event_seq"]),
            ErrorText = Json.String(payload["error"]) ?? Json.String(payload["message"]) ?? Json.String(payload["text"])
                ?? (type is "agent_relay_resend" or "main_bot_settings" or "sidebar_group" or "conversation_pref_result"
                    ? Json.String((payload["error"] as JsonObject)?["message"]) : null),
            Ok = OptionalBool(payload["ok"]),
            User = ParseUser(payload["user"]),
            Agents = ParseAgents(payload["agents"]),
            Features = ParseStrings(payload["features"]),
            VoiceCall = type == "hello_ok" ? ParseVoiceCall(payload["voice_call"]) : null,
            Entitlement = ParseEntitlement(payload["entitlement"]),
            Placements = ParsePlacements(payload["placements"]),
            Models = ParseModels(payload["models"]),
            // ide_* bridge frames — mirrored from Swift/Web equally.
            WorkspaceListing = type == "workspace_listing" ? Workspace.WorkspaceListings.Parse(payload) : null,
            WorkspaceFile = type == "workspace_file" ? Workspace.WorkspaceFiles.Parse(payload) : null,
            Devices = type == "devices" ? Workspace.WorkspaceDevices.Parse(payload) : [],
            CurrentModel = Json.String(payload["current"]),
            CurrentModelLabel = Json.String(payload["current_label"]),
            NewAgentDefaultModel = Json.String(payload["new_agent_default"]),
            Operation = Json.String(payload["op"]),
            AgentAssets = type == "agent_assets" ? ParseAgentAssets(payload) : null,
            RelayToAgentId = Json.String(payload["to_agent_id"]) ?? Json.String(payload["to"]),
            RelayToName = Json.String(payload["to_name"]),
            RelayReply = Json.RawString(payload["reply"]),
            Outcome = Json.String(payload["outcome"]),
            ExecutionClosed = OptionalBool(payload["execution_closed"]),
            Agent = ParseAgent(payload["agent"]),
            RelayId = Json.String(payload["relay_id"]),
            RelayLeg = Json.String(payload["relay_leg"]),
            RelayFromAgentId = Json.String(payload["from_agent_id"]) ?? Json.String(payload["from"]),
            RelayFromName = Json.String(payload["from_name"]),
            RelayText = Json.RawString(payload["relay_text"]),
            RelayOrigin = Json.String(payload["relay_origin"]),
            RelayOccurredAt = Json.Long(payload["occurred_at"]),
            RelayState = RelayStates.Normalize(Json.String(payload["state"])),
            RelayReason = Json.RawString(payload["reason"]),
            RelayDetail = Json.RawString(payload["detail"]),
            RelayObserving = Json.Bool(payload["observing"]),
            RelayRetry = payload["retry"] is JsonObject retry ? new RelayRetry(
                Math.Max(0, Json.Int(retry["attempts"]) ?? 0), Math.Max(1, Json.Int(retry["max"]) ?? 5),
                Math.Max(0L, Json.Long(retry["next_ms"]) ?? 0L), Json.Bool(retry["resendable"])) : null,
            RelayRetryOf = Json.String(payload["retry_of"]),
            RelayMergedInto = (payload["merged_into"] as JsonObject) is { } merged ? Json.String(merged["relay_id"]) : null,
            Replayed = Json.Bool(payload["replayed"]),
            Soft = Json.Bool(payload["soft"]),
            RelayTurnId = RelayTurnFields.Select(name => Json.String(payload[name])).FirstOrDefault(value => !string.IsNullOrEmpty(value)),
            RelayCreatedMs = Json.Long(payload["created_ms"]),
            RelayFinishedMs = Json.Long(payload["finished_ms"]),
            // Direct relay Q&A can finish after the parent turn has already
            // produced a result; timeout is then closure metadata only.
            RelayLateResult = Json.Bool(payload["late_result"]),
            ExchangeEntries = type == "agent_exchange_list" ? ParseExchangeEntries(payload["items"]) : [],
            ExchangeHasMore = type == "agent_exchange_list" && Json.Bool(payload["has_more"]),
            ExchangeNextBeforeMs = type == "agent_exchange_list" ? Json.Long(payload["next_before_ms"]) : null,
            Incident = OptionalBool(payload["incident"]),
            IncidentId = Json.String(payload["incident_id"]),
            IncidentSummary = Json.RawString(payload["incident_summary"]),
            Messages = ParseMessages(payload["messages"]),
            RequestId = Json.String(payload["id"]) ?? Json.String(payload["request_id"]),
            MessageId = Json.String(payload["message_id"]) ?? Json.String(payload["messageId"]),
            ReplyToMessageId = Json.String(payload["reply_to_message_id"]) ?? Json.String(payload["replyToMessageId"]),
            IsBackgroundInjected = IsBackgroundInjected(payload),
            IsProgress = GatewayProgressRows.IsIntermediate(
                Json.String(payload["role"]) is { } roleName ? MessageRoles.Parse(roleName)
                    : type is "message" or "assistant" or "reply" ? MessageRole.Assistant : (MessageRole?)null,
                Json.String(payload["idempotency_key"]) ?? Json.String(payload["idempotencyKey"]),
                Json.String(payload["delivery_state"]) ?? Json.String(payload["deliveryState"]),
                Json.String(payload["run_id"]) ?? Json.String(payload["runId"])),
            MessageTimestamp = (payload["timestamp"] ?? payload["ts"]) is { } ts
                && Json.Date(ts, DateTimeOffset.MinValue) is var date && date != DateTimeOffset.MinValue ? date : null,
            DeletedMessageIds = ParseStringList(payload["deleted_message_ids"] ?? payload["deletedMessageIds"]),
            Sequence = type == "history" ? null : Json.Long(payload["seq"]),
            Method = Json.String(payload["method"]),
            ParamsData = Json.Encode(Json.Object(payload["params"])),
            Via = ExtractVia(payload),
            Role = Json.String(payload["role"]) is { } role ? MessageRoles.Parse(role) : null,
            DeviceId = ExtractDeviceId(payload),
            Shared = type is "device_share_ok" or "device_share_error" ? OptionalBool(payload["shared"]) : null,
            Attachments = attachments,
            ProgressCard = ProgressCards.ParseJson(payload),
            HistoryOffset = Json.Int(payload["history_offset"]) ?? Json.Int(payload["historyOffset"]),
            NextHistoryOffset = Json.Int(payload["next_history_offset"]) ?? Json.Int(payload["nextHistoryOffset"]),
            HistoryHasMore = OptionalBool(payload["history_has_more"] ?? payload["historyHasMore"]),
            HistoryTotalMessages = Json.Int(payload["history_total_messages"]) ?? Json.Int(payload["historyTotalMessages"]),
            HistorySessionId = Json.String(payload["history_session_id"]) ?? Json.String(payload["historySessionId"]),
            HistorySyncCursor = Json.String(payload["history_sync_cursor"]) ?? Json.String(payload["historySyncCursor"])
                ?? Json.String(payload["delta_cursor"]) ?? Json.String(payload["deltaCursor"]),
            HistoryReset = Json.Bool(payload["history_reset"] ?? payload["historyReset"] ?? payload["reset"]),
            HistoryStale = Json.Bool(payload["history_stale"] ?? payload["historyStale"]),
            HistoryMode = Json.String(payload["history_mode"] ?? payload["historyMode"]),
            HistoryIncremental = Json.Bool(payload["history_incremental"] ?? payload["historyIncremental"]),
            HistoryIncrementalHasMore = OptionalBool(payload["history_incremental_has_more"] ?? payload["historyIncrementalHasMore"]),
            GroupId = Json.String(payload["group_id"]) ?? Json.String(payload["groupId"]),
            Groups = ParseGroups(payload["groups"]),
            Group = ParseGroup(payload["group"]),
            GroupInvites = ParseGroupInvites(payload["invites"] ?? payload["group_invites"]),
            GroupInvite = type == "group_invite" ? ParseGroupInvite(payload) : null,
            // group_colleagues carries WebDirectoryPerson records + self — NOT the colleagues frame shape.
            GroupColleagues = type == "group_colleagues"
                ? ParseColleagues(payload["colleagues"] ?? payload["users"] ?? payload["members"] ?? payload["items"]) : null,
            AgentShares = type == "agent_shares" ? ParseAgentShares(payload) : null,
            ShareNotice = type == "agent_share_notice" ? ParseShareNotice(payload) : null,
            Colleagues = type == "colleagues" ? ParseColleagues(payload["users"] ?? payload["colleagues"] ?? payload["items"]) : null,
            GroupJoined = type == "group_joined" && Json.String(payload["group_id"]) is { Length: > 0 } joinedId
                ? new GroupJoinedNotice(joinedId, Json.String(payload["group_name"]) ?? string.Empty,
                    Json.String(payload["by_name"]) ?? string.Empty, Json.String(payload["text"]) ?? string.Empty) : null,
            GroupReason = Json.String(payload["reason"]) ?? Json.String(payload["state"]),
            GroupUserId = Json.String(payload["user_id"]),
            Catalog = ParseCatalog(payload["catalog"]),
            HasCatalog = payload["catalog"] is JsonArray,
            PublicCatalog = type is "capability_catalog" or "capability_search_result" ? ParsePublicCatalog(payload["items"]) : [],
            PublicCatalogVersion = type.StartsWith("bot_", StringComparison.Ordinal) || type == "capability_search_result"
                ? null : Json.String(payload["version"]) ?? Json.String(payload["public_version"]),
            PublicCatalogTotal = type == "capability_catalog" ? Json.Int(payload["total"]) : null,
            PublicCatalogOffset = type == "capability_catalog" ? Json.Int(payload["offset"]) : null,
            PublicCatalogNext = type == "capability_catalog" ? Json.Int(payload["next"]) : null,
            PublicCatalogUnchanged = type == "capability_catalog" && Json.Bool(payload["unchanged"]),
            PublicCatalogLite = type == "capability_catalog" && Json.Bool(payload["lite"]),
            PublicCatalogFullTotal = type == "capability_catalog" ? Json.Int(payload["full_total"]) : null,
            PublicSearchQuery = type == "capability_search_result" ? Json.String(payload["q"]) ?? string.Empty : null,
            PublicSearchTotal = type == "capability_search_result" ? Json.Int(payload["total"]) : null,
            BotTemplates = type == "bot_templates" ? payload["templates"] : null,
            BotTemplate = type == "bot_template" ? payload["template"] : null,
            BotTemplatesVersion = type == "bot_templates" ? Json.String(payload["version"]) : null,
            BotTemplatesUnchanged = type == "bot_templates" && Json.Bool(payload["unchanged"]),
            BotImport = type == "bot_imported" ? ParseBotImport(payload) : null,
            BotTemplateId = type.StartsWith("bot_", StringComparison.Ordinal) ? Json.String(payload["template_id"]) : null,
            // One side of a bot_ conversion (publish done / publish refused). Lowers to a
            // system line — never foldered into the channel preview and never written as
            // agent text, which was the bug that shipped the tag into the conversation.
            BotMessage = type.StartsWith("bot_", StringComparison.Ordinal) ? Json.String(payload["message"]) : null,
            BotCode = type == "bot_error" ? Json.String(payload["code"]) : null,
            // Lowered at the trust boundary: from here on the contract is column-per-
            // field (BotDraft.Fields) — neither the wire's nested object nor the model's
            // tool-argument spelling survives parsing, so no consumer can reintroduce it.
            BotDraft = type == "bot_template_draft"
                && BotTemplateDraft.Parse(Json.String(payload["agent_id"]), payload["draft"]) is { } parsedDraft
                ? parsedDraft with
                {
                    Assistant = Json.Bool(payload["assistant"]),
                    CardId = Json.String(payload["card_id"]) is { Length: > 0 } card ? card : null,
                    Refine = Json.Bool(payload["refine"]),
                } : null,
            BotPublished = type == "bot_template_published" ? ParseBotPublished(payload) : null,
            BotRoutines = type == "bot_routines_enabled" ? ParseBotRoutines(payload) : null,
            RoutinePayload = type is "routines" or "routine_runs" or "routine_updated" or "routine_run_started" or "routine_deleted"
                or "routine_error" ? payload : null,
            // Conversation works surface — the desktop mirror of Web's
            // conversation/work.ts. conversation_work states only the
            // authoritative live set (never an absent row), so
            // ConversationActivity clears on an absent (source, source_id) pair.
            ConversationKey = Json.String(payload["conversation_key"]) ?? Json.String(payload["conversationKey"]),
            Phase = Json.String(payload["phase"]),
            Label = Json.String(payload["label"]),
            PeerName = Json.String(payload["peer_name"]) ?? Json.String(payload["peerName"]),
            PeerAgentId = Json.String(payload["peer_agent_id"]) ?? Json.String(payload["peerAgentId"]),
            WorkSource = type == "conversation_work" ? Json.String(payload["source"]) : null,
            WorkSourceId = type == "conversation_work" ? Json.String(payload["source_id"]) : null,
            WorkUpdatedMs = type == "conversation_work" ? Json.Long(payload["updated_ms"]) : null,
            CapabilityRequests = payload["requests"] is JsonArray ? ParseStrings(payload["requests"]) : null,
            Installations = payload["capabilities"] is JsonArray ? ParseInstallations(payload["capabilities"]) : null,
            InstallationInputs = payload["capabilities"] is JsonArray ? ParseInstallationInputs(payload["capabilities"]) : null,
            InstallationAuth = payload["capabilities"] is JsonArray ? ParseInstallationAuth(payload["capabilities"]) : null,
            CapabilityRequested = type == "capability_updated" && Json.Bool(payload["requested"]),
            CapabilityKey = type.StartsWith("capabilit", StringComparison.Ordinal)
                ? Json.String(payload["key"]) ?? Json.String(payload["capability"]?["key"]) : null,
            GroupMessage = payload["message"] is JsonObject groupMessage
                ? ParseMessages(new JsonArray(Clone(groupMessage))).FirstOrDefault() : null,
            GroupTargets = ParseStrings(payload["targets"]),
            IdempotencyKey = Json.String(payload["idempotency_key"]) ?? Json.String(payload["idempotencyKey"]),
            Kind = MessageKinds.Normalize(Json.String(payload["kind"])),
            DeliveryState = MessageDeliveryStates.Normalize(Json.String(payload["delivery_state"]) ?? Json.String(payload["deliveryState"])),
            SessionId = Json.String(payload["session_id"]) ?? Json.String(payload["sessionId"]),
            SessionReset = Json.String(payload["session_reset"]) ?? Json.String(payload["sessionReset"]),
            QuestionId = Json.String(payload["question_id"]) ?? Json.String(payload["questionId"]),
            QuestionCards = type == "question_card"
                ? QuestionCard.FromFrame(Json.Object(payload["question"]) is { Count: > 0 } question ? question : null,
                    Json.String(payload["agent_id"]) ?? Json.String(payload["agentId"]))
                : [],
            ConversationPrefs = type == "conversation_prefs" ? ParseConversationPrefs(payload) : [],
            // Keep a distinct nil for older pushes; Swift tells them apart the
            // same way, so we never root anyone from payload absence.
            PrimaryKey = type == "conversation_prefs" ? PrimaryKeyOf(payload) : null,
            SidebarGroups = type == "conversation_prefs" ? ParseSidebarGroups(payload["groups"]) : null,
            MainBot = type is "conversation_prefs" or "main_bot_settings" ? ParseMainBot(payload["main_bot"]) : null,
            ReplyErrorCode = Json.String((payload["error"] as JsonObject)?["code"]),
            SidebarGroupId = type == "sidebar_group" ? Json.String(payload["group_id"]) : null,
            ConversationReads = type == "conversation_read_state" ? ParseConversationReads(payload["reads"]) : [],
            ConversationReadsFull = type == "conversation_read_state" && Json.Bool(payload["full"]),
            SpaceApiStatus = type == "space_api_result" ? Json.Int(payload["status"]) ?? 0 : null,
            SpaceApiData = type == "space_api_result" ? payload["data"]?.DeepClone() : null,
            Spaces = type == "spaces" ? ParseSpaces(payload["spaces"]) : [],
            Space = type is "space_created" or "space_updated" ? ParseSpace(payload["space"]) : null,
            SpaceId = type.StartsWith("space", StringComparison.Ordinal) ? Json.Long(payload["space_id"]) : null,
            SpaceAgents = type == "spaces" ? ParseSpaceAgents(payload["my_agents"]) : [],
            SpaceInvites = type == "spaces" ? ParseSpaceInvites(payload["invites"]) : [],
            SpaceInvitesPending = type is "spaces" or "space_invite_received" ? Json.Int(payload["invites_pending"]) : null,
            SpaceInvite = type == "space_invite_received" ? ParseSpaceInvite(payload["invite"]) : null,
            SpaceLookupUser = type == "space_lookup_result" ? ParseSpaceLookupUser(payload["user"]) : null,
            SpaceLookupAgents = type == "space_lookup_result" ? ParseSpaceLookupAgents(payload["agents"]) : [],
            SpaceCreatedIds = type == "space_invited" ? ParseStringList(payload["created"]) : [],
            SpaceSkippedIds = type == "space_invited" ? ParseStringList(payload["skipped"]) : [],
            SpaceAgentId = type.StartsWith("space", StringComparison.Ordinal) ? Json.String(payload["agent_id"]) : null,
            SpaceInviteId = type.StartsWith("space", StringComparison.Ordinal) ? Json.Long(payload["invite_id"]) : null,
            SpaceInviteAccepted = type == "space_invite_decided" ? OptionalBool(payload["accept"] ?? payload["accepted"]) : null,
        };
    }
    /// <summary>
    /// Read-state rows for conversation_read_state frames. Rows whose conversation_key is blank are
    /// dropped, and keys pass through ReadVisibility.NormalizeKey. Negative or missing read_ms and
    /// updated_ms clamp to 0, e.g. read_ms -5 becomes 0.
    /// </summary>
    public static IReadOnlyList<ConversationRead> ParseConversationReads(JsonNode? node)
    {
        // A missing or non-array node gives an empty list rather than null, so absent and empty
        // look the same to callers.
        if (node is not JsonArray rows) return [];
        return rows
            .OfType<JsonObject>()
            .Where(row => !string.IsNullOrWhiteSpace(Json.String(row["conversation_key"])))
            .Select(row => new ConversationRead(
                ReadVisibility.NormalizeKey(Json.String(row["conversation_key"])),
                Math.Max(0L, Json.Long(row["read_ms"]) ?? 0L),
                Json.String(row["message_id"]),
                Json.Bool(row["marked_unread"]),
                Math.Max(0L, Json.Long(row["updated_ms"]) ?? 0L)))
            .ToArray();
    }

    // The root marker takes precedence over the Agent rows' `primary` flags; an
    // absent marker is decoded by the caller as "keep unknown".
    static string? PrimaryKeyOf(JsonObject payload)
    {
        // An explicit primary_key wins even when its value is not a string. The empty string
        // returned then means the server named no primary, which differs from the null returned
        // when no marker exists at all.
        if (payload.ContainsKey("primary_key")) return Json.String(payload["primary_key"]) ?? string.Empty;
        // main_agent_id is the second marker and follows the same empty-string rule when present.
        if (payload.ContainsKey("main_agent_id")) return Json.String(payload["main_agent_id"]) ?? string.Empty;
        // Without either marker, the first prefs row flagged primary with a non-empty
        // conversation_key supplies the key. With no such row, or no prefs array, the result is
        // null.
        return Json.Array(payload["prefs"]) is {} prefs
            ? prefs.OfType<JsonObject>().Where(row => Json.Bool(row["primary"]))
                .Select(row => Json.String(row["conversation_key"])).Where(key => !string.IsNullOrEmpty(key)).FirstOrDefault()
            : null;
    }

    /// <summary>
    /// Missing settings default to daily report on, intro not seen and a 09:00 time. A daily_time
    /// that MainBotSettings.IsValidTime rejects is replaced by 09:00 instead of dropping the whole
    /// object.
    /// </summary>
    static MainBotSettings? ParseMainBot(JsonNode? node)
    {
        // Null rather than defaults when main_bot is absent or not an object, so callers can tell
        // that no settings arrived.
        if (node is not JsonObject row) return null;
        var time = Json.String(row["daily_time"]);
        return new MainBotSettings(
            OptionalBool(row["daily_report"]) ?? true,
            MainBotSettings.IsValidTime(time) ? time! : "09:00",
            OptionalBool(row["intro_seen"]) ?? false);
    }

    /// <summary>
    /// Returns null for a missing groups array, but an empty list for an array with no usable rows.
    /// Rows with a blank group_id are filtered out first, which is what backs the null-forgiving
    /// operator below.
    /// </summary>
    static IReadOnlyList<SidebarGroup>? ParseSidebarGroups(JsonNode? node)
    {
        if (node is not JsonArray rows) return null;
        return rows
            .OfType<JsonObject>()
            .Where(row => !string.IsNullOrWhiteSpace(Json.String(row["group_id"])))
            .Select(row => new SidebarGroup(
                Json.String(row["group_id"])!,
                Json.String(row["name"]) ?? string.Empty,
                Json.Int(row["sort_order"]) ?? 0,
                Json.Long(row["created_ms"]) ?? 0L))
            .ToArray();
    }

    /// <summary>
    /// Optional flags keep three states per row. notify defaults to true only when the key is
    /// absent. group_id is null when absent but empty when present with a non-string value. hidden
    /// is null when absent.
    /// </summary>
    static IReadOnlyList<ConversationPref> ParseConversationPrefs(JsonObject payload)
    {
        if (Json.Array(payload["prefs"]) is not JsonArray prefs) return [];
        var result = new List<ConversationPref>();
        foreach (var node in prefs)
        {
            if (node is not JsonObject row) continue;
            // The key comes from conversation_key, else key; rows with neither as a non-empty
            // string are skipped.
            var key = Json.String(row["conversation_key"]) ?? Json.String(row["key"]);
            if (string.IsNullOrEmpty(key)) continue;
            var pinned = Json.Bool(row["pinned"]);
            long pinnedAt = 0;
            // pinnedAt is computed only for pinned rows; unpinned rows keep 0 even if pinned_at is
            // sent.
            if (pinned)
            {
                pinnedAt = Json.Long(row["pinned_at"]) ?? 0L;
                // A missing or non-positive pinned_at falls back to updated_ms, e.g. pinned_at 0
                // with updated_ms 1700 gives 1700. With both missing the value is 0.
                if (pinnedAt <= 0) pinnedAt = Json.Long(row["updated_ms"]) ?? 0L;
            }
            // Math.Max clamps a negative updated_ms fallback to 0. sort_order falls back to
            // sortOrder and then to 0.
            result.Add(new ConversationPref(key, pinned,
                Json.Int(row["sort_order"]) ?? Json.Int(row["sortOrder"]) ?? 0,
                row.ContainsKey("notify") ? Json.Bool(row["notify"]) : true,
                Math.Max(0L, pinnedAt),
                row.ContainsKey("group_id") ? Json.String(row["group_id"]) ?? string.Empty : null,
                row.ContainsKey("hidden") ? Json.Bool(row["hidden"]) : null,
                Json.Bool(row["primary"])));
        }
        return result;
    }

    /// <summary>
    /// Rows that ParseGroup rejects (non-objects or rows without a string id) are dropped;
    /// survivors keep their array order.
    /// </summary>
    public static IReadOnlyList<ServerGroup> ParseGroups(JsonNode? node)
    {
        if (node is not JsonArray arr)
            return [];
        var result = new List<ServerGroup>();
        foreach (var child in arr)
        {
            var group = ParseGroup(child);
            if (group is not null)
                result.Add(group);
        }
        return result;
    }

    /// <summary>
    /// Builds one ServerGroup; a string id is the only required field, and every other piece has a
    /// default.
    /// </summary>
    public static ServerGroup? ParseGroup(JsonNode? node)
    {
        if (node is not JsonObject payload || Json.String(payload["id"]) is not { } id)
            return null;
        var members = new List<string>();
        // Members are deduplicated with ordinal comparison while keeping first-seen order, e.g.
        // ["a","b","a"] becomes ["a","b"], while "A" and "a" both stay.
        foreach (var member in ParseStrings(payload["members"]))
            if (!members.Contains(member, StringComparer.Ordinal))
                members.Add(member);
        // member_names maps agent id to display name; entries whose value is not a string are
        // skipped.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (payload["member_names"] is JsonObject rawNames)
            foreach (var (agentId, nameNode) in rawNames)
                if (Json.String(nameNode) is { } name)
                    names[agentId] = name;

        // created_at is tried before createdAt; the parsed date also serves as the fallback for
        // updated_at when the group is built.
        var created = Json.Date(payload["created_at"] ?? payload["createdAt"], null);
        // last_message_at is epoch milliseconds. Only a positive value becomes a DateTimeOffset at
        // construction; 0 or a negative value gives null.
        var lastMessageAtMs = Json.Long(payload["last_message_at"] ?? payload["lastMessageAt"]);
        var humans = new List<GroupHuman>();
        // Human rows need a non-empty user_id; role defaults to member and state to active.
        if (payload["humans"] is JsonArray rawHumans)
            foreach (var h in rawHumans.OfType<JsonObject>())
                if (Json.String(h["user_id"]) is { Length: > 0 } userId)
                    humans.Add(new GroupHuman(userId, Json.String(h["role"]) ?? "member",
                        Json.String(h["state"]) ?? "active"));
        var humanNames = new Dictionary<string, string>(StringComparer.Ordinal);
        if (payload["human_names"] is JsonObject rawHumanNames)
            foreach (var (userId, nameNode) in rawHumanNames)
                if (Json.String(nameNode) is { } name)
                    humanNames[userId] = name;
        // Per-Agent display metadata for the member list (owner/adder only).
        var memberInfo = new Dictionary<string, GroupMemberInfo>(StringComparer.Ordinal);
        // Entries whose value is not an object are skipped. name and owner_name default to empty,
        // while the owner and adder user ids stay nullable.
        if (payload["member_info"] is JsonObject rawInfo)
            foreach (var (agentId, infoNode) in rawInfo)
                if (infoNode is JsonObject info)
                    memberInfo[agentId] = new GroupMemberInfo(Json.String(info["name"]) ?? string.Empty,
                        Json.String(info["owner_user_id"]), Json.String(info["owner_name"]) ?? string.Empty,
                        Json.String(info["added_by_user_id"]));
        // created_by defaults to user, and updated_at falls back to the creation date. ReadOnly is
        // true only when readonly is present and Json.Bool accepts it.
        return new ServerGroup(id, Json.String(payload["name"]) ?? string.Empty, members, names,
            Json.String(payload["created_by"] ?? payload["createdBy"]) ?? "user", created,
            Json.Date(payload["updated_at"] ?? payload["updatedAt"], created),
            lastMessageAtMs is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(lastMessageAtMs.Value) : null)
        {
            OwnerUserId = Json.String(payload["owner_user_id"]), Humans = humans, HumanNames = humanNames,
            MyRole = Json.String(payload["my_role"]), ReadOnly = payload["readonly"] is { } ro && Json.Bool(ro),
            UserState = Json.String(payload["user_state"]),
            MemberInfo = memberInfo,
            CanAddPeople = Json.Bool(payload["can_add_people"]),
        };
    }

    /// <summary>
    /// Share list for agent_shares frames; a frame without a non-empty agent_id yields null. Share
    /// rows need a user_id. Row roles default to collaborator and my_role to empty, and both are
    /// lower-cased.
    /// </summary>
    public static AgentShareList? ParseAgentShares(JsonObject payload)
    {
        if (Json.String(payload["agent_id"]) is not { Length: > 0 } agentId)
            return null;
        var owner = payload["owner"] as JsonObject;
        var shares = new List<AgentShare>();
        if (payload["shares"] is JsonArray rawShares)
            foreach (var row in rawShares.OfType<JsonObject>())
                if (Json.String(row["user_id"]) is { Length: > 0 } userId)
                {
                    // created_at is read with DateTimeOffset.MinValue as a sentinel, so a missing
                    // or unreadable date becomes null rather than MinValue.
                    DateTimeOffset? sharedAt = row["created_at"] is { } createdAtNode
                        && Json.Date(createdAtNode, DateTimeOffset.MinValue) is var date && date != DateTimeOffset.MinValue ? date : null;
                    shares.Add(new AgentShare(userId, Json.String(row["name"]) ?? string.Empty,
                        Json.String(row["username"]) ?? string.Empty,
                        (Json.String(row["role"]) ?? "collaborator").ToLowerInvariant(),
                        Json.String(row["granted_by"]), Json.String(row["granted_by_name"]) ?? string.Empty, sharedAt));
                }
        return new AgentShareList(agentId, (Json.String(payload["my_role"]) ?? string.Empty).ToLowerInvariant(),
            Json.String(owner?["user_id"]), Json.String(owner?["name"]) ?? string.Empty, shares);
    }

    /// <summary>
    /// Notice for agent_share_notice frames. action defaults to granted, and action and role are
    /// lower-cased, e.g. "REVOKED" becomes "revoked".
    /// </summary>
    public static AgentShareNotice? ParseShareNotice(JsonObject payload)
    {
        if (Json.String(payload["agent_id"]) is not { Length: > 0 } agentId)
            return null;
        return new AgentShareNotice((Json.String(payload["action"]) ?? "granted").ToLowerInvariant(), agentId,
            Json.String(payload["agent_name"]) ?? string.Empty,
            (Json.String(payload["role"]) ?? string.Empty).ToLowerInvariant(),
            Json.String(payload["by_name"]) ?? string.Empty, Json.String(payload["text"]) ?? string.Empty);
    }

    /// <summary>
    /// Serves both colleagues and group_colleagues frames. The display name falls back through
    /// display_name, name and nickname to the username.
    /// </summary>
    public static IReadOnlyList<WebDirectoryPerson> ParseColleagues(JsonNode? node)
    {
        if (node is not JsonArray rows) return [];
        var people = new List<WebDirectoryPerson>();
        foreach (var row in rows.OfType<JsonObject>())
        {
            // id is consulted only when user_id yields no string. A non-numeric user_id such as
            // "abc" therefore skips the row even if id is numeric.
            if (!long.TryParse(Json.String(row["user_id"]) ?? Json.String(row["id"]), out var id)) continue;
            var username = Json.String(row["username"]) ?? string.Empty;
            var display = Json.String(row["display_name"]) ?? Json.String(row["name"]) ?? Json.String(row["nickname"]) ?? username;
            // department is optional; the last two WebDirectoryPerson arguments are an empty list
            // and null for every row built here.
            people.Add(new WebDirectoryPerson(id, username, display, Json.String(row["department"]),
                [], null));
        }
        return people;
    }

    /// <summary>
    /// ParseGroupInvite returns null for non-object rows and rows without a non-empty group_id, and
    /// OfType then drops those rows.
    /// </summary>
    public static IReadOnlyList<GroupInvite> ParseGroupInvites(JsonNode? node)
    {
        if (node is not JsonArray arr)
            return [];
        return arr.Select(ParseGroupInvite).OfType<GroupInvite>().ToList();
    }

    /// <summary>
    /// Also called with the whole payload for group_invite frames, which carry the invite fields at
    /// the top level.
    /// </summary>
    public static GroupInvite? ParseGroupInvite(JsonNode? node)
    {
        if (node is not JsonObject payload || Json.String(payload["group_id"]) is not { Length: > 0 } groupId)
            return null;
        return new GroupInvite(groupId, Json.String(payload["group_name"]) ?? string.Empty,
            Json.String(payload["invited_by_name"]) ?? string.Empty, Json.String(payload["text"]) ?? string.Empty);
    }

    /// <summary>
    /// Parse calls this only when status is working. A missing or blank kind becomes thinking;
    /// others are trimmed and lower-cased, e.g. " Reading " becomes reading.
    /// </summary>
    public static AgentActivity? ParseActivity(JsonNode? node)
    {
        if (node is not JsonObject payload)
            return null;
        var kind = Json.String(payload["kind"])?.Trim().ToLowerInvariant();
        return new AgentActivity(string.IsNullOrEmpty(kind) ? "thinking" : kind!,
            Json.String(payload["label"]) ?? string.Empty);
    }

    /// <summary>
    /// Keeps absent apart from false: a missing key or JSON null gives null, and any other node
    /// goes to Json.Bool.
    /// </summary>
    static bool? OptionalBool(JsonNode? node) => node is null ? null : Json.Bool(node);

    /// <summary>
    /// Spaces list for spaces frames; entries that ParseSpace rejects are dropped in place.
    /// </summary>
    static IReadOnlyList<SharedSpace> ParseSpaces(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<SharedSpace>();
        foreach (var child in arr)
        {
            var space = ParseSpace(child);
            if (space is not null) result.Add(space);
        }
        return result;
    }

    /// <summary>
    /// A space needs a numeric id. kind defaults to custom and role to participant.
    /// </summary>
    static SharedSpace? ParseSpace(JsonNode? node)
    {
        if (node is not JsonObject payload || Json.Long(payload["id"]) is not { } id) return null;
        // Sync status is false with a null time when the sync object is absent. Otherwise ok comes
        // from sync.ok and at is kept as the raw string.
        var sync = payload["sync"] as JsonObject;
        return new SharedSpace(
            id,
            Json.String(payload["name"]) ?? string.Empty,
            Json.String(payload["purpose"]) ?? string.Empty,
            Json.String(payload["kind"]) ?? "custom",
            Json.String(payload["role"]) ?? "participant",
            Json.String(payload["status"]) ?? string.Empty,
            Json.Bool(payload["can_rename"]), Json.Bool(payload["can_delete"]),
            Json.Bool(payload["can_add_own"]), Json.Bool(payload["can_invite"]),
            ParseSpaceMembers(payload["members"]),
            ParseSpacePending(payload["pending"]),
            sync is not null && Json.Bool(sync["ok"]), sync is null ? null : Json.String(sync["at"]));
    }

    /// <summary>
    /// Members need an agent_id. The name falls back to that id and mode defaults to r.
    /// </summary>
    static IReadOnlyList<SharedSpaceMember> ParseSpaceMembers(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<SharedSpaceMember>();
        foreach (var row in arr.OfType<JsonObject>())
        {
            if (Json.String(row["agent_id"]) is not { } agentId) continue;
            result.Add(new SharedSpaceMember(agentId, Json.String(row["name"]) ?? agentId,
                ParseSpaceOwners(row["owners"]), Json.Bool(row["mine"]), Json.Bool(row["shared"]),
                Json.String(row["mode"]) ?? "r", Json.Bool(row["can_remove"])));
        }
        return result;
    }

    /// <summary>
    /// Owners need a string id, and the name falls back to it.
    /// </summary>
    static IReadOnlyList<SharedSpaceOwner> ParseSpaceOwners(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<SharedSpaceOwner>();
        foreach (var row in arr.OfType<JsonObject>())
        {
            if (Json.String(row["id"]) is { } id)
                result.Add(new SharedSpaceOwner(id, Json.String(row["name"]) ?? id));
        }
        return result;
    }

    /// <summary>
    /// Pending rows follow the member rule: agent_id required, name falling back to it, owner_name
    /// to empty.
    /// </summary>
    static IReadOnlyList<SharedSpacePending> ParseSpacePending(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<SharedSpacePending>();
        foreach (var row in arr.OfType<JsonObject>())
        {
            if (Json.String(row["agent_id"]) is not { } agentId) continue;
            result.Add(new SharedSpacePending(agentId, Json.String(row["name"]) ?? agentId,
                Json.String(row["owner_name"]) ?? string.Empty));
        }
        return result;
    }

    /// <summary>
    /// Agent rows from my_agents. space_ids keeps only values Json.Long can read and drops repeats
    /// in first-seen order, e.g. [3, 3, 5] gives [3, 5].
    /// </summary>
    static IReadOnlyList<SharedSpaceAgent> ParseSpaceAgents(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<SharedSpaceAgent>();
        foreach (var row in arr.OfType<JsonObject>())
        {
            if (Json.String(row["agent_id"]) is not { } agentId) continue;
            var ids = new List<long>();
            if (row["space_ids"] is JsonArray idsNode)
                foreach (var node2 in idsNode)
                    if (Json.Long(node2) is { } idV && !ids.Contains(idV)) ids.Add(idV);
            result.Add(new SharedSpaceAgent(agentId, Json.String(row["name"]) ?? agentId,
                Json.Bool(row["shared"]), ids));
        }
        return result;
    }

    static IReadOnlyList<SharedSpaceInvite> ParseSpaceInvites(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<SharedSpaceInvite>();
        foreach (var child in arr)
        {
            var invite = ParseSpaceInvite(child);
            if (invite is not null) result.Add(invite);
        }
        return result;
    }

    /// <summary>
    /// An invite needs both a numeric id and a numeric space_id. Text fields default to empty and
    /// mode to r. created_at stays the raw string.
    /// </summary>
    static SharedSpaceInvite? ParseSpaceInvite(JsonNode? node)
    {
        if (node is not JsonObject payload || Json.Long(payload["id"]) is not { } id
            || Json.Long(payload["space_id"]) is not { } spaceId) return null;
        return new SharedSpaceInvite(id, spaceId,
            Json.String(payload["space_name"]) ?? string.Empty,
            Json.String(payload["agent_id"]) ?? string.Empty,
            Json.String(payload["agent_name"]) ?? string.Empty,
            Json.String(payload["invited_by"]) ?? string.Empty,
            Json.String(payload["mode"]) ?? "r",
            Json.String(payload["created_at"]) ?? string.Empty);
    }

    /// <summary>
    /// A lookup user needs a string id; the name falls back to it.
    /// </summary>
    static SharedSpaceLookupUser? ParseSpaceLookupUser(JsonNode? node)
    {
        if (node is not JsonObject payload || Json.String(payload["id"]) is not { } id) return null;
        return new SharedSpaceLookupUser(id, Json.String(payload["name"]) ?? id);
    }

    /// <summary>
    /// Lookup agents need an agent_id. The name falls back to it and state to empty.
    /// </summary>
    static IReadOnlyList<SharedSpaceLookupAgent> ParseSpaceLookupAgents(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<SharedSpaceLookupAgent>();
        foreach (var row in arr.OfType<JsonObject>())
        {
            if (Json.String(row["agent_id"]) is not { } agentId) continue;
            result.Add(new SharedSpaceLookupAgent(agentId, Json.String(row["name"]) ?? agentId,
                Json.String(row["state"]) ?? string.Empty));
        }
        return result;
    }

    /// <summary>
    /// Bound on nested envelope layers. At this depth UnwrapEnvelope returns the current object as
    /// it is, so anything nested deeper keeps its wrapper type.
    /// </summary>
    const int MaxEnvelopeDepth = 8;

    /// Unwrap streamed JSON wrappers emitted by Agent frameworks and gateways.
    ///
    /// Top-level rule (preserved verbatim from the Swift implementation): only
    /// frames whose type is `event` / `notify` / `push` are unwrapped. Other
    /// frames — `user`, `message`, `ack`, `sync`, … — return the original
    /// payload-shaped object unchanged, so optional `data` / `event` wrappers
    /// carried on legitimate user/message frames stay byte-for-byte the same.
    /// Inner events ending in `error` (e.g. `failover_error`) stay on the
    /// *inner* `type` so the chat protocol can tell them apart from a
    /// top-level connection-level `error`.
    public static JsonObject UnwrapEnvelope(JsonObject payload)
        => UnwrapEnvelope(payload, 0);

    /// <summary>
    /// Each pass either stops or peels one wrapper and recurses with depth + 1, so at most
    /// MaxEnvelopeDepth layers are removed from one frame.
    /// </summary>
    static JsonObject UnwrapEnvelope(JsonObject source, int depth)
    {
        if (depth >= MaxEnvelopeDepth)
            return source;
        var envelopeType = Json.String(source["type"])?.ToLowerInvariant();
        // A frame with no type at all is also treated as a possible envelope; only a present type
        // other than event, notify or push stops here.
        if (envelopeType is not null and not ("event" or "notify" or "push"))
            return source;
        // The inner frame is looked for in payload, then data, then an event object. An entry that
        // yields no keys counts as missing, and the next one is tried.
        var innerPayload = Json.Object(source["payload"]);
        if (innerPayload.Count == 0) innerPayload = Json.Object(source["data"]);
        if (innerPayload.Count == 0 && source["event"] is JsonObject wrapped) innerPayload = wrapped;
        // With no inner object the wrapper is flattened instead: a copy takes its event or name
        // string as the type. For example, {"type":"event","event":"final","text":"hi"} becomes a
        // final frame that still has text and the event key.
        if (innerPayload.Count == 0)
        {
            var eventName = Json.String(source["event"]) ?? Json.String(source["name"]);
            // A wrapper with neither an inner object nor an event name is returned untouched, so
            // its type stays event, notify or push.
            if (eventName is null) return source;
            // Working on a copy leaves the caller's object unchanged when type is rewritten.
            var flattened = Clone(source);
            flattened["type"] = eventName;
            return flattened;
        }

        // The inner object is cloned before keys are added, so the wrapper's own child node is
        // never edited.
        var inner = Clone(innerPayload);
        // The wrapper's event or name fills in a missing inner type, so
        // {"type":"push","event":"final","payload":{"text":"x"}} unwraps to a final frame.
        if (Json.String(inner["type"]) is null && (Json.String(source["event"]) ?? Json.String(source["name"])) is { } type)
            inner["type"] = type;
        // agent_id, via and device_id are copied down only when the inner frame lacks them; a
        // value the inner frame already has is never overwritten.
        if (Json.String(inner["agent_id"]) is null && (Json.String(source["agent_id"]) ?? Json.String(source["agentId"])) is { } agentId)
            inner["agent_id"] = agentId;
        if (Json.String(inner["via"]) is null && ExtractVia(source) is { } via)
            inner["via"] = via;
        if (ExtractDeviceId(inner) is null && ExtractDeviceId(source) is { } deviceId)
            inner["device_id"] = deviceId;
        // Recursing lets an inner frame that is itself typed event, notify or push, or has no
        // type, be unwrapped again.
        return UnwrapEnvelope(inner, depth + 1);
    }

    /// <summary>
    /// Deep copy made by serializing and reparsing. The copy has no parent, so it can be edited or
    /// placed in a new JsonArray. If reparsing yields nothing, the copy is an empty object.
    /// </summary>
    static JsonObject Clone(JsonObject source)
        => Json.Dictionary(source.ToJsonString()) ?? [];

    /// <summary>
    /// Returns null for null, empty or whitespace-only input; any other type is trimmed and
    /// lower-cased before mapping.
    /// </summary>
    public static string? NormalizeType(string? raw)
    {
        if (raw is null)
            return null;
        var lowered = raw.Trim().ToLowerInvariant();
        if (lowered.Length == 0)
            return null;
        // Dotted names under the chat, session, channel and agent namespaces are reduced to their
        // last segment, e.g. session.turn.final gives final.
        if (new[] { "chat.", "session.", "channel.", "agent." }.Any(prefix => lowered.StartsWith(prefix, StringComparison.Ordinal)))
        {
            // Inside these namespaces, reply and agent or assistant messages map to message, not
            // to assistant as in the flat table below. A trailing dot such as "chat." leaves an
            // empty segment and gives null.
            return (lowered.Split('.').LastOrDefault()) switch
            {
                "user_message" => "user",
                "agent_message" or "assistant_message" or "reply" => "message",
                "" or null => null,
                var suffix => suffix,
            };
        }
        // In flat names, user-message aliases become user and assistant-style aliases become
        // assistant; anything else passes through lower-cased, e.g. FINAL becomes final.
        return lowered switch
        {
            "user_message" or "chat_user" => "user",
            "assistant_message" or "agent_message" or "channel_message" or "reply" => "assistant",
            _ => lowered,
        };
    }

    /// <summary>
    /// Via is the first string among via, channel, source and meta.via. A frame carrying both
    /// channel and source therefore reports channel. Parse and UnwrapEnvelope both use this order.
    /// </summary>
    public static string? ExtractVia(JsonObject payload)
        => Json.String(payload["via"])
           ?? Json.String(payload["channel"])
           ?? Json.String(payload["source"])
           ?? Json.String(Json.Object(payload["meta"])["via"]);

    /// <summary>
    /// Device id lookup order: device_id, deviceId, then device.id and device.device_id, and last
    /// device itself when it is a plain string.
    /// </summary>
    public static string? ExtractDeviceId(JsonObject payload)
    {
        if ((Json.String(payload["device_id"]) ?? Json.String(payload["deviceId"])) is { } direct)
            return direct;
        var device = Json.Object(payload["device"]);
        return Json.String(device["id"]) ?? Json.String(device["device_id"]) ?? Json.String(payload["device"]);
    }

    // Only the trailing rewrite tag is hidden from the chat view. Internal
    // suffixes like CALLID belong to the task chip/status, not the message body.
    public static string? ExtractText(JsonObject payload, string type)
        => ExtractRawText(payload, type) is { } raw ? ChatNoise.Stored(raw) : null;

    /// <summary>
    /// Finds message text under several layouts and returns the first match. The order is text,
    /// then message (for user, inbound and message frames only), then content and body strings,
    /// then a content array.
    /// </summary>
    static string? ExtractRawText(JsonObject payload, string type)
    {
        // Only a string-valued text counts; a number or object under text falls through to the
        // next key.
        if (payload["text"] is JsonValue direct && direct.TryGetValue<string>(out var value))
            return value;
        // message is read as text only for these types; elsewhere in Parse the same key feeds
        // ErrorText and BotMessage.
        if ((type == "user" || type == "inbound" || type == "message")
            && payload["message"] is JsonValue messageValue && messageValue.TryGetValue<string>(out var messageText))
            return messageText;
        if (payload["content"] is JsonValue content && content.TryGetValue<string>(out var contentText))
            return contentText;
        if (payload["body"] is JsonValue body && body.TryGetValue<string>(out var bodyText))
            return bodyText;
        // Content arrays are concatenated without separators. Strings are taken as they are, and
        // objects contribute their text or content, e.g. ["Hi ", {"text":"there"}] gives "Hi
        // there".
        if (payload["content"] is JsonArray parts)
        {
            var pieces = parts.Select(part =>
            {
                if (part is JsonValue piece && piece.TryGetValue<string>(out var pieceText))
                    return pieceText ?? string.Empty;
                var entry = part as JsonObject ?? new JsonObject();
                return (entry["text"] as JsonValue)?.GetValue<string>()
                    ?? (entry["content"] as JsonValue)?.GetValue<string>() ?? string.Empty;
            });
            var joined = string.Concat(pieces);
            // An array that contributes nothing yields null rather than an empty string, so the
            // frame counts as having no text.
            return joined.Length == 0 ? null : joined;
        }
        return null;
    }

    /// <summary>
    /// A user needs an id or a username; with both empty the result is null. avatar wins over
    /// avatar_url before UserAvatar.Normalize is applied.
    /// </summary>
    public static UserProfile? ParseUser(JsonNode? node)
    {
        if (node is not JsonObject payload)
            return null;
        var id = Json.String(payload["id"]) ?? string.Empty;
        var username = Json.String(payload["username"]) ?? string.Empty;
        if (id.Length == 0 && username.Length == 0)
            return null;
        return new UserProfile(id, username, Json.String(payload["email"]) ?? string.Empty,
            Json.String(payload["nickname"]) ?? string.Empty, Json.String(payload["role"]) ?? string.Empty,
            UserAvatar.Normalize(Json.String(payload["avatar"]) ?? Json.String(payload["avatar_url"])));
    }

    /// <summary>
    /// Rows without a string id are skipped; every other row is built by the shared ParseAgent
    /// overload below.
    /// </summary>
    public static IReadOnlyList<AgentSummary> ParseAgents(JsonNode? node)
    {
        if (node is not JsonArray arr)
            return [];
        var result = new List<AgentSummary>();
        foreach (var child in arr)
        {
            if (child is not JsonObject payload || Json.String(payload["id"]) is not { } id)
                continue;
            result.Add(ParseAgent(payload, id));
        }
        return result;
    }

    /// <summary>
    /// Single-agent variant used for a frame's agent field; returns null unless the node is an
    /// object with a string id.
    /// </summary>
    public static AgentSummary? ParseAgent(JsonNode? node)
    {
        if (node is not JsonObject payload || Json.String(payload["id"]) is not { } id)
            return null;
        return ParseAgent(payload, id);
    }

    /// <summary>
    /// Builds one AgentSummary from a row whose id the caller has already checked.
    /// </summary>
    static AgentSummary ParseAgent(JsonObject payload, string id)
    {
        var sync = Json.String(payload["sync"]);
        var model = Json.String(payload["model"]);
        var modelLabel = Json.String(payload["model_label"]);
        var selfCreated = Json.Bool(payload["self_created"]);
        // Title and description are clipped to the AgentPersona limits, and tags are joined and
        // normalized into one tag line.
        var title = AgentPersona.Clip(Json.String(payload["title"]), AgentPersona.TitleLimit);
        var description = AgentPersona.Clip(Json.String(payload["description"]), AgentPersona.DescriptionLimit);
        var tags = AgentPersona.NormalizeTagLine(AgentPersona.JoinTags(ParseStrings(payload["tags"])));
        var avatarPending = Json.Bool(payload["avatar_pending"]);
        // Only the exact string local selects AgentLocations.Local; a missing value, or "Local" in
        // another case, means Cloud.
        var location = Json.String(payload["location"]) == "local" ? AgentLocations.Local : AgentLocations.Cloud;
        var nodeName = Json.String(payload["node_name"]) ?? string.Empty;
        // Avatar style falls back to image when neither spelling is present, and an avatar color
        // goes through GrokAvatar.ExplicitColorOrNull.
        var avatarStyle = Json.String(payload["avatar_style"]) ?? Json.String(payload["avatarStyle"]) ?? "image";
        var avatarColor = GrokAvatar.ExplicitColorOrNull(Json.String(payload["avatar_color"]) ?? Json.String(payload["avatarColor"]));
        var avatarPreset = ParseAvatarPreset(payload["avatar_preset"] ?? payload["avatarPreset"]);
        // Absent from the contract when the authority has nothing to gate: that is
        // "don't hide" (the catalog's no-delete list), not "deletable".
        var canDelete = payload["can_delete"] is JsonValue ? Json.Bool(payload["can_delete"]) : (bool?)null;
        // The display name comes from ParseAgentName and the avatar from ParseAvatarUrl, each
        // searching many keys. CanConfigureFlag and CanShareFlag are null when their key is
        // absent, as canDelete is.
        var row = new AgentSummary(id, ParseAgentName(payload, id), ParseAvatarUrl(payload),
            sync, model, modelLabel, selfCreated, title, description, tags,
            avatarPending, location, nodeName, avatarStyle, avatarColor, avatarPreset, canDelete,
            // The sidebar fetches this state before the picker opens; string-first, which
            // is why it must survive this boundary exactly like every other agent fact.
            UsageLimitCard.ParseGate(payload["service_gate"] ?? payload["serviceGate"]))
        {
            ShareRole = Json.String(payload["share_role"])?.ToLowerInvariant(),
            OwnerUserId = Json.String(payload["owner_user_id"]),
            OwnerName = Json.String(payload["owner_name"]) ?? string.Empty,
            CanConfigureFlag = payload["can_configure"] is JsonValue ? Json.Bool(payload["can_configure"]) : (bool?)null,
            CanShareFlag = payload["can_share"] is JsonValue ? Json.Bool(payload["can_share"]) : (bool?)null,
        };
        return row;
    }

    /// <summary>
    /// A preset needs integer shape and color and must pass DouPreset.IsValid; otherwise the result
    /// is null.
    /// </summary>
    internal static DouPreset? ParseAvatarPreset(JsonNode? node)
    {
        if (node is not JsonObject row
            || Json.Int(row["shape"]) is not { } shape || Json.Int(row["color"]) is not { } color) return null;
        var preset = new DouPreset(shape, color);
        return preset.IsValid ? preset : null;
    }

    /// <summary>
    /// Returns null when placements is absent, which is distinct from an empty list for an array
    /// with no usable rows. Rows need a positive id and a non-blank trimmed name. Model labels
    /// prefer label over ref and skip blank ones.
    /// </summary>
    static IReadOnlyList<AgentPlacement>? ParsePlacements(JsonNode? node)
    {
        if (node is not JsonArray array) return null;
        var result = new List<AgentPlacement>();
        foreach (var child in array.OfType<JsonObject>())
        {
            if (Json.Int(child["id"]) is not { } id || id <= 0) continue;
            var name = Json.String(child["name"])?.Trim() ?? string.Empty;
            if (name.Length == 0) continue;
            var labels = new List<string>();
            if (child["models"] is JsonArray models)
                foreach (var model in models.OfType<JsonObject>())
                    if ((Json.String(model["label"]) ?? Json.String(model["ref"])) is { } label && !string.IsNullOrWhiteSpace(label))
                        labels.Add(label);
            result.Add(new AgentPlacement(id, name, Json.Bool(child["online"]), AgentPlacement.JoinModels(labels)));
        }
        return result;
    }

    /// <summary>
    /// Parse builds this only for hello_ok frames; a non-object voice_call gives null.
    /// </summary>
    static VoiceCallInfo? ParseVoiceCall(JsonNode? node)
    {
        if (node is not JsonObject payload)
            return null;
        // Per-agent voice inventory.
        var voices = new List<VoiceOption>();
        // Voice ids are deduplicated ignoring case, so the first of "Alto" and "alto" wins. Gender
        // becomes f, m, or n for anything else. A blank label falls back to the id.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (payload["voices"] is JsonArray rawVoices)
            foreach (var node2 in rawVoices)
                if (node2 is JsonObject row && Json.String(row["id"]) is { Length: > 0 } id && seen.Add(id))
                {
                    var gender = Json.String(row["gender"])?.ToLowerInvariant() switch { "f" => "f", "m" => "m", _ => "n" };
                    voices.Add(new VoiceOption(id, Json.String(row["label"]) is { Length: > 0 } l ? l : id, gender, Json.String(row["style"])));
                }
        var prefs = new Dictionary<string, string>(StringComparer.Ordinal);
        // Preference keys are trimmed and lower-cased, e.g. " Agent7 " becomes agent7. Blank keys
        // and non-string or empty voice ids are skipped.
        if (payload["voice_prefs"] is JsonObject rawPrefs)
            foreach (var (agentId, value) in rawPrefs)
                if (!string.IsNullOrWhiteSpace(agentId) && Json.String(value) is { Length: > 0 } voiceId)
                    prefs[agentId.Trim().ToLowerInvariant()] = voiceId;
        return new VoiceCallInfo(ParseStrings(payload["agents"]), Json.Long(payload["max_ms"]))
        {
            Voices = voices, DefaultVoice = Json.String(payload["default_voice"]), VoicePrefs = prefs,
            VoiceSwitch = Json.Bool(payload["voice_switch"]), VoicePreview = Json.Bool(payload["voice_preview"]),
        };
    }

    /// <summary>
    /// Decodes call_ frames. state and role are lower-cased, and TaskState repeats the state only
    /// for call_task.
    /// </summary>
    public static CallFrame ParseCallFrame(string type, JsonObject payload)
    {
        byte[]? audio = null;
        // Audio is decoded only for call_audio and call_voice_sample frames with a non-empty audio
        // string.
        if (type is "call_audio" or "call_voice_sample" && Json.RawString(payload["audio"]) is { Length: > 0 } base64)
        {
            try
            {
                // Invalid base64 raises FormatException, which is caught below so the frame still
                // parses with null audio.
                var raw = Convert.FromBase64String(base64);
                // An odd byte count drops its last byte so the length is even, e.g. 7 decoded
                // bytes become 6.
                audio = raw.Length % 2 == 0 ? raw : raw[..^1];
            }
            catch (FormatException) { audio = null; }
        }
        return new CallFrame
        {
            Type = type,
            CallId = Json.String(payload["call_id"]),
            AgentId = Json.String(payload["agent_id"]),
            State = Json.String(payload["state"])?.ToLowerInvariant(),
            Reason = Json.String(payload["reason"]),
            MaxMs = Json.Long(payload["max_ms"]),
            DurationMs = Json.Long(payload["duration_ms"]),
            Audio = audio,
            Role = Json.String(payload["role"])?.ToLowerInvariant(),
            Text = Json.String(payload["text"]),
            TaskId = Json.String(payload["task_id"]),
            TaskState = type == "call_task" ? Json.String(payload["state"])?.ToLowerInvariant() : null,
            Request = Json.String(payload["request"]),
            Code = Json.String(payload["code"]),
            Message = Json.String(payload["message"]),
            Voice = Json.String(payload["voice"]),
            RequestId = Json.String(payload["request_id"]),
            Rate = Json.Long(payload["rate"]),
        };
    }

    /// <summary>
    /// Keeps only elements that Json.String turns into a string, without trimming and without
    /// dropping empty strings. ParseNames and ParseStringList apply stricter filters.
    /// </summary>
    static IReadOnlyList<string> ParseStrings(JsonNode? node)
    {
        if (node is not JsonArray arr)
            return [];
        return arr.Select(Json.String).OfType<string>().ToList();
    }

    /// <summary>
    /// Model rows need ref or modelKey. The label falls back to that key and provider to empty.
    /// Origin is local only for a case-insensitive "local" and cloud otherwise.
    /// </summary>
    static IReadOnlyList<ModelOption> ParseModels(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var out_ = new List<ModelOption>();
        foreach (var child in arr)
        {
            if (child is not JsonObject payload) continue;
            var key = Json.String(payload["ref"]) ?? Json.String(payload["modelKey"]);
            if (key is null) continue;
            out_.Add(new ModelOption(key, Json.String(payload["label"]) ?? key,
                Json.String(payload["provider"]) ?? string.Empty, Json.Bool(payload["current"]),
                ModelOrigin(payload["origin"])));
        }
        return out_;
    }

    static string ModelOrigin(JsonNode? node)
        => string.Equals(Json.String(node), "local", StringComparison.OrdinalIgnoreCase) ? "local" : "cloud";

    /// <summary>
    /// Public catalog rows need a non-blank key and name after trimming. source defaults to
    /// registry, auth to none and review to unreviewed. Inputs, MCP servers, skills and hub details
    /// come from the helpers below.
    /// </summary>
    public static IReadOnlyList<PublicCapabilityItem> ParsePublicCatalog(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var out_ = new List<PublicCapabilityItem>(arr.Count);
        foreach (var child in arr)
        {
            if (child is not JsonObject payload) continue;
            var key = Json.String(payload["key"])?.Trim();
            var name = Json.String(payload["name"])?.Trim();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name)) continue;
            out_.Add(new PublicCapabilityItem(key, name,
                    Json.String(payload["summary"]) ?? string.Empty,
                    Json.String(payload["source"]) ?? "registry",
                    Json.String(payload["auth"]) ?? "none",
                    Json.String(payload["icon"]),
                    Json.String(payload["doc_url"]) ?? Json.String(payload["docUrl"]),
                    Json.String(payload["category"]) ?? string.Empty,
                    Json.String(payload["publisher"]) ?? string.Empty,
                    Json.String(payload["aliases"]) ?? string.Empty,
                    Json.String(payload["review"]) ?? "unreviewed",
                    Json.Bool(payload["installable"]), Json.String(payload["reason"]),
                    Json.Bool(payload["installed"]), Json.Bool(payload["enabled"]),
                    Json.Bool(payload["requested"]))
            { Inputs = ParseInputs(payload["inputs"]), Oauth = Json.Bool(payload["oauth"]), McpServers = ParseNames(payload["mcp_servers"]), Skills = ParseNames(payload["skills"]), Hub = ParseSkillHub(payload["hub"]) });
        }
        return out_;
    }

    /// Source authority for a Skills Hub row; owner + slug required.
    public static SkillHubInfo? ParseSkillHub(JsonNode? node)
    {
        // Returns null when owner is missing or blank. owner_name falls back to owner, and
        // downloads and stars clamp negatives to 0. Featured stays null unless featured is a JSON
        // boolean.
        if (node is not JsonObject payload) return null;
        var owner = Json.String(payload["owner"])?.Trim();
        if (string.IsNullOrEmpty(owner)) return null;
        var ownerName = Json.String(payload["owner_name"])?.Trim();
        return new SkillHubInfo(
            owner, string.IsNullOrEmpty(ownerName) ? owner : ownerName,
            Json.String(payload["slug"])?.Trim() ?? string.Empty,
            Json.String(payload["original_name"])?.Trim() ?? string.Empty,
            Json.String(payload["url"]),
            Math.Max(0, Json.Long(payload["downloads"]) ?? 0),
            Math.Max(0, Json.Int(payload["stars"]) ?? 0),
            Json.String(payload["version"])?.Trim() ?? string.Empty,
            Json.String(payload["updated_at"]),
            Json.String(payload["license"]),
            ParseNames(payload["topics"]),
            Json.String(payload["audit"]) ?? string.Empty,
            Json.String(payload["avatar_url"]),
            Json.String(payload["readme_url"]))
        { Featured = payload["featured"] is JsonValue flag && flag.TryGetValue<bool>(out var v) ? v : null };
    }

    /// <summary>
    /// Import result for bot_imported frames. Template and agent strings default to empty, and
    /// everything describing what was applied is read from the applied object.
    /// </summary>
    internal static BotImportResult ParseBotImport(JsonNode payload)
    {
        var applied = payload["applied"];
        // Routine outcomes come from applied.routines; a missing applied object leaves the list
        // empty.
        var routines = ParseRoutineOutcomes(applied?["routines"]);
        return new BotImportResult(
            Json.String(payload["template_id"]) ?? string.Empty,
            Json.String(payload["template_name"]) ?? string.Empty,
            Json.String(payload["agent"]?["id"]) ?? string.Empty,
            Json.String(payload["agent"]?["name"]) ?? string.Empty,
            Json.Bool(applied?["instructions"]), Json.Bool(applied?["memory"]),
            ParseNames(applied?["skills_ready"]), ParseNames(applied?["skills_missing"]),
            ParseNames(applied?["integrations"]), routines, ParseNames(applied?["errors"]))
        { RoutinesPaused = Json.Bool(applied?["routines_paused"]), TemplateVersion = Json.Int(applied?["template_version"]) ?? 0 };
    }

    /// <summary>
    /// Routine rows are not filtered, so a row without name or cron still appears with empty
    /// strings.
    /// </summary>
    internal static IReadOnlyList<BotRoutineOutcome> ParseRoutineOutcomes(JsonNode? node)
    {
        var routines = new List<BotRoutineOutcome>();
        if (node is JsonArray rows)
            foreach (var row in rows.OfType<JsonObject>())
                routines.Add(new BotRoutineOutcome(
                    Json.String(row["name"]) ?? string.Empty, Json.String(row["cron"]) ?? string.Empty,
                    Json.Bool(row["ok"]), Json.String(row["error"]), Json.Bool(row["enabled"])));
        return routines;
    }

    /// <summary>
    /// Visibility is public only for the exact string public; any other value, including a missing
    /// one, becomes team.
    /// </summary>
    internal static BotPublishResult ParseBotPublished(JsonNode payload)
        => new(Json.String(payload["template_id"]) ?? string.Empty, Json.Int(payload["version"]) ?? 0,
            Json.String(payload["share_url"]),
            Json.String(payload["visibility"]) == "public" ? "public" : "team",
            ParseNames(payload["warnings"]));

    /// <summary>
    /// Routine results for bot_routines_enabled frames; a missing agent_id becomes an empty string.
    /// </summary>
    internal static BotRoutinesResult ParseBotRoutines(JsonNode payload)
        => new(Json.String(payload["agent_id"]) ?? string.Empty, Json.Bool(payload["enabled"]),
            ParseRoutineOutcomes(payload["routines"]));

    /// <summary>
    /// Keeps only string elements, trimmed, and drops blank ones, e.g. [" a ", "", 3] gives ["a"].
    /// </summary>
    public static IReadOnlyList<string> ParseNames(JsonNode? node)
    {
        if (node is not JsonArray a || a.Count == 0) return [];
        var list = new List<string>(a.Count);
        foreach (var n in a)
        {
            if (n is JsonValue v && v.TryGetValue<string>(out var s))
            {
                var t = s.Trim();
                if (t.Length > 0) list.Add(t);
            }
        }
        return list;
    }

    /// <summary>
    /// Inputs need a non-blank trimmed name. The title falls back to the name, and help_url is kept
    /// only if ParseHelpUrl accepts it.
    /// </summary>
    public static IReadOnlyList<CapabilityInput> ParseInputs(JsonNode? node)
    {
        if (node is not JsonArray a || a.Count == 0) return [];
        var list = new List<CapabilityInput>(a.Count);
        foreach (var n in a)
        {
            if (n is not JsonObject o) continue;
            var name = Json.String(o["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) continue;
            var title = Json.String(o["title"])?.Trim();
            list.Add(new CapabilityInput(
                name!, string.IsNullOrEmpty(title) ? name! : title!,
                Json.String(o["description"]) ?? string.Empty,
                o["required"] is null || Json.Bool(o["required"]),  // absent = required, mirrors the server
                Json.Bool(o["secret"]),
                ParseHelpUrl(Json.String(o["help_url"]))));
        }
        return list;
    }

    /// Absolute http(s) only; anything else drops so arbitrary schemes never reach the client.
    public static string? ParseHelpUrl(string? value)
    {
        // Values are trimmed first. Empty values, values longer than 400 characters, relative URLs
        // and any scheme other than http or https give null.
        var u = value?.Trim();
        // An accepted value comes back in Uri.ToString form, so it may differ in spelling from the
        // input, e.g. an upper-case host is lower-cased.
        return string.IsNullOrEmpty(u) || u.Length > 400
               || !Uri.TryCreate(u, UriKind.Absolute, out var uri)
               || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                   ? null : uri.ToString();
    }

    /// `inputs_set` names present in `capabilities[]`, keyed by key. Absent → omitted (keep previous).
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> ParseInstallationInputs(JsonNode? node)
    {
        // A key missing from the map means keep the stored inputs, while a present but empty
        // inputs_set maps to an empty list. A repeated key keeps its last row.
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (node is not JsonArray a) return map;
        foreach (var n in a)
        {
            if (n is not JsonObject o) continue;
            var key = Json.String(o["key"])?.Trim();
            if (string.IsNullOrEmpty(key)) continue;
            if (o["inputs_set"] is not JsonArray arr) continue;   // absent → keep previous
            map[key!] = arr.Select(n => Json.String(n)?.Trim()).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
        }
        return map;
    }

    /// Remote-MCP auth state keyed by capability key. Rows with no auth are omitted.
    public static IReadOnlyDictionary<string, CapabilityAuthState> ParseInstallationAuth(JsonNode? node)
    {
        // Auth status is lower-cased. Rows with no key, no status, or status none in any case are
        // left out. url and reason stay nullable.
        var map = new Dictionary<string, CapabilityAuthState>(StringComparer.Ordinal);
        if (node is not JsonArray a) return map;
        foreach (var n in a)
        {
            if (n is not JsonObject o) continue;
            var key = Json.String(o["key"])?.Trim();
            if (string.IsNullOrEmpty(key)) continue;
            var state = Json.String(o["auth_status"])?.Trim();
            if (string.IsNullOrEmpty(state) || string.Equals(state, "none", StringComparison.OrdinalIgnoreCase)) continue;
            map[key!] = new CapabilityAuthState(state!.ToLowerInvariant(),
                Json.String(o["auth_url"]), Json.String(o["auth_reason"]));
        }
        return map;
    }

    /// <summary>
    /// Capability keys with their enabled flag, in array order; rows with a blank key are skipped,
    /// and a repeated key appears twice.
    /// </summary>
    public static IReadOnlyList<(string Key, bool Enabled)> ParseInstallations(JsonNode? node)
    {
        if (node is not JsonArray array) return [];
        var result = new List<(string Key, bool Enabled)>(array.Count);
        foreach (var child in array)
        {
            if (child is not JsonObject row) continue;
            var key = Json.String(row["key"])?.Trim();
            if (string.IsNullOrEmpty(key)) continue;
            result.Add((key, row["enabled"] is null || Json.Bool(row["enabled"])));  // absent enabled = on
        }
        return result;
    }

    /// <summary>
    /// Admin catalog rows need a non-blank key and name. kind defaults to mcp, source to admin and
    /// auth to none, and installable is true when absent.
    /// </summary>
    public static IReadOnlyList<CapabilityItem> ParseCatalog(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var out_ = new List<CapabilityItem>(arr.Count);
        foreach (var child in arr)
        {
            if (child is not JsonObject payload) continue;
            var key = Json.String(payload["key"])?.Trim();
            var name = Json.String(payload["name"])?.Trim();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name)) continue;
            var item = new CapabilityItem(key!, name!,
                Json.String(payload["summary"]) ?? string.Empty,
                Json.String(payload["kind"]) ?? "mcp",
                Json.String(payload["source"]) ?? "admin",
                Json.String(payload["auth"]) ?? "none",
                Json.String(payload["icon"]),
                Json.String(payload["doc_url"]) ?? Json.String(payload["docUrl"]),
                payload["installable"] is null || Json.Bool(payload["installable"]),
                Json.Bool(payload["installed"]), Json.Bool(payload["enabled"]),
                Json.String(payload["installed_at"]) ?? Json.String(payload["installedAt"]))
            { Mine = Json.Bool(payload["mine"]), Oauth = Json.Bool(payload["oauth"]), Inputs = ParseInputs(payload["inputs"]) };
            // Unlike ParseInstallationInputs, a missing inputs_set here gives an empty list rather
            // than leaving the item out.
            item.InputsSet = payload["inputs_set"] is JsonArray inputs
                ? inputs.Select(n => Json.String(n)?.Trim()).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList()
                : [];
            out_.Add(item);
        }
        return out_;
    }

    /// <summary>
    /// max_agents, storage_gb and quota_usd stay nullable. Counts and usage default to 0, the two
    /// states to ok, and can_upload to true when the key is absent.
    /// </summary>
    static ClientEntitlement? ParseEntitlement(JsonNode? node)
    {
        if (node is not JsonObject payload) return null;
        return new ClientEntitlement(
            Json.Int(payload["max_agents"]),
            Json.Int(payload["agent_count"]) ?? 0,
            Json.Bool(payload["can_create_agent"]),
            Json.Int(payload["storage_gb"]),
            Json.Int(payload["storage_used_mb"]) ?? 0,
            Json.String(payload["storage_state"]) ?? "ok",
            payload["can_upload"] is null || Json.Bool(payload["can_upload"]),
            Json.Bool(payload["interop_enabled"]),
            Json.Double(payload["quota_usd"] ?? payload["quotaUsd"]),
            Json.Double(payload["quota_used_usd"] ?? payload["quotaUsedUsd"]) ?? 0d,
            Json.String(payload["quota_state"] ?? payload["quotaState"]) ?? "ok");
    }

    /// Prefer the gateway's human display name once present.
    ///
    /// Feishu's METHODS snapshot transiently carries the received App ID as
    /// the agent name. The display name normally arrives shortly afterward;
    /// until then keep the canonical agent ID instead of exposing a
    /// platform credential in both the roster and the conversation header.
    public static string ParseAgentName(JsonObject payload, string id)
    {
        // Collects candidate names in priority order, dropping blanks and case-insensitive
        // duplicates. It then prefers the first candidate that does not look like an agent id.
        var names = new List<string>();
        void Append(string? value)
        {
            var trimmed = value?.Trim();
            // Duplicates are detected ignoring case, so "Helper" and "helper" keep only the
            // spelling seen first.
            if (string.IsNullOrEmpty(trimmed) || names.Any(existing => string.Equals(existing, trimmed, StringComparison.OrdinalIgnoreCase)))
                return;
            names.Add(trimmed);
        }

        // Flat fields first — consistent with the previous behavior for
        // payloads that already carry a plain display name.
        foreach (var key in new[] {
            "display_name", "displayName", "nickname", "nick", "feishu_name", "feishuName",
            "bot_name", "botName", "app_name", "appName", "identity_name", "identityName",
            "agent_name", "agentName", "label", "name" })
        {
            // Flat keys are read in the listed order, so display_name outranks nickname and name
            // comes last.
            Append(Json.String(payload[key]));
        }

        // Nested platform/profile objects — the Feishu bot roster frame
        // places the usable label under `feishu` / `bot` / `profile`.
        foreach (var nestedKey in new[] { "feishu", "lark", "bot", "profile", "app", "identity" })
        {
            // Nested objects are searched only after all flat keys, so any flat label outranks a
            // nested display name.
            if (payload[nestedKey] is not JsonObject nested) continue;
            foreach (var key in new[] { "display_name", "displayName", "nickname", "name", "label" })
            {
                Append(Json.String(nested[key]));
            }
        }

        // Falls back to the first candidate even if it looks like an id, then to the id itself.
        // For example, {"display_name":"jw12","name":"Helper"} with id jw12 gives Helper, and {}
        // gives jw12.
        return names.FirstOrDefault(name => !LooksLikeAgentId(name, id))
               ?? names.FirstOrDefault()
               ?? id;
    }

    /// <summary>
    /// Matches names that start with jw followed by digits, ignoring case. Together with the
    /// whitespace check, jw42 counts as id-like but "jw42 helper" does not.
    /// </summary>
    static readonly Regex AgentIdPattern = new("^jw\\d+", RegexOptions.IgnoreCase);
    static readonly Regex WhitespacePattern = new("\\s");

    /// <summary>
    /// A name looks like an id when it equals the id ignoring case, ends with -shim, or matches the
    /// jw pattern and contains no whitespace.
    /// </summary>
    public static bool LooksLikeAgentId(string name, string id) =>
        string.Equals(name, id, StringComparison.OrdinalIgnoreCase) || name.EndsWith("-shim", StringComparison.Ordinal)
         || (AgentIdPattern.IsMatch(name) && !WhitespacePattern.IsMatch(name));

    /// <summary>
    /// Returns the first http or https avatar URL found in the payload or in nested platform
    /// objects up to two levels down.
    /// </summary>
    public static Uri? ParseAvatarUrl(JsonObject payload) => ParseAvatarUrl(payload, 0);

    static Uri? ParseAvatarUrl(JsonObject payload, int depth)
    {
        // At each level the keys are tried in the listed order, so avatar_url outranks avatar and
        // icon, and every flat key is checked before any nested object.
        foreach (var key in new[] {
            "avatar_url", "avatarUrl", "avatar_origin", "avatarOrigin",
            "avatar_640", "avatar_240", "avatar_72",
            "feishu_avatar", "feishuAvatar", "lark_avatar", "larkAvatar",
            "icon_url", "iconUrl", "image_url", "imageUrl", "photo_url",
            "avatar", "icon" })
        {
            if (HttpUrl(payload[key]) is { } url) return url;
        }
        // Recursion stops at depth 2, so the flat keys of payload.bot.profile are still searched
        // but nothing below it is.
        if (depth >= 2) return null;
        foreach (var key in new[] { "feishu", "lark", "bot", "profile", "app" })
        {
            if (payload[key] is JsonObject nested && ParseAvatarUrl(nested, depth + 1) is { } url)
                return url;
        }
        return null;
    }

    static Uri? HttpUrl(JsonNode? node)
    {
        // A node can be a URL string, or an object holding url, avatar_url, avatarUrl, href or
        // src.
        if (HttpUrl(Json.String(node)) is { } direct) return direct;
        if (node is not JsonObject nested) return null;
        foreach (var key in new[] { "url", "avatar_url", "avatarUrl", "href", "src" })
            if (HttpUrl(Json.String(nested[key])) is { } url) return url;
        return null;
    }

    static Uri? HttpUrl(string? raw)
    {
        if (raw is null) return null;
        // Absolute URLs must use http or https. A value starting with / is resolved against
        // EllaRaApi.Origin, e.g. /avatars/1.png becomes that origin plus the path. Anything else
        // gives null.
        if (Uri.TryCreate(raw, UriKind.Absolute, out var absolute)
            && absolute.Scheme is "http" or "https") return absolute;
        return raw.StartsWith('/') && Uri.TryCreate(EllaRaApi.Origin, raw, out var relative) ? relative : null;
    }

    /// <summary>
    /// History rows in array order. Elements that are not objects are treated as empty objects and
    /// then follow the same rules.
    /// </summary>
    public static IReadOnlyList<HistoryMessage> ParseMessages(JsonNode? node)
    {
        if (node is not JsonArray arr)
            return [];
        var messages = new List<HistoryMessage>();
        // fallback counts every element, including skipped ones, so a missing id becomes h- plus
        // the array index, e.g. the third element gives h-2.
        var fallback = -1;
        foreach (var child in arr)
        {
            fallback += 1;
            var payload = child as JsonObject ?? [];
            var role = MessageRoles.Parse(Json.String(payload["role"]));
            // The raw role string doubles as the type for ExtractText, so message text is read for
            // user and message roles, and a missing role behaves like message.
            var content = ExtractText(payload, Json.String(payload["role"]) ?? "message") ?? string.Empty;
            var attachments = ChatMedia.ParseJson(payload);
            var id = Json.String(payload["id"]);
            var inferredKind = MessageKinds.Infer(Json.String(payload["kind"]), id);
            // A row is skipped only when all of these hold: it has no text, it parses as assistant
            // though its role is not literally assistant, it has no inferred kind, and it has no
            // attachments.
            if (content.Length == 0 && role == MessageRole.Assistant && !string.Equals(Json.String(payload["role"]), "assistant", StringComparison.OrdinalIgnoreCase) && inferredKind is null && attachments.Count == 0)
                continue;
            // Timestamp keys are tried as record_timestamp, timestamp, created_at, then createdAt;
            // an unreadable date leaves the timestamp null.
            var date = payload["record_timestamp"] ?? payload["timestamp"] ?? payload["created_at"] ?? payload["createdAt"];
            messages.Add(new HistoryMessage(id ?? $"h-{fallback}", role, content,
                Json.Date(date, null),
                Json.String(payload["run_id"]) ?? Json.String(payload["runId"]))
            {
                Sequence = Json.Int(payload["seq"]) ?? Json.Int(payload["sequence"]),
                SenderAgentId = Json.String(payload["sender_agent_id"]) ?? Json.String(payload["senderAgentId"]),
                SenderUserId = Json.String(payload["sender_user_id"]),
                IdempotencyKey = Json.String(payload["idempotency_key"]) ?? Json.String(payload["idempotencyKey"]),
                RelayId = Json.String(payload["relay_id"]), RelayLeg = Json.String(payload["relay_leg"]),
                Kind = inferredKind,
                DeliveryState = MessageDeliveryStates.Normalize(Json.String(payload["delivery_state"]) ?? Json.String(payload["deliveryState"])),
                SessionId = Json.String(payload["session_id"]) ?? Json.String(payload["sessionId"]),
                Deleted = Json.Bool(payload["deleted"]),
                Attachments = attachments,
                ReplyToMessageId = Json.String(payload["reply_to_message_id"]) ?? Json.String(payload["replyToMessageId"]),
                IsBackgroundInjected = IsBackgroundInjected(payload),
                IsProgress = GatewayProgressRows.IsIntermediate(role,
                    Json.String(payload["idempotency_key"]) ?? Json.String(payload["idempotencyKey"]),
                    Json.String(payload["delivery_state"]) ?? Json.String(payload["deliveryState"]),
                    Json.String(payload["run_id"]) ?? Json.String(payload["runId"])),
            });
        }
        return messages;
    }

    /// <summary>
    /// Needs both injected true and origin background, compared after trimming and ignoring case.
    /// </summary>
    static bool IsBackgroundInjected(JsonObject payload)
        => Json.Bool(payload["injected"])
            && string.Equals(Json.String(payload["origin"])?.Trim(), "background", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps non-empty strings without trimming; used for deleted message ids and the created and
    /// skipped lists of space invites.
    /// </summary>
    static IReadOnlyList<string> ParseStringList(JsonNode? node)
    {
        if (node is not JsonArray arr) return [];
        var result = new List<string>(arr.Count);
        foreach (var child in arr)
        {
            var value = Json.String(child);
            if (!string.IsNullOrEmpty(value)) result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Builds the login result only when the token passes TokenRules.IsValid and the client
    /// endpoint is accepted; either failure returns null.
    /// </summary>
    public static DesktopLoginSuccess? ParseLoginSuccess(JsonObject payload)
    {
        var token = Json.String(payload["token"]);
        if (!TokenRules.IsValid(token)) return null;
        // The token authenticates against today's hard-coded host, so a body
        // endpoint is never allowed to redirect persistence (Swift's guard).
        if (!HasTrustedClientEndpoint(payload)) return null;
        var clientObject = payload["client"] as JsonObject;
        // Without a client url the default ClientSocket is used, and a url that does not parse as
        // absolute after trimming also falls back to ClientSocket.
        var clientEndpoint = Uri.TryCreate((Json.String(clientObject?["url"]) ?? EllaRaApi.ClientSocket.AbsoluteUri).Trim(), UriKind.Absolute, out var parsedClient)
            ? parsedClient : EllaRaApi.ClientSocket;
        // device_id defaults to empty. The protocol defaults to ellara-client/1, the same default
        // HasTrustedClientEndpoint checks.
        return new DesktopLoginSuccess(token, Json.String(payload["device_id"]) ?? string.Empty,
            ParseUser(payload["user"]), ParseAgents(payload["agents"]),
            new ClientEndpoint(clientEndpoint, Json.String(clientObject?["protocol"]) ?? "ellara-client/1"));
    }

    /// <summary>
    /// A missing client url or protocol is replaced with the defaults before
    /// EllaRaApi.AcceptsClientEndpoint decides, so a login with no client object is judged on the
    /// default endpoint.
    /// </summary>
    public static bool HasTrustedClientEndpoint(JsonObject payload)
    {
        var client = payload["client"] as JsonObject;
        return EllaRaApi.AcceptsClientEndpoint(Json.String(client?["url"]) ?? EllaRaApi.ClientSocket.AbsoluteUri, Json.String(client?["protocol"]) ?? "ellara-client/1");
    }

    /// <summary>
    /// Rebuilds exchange entries for agent_exchange_list frames by turning each row into a relay
    /// frame and running it through Parse.
    /// </summary>
    static IReadOnlyList<ExchangeEntry> ParseExchangeEntries(JsonNode? value)
    {
        if (value is not JsonArray rows) return [];
        var entries = new List<ExchangeEntry>();
        // Only the first 200 rows are read; later rows are ignored.
        foreach (var node in rows.Take(200))
        {
            if (node is not JsonObject row) continue;
            var state = RelayStates.Normalize(Json.String(row["state"]));
            // Rows whose state RelayStates.Normalize does not recognize are skipped.
            if (state is null) continue;
            var createdMs = Json.Long(row["created_ms"]) ?? 0L;
            var finishedMs = Json.Long(row["finished_ms"]) ?? 0L;
            // created_ms must be positive and neither time may exceed MaxUnixMs, so
            // FromUnixTimeMilliseconds below is never handed an out-of-range value.
            if (createdMs <= 0 || createdMs > MaxUnixMs || finishedMs > MaxUnixMs) continue;
            // The row is deep-cloned so setting type and occurred_at leaves the incoming array
            // unchanged.
            var frame = (JsonObject)row.DeepClone();
            // replied becomes agent_relay_result, failed states become agent_relay_error, and
            // everything else becomes agent_relay_started. None of these is agent_exchange_list,
            // so the nested Parse does not recurse further.
            frame["type"] = state == "replied" ? "agent_relay_result"
                : RelayStates.Failed(state) ? "agent_relay_error" : "agent_relay_started";
            // occurred_at is finished_ms when positive, else created_ms; e.g. created 1000 with
            // finished 0 gives 1000.
            frame["occurred_at"] = finishedMs > 0 ? finishedMs : createdMs;
            // A row is kept only when Parse yields an event and AgentExchange.FromEvent accepts it
            // with created_ms as the creation time.
            if (Parse(frame) is { } relayEvent
                && AgentExchange.FromEvent(relayEvent, DateTimeOffset.FromUnixTimeMilliseconds(createdMs)) is { } entry)
                entries.Add(entry);
        }
        return entries;
    }
}
