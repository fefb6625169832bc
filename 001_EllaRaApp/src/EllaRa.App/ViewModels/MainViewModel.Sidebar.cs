using System.Windows;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>侧栏：会话列表、置顶、侧栏分组、隐藏、阅读态、页签与选中。</summary>
public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    // 组头行的 id 前缀（组头长成一行，id 与会话行不会撞）。
    private const string SidebarGroupRowPrefix = "sidebar-group:";

    // 把侧栏收窄到某一只助手（它的实时会话和历史会话）；null = 不收窄。
    private string? _agentFilter;
    // 侧栏正在列某只助手的历史会话；非空时名单变化不重排列表。
    private string? _historyFilter;
    // 正在生效的消息搜索词；名单到齐后要按它重搜一遍。
    private string? _messageFilter;
    // 过滤 / 搜索等名单到齐后再套一遍。
    private bool _matchListOnAgents;
    // 新建中、服务器还没回声的助手：id → 名字，先占一行。
    private readonly Dictionary<string, string> _localNames = new(StringComparer.OrdinalIgnoreCase);
    // 本机偏好（单独一个文件）：折叠着的侧栏分组。
    private readonly DevicePrefs _prefs = DevicePrefs.Load();
    private bool _collapsedSeeded;
    // 服务器上一次下发的会话偏好快照：会话键 → 偏好。
    private Dictionary<string, ConversationPref> _serverPrefs = new(StringComparer.OrdinalIgnoreCase);
    private MainTab _selectedTab = MainTab.Conversation;
    private bool _agentListBusy;
    // 最近一次交给阅读闸门的目标（同一目标不重复起闸）。
    private ReadTarget? _observedRead;
    // 进会话时记下的「读到哪一刻」，用来画「以下为新消息」。
    private long? _unreadSinceMs;
    private RelayCommand<MainTab>? _selectTabCommand;
    private RelayCommand<AgentSummary?>? _filterAgentCommand;

    // ===================================================================================
    //                                         选中 / 页签
    // ===================================================================================

    /// <summary>当前会话的 id：群聊是群 id，单聊是助手 id，都没有时为空串。</summary>
    public string ActiveId => _selectedGroupId ?? SelectedAgent?.Id ?? string.Empty;

    public string? SelectedAgentId => SelectedAgent?.Id;

    /// <summary>侧栏里代表当前会话的那一行（列表每次重建，按 id 重新认）。</summary>
    public ConversationRow? SelectedRow
    {
        get
        {
            var id = _selectedGroupId is { } groupId ? GroupChat.RowId(groupId)
                : _viewingArchiveId ?? SelectedAgent?.Id;
            if (id is null) return null;
            return Conversations.FirstOrDefault(row => string.Equals(row.Id, id, StringComparison.Ordinal))
                ?? (_selectedConversation is { } selected && string.Equals(selected.Id, id, StringComparison.Ordinal) ? selected : null);
        }
    }

    public MainTab SelectedTab
    {
        get => _selectedTab;
        private set
        {
            if (!Set(ref _selectedTab, value)) return;
            CloseExchangeCommand.Refresh();
            ToggleInspectorCommand.Refresh();
            OpenGroupSettingsCommand.Refresh();
        }
    }

    /// <summary>Ctrl+0 这类快捷键切页签。</summary>
    public RelayCommand<MainTab> SelectTabCommand => _selectTabCommand ??= new RelayCommand<MainTab>(OpenTab);

    /// <summary>切到某个页签：群聊页签没开着群时打开列表里的第一个群，协作记录页签请求窗口打开记录。</summary>
    private void OpenTab(MainTab tab)
    {
        if (tab == MainTab.Group && _selectedGroupId is null)
        {
            var group = Conversations.FirstOrDefault(row => row.IsGroup);
            if (group is null)
            {
                ShowTransientNotice("还没有群聊");
                return;
            }
            SelectedConversation = group;
        }
        SelectedTab = tab;
        if (tab == MainTab.Exchange) ExchangeLogRequested?.Invoke();
    }

    /// <summary>打开设置窗口的某一页（空 = 首页）。</summary>
    private void Open(string? page) => SettingsRequested?.Invoke(page ?? string.Empty);

    /// <summary>回答问题卡：问题 id 和所选答案。</summary>
    private void AnswerQuestion(string questionId, IReadOnlyList<string> answers)
    {
        if (string.IsNullOrEmpty(questionId) || answers.Count == 0) return;
        _ = AnswerAsync();

        async Task AnswerAsync()
        {
            if (!await _session.AnswerQuestionAsync(questionId, answers))
                OnUi(() => ShowTransientNotice("回答没发出去，连上后再试"));
        }
    }

    /// <summary>侧栏展开着（不是收成窄条）。</summary>
    public bool IsSidebarOpen
    {
        get => !IsSidebarRail;
        set
        {
            if (value == !IsSidebarRail) return;
            IsSidebarRail = !value;
            _restoreSidebarWhenDrawerCloses = false;
            Raise(nameof(IsSidebarOpen));
            SidebarSettled?.Invoke();
        }
    }

    /// <summary>按行 id / 助手 id / 会话键选中一行；列表里没有时退回按助手选。</summary>
    private void SelectRow(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        var row = Conversations.FirstOrDefault(r => !r.IsSidebarGroupHeader
            && (string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.ConversationKey, id, StringComparison.OrdinalIgnoreCase)));
        if (row is not null)
        {
            if (!ReferenceEquals(row, SelectedConversation)) SelectedConversation = row;
            return;
        }
        if (Agents.FirstOrDefault(agent => string.Equals(agent.Id, id, StringComparison.OrdinalIgnoreCase)) is { } found)
        {
            LeaveGroup();
            SelectedAgent = found;
            ViewArchive(null, true);
            SyncConversations();
        }
    }

    /// <summary>打开某只助手的会话（消息里的名字、通话岛、通知都走这里）。</summary>
    private void OpenAgentById(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        if (Agents.FirstOrDefault(agent => string.Equals(agent.Id, agentId, StringComparison.OrdinalIgnoreCase)) is not { } agent)
        {
            ShowTransientNotice("这个 Bot 已经不在列表里了");
            return;
        }
        SelectedTab = MainTab.Conversation;
        SelectRow(agent.Id);
        if (_viewingArchiveId is not null || _exchangePeerId is not null) ViewArchive(null, true);
    }

    /// <summary>打开某个群聊；群列表还没到时先记下，到了再开。</summary>
    private void OpenGroupById(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return;
        if (GroupOf(groupId) is null)
        {
            if (TakesGroups && !_session.ServerGroupsListed) _pendingOpenGroupId = groupId;
            else Warning = "这个群聊已经不在了";
            return;
        }
        SelectedTab = MainTab.Conversation;
        SelectGroup(groupId);
        SyncConversations();
    }

    /// <summary>托盘 / 通知点进来：打开这只助手并停到最新（或第一条未读）。</summary>
    public void RevealAgent(string agentId)
    {
        OpenAgentById(agentId);
        if (string.Equals(SelectedAgent?.Id, agentId, StringComparison.OrdinalIgnoreCase)) ScrollToLatestOrUnread();
    }

    /// <summary>启动 / 名单到齐时还没有选中：按上次打开的会话和主 Bot 决定；都没有就留空等。</summary>
    private void SelectInitialAgent()
    {
        if (SelectedAgent is not null || _selectedGroupId is not null) return;
        if (SelectStartupConversation()) return;
        ResumeStartupAgent();
    }

    /// <summary>按 Bot / 群 / 群成员 id 取当前显示名，认不出返回 null。</summary>
    private string? NameOf(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (Agents.FirstOrDefault(agent => string.Equals(agent.Id, id, StringComparison.OrdinalIgnoreCase)) is { } agent)
            return _profiles.VisibleName(agent);
        var groupId = GroupChat.GroupIdOf(id) ?? id;
        if (GroupOf(groupId) is { } group) return group.Name;
        if (_selectedGroupId is { } current && _session.GroupById(current) is { } server)
        {
            var name = server.MemberName(id);
            if (!string.IsNullOrEmpty(name) && !string.Equals(name, id, StringComparison.Ordinal)) return name;
        }
        return _localNames.TryGetValue(id, out var local) ? local : null;
    }

    // ===================================================================================
    //                                         会话列表
    // ===================================================================================

    /// <summary>新建 / 撤销 Bot 之类的名单写操作进行中：列表冻住，横幅说明。</summary>
    public bool AgentListBusy
    {
        get => _agentListBusy;
        set
        {
            if (!Set(ref _agentListBusy, value)) return;
            if (!value) _agentOpTimeout.Stop();
            Raise(nameof(ShowsSidebarEmpty));
            Raise(nameof(EmptyRosterScreen));
        }
    }

    /// <summary>名单里有不止一只助手时才给「按助手筛」的入口。</summary>
    public bool HasAgentFilters => Agents.Count > 1;

    public bool ShowsSidebarEmpty => !HasQuery && !_agentListBusy && Conversations.Count == 0;

    /// <summary>侧栏空着时给哪一屏：账号明说不能再建 Agent 时只讲原因，否则「创建第一个 Agent」。</summary>
    public EmptyRosterScreen EmptyRosterScreen => !ShowsSidebarEmpty ? EmptyRosterScreen.None
        : Entitlement?.CanCreateAgent == false ? EmptyRosterScreen.Locked : EmptyRosterScreen.CreateFirst;

    /// <summary>「按助手看」选了一只（或正列着唯一那只的历史）：给「显示全部」。</summary>
    public bool IsAgentFiltered => _agentFilter is not null || _historyFilter is not null;

    /// <summary>「按助手看」菜单（AgentMenuItems）的一项；null = 显示全部。</summary>
    public RelayCommand<AgentSummary?> FilterAgentCommand => _filterAgentCommand ??= new RelayCommand<AgentSummary?>(FilterAgent);

    /// <summary>
    /// 不止一只助手时收窄到这一只（它的实时会话和历史会话）；只有一只时不必收窄，
    /// 只把它的历史会话列进来（列着时名单变化不重排）。
    /// </summary>
    private void FilterAgent(AgentSummary? agent)
    {
        _agentFilter = HasAgentFilters ? agent?.Id : null;
        _historyFilter = HasAgentFilters ? null : agent?.Id;
        SyncConversations();
    }

    /// <summary>「移到分组」菜单：现有的用户分组，按服务器顺序。</summary>
    public IReadOnlyList<SidebarGroupChoice> SidebarGroupChoices
        => _sidebarGroups.OrderBy(group => group.SortOrder).ThenBy(group => group.CreatedMs)
            .Select(group => new SidebarGroupChoice(group.GroupId, group.Name)).ToList();

    /// <summary>
    /// 重建侧栏：助手的实时会话、群聊、（收窄时）历史会话和新建中的占位行，
    /// 按「置顶（服务器顺序）→ 用户分组（组头 + 组员）→ 其余按最近活动」排好。
    /// 同步进行中再次触发时只记一笔，做完这一轮再补一轮。
    /// </summary>
    private void SyncConversations()
    {
        if (_syncingConversations)
        {
            _conversationSyncPending = true;
            return;
        }
        _syncingConversations = true;
        try
        {
            do
            {
                _conversationSyncPending = false;
                ReplaceConversations(BuildConversationRows());
            }
            while (_conversationSyncPending);
        }
        finally
        {
            _syncingConversations = false;
        }
        BotAvatarView.Activity.Update(_workingShown);
        RaiseSidebarState();
    }

    /// <summary>名单变了：按当前排序规则重排（历史会话列着时不动）。</summary>
    private void ApplyConversationOrder()
    {
        if (_historyFilter is not null) return;
        SyncConversations();
    }

    /// <summary>按助手收窄的列表重排一遍；收窄的那只助手已不在名单里就取消收窄。</summary>
    private void ApplyRowOrder()
    {
        if (_agentFilter is not null && !Agents.Any(agent => string.Equals(agent.Id, _agentFilter, StringComparison.OrdinalIgnoreCase)))
        {
            if (Agents.Count == 0) { _matchListOnAgents = true; return; }
            _agentFilter = null;
        }
        SyncConversations();
    }

    /// <summary>按生效中的搜索词重搜消息（名单到齐后调用）：名字命中和消息命中一起刷新。</summary>
    private void ApplyMessageSearch()
    {
        if (_messageFilter is null) return;
        if (!string.Equals(_query, _messageFilter, StringComparison.Ordinal))
        {
            Query = _messageFilter;   // Query 的 setter 会重排列表并排队搜索
            return;
        }
        SyncConversations();
        RefreshMessageHits();
    }

    private List<ConversationRow> BuildConversationRows()
    {
        var query = _query.Trim();
        var searching = query.Length > 0;
        var rows = new List<ConversationRow>();
        var previews = new Dictionary<string, ChatMessage?>(StringComparer.Ordinal);

        foreach (var agent in Agents)
        {
            if (_agentFilter is not null && !string.Equals(agent.Id, _agentFilter, StringComparison.OrdinalIgnoreCase)) continue;
            var messages = _session.MessagesOf(agent.Id);
            var preview = previews[agent.Id] = ChatTranscript.LastPreview(messages);
            rows.Add(new ConversationRow(agent.Id, agent.Id, _profiles.VisibleName(agent))
            {
                ConversationKey = agent.Id,
                // 还没有一条消息：预览处说历史正在同步 / 同步失败
                Preview = preview is not null ? SidebarPreviewText(preview) : _session.PreviewSyncOf(agent.Id) switch
                {
                    PreviewSync.Syncing => "正在同步记录…",
                    PreviewSync.Failed => "记录同步失败",
                    _ => string.Empty,
                },
                Timestamp = preview?.Timestamp ?? messages.LastOrDefault()?.Timestamp ?? DateTimeOffset.MinValue,
                AvatarUrl = agent.AvatarUrl,
                Pinned = IsPinnedKey(agent.Id),
                IsMainBot = _primaryKey is { } primary && string.Equals(primary, agent.Id, StringComparison.OrdinalIgnoreCase),
                SidebarGroupId = SidebarGroupOfKey(agent.Id),
                IsWorking = _workingShown.Contains(agent.Id, StringComparer.OrdinalIgnoreCase) || _session.IsAgentWorking(agent.Id),
            });
        }

        // 新建中、服务器还没列出来的助手先占一行。
        foreach (var (id, name) in _localNames)
        {
            if (Agents.Any(agent => string.Equals(agent.Id, id, StringComparison.OrdinalIgnoreCase))) continue;
            rows.Add(new ConversationRow(id, id, name.Length > 0 ? name : id)
            {
                ConversationKey = id,
                Preview = "正在创建…",
                Timestamp = DateTimeOffset.MaxValue,
                IsWorking = true,
            });
        }

        if (_agentFilter is null)
        {
            foreach (var group in SidebarGroupsForList())
            {
                var rowId = GroupChat.RowId(group.Id);
                var preview = previews[rowId] = ChatTranscript.LastPreview(group.Messages);
                rows.Add(new ConversationRow(rowId, string.Empty, group.Name)
                {
                    GroupId = group.Id,
                    ConversationKey = rowId,
                    IsGroup = true,
                    Preview = SidebarPreviewText(preview),
                    Timestamp = preview?.Timestamp ?? group.UpdatedAt,
                    Pinned = IsPinnedKey(rowId),
                    SidebarGroupId = SidebarGroupOfKey(rowId),
                    IsWorking = _groupWorking.TryGetValue(group.Id, out var working) && working,
                });
            }
        }

        // 收窄到一只助手、或在列它的历史时，带上它已关闭的历史会话。
        var historyAgent = _historyFilter ?? _agentFilter;
        if (historyAgent is not null)
        {
            foreach (var thread in _archive.Threads(historyAgent))
            {
                var preview = previews[thread.Id] = thread.Preview;
                rows.Add(new ConversationRow(thread.Id, thread.AgentId, thread.Title)
                {
                    ConversationKey = thread.AgentId,
                    IsLive = false,
                    Preview = SidebarPreviewText(preview),
                    Timestamp = thread.ClosedAt,
                });
            }
        }

        // 隐藏的助手（不搜索、不收窄时不列）、按名字 / id / 预览搜索、置顶在前再按最近：都交给 ConversationList。
        var byId = new Dictionary<string, ConversationRow>(StringComparer.Ordinal);
        foreach (var row in rows) byId.TryAdd(row.Id, row);
        rows = ConversationList.Items(byId.Values.Select(row => new AgentSummary(row.Id, row.DisplayName)).ToList(), query,
                id => previews.GetValueOrDefault(id), id => byId[id].Timestamp, summary => summary.Name,
                pinned: id => byId[id].Pinned,
                hidden: _agentFilter is null ? id => !byId[id].IsGroup && byId[id].IsLive && _profiles.IsHidden(id) : null)
            .Select(item => byId[item.AgentId]).ToList();
        foreach (var row in rows)
        {
            if (!row.IsLive) continue;
            row.UnreadCount = UnreadCountOf(row);
            row.NeedsYou = NeedsAttention(row.IsGroup ? row.Id : ConversationItem.LiveId(row.AgentId), row.ConversationKey);
        }
        return OrderSidebarRows(rows, searching);
    }

    private IEnumerable<ConversationGroup> SidebarGroupsForList()
    {
        if (TakesGroups)
        {
            foreach (var server in _session.Groups) yield return ToConversationGroup(server);
        }
        else
        {
            foreach (var group in _archive.Groups()) yield return group;
        }
    }

    private static string SidebarPreviewText(ChatMessage? message)
        => message is null ? string.Empty : ChatNoise.Sanitized(message.Text).ReplaceLineEndings(" ").Trim();

    /// <summary>行已是「置顶在前、其余按最近」：置顶里再按服务器 / 待确认顺序，然后每个用户分组一个组头带组员，其余照旧。</summary>
    private List<ConversationRow> OrderSidebarRows(List<ConversationRow> rows, bool searching)
    {
        var pinned = rows.Where(row => row.Pinned)
            .OrderBy(row => _pendingPins.OrderOf(row.ConversationKey) ?? int.MaxValue)
            .ThenBy(row => _serverPrefs.TryGetValue(row.ConversationKey, out var pref) ? pref.SortOrder : int.MaxValue)
            .ToList();
        var rest = rows.Where(row => !row.Pinned).ToList();
        if (searching) return pinned.Concat(rest).ToList();

        var ordered = new List<ConversationRow>(pinned);
        foreach (var group in _sidebarGroups.OrderBy(group => group.SortOrder).ThenBy(group => group.CreatedMs))
        {
            var members = rest.Where(row => string.Equals(row.SidebarGroupId, group.GroupId, StringComparison.Ordinal)).ToList();
            var collapsed = _collapsedSidebarGroups.Contains(group.GroupId);
            ordered.Add(new ConversationRow(SidebarGroupRowPrefix + group.GroupId, string.Empty, group.Name)
            {
                SidebarGroupId = group.GroupId,
                IsSidebarGroupHeader = true,
                MemberCount = members.Count,
                IsWorking = members.Any(row => row.IsWorking),
                UnreadCount = members.Sum(row => row.UnreadCount),
                NeedsYou = members.Any(row => row.NeedsYou),
                IsCollapsed = collapsed,
            });
            if (!collapsed) ordered.AddRange(members);
        }
        var known = _sidebarGroups.Select(group => group.GroupId).ToHashSet(StringComparer.Ordinal);
        ordered.AddRange(rest.Where(row => row.SidebarGroupId is null || !known.Contains(row.SidebarGroupId)));
        return ordered;
    }

    /// <summary>整批换行；行的集合和顺序都没变时只原地刷新会跳动的状态，免得列表闪、选中丢。</summary>
    private void ReplaceConversations(List<ConversationRow> rows)
    {
        var same = rows.Count == Conversations.Count
            && rows.Select(row => (row.Id, row.DisplayName, row.Preview, row.Pinned, row.IsMainBot, row.SidebarGroupId, row.IsCollapsed, row.MemberCount))
                .SequenceEqual(Conversations.Select(row => (row.Id, row.DisplayName, row.Preview, row.Pinned, row.IsMainBot, row.SidebarGroupId, row.IsCollapsed, row.MemberCount)));
        if (same)
        {
            for (var i = 0; i < rows.Count; i++)
            {
                Conversations[i].IsWorking = rows[i].IsWorking;
                Conversations[i].UnreadCount = rows[i].UnreadCount;
                Conversations[i].NeedsYou = rows[i].NeedsYou;
            }
        }
        else
        {
            Conversations.Clear();
            foreach (var row in rows) Conversations.Add(row);
            // 两份筛出来的视图和整张列表对不上时才重刷（FilteredViewSync），免得无谓地重排。
            foreach (var view in new[] { PinnedConversations, UnpinnedConversations })
                if (EllaRa.Core.Ui.FilteredViewSync.NeedsRefresh(view, Conversations, view.Filter)) view.Refresh();
        }
        // 选中行跟着新的行对象走（按 id 认）。
        if (_selectedConversation is { } selected
            && rows.FirstOrDefault(row => string.Equals(row.Id, selected.Id, StringComparison.Ordinal)) is { } fresh
            && !ReferenceEquals(fresh, selected))
        {
            _selectedConversation = fresh;
            Raise(nameof(SelectedConversation));
        }
    }

    private void RaiseSidebarState()
    {
        Raise(nameof(HasPinned));
        Raise(nameof(ShowsSidebarEmpty));
        Raise(nameof(EmptyRosterScreen));
        Raise(nameof(IsAgentFiltered));
        Raise(nameof(ShowsNoMatch));
        Raise(nameof(ShowsNameHitsSection));
        Raise(nameof(SelectedRow));
        Raise(nameof(SidebarGroupChoices));
        Raise(nameof(HiddenBotsVisible));
        NewConversationCommand.Refresh();
    }

    /// <summary>新建的助手找回来了：换掉占位行，由真正的那一行接替。</summary>
    private void ReplaceLocalRowWithAgent(string agentId, string name)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        _localNames.Remove(agentId);
        if (name.Length > 0
            && Agents.FirstOrDefault(agent => string.Equals(agent.Id, agentId, StringComparison.OrdinalIgnoreCase)) is { } agent
            && agent.Name.Trim().Length == 0)
        {
            // 服务器还没给名字：用户起的名字先当本机别名顶着。
            _profiles.Update(agent.Id, profile => profile.Alias.Length > 0 ? profile : profile with { Alias = name });
        }
        SyncConversations();
    }

    // ===================================================================================
    //                                    置顶 / 偏好（服务器）
    // ===================================================================================

    private bool IsPinnedKey(string key)
        => _pendingPins.Effective(key, _serverPrefs.TryGetValue(key, out var pref) && pref.Pinned);

    private string? SidebarGroupOfKey(string key)
        => _sidebarGroupOf.TryGetValue(key, out var groupId) && groupId.Length > 0 ? groupId : null;

    /// <summary>置顶 / 取消置顶：先按意愿显示，再把整串置顶顺序发给服务器；没发出去就翻回来。</summary>
    private void TogglePin(ConversationRow? row)
    {
        if (row is null || row.IsSidebarGroupHeader || !row.IsLive || row.ConversationKey.Length == 0) return;
        var key = row.ConversationKey;
        var pinned = !row.Pinned;
        _pendingPins.Request(key, pinned);
        SyncConversations();
        var order = Conversations.Where(r => r.Pinned).Select(r => r.ConversationKey).ToList();
        var prefs = order.Select(k => (k, true)).ToList();
        if (!pinned) prefs.Add((key, false));
        _ = SendAsync();

        async Task SendAsync()
        {
            if (await _session.SendConversationPrefsAsync(prefs)) return;
            OnUi(() =>
            {
                _pendingPins.Forget(key);
                SyncConversations();
                Warning = pinned ? "没连上服务器，没能置顶" : "没连上服务器，没能取消置顶";
            });
        }
    }

    /// <summary>置顶区里拖着换了位置：整串置顶顺序先按意愿显示，再像置顶那样发给服务器；没发出去就翻回来。</summary>
    public void MovePinned(ConversationRow row, string? targetId, bool after)
    {
        if (!row.Pinned || row.IsSidebarGroupHeader || row.ConversationKey.Length == 0) return;
        var order = Conversations.Where(r => r.Pinned && r != row).ToList();
        var at = targetId is null ? 0 : order.FindIndex(r => r.Id == targetId) + (after ? 1 : 0);
        order.Insert(Math.Clamp(at, 0, order.Count), row);
        var keys = order.Select(r => r.ConversationKey).ToList();
        _pendingPins.RequestOrder(keys);
        SyncConversations();
        _ = SendAsync();

        async Task SendAsync()
        {
            if (await _session.SendConversationPrefsAsync(keys.Select(k => (k, true)))) return;
            OnUi(() =>
            {
                _pendingPins.Forget(row.ConversationKey);
                SyncConversations();
                Warning = "没连上服务器，置顶顺序没改成";
            });
        }
    }

    /// <summary>一个新出现的会话键（例如刚建的助手）：套上已缓存的偏好后重排。</summary>
    private void ApplyConversationPrefs(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (_serverPrefs.TryGetValue(key, out var pref))
        {
            if (pref.Hidden is { } hidden && hidden != _profiles.IsHidden(key))
            {
                _profiles.Update(key, profile => profile with { Hidden = hidden });
                RaiseHiddenState();
            }
            if (pref.GroupId is { } groupId)
            {
                if (groupId.Length > 0) _sidebarGroupOf[key] = groupId;
                else _sidebarGroupOf.Remove(key);
            }
        }
        SyncConversations();
    }

    /// <summary>第二版侧栏偏好：用户分组列表、每个会话归哪个分组、主 Bot 键。</summary>
    private void ApplySidebarPrefsV2(ServerEvent ev)
    {
        if (ev.PrimaryKey is { } primaryKey) _primaryKey = primaryKey.Length > 0 ? primaryKey : null;
        if (ev.SidebarGroups is { } groups)
        {
            _sidebarGroups = groups.OrderBy(group => group.SortOrder).ThenBy(group => group.CreatedMs).ToList();
            if (!_collapsedSeeded)
            {
                _collapsedSeeded = true;
                _collapsedSidebarGroups.UnionWith(_prefs.CollapsedSidebarGroups);
            }
            var alive = groups.Select(group => group.GroupId).ToHashSet(StringComparer.Ordinal);
            _collapsedSidebarGroups.RemoveWhere(id => !alive.Contains(id));
        }
        foreach (var pref in ev.ConversationPrefs)
        {
            if (pref.GroupId is not { } groupId) continue;
            if (groupId.Length > 0 && !GroupChat.IsRowId(groupId)) _sidebarGroupOf[pref.ConversationKey] = groupId;
            else _sidebarGroupOf.Remove(pref.ConversationKey);
        }
        Raise(nameof(SidebarGroupChoices));
    }

    /// <summary>置顶 / 隐藏的服务器快照：放下已被确认的置顶改动，隐藏状态以服务器为准。</summary>
    private void ApplyServerPrefs(IReadOnlyList<ConversationPref> prefs)
    {
        _serverPrefs = prefs.GroupBy(pref => pref.ConversationKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        _pendingPins.Settle(prefs);
        var hiddenChanged = false;
        foreach (var pref in prefs)
        {
            if (pref.Primary) _primaryKey = pref.ConversationKey;
            if (pref.Hidden is not { } hidden || hidden == _profiles.IsHidden(pref.ConversationKey)) continue;
            hiddenChanged |= _profiles.Update(pref.ConversationKey, profile => profile with { Hidden = hidden });
        }
        if (hiddenChanged) RaiseHiddenState();
        SyncConversations();
    }

    // ===================================================================================
    //                                         右键菜单
    // ===================================================================================

    /// <summary>改名：助手打开资料编辑，群聊打开群设置。</summary>
    private void BeginRenameRow(ConversationRow row)
    {
        if (row.IsGroup && row.GroupId is { } groupId)
        {
            OpenGroupById(groupId);
            if (_selectedGroupId == groupId) OpenTab(MainTab.Settings);
            return;
        }
        if (Agents.FirstOrDefault(agent => string.Equals(agent.Id, row.AgentId, StringComparison.OrdinalIgnoreCase)) is { } agent)
            PersonaRequested?.Invoke(agent);
    }

    /// <summary>删除：助手交给窗口弹删除确认，群聊走删群。</summary>
    private void ConfirmDeleteRow(ConversationRow row)
    {
        if (row.IsGroup)
        {
            DeleteGroup(row);
            return;
        }
        if (Agents.FirstOrDefault(agent => string.Equals(agent.Id, row.AgentId, StringComparison.OrdinalIgnoreCase)) is { } agent)
            DeleteAgentRequested?.Invoke(agent);
    }

    /// <summary>删群前问一句。</summary>
    private bool ConfirmDeleteGroup()
        => MessageDialog.Confirm(Application.Current?.MainWindow, GroupDeleteCopy.Title, GroupDeleteCopy.Body,
            GroupDeleteCopy.Confirm, "取消", true);

    /// <summary>「移至新分组」：窗口问名字，再回到 <see cref="CreateSidebarGroupAsync"/>。</summary>
    private void MoveToNewGroup(ConversationRow row)
    {
        if (row.IsSidebarGroupHeader || row.ConversationKey.Length == 0) return;
        NewSidebarGroupRequested?.Invoke(row);
    }

    /// <summary>把一只助手移进某个用户分组；没发出去就翻回来。</summary>
    private void MoveBotToGroup(string agentId, string groupId)
    {
        if (string.IsNullOrEmpty(agentId) || string.IsNullOrEmpty(groupId)) return;
        var before = SidebarGroupOfKey(agentId);
        if (before == groupId) return;
        _sidebarGroupOf[agentId] = groupId;
        _collapsedSidebarGroups.Remove(groupId);
        SyncConversations();
        _ = SendGroupPrefAsync(agentId, groupId, before);
    }

    /// <summary>把一只助手移出它所在的分组（回到未分组）。</summary>
    private void RemoveBotFromGroup(string agentId)
    {
        if (string.IsNullOrEmpty(agentId) || SidebarGroupOfKey(agentId) is not { } before) return;
        _sidebarGroupOf.Remove(agentId);
        SyncConversations();
        _ = SendGroupPrefAsync(agentId, string.Empty, before);
    }

    private async Task SendGroupPrefAsync(string key, string groupId, string? before)
    {
        if (await _session.SendConversationPrefAsync(key, groupId: groupId)) return;
        OnUi(() =>
        {
            if (before is null) _sidebarGroupOf.Remove(key);
            else _sidebarGroupOf[key] = before;
            SyncConversations();
            Warning = "没连上服务器，分组没改成";
        });
    }

    private void BeginRenameGroup(ConversationRow row)
    {
        if (row.SidebarGroupId is { } groupId && row.IsSidebarGroupHeader) RenameSidebarGroupRequested?.Invoke(groupId);
        else if (row.IsGroup) BeginRenameRow(row);
    }

    private void ToggleGroupCollapse(ConversationRow? row)
    {
        if (row?.SidebarGroupId is not { } groupId || !row.IsSidebarGroupHeader) return;
        if (!_collapsedSidebarGroups.Remove(groupId)) _collapsedSidebarGroups.Add(groupId);
        _prefs.CollapsedSidebarGroups = _collapsedSidebarGroups.ToList();
        _draftSave.Stop();
        _draftSave.Start();   // 计时器到点时把 _prefs 落盘
        SyncConversations();
    }

    /// <summary>新建一个用户分组并把这一行放进去；返回帧是否发出。</summary>
    public async Task<bool> CreateSidebarGroupAsync(ConversationRow row, string name)
    {
        var trimmed = name.Trim();
        if (!SidebarGroupName.IsClean(trimmed) || row.ConversationKey.Length == 0) return false;
        return await _session.SendSidebarGroupCreateAsync(trimmed, new[] { row.ConversationKey });
    }

    /// <summary>分组改名；成功返回 null，否则是给人看的原因。</summary>
    public async Task<string?> RenameSidebarGroupAsync(string groupId, string name)
    {
        var trimmed = name.Trim();
        if (!SidebarGroupName.IsClean(trimmed)) return "分组名不能为空，最多 24 个字，也不能有无法识别的字符。";
        var reply = await _session.SendSidebarGroupRenameAsync(groupId, trimmed);
        if (!reply.Ok) return SidebarReplyError(reply);
        _sidebarGroups = _sidebarGroups.Select(group => group.GroupId == groupId ? group with { Name = trimmed } : group).ToList();
        SyncConversations();
        return null;
    }

    /// <summary>删除分组（组里的会话回到未分组）；成功返回 null，否则是原因。</summary>
    public async Task<string?> DeleteSidebarGroupAsync(string groupId)
    {
        var reply = await _session.SendSidebarGroupDeleteAsync(groupId);
        if (!reply.Ok) return SidebarReplyError(reply);
        _sidebarGroups = _sidebarGroups.Where(group => group.GroupId != groupId).ToList();
        foreach (var key in _sidebarGroupOf.Where(pair => pair.Value == groupId).Select(pair => pair.Key).ToList())
            _sidebarGroupOf.Remove(key);
        _collapsedSidebarGroups.Remove(groupId);
        SyncConversations();
        return null;
    }

    private static string SidebarReplyError(PrefsReply reply)
        => !string.IsNullOrWhiteSpace(reply.Message) ? reply.Message!
            : reply.Code is { Length: > 0 } code ? "服务器没接受（" + code + "）" : "服务器没接受，稍后再试";

    public string? SidebarGroupTitle(string groupId)
        => _sidebarGroups.FirstOrDefault(group => group.GroupId == groupId)?.Name;

    // ===================================================================================
    //                                           隐藏
    // ===================================================================================

    public bool HiddenBotsVisible => HiddenBots.Count > 0 && !HasQuery;

    /// <summary>「已隐藏 N」展开着（超出折叠线的行也露出来）。</summary>
    public bool IsHiddenExpanded
    {
        get => _hiddenExpanded;
        set
        {
            if (Set(ref _hiddenExpanded, value)) SyncHiddenBots();
        }
    }

    /// <summary>从侧栏隐藏一只助手（本机记下，并告诉服务器）。</summary>
    private void HideRow(ConversationRow? row)
    {
        if (!IsBotRow(row)) return;
        var agentId = row!.AgentId;
        if (!_profiles.Update(agentId, profile => profile with { Hidden = true })) return;
        _ = _session.SendConversationPrefAsync(agentId, hidden: true);
        RaiseHiddenState();
        SyncConversations();
        ShowTransientNotice($"已隐藏「{row.DisplayName}」，可在「已隐藏」里找回");
    }

    private void UnhideOne(HiddenBotRow? row)
    {
        if (row is null || !_profiles.Update(row.AgentId, profile => profile with { Hidden = false })) return;
        _ = _session.SendConversationPrefAsync(row.AgentId, hidden: false);
        RaiseHiddenState();
        SyncConversations();
    }

    private void UnhideAll()
    {
        var ids = HiddenBots.Select(row => row.AgentId).ToList();
        if (ids.Count == 0) return;
        foreach (var id in ids) _profiles.Update(id, profile => profile with { Hidden = false });
        foreach (var id in ids) _ = _session.SendConversationPrefAsync(id, hidden: false);
        IsHiddenExpanded = false;
        RaiseHiddenState();
        SyncConversations();
    }

    /// <summary>打开一只隐藏的助手：看它的会话，但不取消隐藏。</summary>
    private void OpenHidden(HiddenBotRow? row)
    {
        if (row is null) return;
        OpenAgentById(row.AgentId);
    }

    private void RaiseHiddenState()
    {
        SyncHiddenBots();
        Raise(nameof(HiddenBotsVisible));
        Raise(nameof(IsHiddenExpanded));
        Raise(nameof(MainBotChoices));
    }

    /// <summary>按本机资料重建「已隐藏」行；超出折叠线的行不展开时标成 BeyondFold。</summary>
    private void SyncHiddenBots()
    {
        var hidden = Agents.Where(agent => _profiles.IsHidden(agent.Id)).ToList();
        if (!hidden.Any() && _hiddenExpanded) { _hiddenExpanded = false; Raise(nameof(IsHiddenExpanded)); }
        var rows = hidden.Select((agent, index) => new HiddenBotRow(agent.Id, _profiles.VisibleName(agent), agent.AvatarUrl,
            !_hiddenExpanded && index >= HiddenBotRow.MaxVisibleRows)).ToList();
        if (!rows.SequenceEqual(HiddenBots))
        {
            HiddenBots.Clear();
            foreach (var row in rows) HiddenBots.Add(row);
        }
        Raise(nameof(HiddenBotsVisible));
        UnhideAllCommand.Refresh();
        ToggleHiddenExpandedCommand.Refresh();
    }

    // ===================================================================================
    //                                          阅读态
    // ===================================================================================

    /// <summary>这个会话的已读由服务器管（read_state_v1）；否则用本机的未读计数。</summary>
    private bool UsesServerReads(string key)
        => !string.IsNullOrEmpty(key) && !IsLocalSession && _session.Supports("read_state_v1");

    /// <summary>这个会话此刻就摆在眼前（窗口在前台、看的是它的实时记录）。</summary>
    private bool IsOpen(string conversationKey)
        => _windowActive && IsLiveConversation && _viewingKey is not null
            && string.Equals(ReadVisibility.NormalizeKey(_viewingKey), ReadVisibility.NormalizeKey(conversationKey), StringComparison.OrdinalIgnoreCase);

    /// <summary>这个会话里可以「读到」的消息（别人说的话），用来把阅读游标对到时间上。</summary>
    private IReadOnlyList<ChatMessage> ReadableProjection(string conversationKey)
    {
        var key = ReadVisibility.NormalizeKey(conversationKey);
        IReadOnlyList<ChatMessage> messages;
        if (GroupChat.GroupIdOf(key) is { } groupId)
            messages = IsServerGroupId(groupId) ? _session.GroupMessagesOf(groupId) : GroupOf(groupId)?.Messages ?? Array.Empty<ChatMessage>();
        else messages = _session.MessagesOf(key);
        return messages.Where(IsReadableMessage).ToList();
    }

    private static bool IsReadableMessage(ChatMessage message)
        => message.Role != MessageRole.User && !message.IsStreaming;

    /// <summary>侧栏角标：服务器阅读态时数游标之后的消息（手动标未读至少算 1），否则看本机计数。</summary>
    private int UnreadCountOf(ConversationRow row)
    {
        if (IsOpen(row.ConversationKey)) return 0;
        if (!UsesServerReads(row.ConversationKey)) return _unread.TryGetValue(row.Id, out var count) ? count : 0;
        var read = _session.ReadOf(row.ConversationKey);
        var readable = ReadableProjection(row.ConversationKey);
        var since = read?.ReadMs ?? 0;
        var after = read is null ? 0 : readable.Count(message => message.Timestamp.ToUnixTimeMilliseconds() > since);
        return read is { MarkedUnread: true } ? Math.Max(1, after) : after;
    }

    /// <summary>阅读态变了（本机写入或服务器推送）：就地刷新角标和「需要你」。</summary>
    private void ApplyReadSummaries()
    {
        foreach (var row in Conversations)
        {
            if (row.IsSidebarGroupHeader || !row.IsLive) continue;
            row.UnreadCount = UnreadCountOf(row);
            row.NeedsYou = NeedsAttention(row.IsGroup ? row.Id : ConversationItem.LiveId(row.AgentId), row.ConversationKey);
        }
        foreach (var header in Conversations.Where(row => row.IsSidebarGroupHeader))
        {
            var members = Conversations.Where(row => !row.IsSidebarGroupHeader && row.SidebarGroupId == header.SidebarGroupId).ToList();
            header.UnreadCount = members.Sum(row => row.UnreadCount);
            header.NeedsYou = members.Any(row => row.NeedsYou);
        }
        _badgeCount = Conversations.Where(row => !row.IsSidebarGroupHeader).Sum(row => row.UnreadCount);
    }

    /// <summary>标成未读 / 已读（右键菜单）。开着的会话标未读后，在离开前不再自动记已读。</summary>
    private void ToggleUnread(ConversationRow? row)
    {
        if (row is null || row.IsSidebarGroupHeader || !row.IsLive) return;
        var key = row.ConversationKey;
        var markUnread = !row.HasUnread;
        if (UsesServerReads(key))
        {
            var current = _session.ReadOf(key);
            ConversationRead read;
            if (markUnread)
            {
                read = new ConversationRead(key, current?.ReadMs ?? 0, current?.MessageId, MarkedUnread: true);
            }
            else
            {
                var latest = ReadableProjection(key).LastOrDefault();
                read = new ConversationRead(key, Math.Max(current?.ReadMs ?? 0, latest?.Timestamp.ToUnixTimeMilliseconds() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                    latest?.Id ?? current?.MessageId);
            }
            _ = _session.SetConversationReadAsync(read);
        }
        else if (markUnread) _unread[row.Id] = Math.Max(1, _unread.GetValueOrDefault(row.Id));
        else _unread.Remove(row.Id);
        _readSuppressedKey = markUnread && IsOpen(key) ? ReadVisibility.NormalizeKey(key) : null;
        if (markUnread) _readVisibility.Reset();
        row.UnreadCount = markUnread ? Math.Max(1, UnreadCountOf(row)) : 0;
        ApplyReadSummaries();
    }

    /// <summary>进入一个会话：记下读到哪，用来画「以下为新消息」并把视线停到那里。</summary>
    private void EnterConversation(string conversationKey)
    {
        LeaveConversation();
        _viewingKey = conversationKey;
        var key = ReadVisibility.NormalizeKey(conversationKey);
        if (UsesServerReads(key))
        {
            if (_session.ReadOf(key) is { } read)
            {
                _unreadSinceMs = read.ReadMs;
                _unreadAnchorId = read.MessageId;
            }
        }
        else
        {
            if (_unread.TryGetValue(key, out var count) && count > 0)
            {
                // 本机计数：倒数第 count 条可读消息之前就是读到的地方。
                var readable = ReadableProjection(key);
                var firstUnread = readable.Count >= count ? readable[readable.Count - count] : readable.FirstOrDefault();
                if (firstUnread is not null) _unreadSinceMs = firstUnread.Timestamp.ToUnixTimeMilliseconds() - 1;
            }
        }
        _scrollToUnread = _unreadSinceMs is not null;
    }

    /// <summary>离开当前会话：作废还在等的已读闸门和未读锚点。</summary>
    private void LeaveConversation()
    {
        _readVisibility.Reset();
        _viewingKey = null;
        _observedRead = null;
        _readTarget = null;
        _readTargetKey = null;
        _readSuppressedKey = null;
        _unreadRowId = null;
        _unreadAnchorId = null;
        _unreadSinceMs = null;
        _scrollToUnread = false;
        UnseenWhileScrolledAway = 0;
    }

    /// <summary>在第一条读到之后的别人消息前插「以下为新消息」分隔条。</summary>
    private List<ChatRow> WithUnreadDivider(List<ChatRow> rows)
    {
        _unreadRowId = null;
        if (_unreadSinceMs is not { } since) return rows;
        var index = rows.FindIndex(row => row is ChatRow.Message message
            && IsReadableMessage(message.Value)
            && message.Value.Timestamp.ToUnixTimeMilliseconds() > since
            && !string.Equals(message.Value.Id, _unreadAnchorId, StringComparison.Ordinal));
        if (index < 0) return rows;
        var count = rows.Skip(index).OfType<ChatRow.Message>().Count(message => IsReadableMessage(message.Value));
        var divider = new ChatRow.Unread(count > 1 ? $"以下 {count} 条新消息" : "以下为新消息", "unread:" + (_viewingKey ?? string.Empty));
        _unreadRowId = divider.RowId;
        var result = new List<ChatRow>(rows);
        result.Insert(index, divider);
        return result;
    }

    /// <summary>进会话后第一次有行时，把视线停到「以下为新消息」。</summary>
    private void FlushUnreadScroll()
    {
        if (!_scrollToUnread || Rows.Count == 0) return;
        _scrollToUnread = false;
        if (_unreadRowId is { } rowId && Rows.Any(row => row.Id == rowId)) ScrollToRowRequested?.Invoke(rowId);
    }

    /// <summary>切进会话后：有新消息分隔条就停到它，否则到底。</summary>
    private void ScrollToLatestOrUnread()
    {
        _scrollToUnread = false;
        if (_unreadRowId is { } rowId && Rows.Any(row => row.Id == rowId)) ScrollToRowRequested?.Invoke(rowId);
        else ScrollRequested?.Invoke(true);
    }

    /// <summary>按本次要显示的行，记下此刻屏上最新的一条可读消息。</summary>
    private void UpdateReadTarget(List<ChatRow> incoming)
    {
        var key = _viewingKey is null ? null : ReadVisibility.NormalizeKey(_viewingKey);
        var latest = incoming.OfType<ChatRow.Message>().Select(row => row.Value).LastOrDefault(IsReadableMessage);
        _readTargetKey = key;
        _readTarget = key is null || latest is null ? null : new ReadTarget(key, latest);
    }

    /// <summary>窗口该去量的已读目标：只在看实时记录时有。</summary>
    public ReadTarget? VisibleReadTarget()
        => IsLiveConversation && _readTarget is { } target && _viewingKey is not null
            && string.Equals(_readTargetKey, ReadVisibility.NormalizeKey(_viewingKey), StringComparison.Ordinal)
            ? target : null;

    /// <summary>
    /// 窗口报来的视口：可见且最新一条已完整露出时，停留够久就记已读；
    /// 不可见 / 没到底 / 目标变了都作废还在等的那次。
    /// </summary>
    public void ObserveReadViewport(ReadTarget? target, bool visible, bool bottom)
    {
        var wasActive = _windowActive;
        _windowActive = visible;
        if (!wasActive && visible) ApplyReadSummaries();
        if (target is null || !visible || !bottom)
        {
            if (_observedRead is not null) _readVisibility.Reset();
            _observedRead = null;
            return;
        }
        if (_observedRead is { } observed && observed.ConversationKey == target.ConversationKey && observed.Latest.Id == target.Latest.Id) return;
        _observedRead = target;
        _ = _readVisibility.GateAsync(() => MarkReadTarget(target),
            () => ReferenceEquals(_observedRead, target) && VisibleReadTarget()?.Latest.Id == target.Latest.Id);
    }

    private void MarkReadTarget(ReadTarget target)
    {
        if (string.Equals(_readSuppressedKey, target.ConversationKey, StringComparison.OrdinalIgnoreCase)) return;
        if (UsesServerReads(target.ConversationKey))
            _ = _session.SetConversationReadAsync(new ConversationRead(target.ConversationKey, target.ReadMs, target.Latest.Id));
        else
        {
            _unread.Remove(target.ConversationKey);
            ApplyReadSummaries();
        }
        DowngradeNeeds(target.ConversationKey);
        UnseenWhileScrolledAway = 0;
    }

    // ===================================================================================
    //                                     滚动 / 没看到的新消息
    // ===================================================================================

    /// <summary>窗口报告记录是否贴在底部；回到底部就清掉「有新消息」。</summary>
    public bool IsAtBottom
    {
        get => _isAtBottom;
        set
        {
            if (!Set(ref _isAtBottom, value)) return;
            if (value) UnseenWhileScrolledAway = 0;
            Raise(nameof(ShowsJumpToLatest));
        }
    }

    /// <summary>翻上去时新到的消息条数（「↓ N 条新消息」）。</summary>
    public int UnseenWhileScrolledAway
    {
        get => _unseenWhileScrolledAway;
        private set
        {
            if (!Set(ref _unseenWhileScrolledAway, Math.Max(0, value))) return;
            Raise(nameof(UnseenText));
            Raise(nameof(HasUnseen));
            Raise(nameof(ShowsJumpToLatest));
        }
    }

    public bool HasUnseen => _unseenWhileScrolledAway > 0;

    public string UnseenText => _unseenWhileScrolledAway > 99 ? "99+ 条新消息" : $"{_unseenWhileScrolledAway} 条新消息";

    public bool ShowsJumpToLatest => !_isAtBottom && Rows.Count > 0;

    public RelayCommand DismissUnseenCommand { get; }

    /// <summary>
    /// 没看到的新消息算处理过了：当前会话清掉「N 条新消息」；
    /// 别的助手在眼前之外跑完一轮，就刷新它的侧栏行（工作中 → 完成 / 未读）。
    /// </summary>
    private void MarkUnseenDone(string? agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        if (string.Equals(agentId, SelectedAgentId, StringComparison.Ordinal) && _selectedGroupId is null)
        {
            UnseenWhileScrolledAway = 0;
            return;
        }
        _workingShown = _session.WorkingAgents();
        if (Conversations.FirstOrDefault(row => !row.IsGroup && string.Equals(row.AgentId, agentId, StringComparison.OrdinalIgnoreCase)) is { } row)
        {
            row.IsWorking = _session.IsAgentWorking(agentId);
            row.UnreadCount = UnreadCountOf(row);
        }
        ApplyReadSummaries();
    }
}
