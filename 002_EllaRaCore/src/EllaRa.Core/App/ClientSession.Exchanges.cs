/*
 * Handles message deletion, exchange-history sync, the offline group send queue and group read and
 * write access for a client session. Deletions from local purges or server events go through
 * RemoveMessages and a per-conversation ledger of deleted ids; the ledger is stored in the session
 * snapshot and applied again to later message lists. Exchange queries are registered under a fresh
 * request id before sending, so a response is applied only when its id matches a pending query,
 * and follow-up pages reuse that query. Group sends queued while connecting are drained by one
 * flush loop at a time, guarded by _groupFlushRunning. Shared state is read and written under
 * _gate.
 */
using System.Collections.Concurrent;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App;

public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    /// <summary>
    /// Collects matching ids per agent under the lock, then removes them agent by agent with no
    /// group id and returns the summed removed count. Only agent conversations in _agents are
    /// scanned, not groups. A message that disappears between the scan and the removal is not
    /// counted.
    /// </summary>
    public int PurgeLocalRows(Func<ChatMessage, bool> match)
    {
        var hits = new List<(string agentId, HashSet<string> ids)>();
        using (_gate.EnterScope())
        {
            foreach (var pair in _agents)
            {
                var ids = pair.Value.Messages.Where(match).Select(m => m.Id)
                    .ToHashSet(StringComparer.Ordinal);
                // Agents with no match are skipped, so they get no MessagesChanged event and no
                // persist.
                if (ids.Count > 0) hits.Add((pair.Key, ids));
            }
        }
        return hits.Sum(hit => RemoveMessages(hit.ids, hit.agentId, null).Count);
    }

    /// <summary>
    /// A non-empty groupId wins over agentId. An unknown group or agent returns an empty list with
    /// no event. Only agent state is flagged Dirty; group changes are saved through
    /// PersistServerGroups instead. Events and persistence happen after the lock scope is left.
    /// </summary>
    private List<ChatMessage> RemoveMessages(IReadOnlySet<string> ids, string agentId, string groupId)
    {
        List<ChatMessage> removed;
        using (_gate.EnterScope())
        {
            if (!string.IsNullOrEmpty(groupId))
            {
                if (!_groupStates.TryGetValue(groupId, out var group)) return [];
                removed = MessageDeletion.Remove(group.Messages, ids);
            }
            else if (!string.IsNullOrEmpty(agentId) && _agents.TryGetValue(agentId, out var state))
            {
                removed = MessageDeletion.Remove(state.Messages, ids);
                if (removed.Count > 0) state.Dirty = true;
            }
            else return [];
        }
        // Nothing removed means no event and no persistence.
        if (removed.Count == 0) return removed;
        if (!string.IsNullOrEmpty(groupId))
        {
            Raise(GroupMessagesChanged, groupId);
            PersistServerGroups();
        }
        else
        {
            Raise(MessagesChanged, agentId);
            Persist(agentId);
        }
        return removed;
    }

    /// <summary>
    /// Merges the event's deleted ids and the ids of messages flagged Deleted into the ledger for
    /// this conversation, then strips every known deleted id from messages in place. A message
    /// deleted earlier therefore stays hidden even if the server sends it again. A null event skips
    /// the merge but still filters.
    /// </summary>
    private void FilterDeletedLocked(string conversationKey, List<ChatMessage> messages, ServerEvent serverEvent)
    {
        if (serverEvent is not null)
        {
            // Null or empty ids are dropped so they never enter the ledger.
            var incoming = serverEvent.DeletedMessageIds
                .Concat(serverEvent.Messages.Where(message => message.Deleted).Select(message => message.Id))
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
            // The deletes are persisted only when Insert returns true.
            if (incoming.Count > 0 && _deletedLedger.Insert(incoming, conversationKey)) PersistDeletes();
        }

        var known = _deletedLedger.Ids(conversationKey);
        if (known.Count > 0) MessageDeletion.Remove(messages, known);
    }

    /// <summary>
    /// Replaces the ledger with the snapshot's per-conversation ids and discards pending deletes.
    /// </summary>
    private void RestoreDeletes(SessionSnapshot snapshot)
    {
        _deletedLedger.Clear();
        foreach (var (key, ids) in snapshot.DeletedMessageIds) _deletedLedger.Insert(ids, key);
        _pendingDeletes.Clear();
    }

    private void ClearDeletes()
    {
        _deletedLedger.Clear();
        _pendingDeletes.Clear();
    }

    private void PersistDeletes()
    {
        // With no current session there is nothing to write into. Otherwise the snapshot is copied
        // with the ledger's per-conversation map and then persisted.
        var snapshot = _session;
        if (snapshot is null) return;
        _session = snapshot with { DeletedMessageIds = _deletedLedger.ByConversation };
        PersistCurrentSession();
    }

    // История обменов: на каждом входе запрашиваются последние 30 дней.
    // Запрос несёт request_id: ответ мог прийти чужой.
    private void StartExchangeHistorySync()
    {
        // Cleared before the feature check, so replies to queries from an earlier connection are
        // ignored even when the feature is now absent.
        using (_gate.EnterScope())
        {
            _exchangeQueries.Clear();
            _requestedRelayIds.Clear();
        }
        if (!Supports("agent_exchange_history_v1")) return;
        // Query with no agent, peer or relay ids, AfterMs set to now minus 30 days, at page 1.
        // Example: now at T ms gives AfterMs = T − 2,592,000,000.
        var firstWeek = _clock();
        firstWeek = firstWeek.AddDays(-30);
        _ = SendExchangeQueryAsync(new(null, null, null, firstWeek.ToUnixTimeMilliseconds(), null, 1));
    }

    /// <summary>
    /// Starts at page 5, so the Page &lt; 5 check in ApplyExchangeHistory never pages it further.
    /// Each call fetches one page older than beforeMs.
    /// </summary>
    public Task<bool> RequestExchangeHistoryAsync(
        string agentId, long beforeMs, CancellationToken cancellationToken = default) =>
        SendExchangeQueryAsync(new(agentId, null, null, null, beforeMs, 5), cancellationToken);

    // Дофетч пропущенных обменов по relay_id; уже запрошенный id повторно не уходит.
    public Task<bool> RequestMissingExchangesAsync(
        IEnumerable<string> relayIds, CancellationToken cancellationToken = default)
    {
        // Checked before the lock so that ids are not marked as requested when no send can happen.
        if (!Supports("agent_exchange_history_v1") || Phase != ConnectionPhase.Ready) return Task.FromResult(false);
        string[] wanted;
        // The chain runs inside the lock because ToArray drives the Add side effect. Ids beyond
        // the first 200 distinct are not marked and can be asked for later. Marked ids stay marked
        // even if the send fails, until StartExchangeHistorySync clears the set.
        using (_gate.EnterScope())
            wanted = relayIds.Select(CollaborationTimeline.NormalizeRelayId)
                .Where(id => id.Length > 0).Distinct().Take(200)
                .Where(id => _requestedRelayIds.Add(id)) // потраченный id не возвращается
                .ToArray();
        return wanted.Length == 0
            ? Task.FromResult(false)
            : SendExchangeQueryAsync(new(null, null, wanted, null, null, 5), cancellationToken);
    }

    private async Task<bool> SendExchangeQueryAsync(
        ExchangeQuery query, CancellationToken cancellationToken = default)
    {
        if (!Supports("agent_exchange_history_v1") || Phase != ConnectionPhase.Ready) return false;
        // The query is stored before sending so that a fast reply can find it. It is removed again
        // if the send fails.
        var requestId = $"xchg-{Guid.NewGuid():N}";
        using (_gate.EnterScope()) _exchangeQueries[requestId] = query;
        // Each request asks for at most 200 entries.
        var ok = await _socket.SendAsync(ClientFrame.ExchangeList(
            requestId, query.AgentId, query.PeerId, query.RelayIds, query.AfterMs, query.BeforeMs,
            200), cancellationToken) == SendOutcome.Sent;
        if (!ok) using (_gate.EnterScope()) _exchangeQueries.Remove(requestId);
        return ok;
    }

    private void ApplyExchangeHistory(ServerEvent serverEvent)
    {
        ExchangeQuery requested;
        // A reply with no request id, or with an id that is not pending, is dropped. Removing the
        // id means each reply is applied only once.
        using (_gate.EnterScope())
            if (serverEvent.RequestId is null || !_exchangeQueries.Remove(
                    serverEvent.RequestId, out requested)) return;
        if (!string.IsNullOrEmpty(serverEvent.ErrorText))
        {
            Raise(Diagnostic, "协作记录补拉失败：" + serverEvent.ErrorText);
            return;
        }
        // Entries are raised one by one. Paging continues while the server reports more and gives
        // a positive cursor strictly older than the current BeforeMs, which stops repeated pages.
        // The login sync sends pages 1 through 5, so it makes at most 5 requests of 200 entries.
        foreach (var entry in serverEvent.ExchangeEntries)
            Raise(ExchangeRecorded, entry);
        // relay_ids-запрос не листается: он один по конкретным id,
        // а следующей страницы его ответ не обещает.
        if (requested.RelayIds is null && requested.Page < 5 && serverEvent.ExchangeHasMore &&
            serverEvent.ExchangeNextBeforeMs is > 0 &&
            (requested.BeforeMs is null || serverEvent.ExchangeNextBeforeMs < requested.BeforeMs))
            _ = SendExchangeQueryAsync(requested with
            {
                BeforeMs = serverEvent.ExchangeNextBeforeMs,
                Page = requested.Page + 1
            });
    }

    // Кнопка повтора у досрочно упавшего хода.
    public async Task<bool> ResendExchangeAsync(
        ExchangeEntry entry, CancellationToken cancellationToken = default) =>
        Supports("relay_state_v1") && Phase == ConnectionPhase.Ready
        && entry.ByAgent && RelayStates.Failed(entry.WireState)
        && entry.Retry?.Resendable == true
        && entry.State != ExchangeState.Replied // упавший ход уже получил ответ
        && await _socket.SendAsync(
            ClientFrame.RelayResend($"xchg-resend-{Guid.NewGuid():N}", entry.Id),
            cancellationToken) == SendOutcome.Sent;

    /// <summary>
    /// Offline queueing is allowed only while connecting or reconnecting.
    /// </summary>
    private bool CanQueueGroupOffline => Phase is ConnectionPhase.Connecting
        or ConnectionPhase.Reconnecting;

    public int QueuedGroupSendCount(string groupId)
    {
        using (_gate.EnterScope()) return _groupOutbox.Count(item => item.GroupId == groupId);
    }

    /// <summary>
    /// Deduplicated by Key: re-enqueueing replaces the item in its current position, which keeps
    /// the send order.
    /// </summary>
    private void EnqueueGroupSend(QueuedGroupSend item)
    {
        using (_gate.EnterScope())
        {
            var index = _groupOutbox.FindIndex(existing => existing.Key == item.Key);
            if (index >= 0)
            {
                _groupOutbox[index] = item;
                return;
            }
            _groupOutbox.Add(item);
        }
    }

    private bool HasGroupBacklogLocked(string groupId) => _groupOutbox.Any(item => item.GroupId == groupId);

    /// <summary>
    /// Only one flush runs at a time; the rest return at once. It sends the head item one at a
    /// time. owned records whether finally must reset the flag, because the empty-queue exit resets
    /// it itself.
    /// </summary>
    private async Task FlushGroupOutboxAsync()
    {
        using (_gate.EnterScope())
        {
            if (_groupFlushRunning || _groupOutbox.Count == 0) return;
            _groupFlushRunning = true;
        }
        var owned = true;
        try
        {
            while (true)
            {
                QueuedGroupSend item;
                using (_gate.EnterScope())
                {
                    if (_groupOutbox.Count == 0)
                    {
                        _groupFlushRunning = false;
                        owned = false;
                        return;
                    }
                    item = _groupOutbox[0];
                }
                // Leaving while not Ready keeps the item queued, and finally frees the flag so a
                // later flush can start again.
                if (Phase != ConnectionPhase.Ready) return; // очередь живая до явного ответа

                using (_gate.EnterScope())
                {
                    // The item is discarded without sending if the group state is gone, the group
                    // is not in the server list, or its user bubble (UserMessageId of the key) is
                    // no longer in the messages.
                    if (!_groupStates.TryGetValue(item.GroupId, out var group)
                        || !_serverGroups.Any(serverGroup => serverGroup.Id == item.GroupId)
                        || !group.Messages.Any(message => message.Id == ServerGroupRules.UserMessageId(item.Key)))
                    {
                        _groupOutbox.Remove(item); // пузырёк убран до отправки
                        continue;
                    }
                    // Marked pending by key before any upload or send; HasPendingGroupSend reads
                    // this map.
                    _pendingGroupSends[item.Key] = item.GroupId;
                }

                var ids = item.AttachmentIds;
                // Upload happens only when no attachment ids exist yet and there are files. The
                // ids are written back onto the queued item, so a resend after reconnect skips the
                // upload.
                if (ids is null && item.Files.Count > 0)
                {
                    ids = await UploadGroupAttachmentsAsync(
                        item.GroupId, item.Key, item.Files, CancellationToken.None, item.Text);
                    if (ids is null)
                    {
                        // If the queue still holds this exact item, or none under its key, the
                        // item is removed and the loop moves on. If another item replaced it under
                        // the same key during the upload, that one stays queued, groups are
                        // persisted and the flush stops.
                        var dropped = false;
                        using (_gate.EnterScope())
                        {
                            var index = _groupOutbox.FindIndex(existing => existing.Key == item.Key);
                            dropped = index >= 0 && !ReferenceEquals(_groupOutbox[index], item);
                            if (!dropped && index >= 0) _groupOutbox.RemoveAt(index);
                        }
                        if (!dropped) continue;
                        PersistServerGroups();
                        return; // upload_error уже сказал почему.
                    }
                    using (_gate.EnterScope())
                    {
                        var index = _groupOutbox.FindIndex(existing => existing.Key == item.Key);
                        if (index >= 0)
                        {
                            // Written back only if the item is still queued.
                            item = item with { AttachmentIds = ids };
                            _groupOutbox[index] = item;
                        }
                    }
                }
                // Checked again after the upload await. The pending mark is cleared, but the item
                // stays queued with its ids.
                if (Phase != ConnectionPhase.Ready)
                {
                    using (_gate.EnterScope()) _pendingGroupSends.Remove(item.Key);
                    return;
                }
                // No cancellation token is passed. After the send, every item with this key is
                // removed whatever the outcome, and a failed send is settled as not delivered.
                var outcome = await _socket.SendAsync(
                    ClientFrame.GroupSend(item.GroupId, item.Text, item.Key, null, ids ?? Array.Empty<string>()));
                using (_gate.EnterScope())
                    _groupOutbox.RemoveAll(existing => existing.Key == item.Key);
                if (outcome != SendOutcome.Sent)
                    SettleGroupSend(item.Key, false, "没连上服务器，这条没发出去");
            }
        }
        finally
        {
            if (owned) using (_gate.EnterScope()) _groupFlushRunning = false;
        }
    }

    public bool ServerGroupsListed { get; private set; }

    public event Action GroupsChanged;
    public event Action<string> GroupMessagesChanged;
    public event Action<string, ChatMessage> GroupMessageReceived;
    public event Action<string, string, string, string, string> GroupStatusChanged;
    public event Action<string, bool, string> GroupSendSettled;
    public event Action<string, IReadOnlyList<ChatMessage>, int, bool> GroupHistoryReceived;
    public event Action<string, string, string, string> GroupError;
    public event Action<string, ServerGroup> GroupCreated;

    // Группы есть по feature groups_v1; без списка features — по непустому кэшу групп.
    public bool TakesGroups
    {
        get { using (_gate.EnterScope()) return _features.Contains("groups_v1") || (_features.Count == 0 && _serverGroups.Count > 0); }
    }
    /// <summary>
    /// Returns a copy so callers can enumerate it outside the lock.
    /// </summary>
    public IReadOnlyList<ServerGroup> Groups { get { using (_gate.EnterScope()) return _serverGroups.ToList(); } }
    public ServerGroup GroupById(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return null;
        using (_gate.EnterScope()) return _serverGroups.FirstOrDefault(group => group.Id == groupId);
    }
    public IReadOnlyList<ChatMessage> GroupMessagesOf(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return [];
        // Messages are cloned, so callers cannot change the session's state.
        using (_gate.EnterScope())
            return _groupStates.TryGetValue(groupId, out var state) ? state.Messages.Select(m => m.Clone()).ToList() : [];
    }
    /// <summary>
    /// Sort is the latest of LastMessageAt, the last message's timestamp and UpdatedAt. CreatedAt
    /// is used only when all three are null. Working is true when any member is working or any
    /// message is still streaming.
    /// </summary>
    public (ChatMessage Preview, DateTimeOffset Sort, bool Working) GroupSummary(ServerGroup group)
    {
        using (_gate.EnterScope())
        {
            GroupState state = _groupStates.TryGetValue(group.Id, out var value) ? value : null;
            var preview = state is null ? null : EllaRa.Core.Chat.ChatTranscript.LastPreview(state.Messages);
            var sort = new[]
            {
                group.LastMessageAt, state?.Messages.Count > 0 ? state.Messages[^1].Timestamp : null,
                group.UpdatedAt
            }.Where(at => at.HasValue).Select(at => at!.Value).DefaultIfEmpty(group.CreatedAt).Max();
            var working = state is not null && (state.Working.Count > 0 || state.Messages.Any(m => m.IsStreaming));
            return (preview?.Clone(), sort, working);
        }
    }
    public string SelectedGroupId { get { using (_gate.EnterScope()) return _selectedGroupId; } }
    public bool CanLoadOlderGroup(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return false;
        // False while a history request is in flight, which prevents overlapping older-page loads.
        using (_gate.EnterScope())
            return _groupStates.TryGetValue(groupId, out var state) && state.HasMore && !state.HistoryInFlight;
    }
    public bool IsGroupLoadingOlder(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return false;
        using (_gate.EnterScope())
            return _groupStates.TryGetValue(groupId, out var state) && state.HistoryInFlight
                && state.LoadingOlder;
    }

    // Первая загрузка пустой группы: история в пути, но это не перелистывание вверх.
    public bool IsGroupSyncing(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return false;
        using (_gate.EnterScope())
            return _groupStates.TryGetValue(groupId, out var state) && state.HistoryInFlight && !state.LoadingOlder
                && state.Messages.Count == 0;
    }

    public bool HasPendingGroupSend(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return false;
        // Pending sends are keyed by send key, so the group is found by scanning the values.
        using (_gate.EnterScope()) return _pendingGroupSends.ContainsValue(groupId);
    }

    public IReadOnlyList<string> GroupWorkingLabels(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return [];
        using (_gate.EnterScope())
        {
            if (!_groupStates.TryGetValue(groupId, out var state)) return [];
            var group = _serverGroups.FirstOrDefault(item => item.Id == groupId);
            // Labels follow the order of Working. If the group is not listed, GroupMemberLabel
            // receives null.
            return state.Working.Select(agentId => GroupMemberLabel(group, agentId)).ToList();
        }
    }

    // По полному id, не по метке — два участника с одинаковым именем иначе
    // перепутаются.
    public IReadOnlyList<string> GroupWorkingAgentIds(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return [];
        using (_gate.EnterScope())
            return _groupStates.TryGetValue(groupId, out var state) ? state.Working.ToList() : [];
    }

    /// <summary>
    /// Selecting any group sets _historyPaused, and null clears it. History is requested only for a
    /// listed group, with groups supported, whose state is not Loaded, and only when groups are
    /// online.
    /// </summary>
    public void SelectGroup(string groupId)
    {
        bool fill;
        using (_gate.EnterScope())
        {
            _selectedGroupId = groupId;
            _historyPaused = groupId != null;
            fill = groupId != null && TakesGroupsLocked() && _serverGroups.Any(group => group.Id == groupId)
                && !EnsureGroup(groupId).Loaded;
        }
        if (fill && GroupsOnline) _ = RequestGroupHistoryAsync(groupId, GroupHistoryPageLimit);
    }

    private bool GroupsOnline
    {
        get { using (_gate.EnterScope()) return _groupsOnline; }
    }
    /// <summary>
    /// Every group state is marked unloaded so that the next selection fetches history again.
    /// </summary>
    private void MarkGroupsOnline()
    {
        using (_gate.EnterScope())
        {
            _groupsOnline = true;
            foreach (var state in _groupStates.Values) state.Loaded = false;
        }
    }
    /// <summary>
    /// Same rule as TakesGroups, for callers that already hold _gate.
    /// </summary>
    private bool TakesGroupsLocked() =>
        _features.Contains("groups_v1") || (_features.Count == 0 && _serverGroups.Count > 0);
    public async Task<string> CreateGroupAsync(
        string name, IEnumerable<string> members, string requestId = null,
        CancellationToken cancellationToken = default)
    {
        // Blank members are dropped and duplicates removed with ordinal comparison before the
        // count check.
        var memberList = members.Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.Ordinal).ToList();
        // Returns null on a rejected member count, when not Ready, or when the send fails.
        // Otherwise it returns the request id used.
        if (ServerGroupRules.MemberCountIssue(memberList.Count) is not null || Phase != ConnectionPhase.Ready) return null;
        var id = requestId is "" or null ? "gc-" + Guid.NewGuid().ToString("N") : requestId;
        var n = name.Trim();
        // The name is trimmed, then cut to 60 characters.
        var frame = ClientFrame.GroupCreate(n.Length > 60 ? n[..60] : n, memberList, id);
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent ? id : null;
    }

    public async Task<bool> UpdateGroupAsync(string groupId, string name = null,
        IEnumerable<string> add = null, IEnumerable<string> remove = null,
        string requestId = null, CancellationToken cancellationToken = default)
    {
        // Returns false when there is nothing to change. A null name leaves the name as it is, and
        // add and remove are passed through unchanged.
        if (name is null && add is null && remove is null) return false;
        var n = name?.Trim();
        if (n is { Length: > 60 }) n = n[..60];
        var frame = ClientFrame.GroupUpdate(groupId, n, add, remove,
            requestId is "" or null ? "gup-" + Guid.NewGuid().ToString("N") : requestId);
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent;
    }

    public bool SupportsGroupHumans => Supports("group_humans_v1");
}
