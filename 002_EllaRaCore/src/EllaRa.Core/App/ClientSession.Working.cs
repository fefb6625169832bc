/*
 * Keeps the session's gateway-driven state behind the single `_gate` lock: the paged public
 * catalog, each agent's working, busy and idle status, session start and restore, focusing an
 * agent, and history paging and polling. Most methods change state inside the lock, record what to
 * send or raise, and only send frames or raise events after the lock is released. Busy is derived
 * from two signals: a working heartbeat that expires after a TTL, or a streaming message that no
 * effective idle mark overrides. History requests all go through `RequestHistoryAsync`, called
 * from `FocusAsync`, `LoadOlderAsync` and a polling loop that is started once.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Chat;

namespace EllaRa.Core.App;

/// Holds the gateway socket and the chat window. Lifecycle follows the user session, never a window.
public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    /// <summary>
    /// Builds up catalog pages in `_publicCatalogIncoming` until a page has no further offset, then
    /// overlays local installation state and publishes the result. Example: a page at offset 0 with
    /// 50 items and next=50 leaves 50 items buffered and requests offset 50; a page at offset 50
    /// with no next publishes all 100.
    /// </summary>
    private void ApplyPublicCatalogPage(ServerEvent serverEvent)
    {
        // These locals are filled under the lock so that persistence, the follow-up request and
        // the events can happen after it is released.
        byte[]? nextRequest = null;
        bool updated = false;
        PublicCatalogSnapshot? snapshot = null;
        string line;
        using (_gate.EnterScope())
        {
            // The progress timestamp advances on every page, including an unchanged reply.
            _publicCatalogProgressAt = Environment.TickCount64;
            // On an unchanged reply any partial buffer is dropped and the existing
            // `_publicCatalog` stays in use. The version is kept as the hint only when the gateway
            // sends one.
            if (serverEvent.PublicCatalogUnchanged)
            {
                _publicCatalogIncoming = null;
                _publicCatalogLoading = false;
                if (!string.IsNullOrEmpty(serverEvent.PublicCatalogVersion))
                    _publicCatalogHint = serverEvent.PublicCatalogVersion!;
                updated = true;
                line = $"公共目录：网关说没变（version={serverEvent.PublicCatalogVersion ?? "-"}），手上 {_publicCatalog.Count} 条照用";
            }
            else
            {
                int offset = serverEvent.PublicCatalogOffset ?? 0;
                // A page at offset 0 restarts the buffer. A nonzero-offset page that arrives with
                // no buffer also starts a fresh one, and that buffer holds only that page.
                if (offset == 0 || _publicCatalogIncoming is null)
                    _publicCatalogIncoming = new List<PublicCapabilityItem>();
                _publicCatalogIncoming.AddRange(serverEvent.PublicCatalog);
                // `next` must be strictly greater than the current offset. A missing, equal or
                // lower value ends paging, so a reply that repeats its own offset cannot cause an
                // endless request loop.
                if (serverEvent.PublicCatalogNext is int next && next > offset)
                {
                    nextRequest = ClientFrame.CapabilityCatalog(next);
                    line = $"公共目录：收到第 {offset} 起 {serverEvent.PublicCatalog.Count} 条，共 {serverEvent.PublicCatalogTotal ?? 0}，接着要 {next}";
                }
                else
                {
                    _publicCatalog = OverlayPublicCatalog(
                        _publicCatalogIncoming, _installations, _capabilityRequests, _installationInputs, _installationAuth);
                    _publicCatalogVersion = serverEvent.PublicCatalogVersion ?? string.Empty;
                    _publicCatalogHint = _publicCatalogVersion;
                    _publicCatalogIncoming = null;
                    _publicCatalogLoading = false;
                    updated = true;
                    // A snapshot is made only when a store exists and the catalog is non-empty, so
                    // an empty result never overwrites a persisted catalog.
                    snapshot = _catalogStore is not null && _publicCatalog.Count > 0
                        ? new PublicCatalogSnapshot(_publicCatalogVersion, _publicCatalog, _clock())
                        : null;
                    line = $"公共目录：拉齐 {_publicCatalog.Count} 条（version={_publicCatalogVersion}"
                        + (serverEvent.PublicCatalogLite
                            ? $"，精简版，整份 {serverEvent.PublicCatalogFullTotal ?? 0} 条在网关"
                            : string.Empty)
                        + "）";
                }
            }
        }

        Raise(Diagnostic, line);
        if (snapshot is not null) PersistPublicCatalog(snapshot);
        // The next page request is fire-and-forget; its send result is not observed.
        if (nextRequest is not null) _ = _socket.SendAsync(nextRequest, CancellationToken.None);
        // Only an unchanged reply or a final page raises `PublicCatalogChanged`; intermediate
        // pages do not.
        if (updated) Raise(PublicCatalogChanged);
    }

    /// <summary>
    /// Reports only the heartbeat signal; a streaming message alone does not count here. An empty
    /// id yields false.
    /// </summary>
    public bool IsAgentWorking(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return false;
        using (_gate.EnterScope())
            return WorkingLocked(agentId);
    }

    /// OR of the two signals: a live working heartbeat, or a message still streaming that no idle mark overrides.
    public bool IsAgentBusy(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return false;
        using (_gate.EnterScope())
            return BusyLocked(agentId);
    }

    /// <summary>
    /// Returns true while the last heartbeat is younger than the agent's TTL. An expired entry is
    /// removed right here, together with its runless flag, so even a read changes state and must
    /// hold `_gate`.
    /// </summary>
    private bool WorkingLocked(string agentId)
    {
        if (!_workingSince.TryGetValue(agentId, out var since)) return false;
        if (_clock() - since >= TtlOf(agentId))
        {
            _workingSince.Remove(agentId);
            _runlessWorking.Remove(agentId);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Agents marked runless use `RunlessWorkingTtl`; all other agents use `WorkingStatusTtl`.
    /// </summary>
    private TimeSpan TtlOf(string agentId)
        => _runlessWorking.Contains(agentId) ? RunlessWorkingTtl : WorkingStatusTtl;

    // gate: 调用方必须已持有 _gate（这里用 Locked 后缀标注）。
    private bool BusyLocked(string agentId)
    {
        // A live heartbeat decides on its own. Otherwise the agent needs known state, no effective
        // idle mark, and at least one message still streaming.
        if (WorkingLocked(agentId)) return true;
        return _agents.TryGetValue(agentId, out var state) && !IdleMarkEffectiveLocked(agentId, state)
            && state.Messages.Any(message => message.IsStreaming);
    }

    /// The idle mark never cancels a turn that streamed a delta within the grace period.
    private bool IdleMarkEffectiveLocked(string agentId, AgentState state)
        => _idleAgents.Contains(agentId) && (state.LastDeltaAt == DateTimeOffset.MinValue ||
            _clock() - state.LastDeltaAt >= IdleAfterDeltaGrace);

    /// <summary>
    /// Filters by the same TTL rule as `WorkingLocked` but leaves expired entries in place; they
    /// are pruned on the next `WorkingLocked` call.
    /// </summary>
    public IReadOnlyList<string> WorkingAgents()
    {
        DateTimeOffset now;
        using (_gate.EnterScope())
        {
            now = _clock();
            return _workingSince.Where(pair => now - pair.Value < TtlOf(pair.Key)).Select(pair => pair.Key).ToList();
        }
    }

    /// Preview only: marks the agent working without a real heartbeat.
    public void AssumeWorkingForPreview(string agentId)
        => SetWorking(agentId, true);

    public ConversationWork? WorkOf(string rowId)
    {
        if (string.IsNullOrEmpty(rowId)) return null;
        using (_gate.EnterScope())
            return _work.TryGetValue(rowId, out var work) ? work : null;
    }

    /// Preview only, same as AssumeWorkingForPreview: forces the row's work display.
    public void AssumeWorkForPreview(string rowId, string phase, string label, string? peerName = null)
        => ApplyWork(rowId, phase, label, peerName, null, null, null, null);

    /// <summary>
    /// Compares Busy before and after the change, so an event fires when an entry appears or
    /// disappears, when an idle mark is cleared, or when Busy flips. Refreshing an existing
    /// heartbeat with no other effect raises nothing.
    /// </summary>
    private void SetWorking(string agentId, bool working, bool runless = false)
    {
        bool changed;
        using (_gate.EnterScope())
        {
            var before = BusyLocked(agentId);
            if (working)
            {
                // A heartbeat with a run clears the runless flag. A runless heartbeat sets it only
                // when the agent is not already working, so an agent working under a run keeps the
                // normal TTL.
                if (!runless) _runlessWorking.Remove(agentId);
                else if (!WorkingLocked(agentId)) _runlessWorking.Add(agentId);
                changed = !_workingSince.ContainsKey(agentId);
                // Every heartbeat restamps the start time, which extends the TTL window from now.
                _workingSince[agentId] = _clock();
                // A working heartbeat cancels any idle mark.
                changed |= _idleAgents.Remove(agentId);
            }
            else
            {
                // Turning working off leaves any idle mark untouched.
                changed = _workingSince.Remove(agentId);
                _runlessWorking.Remove(agentId);
            }
            changed |= BusyLocked(agentId) != before; // every exit reports the real Busy transition
        }
        if (changed) Raise(SessionStatusChanged, agentId);
    }

    /// <summary>
    /// Applies two grace rules to an idle frame. Within `LocalSendGrace` of a local send the frame
    /// is ignored entirely. Within `IdleAfterDeltaGrace` of the last delta the mark is recorded but
    /// does not take effect until the grace runs out.
    /// </summary>
    private void ApplyIdleStatus(string agentId)
    {
        bool changed;
        using (_gate.EnterScope())
        {
            if (_agents.TryGetValue(agentId, out var sendState)
                && sendState.LastSendAt != DateTimeOffset.MinValue
                && _clock() - sendState.LastSendAt < LocalSendGrace)
            {
                Raise(Diagnostic, $"网关说 {agentId} 闲着，但用户刚发出去的那一轮还在途，这一帧 idle 不听");
                // Returning here leaves the heartbeat, the idle set and the events untouched.
                return;
            }
            var before = BusyLocked(agentId);
            _workingSince.Remove(agentId);
            _runlessWorking.Remove(agentId);
            // The mark is added even inside the delta grace; `IdleMarkEffectiveLocked` decides
            // when it starts to count.
            _idleAgents.Add(agentId);
            changed = BusyLocked(agentId) != before;
            if (_agents.TryGetValue(agentId, out var deltaState)
                && deltaState.LastDeltaAt != DateTimeOffset.MinValue
                && _clock() - deltaState.LastDeltaAt < IdleAfterDeltaGrace)
            {
                // Example: with a 10-second grace and the last delta 3 seconds ago, remaining is 7
                // seconds, so the recheck runs after about 7.05 seconds.
                var remaining = IdleAfterDeltaGrace - (_clock() - deltaState.LastDeltaAt);
                Raise(Diagnostic, $"网关说 {agentId} 闲着，但它 {(_clock() - deltaState.LastDeltaAt).TotalSeconds:F0} 秒前还在吐字，这一帧 idle 先记着，{remaining.TotalSeconds:F0} 秒内再没动静才灭灯");
                // Recheck once the grace runs out, or the spinner would stay until the next unrelated event.
                _ = ReevaluateIdleLaterAsync(agentId, remaining);
            }
        }
        if (changed) Raise(SessionStatusChanged, agentId);
    }

    /// <summary>
    /// Waits 50 ms beyond the remaining grace so the clock is surely past it. It then raises a
    /// status change only if the idle mark is now in effect; if a newer delta or heartbeat has
    /// removed or overridden the mark, nothing is raised.
    /// </summary>
    private async Task ReevaluateIdleLaterAsync(string agentId, TimeSpan after)
    {
        try { await _delay(after + TimeSpan.FromMilliseconds(50), CancellationToken.None).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        bool busy;
        using (_gate.EnterScope())
            busy = _agents.TryGetValue(agentId, out var state) && IdleMarkEffectiveLocked(agentId, state);
        if (busy) Raise(SessionStatusChanged, agentId);
    }

    /// <summary>
    /// Removes the idle mark and raises only when Busy actually flips as a result.
    /// </summary>
    private void ClearIdleMark(string agentId)
    {
        bool changed;
        using (_gate.EnterScope())
        {
            var before = BusyLocked(agentId);
            if (!_idleAgents.Remove(agentId)) return; // only a real transition raises
            changed = BusyLocked(agentId) != before;
        }
        if (changed) Raise(SessionStatusChanged, agentId);
    }

    public IReadOnlyList<ModelOption> AccountModelOptions
    {
        // Returns the stored list reference as it is held under the lock; no copy is made here.
        get { using (_gate.EnterScope()) return _accountModelOptions; }
    }

    public string? NewAgentDefaultModel
    {
        get { using (_gate.EnterScope()) return _newAgentDefaultModel; }
    }

    /// True for an account-scoped model catalog, or, while one is awaited, a catalog that names no agent.
    public static bool IsAccountModelOptions(ServerEvent serverEvent, bool awaiting = false)
        => serverEvent.Type == "model_options"
           && (string.Equals(serverEvent.Scope, "account", StringComparison.Ordinal)
               || (awaiting && string.IsNullOrEmpty(serverEvent.AgentId)));

    /// <summary>
    /// Returns a fresh copy of the list, or an empty list for an unknown agent.
    /// </summary>
    public IReadOnlyList<ModelOption> ModelOptions(string agentId)
    {
        using (_gate.EnterScope())
            return _modelOptions.TryGetValue(agentId, out var options) ? options.ToList() : new List<ModelOption>();
    }
    public string? CurrentAgentId
    {
        get { using (_gate.EnterScope()) return _currentAgentId; }
    }
    public IReadOnlyList<ChatMessage> Messages => MessagesOf(CurrentAgentId);

    /// <summary>
    /// Hands out clones of the messages, so callers do not hold the stored instances. A null id
    /// yields an empty array.
    /// </summary>
    public IReadOnlyList<ChatMessage> MessagesOf(string agentId)
    {
        if (agentId is null) return Array.Empty<ChatMessage>();
        using (_gate.EnterScope())
            return _agents.TryGetValue(agentId, out var state)
                ? state.Messages.Select(m => m.Clone()).ToList()
                : new List<ChatMessage>();
    }

    /// Test-only: overrides the history page size; zero keeps the normal limit.
    public static int TestHistoryPage { get; set; }

    /// How much of the open agent the UI may render right now.
    public int VisibleMessageLimit
    {
        get
        {
            // `CurrentAgentId` takes the lock on its own, so it is read before this block enters
            // `_gate`.
            var agentId = CurrentAgentId;
            lock (_gate)
            {
                // The test override grows by one page per older page loaded. Example:
                // `TestHistoryPage`=20 with 2 older pages loaded gives 20*(2+1)=60.
                if (TestHistoryPage > 0)
                {
                    var pages = agentId is not null && _agents.TryGetValue(agentId, out var paged)
                        ? paged.OlderPagesLoaded : 0;
                    return TestHistoryPage * (pages + 1);
                }
                // Outside tests, the limit comes from `ChatReducer.VisibleLimit` for the number of
                // older pages loaded (0 for an unknown agent).
                return ChatReducer.VisibleLimit(agentId is not null && _agents.TryGetValue(agentId, out var state)
                    ? state.OlderPagesLoaded : 0);
            }
        }
    }

    public bool IsLoadingOlder
    {
        get
        {
            var agentId = CurrentAgentId;
            if (agentId is null) return false;
            lock (_gate)
                return _agents.TryGetValue(agentId, out var state) && state.HistoryInFlight && state.LoadingOlder;
        }
    }

    /// Host goes invisible: stop issuing history frames until it answers again.
    public void SetHistoryPaused(bool paused)
    {
        // The polling loop skips history requests while this flag is set.
        using (_gate.EnterScope()) _historyPaused = paused;
    }

    /// Relay turns between agents stay out of the transcript: a user/inbound row carrying a recorded relay opens a
    /// withheld run, reply frames stay hidden while it lasts or while the agent is a pending group relay target, and a
    /// plain user/inbound row ends it.
    private bool ShouldHidePrivateRelay(AgentState state, string agentId, ServerEvent serverEvent)
    {
        // Besides answering, this method updates `state.IgnoreRelayRun`, so calling it changes
        // what later frames return.
        switch (serverEvent.Type)
        {
            case "history":
                return false; // a cached run that lost its user row must never open a new withhold
            // A user or inbound row carrying a recorded relay opens the withheld run and is hidden
            // itself.
            case "user" or "inbound" when GroupChat.IsRecordedRelay(serverEvent.Text):
                state.IgnoreRelayRun = true;
                return true;
            // A plain user or inbound row closes any withheld run and is shown.
            case "user" or "inbound":
                state.IgnoreRelayRun = false;
                return false;
            // Reply-type frames fall through to the withhold check below; any other type is always
            // shown.
            case "accepted" or "delta" or "final" or "reply" or "error" or "assistant" or "aborted" or "message":
                break;
            default:
                return false;
        }
        if (state.IgnoreRelayRun || IsGroupRelayTarget(agentId))
        {
            // The flag is set even when only the pending group target matched, so the run stays
            // hidden after that relay clears, until a plain user or inbound row arrives.
            state.IgnoreRelayRun = true;
            return true;
        }
        return false;
    }

    private bool IsGroupRelayTarget(string agentId)
    {
        // Only pending relays with a group id count, and agent ids are compared
        // case-insensitively.
        foreach (var pending in _pendingRelays.Values)
            if (pending.GroupId is not null && string.Equals(pending.TargetAgentId, agentId, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    public bool CanLoadOlder(string agentId)
    {
        if (agentId is null) return false;
        lock (_gate)
            return _agents.TryGetValue(agentId, out var state) && state.HasMore && !state.HistoryInFlight;
    }

    /// <summary>
    /// Loads the stored session and adopts it, but does not start the socket, unlike `Start`. A
    /// missing session or an invalid token returns null and leaves state unchanged.
    /// </summary>
    public SessionSnapshot? TryRestore()
    {
        var restored = _store.LoadSession();
        if (restored is null || !TokenRules.IsValid(restored.Token)) return null;
        lock (_gate)
        {
            // A different identity starts its event sequence over; the same identity keeps it.
            if (_session is null || _session.User?.Id != restored.User?.Id || _session.Client != restored.Client)
                _stateEventSeq.Clear();
            _session = restored;
            RestoreReads(restored);
            RestoreDeletes(restored);
            _roster = restored.Agents.ToList();
            // Clearing `_handshaked` makes the restored session wait for a new handshake.
            _handshaked = false;
        }
        Raise(AgentsChanged);
        HydrateServerGroups();
        return restored;
    }

    /// <summary>
    /// The session is persisted only after the socket has been started with it.
    /// </summary>
    public void Start(DesktopLoginSuccess login)
    {
        var snapshot = SessionSnapshot.From(login);
        Start(snapshot);
        PersistCurrentSession();
    }

    public void Start(SessionSnapshot snapshot)
    {
        lock (_gate)
        {
            // This follows the same identity rule as `TryRestore`: a different user or endpoint
            // clears the event sequence.
            if (_session is null || _session.User?.Id != snapshot.User?.Id || _session.Client != snapshot.Client)
                _stateEventSeq.Clear();
            _session = snapshot;
            RestoreReads(snapshot);
            RestoreDeletes(snapshot);
            _roster = snapshot.Agents.ToList();
        }
        // Cached rosters are hydrated before `AgentsChanged`, so listeners see cached messages.
        HydrateRosterCaches();
        Raise(AgentsChanged);
        HydrateServerGroups();
        // The cursor is set before `Start`, so the connection resumes from the snapshot's event
        // sequence.
        _socket.EventCursor = snapshot.EventSeq;
        _socket.Start(snapshot.Client, snapshot.Token!, snapshot.DeviceId, AppPaths.Profile.DeviceName(Environment.MachineName));
    }

    /// Adopt a fresh single-use desktop pair without changing the visible window.
    public async Task<bool> AdoptRefreshedDesktopTokenAsync(string token, string? deviceId)
    {
        // An invalid token, or no active session, leaves the current connection untouched and
        // returns false.
        if (!TokenRules.IsValid(token)) return false;
        ClientEndpoint endpoint;
        string id;
        lock (_gate)
        {
            if (_session is null) return false;
            // A blank device id keeps the current one.
            id = string.IsNullOrWhiteSpace(deviceId) ? _session.DeviceId : deviceId;
            _session = _session with { Token = token, DeviceId = id };
            endpoint = _session.Client;
        }
        // The new token is persisted before the reconnect, so a failure during the reconnect still
        // leaves the fresh pair stored.
        PersistCurrentSession();
        await _socket.StopAsync();
        _socket.Start(endpoint, token, id, AppPaths.Profile.DeviceName(Environment.MachineName));
        return true;
    }

    /// <summary>
    /// Order matters: set focus, prepare state, load the cache once, raise `MessagesChanged` so
    /// cached rows show immediately, then send the focus frame, flush queued sends, and request
    /// history from offset 0.
    /// </summary>
    public async Task FocusAsync(string agentId, CancellationToken cancellationToken = default)
    {
        AgentState state;
        lock (_gate)
        {
            _currentAgentId = agentId;
            var recreated = _droppedAgents.Remove(agentId); // a disband was undone: same id, fresh conversation
            state = Ensure(agentId);
            // A disbanded agent that comes back under the same id gets its state reset instead of
            // showing the old conversation.
            if (recreated) ResetAgentState(state);
            if (!state.Loaded)
            {
                // `Loaded` is set before the store read, so only the first focus of an agent reads
                // the cache.
                state.Loaded = true;
                var cached = WithoutTestRows(_store.LoadAgent(agentId));
                if (cached is not null)
                {
                    // `HydrateFromCache` does nothing if roster hydration already ran, but the
                    // pending queue below is merged anyway. Items are deduplicated by id and have
                    // `LastAttemptAt` cleared, so they count as never attempted.
                    HydrateFromCache(state, cached);
                    // Queued-while-offline text must survive a restart, or the user double-sends on recovery.
                    state.Pending.AddRange(cached.Pending.Where(item => !state.Pending.Exists(known => known.Id == item.Id))
                        .Select(item => item with { LastAttemptAt = null }));
                }
            }
        }
        Raise(MessagesChanged, agentId);
        await _socket.SendAsync(ClientFrame.Focus(agentId), cancellationToken);
        // Queued sends are flushed before history is requested.
        await FlushOutboxAsync(agentId);
        await RequestHistoryAsync(agentId, 0, cancellationToken);
    }

    /// Host asks once per agent to adopt the snapshot as silent baseline; a repeat ask returns false.
    public bool TakeHistoryBaseline(string agentId)
    {
        lock (_gate)
        {
            // Returns true only once per baseline flag; the flag is cleared on the first call.
            if (!_agents.TryGetValue(agentId, out var state) || !state.HistoryBaseline) return false;
            state.HistoryBaseline = false;
            return true;
        }
    }

    private static void HydrateFromCache(AgentState state, AgentSnapshot? cached)
    {
        // The hydrated flag is set before the null check, so a failed or empty cache read is never
        // retried for this state.
        if (state.CacheHydrated) return;
        state.CacheHydrated = true;
        if (cached is null) return;
        // Only the first hydration may seed the state; rows already shown are merged, not replaced.
        var adopted = ChatReducer.AdoptCached(cached.Messages, state.Messages);
        state.Messages.Clear();
        state.Messages.AddRange(adopted);
        ChatReducer.RepairRunOrder(state.Messages);
        // A cached session-start row without a live sequence marks a torn capture: drop the sync cursor so the next
        // load starts from zero.
        if (state.HistorySessionId is null) state.HistorySessionId = cached.HistorySessionId;
        if (state.HistorySyncCursor is null) state.HistorySyncCursor = cached.HistorySyncCursor;
        if (state.Messages.Any(message => message.IsServerSessionStart && message.Sequence is null))
            state.HistorySyncCursor = null;
        // Forget keys found in the merged rows are added to `Forgotten`.
        state.Forgotten.UnionWith(ChatReducer.ForgetKeysFromCache(state.Messages));
    }

    /// <summary>
    /// Ids are collected under the lock and each cache is loaded outside it, one agent at a time.
    /// </summary>
    private void HydrateRosterCaches()
    {
        List<string> ids;
        lock (_gate)
            ids = _roster.Select(agent => agent.Id).Where(id => !_agents.TryGetValue(id, out var state) || !state.CacheHydrated).ToList();
        foreach (var id in ids) EnsureCacheHydrated(id, create: true);
    }

    /// <summary>
    /// Checks under the lock, reads the store without it, then rechecks the dropped set before
    /// hydrating, so an agent disbanded during the read is not recreated. A failed read becomes
    /// null, which still marks the agent hydrated. With `create` false, unknown agents are skipped.
    /// </summary>
    private void EnsureCacheHydrated(string agentId, bool create = true)
    {
        AgentSnapshot? cached;
        lock (_gate)
        {
            var hasState = _agents.TryGetValue(agentId, out var state);
            if (_droppedAgents.Contains(agentId) || (hasState && state!.CacheHydrated) || (!hasState && !create)) return;
        }
        try { cached = WithoutTestRows(_store.LoadAgent(agentId)); }
        catch (Exception) { cached = null; }
        lock (_gate)
        {
            if (!_droppedAgents.Contains(agentId)) HydrateFromCache(Ensure(agentId), cached);
        }
    }

    public void Unfocus()
    {
        lock (_gate) _currentAgentId = null; // the session keeps running with no window attached
    }

    /// <summary>
    /// Fires only if the same request is still in flight after `HistoryTimeout`. A newer request
    /// carries a different `HistorySequence`, so a stale timer leaves it alone.
    /// </summary>
    private async Task ExpireHistoryAsync(string agentId, int sequence)
    {
        try { await _delay(HistoryTimeout, CancellationToken.None); }
        catch (OperationCanceledException) { return; }
        lock (_gate)
        {
            if (!_agents.TryGetValue(agentId, out var state) || !state.HistoryInFlight || state.HistorySequence != sequence) return;
            // Only a timed-out sync request marks the sync as failed; a timed-out older-page
            // request does not.
            state.HistorySyncFailed |= !state.LoadingOlder;
            state.HistoryInFlight = false;
            state.LoadingOlder = false;
            state.HistorySettled = true;
        }
        Raise(Diagnostic, $"history 帧：agent={agentId} 等了 {HistoryTimeout.TotalSeconds:0} 秒没有回音，放开在途标记");
        Raise(MessagesChanged, agentId); // repaint: the request never settled
    }

    /// Keep history flowing while the gateway relays, even if no one is staring at the chat column.
    public void StartHistoryPolling()
    {
        CancellationToken token;
        lock (_gate)
        {
            // A second call while polling is active returns without starting another loop.
            if (_poll is not null) return;
            _poll = new CancellationTokenSource();
            token = _poll.Token;
        }
        _ = PollHistoryLoopAsync(token);
    }

    /// <summary>
    /// On each tick, decides under the lock whether the roster is due and whether the focused agent
    /// needs history, then sends outside the lock.
    /// </summary>
    private async Task PollHistoryLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await _delay(HistoryPollPolicy.Tick, token); }
            catch (OperationCanceledException) { break; }
            string? repairRun = null;
            string? agentId;
            bool rosterDue;
            lock (_gate)
            {
                var ready = Phase == ConnectionPhase.Ready;
                rosterDue = RosterRefreshPolicy.Due(ready, _clock() - _lastRosterAt);
                agentId = _currentAgentId;
                // Paused history, no focused agent, or an agent without state skips the history
                // request for this tick; the roster check still runs.
                if (_historyPaused || agentId is null || !_agents.TryGetValue(agentId, out var state)) { agentId = null; }
                else
                {
                    var due = HistoryPollPolicy.Due(ready, state.HistoryInFlight, SyncOf(agentId), _clock() - state.LastHistoryAt,
                        state.LastSendAt == DateTimeOffset.MinValue ? TimeSpan.MaxValue : _clock() - state.LastSendAt);
                    if (ready && !state.HistoryInFlight)
                    {
                        // A finished run with no words at all: drop the sync cursor and pull the full history once
                        // per run.
                        var run = HollowRunPolicy.Due(state.Messages, _clock(), state.RepairedRuns);
                        if (run is not null)
                        {
                            state.RepairedRuns.Add(run);
                            state.HistorySyncCursor = null;
                            // The run's fingerprint is removed from `Forgotten` so the refetched
                            // rows are not filtered out again.
                            state.Forgotten.Remove(ChatReducer.RunFingerprint(run));
                            repairRun = run;
                            due = true;
                        }
                    }
                    if (!due) agentId = null;
                }
            }
            try
            {
                if (rosterDue)
                {
                    await SendAgentsRequestAsync();
                }
                if (agentId is not null)
                {
                    if (repairRun is not null) Raise(Diagnostic, "这一轮只剩空气泡，丢掉增量游标重拉一整包：agent=" + agentId + " run_id=" + repairRun);
                    // `force` is set only for a repair, so that request is sent with the forced
                    // flag.
                    await RequestHistoryAsync(agentId, 0, token, force: repairRun is not null);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { }
            repairRun = null;
        }
    }

    public int? HistoryTotal(string? agentId)
    {
        if (agentId is null) return null;
        lock (_gate)
            return _agents.TryGetValue(agentId, out var state) ? state.TotalMessages : null;
    }

    public async Task<bool> LoadOlderAsync(CancellationToken cancellationToken = default)
    {
        var agentId = CurrentAgentId;
        if (agentId is null) return false;
        int offset;
        lock (_gate)
        {
            // Unlike `CanLoadOlder`, this creates state for an unseen agent before checking it.
            var state = Ensure(agentId);
            if (!state.HasMore || state.HistoryInFlight) return false;
            // Throttled: a request within `HistoryThrottle` of the last history request returns
            // false without sending.
            if (_clock() - state.LastHistoryAt < HistoryThrottle) return false;
            offset = state.NextOffset;
        }
        return await RequestHistoryAsync(agentId, offset, cancellationToken);
    }
}
