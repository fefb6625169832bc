/*
 * Per-agent actions over the one shared socket live here. Device sharing updates the local list
 * first and rolls back if the send fails. Workspace listing and file reads are requested here, and
 * their results are looked up by agent and normalized path. Agent management sends one frame each.
 * Chat bookkeeping covers sends, relays and new conversations. Shared fields such as _devices,
 * _pendingShares, _agents and _pendingRelays are touched only inside _gate, while Raise, Persist
 * and socket sends happen after the lock is left. A new conversation begins pending in
 * StartNewConversationAsync, is timed by ExpireNewConversationAsync, and ends when
 * SettleNewConversation sees a session_start boundary.
 */
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

/// <summary>多 Agent 聊天会话：共享一条 WebSocket，每个 Agent 独立保存状态。</summary>
public sealed partial class ClientSession : IAsyncDisposable, EllaRa.Core.Chat.IVoiceInputTransport, EllaRa.Core.Chat.IVoiceCallTransport
{
    public async System.Threading.Tasks.Task<bool> SetDeviceShareAsync(string deviceId, string agentId, bool shared, System.Threading.CancellationToken cancellationToken = default)
    {
        // The agent id is normalized before anything else, so an id that normalizes to empty is
        // rejected even if the raw string was not empty.
        var agent = EllaRa.Core.Workspace.DeviceShare.NormalizeAgentId(agentId);
        // Returns false without touching state when the session is not Ready, the server lacks the
        // share capability, the device id is blank, or the normalized agent is empty.
        if (Phase != ConnectionPhase.Ready || !SupportsDeviceAgentShare || deviceId.Trim().Length == 0 || agent.Length == 0)
        {
            return false;
        }
        // The key is built before taking the lock. It lowercases the trimmed device id, so the
        // same device in a different case maps to the same pending entry.
        var key = ShareKey(deviceId, agent);
        using (_gate.EnterScope())
        {
            // 找不到这台设备，或它不允许共享给 Agent，就不发。
            var device = _devices.FirstOrDefault(item => string.Equals(item.DeviceId.Trim(), deviceId.Trim(), StringComparison.OrdinalIgnoreCase));
            // Devices are matched on the trimmed id, ignoring case. An unknown device, or one
            // whose CanShareToAgents is false, yields false with nothing recorded.
            if (device is null || !device.CanShareToAgents)
            {
                return false;
            }
            // 回滚时恢复到最早记下的旧状态；重复操作时沿用它。
            var before = _pendingShares.TryGetValue(key, out var earlier) ? earlier.Before : device.IsSharedWith(agent);
            // The first toggle records the original state as Before; later toggles on the same key
            // keep it. For example, with a device not shared, setting true records Before=false;
            // setting false again before the entry clears still keeps Before=false, so a rollback
            // restores the real starting state.
            _pendingShares[key] = (deviceId, agent, before, shared);
            // _devices is replaced by the result of Apply, so the Devices getter always returns
            // whichever list was assigned last.
            _devices = EllaRa.Core.Workspace.DeviceShare.Apply(_devices, deviceId, agent, shared);
        }
        // The "devices" event fires before the send so the UI shows the optimistic state
        // immediately.
        Raise(ControlChanged, new ServerEvent { Type = "devices" });
        var outcome = await _socket.SendAsync(ClientFrame.DeviceShare(deviceId, agentId, shared), cancellationToken);
        // Any outcome other than Sent undoes the local change and raises the event again so the UI
        // reverts.
        if (outcome != SendOutcome.Sent)
        {
            RollbackShare(key);
            Raise(ControlChanged, new ServerEvent { Type = "devices" });
            return false;
        }
        return true;
    }

    /// <summary>
    /// Example: device " Dev1 " and an agent id produce "dev1|" followed by the normalized agent
    /// id.
    /// </summary>
    private static string ShareKey(string deviceId, string agentId)
        => deviceId.Trim().ToLowerInvariant() + "|" + EllaRa.Core.Workspace.DeviceShare.NormalizeAgentId(agentId);

    /// <summary>
    /// The keys are copied into a new list while holding _gate, so the caller can iterate them
    /// after the lock is released.
    /// </summary>
    private List<string> PendingShareKeys()
    {
        using (_gate.EnterScope())
        {
            return _pendingShares.Keys.ToList();
        }
    }

    /// <summary>
    /// Removes the pending entry and reapplies its Before value to _devices. If the key is no
    /// longer pending, nothing changes.
    /// </summary>
    private void RollbackShare(string key)
    {
        using (_gate.EnterScope())
        {
            if (_pendingShares.Remove(key, out var pending))
            {
                _devices = EllaRa.Core.Workspace.DeviceShare.Apply(_devices, pending.DeviceId, pending.AgentId, pending.Before);
            }
        }
    }

    /// <summary>只有服务器声明了 agent_workspace_read_v1 才能读回工作区文件内容。</summary>
    public bool SupportsWorkspaceRead => Supports("agent_workspace_read_v1");

    /// <summary>一次列目录的结果；没有结果或 agentId 为空时返回 null。</summary>
    public EllaRa.Core.Workspace.WorkspaceListing? WorkspaceAt(string agentId, string path)
    {
        // A null or empty agent id returns null without taking the lock.
        if (string.IsNullOrEmpty(agentId))
        {
            return null;
        }
        using (_gate.EnterScope())
        {
            // The lookup key comes from WorkspaceKey, so the same path written in forms that
            // Normalize maps together finds the same cached listing.
            return _workspace.TryGetValue(WorkspaceKey(agentId, path), out var listing) ? listing : null;
        }
    }

    /// <summary>一次单文件读取的结果；没有结果或 agentId 为空时返回 null。</summary>
    public EllaRa.Core.Workspace.WorkspaceFile? WorkspaceFileAt(string agentId, string path)
    {
        // Same rules as WorkspaceAt, but it reads the separate _workspaceFiles cache.
        if (string.IsNullOrEmpty(agentId))
        {
            return null;
        }
        using (_gate.EnterScope())
        {
            return _workspaceFiles.TryGetValue(WorkspaceKey(agentId, path), out var file) ? file : null;
        }
    }

    /// <summary>当前已知的设备列表。</summary>
    public IReadOnlyList<EllaRa.Core.Workspace.WorkspaceDevice> Devices
    {
        get
        {
            using (_gate.EnterScope())
            {
                // The lock only guards reading the field; the returned list is the one currently
                // assigned to _devices.
                return _devices;
            }
        }
    }

    /// <summary>列目录；<paramref name="path"/> 留空就是 workspace root。没连上 / 没声明能力就什么也不发。</summary>
    public async System.Threading.Tasks.Task<bool> RequestWorkspaceAsync(string agentId, string? path = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // Short-circuit evaluation means the frame is sent only when Ready and the workspace
        // screen capability are both present; otherwise the result is false with no traffic.
        var sent = Phase == ConnectionPhase.Ready && SupportsWorkspaceScreen
            && await _socket.SendAsync(ClientFrame.WorkspaceList(agentId, path), cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>读一个文件。没连上 / 没声明 agent_workspace_read_v1 就什么也不发。</summary>
    public async System.Threading.Tasks.Task<bool> RequestWorkspaceFileAsync(string agentId, string path, System.Threading.CancellationToken cancellationToken = default)
    {
        // Reading a file is gated on agent_workspace_read_v1 rather than the listing capability.
        var sent = Phase == ConnectionPhase.Ready && SupportsWorkspaceRead
            && await _socket.SendAsync(ClientFrame.WorkspaceRead(agentId, path), cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>请求设备目录。没连上 / 没声明能力就什么也不发。</summary>
    public async System.Threading.Tasks.Task<bool> RequestDevicesAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // Sends only when Ready and the device list capability is present.
        var sent = Phase == ConnectionPhase.Ready && SupportsDeviceList
            && await _socket.SendAsync(ClientFrame.Devices(), cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>
    /// Example: agent "a" with a null path gives "a|" plus whatever Normalize returns for null,
    /// which RequestWorkspaceAsync treats as the root.
    /// </summary>
    private static string WorkspaceKey(string agentId, string? path) => agentId + "|" + EllaRa.Core.Workspace.WorkspacePaths.Normalize(path);

    /// <summary>发指令改指定 Agent 的模型。</summary>
    public async System.Threading.Tasks.Task<bool> SetModelAsync(string agentId, string model, System.Threading.CancellationToken cancellationToken = default)
        => await _socket.SendAsync(ClientFrame.SetModel(agentId, model), cancellationToken) == SendOutcome.Sent;

    /// <summary>新建 Agent。只发一帧，不在本地预加占位条目；结果由服务器回的帧驱动。
    /// 服务器不支持形象预设时不带 <paramref name="avatarPreset"/>。</summary>
    public async System.Threading.Tasks.Task<bool> CreateAgentAsync(string name, string? model = null, string? description = null, IReadOnlyList<string>? tags = null, int? nodeId = null, EllaRa.Core.Ui.DouPreset? avatarPreset = null, System.Threading.CancellationToken cancellationToken = default)
        => await _socket.SendAsync(ClientFrame.CreateAgent(name.Trim(), model, description, tags, nodeId, SupportsAvatarPreset ? avatarPreset : null), cancellationToken) == SendOutcome.Sent;

    /// <summary>服务器是否支持 Agent 形象预设。</summary>
    public bool SupportsAvatarPreset => Supports("agent_avatar_preset_v1");

    /// <summary>发指令换一个 Agent 的形象预设；服务器不支持时什么也不发。</summary>
    public async System.Threading.Tasks.Task<bool> SetAgentAvatarPresetAsync(string agentId, EllaRa.Core.Ui.DouPreset? preset, System.Threading.CancellationToken cancellationToken = default)
        => SupportsAvatarPreset
           && await _socket.SendAsync(ClientFrame.UpdateAgentAvatarPreset(agentId, preset), cancellationToken) == SendOutcome.Sent;

    /// <summary>发指令删除一个 Agent。只发一帧，删除结果由服务器裁定。</summary>
    public async System.Threading.Tasks.Task<bool> DeleteAgentAsync(string agentId, IReadOnlyList<string>? assets = null, System.Threading.CancellationToken cancellationToken = default)
        => await _socket.SendAsync(ClientFrame.DeleteAgent(agentId, assets), cancellationToken) == SendOutcome.Sent;

    /// <summary>请求一个 Agent 的资产列表。</summary>
    public async System.Threading.Tasks.Task<bool> RequestAgentAssetsAsync(string agentId, System.Threading.CancellationToken cancellationToken = default)
        => await _socket.SendAsync(ClientFrame.AgentAssets(agentId), cancellationToken) == SendOutcome.Sent;

    /// <summary>只发一帧，不在本地预改名字；各字段按长度上限截断。</summary>
    public async System.Threading.Tasks.Task<bool> UpdateAgentPersonaAsync(string agentId, string name, string title, string description, string tagLine, System.Threading.CancellationToken cancellationToken = default)
        => await _socket.SendAsync(
            ClientFrame.UpdateAgent(
                agentId,
                AgentPersona.Clip(name, 40),
                AgentPersona.Clip(title, 80),
                AgentPersona.Clip(description, 2000),
                AgentPersona.SplitTags(tagLine)),
            cancellationToken) == SendOutcome.Sent;

    /// <summary>改名成功后留一条本地提示和一条等待中的回执气泡。</summary>
    public void NotePersonaRenamed(string agentId, string newName)
    {
        // A null newName is treated as empty, and an empty trimmed name or empty agent id adds
        // nothing.
        var name = (newName ?? string.Empty).Trim();
        if (agentId.Length == 0 || name.Length == 0)
        {
            return;
        }
        using (_gate.EnterScope())
        {
            var state = Ensure(agentId);
            state.Messages.Add(ChatMessage.Local("已重命名为 " + name));
            // The placeholder is an empty, streaming assistant bubble. While it is streaming,
            // NoteRelayAwaitingSummary refuses to add a second waiting bubble for this agent.
            state.Messages.Add(new ChatMessage
            {
                Id = "persona-" + Guid.NewGuid().ToString("D"),
                Role = MessageRole.Assistant,
                Text = string.Empty,
                Timestamp = _clock(),
                IsStreaming = true,
                Style = ChatMessageStyle.PersonaAck
            });
            Trim(state);
            // Dirty is set inside the lock; the change notice and Persist follow outside it.
            state.Dirty = true;
        }
        Raise(MessagesChanged, agentId);
        Persist(agentId);
    }

    /// <summary>为协作摘要插入一条等待气泡。
    /// 超出重放窗口、已有流式回复，或结算之后已经有摘要时返回 false。</summary>
    public bool NoteRelayAwaitingSummary(string agentId, RelayPeer peer, DateTimeOffset? settledAt = null)
    {
        if (string.IsNullOrEmpty(agentId))
        {
            return false;
        }
        // When settledAt is given and more than RelaySummaryReplayWindow has passed since it by
        // _clock(), the call returns false without creating agent state. A null settledAt skips
        // this check.
        if (settledAt is { } settledMoment && _clock() - settledMoment > RelaySummaryReplayWindow)
        {
            return false;
        }
        using (_gate.EnterScope())
        {
            var state = Ensure(agentId);
            // 还有回复在流式输出时不再插第二条等待气泡。
            if (state.Messages.Any(message => message.Role == MessageRole.Assistant && message.IsStreaming))
            {
                return false;
            }
            // 结算之后服务器的摘要已经写下了，就不再补一条。
            if (settledAt is { } at && state.Messages.Any(message => message.Role == MessageRole.Assistant && !message.IsStreaming
                && (message.Style == ChatMessageStyle.Normal || message.Style == ChatMessageStyle.RelaySummary) && message.Timestamp >= at))
            {
                return false;
            }
            // The bubble carries exactly one peer and stays streaming until other code fills it
            // in.
            state.Messages.Add(new ChatMessage
            {
                Id = "relay-summary-" + Guid.NewGuid().ToString("D"),
                Role = MessageRole.Assistant,
                Text = string.Empty,
                Timestamp = _clock(),
                IsStreaming = true,
                Style = ChatMessageStyle.RelaySummary,
                RelayPeers = [peer]
            });
            Trim(state);
            state.Dirty = true;
        }
        Raise(MessagesChanged, agentId);
        Persist(agentId);
        return true;
    }

    /// <summary>有一条前台（非后台）的协作请求正在等待。</summary>
    public bool IsRelayBusy { get { using var gate = _gate.EnterScope(); return _pendingRelays.Values.Any(pending => !pending.Background); } }

    /// <summary>把当前 Agent 这一条消息转给 <paramref name="toAgentId"/> 协作；回复挂在当前 Agent 会话下。只发一帧，不预造回复气泡。</summary>
    public Task<bool> RelayAsync(string toAgentId, string text, CancellationToken cancellationToken = default)
        => RelayAsync(toAgentId, text, Array.Empty<DraftAttachment>(), null, cancellationToken);

    public async Task<bool> RelayAsync(string toAgentId, string text, IReadOnlyList<DraftAttachment> attachments, string? quote, CancellationToken cancellationToken = default)
    {
        var sourceAgentId = CurrentAgentId;
        // Only the trimmed body is checked for emptiness; the quote alone never makes a relay
        // valid.
        var body = text.Trim();
        AgentSummary? target;
        // The roster lookup ignores case and runs under _gate, but the rest of the validation runs
        // outside it.
        using (_gate.EnterScope()) target = _roster.FirstOrDefault(agent => agent.Id.Equals(toAgentId, StringComparison.OrdinalIgnoreCase));
        // Rejects no current agent, an unknown target, relaying to the same agent, and a message
        // with neither text nor attachments.
        if (sourceAgentId is null || target is null || sourceAgentId.Equals(target.Id, StringComparison.OrdinalIgnoreCase)
            || (body.Length == 0 && attachments.Count == 0))
        {
            return false;
        }
        // 有附件却上传失败时不发成空消息。
        var uploaded = await TryUploadAsync(sourceAgentId, attachments, cancellationToken);
        // When attachments exist and upload failed, it returns before any local bubble is added,
        // so nothing has to be undone.
        if (attachments.Count > 0 && uploaded is null)
        {
            return false;
        }
        var cards = CardsOf(attachments, uploaded);
        // 只挂附件没写字时，用附件名作为记录文本。
        var note = body.Length == 0 && cards.Count > 0 ? string.Join("、", cards.Select(item => item.Name)) : body;
        // 引用作为文本的一部分发给对方；当前 Agent 会话下记的卡片只含附件本身。
        var payload = MessageQuote.Compose(quote, body);
        // Example: with no quote, an empty body, and attachments a.png and b.txt, the payload
        // becomes "a.png、b.txt".
        if (payload.Length == 0 && cards.Count > 0)
        {
            payload = string.Join("、", cards.Select(item => item.Name));
        }
        // Format "N" gives 32 hex digits with no hyphens; the same id is carried in the frame and
        // keys _pendingRelays.
        var requestId = "relay-" + Guid.NewGuid().ToString("N");
        var activity = ChatMessage.User("@" + target.DisplayName + " " + note,
            ChatMedia.Merge(cards, ChatMedia.Discover(note)), quote);
        var waiting = ChatMessage.Local("正在请 " + target.DisplayName + " 协作…");
        using (_gate.EnterScope())
        {
            var source = Ensure(sourceAgentId);
            source.Messages.Add(activity);
            source.Messages.Add(waiting);
            source.Dirty = true;
            // The pending record stores the waiting bubble's id alongside source and target, and
            // is written in the same lock as the two bubbles.
            _pendingRelays[requestId] = new PendingRelay(sourceAgentId, target.Id, target.DisplayName, waiting.Id);
            Trim(source);
        }
        Raise(MessagesChanged, sourceAgentId);
        Persist(sourceAgentId);
        // A failed send hands the request to FinishRelay with a "not connected" notice, and the
        // method returns false.
        if (await _socket.SendAsync(ClientFrame.Relay(sourceAgentId, target.Id, payload, requestId, uploaded), cancellationToken) != SendOutcome.Sent)
        {
            FinishRelay(requestId, null, "没连上服务器，协作请求未发出");
            return false;
        }
        // 收据丢了也不能让等待气泡一直转。
        _ = ExpireRelayAsync(requestId);
        // The timeout task is started without awaiting, so the method returns as soon as the frame
        // is sent.
        return true;
    }

    private async Task ExpireRelayAsync(string requestId)
    {
        // ConfigureAwait(false) lets the rest of the method run on any thread; the lock below
        // guards the shared dictionary.
        await Task.Delay(RelayTimeout).ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            // 已转为后台等待的协作不在这里收掉。
            if (_pendingRelays.TryGetValue(requestId, out var pending) && pending.Background)
            {
                return;
            }
        }
        // Unless the request has moved to background, FinishRelay is called, including when the id
        // is no longer in _pendingRelays.
        FinishRelay(requestId, null, "协作请求超时，对方 Agent 没有回应");
    }

    /// <summary>协作没有完成时气泡上显示的提示文字。</summary>
    public static string IncidentNotice(string targetName) => $"联系 {targetName} 没有完成，详情见{"协作记录"}「{"异常"}」";

    /// <summary>发送消息。<paramref name="attachments"/> 是用户这一轮挂的文件，<paramref name="quote"/> 是引用文本。</summary>
    public Task<bool> SendAsync(string text, IReadOnlyList<DraftAttachment> attachments, string? quote, CancellationToken cancellationToken = default)
        => SendAsync(text, attachments, quote, null, null, cancellationToken);

    // initiator / templateId 随入队的那一帧一起保存。
    public async Task<bool> SendAsync(string text, IReadOnlyList<DraftAttachment> attachments, string? quote, string? initiator, string? templateId, CancellationToken cancellationToken = default)
    {
        var agentId = CurrentAgentId;
        // TrimEnd keeps leading spaces in the sent text, but emptiness is judged on the fully
        // trimmed body.
        var body = (text ?? string.Empty).TrimEnd();
        if (agentId is null || (body.Trim().Length == 0 && attachments.Count == 0))
        {
            return false;
        }
        var cards = CardsOf(attachments, null);
        // With no text, the attachment names joined by "、" become the visible text of the local
        // bubble.
        var visible = body.Trim().Length == 0 && cards.Count > 0 ? string.Join("、", cards.Select(item => item.Name)) : body;
        var local = ChatMessage.User(visible, ChatMedia.Merge(cards, ChatMedia.Discover(visible)), quote);
        // The bubble is added as Queued before any upload, so the UI shows it at once.
        local.Delivery = MessageDelivery.Queued;
        IReadOnlyList<string>? uploaded;
        bool lostNetwork = false;
        using (_gate.EnterScope())
        {
            var state = Ensure(agentId);
            state.Messages.Add(local);
            // LastSendAt is refreshed, the agent leaves _idleAgents, and any housekeeping wait is
            // cleared, all under the same lock.
            state.LastSendAt = _clock();
            // 发了新消息，这个 Agent 就不再空闲。
            _idleAgents.Remove(agentId);
            state.AwaitingHousekeepingRun = false;
            state.HousekeepingSentAt = null;
            Trim(state);
            state.Dirty = true;
        }
        Raise(MessagesChanged, agentId);
        Persist(agentId);
        // 连着的时候先上传附件再发；没连上就直接入队，等重连后再处理。
        if (Phase == ConnectionPhase.Ready)
        {
            // The callback sets lostNetwork when the connection drops mid-upload, which separates
            // "offline" from "upload rejected" below.
            uploaded = await TryUploadAsync(agentId, attachments, cancellationToken, local, () => lostNetwork = true);
        }
        else
        {
            uploaded = null;
        }
        // Attachments were present but no upload result came back.
        if (attachments.Count > 0 && uploaded is null)
        {
            // 没连上或传输中途掉线：附件保留，入队等联网后自动发送。
            if (Phase != ConnectionPhase.Ready || lostNetwork)
            {
                NoteUploadFailure(local, "没连上网络，附件已保留，联网后自动发送", false);
                // The raw attachments are queued with an empty upload list, so they are uploaded
                // after reconnect and the call reports true.
                Enqueue(agentId, local.Id, MessageQuote.Compose(quote, body), true, Array.Empty<string>(), attachments, initiator, templateId);
                return true;
            }
            // 连着却上传失败：标记发送失败。
            MarkDelivery(agentId, local.Id, MessageDelivery.Failed);
            return true;
        }
        if (uploaded is { Count: > 0 })
        {
            // After a successful upload, the bubble's attachment cards are rebuilt from the
            // uploaded results.
            local.Attachments = ChatMedia.Merge(CardsOf(attachments, uploaded), ChatMedia.Discover(visible));
            Raise(MessagesChanged, agentId);
        }
        var outbound = MessageQuote.Compose(quote, body);
        Enqueue(agentId, local.Id, outbound, true, uploaded, null, initiator, templateId);
        return true;
    }

    /// <summary>开始新对话：停掉正在响应的记录，发 abort，再把 /new 入队，等服务器回 session_start。</summary>
    public async Task<bool> StartNewConversationAsync(CancellationToken cancellationToken = default)
    {
        var agentId = CurrentAgentId;
        if (agentId is null)
        {
            return false;
        }
        // 上一次新对话尚未收尾时不再发起。
        if (_newConversation.IsPending(agentId))
        {
            // A second request while one is pending returns true without sending anything.
            return true;
        }
        var sync = SyncOf(agentId);
        long wait;
        string? previousRun;
        using (_gate.EnterScope())
        {
            var state = Ensure(agentId);
            // The RunId of the last streaming message is captured before that message is stopped
            // below, so the abort frame can name it.
            previousRun = state.Messages.LastOrDefault(m => m.IsStreaming)?.RunId;
            _newConversation.Begin(agentId, state.Messages, out wait);
            // 停掉正在响应的记录，避免卡住发送门。
            for (int index = state.Messages.Count - 1; index >= 0; index--)
            {
                // Only the newest streaming message is handled: an empty one is removed, one with
                // text just stops streaming, and the loop ends either way.
                if (state.Messages[index].IsStreaming)
                {
                    // 一个字都还没说的空气泡直接删掉；有字的原样停下。
                    if (state.Messages[index].Text.Trim().Length == 0)
                    {
                        state.Messages.RemoveAt(index);
                        break;
                    }
                    state.Messages[index].IsStreaming = false;
                    break;
                }
            }
            state.AwaitingSessionReset = true;
            state.LastSendAt = _clock();
            // Depending on the sync mode, the current messages are either marked forgotten or the
            // forgotten set is emptied.
            if (ChatSendPolicy.ShouldForgetOnNewConversation(sync))
            {
                state.Forgotten = EllaRa.Core.Chat.ChatReducer.ForgetKeys(state.Messages);
            }
            else
            {
                state.Forgotten.Clear();
            }
            // Every history paging field is reset so no paging from the old session carries into
            // the new one.
            state.HistorySessionId = null;
            // 历史游标属于旧会话，一并清掉。
            state.HistorySyncCursor = null;
            state.NextOffset = 0;
            state.HasMore = false;
            state.HistoryInFlight = false;
            state.LoadingOlder = false;
            state.IgnoreRelayRun = false;
            Trim(state);
            state.Dirty = true;
        }
        Raise(MessagesChanged, agentId);
        Persist(agentId);
        // The abort result is ignored; /new is queued whether or not it was sent.
        await _socket.SendAsync(ClientFrame.Abort(agentId, previousRun), cancellationToken);

        // /new 发出后服务器会回 session_start 分隔行。
        var pending = "new-" + Guid.NewGuid().ToString("D");
        using (_gate.EnterScope())
        {
            var state = Ensure(agentId);
            // The housekeeping request id is set to the same id under which "/new" is queued.
            state.AwaitingHousekeepingRun = true;
            state.HousekeepingRunId = null;
            state.HousekeepingRequestId = pending;
            state.HousekeepingSentAt = null;
            state.NeedsHistoryAfterNewConversation = ChatSendPolicy.ShouldPullHistoryAfterNewConversation(sync);
        }
        Enqueue(agentId, pending, "/new", false, null, null, null, null);
        Raise(NewConversationPendingChanged, agentId);
        // The timer runs without being awaited and reports back only through events.
        ExpireNewConversationAsync(agentId, wait);
        return true;
    }

    public bool IsStartingNewConversation(string agentId) => _newConversation.IsPending(agentId);

    /// <summary>等 session_start 的超时只算连着的时间；超时后通知界面。</summary>
    private async System.Threading.Tasks.Task ExpireNewConversationAsync(string agentId, long wait)
    {
        while (true)
        {
            // A null remaining time means there is no longer a matching wait to time, so the loop
            // stops quietly.
            if (_newConversation.TimeUntilTimeout(agentId, wait) is not { } remaining)
            {
                return;
            }
            if (remaining <= TimeSpan.Zero)
            {
                break;
            }
            try
            {
                // After each delay the remaining time is asked for again, so time spent
                // disconnected is not counted against the timeout.
                await _delay(remaining, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        // Expire returning false means the wait was already resolved, so no events fire.
        if (!_newConversation.Expire(agentId))
        {
            return;
        }
        Raise(NewConversationPendingChanged, agentId);
        Raise(NewConversationTimedOut, agentId);
        Raise(Diagnostic, $"「新对话」等了 {Chat.NewConversation.Timeout.TotalSeconds:0} 秒（只算连着的时间）没等到服务端的 session_start：agent={agentId}");
    }

    /// <summary>连接恢复时重新排等待计时，并补判内存里已经到的分隔行。</summary>
    private void ResumeNewConversationClocks()
    {
        // For each wait restored on reconnect, a fresh timer starts, and boundaries already held
        // in memory are checked with an empty frame list.
        foreach (var (agentId, wait) in _newConversation.Resume())
        {
            ExpireNewConversationAsync(agentId, wait);
            SettleNewConversation(agentId, Array.Empty<string>());
        }
    }

    /// <summary>「新对话」的分隔行出现在这一帧里时结束等待。</summary>
    private void SettleNewConversation(string agentId, ServerEvent serverEvent)
        => SettleNewConversation(agentId, serverEvent.Messages.Where(message => message.Kind == "session_start").Select(message => message.Id));

    /// <summary>把这一帧带的分隔行身份和内存里已有的合并后再判定。</summary>
    private void SettleNewConversation(string agentId, IEnumerable<string> fromFrame)
    {
        List<string> boundaries;
        using (_gate.EnterScope())
        {
            // Boundaries from the incoming frame are combined with session_start messages already
            // stored for the agent.
            var recorded = _agents.TryGetValue(agentId, out var state)
                ? state.Messages.Where(message => message.IsServerSessionStart).Select(message => message.Id)
                : Array.Empty<string>();
            boundaries = fromFrame.Concat(recorded).ToList();
        }
        // If a boundary shows up after the timeout fired, Recover lets the UI withdraw its failure
        // notice.
        if (_newConversation.Recover(agentId, boundaries))
        {
            Raise(NewConversationRecovered, agentId);
            Raise(Diagnostic, "「新对话」那条分隔线迟到了，撤掉刚才那条失败提示：agent=" + agentId);
        }
        if (!_newConversation.IsPending(agentId))
        {
            return;
        }
        // Completed returns false unless a matching boundary is present; remaining is how much of
        // the minimum display time is left.
        if (!_newConversation.Completed(agentId, boundaries, out var remaining))
        {
            return;
        }
        if (remaining > TimeSpan.Zero)
        {
            // With time left, the pending state is cleared later by ReleaseNewConversationAsync;
            // otherwise the change is announced now.
            ReleaseNewConversationAsync(agentId, remaining);
        }
        else
        {
            Raise(NewConversationPendingChanged, agentId);
        }
    }

    /// <summary>让「开始新对话」的等待态至少显示一段最短时间再收起。</summary>
    private async Task ReleaseNewConversationAsync(string agentId, TimeSpan remaining)
    {
        try
        {
            await _delay(remaining, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Only a true Release raises the change, so a wait resolved in the meantime does not
        // announce twice.
        if (_newConversation.Release(agentId))
        {
            Raise(NewConversationPendingChanged, agentId);
        }
    }

    /// <summary>
    /// Targets CurrentAgentId as it is at call time, which may be null.
    /// </summary>
    public Task<bool> AbortAsync(CancellationToken cancellationToken = default) => AbortAgentAsync(CurrentAgentId, cancellationToken);
}
