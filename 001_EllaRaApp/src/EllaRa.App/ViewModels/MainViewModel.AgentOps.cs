using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;

namespace EllaRa.App.ViewModels;

/// <summary>
/// The main window's view model: the agent roster, the conversation and the
/// selected agent's inspector.
/// </summary>
public sealed partial class MainViewModel : Observable, Views.ISelectionToolbarHost
{
    /// <summary>Sync the roster and refresh everything derived from it.</summary>
    void SyncAgents()
    {
        var roster = TestExtraAgents.Count == 0
            ? _session.Agents
            : _session.Agents.Concat(TestExtraAgents).ToArray();
        RaiseUsageLimit();

        // A roster push that changes nothing this view shows must not rebuild
        // the rows.
        var selectCreated = _selectCreatedAgent;
        _selectCreatedAgent = false;
        if (Agents.Count > 0 && roster.SequenceEqual(Agents))
        {
            ResumeStartupAgent();
            return;
        }

        var selectedId = SelectedAgent?.Id;
        var previousIds = Agents.Select(agent => agent.Id).ToHashSet(StringComparer.Ordinal);
        _mentionNames = null;
        Agents.Clear();
        foreach (var agent in roster) Agents.Add(agent);

        // The server dropped these agents; the local state kept for them
        // goes too.
        foreach (var gone in previousIds)
            if (!Agents.Any(agent => string.Equals(agent.Id, gone, StringComparison.Ordinal)))
                ForgetLocalAgent(gone);

        // Selection follows the user; a roster push re-stating the same agent
        // must never change which agent is selected.
        var reconciledId = EllaRa.Core.App.AgentSelectionPolicy.ReconciledId(selectedId, Agents);
        if (reconciledId is not null
            && Agents.FirstOrDefault(agent => agent.Id == reconciledId) is { } reconciled)
        {
            // The roster just replaced this agent's settings; re-read the
            // model options when its model moved.
            _selectedAgent = reconciled;
            Raise(nameof(SelectedAgent));
            Raise(nameof(Title));
            RaiseVisibleTitle();
            Raise(nameof(AgentIdLabel));
            Raise(nameof(ShowsAgentId));
            Raise(nameof(ShowsAgentIdText));
            Raise(nameof(ShowsGroupMembers));
            Raise(nameof(Placeholder));
            Raise(nameof(PersonaSummary));
            Raise(nameof(PersonaLabel));
            Raise(nameof(ShowsPersona));
            SyncPersonaDraft(force: false);

            var changedModel = _rosterModel;
            _rosterModel = reconciled.Model;
            RaiseModelState();
            if (ModelPillPolicy.RosterModelChanged(changedModel, reconciled.Model))
                _ = RefreshModelOptionsAsync(reconciled.Id);
        }
        else if (selectedId is not null)
        {
            if (_draftOwnerId == selectedId)
            {
                // The selected agent is gone; its pending draft save must not
                // write a draft nobody can reach again.
                _draftSave.Stop();
                _draftOwnerId = null;
            }
            SelectedAgent = null;
        }
        else SelectInitialAgent();

        if (selectCreated)
        {
            // Select the row the create just added.
            var created = Agents.FirstOrDefault(agent => !previousIds.Contains(agent.Id));
            if (created is not null)
            {
                SelectedAgent = created;
                AgentCreated?.Invoke();
                var createdId = created.Id;
                _ = _dispatcher.BeginInvoke(
                    () => Views.AgentAvatarView.Moods.RequestRing(createdId, BloubAnimation.Notify),
                    DispatcherPriority.ContextIdle);
            }
        }

        // Members that were waiting for a row ring once it exists.
        if (_pendingBoxRings.Count > 0)
            foreach (var landed in Agents.Where(agent => _pendingBoxRings.Remove(agent.Id)).Select(agent => agent.Id).ToList())
            {
                _ = _dispatcher.BeginInvoke(
                    () => Views.AgentAvatarView.Moods.RequestRing(landed, BloubAnimation.Notify),
                    DispatcherPriority.ContextIdle);
            }

        _archive.ReconcileGroups(Agents);
        ResumeStartupAgent();
        if (_selectedGroupId is { } selectedGroup && !IsServerGroupId(selectedGroup)
            && _archive.Group(selectedGroup) is null)
        {
            _selectedGroupId = null;
            _renderedGroupKey = null;
            Warning = "群聊成员不足，这个群已经删掉了";
            RaiseGroupState();
            SyncMessages();
        }
        Raise(nameof(UserName));
        Raise(nameof(UserIdentityDetail));
        Raise(nameof(UserInitial));
        Raise(nameof(UserPhoto));
        Raise(nameof(HasUserPhoto));
        Raise(nameof(RelayTargets));
        Raise(nameof(AgentUsage));
        Raise(nameof(AgentStorageHeadline));
        Raise(nameof(CanCreateGroup));
        Raise(nameof(CreateGroupHint));
        // Group eligibility can change without a collection change, so the
        // command is refreshed explicitly.
        CreateGroupCommand.Refresh();

        // The conversations are the middle column now, grouped by with whom.
        SyncConversations();
    }

    void ForgetLocalAgent(string agentId)
    {
        _avatars.Forget(agentId);
        _profiles.Forget(agentId);
        _unread.Remove(agentId);
        _lastFinishedReply.Remove(agentId);
        _pendingSteps.Remove(agentId);
    }

    /// <summary>Raised after a newly created agent has been selected.</summary>
    public event Action? AgentCreated;

    // 一次只做一件事：建造或移除。控件直接连接用户意图，
    // 状态机才是状态的唯一来源，按钮绝不能自己维护 busy。
    public bool IsAgentOpBusy => _agentOp != AgentOp.None;
    public string AgentOpStatus => AgentOpCopy.Status(_agentOp);
    public string CreateAgentText => AgentOpCopy.CreateButtonText(_agentOp == AgentOp.Create);
    public string AgentOpError => _agentOpError;
    public bool AgentOpIdle => !IsAgentOpBusy;
    public bool ShowsAgentOpStatus => AgentOpStatus.Length > 0;
    public bool ShowsAgentOpError => !IsAgentOpBusy && _agentOpError.Length > 0;
    public string CreateAgentBlockedHint
        => AgentOpCopy.CreateBlocked(IsConnected, Entitlement?.CanCreateAgent) ?? string.Empty;
    public bool ShowsCreateAgentBlocked
        => !IsAgentOpBusy && CreateAgentBlockedHint.Length > 0;

    public void AssumeNewAgentDefaultForPreview(string modelRef)
    {
        _newAgentDefaultModel = modelRef;
    }

    public void AssumeAgentOpForPreview(AgentOp op, string error = "")
    {
        _agentOp = op;
        _agentOpError = error;
        RaiseAgentOpState();
    }

    void RaiseAgentOpState()
    {
        Raise(nameof(IsAgentOpBusy));
        Raise(nameof(AgentOpIdle));
        Raise(nameof(AgentOpStatus));
        Raise(nameof(CreateAgentText));
        Raise(nameof(AgentOpError));
        Raise(nameof(ShowsAgentOpStatus));
        Raise(nameof(ShowsAgentOpError));
        Raise(nameof(CreateAgentBlockedHint));
        Raise(nameof(ShowsCreateAgentBlocked));
        Raise(nameof(CanCreateAgent));
        Raise(nameof(EmptyRosterScreen));
    }

    void BeginAgentOp(AgentOp op)
    {
        _agentOp = op;
        _agentOpError = string.Empty;
        _agentOpTimeout.Stop();
        _agentOpTimeout.Interval = AgentOpCopy.TimeoutFor(op);
        _agentOpTimeout.Start();
        RaiseAgentOpState();
    }

    void SettleAgentOp(string? error)
    {
        _agentOpTimeout.Stop();
        _selectCreatedAgent = _agentOp == AgentOp.Create && error is null;
        _agentOp = AgentOp.None;
        _agentOpError = error ?? string.Empty;
        RaiseAgentOpState();
    }

    /// <summary>发起建造请求。返回 true 表示请求已发出；
    /// 新卡片在建造完成的消息到达后出现。</summary>
    public async Task<bool> CreateAgentAsync(string name, string model,
        string? description = null,
        IReadOnlyList<string>? tags = null, int? nodeId = null,
        DouPreset? avatarPreset = null)
    {
        if (IsAgentOpBusy) return false;
        if (name.Trim().Length == 0)
        {
            SettleAgentOp("名称不能为空");
            return false;
        }
        if (AgentOpCopy.CreateBlocked(IsConnected, Entitlement?.CanCreateAgent) is { } blocked)
        {
            SettleAgentOp(blocked);
            return false;
        }
        BeginAgentOp(AgentOp.Create);
        if (await _session.CreateAgentAsync(name, model, description,
                tags, nodeId, avatarPreset, default))
            return true;
        SettleAgentOp("连接恢复后再操作");
        return false;
    }

    /// <summary>Asset inventories received per agent, and the last error
    /// reported for each.</summary>
    public IReadOnlyDictionary<string, AgentAssetInventory> AgentAssets => _agentAssets;
    public IReadOnlyDictionary<string, string> AgentAssetsErrors => _agentAssetsErrors;

    /// <summary>Raised with the agent id when that agent's inventory or
    /// error changes.</summary>
    public event Action<string>? AgentAssetsChanged;

    public Task<bool> RequestAgentAssetsAsync(string agentId)
    {
        _lastAssetsRequest = agentId;
        _agentAssetsErrors.Remove(agentId);
        return _session.RequestAgentAssetsAsync(agentId);
    }

    public async Task<bool> DeleteAgentAsync(string agentId,
        IReadOnlyList<string>? assets = null)
    {
        if (IsAgentOpBusy) return false;
        BeginAgentOp(AgentOp.Delete);
        // 一次发送；结果由同一连接上的应答带回。
        if (await _session.DeleteAgentAsync(agentId, assets))
            return true;
        SettleAgentOp("连接恢复后再操作");
        return false;
    }

    /// <summary>Send an identity update for the agent.</summary>
    public Task<bool> SavePersonaAsync(string agentId, string name, string title,
        string description, string tags)
        => _session.UpdateAgentPersonaAsync(agentId, name, title, description, tags);

    // Persona 已移入卡片详情；这里继续提供同一份用户意图状态，
    // 避免新的交互背离既有保存/确认语义。
    public string PersonaSummary => SelectedAgent?.PersonaSummary ?? string.Empty;
    public string PersonaLabel => PersonaSummary.Length > 0 ? PersonaSummary : "设定身份";
    // 私聊时显示身份表单。
    public bool ShowsPersona => IsAgentConversation;
    public string PersonaNameDraft
    {
        get => _personaNameDraft;
        set
        {
            if (Set(ref _personaNameDraft, value))
            {
                ClearPersonaHint();
                RaisePersonaEditState();
            }
        }
    }
    public string PersonaTagsDraft
    {
        get => _personaTagsDraft;
        set
        {
            if (Set(ref _personaTagsDraft, value))
            {
                ClearPersonaHint();
                RaisePersonaEditState();
            }
        }
    }
    public string PersonaDescriptionDraft
    {
        get => _personaDescriptionDraft;
        set
        {
            if (Set(ref _personaDescriptionDraft, value))
            {
                ClearPersonaHint();
                RaisePersonaEditState();
            }
        }
    }
    public string PersonaError => _personaError;
    public bool ShowsPersonaError => _personaError.Length > 0;
    public string PersonaHint => _personaHint;
    public bool ShowsPersonaHint => _personaHint.Length > 0;
    public string PersonaSaveLabel => _personaSaving ? "保存中…" : "保存";
    public bool IsSavingPersona => _personaSaving;
    // Full-surface blocker instead of button text so no input can race the save.
    public bool ShowsBlockingOverlay => _blockingOverlayVisible;
    public string BlockingOverlayLabel => "正在保存身份…";
    public bool IsInteractive => !_blockingOverlayVisible;

    void UpdateBlockingOverlay()
    {
        if (_personaSaving)
        {
            if (!_blockingReveal.IsEnabled && !_blockingOverlayVisible)
                _blockingReveal.Start();
        }
        else
        {
            _blockingReveal.Stop();
            if (_blockingOverlayVisible)
            {
                _blockingOverlayVisible = false;
                Raise(nameof(ShowsBlockingOverlay));
                Raise(nameof(IsInteractive));
            }
        }
    }
    public bool CanSavePersona => SelectedAgent is not null && CanConfigureSelectedAgent && IsConnected
        && !_personaSaving && PersonaNameDraft.Trim().Length > 0 && IsPersonaDirty;
    bool IsPersonaDirty
    {
        get
        {
            var agent = SelectedAgent;
            return agent is not null
                && (AgentPersona.Clip(PersonaNameDraft, 40) != agent.Name.Trim()
                    || AgentPersona.Clip(PersonaDescriptionDraft, 2000)
                        != agent.Description.Trim()
                    || AgentPersona.NormalizeTagLine(PersonaTagsDraft)
                        != AgentPersona.NormalizeTagLine(agent.TagLine));
        }
    }
    /// <summary>Reset the identity draft when its target changes without erasing active edits.</summary>
    void SyncPersonaDraft(bool force)
    {
        var agent = SelectedAgent;
        var baseline = PersonaBaseline(agent);
        if (!force && baseline == _personaBaseline) return;
        if (!force && agent is not null)
        {
            // The echo of an in-flight save can arrive before the save
            // completes; re-targeting then would reset the text being edited.
            if (_personaSaving && agent.Id == _personaSavingAgentId) return;
            // Shortly after a save, a roster that still carries an older
            // identity for this agent must not overwrite the saved draft.
            if (_personaSavedAt is { } savedAt && _personaSavedBaseline is { } settled
                && DateTimeOffset.UtcNow - savedAt < PersonaStaleGuard
                && settled.StartsWith(agent.Id + "\u001F",
                    StringComparison.Ordinal)
                && baseline != settled)
                return;
        }
        _personaBaseline = baseline;
        _personaNameDraft = agent?.Name.Trim() ?? string.Empty;
        _personaDescriptionDraft = agent?.Description.Trim() ?? string.Empty;
        _personaTagsDraft = agent is null ? string.Empty
            : AgentPersona.NormalizeTagLine(agent.TagLine);
        _personaError = string.Empty;
        _personaHint = string.Empty;
        Raise(nameof(PersonaNameDraft));
        Raise(nameof(PersonaTagsDraft));
        Raise(nameof(PersonaDescriptionDraft));
        RaisePersonaEditState();
    }

    /// <summary>Identity of the agent a draft is about — id first so agent switches snap.</summary>
    static string PersonaBaseline(AgentSummary? agent) => agent is null ? "\0"
        : string.Join('\u001F',
            [agent.Id, agent.Name.Trim(), agent.Description.Trim(), AgentPersona.NormalizeTagLine(agent.TagLine)]);

    /// <summary>Fill the draft from a saved identity and remember it as the latest save.</summary>
    void FillPersonaDraftFromSaved(AgentSummary saved)
    {
        _personaSavedBaseline = PersonaBaseline(saved);
        _personaSavedAt = DateTimeOffset.UtcNow;
        _personaBaseline = _personaSavedBaseline;
        _personaNameDraft = saved.Name.Trim();
        _personaDescriptionDraft = saved.Description.Trim();
        _personaTagsDraft = AgentPersona.NormalizeTagLine(saved.TagLine);
        Raise(nameof(PersonaNameDraft));
        Raise(nameof(PersonaTagsDraft));
        Raise(nameof(PersonaDescriptionDraft));
        RaisePersonaEditState();
    }
    void ClearPersonaHint() => _personaHint = string.Empty;
    void RaisePersonaEditState()
    {
        Raise(nameof(PersonaError));
        Raise(nameof(ShowsPersonaError));
        Raise(nameof(PersonaHint));
        UpdateBlockingOverlay();
        Raise(nameof(ShowsBlockingOverlay));
        Raise(nameof(IsInteractive));
        Raise(nameof(ShowsPersonaHint));
        Raise(nameof(PersonaSaveLabel));
        Raise(nameof(IsSavingPersona));
        Raise(nameof(CanSavePersona));
        SavePersonaCommand.Refresh();
    }
    void SettlePersonaSave(string? error, string? hint)
    {
        _personaSaveTimeout.Stop();
        _personaSaving = false;
        _personaSavingAgentId = null;
        _personaSavingFromName = string.Empty;
        _personaError = error ?? string.Empty;
        _personaHint = hint ?? string.Empty;
        RaisePersonaEditState();
    }
    async Task SavePersonaFromInspectorAsync()
    {
        var agent = SelectedAgent;
        if (agent is null || _personaSaving) return;
        var name = PersonaNameDraft.Trim();
        if (name.Length == 0)
        {
            _personaError = "名称不能为空。它会显示在侧边栏、对话标题，以及别的 Agent 看到的协作目录里。";
            RaisePersonaEditState();
            return;
        }
        _personaSaving = true;
        _personaSavingAgentId = agent.Id;
        _personaSavingFromName = agent.Name.Trim();
        _personaError = string.Empty;
        _personaHint = string.Empty;
        RaisePersonaEditState();
        _personaSaveTimeout.Stop();
        _personaSaveTimeout.Start();           // a dropped connection must not strand IsSavingPersona
        if (!await SavePersonaAsync(agent.Id, name, agent.Title,
                PersonaDescriptionDraft, PersonaTagsDraft))
        {
            SettlePersonaSave("没连上服务器，这次修改没发出去。", null);
            return;
        }
        if (_profiles.Update(agent.Id, profile => profile with { Alias = string.Empty }))
        {
            RaiseProfileState();
            RaiseVisibleTitle();
            Raise(nameof(ShowsAgentId));
            Raise(nameof(Placeholder));
            SyncConversations();
        }
        RaisePersonaEditState();
    }

    // The exchange column: collaborations between agents, for the selected
    // agent or for all of them.
    public bool ExchangeShowsAll
    {
        get => _exchangeShowsAll;
        set { if (Set(ref _exchangeShowsAll, value)) SyncExchange(); }
    }
    public bool HasExchange => ExchangeItems.Count > 0;
    public string ExchangeEmptyHint => ExchangeShowsIncidents
        ? "没有协作异常。"
        : ExchangeShowsAll ? "还没有任何 Agent 之间的协作。"
        : "这个 Agent 还没有跟别人协作过。切到「全部」看看其他 Agent。";

    /// <summary>Persisted incident read set, when the host loaded prefs.</summary>
    public UiPreferences? IncidentReads
    {
        get => _incidentReads;
        set
        {
            if (_incidentReads is not null)
                _incidentReads.IncidentsReadChanged -= OnIncidentsRead;
            _incidentReads = value;
            if (value is not null)
            {
                value.IncidentsReadChanged += OnIncidentsRead;
                if (_startupBeforePrefs)
                {
                    _startupBeforePrefs = false;
                    SelectStartupConversation();
                }
            }
            OnIncidentsRead();
        }
    }

    IReadOnlySet<string> ReadIncidentKeys
        => _incidentReads?.ReadIncidents ?? _incidentsReadInMemory;

    void OnIncidentsRead() =>
        OnUi(() =>
        {
            SyncExchange();
            Raise(nameof(UnreadIncidentCount));
            Raise(nameof(HasUnreadIncidents));
            Raise(nameof(UnreadIncidentBadge));
            Raise(nameof(ShowsMarkAllIncidentsRead));
        });

    /// <summary>Incident shown in the detail overlay.</summary>
    public ExchangeItem? IncidentDetail
    {
        get => _incidentDetail;
        private set
        {
            if (!Set(ref _incidentDetail, value)) return;
            Raise(nameof(ShowsIncidentDetail));
            Raise(nameof(CanOpenIncidentPair));
            Raise(nameof(IncidentPairTip));
        }
    }
    public bool ShowsIncidentDetail => _incidentDetail is not null;

    public void OpenIncidentDetail(ExchangeItem item)
    {
        if (!item.IsIncident) return;
        MarkIncidentsRead([item.IncidentKey]);
        IncidentDetail = item;
    }

    public void CloseIncidentDetail() => IncidentDetail = null;

    public bool CanOpenIncidentPair
    {
        get
        {
            var detail = _incidentDetail;
            return detail is not null
                && Agents.Any(agent => string.Equals(agent.Id, detail.FromAgentId, StringComparison.Ordinal))
                && Agents.Any(agent => string.Equals(agent.Id, detail.ToAgentId, StringComparison.Ordinal));
        }
    }

    public string IncidentPairTip => CanOpenIncidentPair
        ? "打开这两个 Agent 的往来"
        : "这两个 Agent 里有一个已经不在名单上了";

    /// <summary>打开来源 Agent，并切到它与对方的往来。</summary>
    public bool OpenIncidentPair()
    {
        var detail = _incidentDetail;
        if (detail is null || !CanOpenIncidentPair) return false;
        OpenAgentById(detail.FromAgentId);
        OpenExchange(detail.ToAgentId);
        IncidentDetail = null;
        return true;
    }

    public bool ShowsMarkAllIncidentsRead
        => ExchangeShowsIncidents && UnreadIncidentCount > 0;

    /// <summary>Mark the currently listed incidents read (all agents or the selected pair).</summary>
    public void MarkAllListedIncidentsRead()
        => MarkIncidentsRead(ExchangeItems.Where(item => item.IsIncident)
            .Select(item => item.IncidentKey).ToList());

    public void MarkIncidentsRead(IEnumerable<string> keys)
    {
        var wire = keys.Where(key => key.Length > 0).ToList();
        if (_incidentReads is not null)
        {
            _incidentReads.MarkIncidentsRead(wire);
            return;
        }
        var changed = wire.Aggregate(false, (changed, key) => _incidentsReadInMemory.Add(key) || changed);
        if (changed) OnIncidentsRead();
    }
    public bool ExchangeShowsIncidents
    {
        get => _exchangeShowsIncidents;
        set
        {
            if (!Set(ref _exchangeShowsIncidents, value)) return;
            SyncExchange();
            Raise(nameof(ShowsMarkAllIncidentsRead));
        }
    }
    public string IncidentsTitle => "异常";
    public int UnreadIncidentCount
        => _previewUnreadIncidents
            ?? CollabIncidents.Unread(_exchange.Entries, ReadIncidentKeys).Count;
    public bool HasUnreadIncidents => UnreadIncidentCount > 0;
    public string UnreadIncidentBadge => UnreadIncidentCount switch
    {
        0 => string.Empty,
        > 99 => "99+",
        _ => UnreadIncidentCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    public string ExchangeWaitingHint
    {
        get
        {
            var waiting = _exchange.WaitingCount(SelectedAgent?.Id);
            return waiting == 0 ? string.Empty : $"{waiting} 条协作在等回复";
        }
    }

    /// <summary>Rebuild the exchange list for the current scope and filter.</summary>
    public void SyncExchange()
    {
        var viewpoint = ExchangeShowsAll ? null : SelectedAgent?.Id;
        var entries = ExchangeShowsAll
            ? _exchange.Entries
            : _exchange.For(viewpoint);
        var read = ReadIncidentKeys;
        var projected = ExchangeShowsIncidents
            ? CollabIncidents.List(entries)
                .Select(entry => ExchangeItem.Incident(entry, viewpoint, read))
                .ToList()
            : entries.Select(entry => ExchangeItem.From(entry, viewpoint)).ToList();
        if (!ExchangeItems.SequenceEqual(projected))
        {
            ExchangeItems.Clear();
            foreach (var item in projected) ExchangeItems.Add(item);
        }
        Raise(nameof(HasExchange));
        Raise(nameof(ExchangeEmptyHint));
        Raise(nameof(ExchangeWaitingHint));
        Raise(nameof(UnreadIncidentCount));
        Raise(nameof(HasUnreadIncidents));
        Raise(nameof(UnreadIncidentBadge));
    }

    public void ClearExchange() => _exchange.Clear();

    public string ProgressHeadline
    {
        get => _progressHeadline;
        private set => Set(ref _progressHeadline, value);
    }
    public string ProgressDetail
    {
        get => _progressDetail;
        private set
        {
            if (Set(ref _progressDetail, value))
                Raise(nameof(HasProgressDetail));
        }
    }
}
