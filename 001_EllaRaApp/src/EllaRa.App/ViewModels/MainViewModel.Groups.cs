/*
 * Serves as the group-chat and side-panel part of the main view model. It covers group chats,
 * collaboration-space callbacks, sharing devices with assistants, the assistant's computer screen
 * window, the right-hand drawer, peer pickers on forwarded cards, and voice-call notifications.
 * Server callbacks update pending state and then re-sync the transcript and the sidebar. A local
 * group send writes a user message plus placeholder rows into the archive, records each relay in
 * _groupPending, and only then sends the relays through the session. Opening the computer screen
 * uses the generation counter _computerPageGen, so a waiting open gives up once the selected
 * assistant changes or the window opens.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Workspace;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 群聊与同事、协作空间、设备与助手的电脑、工作区窗格、语音通话、抽屉、转发卡片的选人浮层。
/// </summary>
public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    // ---- 群聊：建群、失败、成员 ----------------------------------------------------------

    /// <summary>
    /// 建群进行中：有一条还没回音的建群请求就算在建。
    /// 置回 None 等于放弃等待（卡住的建群不能让「新建群聊」一直不可点）。
    /// </summary>
    private GroupBusyAction _groupBusy
    {
        // "Creating" is derived only from whether a create request id is still pending; there is
        // no separate busy flag to keep in step.
        get => _pendingGroupCreateRequest is not null ? GroupBusyAction.Create : GroupBusyAction.None;
        set
        {
            // Assigning any value other than None leaves the pending request untouched and only
            // refreshes the command.
            if (value == GroupBusyAction.None) _pendingGroupCreateRequest = null;
            // Null-conditional, so assigning before CreateGroupCommand exists does nothing more
            // than clear the pending id.
            CreateGroupCommand?.Refresh();
        }
    }

    /// <summary>群设置页里的成员（有成员才能移出）。</summary>
    private IReadOnlyList<AgentSummary> _groupMembers => GroupMembers;

    /// <summary>
    /// Holds the last server rejection for the selected group; RefreshGroupHumansAsync clears it
    /// when the server group list is refreshed.
    /// </summary>
    private string _groupSettingsError = string.Empty;

    /// <summary>当前选中的是一个还在的群聊：群设置页、复制群 ID、添加成员都只认它。</summary>
    public bool IsGroupSettings => SelectedGroup is not null;

    /// <summary>群设置页底下的一行错：改群没改成，或成员操作超时。</summary>
    public string GroupSettingsError
        => !IsGroupSettings ? string.Empty
            : _groupSettingsError.Length > 0 ? _groupSettingsError : _agentOpError;

    /// <summary>群设置页的「添加成员」展开着没有。</summary>
    public bool IsAddingMembers
    {
        // Pure alias of IsAddingGroupMembers; the setter raises this alias's own name so bindings
        // to either name see the change.
        get => IsAddingGroupMembers;
        set
        {
            IsAddingGroupMembers = value;
            Raise(nameof(IsAddingMembers));
        }
    }

    public RelayCommand<GroupHumanRow> KickGroupHumanCommand { get; private set; } = null!;
    public RelayCommand LeaveHumanGroupCommand { get; private set; } = null!;
    public RelayCommand DissolveHumanGroupCommand { get; private set; } = null!;

    /// <summary>点了「邀请同事」：窗口去开邀请弹窗。</summary>
    public event Action? InviteColleagueRequested;

    /// <summary>收到 / 处理掉的入群邀请变了：窗口重画邀请卡。</summary>
    public event Action? GroupInvitesChanged;

    private void OpenCreateGroup()
    {
        // When creation is not allowed, the hint is shown as a warning and the window is never
        // asked to open the dialog.
        if (!CanCreateGroup)
        {
            Warning = CreateGroupHint;
            return;
        }
        GroupCreationRequested?.Invoke();
    }

    private void CopySelectedGroupId()
    {
        // Does nothing when no group is selected.
        if (SelectedGroup is not { } group) return;
        try
        {
            // Clipboard.SetText throws COMException while another process holds the clipboard;
            // that case is caught below.
            Clipboard.SetText(group.Id);
            ShowTransientNotice(SidebarCopy.CopiedConversationId);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // 剪贴板被别的程序占着：这次不复制，别把整个窗口带崩。
            Warning = "剪贴板正忙，没复制成，再试一次";
        }
    }

    /// <summary>服务器建好了群：是自己刚发的那一条，就选中它。</summary>
    private void GroupCreated(string operationId, ServerGroup group)
    {
        // The match is captured before OnGroupCreated runs, so the refresh decision uses the
        // pending id as it was when the event arrived; a null operationId never matches.
        var mine = operationId is not null && operationId == _pendingGroupCreateRequest;
        OnGroupCreated(operationId!, group);
        if (mine) CreateGroupCommand.Refresh();
    }

    /// <summary>群操作被服务器拒了：建群的放开按钮；改群的在群设置页讲出来。</summary>
    private void GroupFailed(string operationId, string groupId, string message)
    {
        // A blank message becomes a generic Chinese fallback text; otherwise the server text is
        // trimmed.
        var text = string.IsNullOrWhiteSpace(message) ? "群聊没改成，稍后再试" : message.Trim();
        // A failure of our own pending create clears busy, which nulls the pending id and
        // re-enables the command, then warns and returns without touching the settings-page error.
        if (operationId is not null && operationId == _pendingGroupCreateRequest)
        {
            _groupBusy = GroupBusyAction.None;
            Warning = text;
            return;
        }
        // Only a failure for the selected group is written to the settings page; every failure
        // other than our own create still reaches Warning below.
        if (groupId is not null && groupId == _selectedGroupId)
        {
            _groupSettingsError = text;
            Raise(nameof(GroupSettingsError));
            RaiseGroupState();
        }
        Warning = text;
    }

    /// <summary>群里别的人发来一条：正看着就重画，没看着就记一条未读。</summary>
    private void GroupHumanReceived(string groupId, ChatMessage message)
    {
        var rowId = GroupChat.RowId(groupId);
        // Ordinal comparison: group ids must match exactly, case included.
        if (string.Equals(groupId, _selectedGroupId, StringComparison.Ordinal))
        {
            SyncMessages();
        }
        else if (!UsesServerReads(rowId))
        {
            // Counts locally only when the row does not use server-side read tracking, e.g. no
            // entry becomes 1 and 2 becomes 3.
            _unread[rowId] = (_unread.TryGetValue(rowId, out var count) ? count : 0) + 1;
        }
        // The sidebar is re-synced in every branch, so previews update even when nothing is
        // counted.
        SyncConversations();
    }

    /// <summary>本地群聊的一路转发有了结果（回复或错），换掉占位那一行。</summary>
    private void GroupRelayFinished(string requestId, string? reply, string? error)
        => OnUi(() => FinishGroupRelay(requestId, reply!, error!));

    /// <summary>服务器群名单变了：选中的群没了就退出来，成员与按钮重算。</summary>
    private Task RefreshGroupHumansAsync() => _dispatcher.InvokeAsync(() =>
    {
        // Clears a stale settings error before the group list is recomputed, so an old rejection
        // doesn't outlive the refresh.
        _groupSettingsError = string.Empty;
        OnServerGroupsChanged();
        RaiseGroupHumans();
    }).Task;

    /// <summary>某个群的消息变了：侧栏摘要重算；是选中的那个群，成员与记录一起重画。</summary>
    private Task LoadSelectedGroupHumansAsync(string groupId) => _dispatcher.InvokeAsync(() =>
    {
        // Only the selected group repaints members, transcript and waiting hints; other groups
        // just refresh the sidebar summary.
        if (string.Equals(groupId, _selectedGroupId, StringComparison.Ordinal))
        {
            RaiseGroupHumans();
            SyncMessages();
            Raise(nameof(IsGroupWaiting));
            Raise(nameof(GroupTypingText));
            Raise(nameof(ShowsGroupSendWait));
        }
        SyncConversations();
    }).Task;

    /// <summary>
    /// 选中群聊时把它的记录铺上来。群不在了返回 false，交回单聊那条路。
    /// </summary>
    private bool SyncGroupMessages(string groupId)
    {
        var group = GroupOf(groupId);
        // False hands control back to the single-chat path, as the summary says.
        if (group is null) return false;
        // Clears the single-chat render marker, so the on-screen rows are no longer considered the
        // archive's.
        _renderedArchiveId = null;
        var server = IsServerGroupId(groupId);
        // Server groups read their messages from the session; local groups read them from the
        // archived group record.
        var messages = server ? _session.GroupMessagesOf(groupId) : group.Messages;
        var scope = GroupChat.RowId(groupId);
        var last = messages.Count > 0 ? messages[^1] : null;
        // Example: 12 messages whose last is "m9", 40 characters long and still streaming, give
        // "{scope}|12|m9|40|True". A growing streamed reply changes the length and forces a
        // rebuild, while an identical key returns early.
        var key = $"{scope}|{messages.Count}|{last?.Id}|{last?.Text.Length}|{last?.IsStreaming}";
        if (_renderedGroupKey == key) return true;
        _renderedGroupKey = key;
        // The unread divider is inserted into the rows first, and the result is then passed
        // through the pending-new-conversation step.
        var rows = ChatTranscript.WithPendingNewConversation(
            WithUnreadDivider(ChatTranscript.Rows(messages, scope, true)), false);
        // Whether any message is still streaming goes to ApplyRows; the view model's own
        // IsStreaming flag is reset right after.
        ApplyRows(rows, ChatTranscript.QueuedUserIds(messages), messages.Any(message => message.IsStreaming));
        IsStreaming = false;
        RaiseEmpty();
        Raise(nameof(ShowsJumpToLatest));
        Raise(nameof(IsGroupWaiting));
        Raise(nameof(GroupTypingText));
        Raise(nameof(ShowsGroupSendWait));
        FlushUnreadScroll();
        return true;
    }

    /// <summary>群聊里刚发的还没落地：服务器群看排队，本地群看还在等的转发。</summary>
    public bool ShowsGroupSendWait
        => _selectedGroupId is { } id
           && (IsServerGroupId(id)
               ? _session.HasPendingGroupSend(id)
               : _groupPending.Values.Any(pending => pending.Item1 == id));

    /// <summary>本地群聊靠网关转发：连上时才有可用的那条连接。</summary>
    private GatewayLink _gateway => new(_session);

    /// <summary>
    /// CurrentClient is the session only while its phase is Ready, and null otherwise; _gateway
    /// builds a fresh wrapper on each read.
    /// </summary>
    private readonly record struct GatewayLink(ClientSession Session)
    {
        public ClientSession? CurrentClient => Session.Phase == ConnectionPhase.Ready ? Session : null;
    }

    /// <summary>
    /// 本地群聊发一条：先把「我」这条和每个被点到的成员的占位行落进群记录，
    /// 再经网关逐个转发。返回被点到的成员是否都收到了转发。
    /// </summary>
    private async Task<bool> TrySendGroupAsync(string groupId, string text, IReadOnlyList<DraftAttachment> files,
        IReadOnlyList<string> targetIds, ClientSession client)
    {
        // Any attachment rejects the whole send before anything is written.
        if (files.Count > 0) { Warning = "群聊暂不支持附件，请先移除附件后发送"; return false; }
        var group = _archive.Group(groupId);
        if (group is null) { Warning = "这个群聊已经不在了"; return false; }
        // Member ids with no matching entry in Agents are dropped by OfType.
        var members = group.MemberAgentIds
            .Select(id => Agents.FirstOrDefault(agent => agent.Id == id))
            .OfType<AgentSummary>()
            .ToList();
        var targets = members.Where(member => targetIds.Contains(member.Id, StringComparer.Ordinal)).ToList();
        // With no valid target, the send goes to every member: members A, B, C with targetIds [X]
        // yield targets A, B, C.
        if (targets.Count == 0) targets = members;
        var body = text.Trim();
        // One relay prompt, built from the group name, all visible member names and the trimmed
        // body, is shared by every relay.
        var relayPrompt = GroupChat.RelayPrompt(group.Name, members.Select(_profiles.VisibleName).ToList(), body);
        var now = DateTimeOffset.Now;
        var relays = new List<(string Key, string SourceId, AgentSummary Target, string MessageId)>();
        foreach (var target in targets)
        {
            // 转发得挂在另一个成员名下：群里只剩它自己时发不出去。
            if (members.FirstOrDefault(member => member.Id != target.Id) is not { } source) continue;
            // Each relay gets a fresh key such as "grp-" plus 32 hex digits; its placeholder id is
            // "group-pending-" plus that key, which ties the reply back to its row.
            var key = "grp-" + Guid.NewGuid().ToString("N");
            relays.Add((key, source.Id, target, "group-pending-" + key));
        }
        // A one-member group has no other member to relay from, so relays is empty and the send is
        // refused.
        if (relays.Count == 0) { Warning = "群聊成员不足，请重新创建群聊"; return false; }

        // Copied into a new list because the group record is replaced via a with-expression
        // instead of being mutated.
        var messages = group.Messages.ToList();
        messages.Add(new ChatMessage
        {
            Id = "group-user-" + Guid.NewGuid().ToString("N"),
            Role = MessageRole.User,
            Text = text,
            Timestamp = now,
        });
        foreach (var relay in relays)
        {
            var label = _profiles.VisibleName(relay.Target);
            messages.Add(new ChatMessage
            {
                Id = relay.MessageId,
                Role = MessageRole.Assistant,
                Text = string.Empty,
                Timestamp = now.AddMilliseconds(1),
                IsStreaming = true,
                AgentLabel = label,
            });
            // The relay key maps to (groupId, placeholder id, label); ShowsGroupSendWait scans
            // Item1 for the selected group.
            _groupPending[relay.Key] = (groupId, relay.MessageId, label);
        }
        // Saved before any network call, so the user message and placeholders appear even if every
        // relay fails.
        _archive.SaveGroup(group with { Messages = messages, UpdatedAt = now });
        _archive.ClearDraft(GroupChat.DraftKey(groupId));
        RaiseGroupState();
        SyncMessages();
        ScrollRequested?.Invoke(true);

        var all = true;
        foreach (var relay in relays)
        {
            // 发不出去的那一路由会话自己报 GroupRelayFinished，占位行换成错。
            all &= await client.SendGroupRelayAsync(groupId, relay.Key, relay.SourceId, relay.Target.Id, relayPrompt);
        }
        return all;
    }

    // ---- 协作空间 ------------------------------------------------------------------------

    /// <summary>空间清单变了（已回到界面线程）：三张表整体重铺。</summary>
    private void SpacesChangedHandler() => OnSpacesChanged();

    /// <summary>新邀请到了：角标跟着服务器给的总数走。</summary>
    private void SpaceInviteArrived(int pending) => OnSpaceInviteArrived(pending);

    /// <summary>空间操作失败：讲给人听。</summary>
    private void SpaceFailed(string requestId, string error) => OnSpaceFailed(requestId, error);

    /// <summary>服务器推了「空间有变」：网页面板自己重取，本地清单再要一份。</summary>
    private async Task RefreshSharedSpacesAsync()
    {
        // The web panel is told first; the local list request follows.
        OnUi(OnSharedSpacesPushed);
        // A false result means the request was not sent, not that the server refused it.
        if (!await _session.RequestSpacesAsync())
        {
            // 没发出去：先按手里这份重铺，连上后服务器会再推。
            OnUi(RefreshSharedSpaces);
        }
    }

    // ---- 账号下的设备：共享给助手 ----------------------------------------------------------

    /// <summary>中心支不支持把电脑共享给助手。</summary>
    public bool SupportsDeviceAgentShare => _session.SupportsDeviceAgentShare;

    /// <summary>上一次共享设置没保存成功的原因。</summary>
    public string DeviceShareError
    {
        get => _deviceShareError;
        // Null becomes an empty string, so bindings never see null.
        private set => Set(ref _deviceShareError, value ?? string.Empty);
    }

    /// <summary>按设备清单重铺一组设备行：同一台复用原来那一行，勾选状态跟着清单走。</summary>
    private void FillDeviceItems(ObservableCollection<AccountDeviceItem> target, IReadOnlyList<WorkspaceDevice> devices)
    {
        // Candidates are computed once from Agents and reused for every row.
        var candidates = DeviceShare.Candidates(Agents);
        // Existing rows are indexed by device id, ignoring case, so the same device keeps its row
        // object.
        var existing = target.ToDictionary(item => item.DeviceId, StringComparer.OrdinalIgnoreCase);
        // Devices missing from the new list drop out because only listed devices are added back,
        // in list order.
        target.Clear();
        foreach (var device in devices)
        {
            if (!existing.TryGetValue(device.DeviceId, out var item))
                item = new AccountDeviceItem(device, ToggleDeviceShare);
            item.Device = device;
            item.ShowsShare = SupportsDeviceAgentShare && device.CanShareToAgents;
            // Only the remembered device id stays expanded, and only if it can show sharing.
            item.IsShareExpanded = item.ShowsShare
                && string.Equals(_shareExpandedDeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase);
            // Copied into a local so each row's callback refers to its own device.
            var deviceId = device.DeviceId;
            item.SyncOptions(candidates, (option, shared) => ChangeDeviceShare(deviceId, option.AgentId, shared));
            item.ShareSummary = DeviceShare.Summary(device, candidates);
            target.Add(item);
        }
    }

    /// <summary>一次只展开一台设备的共享列表。</summary>
    private void ToggleDeviceShare(AccountDeviceItem item)
    {
        var open = !item.IsShareExpanded;
        // Clicking an already open row closes it and forgets the remembered id.
        _shareExpandedDeviceId = open ? item.DeviceId : null;
        // Spans both the online and offline lists, so at most one row anywhere stays expanded.
        foreach (var row in AccountOnlineDevices.Concat(AccountOfflineDevices))
            row.IsShareExpanded = row.ShowsShare && ReferenceEquals(row, item) && open;
    }

    private void ChangeDeviceShare(string deviceId, string agentId, bool shared)
    {
        // The previous error is cleared before the new attempt.
        DeviceShareError = string.Empty;
        // Fire-and-forget; the outcome comes back through SendDeviceShareAsync or SyncDeviceShare.
        _ = SendDeviceShareAsync(deviceId, agentId, shared);
    }

    private async Task SendDeviceShareAsync(string deviceId, string agentId, bool shared)
    {
        // On a successful send this method changes nothing else; the server's reply arrives
        // through SyncDeviceShare.
        if (await _session.SetDeviceShareAsync(deviceId, agentId, shared)) return;
        OnUi(() =>
        {
            // While connected a generic error text is shown; while offline a specific text is
            // shown. The list is then refilled from current data either way.
            DeviceShareError = IsConnected ? DeviceShare.ErrorText(null, null) : "没连上服务器，共享设置没改成";
            FillDevices();
        });
    }

    /// <summary>中心对共享设置的回音：失败就讲原因，清单按回滚后的重铺。</summary>
    private void SyncDeviceShare(ServerEvent serverEvent)
    {
        // Any event type other than device_share_error clears the error.
        DeviceShareError = serverEvent.Type == "device_share_error"
            ? DeviceShare.ErrorText(serverEvent.Code, serverEvent.ErrorText)
            : string.Empty;
        FillDevices();
    }

    // ---- 助手的电脑（画面窗） ---------------------------------------------------------------

    /// <summary>点开画面：App 去开（或拎起）这只助手的画面窗 → (agentId, 名字, 画面页)。</summary>
    public event Action<string, string, Uri>? ComputerRequested;

    /// <summary>这只助手的画面窗在不在（App 接到 ComputerWindow.IsOpenFor）。</summary>
    public Func<string, bool>? ComputerWindowOpen { get; set; }

    /// <summary>把这只助手已开的画面窗拎到前面，拿到了返回 true（App 接到 ComputerWindow.TryActivate）。</summary>
    public Func<string, bool>? ComputerWindowActivate { get; set; }

    /// <summary>
    /// Created lazily on first use and reused afterwards.
    /// </summary>
    private ComputerView ComputerPage => _computerView ??= new ComputerView();

    /// <summary>网关有没有报助手电脑能力。</summary>
    public bool SupportsAgentComputer => !TestNoComputer && _session.Supports(ComputerView.Feature);

    /// <summary>抽屉里「电脑」这一页给不给：云端助手的单聊，且网关支持。</summary>
    public bool ShowsComputerTab
        => IsAgentConversation && SelectedAgent is { IsLocal: false } && SupportsAgentComputer;

    public bool ShowsComputerPage => ShowsInspector && InspectorPage == InspectorPage.Computer;

    public ComputerStatus ComputerPageStatus => _computerPageStatus;

    public string ComputerStatusText => ComputerView.StatusText(_computerPageStatus);

    public bool IsComputerOpening => _computerPageStatus == ComputerStatus.Opening;

    public RelayCommand ShowComputerPageCommand => _showComputerPage ??= new RelayCommand(() =>
    {
        // Guarded here as well as in canExecute, because the tab can disappear between the check
        // and the click.
        if (!ShowsComputerTab) return;
        // The sidebar is collapsed only when the drawer is opening, not when it is already open.
        if (!ShowsInspector) CollapseSidebarForDrawer();
        InspectorPage = InspectorPage.Computer;
        ShowsInspector = true;
        RaiseComputerPage();
    }, () => ShowsComputerTab);

    /// <summary>
    /// Disabled while the status is Opening, so repeated clicks can't start overlapping waits.
    /// </summary>
    public AsyncCommand OpenComputerScreenCommand => _openComputerScreenCommand ??= new AsyncCommand(
        () => OpenComputerAsync(SelectedAgent?.Id),
        () => ShowsComputerTab && _computerPageStatus != ComputerStatus.Opening);

    /// <summary>
    /// 开画面窗：已开着就拎到前面；否则等网关就绪（最多 <see cref="ComputerWakeTimeout"/>）再请 App 开窗。
    /// </summary>
    private async Task OpenComputerAsync(string? agentId)
    {
        // Returns silently for a null id, missing support, an unknown assistant or a local
        // assistant.
        if (agentId is null || !SupportsAgentComputer
            || Agents.FirstOrDefault(a => a.Id == agentId) is not { IsLocal: false } agent) return;
        // An already-open window is brought to the front and marked Open without waiting.
        if (ComputerWindowActivate?.Invoke(agentId) == true)
        {
            SetComputerStatus(agentId, ComputerStatus.Open);
            return;
        }
        // Example: gen becomes 5; if a switch of assistant bumps _computerPageGen to 6 during a
        // delay, the loop sees the mismatch and abandons this open.
        var gen = ++_computerPageGen;
        _computerPageAgent = agentId;
        _computerWakingSince = DateTimeOffset.Now;
        SetComputerStatus(agentId, ComputerStatus.Opening);
        // Polls every ComputerFastPollInterval until connected or ComputerWakeTimeout has passed
        // since the wait began.
        while (!IsConnected && DateTimeOffset.Now - _computerWakingSince < ComputerWakeTimeout)
        {
            await Task.Delay(ComputerFastPollInterval);
            if (gen != _computerPageGen) return;   // 换了助手或窗已开：这一轮作废
        }
        _computerWakingSince = null;
        if (!IsConnected)
        {
            SetComputerStatus(agentId, ComputerStatus.Unavailable);
            // The note is set after the status change but is reported by the RaiseComputerPage
            // call that follows.
            _computerScreenNote = "没连上服务器，画面打不开，连上后再试";
            RaiseComputerPage();
            return;
        }
        _computerScreenNote = null;
        // The page object is told of the request before the App is asked to open the window.
        ComputerPage.Requested(agentId);
        ComputerRequested?.Invoke(agentId, _profiles.VisibleName(agent), ComputerPage.PageFor(agentId));
    }

    /// <summary>画面窗开了或关了（ComputerWindow.OpenChanged）。</summary>
    public void OnComputerWindowChanged(string agentId)
    {
        // A missing callback counts as closed.
        var open = ComputerWindowOpen?.Invoke(agentId) ?? false;
        ComputerPage.Changed(agentId, open);
        // Bumping the generation only for the tracked assistant cancels an open that is still
        // waiting for it.
        if (string.Equals(agentId, _computerPageAgent, StringComparison.OrdinalIgnoreCase)) _computerPageGen++;
        SetComputerStatus(agentId, open ? ComputerStatus.Open : ComputerStatus.Idle);
    }

    /// <summary>教学录制交给了助手、画面窗收起：回到和它的对话。</summary>
    public void OnComputerTeachSaved(string agentId)
    {
        ComputerPage.Changed(agentId, false);
        SetComputerStatus(agentId, ComputerStatus.Idle);
        // The conversation is only opened when it isn't already the selected one.
        if (!string.Equals(SelectedAgent?.Id, agentId, StringComparison.OrdinalIgnoreCase)) OpenAgentById(agentId);
        var name = Agents.FirstOrDefault(agent => agent.Id == agentId) is { } found ? _profiles.VisibleName(found) : "助手";
        ShowTransientNotice($"这次示范已交给「{name}」学习");
    }

    /// <summary>画面窗里点了「重试」、窗已关：重新开一次。</summary>
    public void ReopenComputer(string agentId)
    {
        // Marked closed first, so the reopen is not treated as an already-open window.
        ComputerPage.Changed(agentId, false);
        _ = OpenComputerAsync(agentId);
    }

    /// <summary>换了助手或网关能力变了：电脑页给不给、状态是哪一种，重新算。</summary>
    private void RefreshComputerAvailability()
    {
        var agentId = SelectedAgent?.Id;
        // When the assistant changes, the generation is bumped and waiting time and notes are
        // dropped, which cancels any open still waiting for the old assistant.
        if (!string.Equals(agentId, _computerPageAgent, StringComparison.OrdinalIgnoreCase))
        {
            _computerPageGen++;
            _computerPageAgent = agentId;
            _computerWakingSince = null;
            _computerScreenNote = null;
        }
        // The status is Unavailable with no assistant or no tab, Open if either the App or the
        // page reports it open, and Idle otherwise.
        _computerPageStatus = agentId is null || !ShowsComputerTab ? ComputerStatus.Unavailable
            : ComputerWindowOpen?.Invoke(agentId) == true || ComputerPage.IsOpen(agentId) ? ComputerStatus.Open
            : ComputerStatus.Idle;
        Raise(nameof(InspectorPage));
        RaiseComputerPage();
    }

    private void SetComputerStatus(string agentId, ComputerStatus status)
    {
        // Status for an assistant that isn't selected is ignored, so a background window event
        // cannot overwrite the visible status.
        if (!string.Equals(agentId, SelectedAgent?.Id, StringComparison.OrdinalIgnoreCase)) return;
        _computerPageAgent = agentId;
        _computerPageStatus = status;
        RaiseComputerPage();
    }

    public string ComputerScreenNote => _computerScreenNote ?? string.Empty;

    /// <summary>抽屉换页 / 开合都会走到这里：电脑页、工作区窗格、抽屉开关一起报。</summary>
    private void RaiseComputerPage()
    {
        Raise(nameof(ShowsComputerTab));
        Raise(nameof(ShowsComputerPage));
        Raise(nameof(ComputerPageStatus));
        Raise(nameof(ComputerStatusText));
        Raise(nameof(IsComputerOpening));
        Raise(nameof(ComputerScreenNote));
        Raise(nameof(SupportsAgentComputer));
        Raise(nameof(IsWorkspacePaneOpen));
        Raise(nameof(IsInspectorOpen));
        // Null-conditional because both commands are created lazily on first access.
        _showComputerPage?.Refresh();
        _openComputerScreenCommand?.Refresh();
    }

    // ---- 工作区窗格与抽屉 --------------------------------------------------------------------

    /// <summary>工作区窗格：抽屉开在「工作空间」页。</summary>
    public bool IsWorkspacePaneOpen => ShowsScreenInspector;

    /// <summary>Ctrl+- 开合工作区窗格，和抽屉上的工作空间开关是同一件事。</summary>
    public RelayCommand ToggleWorkspacePaneCommand => ToggleScreenCommand;

    /// <summary>右侧抽屉开着没有；关上时侧栏按需要还原。</summary>
    public bool IsInspectorOpen
    {
        get => ShowsInspector;
        // Alias of ShowsInspector, so both names stay in step.
        set => ShowsInspector = value;
    }

    private object? _inspectorContext;

    /// <summary>浮层里正在看的那一项（浮层全关了就清掉）。</summary>
    public object? InspectorContext
    {
        get => _inspectorContext;
        set => Set(ref _inspectorContext, value);
    }

    // ---- 转发卡片的选人浮层 --------------------------------------------------------------------

    /// <summary>当前开着选人浮层的那条消息。</summary>
    public MessageItem? OpenPeerPickerRow
        => Rows.OfType<MessageItem>().FirstOrDefault(item => item.IsPeerPickerOpen);

    /// <summary>关掉所有开着的选人浮层；真关了一个才返回 true（Esc 才算用掉）。</summary>
    public bool ClosePeerPickers()
    {
        var closed = false;
        // Every open picker is closed, not only the first one found.
        foreach (var item in Rows.OfType<MessageItem>())
        {
            if (!item.IsPeerPickerOpen) continue;
            item.IsPeerPickerOpen = false;
            closed = true;
        }
        return closed;
    }

    // ---- 语音通话 ----------------------------------------------------------------------------

    /// <summary>输入框边上的通话钮：能打电话、且不在看着这通电话的胶囊时给。</summary>
    public bool ShowsComposerCall => ShowsCallButton && ShowsComposer && !IsCallCapsuleVisible;

    /// <summary>挂断/收尾在后台做完；出错讲一句，最后把通话状态重报一遍。</summary>
    private async Task ObserveCallCleanupAsync(Task cleanup)
    {
        try
        {
            // ConfigureAwait(false) may resume off the UI thread, which is why the later UI work
            // goes through OnUi.
            await cleanup.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception message is shown directly as a transient notice.
            OnUi(() => ShowTransientNotice(ex.Message));
        }
        finally
        {
            // Runs whether the cleanup succeeded or threw, so the call UI always reflects the
            // final state.
            OnUi(RaiseCallState);
        }
    }

    private void RaiseCallState()
    {
        Raise(nameof(IsInCall));
        Raise(nameof(CallIslandText));
        Raise(nameof(CallTranscriptHint));
        Raise(nameof(CallSettingsHint));
        Raise(nameof(HasNoCallCaptions));
        Raise(nameof(IsCallFailureVisible));
        Raise(nameof(CallFailureTitle));
        Raise(nameof(CallFailureDetail));
        Raise(nameof(HasCallFailureDetail));
        Raise(nameof(CallNeedsMicSettings));
        Raise(nameof(ShowsCallFailureClose));
        Raise(nameof(CallSpeakerLevel));
        Raise(nameof(CallMicLevel));
        Raise(nameof(IsCallConnecting));
        Raise(nameof(IsCallLive));
        Raise(nameof(IsCallMuted));
        Raise(nameof(CallAgentId));
        Raise(nameof(CallAgentName));
        Raise(nameof(CallAgentAvatar));
        Raise(nameof(HasCallCaptions));
        Raise(nameof(HasCallTasks));
        Raise(nameof(CallMuteText));
        Raise(nameof(CallElapsed));
        Raise(nameof(CallStatusText));
        Raise(nameof(CallLimitHint));
        // These commands may not exist yet, hence the null-conditional refreshes.
        _hangUpCallCommand?.Refresh();
        _toggleCallMuteCommand?.Refresh();
        _toggleCallTranscriptCommand?.Refresh();
        _toggleCallSettingsCommand?.Refresh();
        _dismissCallFailureCommand?.Refresh();
        RaiseCallAvailability();
    }

    /// <summary>
    /// 助手之间的「通话」（转发）归属还没定下来时每秒重画一次：
    /// 进度条与转发卡片按最新的转发顺序重新归到发起的一方。
    /// </summary>
    private void RebuildCallVideoFrames()
    {
        // Clearing both render keys makes SyncMessages rebuild single and group transcripts even
        // when counts and last messages are unchanged.
        _renderedExchangeKey = null;
        _renderedGroupKey = null;
        SyncMessages();
        RebuildForkChips();
    }
}
