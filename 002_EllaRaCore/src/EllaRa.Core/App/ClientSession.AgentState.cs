using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using static EllaRa.Core.Protocol.EllaRaApi;

namespace EllaRa.Core.App;

/// <summary>
/// Client session: WebSocket + protocol + per agent message cache, on Core only.
/// `_gate` (Lock) is held only for in memory mutations and never across an await.
/// Event handlers must marshal to their own UI thread themselves.
/// </summary>
public sealed partial class ClientSession : IAsyncDisposable,
    EllaRa.Core.Chat.IVoiceInputTransport, EllaRa.Core.Chat.IVoiceCallTransport
{
    // 每会话最宽历史刷新节拍。真机日志（2026-04 B7.3）：控制台实测每轮
    // ~1s 增量 + 3-5s 完结 sync——400ms 节拍近乎源源不断推整段 messages[]，
    // 每次替换在 ReplaceFromServer 里重锚 RevealCeiling，打字机每推进 42 次
    // 重启一回 ~45ms 动画（用户见文字闪烁）。contract v1.9: client_sync_hints
    // 明确 desktop 500-1000ms。700ms = 交互内可见的活投影。
    public static readonly TimeSpan HistoryThrottle = TimeSpan.FromMilliseconds(700);
    public static readonly TimeSpan HistoryTimeout = TimeSpan.FromSeconds(45);
    // sync 硬上界：run.ended 是记录事实，sync 是重读记录
    // 不是等跑完 — 控制台 > 其 run.ended → 不等, 8s 未提交记一次兜底 sync。
    public static readonly TimeSpan HistorySyncCap = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan HousekeepingWindow = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan WorkingStatusTtl = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan RunlessWorkingTtl = TimeSpan.FromMinutes(3);
    // control_contract 1.14: "client sends returns a non empty requestId".
    // Local sends still need a short clock grace before a deployment defines
    // the run owner; relay waits stop this timer as soon as dispatch exists.
    public static readonly TimeSpan LocalSendGrace = TimeSpan.FromSeconds(10);
    // The stop clock is grounded on the latest
    // accepted DELTA, not the send. A long first-byte gap (slow TTFT, an
    // overdue approval, a queued run) that streams deltas must not idle out —
    // contract 1.14 names accepted deltas and history changes as settlement
    // evidence. A 120s gap since the last delta is both the desktop's own
    // quiet-stream threshold (liveSilenceMs, SERVER-AVAILABILITY-PROBE §5) and
    // well past the shortest lifecycle event cadence.
    public static readonly TimeSpan IdleAfterDeltaGrace = TimeSpan.FromMinutes(2);
    // Poll loop only sources items already inside this window: the commander
    // may own a three-minute-old target and start the next turn while history
    // still settles the old one, and only that A1 witness proves A0 done —
    // so the items feed the open-run repair observer for as long as such a
    // turn can still be open. A0 never emitted run.ended (so the run.ended repair
    // never fires) and its sync kept skipping the unannounced target: every
    // later exchange then found zero bodies at the cached 81-message cursor
    // → session_tail_mismatch → fake compaction banner. Raising 30s to 180s
    // only expands which history items feed that observer; dispatch, quiet and
    // synthetic durations remain unchanged.
    public static readonly TimeSpan RelaySummaryReplayWindow =
        TimeSpan.FromMinutes(3);
    public static readonly TimeSpan EmptyStreamingAbandonAfter = TimeSpan.FromMinutes(10);
    // Delta/history writes are all loss tolerant and could repeat every
    // throttle tick (300/700ms). Coalescing them to 1s still paints sooner
    // than Android's 2s cadence and removes the multi-MB disk churn behind
    // the 2026-07 long-stream crash (deep scan F2). Deliverability writes
    // (HTTP/media, sent markers, WS readiness) remain immediate.
    public static readonly TimeSpan PersistCoalesce = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan RosterBackfillIdle =
        TimeSpan.FromSeconds(3);
    public static readonly TimeSpan RelayWaitStaleAfter =
        AgentExchange.OverdueDeadline;
    // Production retry cadence for an offline first-open upload. Tests can
    // shorten only this delay; it is deliberately outside ChatSocket liveness.
    public static TimeSpan OfflineUploadRetryDelay { get; set; } =
        TimeSpan.FromSeconds(15);

    public static readonly TimeSpan SpaceApiTimeout = TimeSpan.FromSeconds(20);
    /// <summary>Turn-failure retry waits at most this long for the in-flight
    /// abort receipt before releasing anyway (reason timeout) — the control
    /// contract promises abort, never a guaranteed kill; a hung redemption
    /// thread (crash run c293) must not strand the retry surface either.</summary>
    public static readonly TimeSpan TurnRetryAbortTimeout =
        TimeSpan.FromSeconds(15);

    /// <summary>
    /// Aborts the agent's run before a turn-failure retry and returns whether the abort receipt
    /// came back ok. Only one abort per agent is ever in flight: a concurrent caller finds the
    /// registered waiter and awaits the same result instead of sending a second sessions.abort.
    /// </summary>
    async Task<bool> StopBeforeTurnRetryAsync(
        string agentId, string entryKind, string targetId)
    {
        var sendAbort = false;
        var failureId = "-";
        var runId = "-";
        TaskCompletionSource<bool>? waiter;
        lock (_gate)
        {
            var failure = Ensure(agentId).Messages.FindLast(message =>
                message.Role == MessageRole.System && message.TurnRetry != default);
            if (failure != null)
            {
                failureId = failure.Id;
                runId = failure.RunId ?? "-";
            }
            // The skip is keyed on the latest failure entry's Id. A newer failure therefore gets a
            // fresh abort, while repeated retries of the same failure after an ok receipt send
            // nothing.
            if (failure != null
                && _turnRetryAbortedFor.TryGetValue(agentId, out var abortedFor)
                && string.Equals(abortedFor, failure.Id, StringComparison.Ordinal))
            {
                Raise(Diagnostic, $"turn_retry abort_skipped: agent={agentId} entry={entryKind} target_id={targetId} failure_id={failureId} run_id={runId} reason=already_aborted_for_turn");
                return true;
            }
            if (!_turnRetryAborts.TryGetValue(agentId, out waiter))
            {
                // RunContinuationsAsynchronously keeps awaiting retries from running inline inside
                // TrySetResult in ReleaseTurnRetryAbort.
                waiter = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _turnRetryAborts[agentId] = waiter;
                sendAbort = true;
            }
        }
        if (!sendAbort)
        {
            Raise(Diagnostic, $"turn_retry abort_skipped: agent={agentId} entry={entryKind} target_id={targetId} failure_id={failureId} run_id={runId} reason=abort_in_flight");
        }
        if (sendAbort)
        {
            Raise(Diagnostic, $"turn_retry abort_sent: agent={agentId} entry={entryKind} target_id={targetId} failure_id={failureId} run_id={runId} action=sessions.abort");
            // A failed send releases at once with ok=false. Only a sent abort arms the timeout, so
            // the waiter is always completed by a receipt, the timer, a disconnect or this
            // release.
            if (!await AbortAgentAsync(agentId, default).ConfigureAwait(false))
                ReleaseTurnRetryAbort(agentId, false, null, "send_failed");
            else
                _ = ExpireTurnRetryAbortAsync(agentId, waiter);
        }
        // waiter is never null here: it was either found or created under the lock above.
        return await waiter.Task.ConfigureAwait(false);
    }

    async Task ExpireTurnRetryAbortAsync(
        string agentId, TaskCompletionSource<bool> waiter)
    {
        // The timer only releases the waiter it was started for. If a receipt already removed it,
        // or a later abort replaced it, ReferenceEquals fails and the newer abort is left alone.
        await _delay(TurnRetryAbortTimeout, CancellationToken.None)
            .ConfigureAwait(false);
        lock (_gate)
        {
            if (!_turnRetryAborts.TryGetValue(agentId, out var current)
                || !ReferenceEquals(current, waiter))
            {
                return;
            }
        }
        // This runs outside the lock, so a receipt may win in between. ReleaseTurnRetryAbort's
        // Remove then returns false and this call does nothing.
        ReleaseTurnRetryAbort(agentId, false, null, "timeout");
    }

    void ReleaseTurnRetryAbort(
        string agentId, bool ok, string? abortedRunId = null,
        string reason = "aborted_receipt")
    {
        TaskCompletionSource<bool>? waiter;
        var failureId = "-";
        var runId = "-";
        lock (_gate)
        {
            // Remove under the lock makes release idempotent: the first of receipt, timeout, send
            // failure or disconnect completes the waiter, and every later call returns here.
            if (!_turnRetryAborts.Remove(agentId, out waiter)) return;
            var failure = Ensure(agentId).Messages.FindLast(message =>
                message.Role == MessageRole.System && message.TurnRetry != default);
            if (failure != null)
            {
                failureId = failure.Id;
                runId = failure.RunId ?? "-";
                // Only an ok receipt records the failure Id, so a timed-out or failed abort is
                // sent again on the next retry of that failure.
                if (ok) _turnRetryAbortedFor[agentId] = failure.Id;
            }
        }
        Raise(Diagnostic, $"turn_retry aborted_receipt: agent={agentId} failure_id={failureId} run_id={abortedRunId ?? runId} ok={ok} reason={reason}");
        // The waiter is completed outside the lock so continuations never run while holding _gate.
        waiter.TrySetResult(ok);
    }

    void FailTurnRetryAborts()
    {
        List<string> agents;
        // Keys are copied under the lock because each release removes its entry and takes _gate
        // again.
        lock (_gate) agents = _turnRetryAborts.Keys.ToList();
        foreach (var agentId in agents)
            ReleaseTurnRetryAbort(agentId, false, null, "disconnected");
    }

    /// <summary>
    /// Queues the source's text and attachments again under a new "u-" id. Because the id doubles
    /// as the idempotency key, it must differ from the source id, otherwise the server could treat
    /// the resend as the old turn. keys_equal in the diagnostic confirms this.
    /// </summary>
    void ResendAsNewTurn(
        string agentId, ChatMessage source, string entryKind, string targetId)
    {
        // Only ids starting with "att_" are passed on as already uploaded.
        var uploaded = source.Attachments
            .Select(item => item.Id)
            .Where(id => id.StartsWith("att_", StringComparison.Ordinal))
            .ToList();
        var oldKey = source.Id;
        var resend = new ChatMessage
        {
            Id = "u-" + Guid.NewGuid().ToString("D"),
            Role = MessageRole.User,
            Text = source.Text,
            Quote = source.Quote,
            Attachments = source.Attachments,
            Timestamp = _clock(),
            Delivery = MessageDelivery.Queued,
            TurnRetry = TurnRetryState.Resend,
        };
        lock (_gate)
        {
            var state = Ensure(agentId);
            // Only an Unprocessed source becomes Retried. Other states are left as they are.
            if (source.TurnRetry == TurnRetryState.Unprocessed)
                source.TurnRetry = TurnRetryState.Retried;
            state.Messages.Add(resend);
            state.LastSendAt = _clock();
            _idleAgents.Remove(agentId);
            Trim(state);
            state.Dirty = true;
        }
        Raise(Diagnostic, $"turn_retry resend: agent={agentId} entry={entryKind} target_id={targetId} source_id={source.Id} old_idempotency_key={oldKey} new_idempotency_key={resend.Id} keys_equal={string.Equals(oldKey, resend.Id, StringComparison.Ordinal)}");
        Enqueue(agentId, resend.Id, RetryOutbound(source), true, uploaded,
            null, null, null);
    }

    /// <summary>
    /// An attempt still owns its send only while the id is in flight, its token matches the stored
    /// one and the entry is still pending. A stale attempt must neither roll back nor send. Callers
    /// hold _gate.
    /// </summary>
    bool IsReservationCurrent(string agent, string id, long token)
        => _agents.TryGetValue(agent, out var state)
            && state.InFlightIds.Contains(id)
            && state.ReservationTokens.TryGetValue(id, out var reserved)
            && reserved == token
            && state.Pending.Any(pending =>
                string.Equals(pending.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Order: upload pending attachments, swap the uploaded ids into the queued entry and the local
    /// message, recheck the reservation, persist, then write the frame. Every await is followed by
    /// a recheck because the reservation can be dropped meanwhile.
    /// </summary>
    async Task SendReservedAsync(PendingSend queued, long token)
    {
        var item = queued;
        if (item.PendingAttachments.Count > 0)
        {
            var lostNetwork = false;
            IReadOnlyList<string>? uploaded;
            try
            {
                uploaded = await TryUploadAsync(item.AgentId,
                    item.PendingAttachments, CancellationToken.None,
                    LocalMessage(item.AgentId, item.Id),
                    () => lostNetwork = true);
            }
            catch (Exception ex)
            {
                Raise(Diagnostic, "附件没传上去：" + ex.Message);
                uploaded = null;
            }
            // On upload failure the attempt is rolled back and the reservation freed so the outbox
            // can pick the entry up again. Only a lost network starts the offline retry.
            if (uploaded == null)
            {
                lock (_gate)
                {
                    if (IsReservationCurrent(item.AgentId, item.Id, token)
                        && _agents.TryGetValue(item.AgentId, out var state))
                    {
                        var index = state.Pending.FindIndex(pending =>
                            string.Equals(pending.Id, item.Id, StringComparison.Ordinal));
                        if (index >= 0)
                            state.Pending[index] = OutboxPolicy.RollbackAttempt(state.Pending[index]);
                        state.InFlightIds.Remove(item.Id);
                        state.ReservationTokens.Remove(item.Id);
                    }
                }
                if (lostNetwork) RetryOutboxAfterOfflineAsync(item.AgentId);
                return;
            }
            lock (_gate)
            {
                if (!IsReservationCurrent(item.AgentId, item.Id, token)) return;
                if (_agents.TryGetValue(item.AgentId, out var state))
                {
                    var index = state.Pending.FindIndex(pending =>
                        string.Equals(pending.Id, item.Id, StringComparison.Ordinal));
                    if (index >= 0)
                    {
                        // PendingAttachments is cleared so a later retry does not upload again,
                        // and item is replaced so the frame carries the uploaded ids.
                        state.Pending[index] = state.Pending[index] with
                        {
                            AttachmentIds = uploaded,
                            PendingAttachments = Array.Empty<DraftAttachment>(),
                        };
                        item = state.Pending[index];
                    }
                }
            }
            lock (_gate)
            {
                if (_agents.TryGetValue(item.AgentId, out var state))
                {
                    var message = state.Messages.FirstOrDefault(candidate =>
                        candidate.Id == item.Id);
                    // Ids are mapped by position, so they are applied only when the counts match.
                    // Example: ["att_a", "b"] gives the first card a ClientAttachment URL and
                    // keeps the second card's existing RemoteUrl.
                    if (message != null && uploaded.Count == message.Attachments.Count)
                    {
                        var attachments = message.Attachments.ToList();
                        for (var i = 0; i < uploaded.Count; i++)
                        {
                            var attachment = attachments[i];
                            attachments[i] = attachment with
                            {
                                Id = uploaded[i],
                                RemoteUrl = uploaded[i].StartsWith("att_", StringComparison.Ordinal)
                                    ? ClientAttachment(uploaded[i])
                                    : attachment.RemoteUrl,
                            };
                        }
                        message.Attachments = attachments;
                    }
                }
            }
            Raise(MessagesChanged, item.AgentId);
        }
        lock (_gate)
        {
            if (!IsReservationCurrent(item.AgentId, item.Id, token)) return;
        }
        Persist(item.AgentId);
        // With the test switch on, the reservation stays in place and no frame is written.
        if (TestSwallowSends?.Invoke() ?? false)
        {
            Raise(Diagnostic, "发件箱：" + item.Id + " 被测试开关吞掉，不写 socket（B6 验收）");
            return;
        }
        var outcome = await _socket.SendAsync(
            ClientFrame.Send(item.AgentId, item.Text, item.Id, item.Deliver,
                item.AttachmentIds, item.Initiator, item.TemplateId,
                MentionChoices.Resolve(item.Text, RoutinesOf(item.AgentId), Catalog)),
            default);
        // Only a non-Sent outcome rolls back here.
        if (outcome != SendOutcome.Sent)
        {
            lock (_gate)
            {
                if (IsReservationCurrent(item.AgentId, item.Id, token)
                    && _agents.TryGetValue(item.AgentId, out var state))
                {
                    var index = state.Pending.FindIndex(pending => pending.Id == item.Id);
                    if (index >= 0)
                        state.Pending[index] = OutboxPolicy.RollbackAttempt(state.Pending[index]);
                    state.InFlightIds.Remove(item.Id);
                    state.ReservationTokens.Remove(item.Id);
                }
            }
            Persist(item.AgentId);
        }
    }

    /// <summary>
    /// Per-agent state. All reads and writes happen under _gate. Pending, InFlightIds and
    /// ReservationTokens are keyed by the same message id.
    /// </summary>
    sealed class AgentState
    {
        public string? HistorySessionId { get; set; }
        public string? HistorySyncCursor { get; set; }
        public int NextOffset { get; set; }
        public bool HasMore { get; set; }
        public bool Loaded { get; set; }
        public bool CacheHydrated { get; set; }
        public bool HistoryBaseline { get; set; }
        public DateTimeOffset LastHistoryAt { get; set; }
        public bool HistoryInFlight { get; set; }
        public bool LoadingOlder { get; set; }
        public int OlderPagesLoaded { get; set; }
        public bool HistorySettled { get; set; }
        public bool HistorySyncFailed { get; set; }
        public bool IgnoreRelayRun { get; set; }
        public int HistorySequence { get; set; }
        public bool HistoryStale { get; set; }
        public int? TotalMessages { get; set; }
        public bool Dirty { get; set; }
        public bool AwaitingHousekeepingRun { get; set; }
        public string? HousekeepingRunId { get; set; }
        public string? HousekeepingRequestId { get; set; }
        public DateTimeOffset? HousekeepingSentAt { get; set; }
        public bool NeedsHistoryAfterNewConversation { get; set; }
        public bool AwaitingSessionReset { get; set; }
        public List<ChatMessage> Messages { get; } = new();
        /// <summary>
        /// Forgotten is settable because a new conversation replaces the whole set.
        /// </summary>
        public HashSet<string> Forgotten { get; set; } = new(StringComparer.Ordinal);
        public HashSet<string> Muted { get; } = new(StringComparer.Ordinal);
        public RunLedger Settled { get; init; } = new(null);
        public DateTimeOffset LastSendAt { get; set; } = DateTimeOffset.MinValue;
        public DateTimeOffset LastDeltaAt { get; set; } = DateTimeOffset.MinValue;
        public HashSet<string> RepairedRuns { get; } = new(StringComparer.Ordinal);
        public List<PendingSend> Pending { get; } = new();
        public HashSet<string> InFlightIds { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, long> ReservationTokens { get; } = new(StringComparer.Ordinal);
        public HashSet<string> SentRequestIds { get; } = new(StringComparer.Ordinal);
        public Queue<string> SentRequestOrder { get; } = new();
    }

    /// <summary>
    /// Background relays are skipped by the relay timeout and are not counted by IsRelayBusy.
    /// </summary>
    sealed record PendingRelay(
        string SourceAgentId, string TargetAgentId, string TargetName,
        string PlaceholderId, string? GroupId = null)
    {
        public bool Background { get; init; }
    }

    readonly partial record struct SettleOutcome(bool Changed, bool KeptLive);
}
