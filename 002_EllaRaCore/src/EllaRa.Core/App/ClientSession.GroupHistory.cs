/*
 * Keeps each server group's message list, paging state and pending sends in step with the group
 * frames the server sends. History requests stamp a per-group sequence into the request id, and
 * the timeout, the reply handler and its stale check all compare against it, so only the latest
 * request clears the in-flight flag. _serverGroups, _groupStates and _pendingGroupSends change
 * only inside _gate; events, persistence and network sends run after the gate is left. When the
 * connection becomes ready, local groups are migrated first, then the outbox is flushed, then the
 * selected group's history is reloaded.
 */
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using System.Threading.Channels;

namespace EllaRa.Core.App;

public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    // group_history（部署契约 §3.5）。想要就发，能不能发由 Phase 决定：未连接就是 false。
    public async Task<bool> RequestGroupHistoryAsync(
        string groupId,
        int limit = GroupHistoryPageLimit,
        int offset = 0,
        CancellationToken cancellationToken = default,
        bool force = false)
    {
        // The sequence is captured inside the gate so the request id, the timeout and later
        // replies all refer to this exact attempt.
        int sequence;
        using (_gate.EnterScope())
        {
            var state = EnsureGroup(groupId);
            // Only first-page requests are refused while one is in flight; paging requests (offset
            // > 0) are checked in LoadOlderGroupAsync instead, and force skips the guard.
            if (!force && offset == 0 && state.HistoryInFlight)
                return false;
            state.HistoryInFlight = true;
            state.LoadingOlder = offset > 0;
            // Incrementing here makes any earlier request stale: its reply is ignored by
            // HandleGroupHistory and its timer no longer clears the flag.
            sequence = ++state.HistorySequence;
        }
        // Raised before sending so listeners can show the loading state, including LoadingOlder
        // for paging.
        Raise(GroupMessagesChanged, groupId);
        // The request id encodes offset and sequence, e.g. group g1, offset 40, sequence 3 gives
        // gh-g1-40-3, which ParseHistoryRequestId reads back from the last two dash-separated
        // parts.
        var frame = ClientFrame.GroupHistory(groupId, limit, offset, $"gh-{groupId}-{offset}-{sequence}");
        // When the frame is not sent, both flags are rolled back so later requests are not blocked
        // by an in-flight mark that no reply would clear.
        if (await _socket.SendAsync(frame, cancellationToken) != SendOutcome.Sent)
        {
            using (_gate.EnterScope())
            {
                var state = EnsureGroup(groupId);
                state.HistoryInFlight = false;
                state.LoadingOlder = false;
            }
            Raise(GroupMessagesChanged, groupId);
            return false;
        }
        // Started without awaiting so the caller returns once the frame is out; the timer releases
        // the flag if no reply arrives within HistoryTimeout.
        ExpireGroupHistoryAsync(groupId, sequence);
        return true;
    }

    // 向上翻页。没有更多或已在途时是 no-op，返回 false。
    public async Task<bool> LoadOlderGroupAsync(string groupId, CancellationToken cancellationToken = default)
    {
        int offset;
        using (_gate.EnterScope())
        {
            var state = EnsureGroup(groupId);
            if (!state.HasMore || state.HistoryInFlight)
                return false;
            // NextOffset comes from the last history reply, so each call asks for the page right
            // after those already loaded.
            offset = state.NextOffset;
        }
        return await RequestGroupHistoryAsync(
            groupId,
            GroupHistoryPageLimit,
            offset,
            cancellationToken);
    }

    private async Task ExpireGroupHistoryAsync(string groupId, int sequence)
    {
        try
        {
            // The delay gets no token; if it throws a cancellation anyway, the timer ends without
            // touching state.
            await _delay(HistoryTimeout, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        using (_gate.EnterScope())
        {
            // The flag is released only if the group still exists, is still waiting and no newer
            // request has changed the sequence; a reply clears HistoryInFlight first, so an
            // answered request is left alone.
            if (!_groupStates.TryGetValue(groupId, out var state)
                || !state.HistoryInFlight || state.HistorySequence != sequence)
                return;
            state.HistoryInFlight = false;
            state.LoadingOlder = false;
        }
        Raise(Diagnostic, $"group_history 帧：group={groupId} 等了 {HistoryTimeout.TotalSeconds:0} 秒没有回音，放开在途标记");
        Raise(GroupMessagesChanged, groupId);
    }

    private void ApplyServerGroups(IReadOnlyList<ServerGroup> incoming, bool full)
    {
        var addedIds = new List<string>();
        using (_gate.EnterScope())
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var server in incoming)
            {
                seen.Add(server.Id);
                // An existing entry takes the incoming fields but keeps the later last-message
                // time: if the stored time is later than the frame's, or the frame has none, the
                // stored time wins.
                var index = _serverGroups.FindIndex(group => group.Id == server.Id);
                if (index >= 0)
                {
                    // 新建的 last_message_at 是 null；列表帧给的时间不能把
                    // 已经拿到的更新时间擦掉。
                    var candidate = server.LastMessageAt;
                    _serverGroups[index] = server with
                    {
                        LastMessageAt = _serverGroups[index].LastMessageAt is { } current
                            && (candidate is null || current > candidate) ? current : candidate,
                    };
                    continue;
                }
                // Only newly seen groups are queued for a history load, and not when a request for
                // them is already pending.
                _serverGroups.Add(server);
                if (!EnsureGroup(server.Id).HistoryInFlight)
                    addedIds.Add(server.Id);
            }
            // 离线不拉，上线再补（§1.4）。
            if (!_groupsOnline)
                addedIds.Clear();
            // A full list is authoritative: any known group missing from it is dropped along with
            // its message state, and the selection is cleared if it pointed there.
            if (full)
            {
                // The ids are copied to a list first because the loop removes from _serverGroups.
                foreach (var gone in _serverGroups.Where(group => !seen.Contains(group.Id))
                             .Select(group => group.Id).ToList())
                {
                    _serverGroups.RemoveAll(group => group.Id == gone);
                    _groupStates.Remove(gone);
                    if (_selectedGroupId == gone)
                    {
                        _selectedGroupId = null;
                        _historyPaused = false;
                    }
                }
            }
        }
        if (full)
            ServerGroupsListed = true;
        PersistServerGroups();
        Raise(GroupsChanged);
        // History requests start only after the gate is released and the change event is raised;
        // each runs unawaited.
        foreach (var groupId in addedIds)
            _ = RequestGroupHistoryAsync(groupId);
    }

    /// <summary>
    /// Drops one group the same way a full list drops a missing one, then persists and notifies.
    /// </summary>
    private void RemoveGroupLocally(string groupId)
    {
        using (_gate.EnterScope())
        {
            _serverGroups.RemoveAll(group => group.Id == groupId);
            _groupStates.Remove(groupId);
            if (_selectedGroupId == groupId)
            {
                _selectedGroupId = null;
                _historyPaused = false;
            }
        }
        PersistServerGroups();
        Raise(GroupsChanged);
    }

    // 本机群迁到服务端（设计书 §2）。服务端建群至少要 2 位成员；
    // 发不出去就先留着，等下次 ready。
    private async Task MigrateLocalGroupsToServerAsync()
    {
        // The migrated flag is set only after the loop completes, so it stays unset when a send
        // fails and the next ready retries.
        if (!Supports("groups_v1") || _archive.GroupsMigrated || Phase != ConnectionPhase.Ready)
            return;
        HashSet<string> available;
        // Roster ids are snapshotted under the gate so the member filter does not read _roster
        // while it changes.
        using (_gate.EnterScope())
            available = _roster.Select(agent => agent.Id).ToHashSet(StringComparer.Ordinal);
        var localGroups = _archive.Groups()
            .Where(group => !ServerGroupRules.IsServerId(group.Id)).ToList();
        foreach (var group in localGroups)
        {
            // Members not in the roster are dropped; e.g. a local group of a, b, c with only a and
            // c in the roster migrates with two members, while one left with just a is skipped.
            var members = group.MemberAgentIds.Where(available.Contains).ToList();
            if (members.Count < 2)
            {
                Raise(Diagnostic, members.Count == 0
                    ? $"本机群「{group.Name}」成员都不在名册里，没有迁到服务端"
                    : $"本机群「{group.Name}」只剩 {members.Count} 位成员在名册里，服务端建群至少要 2 个，没有迁到服务端");
                // A skipped group stays in the archive, but once the loop completes and the flag
                // is set it is not tried again.
                continue;
            }
            var frame = ClientFrame.GroupCreate(group.Name, members, "migrate-" + group.Id);
            if (await _socket.SendAsync(frame) != SendOutcome.Sent)
            {
                Raise(Diagnostic, $"本机群「{group.Name}」的 group_create 没发出去，本机那份先留着");
                // Returning before MarkGroupsMigrated leaves the flag unset; groups sent earlier
                // in this pass are already deleted locally and are not sent twice.
                return;
            }
            Raise(Diagnostic, $"本机群「{group.Name}」迁到服务端：成员 " + string.Join(",", members));
            // The local copy is deleted as soon as the frame is sent, without waiting for the
            // server to accept it.
            _archive.DeleteGroup(group.Id);
        }
        _archive.MarkGroupsMigrated();
    }

    // 握手完全结束（设计书 §1.4）：先迁本机群，再补发群发件箱，最后重拉选中群的历史。
    private async Task OnGroupsReadyAsync()
    {
        if (!Supports("groups_v1"))
            return;
        await MigrateLocalGroupsToServerAsync();
        await FlushGroupOutboxAsync();
        string? selected;
        bool needsOpen;
        using (_gate.EnterScope())
        {
            selected = _selectedGroupId;
            // The selected group is reloaded from offset 0 only if it still exists on the server
            // and no history request is pending for it.
            needsOpen = selected is not null
                && _serverGroups.Any(group => group.Id == selected)
                && !EnsureGroup(selected).HistoryInFlight;
        }
        if (needsOpen)
            await RequestGroupHistoryAsync(selected!, force: true);
    }

    private void HandleGroupAccepted(ServerEvent serverEvent)
    {
        var groupId = serverEvent.GroupId;
        if (groupId is null)
            return;
        // The acknowledgement is matched by idempotency key, falling back to the request id.
        var key = serverEvent.IdempotencyKey ?? serverEvent.RequestId;
        var newlyTargeted = new List<string>();
        using (_gate.EnterScope())
        {
            var state = EnsureGroup(groupId);
            var group = _serverGroups.FirstOrDefault(item => item.Id == groupId);
            if (key is not null)
            {
                _pendingGroupSends.Remove(key);
                // The optimistic local user message is found by the id derived from the key; a
                // server copy replaces it, or without one it is just marked sent, and a server
                // copy with no local match is appended.
                var localId = ServerGroupRules.UserMessageId(key);
                var pending = state.Messages.FindIndex(message => message.Id == localId);
                if (pending >= 0)
                {
                    if (serverEvent.GroupMessage is { } message)
                        state.Messages[pending] = GroupChatMessage(message, group);
                    else
                        state.Messages[pending].Delivery = MessageDelivery.Sent;
                }
                else if (serverEvent.GroupMessage is { } message)
                    state.Messages.Add(GroupChatMessage(message, group));
            }
            // Each targeted agent is marked working and gets a placeholder bubble that its reply
            // can later take over.
            foreach (var agentId in serverEvent.GroupTargets)
            {
                state.Working.Add(agentId);
                if (AddPlaceholder(state, group, groupId, agentId, null))
                    newlyTargeted.Add(agentId);
            }
            TrimGroup(state);
        }
        // GroupSendSettled fires only when the frame carried a key, and here always as a success.
        if (key is not null)
            Raise(GroupSendSettled, key, true, (string?)null);
        Raise(GroupMessagesChanged, groupId);
        PersistServerGroups();
    }

    private void HandleGroupMessage(ServerEvent serverEvent)
    {
        var groupId = serverEvent.GroupId;
        if (groupId is null || serverEvent.GroupMessage is not { } wire)
            return;
        var added = false;
        ChatMessage incoming;
        using (_gate.EnterScope())
        {
            var state = EnsureGroup(groupId);
            var groupIndex = _serverGroups.FindIndex(group => group.Id == groupId);
            var group = groupIndex >= 0 ? _serverGroups[groupIndex] : null;
            incoming = GroupChatMessage(wire, group);
            // Matching by id makes repeated deliveries idempotent: a second copy overwrites the
            // first and is not reported as new.
            var existing = state.Messages.FindIndex(message => message.Id == incoming.Id);
            if (existing >= 0)
                state.Messages[existing] = incoming;
            else
            {
                // 发送者已有占位气泡时就地换掉，不另起一个气泡。
                var sender = wire.SenderAgentId;
                // Otherwise the sender's placeholder slot is taken over so the reply keeps the
                // placeholder's position, or the message is appended; either way it counts as new.
                var placeholder = sender is null ? -1 : state.Messages.FindIndex(
                    message => message.Id == ServerGroupRules.PlaceholderId(groupId, sender));
                if (placeholder >= 0)
                    state.Messages[placeholder] = incoming;
                else
                    state.Messages.Add(incoming);
                added = true;
            }
            // A key on the message closes the pending send, whichever of this frame and
            // group_accepted arrives first.
            if (wire.IdempotencyKey is { } pendingKey)
                _pendingGroupSends.Remove(pendingKey);
            // The group's last-message time only moves forward; an older or equal timestamp leaves
            // it unchanged.
            if (groupIndex >= 0
                && (group!.LastMessageAt is not { } last || incoming.Timestamp > last))
                _serverGroups[groupIndex] = group with { LastMessageAt = incoming.Timestamp };
            TrimGroup(state);
        }
        if (added)
            Raise(GroupMessageReceived, groupId, incoming.Clone());
        Raise(GroupMessagesChanged, groupId);
        Raise(GroupsChanged);
        PersistServerGroups();
    }

    private void HandleGroupStatus(ServerEvent serverEvent)
    {
        var groupId = serverEvent.GroupId;
        if (groupId is null || serverEvent.AgentId is not { } agentId)
            return;
        // A missing status becomes empty and, like any unrecognised value, falls into the default
        // branch.
        var status = (serverEvent.Status ?? string.Empty).Trim().ToLowerInvariant();
        var placeholderId = ServerGroupRules.PlaceholderId(groupId, agentId);
        var sweepPlaceholder = false;
        using (_gate.EnterScope())
        {
            var state = EnsureGroup(groupId);
            var group = _serverGroups.FirstOrDefault(item => item.Id == groupId);
            switch (status)
            {
                case "working":
                    AddPlaceholder(state, group, groupId, agentId, serverEvent.RunId);
                    state.Working.Add(agentId);
                    break;
                case "failed":
                    {
                        state.Working.Remove(agentId);
                        // The failure id combines group, agent and run, so a repeated failure for
                        // one run overwrites the earlier message instead of adding another.
                        var failed = new ChatMessage
                        {
                            Id = $"group-failed-{groupId}-{agentId}-{serverEvent.RunId}",
                            Role = MessageRole.Assistant,
                            Text = serverEvent.ErrorText ?? "没有回复",
                            Timestamp = _clock(),
                            IsError = true,
                            RunId = serverEvent.RunId,
                            AgentLabel = GroupMemberLabel(group, agentId),
                            SenderAgentId = agentId,
                        };
                        // The placeholder slot is preferred so the error appears where the pending
                        // bubble was.
                        var index = state.Messages.FindIndex(message => message.Id == placeholderId);
                        if (index < 0)
                            index = state.Messages.FindIndex(message => message.Id == failed.Id);
                        if (index >= 0)
                            state.Messages[index] = failed;
                        else
                            state.Messages.Add(failed);
                        break;
                    }
                // Any other status ends the agent's turn; if a finished assistant message for this
                // run exists the placeholder is removed now, otherwise a remaining placeholder is
                // left for a delayed sweep so a late reply can still take its slot.
                default:
                    state.Working.Remove(agentId);
                    var final = serverEvent.RunId is { Length: > 0 } && state.Messages.Any(
                        message => message.Role == MessageRole.Assistant
                                   && message.RunId == serverEvent.RunId
                                   && !message.IsStreaming);
                    if (final)
                        state.Messages.RemoveAll(message => message.Id == placeholderId);
                    else if (state.Messages.Any(message => message.Id == placeholderId))
                        sweepPlaceholder = true;
                    break;
            }
        }
        // Events are raised after the gate is released; the sweep runs unawaited.
        Raise(GroupStatusChanged, groupId, agentId, status, serverEvent.RunId, serverEvent.ErrorText);
        Raise(GroupMessagesChanged, groupId);
        if (sweepPlaceholder)
            _ = SweepPlaceholderAsync(groupId, placeholderId);
    }

    private async Task SweepPlaceholderAsync(string groupId, string placeholderId)
    {
        // After GroupDoneGrace a message is removed only if it still has the placeholder id and is
        // still streaming.
        await Task.Delay(GroupDoneGrace).ConfigureAwait(false);
        var swept = false;
        using (_gate.EnterScope())
        {
            // The group may have been removed during the wait, in which case nothing is swept.
            if (_groupStates.TryGetValue(groupId, out var state))
                swept = state.Messages.RemoveAll(
                    message => message.Id == placeholderId && message.IsStreaming) > 0;
        }
        if (swept)
            Raise(GroupMessagesChanged, groupId);
    }

    private void HandleGroupHistory(ServerEvent serverEvent)
    {
        var groupId = serverEvent.GroupId;
        if (groupId is null)
            return;
        // The offset comes from the request id when it parses, then from the frame, then defaults
        // to 0.
        var requested = ParseHistoryRequestId(serverEvent.RequestId);
        var reqOffset = requested?.Offset ?? serverEvent.HistoryOffset ?? 0;
        List<ChatMessage> wire;
        int next;
        bool hasMore;
        using (_gate.EnterScope())
        {
            var state = EnsureGroup(groupId);
            // A reply whose request id carries an older sequence is dropped; replies without a
            // parsable id skip this check.
            if (requested is { } key && key.Sequence != state.HistorySequence)
            {
                Raise(Diagnostic, $"group_history 帧：group={groupId} 序号 {key.Sequence} 已过期（当前 {state.HistorySequence}），忽略");
                return;
            }
            var group = _serverGroups.FirstOrDefault(item => item.Id == groupId);
            wire = serverEvent.Messages.Select(item => GroupChatMessage(item, group)).ToList();
            state.HistoryInFlight = false;
            state.LoadingOlder = false;
            // Loaded is set only by a first-page reply.
            if (reqOffset == 0)
                state.Loaded = true;
            // Without a server-given next offset it advances by the page size: offset 20 with 15
            // messages gives 35.
            next = serverEvent.NextHistoryOffset ?? reqOffset + wire.Count;
            // More pages are reported only if the server says so, the page is non-empty and the
            // offset moves forward; offset 40 with an empty page and no next offset yields next 40
            // and no more pages, which stops further paging.
            hasMore = serverEvent.HistoryHasMore == true
                      && wire.Count > 0
                      && next > reqOffset;
            state.HasMore = hasMore;
            state.NextOffset = next;
            // group_message 事件可能抢在 group_history 之前到达：
            // 本地消息先全部装回，同 id 以页帧为准。
            var byId = new Dictionary<string, ChatMessage>(StringComparer.Ordinal);
            // Local messages go in first and page messages overwrite same ids, so messages
            // received live are kept and the page wins on conflicts.
            foreach (var message in state.Messages)
                byId[message.Id] = message;
            foreach (var message in wire)
            {
                byId[message.Id] = message;
                // A user message with the gu- prefix also closes the pending send keyed by the
                // rest of its id.
                if (message.Role == MessageRole.User && message.Id.StartsWith("gu-", StringComparison.Ordinal))
                    _pendingGroupSends.Remove(message.Id["gu-".Length..]);
            }
            // 没有 seq 的本地消息沿用前一条消息的 seq 排序。
            var seqById = new Dictionary<string, long>(StringComparer.Ordinal);
            // held carries the last seen sequence in the current order: A (seq 5), B (none), C
            // (seq 7) gives B the sort sequence 5, keeping it after A.
            long? held = null;
            foreach (var message in state.Messages)
            {
                // The page's copy supplies the sequence when it has replaced the local message.
                var effective = (byId.TryGetValue(message.Id, out var f) ? f : message).Sequence;
                if (effective is { } q)
                    held = q;
                else if (held is { } h)
                    seqById[message.Id] = h;
            }
            // The list is rebuilt in order, trimmed, then stripped of messages recorded as deleted
            // for this group.
            state.Messages.Clear();
            state.Messages.AddRange(OrderGroupMessages(byId.Values, seqById));
            TrimGroup(state);
            FilterDeletedLocked(DeletedMessageLedger.GroupKey(groupId), state.Messages, serverEvent);
        }
        Raise(Diagnostic, $"group_history 帧：group={groupId} offset={reqOffset} 收到 {wire.Count} 条，has_more={hasMore} next={next}");
        // Listeners receive clones of just this page, with the new offset and has-more flag.
        Raise(GroupHistoryReceived, groupId, wire.Select(m => m.Clone()).ToList(), next, hasMore);
        Raise(GroupMessagesChanged, groupId);
        PersistServerGroups();
    }

    // 请求帧把偏移和序号编进 requestId，回执靠它配上账。
    private static (int Offset, int Sequence)? ParseHistoryRequestId(string? requestId)
    {
        // Reading offset and sequence from the end keeps dashed group ids parseable: gh-a-b-20-3
        // gives offset 20, sequence 3; anything else returns null.
        if (requestId is null || !requestId.StartsWith("gh-", StringComparison.Ordinal))
            return null;
        var parts = requestId.Split('-');
        if (parts.Length < 4
            || !int.TryParse(parts[^1], out var sequence)
            || !int.TryParse(parts[^2], out var offset))
            return null;
        return (offset, sequence);
    }

    private void HandleGroupError(ServerEvent serverEvent)
    {
        var code = serverEvent.Code ?? "error";
        // A known code's text is preferred over the server's error text, which is preferred over
        // the fixed fallback.
        var text = GroupHumanRules.CodeText(code) ?? serverEvent.ErrorText ?? "群操作失败";
        var requestId = serverEvent.RequestId;
        // 只有待确认表里查得到的 requestId 才是自己发出的群消息。
        if (requestId is not null)
        {
            bool mine;
            using (_gate.EnterScope())
                mine = _pendingGroupSends.ContainsKey(requestId);
            // Only a request id found among pending sends settles a send; other errors are only
            // reported.
            if (mine)
                SettleGroupSend(requestId, false, text);
        }
        Raise(Diagnostic, $"group_error 帧：code={code} group={serverEvent.GroupId ?? "-"} request={requestId ?? "-"} text={text}");
        Raise(GroupError, code, text, serverEvent.GroupId, requestId);
    }

    // 结清一次群发送；不在待确认表里的 key 只发事件。
    private void SettleGroupSend(string key, bool ok, string error)
    {
        string? groupId;
        using (_gate.EnterScope())
        {
            // Remove both claims the pending entry and yields its group; if the entry or the
            // group's state is gone, groupId is cleared and only the event is raised.
            if (!_pendingGroupSends.Remove(key, out groupId)
                || !_groupStates.TryGetValue(groupId, out var state))
                groupId = null;
            else
            {
                var sent = state.Messages.FirstOrDefault(item => item.Id == ServerGroupRules.UserMessageId(key));
                if (sent is not null)
                    sent.Delivery = ok ? MessageDelivery.Sent : MessageDelivery.Failed;
                // On failure a system error message keyed by the send key is appended to the
                // group.
                if (!ok && !string.IsNullOrWhiteSpace(error))
                    state.Messages.Add(new ChatMessage { Id = "group-send-error-" + key, Role = MessageRole.System, Text = error, Timestamp = _clock(), IsError = true });
            }
        }
        Raise(GroupSendSettled, key, ok, error);
        if (groupId is not null)
        {
            Raise(GroupMessagesChanged, groupId);
            PersistServerGroups();
        }
    }

    /// <summary>
    /// Creates the state lazily on first access; every caller in this file holds _gate while
    /// calling it.
    /// </summary>
    private GroupState EnsureGroup(string groupId)
    {
        if (!_groupStates.TryGetValue(groupId, out var state))
        {
            state = new GroupState();
            _groupStates[groupId] = state;
        }
        return state;
    }
}
