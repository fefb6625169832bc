/*
 * Sends client frames over the shared socket and reconciles per-agent and catalog state guarded by
 * _gate. It covers history page requests with per-request sequence numbers and timeout watchers,
 * answering, cancelling and settling question and credential cards across every agent, capability
 * and public catalog requests, and the catalog's local cache and search overlays. Most public
 * senders return false without sending unless Phase is Ready. Local state changes only after a
 * send reports Sent. MessagesChanged notifications and Persist calls run after the lock is
 * released.
 */
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App;

public sealed partial class ClientSession
{
    /// <summary>
    /// Returns false without sending when a non-forced bottom refresh (offset 0) is already in
    /// flight or the send fails, and true once the frame is out and its timeout watchers are
    /// started. Paging older history (offset &gt; 0) is never blocked by the in-flight flag.
    /// </summary>
    async Task<bool> RequestHistoryAsync(string agentId, int offset,
        CancellationToken cancellationToken, bool force = false)
    {
        int sequence;
        string? syncCursor;
        byte[] frame;
        lock (_gate)
        {
            var state = Ensure(agentId);
            // force：别处起了一轮对账，就再拉一遍。
            if (!force && offset == 0 && state.HistoryInFlight)
                return false;
            state.HistoryInFlight = true;
            // 只有翻更早一页才按钮转圈；底部刷新别按钮也跟着转。
            state.LoadingOlder = offset > 0;
            state.LastHistoryAt = _clock();
            // Each request takes a fresh sequence number so watchers only act on the newest one.
            // For example, request A gets 4, then a forced reconciliation bumps it to 5, and A's
            // cap timer sees 5 ≠ 4 and leaves the state alone.
            sequence = ++state.HistorySequence;
            // The sync cursor is sent only on a bottom refresh with no test page size set. Older
            // pages and test runs send null.
            syncCursor = offset == 0 && TestHistoryPage <= 0 ? state.HistorySyncCursor : null;
            // Page size is TestHistoryPage when it is positive, otherwise GroupHistoryPageLimit.
            frame = ClientFrame.History(agentId,
                TestHistoryPage > 0 ? TestHistoryPage : GroupHistoryPageLimit,
                offset, syncCursor, state.HistorySessionId);
        }

        // A failed send must clear both flags, or the non-forced offset-0 guard above would reject
        // every later bottom refresh.
        if (await _socket.SendAsync(frame, cancellationToken) != SendOutcome.Sent)
        {
            // The lock is taken again because the await released it, and the state is looked up
            // again by agent id.
            lock (_gate)
            {
                var sendFailed = Ensure(agentId);
                sendFailed.HistoryInFlight = false;
                sendFailed.LoadingOlder = false;
                // Only a failed bottom refresh is recorded as a sync failure. A failed older-page
                // request just stops its spinner.
                if (offset == 0) sendFailed.HistorySyncFailed = true;
            }
            Raise(MessagesChanged, agentId);
            return false;
        }

        // 底部刷新（offset==0）也给截止：服务端不识别 history 帧、不回
        // 也不回 error 时，HistoryInFlight 会把转圈永久堵死。
        ExpireHistoryAsync(agentId, sequence);
        // The cap watcher runs only for bottom refreshes. Both watchers are started without
        // awaiting, so this method returns right after the send.
        if (offset == 0) CapHistorySyncAsync(agentId, sequence);

        return true;
    }

    /// <summary>
    /// Waits HistorySyncCap, then marks the bottom sync as settled if that same request is still
    /// unanswered. It sets HistorySettled but leaves HistoryInFlight untouched. A cancelled delay
    /// ends it silently.
    /// </summary>
    async Task CapHistorySyncAsync(string agentId, int sequence)
    {
        try { await _delay(HistorySyncCap, CancellationToken.None); }
        catch (OperationCanceledException) { return; }

        lock (_gate)
        {
            // Any of these means nothing is left to cap: the agent is gone, the reply already
            // arrived, another watcher settled it, or a newer request owns the state.
            if (!_agents.TryGetValue(agentId, out var state) ||
                !state.HistoryInFlight || state.HistorySettled ||
                state.HistorySequence != sequence) return;
            // sequence 不同就是后面又发了一轮 force 对账，那轮自己计时。
            state.HistorySettled = true;
        }
        // The diagnostic and change notification are raised outside the lock, after the state
        // flip.
        Raise(Diagnostic, $"history 帧：agent={agentId} 等了 {HistorySyncCap.TotalSeconds:0} 秒还没回音，转圈先停，当作暂时没有记录");
        Raise(MessagesChanged, agentId);
    }

    /// <summary>
    /// 返回这轮收尾等待该结束的理由，没有就返回 null。
    /// 自己发出去的 request_id 回来的 accepted 不算别处起了一轮。
    /// </summary>
    static string? HousekeepingExit(
        AgentState state,
        ServerEvent serverEvent,
        DateTimeOffset now)
    {
        // A terminal event for the run ends the wait whatever else is true.
        if (serverEvent.Type is "final" or "error" or "aborted")
            return "这一轮已经收口";
        // An accepted event with a run id counts as a foreign run only when its request id differs
        // from the housekeeping one and is either missing or absent from SentRequestIds. An
        // accepted event carrying one of this client's own ids falls through to the later checks.
        if (serverEvent.Type == "accepted" &&
            !string.IsNullOrEmpty(serverEvent.RunId) &&
            !string.Equals(serverEvent.RequestId,
                state.HousekeepingRequestId, StringComparison.Ordinal))
        {
            if (string.IsNullOrEmpty(serverEvent.RequestId))
                return "别处起了一轮，回执不带 request_id";
            if (!state.SentRequestIds.Contains(serverEvent.RequestId))
                return "别的设备起了一轮";
        }
        // A session_start marker from the server also ends the wait.
        if (string.Equals(serverEvent.Kind, "session_start",
                StringComparison.Ordinal))
            return "服务端分隔线已落地";
        // The time limit applies only once HousekeepingSentAt is set. With a null send time, none
        // of the exits fire and null is returned unless an earlier rule matched.
        if (state.HousekeepingSentAt is { } sentAt &&
            now - sentAt >= HousekeepingWindow)
            return $"发出去满 {HousekeepingWindow.TotalSeconds:0} 秒";
        return null;
    }

    /// <summary>
    /// Convenience overloads forwarding to the full SendAsync with no attachments and/or a null
    /// third argument.
    /// </summary>
    public Task<bool> SendAsync(string text,
        CancellationToken cancellationToken = default) =>
        SendAsync(text, Array.Empty<DraftAttachment>(), null,
            cancellationToken);

    public Task<bool> SendAsync(string text,
        IReadOnlyList<DraftAttachment> attachments,
        CancellationToken cancellationToken = default) =>
        SendAsync(text, attachments, null, cancellationToken);

    /// <summary>
    /// Trims the answers and drops blank ones, so [" A ", "", "  "] becomes ["A"]. With nothing
    /// left, or when not Ready, it sends nothing. The card is settled locally as Answered only
    /// after the socket accepts the frame.
    /// </summary>
    public async Task<bool> AnswerQuestionAsync(string questionId,
        IReadOnlyList<string> answers,
        CancellationToken cancellationToken = default)
    {
        var picked = answers.Select(answer => answer.Trim())
            .Where(answer => answer.Length > 0).ToList();
        if (picked.Count == 0 || Phase != ConnectionPhase.Ready) return false;
        var frame = AnswerFrame(questionId, picked);
        if (await _socket.SendAsync(frame, cancellationToken) != SendOutcome.Sent)
            return false;
        SettleQuestion(questionId, QuestionStatus.Answered, picked);
        return true;
    }

    /// <summary>
    /// 同一显示 ID 的卡片可能在多个会话里各有一份；镜像键相同时合并
    /// 所有可解题的答案，一次发出去。
    /// </summary>
    byte[] AnswerFrame(string questionId,
        IReadOnlyList<string> picked)
    {
        // The display id is the text before the first "::", so "q1::abc" gives "q1" and "q1" stays
        // "q1".
        var displayId = questionId.Split("::", 2)[0];
        List<(string Key, IReadOnlyList<string> Values)>? entries = null;
        lock (_gate)
            foreach (var state in _agents.Values)
                foreach (var message in state.Messages)
                {
                    // Only question messages sharing the display id and carrying a non-empty
                    // AnswerKey are mirrors that go into a merged frame.
                    if (message.Style != ChatMessageStyle.Question ||
                        message.Question is not { } question ||
                        !string.Equals(question.Id.Split("::", 2)[0],
                            displayId, StringComparison.Ordinal) ||
                        string.IsNullOrEmpty(question.AnswerKey)) continue;
                    entries ??= new List<(string Key, IReadOnlyList<string> Values)>();
                    // The card being answered, matched by message id or question id, contributes
                    // the new picks. Other mirrors contribute their stored answers only if already
                    // Answered, and otherwise an empty list.
                    var values = !string.Equals(message.Id, questionId,
                            StringComparison.Ordinal) &&
                        !string.Equals(question.Id, questionId,
                            StringComparison.Ordinal)
                        ? question.Status == QuestionStatus.Answered
                            ? question.Answers
                            : Array.Empty<string>()
                        : (IReadOnlyList<string>)picked;
                    // Mirrors with no answers are left out rather than sent as empty entries.
                    if (values.Count > 0) entries.Add((question.AnswerKey,
                        values));
                }
        // Entries are keyed by AnswerKey, and the last one wins on duplicate keys. For example,
        // mirrors with keys k1 (new picks) and k2 (earlier answers) yield {k1: picks, k2:
        // earlier}. With no eligible mirror, it falls back to a plain frame under the original
        // questionId.
        return entries is { Count: > 0 }
            ? ClientFrame.QuestionAnswer(displayId,
                entries.GroupBy(item => item.Key, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key,
                        group => group.Last().Values,
                        StringComparer.Ordinal))
            : ClientFrame.QuestionAnswer(questionId, picked);
    }

    /// <summary>
    /// 带 "::" 后缀的 ID 取消时按显示 ID 发；其余按原 ID。
    /// </summary>
    string CancelFrameId(string questionId)
    {
        // An id with a "::" suffix is cancelled under its display id, so "q1::abc" is sent as
        // "q1".
        var displayId = questionId.Split("::", 2)[0];
        if (!string.Equals(displayId, questionId, StringComparison.Ordinal))
            return displayId;
        lock (_gate)
            foreach (var state in _agents.Values)
                foreach (var message in state.Messages)
                    if (message.Id == questionId && message.Question is { } card &&
                        card.AnswerKey is { Length: > 0 }) return displayId;
        return questionId;
    }

    public async Task<bool> CancelQuestionAsync(string questionId,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready) return false;
        // The same resolved id is used both for the frame and for settling the local card.
        var cancelId = CancelFrameId(questionId);
        if (await _socket.SendAsync(ClientFrame.QuestionCancel(cancelId),
                cancellationToken) != SendOutcome.Sent)
            return false;
        SettleQuestion(cancelId, QuestionStatus.Cancelled);
        return true;
    }

    /// <summary>
    /// Submitting does not settle the card locally. It changes only when a resolution event reaches
    /// HandleCredentialResolved.
    /// </summary>
    public async Task<bool> SubmitCredentialAsync(string requestId,
        IReadOnlyDictionary<string, string> inputs,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready) return false;
        return await _socket.SendAsync(
            ClientFrame.CredentialSubmit(requestId, inputs),
            cancellationToken) == SendOutcome.Sent;
    }

    /// <summary>
    /// 已打开密码框的提示；不改卡片。
    /// </summary>
    public async Task<bool> OpenedCredentialAsync(string requestId,
        CancellationToken cancellationToken = default)
    {
        // Sends only a notice that the credential dialog was opened, leaving card state as is.
        if (Phase != ConnectionPhase.Ready) return false;
        return await _socket.SendAsync(
            ClientFrame.CredentialOpened(requestId),
            cancellationToken) == SendOutcome.Sent;
    }

    public async Task<bool> CancelCredentialAsync(string requestId,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready) return false;
        if (await _socket.SendAsync(ClientFrame.CredentialCancel(requestId),
                cancellationToken) != SendOutcome.Sent) return false;
        // Unlike submit, a cancel is reflected locally as soon as the frame is sent.
        SettleCredential(requestId, CredentialStatus.Cancelled);
        return true;
    }

    void HandleCredentialResolved(ServerEvent serverEvent) =>
        SettleCredential(serverEvent.RequestId,
            CredentialCard.ParseStatus(serverEvent.Status));

    /// <summary>
    /// Every agent's messages are scanned, since the same request id may be settled in more than
    /// one conversation. An empty id is ignored.
    /// </summary>
    void SettleCredential(string requestId, CredentialStatus status)
    {
        if (string.IsNullOrEmpty(requestId)) return;
        var changed = new List<string>();
        lock (_gate)
            foreach (var (agentId, state) in _agents)
            {
                if (!CredentialCards.Settle(state.Messages, requestId, status))
                    continue;
                // Each changed agent is marked dirty, then notified and persisted after the lock
                // is released.
                state.Dirty = true;
                changed.Add(agentId);
            }
        foreach (var agentId in changed)
        {
            Raise(MessagesChanged, agentId);
            Persist(agentId);
        }
    }

    void HandleQuestionCard(ServerEvent serverEvent)
    {
        if (serverEvent.QuestionCards.Count == 0) return;
        // The event's agent id takes precedence, and the first card's agent id is the fallback.
        // Without either, the cards are dropped.
        var agentId = serverEvent.AgentId ?? serverEvent.QuestionCards[0].AgentId;
        if (string.IsNullOrEmpty(agentId)) return;
        var changed = false;
        lock (_gate)
        {
            var state = Ensure(agentId);
            foreach (var card in serverEvent.QuestionCards)
            {
                // Cards without an id cannot be matched later, so they are skipped.
                if (string.IsNullOrEmpty(card.Id)) continue;
                var index = state.Messages.FindIndex(message => message.Id == card.Id);
                if (index >= 0)
                {
                    // 已回答/取消的实例是用户本地的终态，别被迟到的 pending
                    // 推送覆盖——AnswerFrame 镜像合并要读那张真实的已回答卡
                    // 取答案。
                    if (state.Messages[index].Question is not { } existing ||
                        existing.Status != QuestionStatus.Pending) continue;
                    // A still-pending existing card is refreshed in place with the card's JSON
                    // rather than duplicated.
                    state.Messages[index].Text = card.ToJson();
                }
                else state.Messages.Add(new ChatMessage
                {
                    Id = card.Id, Role = MessageRole.System,
                    Text = card.ToJson(), Timestamp = DateTimeOffset.UtcNow,
                    Style = ChatMessageStyle.Question, Kind = "question",
                    SenderAgentId = string.IsNullOrEmpty(card.AgentId) ? agentId : card.AgentId
                });
                // Both in-place updates and additions count as changes, and only one notification
                // and persist follow for the whole batch.
                changed = true;
            }
            if (changed) state.Dirty = true;
        }
        if (changed)
        {
            Raise(MessagesChanged, agentId);
            Persist(agentId);
        }
    }

    void HandleQuestionResolved(ServerEvent serverEvent) =>
        SettleQuestion(serverEvent.QuestionId,
            QuestionCard.ParseStatus(serverEvent.Status));

    /// <summary>
    /// Works like SettleCredential: every agent is scanned, an empty id is ignored, and answers
    /// pass through only for the Answered path.
    /// </summary>
    void SettleQuestion(string questionId, QuestionStatus status,
        IReadOnlyList<string>? answers = null)
    {
        if (string.IsNullOrEmpty(questionId)) return;
        var changed = new List<string>();
        lock (_gate)
            foreach (var (agentId, state) in _agents)
            {
                if (!QuestionCards.Settle(state.Messages, questionId, status, answers))
                    continue;
                state.Dirty = true;
                changed.Add(agentId);
            }
        foreach (var agentId in changed)
        {
            Raise(MessagesChanged, agentId);
            Persist(agentId);
        }
    }

    // ---------- 群 ----------

    public async Task<bool> RefreshGroupsAsync(CancellationToken cancellationToken = default)
    {
        // Returns false without sending unless Phase is Ready.
        var sent = Phase == ConnectionPhase.Ready &&
            await _socket.SendAsync(ClientFrame.Groups(), cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    public async Task<bool> RefreshCapabilitiesAsync(
        CancellationToken cancellationToken = default)
    {
        // Also requires the server to support the capability catalog.
        var sent = Phase == ConnectionPhase.Ready && SupportsCapabilityCatalog &&
            await _socket.SendAsync(ClientFrame.Capabilities(), cancellationToken) ==
                SendOutcome.Sent;
        return sent;
    }

    public async Task<bool> InstallCapabilityAsync(string key, bool enabled = true,
        IReadOnlyDictionary<string, string>? inputs = null, bool deferInputs = false,
        CancellationToken cancellationToken = default)
    {
        // An empty key is rejected before any frame is built.
        var sent = Phase == ConnectionPhase.Ready && key.Length > 0 &&
            await _socket.SendAsync(
                ClientFrame.CapabilitySet(key, enabled, inputs, deferInputs),
                cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>
    /// 公共能力目录：跟手上那份对版本（手上没有就走首次）。force
    /// 不带版本。
    /// </summary>
    public async Task<bool> RefreshPublicCatalogAsync(bool force = false,
        CancellationToken cancellationToken = default)
    {
        // Each early exit here emits a diagnostic naming the reason, so a missing catalog can be
        // traced.
        if (Phase != ConnectionPhase.Ready)
        {
            Raise(Diagnostic, $"公共目录：没发请求，连接还不是 Ready（{Phase}）");
            return false;
        }
        if (!SupportsPublicCatalog)
        {
            Raise(Diagnostic, "公共目录：没发请求，hello_ok 的能力位里没有 capability_public_catalog_v1");
            return false;
        }
        string version;
        int seq;
        lock (_gate)
        {
            // 有拉取在途就不重发。
            if (_publicCatalogLoading)
            {
                Raise(Diagnostic,
                    $"公共目录：已在拉（第 {_publicCatalogRequestSeq} 次请求），不重发");
                // A request already in flight is reported as success so callers do not treat it as
                // an error.
                return true;
            }
            // Without force, a catalog that is not stale needs no request, and this still returns
            // true.
            if (!force && !PublicCatalogStale) return true;
            // The loading flag, the cleared partial buffer, the progress timestamp and the new
            // sequence are all set in one locked step, so the watcher and reply handling see a
            // consistent start.
            _publicCatalogLoading = true;
            _publicCatalogIncoming = null;
            _publicCatalogProgressAt = Environment.TickCount64;
            seq = ++_publicCatalogRequestSeq;
            // A forced refresh sends an empty version. Otherwise it sends the version already
            // held.
            version = force ? string.Empty : _publicCatalogVersion;
        }
        // Listeners are told before the send, so the loading state is visible while the frame goes
        // out.
        Raise(PublicCatalogChanged);
        var sent = await _socket.SendAsync(
            ClientFrame.CapabilityCatalog(0, version),
            cancellationToken) == SendOutcome.Sent;
        if (!sent)
        {
            // 打了标却没发出去：不放开的话抽屉永久卡在加载态。
            lock (_gate) _publicCatalogLoading = false;
            Raise(Diagnostic,
                $"公共目录：第 {seq} 次请求没发出去（socket 拒收），放开加载态");
            Raise(PublicCatalogChanged);
            return false;
        }
        Raise(Diagnostic,
            $"公共目录：第 {seq} 次请求已发（force={force} version={(version.Length == 0 ? "-" : version)}）");
        // The stall watcher is started without awaiting and is tied to this request's sequence.
        WatchPublicCatalogAsync(seq);
        return true;
    }

    /// <summary>
    /// 截止：超过预算没有进度、也没收完 → 放开加载态并报失败，别把
    /// 抽屉永久卡死。seq 判等防止把后续的新请求一起取消。
    /// </summary>
    async Task WatchPublicCatalogAsync(int seq)
    {
        // Wakes every PublicCatalogTimeout and gives up only when no progress has been recorded
        // for a full period. For example, with a 10 s timeout and progress at 8 s, the 10 s check
        // sees 2 s of quiet and loops, and the 20 s check sees 12 s and fails.
        while (true)
        {
            try { await Task.Delay(PublicCatalogTimeout); }
            catch (Exception) { return; }
            lock (_gate)
            {
                // The watcher stops quietly once loading ended or a newer request, or a reconnect,
                // bumped the sequence.
                if (!_publicCatalogLoading || _publicCatalogRequestSeq != seq) return;
                if (Environment.TickCount64 - _publicCatalogProgressAt <
                        PublicCatalogTimeout.TotalMilliseconds) continue;
                _publicCatalogLoading = false;
                _publicCatalogIncoming = null;
            }
            break;
        }
        // The failure is announced outside the lock: a diagnostic, a change notification, and
        // CapabilityFailed under "catalog".
        Raise(Diagnostic,
            $"公共目录：第 {seq} 次请求 {PublicCatalogTimeout.TotalSeconds:0} 秒没有回音，放开加载态并报失败");
        Raise(PublicCatalogChanged);
        Raise(CapabilityFailed, "catalog", null,
            "读取公共目录超时：网关没有回音");
    }

    /// <summary>
    /// 登录后读上次落盘的目录：手上没有目录才用。
    /// </summary>
    void LoadCachedPublicCatalog()
    {
        PublicCatalogSnapshot? snapshot;
        // A null store yields a null snapshot, which is reported the same way as an empty cache.
        // Read exceptions are reported and treated as no cache.
        try { snapshot = _catalogStore?.Load(); }
        catch (Exception exc)
        {
            Raise(Diagnostic, $"公共目录：本地缓存读失败，当没有（{exc.Message}）");
            return;
        }
        if (snapshot is null)
        {
            Raise(Diagnostic, "公共目录：本地没有缓存");
            return;
        }
        bool applied;
        lock (_gate)
        {
            // The cache is applied only when no catalog is held yet, so a catalog already received
            // from the gateway is never replaced by an older file.
            applied = _publicCatalog.Count == 0;
            if (applied)
            {
                // Cached items are overlaid with the current installation, request, input and auth
                // state before use.
                _publicCatalog = OverlayPublicCatalog(snapshot.Items,
                    _installations, _capabilityRequests, _installationInputs, _installationAuth);
                _publicCatalogVersion = snapshot.Version;
                // An existing version hint is kept, and the cached version fills it only when it
                // is empty.
                if (string.IsNullOrEmpty(_publicCatalogHint))
                    _publicCatalogHint = snapshot.Version;
            }
        }
        Raise(Diagnostic, applied
            ? $"公共目录：从本地缓存读入 {snapshot.Items.Count} 条（version={snapshot.Version}，存于 {snapshot.SavedAt:u}）"
            : "公共目录：本地缓存读到了，但手上已经有更新的一份，不用");
        if (applied)
        {
            Raise(PublicCatalogChanged);
            // After applying the cache, a refresh may follow if the catalog is judged stale.
            PrefetchPublicCatalog();
        }
    }

    void PersistPublicCatalog(PublicCatalogSnapshot snapshot)
    {
        // The store is captured once, and a null store means nothing is saved. The save runs on
        // the thread pool without awaiting, and failures only produce a diagnostic.
        var store = _catalogStore;
        if (store is null) return;
        // 线程池里落盘。
        _ = Task.Run(() =>
        {
            try
            {
                store.Save(snapshot);
                Raise(Diagnostic, $"公共目录：{snapshot.Items.Count} 条已写本地缓存（version={snapshot.Version}）");
            }
            catch (Exception exc)
            {
                Raise(Diagnostic, $"公共目录：写本地缓存失败（{exc.Message}）");
            }
        });
    }

    /// <summary>登录后用缓存校验：版本提示不一样就预取，相同就什么都不做。</summary>
    void PrefetchPublicCatalog()
    {
        // Skips prefetching without a cache store, a Ready connection or catalog support, and also
        // when a load is running or the catalog is not stale.
        if (_catalogStore is null || Phase != ConnectionPhase.Ready ||
            !SupportsPublicCatalog) return;
        lock (_gate) if (_publicCatalogLoading || !PublicCatalogStale) return;
        Raise(Diagnostic, "公共目录：登录后预取（版本提示跟手上那份不一样）");
        _ = RefreshPublicCatalogAsync();
    }

    public async Task<bool> SearchPublicCatalogAsync(string query,
        CancellationToken cancellationToken = default)
    {
        // A null or whitespace query becomes empty and sends nothing.
        var term = query?.Trim() ?? string.Empty;
        if (term.Length == 0 || Phase != ConnectionPhase.Ready ||
            !SupportsCapabilitySearch) return false;
        var sent = await _socket.SendAsync(
                ClientFrame.CapabilitySearch(term, 60), cancellationToken) ==
            SendOutcome.Sent;
        return sent;
    }

    void ApplyPublicSearchResult(ServerEvent serverEvent)
    {
        var term = serverEvent.PublicSearchQuery ?? string.Empty;
        IReadOnlyList<PublicCapabilityItem> overlaid;
        lock (_gate)
        {
            // Returned items whose keys are not in the catalog are remembered as search extras. A
            // later result with the same key overwrites the earlier one.
            var catalogKeys = new HashSet<string>(
                _publicCatalog.Select(item => item.Key), StringComparer.Ordinal);
            foreach (var item in serverEvent.PublicCatalog)
                if (!catalogKeys.Contains(item.Key))
                    _publicSearchExtras[item.Key] = item;
            // The items handed to listeners are overlaid with installation state, and the total
            // falls back to the returned count when the server gives none.
            overlaid = OverlayPublicCatalog(serverEvent.PublicCatalog,
                _installations, _capabilityRequests,
                _installationInputs, _installationAuth);
        }
        Raise(Diagnostic,
            $"公共目录：搜「{term}」网关回 {overlaid.Count} 条（整目录命中 {serverEvent.PublicSearchTotal ?? overlaid.Count}）");
        Raise(PublicSearchResults, term, overlaid,
            serverEvent.PublicSearchTotal ?? overlaid.Count);
    }

    /// <summary>
    /// 目录刷新后把既有搜索结果也做状态覆盖。
    /// </summary>
    void OverlaySearchExtras()
    {
        // Recomputes the overlay for every stored extra and writes each result back under its key.
        var overlaid = OverlayPublicCatalog(_publicSearchExtras.Values.ToList(),
            _installations, _capabilityRequests,
            _installationInputs, _installationAuth);
        foreach (var item in overlaid) _publicSearchExtras[item.Key] = item;
    }

    public IReadOnlyList<PublicCapabilityItem> PublicSearchExtras
    {
        // Returns a copy taken under the lock, so callers can iterate without holding _gate.
        get { lock (_gate) return _publicSearchExtras.Values.ToList(); }
    }

    /// <summary>
    /// 重连后丢掉上一条连接上没回完的目录请求。
    /// </summary>
    void DropPublicCatalogInFlight()
    {
        bool wasLoading;
        lock (_gate)
        {
            // Notifications fire only if a request was actually loading. The sequence bump still
            // happens either way.
            wasLoading = _publicCatalogLoading;
            _publicCatalogLoading = false;
            _publicCatalogIncoming = null;
            _publicCatalogRequestSeq++;   // 让在途的截止看门人自行退出
        }
        if (wasLoading)
        {
            Raise(Diagnostic, "公共目录：重连了，丢掉上一条连接上没回完的请求");
            Raise(PublicCatalogChanged);
        }
    }

    public async Task<bool> ClearCapabilityCredentialsAsync(string key,
        CancellationToken cancellationToken = default)
    {
        // Sends the same capability_set frame as an install with inputs null and deferInputs
        // false, but with the trailing flag set to true.
        var sent = Phase == ConnectionPhase.Ready && key.Length > 0 &&
            await _socket.SendAsync(ClientFrame.CapabilitySet(key, true, null, false, true),
                cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    public async Task<bool> RemoveCapabilityAsync(string key,
        CancellationToken cancellationToken = default)
    {
        var sent = Phase == ConnectionPhase.Ready && key.Length > 0 &&
            await _socket.SendAsync(ClientFrame.CapabilityRemove(key), cancellationToken) ==
                SendOutcome.Sent;
        return sent;
    }

    // ---------- 模型控制 ----------

    public async Task<bool> RequestModelOptionsAsync(string agentId,
        CancellationToken cancellationToken = default) =>
        await _socket.SendAsync(ClientFrame.ModelOptions(agentId), cancellationToken) == SendOutcome.Sent;

    public async Task<bool> RequestAccountModelOptionsAsync(
        CancellationToken cancellationToken = default)
    {
        // Requires the model_control_v1 capability. The awaiting flag is set under the lock before
        // the frame goes out.
        if (!Supports("model_control_v1")) return false;
        lock (_gate) _awaitingAccountModels = true;
        return await _socket.SendAsync(ClientFrame.AccountModelOptions(),
            cancellationToken) == SendOutcome.Sent;
    }
    /// <summary>
    /// Feature flags derived from the server's advertised capability names.
    /// </summary>
    public bool SupportsWorkspaceScreen => Supports("agent_workspace_v1");
    public bool SupportsDeviceList => Supports("devices_v1");
    public bool SupportsDeviceAgentShare => Supports("device_agent_share_v1");
}
