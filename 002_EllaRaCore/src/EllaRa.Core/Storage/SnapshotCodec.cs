/*
 * Converts the app's saved state to and from JSON objects: the session file, one snapshot per
 * agent, and the archive of threads, drafts and groups. Each Encode writes a "version" key, and
 * each Decode returns null unless that key equals Version. Past that check, decoding skips or
 * defaults bad records instead of failing the whole file. Chat messages share one private Encode
 * and DecodeMessage pair across agent snapshots, archived threads, local groups and cached server
 * groups. Transient error messages are dropped by Persistable before any of these lists are
 * written. Key names and the style and delivery strings must match between each Encode and its
 * decoder, or values fall back to defaults on reload.
 */
using System.Text.Json.Nodes;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Storage;

/// <summary>
/// Tolerant mapping from the session file to the domain values. Unknown/extra
/// keys are ignored.
/// </summary>
public static class SnapshotCodec
{
    /// <summary>
    /// Snapshot format version. The per-agent <c>deleted_message_ids</c> map is an
    /// optional key of this version; its absence means an agent without tombstones.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Most optional agent and session values are written only when set. The key is left out
    /// otherwise, so a reload sees them as missing rather than as explicit nulls.
    /// </summary>
    public static JsonObject Encode(SessionSnapshot snapshot)
    {
        var agents = new JsonArray();
        foreach (var agent in snapshot.Agents)
        {
            var node = new JsonObject
            {
                ["id"] = agent.Id,
                ["name"] = agent.Name,
            };
            if (agent.AvatarUrl is not null)
            {
                // Stored as the absolute URI string, not the Uri object.
                node["avatar_url"] = agent.AvatarUrl.AbsoluteUri;
            }

            // Only the true case is written; when the flag is false the avatar_style key is
            // absent.
            if (agent.UsesBloubAvatar)
            {
                node["avatar_style"] = "bloub";
            }

            if (agent.AvatarColor is not null)
            {
                node["avatar_color"] = agent.AvatarColor;
            }

            // The preset is nested as its own object with shape and color.
            if (agent.AvatarPreset is { } preset)
            {
                node["avatar_preset"] = new JsonObject
                {
                    ["shape"] = preset.Shape,
                    ["color"] = preset.Color,
                };
            }

            if (agent.Sync is not null)
            {
                node["sync"] = agent.Sync;
            }

            agents.Add(node);
        }

        // Both read lists are always written, even when empty. saved_at is Unix milliseconds; for
        // example, 1970-01-01T00:00:01Z is written as 1000.
        var payload = new JsonObject
        {
            ["version"] = Version,
            ["token"] = snapshot.Token,
            ["device_id"] = snapshot.DeviceId,
            ["client"] = new JsonObject
            {
                ["url"] = snapshot.Client.Url.AbsoluteUri,
                ["protocol"] = snapshot.Client.ProtocolName,
            },
            ["agents"] = agents,
            ["saved_at"] = snapshot.SavedAt.ToUnixTimeMilliseconds(),
            ["conversation_reads"] = EncodeReads(snapshot.ConversationReads),
            ["pending_conversation_reads"] = EncodeReads(snapshot.PendingConversationReads),
        };
        // Agents whose id list is empty are skipped. For example, {a: [], b: ["m1"]} is written as
        // {"b": ["m1"]}. If every list is empty, an empty object is still written, because only
        // the outer dictionary's count is checked. DecodeDeleted also drops empty lists, so a
        // round trip gives the same map.
        if (snapshot.DeletedMessageIds.Count > 0)
        {
            var deleted = new JsonObject();
            foreach (var (agentId, ids) in snapshot.DeletedMessageIds)
            {
                if (ids.Count > 0)
                {
                    // Each id is cast to JsonNode so the array can be built from the params-array
                    // constructor.
                    deleted[agentId] = new JsonArray(
                        ids.Select(static id => (JsonNode)id).ToArray());
                }
            }
            payload["deleted_message_ids"] = deleted;
        }

        if (snapshot.User is { } user)
        {
            payload["user"] = new JsonObject
            {
                ["id"] = user.Id,
                ["username"] = user.Username,
                ["email"] = user.Email,
                ["nickname"] = user.Nickname,
                ["role"] = user.Role,
            };
            // An empty avatar string is not written. The cast is needed because the indexer
            // returns a plain JsonNode.
            if (user.Avatar is { Length: > 0 } avatar)
            {
                ((JsonObject)payload["user"]!)["avatar"] = avatar;
            }
        }
        // event_seq is written only when the snapshot has a sequence number.
        if (snapshot.EventSeq is { } seq)
        {
            payload["event_seq"] = seq;
        }
        return payload;
    }

    /// <summary>
    /// Returns null in three cases: a missing payload, a version mismatch, or a token that
    /// TokenRules.IsValid rejects. All other missing keys fall back to defaults.
    /// </summary>
    public static SessionSnapshot? DecodeSession(JsonObject? payload)
    {
        if (payload is null || Json.Int(payload["version"]) != Version)
        {
            return null;
        }

        var token = Json.String(payload["token"]);
        if (!TokenRules.IsValid(token))
        {
            return null;
        }
        // A missing or rejected client endpoint falls back to the production
        // socket with the legacy protocol.
        var client = payload["client"] as JsonObject;
        // The null-conditional read yields null when there is no client object, and Uri.TryCreate
        // then fails.
        var rawUrl = Json.String(client?["url"]);
        Uri? parsed = null;
        // The endpoint is accepted only if the URL is absolute and EllaRaApi.AcceptsClientEndpoint
        // approves it. The stored protocol is passed along, or the legacy protocol when none was
        // stored.
        var accepted = Uri.TryCreate(rawUrl, UriKind.Absolute, out parsed)
            && EllaRaApi.AcceptsClientEndpoint(
                parsed.AbsoluteUri,
                Json.String(client?["protocol"]) ?? ClientEndpoint.LegacyProtocol);
        // The extra null test keeps the compiler's flow analysis satisfied; accepted already
        // implies that parsing succeeded.
        var url = accepted && parsed is not null ? parsed : EllaRaApi.ClientSocket;
        var protocol = Json.String(client?["protocol"]) ?? ClientEndpoint.LegacyProtocol;
        // A stored protocol is thrown away whenever the URL is replaced. For example, url "not a
        // url" with protocol "v2" decodes to ClientSocket with LegacyProtocol, so the fallback
        // socket is never paired with a custom protocol.
        if (!accepted)
        {
            protocol = ClientEndpoint.LegacyProtocol;
        }

        // device_id defaults to an empty string. User and agents are read by ServerEventParser, so
        // the keys Encode writes for them must be ones that parser reads.
        return new SessionSnapshot(
            token,
            Json.String(payload["device_id"]) ?? string.Empty,
            new ClientEndpoint(url, protocol),
            ServerEventParser.ParseUser(payload["user"]),
            ServerEventParser.ParseAgents(payload["agents"]),
            Json.Date(payload["saved_at"]))
        {
            EventSeq = Json.Long(payload["event_seq"]),
            ConversationReads = ServerEventParser.ParseConversationReads(payload["conversation_reads"]),
            PendingConversationReads = ServerEventParser.ParseConversationReads(payload["pending_conversation_reads"]),
            DeletedMessageIds = DecodeDeleted(payload["deleted_message_ids"])
        };
    }

    /// <summary>
    /// Deleted-id cache per agent. Snapshots without the field simply get no
    /// tombstones; tolerant like every key here.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> DecodeDeleted(JsonNode? node)
    {
        // Ordinal comparison is used, and the method always returns a dictionary, possibly empty,
        // never null.
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        if (node is not JsonObject map)
        {
            return result;
        }

        // Agent entries whose value is not an array are skipped. Null or empty ids are filtered
        // out, and an agent left with no ids is omitted. For example, {a: ["", "m1"], b: []}
        // decodes to {a: ["m1"]}.
        foreach (var (agentId, value) in map)
        {
            if (value is not JsonArray arr)
            {
                continue;
            }

            var ids = arr.Select(Json.String)
                .Where(static id => !string.IsNullOrEmpty(id))
                .Select(static id => id!)
                .ToList();
            if (ids.Count > 0)
            {
                result[agentId] = ids;
            }
        }

        return result;
    }

    /// <summary>
    /// Each read becomes one object with all five keys. Nothing is filtered or made optional here.
    /// </summary>
    private static JsonArray EncodeReads(IEnumerable<ConversationRead> reads) =>
        new(reads.Select(r => (JsonNode)new JsonObject
        {
            ["conversation_key"] = r.ConversationKey,
            ["read_ms"] = r.ReadMs,
            ["message_id"] = r.MessageId,
            ["marked_unread"] = r.MarkedUnread,
            ["updated_ms"] = r.UpdatedMs,
        }).ToArray());

    /// <summary>
    /// Messages go through Persistable. The pending key is written only when at least one pending
    /// send exists.
    /// </summary>
    public static JsonObject Encode(AgentSnapshot snapshot)
    {
        // Transient failures are never persisted.
        var messages = new JsonArray();
        foreach (var message in Persistable(snapshot.Messages))
        {
            messages.Add(Encode(message));
        }

        var payload = new JsonObject
        {
            ["version"] = Version,
            ["agent_id"] = snapshot.AgentId,
            ["messages"] = messages,
            ["saved_at"] = snapshot.SavedAt.ToUnixTimeMilliseconds(),
        };
        if (snapshot.HistorySessionId is not null)
        {
            payload["history_session_id"] = snapshot.HistorySessionId;
        }

        if (snapshot.HistorySyncCursor is not null)
        {
            payload["history_sync_cursor"] = snapshot.HistorySyncCursor;
        }

        if (snapshot.Pending.Count > 0)
        {
            var pendingItems = new JsonArray();
            foreach (var item in snapshot.Pending)
            {
                var itemNode = new JsonObject
                {
                    ["id"] = item.Id,
                    ["agent_id"] = item.AgentId,
                    ["text"] = item.Text,
                    ["deliver"] = item.Deliver,
                    ["created_at"] = item.CreatedAt.ToUnixTimeMilliseconds(),
                    ["attempts"] = item.Attempts,
                };
                // template_id is nested inside the initiator check, so a template id on an item
                // without an initiator is not written and decodes as null.
                if (item.Initiator is { Length: > 0 } initiator)
                {
                    itemNode["initiator"] = initiator;
                    if (item.TemplateId is { Length: > 0 } templateId)
                    {
                        itemNode["template_id"] = templateId;
                    }
                }

                // last_attempt_at is omitted when there was no attempt; DecodeAgent then keeps
                // LastAttemptAt null.
                if (item.LastAttemptAt is { } lastAttempt)
                {
                    itemNode["last_attempt_at"] = lastAttempt.ToUnixTimeMilliseconds();
                }

                if (item.TransmittedConnectionEpoch is { } transmittedEpoch)
                {
                    itemNode["transmitted_connection_epoch"] = transmittedEpoch;
                }

                // Attachment ids are written only when present; DecodeAgent reads a missing array
                // as an empty list.
                if (item.AttachmentIds.Count > 0)
                {
                    var attachmentIds = new JsonArray();
                    foreach (var attachmentId in item.AttachmentIds)
                    {
                        attachmentIds.Add(attachmentId);
                    }

                    itemNode["attachment_ids"] = attachmentIds;
                }

                // Draft attachments keep their local path. DecodeAgent drops any draft whose path
                // is missing or empty.
                if (item.PendingAttachments.Count > 0)
                {
                    var drafts = new JsonArray();
                    foreach (var draft in item.PendingAttachments)
                    {
                        drafts.Add(new JsonObject
                        {
                            ["id"] = draft.Id,
                            ["path"] = draft.Path,
                            ["name"] = draft.Name,
                            ["size"] = draft.ByteCount,
                            ["content_type"] = draft.ContentType,
                        });
                    }

                    itemNode["pending_attachments"] = drafts;
                }

                pendingItems.Add(itemNode);
            }

            payload["pending"] = pendingItems;
        }

        return payload;
    }

    /// <summary>
    /// Returns null on a version mismatch or a missing agent_id. An empty agent_id passes this
    /// check, unlike the pending items below.
    /// </summary>
    public static AgentSnapshot? DecodeAgent(JsonObject? payload)
    {
        if (payload is null || Json.Int(payload["version"]) != Version)
        {
            return null;
        }

        var agentId = Json.String(payload["agent_id"]);
        if (agentId is null)
        {
            return null;
        }

        var messages = new List<ChatMessage>();
        foreach (var node in Json.Array(payload["messages"]) ?? new JsonArray())
        {
            // Transient errors are filtered on load as well, so a file that holds them loads
            // without them.
            if (DecodeMessage(node as JsonObject) is { IsTransientError: false } message)
            {
                messages.Add(message);
            }
        }

        var pending = new List<PendingSend>();
        foreach (var node in Json.Array(payload["pending"]) ?? new JsonArray())
        {
            if (node is not JsonObject item)
            {
                continue;
            }

            var id = Json.String(item["id"]);
            var itemAgentId = Json.String(item["agent_id"]);
            // A pending item is skipped unless both its id and its agent_id are non-empty strings.
            if (id is not { Length: > 0 } || itemAgentId is not { Length: > 0 })
            {
                continue;
            }

            var attachmentIds = new List<string>();
            // Null or empty attachment ids are dropped one by one; the item itself is kept.
            foreach (var idNode in Json.Array(item["attachment_ids"]) ?? new JsonArray())
            {
                var attachmentId = Json.String(idNode);
                if (attachmentId is { Length: > 0 })
                {
                    attachmentIds.Add(attachmentId);
                }
            }

            var drafts = new List<DraftAttachment>();
            foreach (var draftNode in Json.Array(item["pending_attachments"]) ?? new JsonArray())
            {
                if (draftNode is not JsonObject draft)
                {
                    continue;
                }

                var path = Json.String(draft["path"]);
                if (path is not { Length: > 0 })
                {
                    continue;
                }

                // A missing name falls back to the path's file name, e.g. "/tmp/a/photo.png" gives
                // "photo.png". A missing id becomes a new 32-hex-digit GUID, which changes on each
                // load until it is saved. A missing size becomes 0, and a missing content type
                // becomes application/octet-stream.
                var name = Json.String(draft["name"]) ?? Path.GetFileName(path);
                drafts.Add(new DraftAttachment(
                    Json.String(draft["id"]) ?? Guid.NewGuid().ToString("N"),
                    path,
                    name,
                    Json.Long(draft["size"]) ?? 0,
                    Json.String(draft["content_type"]) ?? "application/octet-stream"));
            }

            // The text defaults to an empty string, and a missing attempts value becomes 0.
            pending.Add(new PendingSend(
                id,
                itemAgentId,
                Json.RawString(item["text"]) ?? string.Empty,
                Json.Bool(item["deliver"]),
                Json.Date(item["created_at"]))
            {
                Attempts = (int)(Json.Long(item["attempts"]) ?? 0),
                LastAttemptAt = item["last_attempt_at"] is null
                    ? null
                    : Json.Date(item["last_attempt_at"]),
                TransmittedConnectionEpoch = Json.Long(item["transmitted_connection_epoch"]),
                AttachmentIds = attachmentIds,
                PendingAttachments = drafts,
                Initiator = Json.String(item["initiator"]),
                TemplateId = Json.String(item["template_id"]),
            });
        }

        // The history session id and sync cursor pass through as strings and may be null.
        return new AgentSnapshot(
            agentId,
            messages,
            Json.String(payload["history_session_id"]),
            Json.String(payload["history_sync_cursor"]),
            Json.Date(payload["saved_at"]))
        {
            Pending = pending
        };
    }

    /// <summary>
    /// Writes all threads, drafts, local groups and server groups. groups_migrated_v1 appears only
    /// when the flag is true, so a missing key means false.
    /// </summary>
    public static JsonObject Encode(ArchiveState state)
    {
        var threads = new JsonArray();
        foreach (var thread in state.Threads)
        {
            var arr = new JsonArray();
            foreach (var message in Persistable(thread.Messages))
            {
                arr.Add(Encode(message));
            }

            var threadNode = new JsonObject
            {
                ["id"] = thread.Id,
                ["agent_id"] = thread.AgentId,
                ["closed_at"] = thread.ClosedAt.ToUnixTimeMilliseconds(),
                ["messages"] = arr
            };
            // title is omitted when null; DecodeArchive then reads it back as null.
            if (thread.Title is not null)
            {
                threadNode["title"] = thread.Title;
            }

            threads.Add(threadNode);
        }

        var drafts = new JsonObject();
        // Each draft keeps its key, its text and its paths. quote is written only when set.
        foreach (var (key, draft) in state.Drafts)
        {
            var paths = new JsonArray();
            foreach (var path in draft.Paths)
            {
                paths.Add(path);
            }

            var entry = new JsonObject
            {
                ["text"] = draft.Text,
                ["paths"] = paths
            };
            if (draft.Quote is not null)
            {
                entry["quote"] = draft.Quote;
            }

            drafts[key] = entry;
        }

        var groups = new JsonArray();
        foreach (var group in state.Groups)
        {
            var arr = new JsonArray();
            foreach (var message in Persistable(group.Messages))
            {
                arr.Add(Encode(message));
            }

            // Members are written as a plain string array. DecodeArchive later removes duplicates
            // and empty entries, and drops the group if fewer than two members are left.
            groups.Add(new JsonObject
            {
                ["id"] = group.Id,
                ["name"] = group.Name,
                ["members"] = ToArray(group.MemberAgentIds),
                ["messages"] = arr,
                ["created_at"] = group.CreatedAt.ToUnixTimeMilliseconds(),
                ["updated_at"] = group.UpdatedAt.ToUnixTimeMilliseconds()
            });
        }

        // Cached server groups keep only their last 400 messages so the file
        // stays bounded.
        var serverGroups = new JsonArray();
        foreach (var cached in state.ServerGroups)
        {
            var arr = new JsonArray();
            // The limit applies after filtering. For example, 500 messages with 50 transient leave
            // 450 persistable ones, and TakeLast keeps the newest 400, dropping the oldest 50 of
            // those.
            foreach (var message in Persistable(cached.Messages).TakeLast(400))
            {
                arr.Add(Encode(message));
            }

            // The whole entry is later handed to ServerEventParser.ParseGroup, so these group keys
            // must stay in the shape that parser reads.
            serverGroups.Add(new JsonObject
            {
                ["id"] = cached.Group.Id,
                ["name"] = cached.Group.Name,
                ["members"] = ToArray(cached.Group.Members),
                ["member_names"] = new JsonObject(
                    cached.Group.MemberNames.Select(kv =>
                        new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value))),
                ["created_by"] = cached.Group.CreatedBy,
                ["created_at"] = cached.Group.CreatedAt.ToUnixTimeMilliseconds(),
                ["updated_at"] = cached.Group.UpdatedAt.ToUnixTimeMilliseconds(),
                ["last_message_at"] = cached.Group.LastMessageAt?.ToUnixTimeMilliseconds() ?? 0L,
                ["messages"] = arr,
            });
        }

        var payload = new JsonObject
        {
            ["version"] = Version,
            ["threads"] = threads,
            ["drafts"] = drafts,
            ["groups"] = groups,
            ["server_groups"] = serverGroups
        };
        if (state.GroupsMigratedV1)
        {
            payload["groups_migrated_v1"] = true;
        }

        return payload;
    }

    /// <summary>
    /// Copies strings into a JsonArray in their original order.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values)
        {
            array.Add(value);
        }

        return array;
    }

    /// <summary>
    /// Returns null only on a missing payload or a version mismatch. Bad threads, drafts and groups
    /// are skipped one at a time, and the thread list is cut to its first 80 entries.
    /// </summary>
    public static ArchiveState? DecodeArchive(JsonObject? payload)
    {
        if (payload is null || Json.Int(payload["version"]) != Version)
        {
            return null;
        }

        var threads = new List<ArchivedThread>();
        foreach (var node in Json.Array(payload["threads"]) ?? new JsonArray())
        {
            if (node is not JsonObject thread)
            {
                continue;
            }

            var id = Json.String(thread["id"]);
            var agentId = Json.String(thread["agent_id"]);
            // Only null is rejected here, so an empty id or agent_id still yields a thread.
            if (id is null || agentId is null)
            {
                continue;
            }

            var messages = new List<ChatMessage>();
            foreach (var messageNode in Json.Array(thread["messages"]) ?? new JsonArray())
            {
                if (DecodeMessage(messageNode as JsonObject) is { } message)
                {
                    messages.Add(message);
                }
            }

            // A thread with no decodable messages is dropped. Unlike DecodeAgent, transient errors
            // are not filtered here; Encode already leaves them out.
            if (messages.Count == 0)
            {
                continue;
            }

            threads.Add(new ArchivedThread(
                id,
                agentId,
                Json.String(thread["title"]),
                messages,
                Json.Date(thread["closed_at"])));
        }

        // Draft keys are compared ordinally, matching the other maps in this codec.
        var drafts = new Dictionary<string, ComposerDraft>(StringComparer.Ordinal);
        if (payload["drafts"] is JsonObject draftsMap)
        {
            foreach (var (key, value) in draftsMap)
            {
                if (value is not JsonObject draft)
                {
                    continue;
                }

                var paths = new List<string>();
                // Empty or non-string path entries are dropped; the draft itself is kept.
                foreach (var pathNode in Json.Array(draft["paths"]) ?? new JsonArray())
                {
                    var path = Json.String(pathNode);
                    if (path is { Length: > 0 })
                    {
                        paths.Add(path);
                    }
                }

                var parsed = new ComposerDraft(
                    Json.RawString(draft["text"]) ?? string.Empty,
                    Json.RawString(draft["quote"]),
                    paths);
                // A draft whose IsEmpty is true is not restored, so the key is gone after the next
                // save.
                if (!parsed.IsEmpty)
                {
                    drafts[key] = parsed;
                }
            }
        }

        var groups = new List<ConversationGroup>();
        foreach (var node in Json.Array(payload["groups"]) ?? new JsonArray())
        {
            if (node is not JsonObject group)
            {
                continue;
            }

            var id = Json.String(group["id"]);
            if (id is not { Length: > 0 })
            {
                continue;
            }

            var members = new List<string>();
            foreach (var memberNode in Json.Array(group["members"]) ?? new JsonArray())
            {
                var member = Json.String(memberNode);
                // Duplicates are removed with ordinal comparison. For example, ["a", "a", "b"]
                // becomes ["a", "b"], while ["a", "a"] becomes ["a"] and the group is then skipped
                // by the check below.
                if (member is { Length: > 0 } && !members.Contains(member, StringComparer.Ordinal))
                {
                    members.Add(member);
                }
            }

            if (members.Count < 2)
            {
                continue;
            }

            var messages = new List<ChatMessage>();
            foreach (var messageNode in Json.Array(group["messages"]) ?? new JsonArray())
            {
                if (DecodeMessage(messageNode as JsonObject) is { } message)
                {
                    messages.Add(message);
                }
            }

            // When the name is missing, it comes from GroupChat.DefaultName of the cleaned member
            // list. created is passed to Json.Date as the second argument for updated_at.
            var created = Json.Date(group["created_at"]);
            groups.Add(new ConversationGroup(
                id,
                Json.String(group["name"]) ?? GroupChat.DefaultName(members),
                members,
                messages,
                created,
                Json.Date(group["updated_at"], created)));
        }

        var serverGroups = new List<CachedServerGroup>();
        foreach (var node in Json.Array(payload["server_groups"]) ?? new JsonArray())
        {
            if (node is not JsonObject entry)
            {
                continue;
            }

            // Group fields are read by the same parser used for server group events. Entries that
            // parser rejects are skipped along with their messages.
            var group = ServerEventParser.ParseGroup(entry);
            if (group is null)
            {
                continue;
            }

            var messages = new List<ChatMessage>();
            foreach (var messageNode in Json.Array(entry["messages"]) ?? new JsonArray())
            {
                if (DecodeMessage(messageNode as JsonObject) is { } message)
                {
                    messages.Add(message);
                }
            }

            serverGroups.Add(new CachedServerGroup(group, messages));
        }

        // The first 80 threads in file order are kept. For example, a file with 95 threads loads
        // 80, and since Encode writes whatever the state holds, the other 15 are gone after the
        // next save.
        return new ArchiveState(
            threads.Count <= 80 ? threads : threads.Take(80).ToList(),
            drafts,
            groups)
        {
            ServerGroups = serverGroups,
            GroupsMigratedV1 = Json.Bool(payload["groups_migrated_v1"])
        };
    }

    /// <summary>
    /// The only filter on messages before they are written: every message with IsTransientError set
    /// is removed.
    /// </summary>
    private static IEnumerable<ChatMessage> Persistable(IEnumerable<ChatMessage> messages) =>
        messages.Where(static message => !message.IsTransientError);

    /// <summary>
    /// id, role, text and timestamp are always written. Every other key appears only when it is
    /// set, and flags only when true, so DecodeMessage must treat a missing key as the default.
    /// </summary>
    private static JsonObject Encode(ChatMessage message)
    {
        var payload = new JsonObject
        {
            ["id"] = message.Id,
            ["role"] = MessageRoles.Wire(message.Role),
            ["text"] = message.Text,
            ["timestamp"] = message.Timestamp.ToUnixTimeMilliseconds(),
        };
        if (message.IsError)
        {
            payload["is_error"] = true;
        }

        if (message.RunId is not null)
        {
            payload["run_id"] = message.RunId;
        }

        if (message.RelayId is not null)
        {
            payload["relay_id"] = message.RelayId;
        }

        if (message.RelayLeg is not null)
        {
            payload["relay_leg"] = message.RelayLeg;
        }

        // Only these six styles are written, and the strings must match the switch in
        // DecodeMessage. Any other style writes no key and decodes as Normal.
        if (message.Style == ChatMessageStyle.SessionStart)
        {
            payload["style"] = "session_start";
        }
        else if (message.Style == ChatMessageStyle.Notice)
        {
            payload["style"] = "notice";
        }
        else if (message.Style == ChatMessageStyle.Question)
        {
            payload["style"] = "question";
        }
        else if (message.Style == ChatMessageStyle.GroupLink)
        {
            payload["style"] = "group_link";
        }
        else if (message.Style == ChatMessageStyle.Credential)
        {
            payload["style"] = "credential";
        }
        else if (message.Style == ChatMessageStyle.BotTemplateShare)
        {
            payload["style"] = "bot_template_share";
        }

        if (message.Kind is not null)
        {
            payload["kind"] = message.Kind;
        }

        if (message.DeliveryState is not null)
        {
            payload["delivery_state"] = message.DeliveryState;
        }

        if (message.SessionId is not null)
        {
            payload["session_id"] = message.SessionId;
        }

        if (message.IdempotencyKey is not null)
        {
            payload["idempotency_key"] = message.IdempotencyKey;
        }

        if (message.ServerId is not null)
        {
            payload["server_id"] = message.ServerId;
        }

        if (message.TerminalReason is not null)
        {
            payload["terminal_reason"] = message.TerminalReason;
        }

        if (message.FailureCode is not null)
        {
            payload["failure_code"] = message.FailureCode;
        }

        if (message.HasDeltaGap)
        {
            payload["delta_gap"] = true;
        }

        if (message.AcceptedAt is { } accepted)
        {
            payload["accepted_at"] = accepted.ToUnixTimeMilliseconds();
        }

        if (message.LeftQueueAt is { } leftQueue)
        {
            payload["left_queue_at"] = leftQueue.ToUnixTimeMilliseconds();
        }

        if (message.CancelledAt is { } cancelled)
        {
            payload["cancelled_at"] = cancelled.ToUnixTimeMilliseconds();
        }

        if (message.ReplyToMessageId is { Length: > 0 } replyTo)
        {
            payload["reply_to_message_id"] = replyTo;
        }

        // A null result from TurnFailure.Encode means there is nothing to store.
        if (TurnFailure.Encode(message.TurnRetry) is { } retry)
        {
            payload["turn_retry"] = retry;
        }

        if (message.IsBackgroundInjected)
        {
            payload["background_injected"] = true;
        }

        // Sent is left out, Queued becomes "queued", and every other value becomes "failed". On
        // decode, a missing or unknown string maps back to Sent.
        if (message.Delivery != MessageDelivery.Sent)
        {
            var delivery = message.Delivery == MessageDelivery.Queued ? "queued" : "failed";
            payload["delivery"] = delivery;
        }

        if (message.AgentLabel is not null)
        {
            payload["agent_label"] = message.AgentLabel;
        }

        if (message.SenderAgentId is not null)
        {
            payload["sender_agent_id"] = message.SenderAgentId;
        }

        if (message.Sequence is { } sequence)
        {
            payload["sequence"] = sequence;
        }

        if (message.Quote is not null)
        {
            payload["quote"] = message.Quote;
        }

        // Remote and poster URLs are stored as absolute URI strings. DecodeMessage parses them
        // back and drops any value that is not absolute.
        if (message.Attachments.Count > 0)
        {
            var items = new JsonArray();
            foreach (var attachment in message.Attachments)
            {
                var item = new JsonObject
                {
                    ["id"] = attachment.Id,
                    ["name"] = attachment.Name,
                    ["size"] = attachment.ByteCount,
                    ["content_type"] = attachment.ContentType
                };
                if (attachment.Path is not null)
                {
                    item["path"] = attachment.Path;
                }

                if (attachment.RemoteUrl is not null)
                {
                    item["url"] = attachment.RemoteUrl.AbsoluteUri;
                }

                if (attachment.PosterUrl is not null)
                {
                    item["poster_url"] = attachment.PosterUrl.AbsoluteUri;
                }

                // Only a positive duration is written, and decoding likewise keeps only positive
                // values.
                if (attachment.DurationMs is > 0)
                {
                    item["duration_ms"] = attachment.DurationMs;
                }

                items.Add(item);
            }

            payload["attachments"] = items;
        }

        return payload;
    }

    /// <summary>
    /// Returns null when the payload or its id is missing. Callers then skip the message.
    /// </summary>
    private static ChatMessage? DecodeMessage(JsonObject? payload)
    {
        if (payload is null || Json.String(payload["id"]) is not { } id)
        {
            return null;
        }

        var attachments = new List<ChatAttachment>();
        foreach (var item in Json.Array(payload["attachments"]) ?? new JsonArray())
        {
            if (item is not JsonObject node)
            {
                continue;
            }

            // An attachment without a name is dropped. A missing id or content type becomes an
            // empty string here, unlike the octet-stream default used for pending drafts.
            var name = Json.String(node["name"]);
            if (name is null)
            {
                continue;
            }

            attachments.Add(new ChatAttachment(
                Json.String(node["id"]) ?? string.Empty,
                name,
                Json.Long(node["size"]) ?? 0,
                Json.String(node["content_type"]) ?? string.Empty)
            {
                Path = Json.String(node["path"]),
                RemoteUrl = Uri.TryCreate(Json.String(node["url"]), UriKind.Absolute, out var remoteUrl)
                    ? remoteUrl
                    : null,
                PosterUrl = Uri.TryCreate(Json.String(node["poster_url"]), UriKind.Absolute, out var posterUrl)
                    ? posterUrl
                    : null,
                DurationMs = Json.Long(node["duration_ms"]) is > 0 and var duration
                    ? duration
                    : null
            });
        }

        // IsStreaming is always false on load, whatever state the message had when it was saved.
        return new ChatMessage
        {
            Id = id,
            Role = MessageRoles.Parse(Json.String(payload["role"])),
            Text = Json.RawString(payload["text"]) ?? string.Empty,
            Timestamp = Json.Date(payload["timestamp"]),
            IsStreaming = false,
            IsError = Json.Bool(payload["is_error"]),
            RunId = Json.String(payload["run_id"]),
            RelayId = Json.String(payload["relay_id"]),
            RelayLeg = Json.String(payload["relay_leg"]),
            Style = Json.String(payload["style"]) switch
            {
                "session_start" => ChatMessageStyle.SessionStart,
                "notice" => ChatMessageStyle.Notice,
                "question" => ChatMessageStyle.Question,
                "group_link" => ChatMessageStyle.GroupLink,
                "credential" => ChatMessageStyle.Credential,
                "bot_template_share" => ChatMessageStyle.BotTemplateShare,
                _ => ChatMessageStyle.Normal,
            },
            Kind = MessageKinds.Normalize(Json.String(payload["kind"])),
            DeliveryState = MessageDeliveryStates.Normalize(Json.String(payload["delivery_state"])),
            SessionId = Json.String(payload["session_id"]),
            IdempotencyKey = Json.String(payload["idempotency_key"]),
            ServerId = Json.String(payload["server_id"]),
            TerminalReason = Json.String(payload["terminal_reason"]),
            FailureCode = Json.String(payload["failure_code"]),
            HasDeltaGap = Json.Bool(payload["delta_gap"]),
            AcceptedAt = payload["accepted_at"] is null ? null : Json.Date(payload["accepted_at"]),
            LeftQueueAt = payload["left_queue_at"] is null ? null : Json.Date(payload["left_queue_at"]),
            CancelledAt = payload["cancelled_at"] is null ? null : Json.Date(payload["cancelled_at"]),
            TurnRetry = TurnFailure.Decode(
                Json.String(payload["turn_retry"]),
                Json.String(payload["role"])),
            ReplyToMessageId = Json.String(payload["reply_to_message_id"]),
            IsBackgroundInjected = Json.Bool(payload["background_injected"]),
            Delivery = Json.String(payload["delivery"]) switch
            {
                "queued" => MessageDelivery.Queued,
                "failed" => MessageDelivery.Failed,
                _ => MessageDelivery.Sent,
            },
            AgentLabel = Json.String(payload["agent_label"]),
            SenderAgentId = Json.String(payload["sender_agent_id"]),
            Sequence = Json.Long(payload["sequence"]),
            Quote = Json.String(payload["quote"])
                ?? ChatNoise.QuotedLine(Json.RawString(payload["text"]) ?? string.Empty),
            Attachments = ChatMedia.Merge(Array.Empty<ChatAttachment>(), attachments)
        };
    }
}
