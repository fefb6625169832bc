/*
 * Keeps the session's agent roster and per-agent state in step with the relay. On each ready
 * handshake it settles abandoned streaming placeholders, reports local capabilities, requests the
 * roster, and on reconnects resends focus and history. It then flushes queued sends and starts a
 * background preview backfill. Roster updates drop vanished agents from memory, local store and
 * archive, while usage gates and profile overlays patch entries by id. It answers local-host
 * requests from the server and pairs write-type frames with their replies by request id. Shared
 * fields are touched under _gate, and events are raised after the lock is released.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Update;

namespace EllaRa.Core.App;

public sealed partial class ClientSession : IAsyncDisposable,
    Chat.IVoiceInputTransport,
    Chat.IVoiceCallTransport
{
    // 年龄兜底：收口过期的空占位（仍在出字的不动，也不打印保留的那些），再补发离线攒下的话。
    public void SettleStaleStreaming() {
        // quietWhenKept is true so a periodic age check does not log every reply that is still
        // producing text on each pass.
        SettleStreaming("年龄兜底", quietWhenKept: true);
        // The outbox flush is started here without waiting for it to finish.
        FlushOutboxAsync(null);
    }

    // 逐只 agent 收口过期的空占位：有改动的标脏、通知并落盘；还在跑的回复原样留着。
    private void SettleStreaming(string reason, bool quietWhenKept = false) {
        // Affected agents are collected under the lock; notifications, diagnostics and disk writes
        // run afterwards so handlers and I/O do not hold _gate.
        var changedAgents = new List<string>();
        var keptAgents = new List<string>();
        var now = _clock();
        using (_gate.EnterScope()) {
            foreach (var (agent, state) in _agents) {
                // SettleAll edits this agent's Messages list in place, which is why it runs inside
                // the gate.
                var outcome = SettleAll(state.Messages, now);
                if (outcome.Changed) {
                    // Dirty records that the in-memory transcript now differs from what was saved
                    // before the removal.
                    state.Dirty = true;
                    changedAgents.Add(agent);
                }
                if (outcome.KeptLive) keptAgents.Add(agent);
            }
        }
        foreach (var agent in changedAgents) {
            Diagnostic?.Invoke($"收口正在回复的气泡：agent={agent} 原因={reason}");
            Raise(MessagesChanged, agent);
            Persist(agent);
        }
        if (quietWhenKept) return;
        // 打印没动的那些：留着的是还在跑的回复。
        foreach (var agent in keptAgents) Diagnostic?.Invoke($"保留还在跑的回复：agent={agent} 原因={reason}");
    }

    /// <summary>
    /// Reports two flags: whether anything was removed, and whether any streaming assistant message
    /// was left in place.
    /// </summary>
    private static SettleOutcome SettleAll(List<ChatMessage> messages,
        DateTimeOffset now) {
        var changed = false;
        var keptLive = false;
        // 倒着收：先删大的下标，小的下标不位移，省得算偏移。
        for (var i = messages.Count - 1; i >= 0; i--) {
            var m = messages[i];
            // Only assistant messages still flagged as streaming are examined; user messages and
            // finished replies neither get removed nor set keptLive.
            if (m.Role != MessageRole.Assistant || !m.IsStreaming) continue;
            // Worked case: if the limit were 90 s, an empty placeholder stamped 100 s ago is
            // removed, while one stamped 30 s ago, or one that already has text or an attachment,
            // is kept and sets keptLive.
            if (IsEmptyPlaceholder(m) && now - m.Timestamp >= EmptyStreamingAbandonAfter) {
                // 过了年龄线还没出过字的空占位：摘掉。
                messages.RemoveAt(i);
                changed = true;
                continue;
            }
            // A young empty placeholder also counts as live, so the caller can log it as a reply
            // that may still arrive.
            keptLive = true; // 出过字的、或还没过年龄线的，不动
        }
        return new SettleOutcome(changed, keptLive);
    }

    private static void SettleStale(List<ChatMessage> messages, DateTimeOffset now) =>
        SettleAll(messages, now);

    // 正文清洗后为空、也没有附件，才算空占位。
    private static bool IsEmptyPlaceholder(ChatMessage message) =>
        ChatNoise.Sanitized(message.Text).Length == 0 && message.Attachments.Count == 0;

    // 合并窗口内只落一次盘：同一 agent 已经排着队就不再排，窗口结束时仍脏才落盘。
    private void PersistSoon(string agentId) {
        using (_gate.EnterScope()) {
            // HashSet.Add returns false when a write is already queued for this agent, so repeated
            // calls inside the window return at once; the queued task still catches them because
            // it reads Dirty only after the delay.
            if (!_persistQueued.Add(agentId)) return;
        }
        _ = Task.Run(async () => {
            bool dirty;
            try {
                await Task.Delay(PersistCoalesce).ConfigureAwait(false);
            }
            finally {
                // Removing the marker in finally keeps the agent from staying queued if the delay
                // throws; clearing it before reading Dirty lets a change made after this point
                // open a fresh window.
                using (_gate.EnterScope()) _persistQueued.Remove(agentId);
            }
            using (_gate.EnterScope()) {
                // An agent dropped during the wait has no state entry, so nothing is written for
                // it.
                dirty = _agents.TryGetValue(agentId, out var state) && state.Dirty;
            }
            if (dirty) Persist(agentId);
        });
    }

    // 只重报自身环境。
    public Task RefreshLocalCapsAsync() => SendLocalCapsAsync();

    // 是否真正发出由刷新策略按 force 与距上次请求的间隔决定。
    public async Task RefreshAgentsAsync(bool force = false) {
        using (_gate.EnterScope()) {
            // MinValue means no request was ever sent; mapping it to TimeSpan.MaxValue makes the
            // policy see the longest possible gap.
            var sinceSend = _lastAgentsRequestAt == DateTimeOffset.MinValue
                ? TimeSpan.MaxValue
                : _clock() - _lastAgentsRequestAt;
            // The policy decides under the lock, but the timestamp itself is only updated later by
            // SendAgentsRequestAsync.
            if (!Chat.RosterRefreshPolicy.Allowed(force, sinceSend)) return;
        }
        await SendAgentsRequestAsync().ConfigureAwait(false);
    }

    // 记下请求时间，再发 agents 帧。
    private async Task SendAgentsRequestAsync() {
        using (_gate.EnterScope()) {
            var now = _clock();
            _lastAgentsRequestAt = now;
            // _lastRosterAt is stamped at request time here and again in UpdateRoster when a
            // roster actually arrives.
            _lastRosterAt = now;
        }
        await _socket.SendAsync(ClientFrame.Agents()).ConfigureAwait(false);
    }

    private async Task SendLocalCapsAsync() {
        var agents = _localHost.Capabilities;
        // Host details are sent only when the user has enabled tools; otherwise host is null and
        // only the capability list goes out.
        var host = _localHost.Consent.ToolsEnabled
            ? LocalHostService.HostInfo(_localHost.State.Resolver)
            : null;
        await _socket.SendAsync(ClientFrame.LocalCaps(host, agents));
    }

    private async Task OnReadyAsync() {
        // 新连接就位：先把还挂着的旧流收口。
        SettleStreaming("重新握手");
        await SendLocalCapsAsync();
        await SendAgentsRequestAsync();
        await FlushMessageDeletesAsync();
        bool handshaked;
        using (_gate.EnterScope()) {
            // Reading and setting the flag together under the gate makes the first ready event see
            // false, so focus and history are resent only from the second handshake onward.
            handshaked = _handshaked;
            _handshaked = true;
        }
        // 重新握手时，旧连接上发出的历史请求收不到回包：解除在飞标记，重发 focus 并补历史。
        if (handshaked) {
            var agent = CurrentAgentId;
            if (agent != null) {
                bool paused;
                using (_gate.EnterScope()) {
                    paused = _historyPaused;
                    // Clearing HistoryInFlight is skipped while paused, leaving the flag as it was
                    // until history syncing resumes.
                    if (!paused) Ensure(agent).HistoryInFlight = false;
                }
                // 补历史暂停期间既不补历史，也不发 focus。
                if (!paused) {
                    await _socket.SendAsync(ClientFrame.Focus(agent));
                    await RequestHistoryAsync(agent, 0, CancellationToken.None, true);
                }
            }
        }
        // 离线期间攒下的发送按攒的顺序补发。
        await FlushOutboxAsync(null);
        await OnGroupsReadyAsync();
        // 侧栏预览补拉在后台跑；世代号一变，这趟就作废。
        int backfillGeneration;
        // Incrementing the generation makes any backfill loop from an earlier handshake stop at
        // its next check, because it compares against this field.
        using (_gate.EnterScope()) backfillGeneration = ++_rosterBackfillGeneration;
        _ = BackfillRosterHistoryAsync(backfillGeneration);
    }

    // 名册里本机还没有任何可预览记录的成员，逐只补拉一页历史给侧栏预览用；
    // 当前正看着的、已被摘掉的、历史请求在飞的都跳过。世代变了、连接不在就绪态或补历史暂停时就停。
    private async Task BackfillRosterHistoryAsync(int generation) {
        // Tracking asked ids keeps the loop from requesting the same agent again when its reply
        // still yields nothing previewable.
        var asked = new HashSet<string>(StringComparer.Ordinal); // 每只只问一次
        while (true) {
            try {
                // Waiting RosterBackfillIdle before each pick paces the backfill to one request
                // per interval; a canceled wait ends the loop.
                await _delay(RosterBackfillIdle, CancellationToken.None);
            }
            catch (OperationCanceledException) {
                return;
            }
            string? agent;
            using (_gate.EnterScope()) {
                if (generation != _rosterBackfillGeneration ||
                    Phase != ConnectionPhase.Ready || _historyPaused) return;
                // Picks in roster order; an agent with no state entry at all qualifies. Example:
                // roster [a, b, c] with a focused and b already holding a previewable message
                // picks c; the next pass finds nothing and returns.
                agent = _roster.Select(a => a.Id).FirstOrDefault(id =>
                    id != _currentAgentId && !asked.Contains(id) && !_droppedAgents.Contains(id) &&
                    (!_agents.TryGetValue(id, out var st) ||
                     (!st.HistoryInFlight && !st.Messages.Any(ChatTranscript.IsPreviewable))));
                if (agent is null) return;
            }
            asked.Add(agent);
            Raise(Diagnostic, $"侧栏补拉：agent={agent} 本机还没有这只的任何记录，先要一页历史给预览用");
            await RequestHistoryAsync(agent, 0, CancellationToken.None, false);
        }
    }

    private async Task HandleLocalAsync(ServerEvent serverEvent) {
        string? requestId = serverEvent.RequestId, method = serverEvent.Method;
        // A request without an id or method gets no reply at all, since there is nothing to
        // address a reply to.
        if (requestId is null || method is null) return;
        // 本机请求护栏：目标设备与当前登录设备不一致时，一律返回结构化错误——绝不执行。
        if (!string.IsNullOrWhiteSpace(serverEvent.DeviceId) &&
            (_session is null || !string.Equals(_session.DeviceId, serverEvent.DeviceId, StringComparison.OrdinalIgnoreCase))) {
            var mismatchStarted = DateTimeOffset.UtcNow;
            await _socket.SendAsync(ClientFrame.LocalFail(requestId,
                LocalOpException.WrongDevice("本机请求目标设备与当前登录设备不一致")));
            var mismatchLine = LocalSteps.Line(method,
                Protocol.Json.Dictionary(serverEvent.ParamsData ?? Array.Empty<byte>()));
            // The rejected call is still recorded as a failed step, so it shows up alongside
            // executed operations.
            Raise(LocalStepPerformed, serverEvent.AgentId,
                new LocalStep(method, mismatchLine, false, DateTimeOffset.UtcNow - mismatchStarted, mismatchStarted));
            return;
        }
        // isHttp is true only when the method parses to HttpRequest; it drives the status capture
        // and the HTTP diagnostic line below.
        var isHttp = LocalMethods.Parse(method).GetValueOrDefault() == LocalMethod.HttpRequest;
        // Remote-originated requests raise a notice when tools are enabled, except HTTP requests,
        // which get their own diagnostic line instead.
        if (serverEvent.Via == "remote" && _localHost.Consent.ToolsEnabled && !isHttp)
            Raise(RemoteLocalRequest, serverEvent.AgentId, method);
        var success = true;
        int? httpStatus = null;
        string? httpError = null;
        var started = DateTimeOffset.UtcNow;
        byte[] reply;
        try {
            var result = await _localHost.PerformAsync(method, serverEvent.ParamsData,
                serverEvent.AgentId, serverEvent.Via);
            reply = ClientFrame.LocalOk(requestId, result);
            // 状态码只是 http_request 结果里的一个字段，只在诊断行里补这一项。
            if (isHttp) httpStatus = Protocol.Json.Int(result["status"]);
        }
        catch (LocalOpException ex) {
            success = false;
            reply = ClientFrame.LocalFail(requestId, ex);
            httpError = ex.Wire;
        }
        catch (Exception ex) {
            success = false;
            reply = ClientFrame.LocalFail(requestId, "unsupported", ex.Message);
        }
        // The reply goes out before diagnostics and the step record are raised.
        await _socket.SendAsync(reply);
        // 本机 HTTP 诊断行：常在，不走开关。
        if (isHttp) Raise(Diagnostic, LocalHttpRequester.LogLine(
            Protocol.Json.Dictionary(serverEvent.ParamsData ?? Array.Empty<byte>()),
            httpStatus, httpError ?? (success ? null : "failed"), DateTimeOffset.UtcNow - started));
        // 每次本机操作（含失败的）都落一条操作小结。
        var line = LocalSteps.Line(method,
            Protocol.Json.Dictionary(serverEvent.ParamsData ?? Array.Empty<byte>()));
        Raise(LocalStepPerformed, serverEvent.AgentId,
            new LocalStep(method, line, success, DateTimeOffset.UtcNow - started, started));
    }

    /// <summary>
    /// Set true on the first roster update and not reset anywhere in this code.
    /// </summary>
    public bool ServerAgentsListed { get; private set; }

    private void UpdateRoster(IReadOnlyList<AgentSummary> agents) {
        SessionSnapshot? session;
        var dropped = new List<string>();
        using (_gate.EnterScope()) {
            // 名册里消失的 Bot 连同它的状态一起摘掉。
            var incoming = new HashSet<string>(agents.Select(a => a.Id), StringComparer.Ordinal);
            // With an empty previous roster nothing is treated as vanished, so the first roster
            // drops nothing.
            if (_roster.Count > 0) foreach (var stale in _roster) if (!incoming.Contains(stale.Id)) {
                DropAgentState(stale.Id);
                dropped.Add(stale.Id);
            }
            // A tombstoned id that reappears loses its leftover state and is also queued for store
            // and archive deletion, so it starts from nothing.
            foreach (var incomingAgent in agents)
                if (_droppedAgents.Remove(incomingAgent.Id)) {
                    // 此前被摘掉的 Bot 再次出现：清掉墓碑，残留状态一并丢掉。
                    _agents.Remove(incomingAgent.Id);
                    dropped.Add(incomingAgent.Id);
                }
            // 正看着的 Bot 没了，焦点落到「未选」。
            var current = _currentAgentId;
            // Clearing focus under the same lock keeps _currentAgentId from pointing at an agent
            // absent from _roster.
            if (current != null && !incoming.Contains(current))
                _currentAgentId = null;
            _roster = agents.ToList();
            ServerAgentsListed = true;
            // The session snapshot gets a copy of the new roster via a with-expression; a null
            // session stays null.
            session = _session is null ? null : _session with { Agents = [.. _roster] };
            _session = session ?? _session;
            _lastRosterAt = _clock();
        }
        // 摘掉的 Bot 连本地存储和归档一并清掉（两者都是幂等的）。
        foreach (var agent in dropped.Distinct(StringComparer.Ordinal)) {
            try { _store.DeleteAgent(agent); } catch (Exception) { /* 清理失败不影响侧栏 */ }
            _archive.ForgetAgent(agent);
        }
        if (session is not null) {
            try { PersistCurrentSession(); } catch (Exception) { /* 落盘失败不影响侧栏刷新 */ }
        }
        Raise(AgentsChanged);
    }

    // 新到的用量闸门按 id 原地改进名册（不整份替换），有变化就通知；随后强制刷新一次名册。
    private void ApplyUsageLimitGate(string agentId, ServiceGate? gate) {
        var refresh = false;
        if (gate is not null) {
            using (_gate.EnterScope()) {
                var i = _roster.FindIndex(agent => string.Equals(agent.Id, agentId, StringComparison.Ordinal));
                // Only a changed gate on a known id counts; an unknown id or identical gate leaves
                // the roster reference untouched.
                if (i >= 0 && _roster[i].ServiceGate != gate) {
                    // The updated roster is built as a new list and the field is swapped to it,
                    // not edited in place.
                    var updated = _roster.ToList();
                    updated[i] = updated[i] with { ServiceGate = gate };
                    _roster = updated;
                    refresh = true;
                }
            }
        }
        if (refresh) Raise(AgentsChanged);
        // The forced refresh runs on every call, including a null or unchanged gate.
        RefreshAgentsSafelyAsync();
    }

    private async Task RefreshAgentsSafelyAsync() {
        try { await RefreshAgentsAsync(force: true).ConfigureAwait(false); }
        catch (Exception) { /* 尽力而为，失败就等下一次刷新 */ }
    }

    // 名册里这只 Bot 挂着的用量闸门；不支持用量卡片时恒为空。
    public ServiceGate? UsageLimitGateFor(string? agentId) {
        // Both a null id and a session without usage-card support short-circuit before the lock is
        // taken.
        if (agentId is null || !SupportsUsageLimitCard) return null;
        using (_gate.EnterScope())
            return _roster.FirstOrDefault(a => string.Equals(a.Id, agentId, StringComparison.Ordinal))?.ServiceGate;
    }

    // 按 id 只覆盖名字、标题、简介和标语四格，其余字段原样保留。
    // 传入名册为空时以当前名册为底。
    private IReadOnlyList<AgentSummary> OverlayAgent(IReadOnlyList<AgentSummary> agents, AgentSummary? updated) {
        if (updated is null) return agents;
        List<AgentSummary> roster;
        // The base list is always a fresh copy, so the caller's list and _roster are never
        // modified here.
        using (_gate.EnterScope()) roster = agents.Count > 0 ? [.. agents] : [.. _roster];
        // An id not in the list leaves the copy unchanged.
        var i = roster.FindIndex(agent => string.Equals(agent.Id, updated.Id, StringComparison.Ordinal));
        if (i >= 0) roster[i] = roster[i] with {
            Name = updated.Name, Title = updated.Title,
            Description = updated.Description, TagLine = updated.TagLine,
        };
        return roster;
    }

    // 先撤销在途的新会话请求、立墓碑，再删本机的各项状态。
    private void DropAgentState(string agentId) {
        // Callers hold _gate; UpdateRoster calls this inside its lock. Canceling first stops a
        // pending new-conversation request before its state disappears.
        _newConversation.Cancel(agentId);
        _droppedAgents.Add(agentId);
        _agents.Remove(agentId);
        _modelOptions.Remove(agentId);
        _progress.Remove(agentId);
        // Removing the persist marker lets a later PersistSoon for a re-added agent schedule a new
        // window.
        _persistQueued.Remove(agentId);
    }

    // 内容清空、一切复位，状态对象本身保留。
    private static void ResetAgentState(AgentState state) {
        state.Messages.Clear();
        state.Pending.Clear();
        state.InFlightIds.Clear();
        state.ReservationTokens.Clear();
        state.Forgotten.Clear();
        state.Muted.Clear();
        state.HistorySessionId = null;
        state.HistorySyncCursor = null;
        state.NextOffset = 0;
        state.HasMore = false;
        state.Loaded = false;
        state.CacheHydrated = false;
        state.HistoryInFlight = false;
        state.LoadingOlder = false;
        state.HistorySettled = false;
        state.HistorySyncFailed = false;
        state.IgnoreRelayRun = false;
        state.HistoryStale = false;
        state.TotalMessages = null;
        state.Dirty = false;
        state.AwaitingHousekeepingRun = false;
        state.HousekeepingRunId = null;
        state.HousekeepingRequestId = null;
        state.HousekeepingSentAt = null;
        state.NeedsHistoryAfterNewConversation = false;
        state.AwaitingSessionReset = false;
        // MinValue marks that nothing has been sent since the reset.
        state.LastSendAt = DateTimeOffset.MinValue;
    }

    private void ApplyControl(ServerEvent serverEvent) {
        using (_gate.EnterScope()) {
            // 功能名批只在 hello_ok 或本批非空时整体替换。
            if (serverEvent.Type == "hello_ok" || serverEvent.Features.Count > 0)
                _features = new HashSet<string>(serverEvent.Features, StringComparer.Ordinal);
            // Null entitlement or placements mean the frame did not carry them, so the stored
            // values stay.
            if (serverEvent.Entitlement is not null) _entitlement = serverEvent.Entitlement;
            if (serverEvent.Placements is not null) _placements = serverEvent.Placements;
        }
        Raise(ControlChanged, serverEvent);
    }

    private void RecordExchange(ServerEvent serverEvent) {
        // The entry is stamped with local time; events that produce no entry are skipped.
        var entry = AgentExchange.FromEvent(serverEvent, _clock().ToLocalTime());
        if (entry is not null) Raise(ExchangeRecorded, entry);
    }

    // 只认 progress_card 帧：与已有卡片合并，合并结果没变就不通知。
    private void RecordProgress(ServerEvent serverEvent) {
        var card = serverEvent.ProgressCard;
        if (card is null) return;
        Diagnostic?.Invoke($"progress_card 帧：agent={(card.AgentId.Length > 0 ? card.AgentId : "-")} session={card.SessionKey} scope={card.Scope} rev={card.Revision} 步骤 {card.Steps.Count} 条，说明 {card.Markdown.Length} 字");
        // A card without an agent id is assigned to the focused agent; with no focused agent the
        // card is dropped.
        var agent = card.AgentId.Length > 0 ? card.AgentId : CurrentAgentId;
        if (string.IsNullOrEmpty(agent)) return;
        var stamped = card with { AgentId = agent };
        using (_gate.EnterScope()) {
            var previous = _progress.TryGetValue(agent, out var p)
                ? p : Array.Empty<ProgressCardEntry>();
            var next = ProgressCards.Merge(previous, stamped);
            // SequenceEqual compares the merged entries with the stored ones, so a repeated card
            // raises nothing.
            if (next.SequenceEqual(previous)) return;
            _progress[agent] = next;
        }
        Raise(ProgressChanged, agent);
    }

    // 清掉所有进度卡，并逐只通知。
    private void ClearProgress() {
        List<string> affected;
        using (_gate.EnterScope()) {
            if (_progress.Count == 0) return;
            affected = [.. _progress.Keys];
            _progress.Clear();
        }
        foreach (var agent in affected) Raise(ProgressChanged, agent);
    }

    // 批清工作信号的三个集合后再逐只通知。
    private void ClearWorking() {
        List<string> affected;
        using (_gate.EnterScope()) {
            if (_workingSince.Count == 0 && _idleAgents.Count == 0) return;
            // The union is case-insensitive, so ids differing only in case notify once;
            // _runlessWorking is cleared but does not add to the notified list.
            affected = [.. _workingSince.Keys.Union(_idleAgents, StringComparer.OrdinalIgnoreCase)];
            _workingSince.Clear();
            _runlessWorking.Clear();
            _idleAgents.Clear();
        }
        foreach (var agent in affected) Raise(SessionStatusChanged, agent);
    }

    // 清掉缓存的工作活动状态，并逐只通知。
    private void ClearWork() {
        List<string> affected;
        using (_gate.EnterScope()) {
            if (_work.Count == 0) return;
            affected = [.. _work.Keys];
            _work.Clear();
        }
        foreach (var agent in affected) Raise(ConversationWorkChanged, agent);
    }

    // 批量写会话可见性：不在就绪态直接返回假；只看帧是否发出，不等回音。
    public async Task<bool> SendConversationPrefsAsync(IEnumerable<(string Key, bool Hidden)> prefs,
            CancellationToken cancellationToken = default) {
        if (Phase != ConnectionPhase.Ready) return false;
        var frame = ClientFrame.ConversationPrefs(prefs);
        // Returns true only when the socket reports Sent; the relay's handling is not awaited.
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent;
    }

    // 写单条会话偏好：各项可省略（省略 = 不碰该项）；键为空时不发。
    public async Task<bool> SendConversationPrefAsync(string key, bool? hidden = null, string? groupId = null,
            bool? primary = null, CancellationToken cancellationToken = default) {
        if (Phase != ConnectionPhase.Ready || string.IsNullOrEmpty(key)) return false;
        // Passing null leaves that preference untouched on the relay; the final argument is always
        // null here.
        var frame = ClientFrame.ConversationPref(key, hidden, groupId, primary, null);
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent;
    }

    public MainBotSettings? MainBot {
        get {
            // Read under the gate so callers see a consistent reference.
            using (_gate.EnterScope()) return _mainBot;
        }
    }

    // 主 Bot 设置需要 main_bot_v1 能力。
    public bool SupportsMainBot => Supports("main_bot_v1");

    // 回帧按请求 id 配对，交给等着的那个写请求；没有 id 或没人等就丢掉。
    private void CompleteReply(ServerEvent ev) {
        if (string.IsNullOrEmpty(ev.RequestId)) return;
        TaskCompletionSource<PrefsReply>? waiter;
        using (_gate.EnterScope()) {
            // Remove both finds and unregisters the waiter, so a late or duplicate reply finds
            // nobody and is dropped.
            if (!_replyWaiters.Remove(ev.RequestId, out waiter)) return;
        }
        // A reply without an Ok field counts as failure; WorkPlacementStale is always false on
        // this path.
        waiter.TrySetResult(new PrefsReply(
            ev.Ok ?? false, ev.ReplyErrorCode, ev.ErrorText,
            WorkPlacementStale: false, SidebarGroupId: ev.SidebarGroupId));
    }

    // 写型发送：先登记等待，再发帧；没连上或没发出去算离线，等不到回帧算超时。
    private async Task<PrefsReply> SendAndAwaitReplyAsync(string requestId, byte[] frame,
        CancellationToken cancellationToken) {
        if (Phase != ConnectionPhase.Ready) return PrefsReply.Offline;
        // RunContinuationsAsynchronously keeps TrySetResult in CompleteReply from running the
        // awaiting caller inline on the receive path.
        var waiter = new TaskCompletionSource<PrefsReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering before sending means a reply that arrives before SendAsync returns still
        // finds its waiter.
        using (_gate.EnterScope()) _replyWaiters[requestId] = waiter;
        try {
            var outcome = await _socket.SendAsync(frame, cancellationToken).ConfigureAwait(false);
            if (outcome != SendOutcome.Sent) return PrefsReply.Offline;
            // If the token is canceled, the delay finishes canceled, wins the race and the call
            // reports Timeout.
            var winner = await Task.WhenAny(waiter.Task,
                Task.Delay(PrefsReplyTimeout, cancellationToken)).ConfigureAwait(false);
            return winner == waiter.Task ? await waiter.Task : PrefsReply.Timeout;
        }
        finally {
            // Unregistering in finally covers offline, timeout and success, so waiters never pile
            // up.
            using (_gate.EnterScope()) _replyWaiters.Remove(requestId);
        }
    }

    // 请求 id：前缀 + 横线 + guid 的前 12 位十六进制。
    private static string NewRequestId(string prefix) =>
        $"{prefix}-{Guid.NewGuid():N}".Substring(0, prefix.Length + 13);

    // 写型发送：各项可省略（省略 = 不碰该项）。
    public Task<PrefsReply> SendMainBotSettingsAsync(bool? introSeen = null, bool? dailyReport = null,
        string? dailyTime = null, CancellationToken cancellationToken = default) {
        var requestId = NewRequestId("mb");
        return SendAndAwaitReplyAsync(requestId,
            ClientFrame.MainBotSettings(requestId, introSeen, dailyReport, dailyTime),
            cancellationToken);
    }

    // 分组改名：写型·配对，等中继回帧确认。
    public Task<PrefsReply> SendSidebarGroupRenameAsync(string groupId, string name,
        CancellationToken cancellationToken = default) {
        var requestId = NewRequestId("sg");
        return SendAndAwaitReplyAsync(requestId,
            ClientFrame.SidebarGroupRename(requestId, groupId, name),
            cancellationToken);
    }

    // 分组重排：写型·配对，等中继回帧确认。
    public Task<PrefsReply> SendSidebarGroupReorderAsync(IReadOnlyList<string> groupIds,
        CancellationToken cancellationToken = default) {
        var requestId = NewRequestId("sg");
        return SendAndAwaitReplyAsync(requestId,
            ClientFrame.SidebarGroupReorder(requestId, groupIds), cancellationToken);
    }

    public bool SupportsSidebarGroupReorder => Supports("sidebar_group_reorder_v1");

    // 解散分组：写型·配对，回帧形状与改名一致。
    public Task<PrefsReply> SendSidebarGroupDeleteAsync(string groupId,
        CancellationToken cancellationToken = default) {
        var requestId = NewRequestId("sg");
        return SendAndAwaitReplyAsync(requestId,
            ClientFrame.SidebarGroupDelete(requestId, groupId), cancellationToken);
    }

    // 创建分组：只看帧是否发出，不等回音。
    public async Task<bool> SendSidebarGroupCreateAsync(string name, IEnumerable<string> keys,
            CancellationToken cancellationToken = default) {
        if (Phase != ConnectionPhase.Ready) return false;
        // Same shape as NewRequestId("sg"): "sg-" plus twelve hex digits, fifteen characters in
        // all.
        var requestId = $"sg-{Guid.NewGuid():N}".Substring(0, 15);
        var frame = ClientFrame.SidebarGroupCreate(requestId, name, keys);
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent;
    }

    // 按键守门：序号不大于已见最高水位的旧帧丢弃；帧没带序号就直接放行。
    private bool AcceptStateEvent(string key, long? sequence) {
        long seq;
        if (sequence.HasValue) seq = sequence.Value;
        else return true;
        using (_gate.EnterScope()) {
            // Example: with key high-water 7, frames 5 and 7 are rejected and 8 is accepted and
            // becomes the new mark; unsequenced frames never move the mark.
            if (_stateEventSeq.TryGetValue(key, out var highWater) && seq <= highWater) return false;
            _stateEventSeq[key] = seq;
            return true;
        }
    }
}
