/*
 * Builds the outgoing JSON frames for the gateway connection. Each frame builder fills a
 * JsonObject whose "type" field names the request, adds the required fields, adds optional fields
 * only when they carry a value, and hands the object to Json.Encode for the bytes to send. The
 * class has no mutable state; its only shared data are the readonly constants and the two readonly
 * lists LocalMethods and Features, which Hello advertises as caps and features, with LocalMethods
 * also the default method list in LocalCaps. Call frames validate their id with the shared
 * pattern, and both audio builders reject empty, oversized or odd-length PCM before encoding.
 */
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Ui;
using EllaRa.Core.Workspace;
using System.Text.Json.Nodes;

namespace EllaRa.Core.Protocol;

public static class ClientFrame
{
    /// <summary>
    /// Listed in Features, so Hello advertises voice-call support through this constant rather than
    /// a literal.
    /// </summary>
    public const string VoiceCallFeature = "voice_call_v1";
    public const string AvatarPresetFeature = "agent_avatar_preset_v1";
    public const int CallSampleRate = 24_000;
    public const int CallAudioChunkBytes = 4800;
    /// <summary>
    /// Upper bound on raw PCM bytes enforced by CallAudio, checked before base64 encoding; 48000
    /// raw bytes become 64000 base64 characters on the wire.
    /// </summary>
    public const int CallAudioByteLimit = 48000;
    /// <summary>
    /// Cap that CallText applies to the trimmed text, measured in UTF-16 chars rather than bytes or
    /// graphemes.
    /// </summary>
    public const int CallTextLimit = 4000;
    /// <summary>
    /// Upper bound on raw PCM bytes for VoiceAudio, a much smaller cap than the 48000 bytes allowed
    /// for call audio.
    /// </summary>
    public const int VoiceAudioByteLimit = 6400;
    /// <summary>
    /// The anchors make the whole id match: 1 to 64 characters drawn only from ASCII letters,
    /// digits, underscore and hyphen. An empty string, a 65-character id or one holding a dot or
    /// space fails.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CallIdPattern =
        new(@"^[A-Za-z0-9_-]{1,64}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The null test runs first because Regex.IsMatch throws on a null input; this way a null id
    /// just returns false.
    /// </summary>
    public static bool IsValidCallId(string callId)
        => callId != null && CallIdPattern.IsMatch(callId);

    /// <summary>
    /// Format "N" yields 32 hex digits with no hyphens, so the id is 5 + 32 = 37 characters and
    /// always passes IsValidCallId.
    /// </summary>
    public static string NewCallId() => "call-" + System.Guid.NewGuid().ToString("N");

    /// <summary>
    /// Opens a voice call. Both ids are checked before anything is built, so an invalid call id or
    /// blank agent id throws and no frame is produced.
    /// </summary>
    public static byte[] CallStart(string callId, string agentId, string? voice = null)
    {
        RequireCallId(callId);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId, nameof(agentId));
        var payload = new JsonObject
        {
            ["type"] = "call_start",
            ["call_id"] = callId,
            ["agent_id"] = agentId,
        };
        // A null or whitespace-only voice leaves the key out entirely; any other value is sent
        // trimmed, e.g. "  alto " becomes "alto".
        if (!string.IsNullOrWhiteSpace(voice)) payload["voice"] = voice.Trim();
        return Json.Encode(payload);
    }

    /// <summary>
    /// Changes the voice of a running call; unlike CallStart the voice here is required, and blank
    /// input throws.
    /// </summary>
    public static byte[] CallVoice(string callId, string voice)
    {
        RequireCallId(callId);
        ArgumentException.ThrowIfNullOrWhiteSpace(voice, nameof(voice));
        return Json.Encode(new JsonObject
        {
            ["type"] = "call_voice",
            ["call_id"] = callId,
            ["voice"] = voice.Trim(),
        });
    }

    /// <summary>
    /// Voice is checked before the request id, so when both are bad the voice error is the one
    /// reported.
    /// </summary>
    public static byte[] CallVoicePreview(string voice, string requestId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(voice, nameof(voice));
        // RequireCallId reports the failure under the parameter name "callId", not "requestId".
        RequireCallId(requestId);
        return Json.Encode(new JsonObject
        {
            ["type"] = "call_voice_preview",
            ["voice"] = voice.Trim(),
            // requestId is validated by [A-Za-z0-9_-]{1,64}; deliberately NOT
            // call_id: a preview must be able to reference no voice call.
            ["request_id"] = requestId,
        });
    }

    /// <summary>
    /// Yields "vp-" plus 32 hex digits, 35 characters, which satisfies the call-id pattern that
    /// CallVoicePreview applies to its request id.
    /// </summary>
    public static string NewVoicePreviewId() => "vp-" + System.Guid.NewGuid().ToString("N");

    /// <summary>
    /// Streams one chunk of raw S16LE audio for a call, base64-encoded into the "audio" field.
    /// </summary>
    public static byte[] CallAudio(string callId, ReadOnlySpan<byte> pcm)
    {
        RequireCallId(callId);
        // Each S16LE sample is two bytes, so the length must be even as well as within 1..48000.
        // For example, 4800 bytes passes, 4801 fails the even test, and 48002 is over the cap.
        if (pcm.Length is <= 0 or > CallAudioByteLimit || pcm.Length % 2 != 0)
            throw new ArgumentOutOfRangeException(nameof(pcm),
                "PCM must contain 1–48000 bytes of whole S16LE samples.");
        return Json.Encode(new JsonObject
        {
            ["type"] = "call_audio",
            ["call_id"] = callId,
            ["audio"] = Convert.ToBase64String(pcm),
        });
    }

    /// <summary>
    /// Sends typed text into a call. Whitespace-only text throws; anything else is trimmed before
    /// the length cap is applied.
    /// </summary>
    public static byte[] CallText(string callId, string text)
    {
        RequireCallId(callId);
        ArgumentException.ThrowIfNullOrWhiteSpace(text, nameof(text));
        // Bound to the gateway's 4000-char limit.
        var trimmed = text.Trim();
        // Truncation keeps the first 4000 chars; a 4500-char trimmed message arrives as its first
        // 4000 chars with no error raised.
        if (trimmed.Length > CallTextLimit) trimmed = trimmed[..CallTextLimit];
        return Json.Encode(new JsonObject
        {
            ["type"] = "call_text",
            ["call_id"] = callId,
            ["text"] = trimmed,
        });
    }

    /// <summary>
    /// Closes the call identified by callId; the id gets the same pattern check as the other call
    /// frames.
    /// </summary>
    public static byte[] CallEnd(string callId)
    {
        RequireCallId(callId);
        return Json.Encode(new JsonObject { ["type"] = "call_end", ["call_id"] = callId });
    }

    /// <summary>
    /// Single validation point for all call builders and the preview request id; it throws
    /// ArgumentException instead of returning a flag.
    /// </summary>
    private static void RequireCallId(string callId)
    {
        if (!IsValidCallId(callId))
            throw new ArgumentException("call_id must match [A-Za-z0-9_-]{1,64}.", nameof(callId));
    }
    /// <summary>
    /// Reuses the host's method list so the caps advertised in Hello match the default list sent by
    /// LocalCaps.
    /// </summary>
    public static readonly IReadOnlyList<string> LocalMethods = LocalHost.LocalMethods.All;
    /// <summary>
    /// Every entry is copied verbatim, in this order, into the "features" array of the Hello frame.
    /// </summary>
    public static readonly IReadOnlyList<string> Features = new[]
    {
        "heartbeat_v1",
        "sidebar_group_reorder_v1",
        "ordered_events_v1",
        "terminal_reason_v1",
        "durable_receipt_v2",
        "history_sync_v2",
        "history_sync_v3",
        "focus_v1",
        "session_status_v1",
        "activity_v1",
        "model_control_v1",
        "agent_management_v1",
        "agent_interop_v1",
        "agent_persona_v1",
        "agent_exchange_v1",
        "message_delete_v1",
        "relay_state_v1",
        "read_state_v1",
        "local_ack_v1",
        "progress_cards",
        "subagent_progress",
        "groups_v1",
        "send_attachments_v1",
        "group_attachments_v1",
        "group_humans_v1",
        "group_multi_v1",
        "agent_workspace_v1",
        "devices_v1",
        "agent_workspace_read_v1",
        "capability_management_v1",
        "capability_catalog_v1",
        "capability_public_catalog_v1",
        "capability_catalog_lite_v1",
        "credential_cards_v1",
        "bot_templates_v1",
        "bot_templates_v2",
        "routines_v1",
        "bot_template_cards_v1",
        "bot_template_refine_v1",
        "bot_template_preview_v1",
        "agent_placement_v1",
        "conversation_work_v1",
        "collab_incidents_v1",
        "merged_inject_v1",
        "structured_questions",
        "conversation_prefs_v1",
        "reliable_send_v1",
        "attachments",
        "event_first_sync_v1",
        "voice_input_v1",
        "voice_polish_v1",
        "shared_space_v1",
        "shared_space_api_v1",
        VoiceCallFeature,
        "grok_ui_parity_v1",
        "stop_text_plain_v1",
        "usage_limit_card_v1",
        "capability_mention_v1",
        "device_agent_share_v1",
    };

    /// <summary>
    /// Builds the handshake frame: the token at top level, and client identity, caps, features, a
    /// 16,000,000-byte frame ceiling and protocol version 1 nested under "client".
    /// </summary>
    public static byte[] Hello(string token, string deviceId = "", string deviceName = "", long? eventCursor = null)
    {
        var client = new JsonObject
        {
            ["name"] = "EllaRa",
            ["version"] = AppIdentity.Version,
            ["platform"] = "windows",
            ["caps"] = ToArray(LocalMethods),
            ["features"] = ToArray(Features),
            ["max_frame_bytes"] = 16_000_000,
            ["protocol_version"] = 1
        };
        // Empty device id and name are left out rather than sent as empty strings.
        if (deviceId.Length > 0) client["device_id"] = deviceId;
        if (deviceName.Length > 0) client["device_name"] = deviceName;
        var frame = new JsonObject { ["type"] = "hello", ["token"] = token, ["client"] = client };
        // Only a non-null cursor is sent; a cursor of 0 is still written, since only null is
        // treated as absent.
        if (eventCursor is { } cursor) frame["event_cursor"] = cursor;
        return Json.Encode(frame);
    }

    /// <summary>
    /// Requests one page of agent history. The offset sent is clamped to at least 0, and paging
    /// metadata depends on whether this is the first page.
    /// </summary>
    public static byte[] History(string agentId, int limit = 100, int offset = 0, string? syncCursor = null,
        string? sessionId = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "history",
            ["agent_id"] = agentId,
            ["limit"] = limit,
            ["offset"] = Math.Max(0, offset),
        };
        // Only the first page, offset exactly 0, carries sync_version 3 and any cursor; later
        // pages are plain offset requests.
        if (offset == 0)
        {
            payload["sync_version"] = 3;
            if (!string.IsNullOrEmpty(syncCursor))
            {
                // The same cursor is written under two keys, "history_sync_cursor" and
                // "sync_cursor", with identical values.
                payload["history_sync_cursor"] = syncCursor;
                payload["sync_cursor"] = syncCursor;
            }
        }
        if (!string.IsNullOrEmpty(sessionId))
        {
            // The session id is likewise duplicated into "history_session_id" and "sync_epoch".
            payload["history_session_id"] = sessionId;
            payload["sync_epoch"] = sessionId;
        }
        return Json.Encode(payload);
    }

    /// <summary>
    /// Names the agent whose conversation is in focus; the agent id is sent unchecked and
    /// untrimmed.
    /// </summary>
    public static byte[] Focus(string agentId) =>
        Json.Encode(new JsonObject { ["type"] = "focus", ["agent_id"] = agentId });

    /// <summary>
    /// Sends a user message to one agent. Text and idempotency key are sent as given; the remaining
    /// fields are optional and only appear when they carry content.
    /// </summary>
    public static byte[] Send(
        string agentId,
        string text,
        string idempotencyKey,
        bool deliver = true,
        IReadOnlyList<string>? attachments = null,
        string? initiator = null,
        string? templateId = null,
        MentionedTools? tools = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "send",
            ["agent_id"] = agentId,
            ["text"] = text,
            ["idempotency_key"] = idempotencyKey,
            ["deliver"] = deliver
        };
        // The template id is tied to the initiator: a template id with a blank initiator is
        // dropped, and both values are trimmed.
        if (!string.IsNullOrWhiteSpace(initiator))
        {
            payload["initiator"] = initiator.Trim();
            if (!string.IsNullOrWhiteSpace(templateId)) payload["template_id"] = templateId.Trim();
        }
        // Each mentioned-tool list becomes its own array and is skipped when empty, so a tools
        // object with routines only yields "routines" and no "capabilities" key.
        if (tools is not null && !tools.IsEmpty)
        {
            if (tools.CapabilityKeys.Count > 0)
                payload["capabilities"] = new JsonArray(tools.CapabilityKeys.Select(k => JsonValue.Create(k)).ToArray());
            if (tools.RoutineIds.Count > 0)
                payload["routines"] = new JsonArray(tools.RoutineIds.Select(k => JsonValue.Create(k)).ToArray());
        }
        AddAttachmentIds(payload, attachments);
        return Json.Encode(payload);
    }

    /// <summary>
    /// Stops work for an agent; without a run id the frame names only the agent.
    /// </summary>
    public static byte[] Abort(string agentId, string? runId)
    {
        var payload = new JsonObject { ["type"] = "abort", ["agent_id"] = agentId };
        if (!string.IsNullOrEmpty(runId)) payload["run_id"] = runId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Bare keep-alive frame that carries only its type.
    /// </summary>
    public static byte[] Ping() => Json.Encode(new JsonObject { ["type"] = "ping" });

    /// <summary>
    /// Deletes one message, either in a group or in an agent conversation, correlated by requestId.
    /// </summary>
    public static byte[] MessageDelete(string? agentId, string? groupId, string messageId, string requestId)
    {
        var payload = new JsonObject
        {
            ["type"] = "message_delete",
            ["message_id"] = messageId,
            ["request_id"] = requestId
        };
        // A non-empty group id wins and suppresses agent_id; agent_id is sent whenever it is not
        // null, even if empty, and neither key appears when both are absent.
        if (!string.IsNullOrEmpty(groupId)) payload["group_id"] = groupId;
        else if (agentId is not null) payload["agent_id"] = agentId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Requests the agent list; the frame carries only its type.
    /// </summary>
    public static byte[] Agents() => Json.Encode(new JsonObject { ["type"] = "agents" });

    /// <summary>
    /// Agent-scoped model options request; AccountModelOptions below sends the same type with a
    /// scope instead of an agent.
    /// </summary>
    public static byte[] ModelOptions(string agentId) =>
        Json.Encode(new JsonObject { ["type"] = "model_options", ["agent_id"] = agentId });

    /// <summary>Agent-free sibling of <see cref="ModelOptions"/> — the provider
    /// connection surface. The gateway answers with the same result shape under
    /// the request's own type, and rejects any agent-scoped action on it.</summary>
    public static byte[] AccountModelOptions() =>
        Json.Encode(new JsonObject { ["type"] = "model_options", ["scope"] = "account" });

    /// <summary>
    /// The path goes through WorkspacePaths.Normalize before sending; WorkspaceRead applies the
    /// same normalization.
    /// </summary>
    public static byte[] WorkspaceList(string agentId, string? path = null) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "workspace_list",
            ["agent_id"] = agentId,
            ["path"] = WorkspacePaths.Normalize(path),
        });

    /// <summary>Read-only file content. <paramref name="path"/> is a
    /// workspace-relative entry path.</summary>
    public static byte[] WorkspaceRead(string agentId, string path) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "workspace_read",
            ["agent_id"] = agentId,
            ["path"] = WorkspacePaths.Normalize(path),
        });

    /// <summary>v2: every device the account has connected (online or not),
    /// with its shared capabilities and — for handheld — its shared agents.
    /// <c>include_handheld</c> is explicit so the v3 reply shape is an
    /// addressed opt-in, never a silent change for pre-v3 callers.</summary>
    public static byte[] Devices() =>
        Json.Encode(new JsonObject { ["type"] = "devices", ["include_handheld"] = true });

    /// <summary>v2 host-devices sharing toggle. <paramref name="agentId"/>
    /// null ⇒ the group-level capability; non-null ⇒ share/retract one agent.
    /// The gateway answers with a fresh <c>devices</c> snapshot.</summary>
    public static byte[] DeviceShare(string deviceId, string? agentId, bool shared) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "device_share",
            ["device_id"] = deviceId,
            ["agent_id"] = agentId,
            ["shared"] = shared,
        });

    /// <summary>
    /// Requests the capability state; the frame carries only its type.
    /// </summary>
    public static byte[] Capabilities() => Json.Encode(new JsonObject { ["type"] = "capabilities" });

    /// <summary>
    /// Enables, disables or configures one capability. All config knobs are collected into one
    /// nested "config" object that is sent only if something was put into it.
    /// </summary>
    public static byte[] CapabilitySet(string key, bool enabled = true,
        IReadOnlyDictionary<string, string>? inputs = null,
        bool deferInputs = false,
        bool clearCredentials = false)
    {
        var payload = new JsonObject
        {
            ["type"] = "capability_set",
            ["key"] = key,
            ["enabled"] = enabled,
        };
        var config = new JsonObject();
        if (inputs is not null && inputs.Count > 0)
        {
            var vals = new JsonObject();
            // Blank input values are dropped; for inputs {a:"x", b:" "} only {a:"x"} is sent, and
            // if every value is blank no "inputs" key appears.
            foreach (var (k, v) in inputs)
                if (!string.IsNullOrWhiteSpace(v)) vals[k] = v;
            if (vals.Count > 0) config["inputs"] = vals;
        }
        if (deferInputs)
            config["defer_inputs"] = true;
        if (clearCredentials)
            config["clear_credentials"] = true;
        // With no surviving inputs and both flags false, the frame carries only type, key and
        // enabled.
        if (config.Count > 0) payload["config"] = config;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Removes a capability by key; no other fields are sent.
    /// </summary>
    public static byte[] CapabilityRemove(string key) =>
        Json.Encode(new JsonObject { ["type"] = "capability_remove", ["key"] = key });

    /// <summary>
    /// Pages the public catalog by offset; a cached version is only meaningful on the first page.
    /// </summary>
    public static byte[] CapabilityCatalog(int offset = 0, string? version = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "capability_catalog",
            ["scope"] = "public",
            ["offset"] = offset,
        };
        // The version goes only with offset 0, so later pages never carry it even when supplied.
        if (offset == 0 && !string.IsNullOrEmpty(version)) payload["version"] = version;
        return Json.Encode(payload);
    }

    /// <summary>Server-side relevance search over the public catalog.</summary>
    public static byte[] CapabilitySearch(string query, int limit = 60) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "capability_search",
            ["scope"] = "public",
            ["q"] = query,
            ["limit"] = limit,
        });

    /// <summary>
    /// Switches an agent's model; both ids are sent untrimmed and unchecked.
    /// </summary>
    public static byte[] SetModel(string agentId, string model) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "set_model",
            ["agent_id"] = agentId,
            ["model"] = model
        });

    /// <summary>
    /// Creates an agent. Only the name is required; every optional argument is checked and omitted
    /// when blank, invalid or non-positive.
    /// </summary>
    public static byte[] CreateAgent(string name, string? model = null,
        string? description = null, IReadOnlyList<string>? tags = null, int? nodeId = null,
        DouPreset? avatarPreset = null)
    {
        var payload = new JsonObject { ["type"] = "agent_create", ["name"] = name };
        // Optional: an absent preset keeps the default avatar.
        if (avatarPreset is { IsValid: true } preset)
            payload["avatar_preset"] = PresetNode(preset);
        if (!string.IsNullOrWhiteSpace(model)) payload["model"] = model.Trim();
        // Absent or 0 = server home node.
        if (nodeId is { } node && node > 0) payload["node_id"] = node;
        if (!string.IsNullOrWhiteSpace(description)) payload["description"] = description.Trim();
        // Tags are trimmed and blank ones dropped; ["  a ", " "] sends ["a"], and a list with only
        // blanks sends no "tags" key.
        if (tags is { Count: > 0 })
        {
            var values = new JsonArray();
            foreach (var tag in tags)
                if (!string.IsNullOrWhiteSpace(tag)) values.Add(tag.Trim());
            if (values.Count > 0) payload["tags"] = values;
        }
        return Json.Encode(payload);
    }

    /// <summary>v2 emergency-deletion escape hatch: removes named assets
    /// (<c>sessions</c>, <c>memory</c>, <c>identity</c>, <c>artifacts</c>,
    /// <c>all</c>) when the registry row is already gone but its workspace
    /// data lingers as orphans. <c>assets=null</c> is a pre-v2 caller.</summary>
    public static byte[] DeleteAgent(string agentId, IReadOnlyList<string>? assets = null)
    {
        // Assets are copied as given with no blank filtering, and the key is omitted for a null or
        // empty list.
        var payload = new JsonObject { ["type"] = "agent_delete", ["agent_id"] = agentId };
        if (assets is { Count: > 0 })
        {
            var values = new JsonArray();
            foreach (var v in assets) values.Add(v);
            payload["assets"] = values;
        }
        return Json.Encode(payload);
    }

    /// <summary>
    /// A cached catalog version is trimmed and sent; a blank one is omitted.
    /// </summary>
    public static byte[] BotTemplates(string? version = null)
    {
        var payload = new JsonObject { ["type"] = "bot_templates" };
        if (!string.IsNullOrWhiteSpace(version)) payload["version"] = version.Trim();
        return Json.Encode(payload);
    }

    /// <summary>
    /// Imports a template as a new agent; the template id is trimmed, and the optional name is
    /// trimmed or dropped when blank.
    /// </summary>
    public static byte[] BotImport(string templateId, string? name = null, int expectedVersion = 0,
        IReadOnlyList<string>? memoryItems = null)
    {
        var payload = new JsonObject { ["type"] = "bot_import", ["template_id"] = templateId.Trim() };
        if (!string.IsNullOrWhiteSpace(name)) payload["name"] = name.Trim();
        // 0 == unpinned.
        if (expectedVersion > 0) payload["expected_version"] = expectedVersion;
        // null means the field is absent; any list, even an empty one, is sent.
        if (memoryItems is not null)
            payload["memory_items"] = new JsonArray(memoryItems.Select(m => (JsonNode?)m).ToArray());
        return Json.Encode(payload);
    }

    /// <summary>
    /// Requests a template draft built from one agent; the agent id is trimmed.
    /// </summary>
    public static byte[] BotTemplateDraft(string agentId) =>
        Json.Encode(new JsonObject { ["type"] = "bot_template_draft", ["agent_id"] = agentId.Trim() });

    /// <summary>
    /// Publishes by card alone; it shares the "bot_template_publish" type with BotTemplatePublish
    /// and is marked by from_card true.
    /// </summary>
    public static byte[] BotTemplatePublishFromCard(string cardId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "bot_template_publish",
            ["card_id"] = cardId.Trim(),
            ["from_card"] = true,
        });

    /// <summary>
    /// Full publish from explicit fields. Text fields are trimmed, and the optional ids are added
    /// only when non-blank.
    /// </summary>
    public static byte[] BotTemplatePublish(string name, string summary, string category, string visibility,
        JsonObject recipe, string? sourceAgentId = null, string? templateId = null, string? cardId = null)
    {
        // Visibility is an exact, case-sensitive match: only "public" stays public, while
        // "Public", "" or anything else becomes "team".
        var frame = new JsonObject
        {
            ["type"] = "bot_template_publish",
            ["name"] = name.Trim(),
            ["summary"] = summary.Trim(),
            ["category"] = category.Trim(),
            ["visibility"] = visibility == "public" ? "public" : "team",
            ["recipe"] = recipe.DeepClone(),
        };
        if (!string.IsNullOrWhiteSpace(sourceAgentId)) frame["source_agent_id"] = sourceAgentId.Trim();
        if (!string.IsNullOrWhiteSpace(templateId)) frame["template_id"] = templateId.Trim();
        if (!string.IsNullOrWhiteSpace(cardId)) frame["card_id"] = cardId.Trim();
        return Json.Encode(frame);
    }

    /// <summary>
    /// Fetches one template by its trimmed id.
    /// </summary>
    public static byte[] BotTemplateGet(string templateId) =>
        Json.Encode(new JsonObject { ["type"] = "bot_template_get", ["template_id"] = templateId.Trim() });

    /// <summary>
    /// Deletes a template; an agent-and-card pair can optionally be attached.
    /// </summary>
    public static byte[] BotTemplateDelete(string templateId, string? agentId = null, string? cardId = null)
    {
        var frame = new JsonObject { ["type"] = "bot_template_delete", ["template_id"] = templateId.Trim() };
        // Agent and card ids travel only as a pair: if either is blank, both are left out and the
        // frame names only the template.
        if (!string.IsNullOrWhiteSpace(agentId) && !string.IsNullOrWhiteSpace(cardId))
        {
            frame["agent_id"] = agentId.Trim();
            frame["card_id"] = cardId.Trim();
        }
        return Json.Encode(frame);
    }

    /// <summary>
    /// Routine builders trim both agent and job ids before sending them.
    /// </summary>
    public static byte[] RoutinesList(string agentId) =>
        Json.Encode(new JsonObject { ["type"] = "routines_list", ["agent_id"] = agentId.Trim() });

    /// <summary>
    /// The run limit goes through unclamped, defaulting to 5.
    /// </summary>
    public static byte[] RoutineRuns(string agentId, string jobId, int limit = 5) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "routine_runs",
            ["agent_id"] = agentId.Trim(),
            ["job_id"] = jobId.Trim(),
            ["limit"] = limit,
        });

    /// <summary>
    /// Turns one scheduled job on or off for an agent.
    /// </summary>
    public static byte[] RoutineSetEnabled(string agentId, string jobId, bool enabled) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "routine_set_enabled",
            ["agent_id"] = agentId.Trim(),
            ["job_id"] = jobId.Trim(),
            ["enabled"] = enabled,
        });

    /// <summary>
    /// Removes one scheduled job from an agent.
    /// </summary>
    public static byte[] RoutineDelete(string agentId, string jobId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "routine_delete",
            ["agent_id"] = agentId.Trim(),
            ["job_id"] = jobId.Trim(),
        });

    /// <summary>
    /// Triggers one scheduled job; the frame shape matches RoutineDelete apart from its type.
    /// </summary>
    public static byte[] RoutineRun(string agentId, string jobId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "routine_run",
            ["agent_id"] = agentId.Trim(),
            ["job_id"] = jobId.Trim(),
        });

    /// <summary>
    /// Toggles the agent's routines; names narrow the request only when the list is non-empty.
    /// </summary>
    public static byte[] BotRoutinesEnable(string agentId, bool enabled = true,
        IReadOnlyList<string>? names = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "bot_routines_enable",
            ["agent_id"] = agentId.Trim(),
            ["enabled"] = enabled,
        };
        if (names is { Count: > 0 })
            payload["names"] = new JsonArray(names.Select(n => (JsonNode?)n).ToArray());
        return Json.Encode(payload);
    }

    /// <summary>
    /// Lists an agent's stored assets; the agent id is sent untrimmed.
    /// </summary>
    public static byte[] AgentAssets(string agentId) =>
        Json.Encode(new JsonObject { ["type"] = "agent_assets", ["agent_id"] = agentId });

    /// <summary>
    /// Full profile update. Every field is sent as given, untrimmed and unfiltered, and an empty
    /// tag sequence still sends "tags": [].
    /// </summary>
    public static byte[] UpdateAgent(string agentId, string name, string title, string description,
        IEnumerable<string> tags)
    {
        var values = new JsonArray();
        foreach (var tag in tags) values.Add(tag);
        return Json.Encode(new JsonObject
        {
            ["type"] = "agent_update",
            ["agent_id"] = agentId,
            ["name"] = name,
            ["title"] = title,
            ["description"] = description,
            ["tags"] = values
        });
    }

    /// <summary>Avatar-only update: sets or clears (preset == null) just the
    /// creature, leaving name/title/description/tags untouched (the server
    /// treats them as optional).</summary>
    public static byte[] UpdateAgentAvatarPreset(string agentId, DouPreset? preset) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "agent_update",
            ["agent_id"] = agentId,
            ["avatar_preset"] = preset is { IsValid: true } valid ? PresetNode(valid) : null,
        });

    /// <summary>
    /// Shared by CreateAgent and UpdateAgentAvatarPreset, which both pass it only presets whose
    /// IsValid is true.
    /// </summary>
    private static JsonObject PresetNode(DouPreset preset) => new()
    {
        ["shape"] = preset.Shape,
        ["color"] = preset.Color,
    };

    /// <summary>
    /// Relays text from one agent to another, with attachments filtered through AddAttachmentIds
    /// like Send and GroupSend.
    /// </summary>
    public static byte[] Relay(string fromAgentId, string toAgentId, string text, string requestId,
        IReadOnlyList<string>? attachments = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "agent_relay",
            ["from_agent_id"] = fromAgentId,
            ["to_agent_id"] = toAgentId,
            ["text"] = text,
            ["request_id"] = requestId
        };
        AddAttachmentIds(payload, attachments);
        return Json.Encode(payload);
    }

    /// <summary>
    /// Flat answer form: every answer string is sent in order, with no filtering.
    /// </summary>
    public static byte[] QuestionAnswer(string questionId, IEnumerable<string> answers) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "question_answer",
            ["question_id"] = questionId,
            ["answers"] = ToArray(answers)
        });

    /// <summary>
    /// Multi-question form under the same type and question_id. Here "answers" is an object keyed
    /// by sub-question instead of an array.
    /// </summary>
    public static byte[] QuestionAnswer(string questionId, IReadOnlyDictionary<string, IReadOnlyList<string>> answersByQuestion)
    {
        var answers = new JsonObject();
        // Entries with an empty key are skipped; {"q1":["a"], "":["b"]} sends {"q1":["a"]}, and an
        // empty value list still sends "q1": [].
        foreach (var (question, values) in answersByQuestion)
            if (!string.IsNullOrEmpty(question))
                answers[question] = ToArray(values);
        return Json.Encode(new JsonObject
        {
            ["type"] = "question_answer",
            ["question_id"] = questionId,
            ["answers"] = answers
        });
    }

    /// <summary>
    /// Withdraws from a pending question by its id.
    /// </summary>
    public static byte[] QuestionCancel(string questionId) =>
        Json.Encode(new JsonObject { ["type"] = "question_cancel", ["question_id"] = questionId });

    /// <summary>
    /// Blank values are dropped and the "inputs" key is left out when nothing survives, so a submit
    /// with no usable inputs carries only the request id.
    /// </summary>
    public static byte[] CredentialSubmit(string requestId, IReadOnlyDictionary<string, string>? inputs = null)
    {
        var payload = new JsonObject { ["type"] = "credential_submit", ["request_id"] = requestId };
        if (inputs is not null)
        {
            var values = new JsonObject();
            foreach (var (key, value) in inputs)
                if (!string.IsNullOrWhiteSpace(value)) values[key] = value;
            if (values.Count > 0) payload["inputs"] = values;
        }
        return Json.Encode(payload);
    }

    /// <summary>
    /// Reports that a credential request was opened, keyed by its request id.
    /// </summary>
    public static byte[] CredentialOpened(string requestId) =>
        Json.Encode(new JsonObject { ["type"] = "credential_opened", ["request_id"] = requestId });

    /// <summary>
    /// Cancels a credential request, keyed by its request id.
    /// </summary>
    public static byte[] CredentialCancel(string requestId) =>
        Json.Encode(new JsonObject { ["type"] = "credential_cancel", ["request_id"] = requestId });

    /// <summary>
    /// Requests the group list; the frame carries only its type.
    /// </summary>
    public static byte[] Groups() => Json.Encode(new JsonObject { ["type"] = "groups" });
    /// <summary>
    /// Requests the shared-space list; the frame carries only its type.
    /// </summary>
    public static byte[] Spaces() => Json.Encode(new JsonObject { ["type"] = "spaces" });

    /// <summary>
    /// Creates a shared space; agent_ids is always present, as [] for an empty sequence, while
    /// purpose and request id are omitted when empty.
    /// </summary>
    public static byte[] SpaceCreate(string name, IEnumerable<string> agentIds, string? purpose = null,
        string? requestId = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "space_create",
            ["name"] = name,
            ["agent_ids"] = ToArray(agentIds),
        };
        if (!string.IsNullOrEmpty(purpose)) payload["purpose"] = purpose;
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Patch semantics: only null leaves a field out. An empty name or purpose is sent as "", and
    /// an empty add sequence sends "add": [].
    /// </summary>
    public static byte[] SpaceUpdate(long spaceId, string? name = null, string? purpose = null,
        IEnumerable<string>? add = null, IEnumerable<string>? remove = null, string? requestId = null)
    {
        var payload = new JsonObject { ["type"] = "space_update", ["space_id"] = spaceId };
        if (name is not null) payload["name"] = name;
        if (purpose is not null) payload["purpose"] = purpose;
        if (add is not null) payload["add"] = ToArray(add);
        if (remove is not null) payload["remove"] = ToArray(remove);
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Space builders from here on attach request_id only when it is non-empty.
    /// </summary>
    public static byte[] SpaceDelete(long spaceId, string? requestId = null)
    {
        var payload = new JsonObject { ["type"] = "space_delete", ["space_id"] = spaceId };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Searches inside one space; the query is sent untrimmed under "q".
    /// </summary>
    public static byte[] SpaceLookup(long spaceId, string query, string? requestId = null)
    {
        var payload = new JsonObject { ["type"] = "space_lookup", ["space_id"] = spaceId, ["q"] = query };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Invites a user with a set of agents; mode is forwarded verbatim.
    /// </summary>
    public static byte[] SpaceInvite(long spaceId, string userId, IEnumerable<string> agentIds, string mode,
        string? requestId = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "space_invite",
            ["space_id"] = spaceId,
            ["user_id"] = userId,
            ["agent_ids"] = ToArray(agentIds),
            ["mode"] = mode,
        };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Withdraws one agent's invite to a space.
    /// </summary>
    public static byte[] SpaceInviteRevoke(long spaceId, string agentId, string? requestId = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "space_invite_revoke",
            ["space_id"] = spaceId,
            ["agent_id"] = agentId,
        };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Accepts or declines a space invite identified by its numeric id.
    /// </summary>
    public static byte[] SpaceInviteDecide(long inviteId, bool accept, string? requestId = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "space_invite_decide",
            ["invite_id"] = inviteId,
            ["accept"] = accept,
        };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Generic passthrough request to a space endpoint, correlated by requestId.
    /// </summary>
    public static byte[] SpaceApi(string requestId, string method, string path,
        IReadOnlyDictionary<string, string>? query = null, JsonNode? body = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "space_api",
            ["request_id"] = requestId,
            ["method"] = method.ToUpperInvariant(),
            ["path"] = path,
        };
        // Query pairs are copied verbatim and the "query" object is omitted when null or empty.
        if (query is not null && query.Count > 0)
        {
            var values = new JsonObject();
            foreach (var (key, value) in query) values[key] = value;
            payload["query"] = values;
        }
        // The body is deep-cloned for the same single-parent reason as the publish recipe; the
        // caller's node stays unattached.
        if (body is not null) payload["body"] = body.DeepClone();
        return Json.Encode(payload);
    }

    /// <summary>
    /// Removes one agent from a space.
    /// </summary>
    public static byte[] SpaceLeave(long spaceId, string agentId, string? requestId = null)
    {
        var payload = new JsonObject { ["type"] = "space_leave", ["space_id"] = spaceId, ["agent_id"] = agentId };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Agent-only group creation; members are sent as given, with no user ids.
    /// </summary>
    public static byte[] GroupCreate(string name, IEnumerable<string> members, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "group_create",
            ["name"] = name,
            ["members"] = ToArray(members),
            ["request_id"] = requestId
        });

    /// <summary>Kind-multi group: mixed @handle members (resolved server-side)
    /// plus numeric human user ids. A pure-agent multi group keeps sending
    /// without <paramref name="userIds"/>, so this overload is only reachable
    /// when humans are actually included.</summary>
    public static byte[] GroupCreateMulti(string name, IEnumerable<string> members,
        IEnumerable<string> userIds, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "group_create",
            ["name"] = name,
            ["members"] = ToArray(members),
            ["user_ids"] = UserIdArray(userIds),
            ["request_id"] = requestId,
        });

    /// <summary>
    /// Blank ids are dropped and exact duplicates removed before parsing; numeric strings become
    /// JSON numbers and the rest stay strings, so ["42"," ","abc","42"] becomes [42,"abc"].
    /// </summary>
    private static JsonArray UserIdArray(IEnumerable<string> userIds) =>
        new(userIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal)
            .Select(id => long.TryParse(id, out var value) ? JsonValue.Create(value) : JsonValue.Create(id))
            .ToArray());

    /// <summary>Same wire as <see cref="UserIdArray"/> for one id: numeric ids
    /// stay numeric, anything else passes through (the gateway validates).</summary>
    private static JsonNode? UserIdValue(string userId) =>
        long.TryParse(userId, out var value) ? JsonValue.Create(value) : JsonValue.Create(userId);

    /// <summary>
    /// Lists who an agent is shared with.
    /// </summary>
    public static byte[] AgentShares(string agentId, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "agent_shares",
            ["agent_id"] = agentId,
            ["request_id"] = requestId,
        });

    /// <summary>
    /// Grants or changes a user's role on an agent; user_id uses the numeric-or-string form from
    /// UserIdValue.
    /// </summary>
    public static byte[] AgentShareSet(string agentId, string userId, string role, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "agent_share_set",
            ["agent_id"] = agentId,
            ["user_id"] = UserIdValue(userId),
            ["role"] = role,
            ["request_id"] = requestId,
        });

    /// <summary>
    /// Revokes one user's share, with the same user_id form as AgentShareSet.
    /// </summary>
    public static byte[] AgentShareRemove(string agentId, string userId, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "agent_share_remove",
            ["agent_id"] = agentId,
            ["user_id"] = UserIdValue(userId),
            ["request_id"] = requestId,
        });

    /// <summary>
    /// Drops the caller's own share of an agent.
    /// </summary>
    public static byte[] AgentShareLeave(string agentId, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "agent_share_leave",
            ["agent_id"] = agentId,
            ["request_id"] = requestId,
        });

    /// <summary>
    /// Colleague lookup; the agent id is omitted when empty and the query is trimmed or omitted
    /// when blank.
    /// </summary>
    public static byte[] Colleagues(string? agentId, string? query, string requestId)
    {
        var payload = new JsonObject { ["type"] = "colleagues", ["request_id"] = requestId };
        if (!string.IsNullOrEmpty(agentId)) payload["agent_id"] = agentId;
        if (!string.IsNullOrWhiteSpace(query)) payload["q"] = query.Trim();
        return Json.Encode(payload);
    }

    /// <summary>One-to-one human DM = a kind=human group with exactly one
    /// agent member.</summary>
    public static byte[] GroupCreateHuman(string name, string agentId, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "group_create",
            ["name"] = name,
            ["kind"] = "human",
            ["members"] = ToArray([agentId]),
            ["request_id"] = requestId
        });

    /// <summary>
    /// Invites into a group either by user id or by username, with the user id taking precedence.
    /// </summary>
    public static byte[] GroupInvite(string groupId, string? userId, string? username, string requestId)
    {
        var payload = new JsonObject
        {
            ["type"] = "group_invite",
            ["group_id"] = groupId,
            ["request_id"] = requestId
        };
        // userId takes precedence; username lets a managed agent invite
        // another user by login name.
        if (!string.IsNullOrEmpty(userId))
            payload["user_id"] = long.TryParse(userId, out var numericId) ? (JsonNode)numericId : userId;
        else if (!string.IsNullOrEmpty(username)) payload["username"] = username;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Lists colleagues within a group, correlated by requestId.
    /// </summary>
    public static byte[] GroupColleagues(string groupId, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "group_colleagues",
            ["group_id"] = groupId,
            ["request_id"] = requestId,
        });

    /// <summary>
    /// Requests pending group invites; the frame carries only its type.
    /// </summary>
    public static byte[] GroupInvites() =>
        Json.Encode(new JsonObject { ["type"] = "group_invites" });

    /// <summary>
    /// Answers a group invite by group id rather than invite id.
    /// </summary>
    public static byte[] GroupInviteRespond(string groupId, bool accept, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "group_invite_respond",
            ["group_id"] = groupId,
            ["accept"] = accept,
            ["request_id"] = requestId
        });

    /// <summary>
    /// Inline form of the UserIdValue conversion: "17" goes out as 17, and a non-numeric id passes
    /// through as a string.
    /// </summary>
    public static byte[] GroupKick(string groupId, string userId, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "group_kick",
            ["group_id"] = groupId,
            ["user_id"] = long.TryParse(userId, out var userIdNumber) ? userIdNumber : userId,
            ["request_id"] = requestId
        });

    /// <summary>
    /// Leaves a group, correlated by requestId.
    /// </summary>
    public static byte[] GroupLeave(string groupId, string requestId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "group_leave",
            ["group_id"] = groupId,
            ["request_id"] = requestId
        });

    /// <summary>
    /// Same null-means-absent patch rules as SpaceUpdate, keyed by a string group id.
    /// </summary>
    public static byte[] GroupUpdate(string groupId, string? name = null, IEnumerable<string>? add = null,
        IEnumerable<string>? remove = null, string? requestId = null)
    {
        var payload = new JsonObject { ["type"] = "group_update", ["group_id"] = groupId };
        if (name is not null) payload["name"] = name;
        if (add is not null) payload["add"] = ToArray(add);
        if (remove is not null) payload["remove"] = ToArray(remove);
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>Cross-device conversation pins. One frame carries the whole
    /// set, so a reorder always lands as the complete list.</summary>
    public static byte[] ConversationPrefs(IEnumerable<(string Key, bool Pinned)> prefs)
    {
        // Empty keys are skipped and the rest are kept in enumeration order; an empty input still
        // sends "prefs": [], the whole set being empty.
        var array = new JsonArray();
        foreach (var (key, pinned) in prefs)
            if (!string.IsNullOrEmpty(key))
                array.Add(new JsonObject { ["conversation_key"] = key, ["pinned"] = pinned });
        return Json.Encode(new JsonObject { ["type"] = "conversation_prefs", ["prefs"] = array });
    }

    /// <summary>Per-conversation sidebar mutation (hide/unhide and group
    /// assignment). The gateway rejects an empty patch, so every caller must
    /// pass at least one of the optional members.</summary>
    public static byte[] ConversationPref(string key,
        bool? hidden = null, string? groupId = null, bool? primary = null, string? requestId = null)
    {
        // The request id is checked only for null, so an empty string is still sent.
        var payload = new JsonObject { ["type"] = "conversation_pref", ["conversation_key"] = key };
        if (requestId is not null) payload["request_id"] = requestId;
        // Boolean knobs are sent whenever they have a value, so false is transmitted explicitly
        // and is not treated as absent.
        if (hidden is { } value) payload["hidden"] = value;
        // Null sends NO group key (keep the bucket, matching kept pins); a value
        // is a non-empty group id the gateway validates server-side.
        if (groupId is not null) payload["group_id"] = groupId;
        if (primary is { } marked) payload["primary"] = marked;
        return Json.Encode(payload);
    }

    /// <summary>Named sidebar group create/rename/reorder/delete.
    /// <c>requestId</c> must be non-empty for the round-tripped actions; a
    /// pre-reorder gateway answers an unknown action as bad_json.</summary>
    public static byte[] SidebarGroupCreate(string requestId, string name, IEnumerable<string> keys)
    {
        // Empty conversation keys are filtered out; "conversation_keys" is still sent, possibly
        // empty.
        var array = new JsonArray();
        foreach (var key in keys.Where(key => !string.IsNullOrEmpty(key))) array.Add(key);
        return Json.Encode(new JsonObject
        {
            ["type"] = "sidebar_group",
            ["request_id"] = requestId,
            ["action"] = "create",
            ["name"] = name,
            ["conversation_keys"] = array,
        });
    }

    /// <summary>
    /// Renames one sidebar group by id.
    /// </summary>
    public static byte[] SidebarGroupRename(string requestId, string groupId, string name) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "sidebar_group",
            ["request_id"] = requestId,
            ["action"] = "rename",
            ["group_id"] = groupId,
            ["name"] = name,
        });

    /// <summary>
    /// Group ids are sent unfiltered in the given order, which carries the new ordering.
    /// </summary>
    public static byte[] SidebarGroupReorder(string requestId, IEnumerable<string> groupIds)
    {
        var array = new JsonArray();
        foreach (var id in groupIds) array.Add(id);
        return Json.Encode(new JsonObject
        {
            ["type"] = "sidebar_group",
            ["request_id"] = requestId,
            ["action"] = "reorder",
            ["group_ids"] = array,
        });
    }

    /// <summary>
    /// Deletes one sidebar group by id.
    /// </summary>
    public static byte[] SidebarGroupDelete(string requestId, string groupId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "sidebar_group",
            ["request_id"] = requestId,
            ["action"] = "delete",
            ["group_id"] = groupId,
        });

    /// <summary>Account-level 新人指引 (main-bot) mutations. Each knob is optional;
    /// send one per frame and correlate the reply by requestId.</summary>
    public static byte[] MainBotSettings(string requestId,
        bool? introSeen = null, bool? dailyReport = null, string? dailyTime = null)
    {
        // Null knobs are left out; dailyTime is forwarded verbatim with no format check.
        var payload = new JsonObject { ["type"] = "main_bot_settings", ["request_id"] = requestId };
        if (introSeen is { } seen) payload["intro_seen"] = seen;
        if (dailyReport is { } enabled) payload["daily_report"] = enabled;
        if (dailyTime is not null) payload["daily_time"] = dailyTime;
        return Json.Encode(payload);
    }

    /// <summary>Cross-device read cursors / unread marks. A clean read carries
    /// its read time and optional message id; an unread mark carries only the
    /// mark.</summary>
    public static byte[] ConversationRead(IEnumerable<ConversationRead> reads)
    {
        // Entries with a blank key are skipped, and the rest are keyed by
        // ReadVisibility.NormalizeKey.
        var array = new JsonArray();
        foreach (var entry in reads.Where(r => !string.IsNullOrWhiteSpace(r.ConversationKey)))
        {
            var item = new JsonObject
            {
                ["conversation_key"] = ReadVisibility.NormalizeKey(entry.ConversationKey),
            };
            // An unread mark carries only marked_unread true; read_ms and message_id are left out.
            if (entry.MarkedUnread)
            {
                item["marked_unread"] = true;
            }
            else
            {
                // A clean read clamps read_ms to at least 0, so a ReadMs of -5 is sent as 0, and
                // it states marked_unread false explicitly.
                item["read_ms"] = Math.Max(0L, entry.ReadMs);
                item["marked_unread"] = false;
                // The message id only travels with a clean read.
                if (!string.IsNullOrEmpty(entry.MessageId))
                    item["message_id"] = entry.MessageId;
            }
            array.Add(item);
        }
        return Json.Encode(new JsonObject { ["type"] = "conversation_read", ["reads"] = array });
    }

    /// <summary>
    /// Deletes a group; request_id is attached only when non-empty.
    /// </summary>
    public static byte[] GroupDelete(string groupId, string? requestId = null)
    {
        var payload = new JsonObject { ["type"] = "group_delete", ["group_id"] = groupId };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary><see cref="History"/>' twin for group conversations.</summary>
    public static byte[] GroupHistory(string groupId, int limit = 50, int offset = 0, string? requestId = null)
    {
        // Unlike History, no sync version or cursor is ever added, and the default page is 50
        // rather than 100; the offset is still clamped to 0.
        var payload = new JsonObject
        {
            ["type"] = "group_history",
            ["group_id"] = groupId,
            ["limit"] = limit,
            ["offset"] = Math.Max(0, offset),
        };
        if (!string.IsNullOrEmpty(requestId)) payload["request_id"] = requestId;
        return Json.Encode(payload);
    }

    /// <summary>
    /// Posts to a group. Text and key are sent as given, and attachments go through the shared
    /// filter.
    /// </summary>
    public static byte[] GroupSend(string groupId, string text, string idempotencyKey, string? requestId = null,
        IReadOnlyList<string>? attachments = null)
    {
        var payload = new JsonObject
        {
            ["type"] = "group_send",
            ["group_id"] = groupId,
            ["text"] = text,
            ["idempotency_key"] = idempotencyKey,
            // requestId falls back to idempotencyKey.
            ["request_id"] = requestId ?? idempotencyKey
        };
        // Reuses the filter shared with Send and Relay, so blank attachment ids never reach the
        // wire.
        AddAttachmentIds(payload, attachments);
        return Json.Encode(payload);
    }

    /// <summary>
    /// Announces locally served methods, defaulting to LocalMethods. The host object is attached
    /// without cloning, so it must not already belong to another node.
    /// </summary>
    public static byte[] LocalCaps(JsonObject? host = null,
        IReadOnlyList<string>? methods = null)
    {
        var payload = new JsonObject { ["type"] = "local.caps", ["methods"] = ToArray(methods ?? LocalMethods) };
        if (host != null) payload["host"] = host;
        return Json.Encode(payload);
    }
    /// <summary>
    /// The accepted and result frames carry the same id, which lets the receiver pair an
    /// acknowledgement with its later outcome.
    /// </summary>
    public static byte[] LocalAccepted(string id) =>
        Json.Encode(new JsonObject { ["type"] = "local.accepted", ["id"] = id });
    /// <summary>
    /// Success and failure share the "local.result" type and differ by "ok"; the result object is
    /// attached without cloning, like the host in LocalCaps.
    /// </summary>
    public static byte[] LocalOk(string id, JsonObject result) =>
        Json.Encode(new JsonObject { ["type"] = "local.result", ["id"] = id, ["ok"] = true, ["result"] = result });
    /// <summary>
    /// Failure carries a code and a message instead of a result.
    /// </summary>
    public static byte[] LocalFail(string id, string code, string error) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "local.result", ["id"] = id, ["ok"] = false,
            ["code"] = code, ["error"] = error
        });
    /// <summary>Fails with the exception's wire code and message.</summary>
    public static byte[] LocalFail(string id, LocalHost.LocalOpException error) =>
        LocalFail(id, error.Wire, error.Message);


    /// <summary>
    /// Null or empty lists return without touching the payload; otherwise blank ids are dropped,
    /// and the key is added only if at least one id survives.
    /// </summary>
    private static void AddAttachmentIds(JsonObject payload, IReadOnlyList<string>? attachments)
    {
        if (attachments is not { Count: > 0 }) return;
        var values = new JsonArray();
        foreach (var attachment in attachments)
            if (!string.IsNullOrWhiteSpace(attachment)) values.Add(attachment);
        if (values.Count > 0) payload["attachments"] = values;
    }

    /// <summary>
    /// Copies values in order with no filtering, so blanks or duplicates pass through, unlike
    /// AddAttachmentIds.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add(value);
        return array;
    }

    /// <summary>
    /// Pages the agent exchange log. Filters are optional and numeric bounds are clamped before
    /// sending.
    /// </summary>
    public static byte[] ExchangeList(string requestId, string? agentId = null, string? peerId = null,
        IReadOnlyList<string>? relayIds = null, long? afterMs = null, long? beforeMs = null, int limit = 200)
    {
        var payload = new JsonObject
        {
            ["type"] = "agent_exchange_list",
            ["request_id"] = requestId,
            ["limit"] = Math.Clamp(limit, 1, 200),
        };
        if (!string.IsNullOrEmpty(agentId)) payload["agent_id"] = agentId;
        if (!string.IsNullOrEmpty(peerId)) payload["peer_id"] = peerId;
        // Relay ids are de-duplicated first and then capped at 200, so 250 ids with 60 duplicates
        // send the first 190 distinct ones.
        if (relayIds is { Count: > 0 })
            payload["relay_ids"] = new JsonArray(relayIds.Distinct().Take(200)
                .Select(id => (JsonNode?)id).ToArray());
        // Negative time bounds are raised to 0; null bounds are omitted.
        if (afterMs is not null) payload["after_ms"] = Math.Max(0L, afterMs.Value);
        if (beforeMs is not null) payload["before_ms"] = Math.Max(0L, beforeMs.Value);
        return Json.Encode(payload);
    }

    /// <summary>
    /// Asks for one relay to be sent again.
    /// </summary>
    public static byte[] RelayResend(string requestId, string relayId) =>
        Json.Encode(new JsonObject
        {
            ["type"] = "agent_relay_resend",
            ["request_id"] = requestId,
            ["relay_id"] = relayId,
        });

    /// <summary>
    /// Start, stop and cancel differ only in type and share VoiceControl's request-id check.
    /// </summary>
    public static byte[] VoiceStart(string requestId) => VoiceControl("voice_start", requestId);
    public static byte[] VoiceStop(string requestId) => VoiceControl("voice_stop", requestId);
    public static byte[] VoiceCancel(string requestId) => VoiceControl("voice_cancel", requestId);
    /// <summary>
    /// Streams dictation audio; unlike the call frames, the request id only needs to be non-blank
    /// and is not matched against the id pattern.
    /// </summary>
    public static byte[] VoiceAudio(string requestId, ReadOnlySpan<byte> pcm)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        // Same even-length S16LE rule as CallAudio with the 6400-byte cap: 6400 passes, 6401 is
        // odd, and 6402 is too long.
        if (pcm.Length is <= 0 or > VoiceAudioByteLimit || pcm.Length % 2 != 0)
            throw new ArgumentOutOfRangeException(nameof(pcm),
                "PCM must contain 1–6400 bytes of whole S16LE samples.");
        return Json.Encode(new JsonObject
        {
            ["type"] = "voice_audio",
            ["request_id"] = requestId,
            ["audio"] = Convert.ToBase64String(pcm),
        });
    }

    /// <summary>
    /// ThrowIfNullOrWhiteSpace reports the failure under the name "requestId" via the caller
    /// argument expression.
    /// </summary>
    private static byte[] VoiceControl(string type, string requestId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        return Json.Encode(new JsonObject { ["type"] = type, ["request_id"] = requestId });
    }
}
