/*
 * Handles several client-to-server request families and keeps the client's cached copy of
 * server-pushed state for them: conversation read markers, agent sharing and colleague lookups,
 * multi-member group creation, collaboration spaces with their invites, a generic request/response
 * channel for the space API, and manual retry of failed chat turns. Outgoing requests are mostly
 * fire-and-forget frames, and callers get back only whether the socket accepted them. Replies
 * arrive later through server events, which are dispatched to the handlers here. Lists, counters
 * and pending waiters are shared with those handlers under the `_gate` lock, and most events are
 * raised after that lock is released.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App;

public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport
{
    /// <summary>
    /// Sends unsent read markers in batches of at most 250 and keeps going until nothing new is
    /// left. It returns true once a pass finds nothing to send. It returns false when the session
    /// stops being ready, the read-state feature is missing, the read generation changes, or three
    /// sends in a row fail. For example, 600 changed reads go out as 250, 250 and 100, and the
    /// fourth pass finds none and returns true.
    /// </summary>
    private async Task<bool> FlushReadsAsync(CancellationToken cancellationToken = default)
    {
        // The generation is captured before waiting, so a flush that started before a reconnect
        // gives up instead of sending stale state into the new connection.
        long generation;
        lock (_gate) { generation = _readGeneration; }

        // 发送方序列化：连接丢弃期间另一条路径不能跳到飞行中的上报前面；换代会作废等待者
        await _readDispatch.WaitAsync(cancellationToken);
        try
        {
            // A successful send resets the attempt counter, so the three-try budget applies only
            // to consecutive failures of the same pass.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                ConversationRead[] pending;
                var batch = new List<ConversationRead>();
                lock (_gate)
                {
                    // All of these are rechecked on every pass because the connection can drop or
                    // change while a send or a backoff delay is awaited.
                    if (generation != _readGeneration || _session is null || Phase != ConnectionPhase.Ready
                        || !_features.Contains("read_state_v1") || !_readsInitialized)
                    {
                        return false;
                    }
                    // A read counts as pending when no copy was sent for its conversation, or when
                    // the last sent copy differs from it by record equality.
                    pending = _pendingReads.Values
                        .Where(read => !_sentReads.TryGetValue(read.ConversationKey, out var last) || last != read)
                        .Take(250)
                        .ToArray();
                    foreach (var read in pending)
                    {
                        // When a conversation is marked unread but its read time is newer than the
                        // server's known read time, a copy with the mark cleared is queued first.
                        // The server then records the newer read position before the unread mark
                        // is applied again.
                        if (read.MarkedUnread && read.ReadMs > _serverReadMs.GetValueOrDefault(read.ConversationKey))
                        {
                            batch.Add(read with { MarkedUnread = false });
                        }
                        batch.Add(read);
                        // The read is recorded as sent before the send happens, so a concurrent
                        // pass does not pick it up again. A failed send undoes this below.
                        _sentReads[read.ConversationKey] = read;
                    }
                }
                if (pending.Length == 0) { return true; }
                var sentSuccessfully = false;
                try
                {
                    sentSuccessfully = await _socket.SendAsync(ClientFrame.ConversationRead(batch), cancellationToken) == SendOutcome.Sent;
                }
                finally
                {
                    // This also runs when SendAsync throws, so the optimistic records are rolled
                    // back before the exception leaves through the outer finally.
                    if (!sentSuccessfully)
                    {
                        lock (_gate)
                        {
                            if (generation == _readGeneration)
                            {
                                foreach (var read in pending)
                                {
                                    // Only entries still equal to what this pass wrote are
                                    // removed. A newer read recorded for the same conversation in
                                    // the meantime is kept.
                                    if (_sentReads.GetValueOrDefault(read.ConversationKey) == read)
                                    {
                                        _sentReads.Remove(read.ConversationKey);
                                    }
                                }
                            }
                        }
                    }
                }
                // Setting the counter to -1 makes the loop increment bring it back to 0 for the
                // next batch.
                if (sentSuccessfully) { attempt = -1; continue; }
                if (attempt >= 2) { break; }
                // Backoff grows with the attempt number: 250 ms after the first failure and 500 ms
                // after the second. The third failure breaks out without waiting.
                await _delay(TimeSpan.FromMilliseconds(250 * (attempt + 1)), cancellationToken);
            }
            return false;
        }
        finally
        {
            _readDispatch.Release();
        }
    }

    /// <summary>
    /// Because this is fixed at false, every agent-share request method below returns false or null
    /// before anything is sent.
    /// </summary>
    public bool SupportsAgentShares => false;

    /// <summary>`group_multi_v1` + `group_settings_v1` 同时存在才算多群：缺一就不能按多群契约设计。</summary>
    public bool SupportsGroupMulti => Supports("group_multi_v1") && SupportsGroupHumans;

    public event Action<AgentShareList>? AgentSharesReceived;
    public event Action<AgentShareNotice>? AgentShareNoticeReceived;
    public event Action<string>? AgentShareLeft;
    public event Action<string, string, string>? AgentShareFailed;
    public event Action<GroupJoinedNotice>? GroupJoinedReceived;

    public async Task<bool> RequestAgentSharesAsync(
        string agentId, CancellationToken cancellationToken = default)
    {
        // A blank agent id is refused here. The other share methods pass their ids through
        // unchecked.
        if (Phase != ConnectionPhase.Ready || !SupportsAgentShares || string.IsNullOrWhiteSpace(agentId)) { return false; }
        // Each share request carries its own prefix plus a 32-hex-digit GUID as its request id.
        // None of these methods keeps the id or waits for a reply; results come back through the
        // share events.
        return await _socket.SendAsync(ClientFrame.AgentShares(agentId, "as-" + Guid.NewGuid().ToString("N")), cancellationToken) == SendOutcome.Sent;
    }

    public async Task<bool> SetAgentShareAsync(
        string agentId, string userId, string role, CancellationToken cancellationToken = default)
    {
        // The role must be one that AgentShareRules accepts as a shared role, otherwise nothing is
        // sent.
        if (Phase != ConnectionPhase.Ready || !SupportsAgentShares || !AgentShareRules.IsSharedRole(role)) { return false; }
        return await _socket.SendAsync(
            ClientFrame.AgentShareSet(agentId, userId, role, "ass-" + Guid.NewGuid().ToString("N")), cancellationToken) == SendOutcome.Sent;
    }

    public async Task<bool> RemoveAgentShareAsync(
        string agentId, string userId, CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsAgentShares) { return false; }
        return await _socket.SendAsync(
            ClientFrame.AgentShareRemove(agentId, userId, "asr-" + Guid.NewGuid().ToString("N")), cancellationToken) == SendOutcome.Sent;
    }

    /// <summary>共享用户主动退出共享：只限自己，服务端据可见集校验。</summary>
    public async Task<bool> LeaveAgentShareAsync(string agentId, CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsAgentShares) { return false; }
        return await _socket.SendAsync(
            ClientFrame.AgentShareLeave(agentId, "asl-" + Guid.NewGuid().ToString("N")), cancellationToken) == SendOutcome.Sent;
    }

    /// <summary>
    /// Returns the colleague list from the next "colleagues" frame, or null when not ready, when
    /// the send is not accepted, or when `wait` elapses first. Cancelling the token finishes the
    /// delay task first, so it also yields null rather than throwing.
    /// </summary>
    public async Task<IReadOnlyList<WebDirectoryPerson>?> RequestColleaguesAsync(
        string agentId, TimeSpan wait, string? query = null, CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsAgentShares) { return null; }
        var waiter = new TaskCompletionSource<IReadOnlyList<WebDirectoryPerson>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // There is only one waiter slot. A newer call replaces an older one, and the older caller
        // then just runs out its timeout and gets null.
        _shareColleaguesWaiter = waiter;
        try
        {
            var send = await _socket.SendAsync(
                ClientFrame.Colleagues(agentId, query, "col-" + Guid.NewGuid().ToString("N")), cancellationToken);
            if (send != SendOutcome.Sent) { return null; }
            // 成功路径不再 Dispose 匿名 `Delay`：未发回复时定时器还活着，到点会回调一次空操作。
            return await Task.WhenAny(waiter.Task, Task.Delay(wait, cancellationToken)) == waiter.Task
                ? await waiter.Task
                : null;
        }
        finally
        {
            // The slot is cleared only if it still holds this call's waiter, so a newer concurrent
            // call keeps its own.
            if (ReferenceEquals(_shareColleaguesWaiter, waiter)) { _shareColleaguesWaiter = null; }
        }
    }

    /// <summary>
    /// 建只含这些人的群。返回 requestId（即临时会话 id），
    /// 服务端用 `group_joined` 回它。
    /// </summary>
    public async Task<string?> CreateMultiGroupAsync(
        string name, IEnumerable<string> members, IEnumerable<string>? userIds,
        string? requestId = null, CancellationToken cancellationToken = default)
    {
        // Blank entries are dropped and duplicates removed with ordinal comparison; for example
        // ["a", "a", " ", "b"] becomes ["a", "b"]. An empty result sends nothing and returns null.
        var unique = members.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.Ordinal).ToList();
        if (Phase != ConnectionPhase.Ready || !SupportsGroupMulti || unique.Count == 0) { return null; }
        // A caller-supplied request id is reused as is, so the caller can match the later
        // `group_joined` reply to its own placeholder.
        var id = string.IsNullOrEmpty(requestId) ? "gc-" + Guid.NewGuid().ToString("N") : requestId;
        var label = name.Trim();
        // The trimmed name is cut to its first 60 UTF-16 characters. The user ids are passed
        // through without filtering.
        var frame = ClientFrame.GroupCreateMulti(label.Length > 60 ? label[..60] : label, unique, userIds, id);
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent ? id : null;
    }

    /// <summary>
    /// Returns true when the event type belongs to sharing, colleagues or group joins, even if the
    /// expected payload is absent. For any other type it returns false.
    /// </summary>
    private bool HandleShareFrame(ServerEvent serverEvent)
    {
        switch (serverEvent.Type)
        {
            case "agent_shares":
                if (serverEvent.AgentShares is { } sharesList) { Raise(AgentSharesReceived, sharesList); }
                return true;
            case "agent_share_notice":
                if (serverEvent.ShareNotice is { } notice) { Raise(AgentShareNoticeReceived, notice); }
                // After a share notice or a share leave, the agent list is asked for again so the
                // client's roster reflects the change.
                SendAgentsRequestAsync();
                return true;
            case "agent_share_left":
                if (serverEvent.AgentId is { Length: > 0 } leftId) { Raise(AgentShareLeft, leftId); }
                SendAgentsRequestAsync(); // 在该人清单里把这只从「协助中」移走
                return true;
            case "agent_share_error":
                // The listener always receives a code, falling back to "error". The message is
                // taken from the known code text first, then the server's error text, then a fixed
                // fallback. The agent id may be null.
                Raise(AgentShareFailed, serverEvent.Code ?? "error",
                    AgentShareRules.CodeText(serverEvent.Code) ?? serverEvent.ErrorText ?? "共享没做成，稍后再试",
                    serverEvent.AgentId);
                return true;
            case "colleagues":
                {
                    var waiter = _shareColleaguesWaiter;
                    // TrySetResult lets a duplicate reply through harmlessly. A missing list
                    // completes the waiter with an empty array, not null.
                    if (waiter != null) { waiter.TrySetResult(serverEvent.Colleagues ?? Array.Empty<WebDirectoryPerson>()); }
                    return true;
                }
            case "group_joined":
                if (serverEvent.GroupJoined is { } joined) { Raise(GroupJoinedReceived, joined); }
                // The group list is refreshed without awaiting, so this handler returns at once.
                _ = RefreshGroupsAsync();
                return true;
            default:
                return false;
        }
    }

    /// <summary>共享空间 / 同事 / 邀请有变化时（全量快照、增量推送、邀请过期）触发。</summary>
    public event Action? SharedSpacesPushed;
    /// <summary>服务端会把 API 接口转发给新浏览器和客户端，能力必须继续按 feature 门控。</summary>
    public bool SupportsSpaceApi => Supports(SpaceApiFeature);

    /// <summary>
    /// Convenience overload that uses the default SpaceApiTimeout.
    /// </summary>
    public Task<SpaceApiResponse> SpaceApiAsync(
        string method, string path, IReadOnlyDictionary<string, string>? query = null,
        JsonNode? body = null, CancellationToken cancellationToken = default)
        => SpaceApiAsync(method, path, query, body, SpaceApiTimeout, cancellationToken);

    /// <summary>
    /// Sends one space API call and waits for the matching reply by request id. Failures before a
    /// reply (feature missing, send not accepted, timeout) become failed responses with status 0.
    /// Only cancelling the caller's token throws.
    /// </summary>
    public async Task<SpaceApiResponse> SpaceApiAsync(
        string method, string path, IReadOnlyDictionary<string, string>? query,
        JsonNode? body, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        if (!Supports(SpaceApiFeature))
        {
            return SpaceApiResponse.Fail("当前网关还不支持协作空间新接口，请稍后再试", 0);
        }
        // The request id is "spapi-" followed by the first 16 hex digits of a GUID.
        var requestId = "spapi-" + Guid.NewGuid().ToString("N")[..16];
        var waiter = new TaskCompletionSource<SpaceApiResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so a reply that arrives faster than SendAsync
        // returns can still find it.
        lock (_gate) { _spaceApiPending[requestId] = waiter; }
        try
        {
            var outcome = await _socket.SendAsync(ClientFrame.SpaceApi(requestId, method, path, query, body), cancellationToken)
                .ConfigureAwait(false);
            if (outcome != SendOutcome.Sent)
            {
                return SpaceApiResponse.Fail("网络未连接，请稍后再试", 0);
            }
            // The delay gets its own linked source so it can be cancelled on success without
            // cancelling the caller's token.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var timeoutTask = Task.Delay(timeout, timeoutSource.Token);
            var done = await Task.WhenAny(waiter.Task, timeoutTask).ConfigureAwait(false);
            if (ReferenceEquals(done, waiter.Task))
            {
                timeoutSource.Cancel();
                return await waiter.Task.ConfigureAwait(false);
            }
            // When the delay ended because the caller cancelled, this throws
            // OperationCanceledException instead of reporting a timeout.
            cancellationToken.ThrowIfCancellationRequested();
            return SpaceApiResponse.Fail("协作空间服务响应超时，请稍后再试", 0);
        }
        finally
        {
            // Removing the entry on every exit path means a reply after a timeout finds no waiter
            // and is dropped in HandleSpaceApiResult.
            lock (_gate) { _spaceApiPending.Remove(requestId); }
        }
    }

    private void HandleSpaceApiResult(ServerEvent serverEvent)
    {
        // A result without a request id cannot be matched and is ignored.
        if (serverEvent.RequestId is not { Length: > 0 } requestId)
        {
            return;
        }
        TaskCompletionSource<SpaceApiResponse>? waiter;
        lock (_gate)
        {
            // The waiter is removed under the lock, so at most one result is ever delivered per
            // request. It is completed outside the lock.
            _spaceApiPending.Remove(requestId, out waiter);
        }
        waiter?.TrySetResult(ToSpaceApiResponse(serverEvent));
    }

    /// <summary>
    /// Builds a response from a space API result frame. An explicit ok flag wins; without one, ok
    /// means a 2xx status. For a failure, the error text comes from an `error` member of a JSON
    /// object payload, then the frame's error text, then a generic message. For example, status 503
    /// with neither gives "HTTP 503", while status 0 gives the connection message. Status 204
    /// without a flag is ok with no error.
    /// </summary>
    public static SpaceApiResponse ToSpaceApiResponse(ServerEvent serverEvent)
    {
        var status = serverEvent.SpaceApiStatus ?? 0;
        var ok = serverEvent.Ok ?? (status is >= 200 and < 300);
        var data = serverEvent.SpaceApiData;
        string? error = null;
        if (!ok)
        {
            error = data is JsonObject { } obj ? Json.String(obj["error"]) : null;
            error ??= serverEvent.ErrorText;
            error ??= status == 0 ? "平台暂时连不上，请稍后再试" : $"HTTP {status}";
        }
        return new SpaceApiResponse(ok, status, data, error);
    }

    /// <summary>
    /// Only forwards the push to SharedSpacesPushed; no cached state changes here.
    /// </summary>
    private void NoteSharedSpacesPushed()
    {
        Raise(SharedSpacesPushed);
    }

    /// <summary>协作空间或其邀请链路变化时触发；顶栏徽标与「协作 → Spaces」都从这里重取，和 <c>PendingRequests</c> 同一份账。</summary>
    public event Action? SpacesChanged;
    /// <summary>空间创建成功；参数是客户端发请求时带的 requestId（同 agents_list）。</summary>
    public event Action<string, SharedSpace>? SpaceCreated;
    public event Action<ServerEvent>? SpaceLookupReceived;
    public event Action<int>? SpaceInviteArrived;
    public event Action<string, string>? SpaceFailed;

    /// <summary>字段命名与 Web 壳的私有契约一致（<c>shared_spaces</c> 等）。</summary>
    public IReadOnlyList<SharedSpace> Spaces { get { lock (_gate) { return _spaces.ToArray(); } } }
    /// <summary>
    /// Each getter copies the list under the lock, so callers can enumerate freely while server
    /// frames change the underlying lists.
    /// </summary>
    public IReadOnlyList<SharedSpaceAgent> SpaceAgents { get { lock (_gate) { return _spaceAgents.ToArray(); } } }
    public IReadOnlyList<SharedSpaceInvite> SpaceInvites { get { lock (_gate) { return _spaceInvites.ToArray(); } } }
    /// <summary>权威总数（分页无关）；角标显示它，而不是内存里收到的条数。</summary>
    public int SpaceInvitesPending { get { lock (_gate) { return _spaceInvitesPending; } } }

    public Task<bool> RequestSpacesAsync(CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.Spaces(), cancellationToken);

    public Task<bool> CreateSpaceAsync(
        string name, IEnumerable<string> agentIds, string? purpose = null, string? requestId = null,
        CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceCreate(name, agentIds, purpose, requestId), cancellationToken);

    public Task<bool> UpdateSpaceAsync(
        long spaceId, string? name = null, string? purpose = null,
        IEnumerable<string>? add = null, IEnumerable<string>? remove = null, string? requestId = null,
        CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceUpdate(spaceId, name, purpose, add, remove, requestId), cancellationToken);

    public Task<bool> DeleteSpaceAsync(
        long spaceId, string? requestId = null, CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceDelete(spaceId, requestId), cancellationToken);

    public Task<bool> LookupSpaceAsync(
        long spaceId, string query, string? requestId = null, CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceLookup(spaceId, query, requestId), cancellationToken);

    public Task<bool> InviteToSpaceAsync(
        long spaceId, string userId, IEnumerable<string> agentIds, string mode,
        string? requestId = null, CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceInvite(spaceId, userId, agentIds, mode, requestId), cancellationToken);

    /// <summary>
    /// 撤回一条**尚未被接受**的邀请。仍是邀请时传 <paramref name="agentId"/>（须与发起时一致,
    /// 留空则废弃这位用户的全部待接受邀请）。**agent 已经加入之后**这条同一消息改做「移出成员」——
    /// Swift 壳在成员那一页就是这样分流的（`invite_revoke` 的成员态语义），语义不能只活在某一个壳里；
    /// 随邀请带回的其余 agent 同样每个都移出。服务端 `checkOwner` 已同时覆盖两支。
    /// </summary>
    public Task<bool> RevokeSpaceInviteAsync(
        long spaceId, string? agentId, string? requestId = null, CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceInviteRevoke(spaceId, agentId, requestId), cancellationToken);

    /// <summary>被邀请 owner 处理自己的挂起邀请；只允许操作服务端给出的可见 id。</summary>
    public Task<bool> DecideSpaceInviteAsync(
        long inviteId, bool accept, string? requestId = null, CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceInviteDecide(inviteId, accept, requestId), cancellationToken);

    /// <summary>仅 agent owner 可对自己的 agent 调；不碰身份、联系人与群。</summary>
    public Task<bool> LeaveSpaceAsync(
        long spaceId, string agentId, string? requestId = null, CancellationToken cancellationToken = default) =>
        SendSpaceAsync(ClientFrame.SpaceLeave(spaceId, agentId, requestId), cancellationToken);

    /// <summary>
    /// Space requests are gated only on the shared_space_v1 feature, not on the connection phase. A
    /// disconnected socket shows up as a non-Sent outcome and a false result.
    /// </summary>
    private async Task<bool> SendSpaceAsync(byte[] frame, CancellationToken cancellationToken)
    {
        if (!Supports("shared_space_v1"))
        {
            return false;
        }
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent;
    }

    /// <summary>预览时直接套用一份完整的空间快照。</summary>
    public void AssumeSpacesForPreview(ServerEvent serverEvent) => ApplySpaces(serverEvent, true);

    /// <summary>
    /// Clears only the invite list and its count; spaces and space agents are kept. The event is
    /// raised only when something actually changed.
    /// </summary>
    private void ResetSpacesFromHello()
    {
        var changed = false;
        lock (_gate)
        {
            if (_spaceInvitesPending != 0 || _spaceInvites.Count > 0)
            {
                _spaceInvitesPending = 0;
                _spaceInvites.Clear();
                changed = true;
            }
        }
        if (changed) { Raise(SpacesChanged); }
    }

    /// <summary>
    /// With `full`, the spaces, space agents and invites are all replaced by the snapshot.
    /// Otherwise only the spaces in the event are merged by id. For example, cached ids 1 and 2
    /// merged with an update carrying 2 and 3 give 1, the new 2, and 3, while the agents, invites
    /// and pending count stay as they were.
    /// </summary>
    private void ApplySpaces(ServerEvent serverEvent, bool full)
    {
        lock (_gate)
        {
            if (full)
            {
                _spaces.Clear();
                _spaceAgents.Clear();
                _spaceInvites.Clear();
            }
            foreach (var space in serverEvent.Spaces)
            {
                var index = _spaces.FindIndex(item => item.Id == space.Id);
                if (index >= 0) { _spaces[index] = space; } else { _spaces.Add(space); }
            }
            // The pending count is changed only when the full snapshot carries one; otherwise the
            // previous count is kept.
            if (full)
            {
                _spaceAgents.AddRange(serverEvent.SpaceAgents);
                _spaceInvites.AddRange(serverEvent.SpaceInvites);
                // `pending` 是权威总数（可能大于这一页200条）；角标必须显示它
                if (serverEvent.SpaceInvitesPending is { } fullPending) { _spaceInvitesPending = fullPending; }
            }
        }
        // SpacesChanged is raised after every apply, even when nothing in the cache differs.
        Raise(SpacesChanged);
    }

    private void RemoveSpace(long spaceId)
    {
        // The event is raised even when no space had that id.
        lock (_gate) { _spaces.RemoveAll(space => space.Id == spaceId); }
        Raise(SpacesChanged);
    }

    /// <summary>
    /// 移除<b>被决定的那一条</b>，并以网关随消息一起带回的权威数确定数量；
    /// 没带回数量时才退回扣 1。
    /// </summary>
    private void NoteSpaceMutation(ServerEvent serverEvent)
    {
        // Every event other than a decided invite that carries an invite id is ignored.
        if (serverEvent.Type != "space_invite_decided" || serverEvent.SpaceInviteId is not { } inviteId)
        {
            return;
        }
        lock (_gate)
        {
            _spaceInvites.RemoveAll(invite => invite.Id == inviteId);
            // The server's count is preferred; otherwise the count drops by one without going
            // below zero, so 5 becomes 4 and 0 stays 0.
            if (serverEvent.SpaceInvitesPending is { } pending) { _spaceInvitesPending = pending; }
            else if (_spaceInvitesPending > 0) { _spaceInvitesPending--; }
        }
        Raise(SpacesChanged);
    }

    private void NoteSpaceInvite(ServerEvent serverEvent)
    {
        int pending;
        lock (_gate)
        {
            // An invite already in the list by id is not added twice.
            if (serverEvent.SpaceInvite is { } invite && _spaceInvites.All(item => item.Id != invite.Id))
            {
                _spaceInvites.Add(invite);
            }
            // Without a server count, the number of invites in memory is used. That can be lower
            // than the real total when the list holds only one page.
            _spaceInvitesPending = serverEvent.SpaceInvitesPending ?? _spaceInvites.Count;
            pending = _spaceInvitesPending;
        }
        Raise(SpacesChanged);
        Raise(SpaceInviteArrived, pending);
    }

    /// <summary>
    /// 在最近一次变更后的 500ms 静区过后发一次查询；多次变更只发去一份请求。
    /// 等待静区前即占好请求 id，较新的发起者会盖掉旧的请求。
    /// </summary>
    private async Task RequestSpacesCoalescedAsync()
    {
        // Every call moves the quiet-window start to now. Only the first caller while nothing is
        // queued takes a ticket and later sends; later callers just push the window out and
        // return.
        var now = Environment.TickCount64;
        int ticket;
        lock (_gate)
        {
            _spacesCoalesceAt = now;
            if (_spacesCoalesceQueued) { return; }
            _spacesCoalesceQueued = true;
            ticket = ++_spacesRequest;
        }
        try
        {
            while (true)
            {
                long remaining;
                lock (_gate)
                {
                    if (ticket != _spacesRequest) { return; }
                    // Remaining wait is measured from the latest call. With calls at 0, 300 and
                    // 450 ms, the sender sleeps 500 ms, finds 450 ms left, sleeps again, and sends
                    // once at about 950 ms.
                    remaining = 500 - (Environment.TickCount64 - _spacesCoalesceAt);
                }
                if (remaining <= 0) { break; }
                await Task.Delay((int)remaining).ConfigureAwait(false);
            }
            lock (_gate)
            {
                // The queued flag is cleared before sending, so a change that arrives during the
                // send starts a fresh window instead of being folded into a request that has
                // already left.
                if (ticket != _spacesRequest) { return; }
                _spacesCoalesceQueued = false;
            }
            await RequestSpacesAsync().ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // Clears the flag on early returns and exceptions too, but only if no newer ticket
                // has taken over.
                if (ticket == _spacesRequest) { _spacesCoalesceQueued = false; }
            }
        }
    }

    /// <summary>
    /// 人工重试一条失败的 turn：先发 Stop 确认该 run 已停，再按新 turn 重发来源消息。
    /// Stop 发送失败时不再重发：此时未知 run 仍可能在写会话本，再发一条新的
    /// turn.send 反而会变成并行写会话。
    /// </summary>
    /// <remarks>
    /// 行上的状态机：任何异常路径都只回滚到点击前的旧状态，绝不把行留在「重试中」。
    /// see: packages/EllaRa.Core/Chat/TurnFailure.cs（可达谓词）
    /// </remarks>
    private bool TryRetryFailedTurn(string messageId)
    {
        // Returns false only when no message with that id is in a retryable-looking state in any
        // agent. A found message that TurnFailure refuses still returns true, so the click counts
        // as handled and is only logged.
        string? agentId = null;
        EllaRa.Core.Protocol.ChatMessage? target = null;
        EllaRa.Core.Protocol.TurnRetryState previous;
        string entryKind;
        lock (_gate)
        {
            foreach (var (id, agent) in _agents)
            {
                var message = agent.Messages.FirstOrDefault(item => string.Equals(item.Id, messageId, StringComparison.Ordinal));
                // The first matching message across agents wins. Rows whose retry state is None or
                // Resend are skipped entirely.
                if (message is { TurnRetry: not Protocol.TurnRetryState.None and not Protocol.TurnRetryState.Resend })
                {
                    agentId = id;
                    target = message;
                    break;
                }
            }
            if (agentId is null || target is null) { return false; }

            entryKind = target.Role == Protocol.MessageRole.System ? "failure_row" : "unprocessed_row";
            if (!TurnFailure.CanRetry(target))
            {
                Raise(Diagnostic, $"turn_retry click_ignored: agent={agentId} entry={entryKind} target_id={target.Id} state={target.TurnRetry}");
                return true;
            }
            previous = target.TurnRetry;
            // The row is marked Retrying and persisted before any network work, so the interface
            // shows progress at once; RetryFailedTurnAsync later either moves it to Retried or
            // restores `previous`.
            target.TurnRetry = Protocol.TurnRetryState.Retrying;
            Ensure(agentId).Dirty = true;
        }
        Raise(Diagnostic, $"turn_retry click: agent={agentId} entry={entryKind} target_id={target.Id} run_id={target.RunId ?? "-"} previous_state={previous}");
        Raise(MessagesChanged, agentId);
        Persist(agentId);
        // The retry runs without being awaited, so this method returns to the click handler at
        // once.
        _ = RetryFailedTurnAsync(agentId, target, previous, entryKind);
        return true;
    }

    private async Task RetryFailedTurnAsync(string agentId, EllaRa.Core.Protocol.ChatMessage target, EllaRa.Core.Protocol.TurnRetryState previous, string entryKind)
    {
        // Stop is tried only while ready. The && skips the call when disconnected, which counts as
        // not stopped.
        var stopped = Phase == ConnectionPhase.Ready
            && await StopBeforeTurnRetryAsync(agentId, entryKind, target.Id).ConfigureAwait(false);
        List<EllaRa.Core.Protocol.ChatMessage> sources;
        lock (_gate)
        {
            var agent = Ensure(agentId);
            // The retry is abandoned if Stop was not confirmed, the connection dropped meanwhile,
            // or the message is no longer in the agent's list.
            if (!stopped || Phase != ConnectionPhase.Ready || !agent.Messages.Contains(target))
            {
                // 断线或 Stop 未确认：这里只撤销临时态。
                if (target.TurnRetry == Protocol.TurnRetryState.Retrying) { target.TurnRetry = previous; }
                // Retrying is undone only if the row is still in that state, so a state set
                // elsewhere during the await is not overwritten.
                agent.Dirty = true;
                sources = [];
            }
            else
            {
                sources = TurnFailure.SourcesOf(agent.Messages, target);
                // The row becomes Retried even if SourcesOf returns no messages, in which case
                // nothing is resent.
                target.TurnRetry = Protocol.TurnRetryState.Retried;
                agent.Dirty = true;
            }
        }
        foreach (var source in sources)
        {
            // Sources are resent outside the lock, one new turn each, in the order SourcesOf
            // returned them.
            ResendAsNewTurn(agentId, source, entryKind, target.Id);
        }
        Raise(MessagesChanged, agentId);
        Persist(agentId);
    }
}
