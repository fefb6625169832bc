/*
 * Backs the main window's model and placement pickers, capability and bot-template catalogs, group
 * conversations, sidebar sizing, inspector and draft state. Most members forward to `_session` or
 * compute values for data binding. Setters store through Set, which reports whether the value
 * changed, and then Raise the names of dependent properties so bindings re-read them. The Raise*
 * helpers send a batch of notifications after the session's state changes. Group lookups go
 * through GroupOf, which resolves server-side groups from the session and local ones from
 * `_archive`. Sidebar drags expect BeginSidebarDrag, then SidebarDragBy, then EndSidebarDrag, so
 * that transcript width reports can be held back until the drag ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Data;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Ui;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>
    /// The picker appears only when there is at least one create-model option; with zero options it
    /// stays hidden.
    /// </summary>
    public bool ShowsCreateModelPicker => CreateModelOptions.Count > 0;

    /// <summary>
    /// The grouped view is built on first read and then reused; RaiseCreateModelState replaces it
    /// so the picker gets a fresh list and current item.
    /// </summary>
    public System.ComponentModel.ICollectionView CreateModelView =>
        _createModelView ??= BuildCreateModelView(_selectedCreateModel);
    public ModelOption SelectedCreateModel
    {
        // The first read, with nothing stored, asks Reconcile with a null previous choice and the
        // remembered default, then caches the result. Later reads return the cache until the
        // setter or RaiseCreateModelState replaces it.
        get => _selectedCreateModel ??= AgentCreateModelCopy.Reconcile(CreateModelOptions, null, _newAgentDefaultModel);
        set => Set(ref _selectedCreateModel, value);
    }

    /// <summary>
    /// Works on a ToList snapshot of the options, so later changes to CreateModelOptions only show
    /// up once the view is rebuilt.
    /// </summary>
    ICollectionView BuildCreateModelView(ModelOption? current)
    {
        var view = new ListCollectionView(CreateModelOptions.ToList());
        // Groups rows by each option's OriginGroup property, so the picker shows sections with
        // headers.
        view.GroupDescriptions.Add(new PropertyGroupDescription("OriginGroup"));
        // Tries to make the selection the view's current item. If current is null or missing from
        // the snapshot, position -1 leaves no item current rather than falling back to the first
        // row.
        if (current is not null && view.MoveCurrentTo(current)) { }
        else view.MoveCurrentToPosition(-1);
        return view;
    }

    void RaiseCreateModelState()
    {
        // Keeps the previous default when the session reports none, so a null from the session
        // never erases it.
        _newAgentDefaultModel = _session.NewAgentDefaultModel ?? _newAgentDefaultModel;
        // Passes the old selection to Reconcile so it can be weighed against the refreshed options
        // and the default.
        _selectedCreateModel = AgentCreateModelCopy.Reconcile(CreateModelOptions, _selectedCreateModel, _newAgentDefaultModel);
        // Rebuilt after reconciling so the new view's current item matches the reconciled
        // selection.
        _createModelView = BuildCreateModelView(_selectedCreateModel);
        Raise(nameof(CreateModelOptions));
        Raise(nameof(CreateModelView));
        Raise(nameof(ShowsCreateModelPicker));
        Raise(nameof(SelectedCreateModel));
    }

    /// <summary>
    /// Recomputed from the session's placements on every read; nothing is cached here.
    /// </summary>
    public IReadOnlyList<PlacementOption> PlacementOptions => AgentPlacementCopy.Options(_session.Placements);

    public bool ShowsPlacementPicker => PlacementOptions.Count > 0;

    public PlacementOption? SelectedPlacement
    {
        // The same lazy pattern as SelectedCreateModel: a null field is filled by Reconcile
        // against the current options and cached.
        get => _selectedPlacement ??= AgentPlacementCopy.Reconcile(PlacementOptions, null);
        set
        {
            // PlacementHint and CreatesOnBox depend on the selection, so they are raised only when
            // Set reports a real change.
            if (Set(ref _selectedPlacement, value))
            {
                Raise(nameof(PlacementHint));
                Raise(nameof(CreatesOnBox));
            }
        }
    }

    public string PlacementHint => SelectedPlacement?.Hint ?? string.Empty;

    /// <summary>
    /// True only when a placement is selected and its IsLocal is true; a null selection gives
    /// false.
    /// </summary>
    public bool CreatesOnBox => SelectedPlacement?.IsLocal == true;

    void RaisePlacementState()
    {
        // Reconciles against the current options before raising, so bindings read the updated
        // selection.
        _selectedPlacement = AgentPlacementCopy.Reconcile(PlacementOptions, _selectedPlacement);
        Raise(nameof(PlacementOptions)); Raise(nameof(ShowsPlacementPicker));
        Raise(nameof(SelectedPlacement)); Raise(nameof(PlacementHint)); Raise(nameof(CreatesOnBox));
        // Ends by refreshing the create-model state as well, so one placement update also rebuilds
        // the model picker's view.
        RaiseCreateModelState();
    }

    /// <summary>
    /// Needs both the entitlement flag and session support for "agent_interop_v1"; a null
    /// Entitlement counts as disabled.
    /// </summary>
    public bool InteropEnabled => (Entitlement?.InteropEnabled == true) && _session.Supports("agent_interop_v1");

    public event Action? CatalogChanged;

    public event Action<string, string, string>? CapabilityFailed;

    public IReadOnlyList<CapabilityItem> Catalog => _session.Catalog;

    public bool SupportsCapabilityCatalog => _session.SupportsCapabilityCatalog;

    /// <summary>
    /// Always passes true as the session's second argument; inputs may be null and deferInputs
    /// defaults to false.
    /// </summary>
    public Task<bool> InstallCapabilityAsync(string key, IReadOnlyDictionary<string, string>? inputs = null, bool deferInputs = false) =>
        _session.InstallCapabilityAsync(key, true, inputs, deferInputs);
    public Task<bool> RemoveCapabilityAsync(string key) => _session.RemoveCapabilityAsync(key);
    public Task<bool> ClearCapabilityCredentialsAsync(string key) => _session.ClearCapabilityCredentialsAsync(key);
    public Task<bool> RefreshCapabilitiesAsync() => _session.RefreshCapabilitiesAsync();

    public event Action? PublicCatalogChanged;

    public IReadOnlyList<PublicCapabilityItem> PublicCatalog => _session.PublicCatalog;

    /// <summary>
    /// Recomputed on every read by FooterLogoPicker.Pick over the public catalog, passing 3.
    /// </summary>
    public IReadOnlyList<string> FooterLogoUrls => EllaRa.Core.Ui.FooterLogoPicker.Pick(_session.PublicCatalog, 3);

    public bool SupportsPublicCatalog => _session.SupportsPublicCatalog;

    public bool IsPublicCatalogLoading => _session.IsPublicCatalogLoading;

    public Task<bool> RefreshPublicCatalogAsync(bool force = false) => _session.RefreshPublicCatalogAsync(force);

    public event Action<string, IReadOnlyList<PublicCapabilityItem>, int>? PublicSearchResults;

    public bool SupportsCapabilitySearch => _session.SupportsCapabilitySearch;

    public Task<bool> SearchPublicCatalogAsync(string? query) => _session.SearchPublicCatalogAsync(query);

    // -- Bot templates ----------------------------------------------------------------------------------
    public event Action? BotTemplatesChanged;
    public event Action<BotImportResult>? BotImported;
    public event Action<string, string>? BotFailed;

    public IReadOnlyList<BotTemplate> BotTemplates => _session.BotTemplates;

    public bool SupportsBotTemplates => _session.SupportsBotTemplates;

    public Task<bool> RefreshBotTemplatesAsync() => _session.RefreshBotTemplatesAsync();

    /// <summary>
    /// Passes null as the session's second argument; expectedVersion defaults to 0 and memoryItems
    /// to null.
    /// </summary>
    public Task<bool> ImportBotTemplateAsync(string templateId, int expectedVersion = 0, IReadOnlyList<string>? memoryItems = null) =>
        _session.ImportBotTemplateAsync(templateId, null, expectedVersion, memoryItems);

    public event Action<string, string, string>? BotFailedWithCode;
    public event Action<BotTemplateDraft>? BotDraftReady;
    public event Action<BotPublishResult>? BotPublished;
    public event Action<string>? BotTemplateDeleted;
    public event Action<BotRoutinesResult>? BotRoutinesToggled;

    public bool SupportsBotTemplateShare => _session.SupportsBotTemplateShare;

    public Task<bool> RequestBotTemplateDraftAsync(string agentId) => _session.RequestBotTemplateDraftAsync(agentId);

    public Task<bool> PublishBotTemplateAsync(string name, string summary, string category, string visibility, JsonObject recipe, string sourceAgentId, string templateId) =>
        _session.PublishBotTemplateAsync(name, summary, category, visibility, recipe, sourceAgentId, templateId);

    public Task<bool> DeleteBotTemplateAsync(string templateId) => _session.DeleteBotTemplateAsync(templateId);

    public Task<bool> SetBotRoutinesEnabledAsync(string agentId, bool enabled, IReadOnlyList<string>? names = null) =>
        _session.SetBotRoutinesEnabledAsync(agentId, enabled, names);

    public event Action<BotTemplate>? BotTemplateFetched;
    public event Action<string>? BotTemplateLinkRequested;

    public bool SupportsBotTemplateGet => _session.SupportsBotTemplateGet;

    public Task<bool> FetchBotTemplateAsync(string templateId) => _session.FetchBotTemplateAsync(templateId);

    /// <summary>
    /// Handles only bot-template links. An unparseable link or any other kind returns false. On a
    /// match it raises BotTemplateLinkRequested with the parsed id and returns true; it does not
    /// fetch the template itself.
    /// </summary>
    public bool OpenDeepLink(string link)
    {
        var target = DeepLink.Parse(link);
        if (target is null || target.Kind != DeepLinkKind.BotTemplate) return false;
        BotTemplateLinkRequested?.Invoke(target.Id);
        return true;
    }

    // -- Groups -----------------------------------------------------------------------------------------

    public bool CanCreateGroup => InteropEnabled && Agents.Count >= GroupMinMembers;

    public string CreateGroupHint
    {
        get
        {
            // Without interop, the disabled message is returned whatever the agent count. With
            // interop, it picks between the invitation text and GroupMinMembersHint depending on
            // GroupMinMembers.
            if (InteropEnabled)
                return Agents.Count >= GroupMinMembers
                    ? "让多个 Agent 一起回答"
                    : GroupMinMembersHint;
            return "当前账号暂未开启 Agent 互通";
        }
    }

    public bool TakesGroups => _session.TakesGroups;

    /// <summary>
    /// One agent is enough when groups support humans; otherwise two are needed. For example, with
    /// SupportsGroupHumans false and a single agent, CanCreateGroup is false and the hint asks for
    /// two.
    /// </summary>
    public int GroupMinMembers => SupportsGroupHumans ? 1 : 2;
    public string GroupMinMembersHint => SupportsGroupHumans ? "先要有一只 Agent" : "选择至少两个 Agent";
    public string GroupMaxMembersHint => ServerGroupRules.OverCap(100);

    bool IsServerGroup => IsServerGroupId(_selectedGroupId);

    /// <summary>
    /// An id is a server group only when the session takes groups and ServerGroupRules accepts the
    /// id; every other id is looked up in the local archive.
    /// </summary>
    bool IsServerGroupId(string? groupId) => TakesGroups && ServerGroupRules.IsServerId(groupId);

    /// <summary>
    /// A null id gives null. Server ids are converted fresh from the session on every call, so each
    /// read of SelectedGroup repeats the conversion.
    /// </summary>
    ConversationGroup? GroupOf(string? groupId)
    {
        if (groupId is null) return null;
        if (IsServerGroupId(groupId))
            return _session.GroupById(groupId) is { } server ? ToConversationGroup(server) : null;
        return _archive.Group(groupId);
    }

    ConversationGroup ToConversationGroup(ServerGroup server)
    {
        // Has a side effect: each conversion records the group's working flag in `_groupWorking`
        // under the group id.
        var (last, lastActivity, working) = _session.GroupSummary(server);
        _groupWorking[server.Id] = working;
        // A blank or whitespace-only name falls back to GroupChat.DefaultName built from the
        // member names; otherwise the trimmed name is used.
        var name = server.Name.Trim().Length > 0
            ? server.Name.Trim()
            : GroupChat.DefaultName(server.Members.Select(server.MemberName));
        // Only the latest message, if there is one, is carried over, so the group holds zero or
        // one messages.
        IReadOnlyList<ChatMessage> messages = last is not null ? [last] : [];
        return new ConversationGroup(server.Id, name, server.Members, messages, server.CreatedAt, lastActivity);
    }

    void OnServerGroupsChanged()
    {
        // Runs when the open server group has vanished from the session. It leaves the
        // conversation, clears the selection and rendered key, and tells the session no group is
        // selected. It then clears rows, restores the selected agent's draft (empty id if none),
        // warns the user and resyncs.
        if (_selectedGroupId is { } current && IsServerGroupId(current) && _session.GroupById(current) is null)
        {
            LeaveConversation();
            _selectedGroupId = null;
            _renderedGroupKey = null;
            // The cast selects SelectGroup's string? overload.
            _session.SelectGroup((string?)null);
            Rows.Clear();
            RestoreDraft(SelectedAgent?.Id ?? string.Empty);
            Warning = "这个群聊已经不在了";
            RaiseGroupState();
            SyncMessages();
        }
        if (_pendingOpenGroupId is { } pending)
        {
            // The pending id is cleared before the lookup, so it is consumed once and never
            // retried on later changes.
            _pendingOpenGroupId = null;
            if (GroupOf(pending) is not null)
            {
                // Conversations are synced before SelectGroup so the row exists, and again
                // afterwards so the selection shows. The early return skips ResumeStartupGroup and
                // the raises below.
                RaiseGroupState();
                SyncConversations();
                SelectGroup(pending);
                SyncConversations();
                return;
            }
            // The pending group no longer exists, so a warning is set and the normal refresh
            // continues.
            Warning = "这个群聊已经不在了";
        }
        RaiseGroupState();
        SyncConversations();
        ResumeStartupGroup();
        Raise(nameof(TakesGroups));
        Raise(nameof(GroupMinMembers));
        Raise(nameof(GroupMinMembersHint));
        Raise(nameof(CanCreateGroup));
        Raise(nameof(CreateGroupHint));
        // Refreshing the command lets it pick up the just-raised CanCreateGroup.
        CreateGroupCommand.Refresh();
    }

    public bool IsGroupConversation => _selectedGroupId is not null;

    public ConversationGroup? SelectedGroup => GroupOf(_selectedGroupId);

    public bool IsGroupWaiting
    {
        get
        {
            var id = _selectedGroupId;
            if (id is null) return false;
            // A local group is waiting while any `_groupPending` entry's Item1 equals its id. A
            // server group is waiting while the session lists working labels or has a pending send
            // for it.
            if (!IsServerGroupId(id)) return _groupPending.Values.Any(pending => pending.Item1 == id);
            return _session.GroupWorkingLabels(id).Count > 0 || _session.HasPendingGroupSend(id);
        }
    }

    public string? GroupTypingText
    {
        get
        {
            if (!IsServerGroup) return null;
            var labels = _session.GroupWorkingLabels(_selectedGroupId!);
            // Joins the labels with "、" and appends the typing suffix; zero labels give null.
            // Labels A and B yield "A、B 正在输入…".
            return labels.Count != 0 ? string.Join("、", labels) + " 正在输入…" : null;
        }
    }

    public ConversationRow? SelectedConversation
    {
        get => _selectedConversation;
        set
        {
            // Voice input is cancelled whenever the id changes, before Set, including when
            // clearing to null.
            if (_selectedConversation?.Id != value?.Id) CancelVoiceInput(true);
            // Stops here when the value is unchanged or null.
            if (!Set(ref _selectedConversation, value) || value is null) return;
            if (value.IsGroup)
            {
                SelectGroup(value.GroupId);
                SyncConversations();
                return;
            }
            // Records whether a group was open before LeaveGroup clears it.
            var wasGroup = _selectedGroupId is not null;
            LeaveGroup();
            var agent = Agents.FirstOrDefault(a => a.Id == value.AgentId);
            if (agent is not null)
            {
                // Going back from a group to the agent that is already selected does not change
                // SelectedAgent, so the selection note and the needs downgrade for its live
                // conversation are applied here directly.
                if (wasGroup && ReferenceEquals(agent, SelectedAgent))
                {
                    NoteConversationSelected(agent.Id);
                    DowngradeNeeds(ConversationItem.LiveId(agent.Id));
                }
                // Taken before the assignment. ViewArchive gets !switching, which is true only
                // when staying on the same agent. Live rows pass a null archive id.
                var switching = !ReferenceEquals(agent, SelectedAgent);
                SelectedAgent = agent;
                ViewArchive(value.IsLive ? null : value.Id, !switching);
            }
            SyncConversations();
        }
    }

    public string Query
    {
        get => _query;
        set
        {
            if (Set(ref _query, value))
            {
                // HasQuery and the sidebar search visibility depend on the query. After raising
                // them, the conversation list is filtered and the message search is updated.
                Raise(nameof(HasQuery));
                Raise(nameof(ShowsSidebarSearch));
                SyncConversations();
                OnQueryChangedForSearch();
            }
        }
    }

    public bool HasQuery => _query.Length > 0;

    public bool IsSidebarSearchOpen
    {
        get => _isSidebarSearchOpen;
        set { if (Set(ref _isSidebarSearchOpen, value)) Raise(nameof(ShowsSidebarSearch)); }
    }

    public bool ShowsSidebarSearch => IsSidebarSearchOpen || HasQuery;

    public bool HasModelOptions => HasAgent && ModelOptions.Count > 0 && !IsGroupConversation;

    /// <summary>
    /// A no-match notice shows only once searching has settled: there is a query, no conversation
    /// or message hits, and no search pending.
    /// </summary>
    public bool ShowsNoMatch => HasQuery && Conversations.Count == 0 && MessageHits.Count == 0 && !_searchPending;

    public string Title => AppPaths.Profile.IsTest ? AppPaths.Profile.DisplayName : Brand.WindowName;

    public bool ShowsPrereleaseChip => PrereleaseBadge.Shown && (SelectedGroup is not null || SelectedAgent is not null);

    void RaiseVisibleTitle()
    {
        Raise(nameof(VisibleTitle));
        Raise(nameof(ShowsPrereleaseChip));
    }

    public string AgentIdLabel => IsGroupConversation ? GroupSubtitle : SelectedAgent?.Id ?? string.Empty;

    public string GroupSubtitle => SelectedGroup is { } group ? $"{group.MemberAgentIds.Count} 个 Bot" : string.Empty;

    /// <summary>
    /// For groups, shown when the subtitle is non-empty. For agents, shown only when the id differs
    /// ordinally from the visible title, so an agent whose visible name equals its id does not show
    /// it twice.
    /// </summary>
    public bool ShowsAgentId => IsGroupConversation
        ? GroupSubtitle.Length > 0
        : SelectedAgent is { } a && !string.Equals(a.Id, VisibleTitle, StringComparison.Ordinal);

    public bool ShowsAgentIdText => ShowsAgentId && !IsGroupConversation;

    public bool ShowsGroupMembers => IsGroupConversation && GroupSubtitle.Length > 0;

    public string UserInitial => UserAvatar.Monogram(UserName);

    public string? UserPhoto => _session.Session?.User?.Avatar;

    public bool HasUserPhoto => !string.IsNullOrEmpty(UserPhoto);

    /// <summary>
    /// Overrides the unread-incident count for previews and raises both properties that depend on
    /// it.
    /// </summary>
    public void AssumeUnreadIncidentsForPreview(int count)
    {
        _previewUnreadIncidents = count;
        Raise(nameof(UnreadIncidentCount));
        Raise(nameof(HasUnreadIncidents));
    }

    public bool IsSidebarRail { get => _isSidebarRail; set { if (Set(ref _isSidebarRail, value)) Raise(nameof(SidebarPaneWidth)); } }

    public double SidebarWidth
    {
        get => _sidebarWidth;
        // The value is clamped by SidebarLayout before Set compares it, so repeated out-of-range
        // values that clamp to the stored width raise nothing.
        set { if (Set(ref _sidebarWidth, SidebarLayout.Clamp(value))) Raise(nameof(SidebarPaneWidth)); }
    }

    /// <summary>
    /// In rail mode the pane is a fixed 72 wide, whatever SidebarWidth holds.
    /// </summary>
    public double SidebarPaneWidth => IsSidebarRail ? 72 : SidebarWidth;

    public event Action? SidebarSettled;

    /// <summary>
    /// Uses NaN as the viewport when no row measurement is available.
    /// </summary>
    public void BeginSidebarDrag() => BeginSidebarDrag(double.NaN);

    /// <summary>
    /// Records the starting rail state and width and zeroes the running delta, so every step
    /// resolves from the drag's origin. It also freezes the transcript row width for the duration
    /// of the drag.
    /// </summary>
    public void BeginSidebarDrag(double rowViewport)
    {
        _sidebarDragging = true;
        _sidebarDragStartedAsRail = IsSidebarRail;
        _sidebarDragStartWidth = SidebarWidth;
        _sidebarDragTotal = 0;
        TranscriptRowWidth = SidebarLayout.FrozenRowWidth(rowViewport, ReadingWidthConverter.Column(TranscriptWidth));
    }

    public void SidebarDragBy(double dx)
    {
        // A delta that arrives without a prior Begin starts a drag implicitly.
        if (!_sidebarDragging) BeginSidebarDrag();
        _sidebarDragTotal += dx;
        // Resolves from the starting state plus the accumulated delta. For example, a start width
        // of 280 with moves of -30 then -20 resolves 280 with a total of -50, not from an
        // intermediate width.
        var (rail, width) = SidebarLayout.Resolve(_sidebarDragStartedAsRail, _sidebarDragStartWidth, _sidebarDragTotal);
        SidebarWidth = width;
        IsSidebarRail = rail;
    }

    public void EndSidebarDrag()
    {
        _sidebarDragging = false;
        // Applies the last transcript width reported during the drag, then unfreezes the row width
        // by setting NaN.
        if (_transcriptWidthPending is double pending)
        {
            _transcriptWidthPending = null;
            TranscriptWidth = pending;
        }
        TranscriptRowWidth = double.NaN;
        _restoreSidebarWhenDrawerCloses = false;
        SidebarSettled?.Invoke();
    }

    public double TranscriptRowWidth
    {
        get => _transcriptRowWidth;
        private set => Set(ref _transcriptRowWidth, value);
    }

    public double TranscriptWidth
    {
        get => _transcriptWidth;
        private set => Set(ref _transcriptWidth, value);
    }

    public void ReportTranscriptWidth(double width)
    {
        // During a drag only the newest width is kept, overwriting earlier reports; EndSidebarDrag
        // applies it.
        if (_sidebarDragging)
        {
            _transcriptWidthPending = width;
            return;
        }
        _transcriptWidthPending = null;
        TranscriptWidth = width;
    }

    public string VisibleName(AgentSummary agent) => _profiles.VisibleName(agent);

    public string VisibleTitle => SelectedGroup is { } group
        ? group.Name
        : SelectedAgent is { } agent ? _profiles.VisibleName(agent) : Brand.WindowName;

    public bool ShowsInspector
    {
        // The stored flag alone is not enough: the inspector shows only when an agent or a group
        // is open.
        get => _showsInspector && (HasAgent || IsGroupConversation);
        set
        {
            // Closing a visible inspector fires InspectorClosing and restores the sidebar before
            // the flag changes, so handlers still see it open. Closing one that is already hidden
            // fires neither.
            if (!value && ShowsInspector)
            {
                InspectorClosing?.Invoke();
                RestoreSidebarAfterDrawer();
            }
            if (Set(ref _showsInspector, value)) RaiseInspectorState();
        }
    }

    public event Action? InspectorClosing;
    public bool ShowsAgentInspector => ShowsInspector && InspectorPage == InspectorPage.Settings && !IsGroupConversation;
    public bool ShowsGroupInspector => ShowsInspector && InspectorPage == InspectorPage.Settings && IsGroupConversation;

    /// <summary>
    /// The Screen, Computer and Library pages have fixed titles; the settings page title depends on
    /// whether a group is open.
    /// </summary>
    public string InspectorTitle => InspectorPage switch { InspectorPage.Screen => "工作空间", InspectorPage.Computer => "电脑", InspectorPage.Library => "资料库", _ => IsGroupConversation ? "群聊成员" : "设置" };

    public bool ShowsInspectorToggle => IsAgentConversation || IsGroupConversation;

    public string InspectorHint => IsGroupConversation ? "群聊成员：加人、减人、改名" : "设置：头像、称呼和模型";

    void RaiseInspectorState()
    {
        Raise(nameof(ShowsInspector));
        Raise(nameof(ShowsAgentInspector));
        Raise(nameof(ShowsGroupInspector));
        Raise("ShowsScreenInspector");
        Raise("IsScreenOpen");
        Raise("ShowsScreenToggle");
        Raise(nameof(InspectorPage));
        Raise(nameof(InspectorTitle));
        Raise(nameof(ShowsInspectorToggle));
        Raise("ShowsInspectorTabs");
        Raise(nameof(InspectorHint));
        Raise("ShowsTemplateMenu");
        Raise("TemplateMenuHint");
        RaiseComputerPage();
        RaiseGrokParity();
        Raise("WorkspaceTitle");
        RaiseScreenSurface();
        ToggleScreenCommand.Refresh();
        ShowScreenPageCommand.Refresh();
        RefreshRoutinesIfVisible(false);
    }

    public string AliasPlaceholder => SelectedAgent?.DisplayName ?? "Bot 的名字";

    public string ProfileAlias
    {
        get => Profile().Alias;
        // Each profile setter hands UpdateProfile a `with` copy that changes one field.
        set => UpdateProfile(profile => profile with { Alias = value });
    }

    public string ProfileTitle
    {
        get => Profile().Title;
        set => UpdateProfile(profile => profile with { Title = value });
    }

    public string ProfileBio
    {
        get => Profile().Bio;
        set => UpdateProfile(profile => profile with { Bio = value });
    }

    public bool HasCustomAvatar => SelectedAgent is { } a && _avatars.HasCustom(a.Id);
    public string ResetAvatarLabel => SelectedAgent is { } a && _avatars.HasRemote(a.Id) ? "恢复为飞书/中心头像" : "恢复默认头像";
    public bool HasAgent => SelectedAgent != null;

    public bool IsAgentConversation => HasAgent && !IsGroupConversation;

    public string Draft
    {
        get => _draft;
        set
        {
            // Manual edits stop active voice input and drop any pending voice polish before the
            // value is stored; updates made while voice text is applied skip both steps.
            if (!_applyingVoice && _draft != value && IsVoiceActive) StopVoiceForManualEdit();
            if (!_applyingVoice && _draft != value && _voicePolish is not null) DropVoicePolish();
            // Only a real change refreshes SendCommand and schedules a draft save.
            if (Set(ref _draft, value))
            {
                SendCommand.Refresh();
                ScheduleDraftSave();
            }
        }
    }

    public string? ViewingArchiveId
    {
        get => _viewingArchiveId;
        private set
        {
            // Voice input is cancelled on any id change, before Set.
            if (_viewingArchiveId != value) CancelVoiceInput(true);
            if (!Set(ref _viewingArchiveId, value)) return;
            Raise(nameof(IsViewingArchive));
            Raise(nameof(IsLiveConversation));
            RaiseUsageLimit();
            Raise("ShowsComposer");
            Raise("ArchiveTitle");
            ReturnToLiveCommand.Refresh();
            SendCommand.Refresh();
            NewConversationCommand.Refresh();
            RefreshComposer();
            RaiseHistoryState();
        }
    }

    public bool IsViewingArchive => _viewingArchiveId is not null;

    /// <summary>
    /// Live only when neither an archive nor an exchange is being viewed.
    /// </summary>
    public bool IsLiveConversation => _viewingArchiveId is null && _exchangePeerId is null;

    public string? ExchangePeerId
    {
        get => _exchangePeerId;
        private set
        {
            if (_exchangePeerId != value) CancelVoiceInput(true);
            if (!Set(ref _exchangePeerId, value)) return;
            // Read visibility is reset on every change of peer; leaving the exchange also clears
            // its receipts.
            _readVisibility.Reset();
            if (value is null) ClearExchangeReceipts();
            // 看往来就在协作页签上（「回到对话」只在这个页签可用），离开往来回到对话页签
            if (value is not null) SelectedTab = MainTab.Exchange;
            else if (SelectedTab is MainTab.Exchange) SelectedTab = MainTab.Conversation;
            Raise(nameof(IsViewingExchange));
            Raise(nameof(IsLiveConversation));
            RaiseUsageLimit();
            Raise("ShowsComposer");
            Raise(nameof(ExchangePeerName));
            Raise(nameof(ExchangePeerAvatar));
            Raise(nameof(ExchangePeerAvatarId));
            Raise(nameof(ExchangeSelfName));
            Raise(nameof(ExchangeSelfAvatar));
            Raise(nameof(ExchangeSelfId));
            CloseExchangeCommand.Refresh();
            SendCommand.Refresh();
            NewConversationCommand.Refresh();
            RefreshComposer();
            RaiseHistoryState();
        }
    }

    public bool IsViewingExchange => _exchangePeerId is not null;

    public AgentSummary? ExchangePeer
    {
        get
        {
            var id = _exchangePeerId;
            if (id is null) return null;
            // The peer may be missing from Agents. In that case the name falls back to
            // ExchangePeerLabel and the avatar id to the raw peer id.
            return Agents.FirstOrDefault(agent => agent.Id == id);
        }
    }

    public string ExchangePeerName => ExchangePeer is { } peer ? _profiles.VisibleName(peer) : ExchangePeerLabel();

    /// <summary>
    /// Falls back from the agent's id, to the raw peer id, to an empty string.
    /// </summary>
    public string ExchangePeerAvatarId => ExchangePeer?.Id ?? _exchangePeerId ?? string.Empty;

    public Uri? ExchangePeerAvatar => ExchangePeer?.AvatarUrl;

    public string ExchangeSelfName => SelectedAgent is { } agent ? _profiles.VisibleName(agent) : string.Empty;

    public string ExchangeSelfId => SelectedAgent?.Id ?? string.Empty;

    public Uri? ExchangeSelfAvatar => SelectedAgent?.AvatarUrl;
}
