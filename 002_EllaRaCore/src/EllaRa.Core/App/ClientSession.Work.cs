using System.Text.Json;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App;

/// <summary>
/// The headless client brain. No platform APIs, no UI — a cross-platform
/// shell supplies the socket and the store and binds its widgets to the events below.
/// </summary>
public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    // ---- event cursor -------------------------------------------------------

    private void SaveEventCursor(long seq)
    {
        SessionSnapshot? saved = null;
        lock (_gate)
        {
            // The cursor only moves forward. A repeated or older seq changes nothing and writes
            // nothing.
            if (_socket.EventCursor is { } known && known >= seq) return;
            _socket.EventCursor = seq;
            if (_session is { } current) { saved = current with { EventSeq = seq }; _session = saved; }
        }
        // Persisting happens outside the lock.
        if (saved is not null) PersistCurrentSession();
    }

    // ---- server-owned conversation work -------------------------------------

    private void ApplyConversationWork(ServerEvent ev)
    {
        var rowId = WorkRowId(ev.ConversationKey, ev.AgentId, ev.GroupId);
        // Events that resolve to no row are dropped before the per-row sequence check.
        if (string.IsNullOrEmpty(rowId)) return;
        if (!AcceptStateEvent("work:" + rowId, ev.EventSeq)) return;
        // A missing, zero or negative timestamp leaves Since null, and such a row never counts as
        // stale.
        var since = ev.WorkUpdatedMs is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ev.WorkUpdatedMs.Value) : (DateTimeOffset?)null;
        ApplyWork(rowId, ev.Phase ?? "idle", ev.Label ?? "", ev.PeerName, ev.PeerAgentId, ev.WorkSource, ev.WorkSourceId, since);
    }

    /// <summary>
    /// Only relay waits with a known start time expire. An age exactly equal to RelayWaitStaleAfter
    /// is not yet stale.
    /// </summary>
    public static bool IsStaleRelayWait(ConversationWork work, DateTimeOffset now) =>
        string.Equals(work.Phase, "waiting_on", StringComparison.OrdinalIgnoreCase)
        && string.Equals(work.Source, "relay", StringComparison.OrdinalIgnoreCase)
        && work.Since is { } since
        && now - since > RelayWaitStaleAfter;

    public void ExpireStaleWork()
    {
        var now = _clock();
        List<string> expired;
        lock (_gate)
        {
            // Keys are collected and removed under the lock. Change events are raised after it is
            // released.
            expired = [.. _work.Where(pair => IsStaleRelayWait(pair.Value, now)).Select(pair => pair.Key)];
            foreach (var rowId in expired) _work.Remove(rowId);
        }
        foreach (var rowId in expired) Raise(ConversationWorkChanged, rowId);
    }

    /// <summary>
    /// Precedence is group id, then a conversation key that is already a group row id, then agent
    /// id, then the conversation key as a live id. The result is "" when all are empty.
    /// </summary>
    private static string WorkRowId(string? conversationKey, string? agentId, string? groupId)
    {
        if (!string.IsNullOrEmpty(groupId)) return GroupChat.RowId(groupId);
        if (!string.IsNullOrEmpty(conversationKey) && GroupChat.IsRowId(conversationKey)) return conversationKey;
        if (!string.IsNullOrEmpty(agentId)) return ConversationItem.LiveId(agentId);
        return string.IsNullOrEmpty(conversationKey) ? "" : ConversationItem.LiveId(conversationKey);
    }

    private void ApplyWork(string rowId, string phase, string label, string? peerName, string? peerAgentId,
        string? source = null, string? sourceId = null, DateTimeOffset? since = null)
    {
        bool changed;
        var next = new ConversationWork(rowId, phase, label, peerName, peerAgentId, source, sourceId, since);
        lock (_gate)
        {
            // An idle or empty phase, or a relay wait that is already stale on arrival, removes
            // the row. That counts as a change only if the row existed. An update equal to the
            // stored one raises nothing.
            if (string.IsNullOrEmpty(phase) || string.Equals(phase, "idle", StringComparison.OrdinalIgnoreCase)
                || IsStaleRelayWait(next, _clock()))
            { changed = _work.Remove(rowId); }
            else { changed = !_work.TryGetValue(rowId, out var old) || old != next; _work[rowId] = next; }
        }
        if (changed) Raise(ConversationWorkChanged, rowId);
    }

    // ---- per-agent progress (live, not persisted) ---------------------------

    public IReadOnlyList<ProgressCardEntry> ProgressFor(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return [];
        // The stored list itself is returned, not a copy.
        lock (_gate) return _progress.TryGetValue(agentId, out var cards) ? cards : [];
    }

    /// <summary>工作态在本机进入本会话时的瞬时呈现（规格 v12 产品规则⑦）：
    /// 直到服务器接管为止，不落盘。</summary>
    public void AssumeProgressForPreview(string agentId, IReadOnlyList<ProgressCardEntry> entries)
    {
        // Entries are stored with the history flag cleared and re-ordered, replacing whatever was
        // there for this agent.
        lock (_gate) _progress[agentId] = ProgressCards.Order(entries.Select(entry => entry.WithHistory(false)));
        Raise(ProgressChanged, agentId);
    }

    // ---- relays ---------------------------------------------------------------

    /// <summary>本机超时的回合交给后台继续等待：本机超时绝不终结服务器上的执行。</summary>
    private void KeepRelayWaiting(string requestId)
    {
        lock (_gate)
        {
            if (_pendingRelays.TryGetValue(requestId, out var pending))
                _pendingRelays[requestId] = pending with { Background = true };
        }
        // The refresh is raised for the current agent, not for the relay's source agent.
        if (CurrentAgentId is { } current) Raise(MessagesChanged, current);
    }

    private void FinishRelay(string requestId, string? reply, string? error, bool incident = false)
    {
        PendingRelay pending;
        lock (_gate)
        {
            // Only the first finish for a request id acts. Repeats return here.
            if (!_pendingRelays.Remove(requestId, out pending!)) return;
        }
        if (pending.GroupId is not null)
        {
            // Group relays leave chat messages untouched and go only to GroupRelayFinished.
            GroupRelayFinished?.Invoke(requestId, reply, error);
            return;
        }

        lock (_gate)
        {
            var source = Ensure(pending.SourceAgentId);
            source.Messages.RemoveAll(message => message.Id == pending.PlaceholderId);
            // A whitespace-only error counts as success. A null reply then shows the default
            // completion text.
            var failed = !string.IsNullOrWhiteSpace(error);
            // 进程重启或自动重试超限属于非正常结局：改为简短的非假装完成系统提示，
            // 不展示尝试痕迹或盲目再发（规格 v13 §4⑤）。
            source.Messages.Add(incident && failed
                ? new ChatMessage
                {
                    Id = "relay-" + Guid.NewGuid().ToString("N"),
                    Role = MessageRole.Local,
                    Text = IncidentNotice(pending.TargetName),
                    Timestamp = _clock(),
                }
                : new ChatMessage
                {
                    Id = "relay-" + Guid.NewGuid().ToString("N"),
                    Role = MessageRole.Assistant,
                    Text = failed ? error! : reply ?? "协作请求已完成",
                    Timestamp = _clock(),
                    IsError = failed,
                    AgentLabel = pending.TargetName,
                });
            source.Dirty = true;
            Trim(source);
        }
        Raise(MessagesChanged, pending.SourceAgentId);
        Persist(pending.SourceAgentId);
    }

    /// <summary>单条附件的 bubble.FailureReason 刷新发生在锁下，接收端读取。</summary>
    private void NoteUploadFailure(ChatMessage? bubble, string reason, bool final = false)
    {
        if (bubble is null) return;
        lock (_gate)
        {
            bubble.FailureReason = reason;   // 规格-App-StatusGovernor §4.4
            bubble.FailureFinal = final;
        }
    }

    private static IReadOnlyList<ChatAttachment>? CardsOf(IReadOnlyList<DraftAttachment> attachments,
        IReadOnlyList<string>? ids)
    {
        var cards = new List<ChatAttachment>(attachments.Count);
        for (var i = 0; i < attachments.Count; i++)
        {
            var draft = attachments[i];
            // Ids are matched by position. A missing, blank or short ids list falls back to the
            // draft's own id.
            var id = ids is not null && i < ids.Count && !string.IsNullOrWhiteSpace(ids[i]) ? ids[i] : draft.Id;
            cards.Add(new ChatAttachment(id, draft.Name, draft.ByteCount, draft.ContentType)
            {
                Path = draft.Path,
                RemoteUrl = id.StartsWith("att_", StringComparison.Ordinal) ? EllaRaApi.ClientAttachment(id) : null,
            });
        }
        return cards;
    }
    private void Enqueue(string agentId, string messageId, string text, bool deliver,
        IReadOnlyList<string>? attachmentIds = null, IReadOnlyList<DraftAttachment>? pendingAttachments = null,
        string? initiator = null, string? templateId = null)
    {
        lock (_gate)
        {
            var state = Ensure(agentId);
            // A repeated message id is ignored, with no persist and no flush.
            if (state.Pending.Any(item => string.Equals(item.Id, messageId, StringComparison.Ordinal)))
                return;
            state.Pending.Add(new PendingSend(messageId, agentId, text, deliver, _clock())
            {
                AttachmentIds = attachmentIds ?? [],
                PendingAttachments = OutboxStaging.Stage(messageId, pendingAttachments ?? []),
                Initiator = initiator,
                TemplateId = templateId,
            });
            RememberSentRequest(state, messageId);
        }
        Persist(agentId);
        // The flush is not awaited. The entry is already persisted before sending starts.
        _ = FlushOutboxAsync(agentId);
    }

    private void ResetAttempts()
    {
        lock (_gate)
        {
            foreach (var state in _agents.Values)
            {
                state.InFlightIds.Clear();
                state.ReservationTokens.Clear();
                for (var i = 0; i < state.Pending.Count; i++)
                {
                    if (state.Pending[i].LastAttemptAt is null && state.Pending[i].TransmittedAt is null) continue;
                    state.Pending[i] = state.Pending[i] with { LastAttemptAt = null, TransmittedAt = null };
                }
            }
        }
    }

    // Offline guidance can arrive before the app begins its orderly disconnect.
    // Give that one direct send attempt room to return, then retry while the
    // session is ready.
    private async Task RetryOutboxAfterOfflineAsync(string agentId)
    {
        try
        {
            // The flush runs only if the session is Ready after the delay.
            await Task.Delay(OfflineUploadRetryDelay);
            if (Phase == ConnectionPhase.Ready)
                await FlushOutboxAsync(agentId);
        }
        catch (Exception exception)
        {
            Raise(Diagnostic, "断网附件补传失败：" + exception.Message);
        }
    }

    private void ScheduleOutboxRetry()
    {
        // Any earlier timer is cancelled first, so at most one retry is pending.
        CancelOutboxRetry();
        if (Phase != ConnectionPhase.Ready) return;
        var now = _clock();
        DateTimeOffset? next = null;
        lock (_gate)
        {
            foreach (var state in _agents.Values)
                foreach (var item in state.Pending)
                {
                    // In-flight items only add their self-settle deadline. Queued items add the
                    // earlier of ready time and self-settle time.
                    if (state.InFlightIds.Contains(item.Id))
                    {
                        var self = OutboxPolicy.SelfSettleAt(item);
                        if (self is { } at && (next is null || at < next.Value)) next = at;
                        continue;
                    }
                    var ready = OutboxPolicy.ReadyAt(item);
                    if (OutboxPolicy.SelfSettleAt(item) is { } sv && sv < ready) ready = sv;
                    if (next is null || ready < next.Value) next = ready;
                }
        }
        if (next is null) return;
        var wait = next.Value - now;
        // The wait has a 200 ms floor. A deadline already passed, such as 5 s ago, still waits 200
        // ms.
        if (wait < TimeSpan.FromMilliseconds(200)) wait = TimeSpan.FromMilliseconds(200);
        var cancellation = new CancellationTokenSource();
        _outboxRetry = cancellation;
        _ = RetryOutboxAsync(wait, cancellation.Token);
    }

    private void CancelOutboxRetry()
    {
        // The exchange makes exactly one caller own cancel and dispose of a given source.
        var existing = Interlocked.Exchange(ref _outboxRetry, null);
        existing?.Cancel();
        existing?.Dispose();
    }

    private async Task RetryOutboxAsync(TimeSpan wait, CancellationToken token)
    {
        try { await _delay(wait, token); }
        catch (OperationCanceledException) { return; }
        // The token is checked again in case the delay ends without throwing.
        if (token.IsCancellationRequested) return;
        await FlushOutboxAsync();
    }

    private void HandleOutboxReceipt(ServerEvent serverEvent)
    {
        // An abort receipt without a request id releases the run's retry-abort latch.
        if (serverEvent.Type == "aborted"
            && string.IsNullOrEmpty(serverEvent.RequestId)
            && (serverEvent.AgentId ?? CurrentAgentId) is { } abortAgent)
            ReleaseTurnRetryAbort(abortAgent, true, serverEvent.RunId, "aborted_receipt");

        if (serverEvent.Type == "aborted" && !string.IsNullOrEmpty(serverEvent.RequestId))
        {
            DropFromOutbox(serverEvent.RequestId!, serverEvent.AgentId);
            return;
        }
        if (serverEvent.Type is not ("accepted" or "error")) return;
        var requestId = serverEvent.RequestId;
        if (string.IsNullOrEmpty(requestId))
        {
            // An accepted receipt without an id settles the head of that agent's queue, or of the
            // current agent's queue when AgentId is null.
            if (serverEvent.Type == "accepted" && HeadOf(serverEvent.AgentId) is { } head)
                Settle(head.Id, head.AgentId, MessageDelivery.Sent);
            return;
        }
        // Guard rejections and explicit not-delivered statuses retry with this id.
        if (serverEvent.Type == "error" && OutboxPolicy.IsRetryable(serverEvent.Code, LegacyTimeoutSettle))
        {
            lock (_gate)
            {
                var agentId = serverEvent.AgentId;
                // A known agent is searched alone. An unknown or missing agent id searches every
                // agent.
                List<string> targets = agentId is { Length: > 0 } && _agents.ContainsKey(agentId) ? [agentId] : [.. _agents.Keys];
                foreach (var key in targets)
                {
                    var state = _agents[key];
                    var item = state.Pending.FindIndex(item => string.Equals(item.Id, requestId, StringComparison.Ordinal));
                    if (item < 0) continue;
                    state.Pending[item] = state.Pending[item] with
                    {
                        LastAttemptAt = state.Pending[item].LastAttemptAt ?? _clock(),
                        Attempts = Math.Max(1, state.Pending[item].Attempts),
                    };
                    state.InFlightIds.Remove(requestId);
                    state.ReservationTokens.Remove(requestId);
                    break;
                }
            }
            ScheduleOutboxRetry();
            return;
        }
        if (serverEvent.Type == "error" && OutboxPolicy.IsMaybeDelivered(serverEvent.Code, LegacyTimeoutSettle))
        {
            // A gate timeout means the request may already have reached the server.
            // Never replay this id; revival only reverses the stale abandonment tint.
            if (Settle(requestId, serverEvent.AgentId, MessageDelivery.Sent) is null)
                ReviveTimedOutSend(requestId, serverEvent.AgentId);
            return;
        }
        var delivery = serverEvent.Type == "accepted" ? MessageDelivery.Sent : MessageDelivery.Failed;
        var settledAgent = Settle(requestId, serverEvent.AgentId, delivery);
        if (settledAgent is null && delivery == MessageDelivery.Sent)
            ReviveTimedOutSend(requestId, serverEvent.AgentId);
        if (delivery == MessageDelivery.Failed && settledAgent is not null)
            Raise(SendRejected, settledAgent, requestId);
        // Stop-command receipts never touch upstream message state.
        if (serverEvent.Type == "accepted" && !serverEvent.StopCommand)
        {
            if (!_acceptingReplayedReceipts || !IsReplayedReceipt(serverEvent, serverEvent.AgentId ?? CurrentAgentId ?? string.Empty))
            {
                // A replayed queued receipt is skipped so it cannot set the message back to
                // pending.
                if (!serverEvent.Replayed || !string.Equals(serverEvent.Status?.Trim(), "queued", StringComparison.OrdinalIgnoreCase))
                    MarkUpstreamState(serverEvent.AgentId, requestId, serverEvent.Status);
            }
        }
    }

    private void MarkUpstreamState(string? agentId, string messageId, string? status)
    {
        var queued = string.Equals(status?.Trim(), "queued", StringComparison.OrdinalIgnoreCase);
        string? savedAgent = null;
        var changed = false;
        lock (_gate)
        {
            List<string> targets = agentId is { Length: > 0 } && _agents.ContainsKey(agentId) ? [agentId] : [.. _agents.Keys];
            foreach (var key in targets)
            {
                var message = _agents[key].Messages.FirstOrDefault(item =>
                    string.Equals(item.Id, messageId, StringComparison.Ordinal)
                    || item.Role == MessageRole.User && string.Equals(item.IdempotencyKey, messageId, StringComparison.Ordinal));
                if (message is null) continue;
                // A queued status arriving after the message left the queue, or was cancelled,
                // changes nothing.
                if (queued && (message.LeftQueueAt is not null || message.IsCancelled))
                    break;
                savedAgent = key;
                if (message.AcceptedAt is null)
                {
                    message.AcceptedAt = _clock();
                    changed = true;
                }
                // Queued maps to "pending". Any other status clears DeliveryState.
                var nextState = queued ? "pending" : null;
                if (message.DeliveryState != nextState)
                {
                    message.DeliveryState = nextState;
                    changed = true;
                }
                break;
            }
        }
        if (savedAgent is null || !changed) return;
        Persist(savedAgent);
        Raise(MessagesChanged, savedAgent);
    }

    private static void RememberSentRequest(AgentState state, string requestId)
    {
        // This is a bounded FIFO memory. With SentRequestMemory at N, adding id N+1 forgets the
        // oldest.
        if (!state.SentRequestIds.Add(requestId)) return;
        state.SentRequestOrder.Enqueue(requestId);
        while (state.SentRequestOrder.Count > SentRequestMemory)
            state.SentRequestIds.Remove(state.SentRequestOrder.Dequeue());
    }

    private bool IsReplayedReceipt(ServerEvent serverEvent, string agentId)
    {
        if (serverEvent.Type == "accepted" && serverEvent.Replayed) return true;
        if (serverEvent.Type != "accepted" || string.IsNullOrEmpty(serverEvent.RequestId)) return false;
        var requestId = serverEvent.RequestId;
        lock (_gate)
        {
            // An unknown agent is treated as a replay.
            if (!_agents.TryGetValue(agentId, out var state)) return true;
            var existing = state.Messages.FirstOrDefault(item =>
                string.Equals(item.Id, requestId, StringComparison.Ordinal)
                || string.Equals(item.IdempotencyKey, requestId, StringComparison.Ordinal));
            var replayRun = serverEvent.RunId;
            var replayedConclusion = existing is not null
                && string.Equals(serverEvent.Status?.Trim(), "queued", StringComparison.OrdinalIgnoreCase)
                && existing.LeftQueueAt is not null
                && replayRun is not null
                && replayRun.Length > 0
                && existing.RunId == replayRun
                && state.Messages.Any(reply => reply.Role == MessageRole.Assistant
                    && !reply.IsStreaming
                    && reply.RunId == replayRun
                    && ChatNoise.Sanitized(reply.Text).Length > 0);
            if (replayedConclusion && _acceptingReplayedReceipts) return true;
            // Local echo and queued intent are remembered independently.
            if (state.SentRequestIds.Contains(requestId)
                || state.Pending.Exists(item => string.Equals(item.Id, requestId, StringComparison.Ordinal)))
                return false;
            // Otherwise it is a replay if the run already concluded or no local message matches.
            return replayedConclusion || existing is null;
        }
    }

    private void ReconcileOutboxWithHistory(string agentId, IReadOnlyList<HistoryMessage> messages)
    {
        if (messages.Count == 0) return;
        List<PendingSend> settled;
        lock (_gate)
        {
            if (!_agents.TryGetValue(agentId, out var state) || state.Pending.Count == 0) return;
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in messages)
            {
                // Only user messages count, matched by id or idempotency key.
                if (item.Role != MessageRole.User) continue;
                keys.Add(item.Id);
                if (!string.IsNullOrEmpty(item.IdempotencyKey)) keys.Add(item.IdempotencyKey);
            }
            settled = state.Pending.FindAll(item => keys.Contains(item.Id));
        }
        // 已出现在本会话权威历史里的发件箱条目，按已发出销账。
        foreach (var item in settled)
        {
            Raise(Diagnostic, "发件箱：" + item.Id + " 已经在历史里了，按已发出销账（规格 v10 ①）");
            Settle(item.Id, agentId, MessageDelivery.Sent);
        }
    }

    private PendingSend? HeadOf(string? agentId)
    {
        var id = agentId ?? CurrentAgentId;
        if (id is null) return null;
        lock (_gate) return _agents.TryGetValue(id, out var s) && s.Pending.Count > 0 ? s.Pending[0] : null;
    }

    /// <summary>从发件箱移除与请求 id 匹配的条目。</summary>
    private void DropFromOutbox(string requestId, string? agentId)
    {
        lock (_gate)
        {
            List<string> targets = agentId is { Length: > 0 } && _agents.ContainsKey(agentId) ? [agentId] : [.. _agents.Keys];
            foreach (var key in targets)
            {
                var state = _agents[key];
                // The first agent holding the id loses it and the search stops. Agents are not
                // persisted here, only marked dirty.
                if (state.Pending.RemoveAll(item => string.Equals(item.Id, requestId, StringComparison.Ordinal)) > 0)
                {
                    state.InFlightIds.Remove(requestId);
                    state.ReservationTokens.Remove(requestId);
                    state.Dirty = true;
                    return;
                }
            }
        }
    }
}
