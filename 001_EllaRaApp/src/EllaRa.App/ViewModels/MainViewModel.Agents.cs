/*
 * Covers the agent side of the main view model: display values derived from the roster, local
 * profiles, avatars, model switching, routines, the asset library, needs-you handling and avatar
 * mood rings. Actions set their busy flags, then call into _session. Results come back either as
 * awaited values or as session events, and those events are marshalled through OnUi before
 * touching bindable state. The Raise* helpers group the notifications that each kind of change
 * affects, so a caller raises one helper instead of listing properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Media;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;
using Microsoft.Win32;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 助手这一块：名单派生的显示、身份（persona）、头像、模型切换、例行任务、主 Bot 的需要你处理，
/// 以及市场/凭据回调和测试钩子。所有动作最后都落到 ClientSession 的一次调用上。
/// </summary>
public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    // 头像上传/恢复进行中：两个头像命令此时不可用。
    private bool _avatarBusy;

    // 选中的助手在服务器上有可改的资料（不是本机会话、有配置权限）。
    private bool _hasServerProfile;

    // 每只助手最近一次算出的 Bloub 情绪；只在变化时才让头像亮一下。
    private readonly Dictionary<string, BloubMood> _bloubMoods = new(StringComparer.Ordinal);

    // 例行任务列表多久算过期：面板再次出现时超过这个时长就重新拉。
    private static readonly TimeSpan RoutinesStaleAfter = TimeSpan.FromMinutes(1);

    // MARK: - 名单派生

    /// <summary>助手下拉菜单：跟名单同一个顺序（AG-23）。</summary>
    public IReadOnlyList<AgentSummary> AgentMenuItems => Agents.ToList();

    /// <summary>当前助手名字的首字，头像圆盘没有图片时显示。</summary>
    public string CurrentAgentInitial
        => SelectedAgent is { } agent ? UserAvatar.Monogram(_profiles.VisibleName(agent)) : string.Empty;

    /// <summary>
    /// Raises the roster-dependent properties together, so the menu, initial, group-creation and
    /// usage bindings refresh as one.
    /// </summary>
    private void RaiseNoAgents()
    {
        Raise(nameof(HasAnyBot));
        Raise(nameof(AgentMenuItems));
        Raise(nameof(CurrentAgentInitial));
        Raise(nameof(CanCreateGroup));
        Raise(nameof(CreateGroupHint));
        Raise(nameof(AgentUsage));
    }

    /// <summary>侧栏这一行是不是一只现存助手的私聊（不是群、不是分组标题）。</summary>
    private bool IsBotRow(ConversationRow? row)
        => row is not null && !row.IsGroup && !row.IsSidebarGroupHeader && !string.IsNullOrEmpty(row.AgentId)
            && Agents.Any(agent => string.Equals(agent.Id, row.AgentId, StringComparison.OrdinalIgnoreCase));

    /// <summary>复制这一行（没有就是当前）助手的 ID。</summary>
    private void CopyAgentId(ConversationRow? row)
    {
        // With a row, the id is taken only when the row is an existing agent's private chat;
        // group, header and unknown rows copy nothing. With no row, the selected agent's id is
        // used.
        var id = row is not null ? (IsBotRow(row) ? row.AgentId : null) : SelectedAgent?.Id;
        if (string.IsNullOrEmpty(id)) return;
        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard;
            // that case is caught below.
            Clipboard.SetText(id);
            ShowTransientNotice(SidebarCopy.CopiedAgentId);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            ShowTransientNotice("剪贴板被占用，没复制上");
        }
    }

    /// <summary>按 id 或名字找助手的脸：(助手 id, 头像地址)；找不到时原样交回 key、没有头像。</summary>
    private (string, Uri?) FaceOf(string key)
    {
        // Lookup order: the id ignoring case, then the local visible name or the server display
        // name matched exactly. A key that matches nothing is echoed back with no avatar, so
        // callers still have something to draw.
        var agent = Agents.FirstOrDefault(a => string.Equals(a.Id, key, StringComparison.OrdinalIgnoreCase))
            ?? Agents.FirstOrDefault(a => string.Equals(_profiles.VisibleName(a), key, StringComparison.Ordinal)
                || string.Equals(a.DisplayName, key, StringComparison.Ordinal));
        return agent is null ? (key, null) : (agent.Id, agent.AvatarUrl);
    }

    /// <summary>群聊的几张脸（成员头像），搜索结果行用来叠着画。</summary>
    private IReadOnlyList<AgentFace> FacesOf(ConversationGroup group)
        => group.MemberAgentIds
            .Select(id => (Id: id, Face: FaceOf(id)))
            .Select(pair => new AgentFace(pair.Face.Item1, pair.Face.Item2))
            .ToList();

    /// <summary>打开助手管理。</summary>
    private void OpenAgentManager() => AgentManagementRequested?.Invoke();

    /// <summary>服务器拒绝了对这只助手的访问（AP-13）：撤掉针对它的乐观状态。</summary>
    private void OnAgentForbidden(string agentId)
    {
        // Each piece of optimistic state is unwound only if it belongs to this agent: a pending
        // persona save, a model switch on the selected agent, and the routines panel when it shows
        // this agent.
        if (string.IsNullOrEmpty(agentId)) return;
        var selected = string.Equals(SelectedAgent?.Id, agentId, StringComparison.OrdinalIgnoreCase);
        if (_personaSaving && string.Equals(_personaSavingAgentId, agentId, StringComparison.OrdinalIgnoreCase))
            SettlePersonaSave("没有权限修改这个 Agent。", null);
        if (selected && IsSwitchingModel)
        {
            _modelSwitchTimeout.Stop();
            IsSwitchingModel = false;
            _modelWarning = "没有权限给这个 Agent 换模型";
            // Rebuilding the menu from the session's cached options and the roster model puts it
            // back on the model the server already knows.
            ApplyModelOptions(_session.ModelOptions(agentId), _rosterModel);
        }
        if (IsRoutineAgent(agentId))
        {
            RoutinesLoading = false;
            RoutinesError = "没有权限查看这个 Agent 的例行任务";
        }
        if (selected) Warning = "没有权限访问这个 Agent，名单已刷新";
        RaiseProfileState();
    }

    /// <summary>模板导入成功：新助手一进名单就亮一下，并提示一句。</summary>
    private void NoteBotImported(BotImportResult result)
    {
        // If the imported agent is already in the roster, its avatar rings now. Otherwise its id
        // is queued in _pendingBoxRings and a forced roster refresh is started without waiting.
        if (!string.IsNullOrEmpty(result.AgentId))
        {
            if (Agents.Any(agent => string.Equals(agent.Id, result.AgentId, StringComparison.Ordinal)))
                AgentAvatarView.Moods.RequestRing(result.AgentId, BloubAnimation.Notify);
            else
            {
                _pendingBoxRings.Add(result.AgentId);
                _ = _session.RefreshAgentsAsync(true);
            }
        }
        // The template name is used when the result carries a blank agent name.
        var name = result.AgentName.Trim().Length > 0 ? result.AgentName.Trim() : result.TemplateName;
        ShowTransientNotice($"已按模板建好「{name}」");
    }

    // MARK: - 需要你处理（needs_you）

    /// <summary>一次 needs_you 的身份：行 + 它开始的时刻。同一行的下一次需要重新提醒。</summary>
    private static string NeedKey(string rowId, ConversationWork? work)
        => work?.Since is { } since ? rowId + "\u001F" + since.ToUnixTimeMilliseconds() : rowId;

    /// <summary>用户看过这一行：这次 needs_you 不再顶起来提醒。</summary>
    private void DowngradeNeeds(string rowId)
    {
        if (string.IsNullOrEmpty(rowId)) return;
        // 单聊的会话键是助手 id，需要你处理记在 live:{id} 那一行上。
        var key = rowId;
        // If nothing is tracked under the given id and it is not a live: id, it is retried as that
        // agent's live row id. The downgrade key follows whichever lookup was made last.
        var work = _session.WorkOf(key);
        if (work is null && !rowId.StartsWith("live:", StringComparison.Ordinal))
            work = _session.WorkOf(key = ConversationItem.LiveId(rowId));
        // Only a needs_you phase is downgraded. Its key includes the start time, so a later
        // needs_you episode on the same row is not suppressed.
        if (work is { Phase: "needs_you" })
            _downgradedNeeds.Add(NeedKey(key, work));
    }

    /// <summary>隐藏起来的助手需要你处理时，把它从隐藏里拿出来。</summary>
    private void AutoUnhideForNeeds(string rowId)
    {
        if (string.IsNullOrEmpty(rowId)) return;
        var work = _session.WorkOf(rowId);
        // Does nothing unless the row is in needs_you and that exact episode has not already been
        // downgraded.
        if (work is not { Phase: "needs_you" } || _downgradedNeeds.Contains(NeedKey(rowId, work))) return;
        // Strips the live: prefix to get the agent id; for example, live:abc gives abc. A bare id
        // is used as it is.
        var agentId = rowId.StartsWith("live:", StringComparison.Ordinal) ? rowId["live:".Length..] : rowId;
        var agent = Agents.FirstOrDefault(a => string.Equals(a.Id, agentId, StringComparison.OrdinalIgnoreCase));
        if (agent is null || !_profiles.IsHidden(agent.Id)) return;
        // The local profile is unhidden and the server preference is sent without awaiting it. The
        // notice then uses the visible name after the change.
        _profiles.Update(agent.Id, profile => profile with { Hidden = false });
        _ = _session.SendConversationPrefAsync(agent.Id, hidden: false);
        RaiseHiddenState();
        ShowTransientNotice($"「{_profiles.VisibleName(agent)}」需要你处理，已从隐藏里拿出来");
    }

    // MARK: - Bloub 情绪

    /// <summary>按会话事实重算每只助手的情绪；情绪变了的头像亮一下。</summary>
    private void SyncBloubMoods()
    {
        // diag collects one entry per agent whose mood is not neutral. The joined line is logged
        // only when it differs from the previous one.
        var diag = new List<string>();
        foreach (var agent in Agents)
        {
            var activity = _session.ActivityOf(agent.Id);
            var work = _session.WorkOf(ConversationItem.LiveId(agent.Id));
            // The signals combine the session's working flag, a needs_you phase on the agent's
            // live row, the connection state, a positive unread count and the current activity
            // kind.
            var signals = new BloubSignals(
                Busy: _session.IsAgentWorking(agent.Id),
                NeedsYou: work is { Phase: "needs_you" },
                NetworkDown: !IsConnected,
                Unread: _unread.TryGetValue(agent.Id, out var unread) && unread > 0,
                Activity: activity?.Kind);
            var mood = BloubMoodPolicy.Of(signals);
            // A ring is requested only when the mood differs from the last one stored for this
            // agent (or none was stored) and its animation is not Idle. So a newly seen agent with
            // an active animation rings once.
            var changed = !_bloubMoods.TryGetValue(agent.Id, out var before) || before != mood;
            _bloubMoods[agent.Id] = mood;
            if (changed && mood.Animation != BloubAnimation.Idle)
                AgentAvatarView.Moods.RequestRing(agent.Id, mood.Animation);
            if (mood != BloubMood.Neutral) diag.Add(agent.Id + "=" + mood.Animation + "/" + mood.Expression);
        }
        // Moods of agents no longer in the roster are dropped, so an agent that returns is treated
        // as new. ToList snapshots the keys before anything is removed.
        foreach (var gone in _bloubMoods.Keys.Where(id => !Agents.Any(a => a.Id == id)).ToList())
            _bloubMoods.Remove(gone);
        var line = string.Join(' ', diag);
        if (line != _lastBloubDiag)
        {
            _lastBloubDiag = line;
            DiagnosticLog.Write("bloub", line.Length == 0 ? "all neutral" : line);
        }
    }

    // MARK: - 资料（本机别名/头衔/简介）

    /// <summary>选中助手的本机资料；没选中时是空资料。</summary>
    private AgentProfile Profile()
        => SelectedAgent is { } agent ? _profiles.Get(agent.Id) : AgentProfile.Empty;

    /// <summary>改选中助手的本机资料；真的变了才刷新名字相关的显示。</summary>
    private void UpdateProfile(Func<AgentProfile, AgentProfile> change)
    {
        if (SelectedAgent is not { } agent) return;
        // When Update reports no change, nothing is raised and the conversation list is not
        // re-synced.
        if (!_profiles.Update(agent.Id, change)) return;
        RaiseProfileState();
        RaiseVisibleTitle();
        Raise(nameof(ShowsAgentId));
        Raise(nameof(Placeholder));
        SyncConversations();
    }

    private void RaiseProfileState()
    {
        // _hasServerProfile is recomputed before raising, so every profile refresh also rechecks
        // configure permission and whether this is a local session.
        _hasServerProfile = SelectedAgent is { CanConfigure: true } && !IsLocalSession;
        Raise(nameof(ProfileAlias));
        Raise(nameof(ProfileTitle));
        Raise(nameof(ProfileBio));
        Raise(nameof(AliasPlaceholder));
        Raise(nameof(CurrentAgentInitial));
        RaiseAvatarState();
    }

    // MARK: - 身份（persona）

    public bool IsPersonaSaving => _personaSaving;

    /// <summary>打开某只助手的身份编辑。</summary>
    private void BeginPersonaEdit(string agentId)
    {
        var agent = Agents.FirstOrDefault(a => string.Equals(a.Id, agentId, StringComparison.OrdinalIgnoreCase));
        if (agent is null) return;
        // The draft is resynced only for the selected agent and only while no save is in flight,
        // so a save in progress keeps its draft.
        if (ReferenceEquals(agent, SelectedAgent) && !_personaSaving) SyncPersonaDraft(true);
        PersonaRequested?.Invoke(agent);
    }

    /// <summary>检查器里的「保存」。</summary>
    private void SavePersona() => _ = SavePersonaFromInspectorAsync();

    // MARK: - 头像

    public bool HasCustomAvatarFor(string agentId) => !string.IsNullOrEmpty(agentId) && _avatars.HasCustom(agentId);

    /// <summary>选一张图片当这只助手的头像：本机先换上，再同步到服务器。
    /// 没选或文件不对时返回 null（不对的原因写在 Warning 里）。</summary>
    public Task? PickAvatarForPersona(string agentId)
    {
        // Returns null without opening a dialog when the id is empty or another avatar operation
        // is running.
        if (string.IsNullOrEmpty(agentId) || _avatarBusy) return null;
        var dialog = new OpenFileDialog
        {
            Title = "选择头像图片",
            Filter = "图片|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp",
            CheckFileExists = true,
        };
        var owner = Application.Current?.MainWindow;
        // The dialog is owned by the main window when one exists. Any result other than true
        // counts as cancelled.
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true) return null;
        byte[] bytes;
        try
        {
            // The size is checked before reading, so an oversized file is never loaded into
            // memory. The limit is AvatarCache.MaxBytes.
            if (new FileInfo(dialog.FileName).Length > AvatarCache.MaxBytes)
            {
                Warning = "图片太大了，换一张 4MB 以内的";
                return null;
            }
            bytes = File.ReadAllBytes(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Warning = "读不了这个文件：" + ex.Message;
            return null;
        }
        // The local cache takes the bytes first and can reject them. Only accepted images go on to
        // the server sync.
        if (!_avatars.SetCustom(agentId, bytes))
        {
            Warning = "这个文件不像是一张图片";
            return null;
        }
        return SyncCustomAvatarAsync(agentId, bytes);
    }

    private async Task SyncCustomAvatarAsync(string agentId, byte[] bytes)
    {
        // _avatarBusy disables both avatar commands for the whole sync. The finally block clears
        // it even if a call throws.
        _avatarBusy = true;
        RaiseAvatarState();
        try
        {
            // 自定义图片和矢量形象只能有一个：名单再带着形象回来会把自定义图片清掉。
            if (DouPresetBook.Shared.Of(agentId) is not null && SupportsAvatarPreset)
            {
                DouPresetBook.Shared.SetLocal(agentId, null);
                await _session.SetAgentAvatarPresetAsync(agentId, null).ConfigureAwait(true);
            }
            // A non-null result is error text: the image stays on this machine only, and the user
            // is told.
            if (await _avatars.SyncCustomAsync(agentId, bytes).ConfigureAwait(true) is { } error)
                Warning = "头像只换在了这台电脑上：" + error;
        }
        finally
        {
            _avatarBusy = false;
            RaiseAvatarState();
        }
    }

    /// <summary>去掉自定义头像，恢复服务器的头像。</summary>
    public Task ResetAvatarForPersona(string agentId)
        => string.IsNullOrEmpty(agentId) || _avatarBusy ? Task.CompletedTask : ResetCustomAvatarAsync(agentId);

    private async Task ResetCustomAvatarAsync(string agentId)
    {
        // The local custom image is cleared before the server reset, so the display changes at
        // once even if the server call fails.
        _avatarBusy = true;
        _avatars.ClearCustom(agentId);
        RaiseAvatarState();
        try
        {
            if (await _avatars.SyncResetAsync(agentId).ConfigureAwait(true) is { } error)
                Warning = "服务器上的头像没恢复：" + error;
        }
        finally
        {
            _avatarBusy = false;
            RaiseAvatarState();
        }
    }

    private void PickAvatar()
    {
        if (SelectedAgent is { } agent) _ = PickAvatarForPersona(agent.Id);
    }

    private void ResetAvatar()
    {
        if (SelectedAgent is { } agent) _ = ResetAvatarForPersona(agent.Id);
    }

    /// <summary>
    /// A row that is not an existing agent's private chat does nothing. A null from
    /// PickAvatarForPersona (cancelled or rejected) becomes a completed task.
    /// </summary>
    private Task PickAvatarForAsync(ConversationRow? row)
        => IsBotRow(row) ? PickAvatarForPersona(row!.AgentId) ?? Task.CompletedTask : Task.CompletedTask;

    private Task ResetAvatarForAsync(ConversationRow? row)
        => IsBotRow(row) ? ResetAvatarForPersona(row!.AgentId) : Task.CompletedTask;

    private void RaiseAvatarState()
    {
        Raise(nameof(HasCustomAvatar));
        Raise(nameof(ResetAvatarLabel));
        Raise(nameof(SupportsAvatarPreset));
        // The commands are refreshed so that their can-execute state follows _avatarBusy.
        PickAvatarCommand.Refresh();
        ResetAvatarCommand.Refresh();
    }

    /// <summary>头像缓存换了某只助手的图（可能在后台线程）。</summary>
    private void OnAvatarChanged(string agentId) => OnUi(() =>
    {
        // Notifications go out only when the changed agent is the selected one or the current
        // exchange peer.
        if (string.Equals(SelectedAgent?.Id, agentId, StringComparison.Ordinal)) RaiseAvatarState();
        if (string.Equals(ExchangePeerAvatarId, agentId, StringComparison.Ordinal)) Raise(nameof(ExchangePeerAvatar));
    });

    // MARK: - 模型

    /// <summary>切换模型：发出去就转圈，等 Models 的终态或超时收尾（BM-34）。</summary>
    private async Task ChangeModelAsync(string agentId, string model)
    {
        // The spinner and the timeout start before the request is sent. Stop followed by Start
        // makes the timeout count from this request.
        IsSwitchingModel = true;
        _modelWarning = null;
        _modelSwitchTimeout.Stop();
        _modelSwitchTimeout.Start();
        // A true result only means the request was sent. The switch stays pending until
        // EndModelSwitch settles it.
        if (await _session.SetModelAsync(agentId, model).ConfigureAwait(true)) return;
        _modelSwitchTimeout.Stop();
        IsSwitchingModel = false;
        _modelWarning = "没连上服务器，模型没换成";
        Warning = _modelWarning;
        // 菜单回到服务器认的那一项。
        if (string.Equals(SelectedAgent?.Id, agentId, StringComparison.Ordinal))
            ApplyModelOptions(_session.ModelOptions(agentId), _rosterModel);
    }

    /// <summary>切换收尾。terminal 为 null 表示超时没等到回音：可重试的错误。</summary>
    private void EndModelSwitch(ServerEvent? terminal)
    {
        _modelSwitchTimeout.Stop();
        // A terminal event that arrives after the switch has already ended only stops the timer.
        if (!IsSwitchingModel) return;
        IsSwitchingModel = false;
        // null means the switch timed out, model_error carries the server's text, and any other
        // terminal type clears the warning.
        if (terminal is null)
            _modelWarning = "切换模型没有回应，稍后再试";
        else if (terminal.Type == "model_error")
            _modelWarning = terminal.ErrorText ?? "模型没换成";
        else
            _modelWarning = null;
        if (_modelWarning is not null) Warning = _modelWarning;
        // The menu follows the model that the terminal event reports, falling back to the roster
        // model on timeout or when none is given.
        if (SelectedAgent is { } agent)
            ApplyModelOptions(_session.ModelOptions(agent.Id), terminal?.CurrentModel ?? _rosterModel);
        else
            RaiseModelState();
    }

    /// <summary>重新拉一只助手（null = 当前）的模型列表；缓存里有的先摆上。</summary>
    public async Task RefreshModelOptionsAsync(string? agentId)
    {
        // A null agentId means the selected agent. Nothing happens without an id, or when the app
        // does not take model control.
        var id = agentId ?? SelectedAgent?.Id;
        if (string.IsNullOrEmpty(id) || !TakesModelControl) return;
        var selected = string.Equals(SelectedAgent?.Id, id, StringComparison.Ordinal);
        var cached = _session.ModelOptions(id);
        // For the selected agent, cached options are shown at once, keeping the spinner if a
        // switch is in progress, before the fresh request goes out.
        if (selected && cached.Count > 0)
            ApplyModelOptions(cached, _rosterModel, IsSwitchingModel);
        if (!await _session.RequestModelOptionsAsync(id).ConfigureAwait(true) && selected)
        {
            _modelWarning = "没连上服务器，模型列表没拿到";
            RaiseModelState();
        }
    }

    /// <summary>新建助手前刷新可选模型和运行位置（创建页的模型下拉）。</summary>
    public async Task RefreshCreateModelsAsync()
    {
        // Placement options are raised before the await, so the create page can show devices while
        // account models load.
        RaisePlacementState();
        if (TakesModelControl) await _session.RequestAccountModelOptionsAsync().ConfigureAwait(true);
        RaiseCreateModelState();
    }

    // MARK: - 例行任务

    public bool RoutinesLoading
    {
        get => _routinesLoading;
        // Both setters raise the whole routine state, but only when Set reports a change.
        private set { if (Set(ref _routinesLoading, value)) RaiseRoutineState(); }
    }

    public string? RoutinesError
    {
        get => _routinesError;
        private set { if (Set(ref _routinesError, value)) RaiseRoutineState(); }
    }

    public bool HasRoutines => Routines.Count > 0;
    public bool HasRoutinesError => !string.IsNullOrEmpty(_routinesError);
    /// <summary>
    /// The loading indicator shows only while the list is empty. When rows are already shown, a
    /// refresh runs without it.
    /// </summary>
    public bool ShowsRoutinesLoading => _routinesLoading && !HasRoutines;
    /// <summary>
    /// The empty state needs a finished load, no load running, no rows and no error. A panel that
    /// has never loaded therefore shows neither.
    /// </summary>
    public bool ShowsRoutinesEmpty => _routinesLoaded && !_routinesLoading && !HasRoutines && !HasRoutinesError;

    /// <summary>这只助手有例行任务可管（服务器支持，或测试假任务开着）。</summary>
    public bool ShowsRoutines => IsAgentConversation && CanConfigureSelectedAgent
        && (_session.SupportsRoutines || TestRoutines is not null);

    /// <summary>例行任务区出现在检查器的设置页里。</summary>
    public bool ShowsRoutinesInSettings => ShowsRoutines && ShowsInspector && InspectorPage == InspectorPage.Settings;

    /// <summary>
    /// Compared ignoring case against the agent whose routines are on screen. A null panel agent
    /// never matches.
    /// </summary>
    private bool IsRoutineAgent(string agentId)
        => _routinesAgentId is not null && string.Equals(_routinesAgentId, agentId, StringComparison.OrdinalIgnoreCase);

    private static bool IsTestRoutine(RoutineRow row) => row.Id.StartsWith(TestRoutinePrefix, StringComparison.Ordinal);

    /// <summary>例行任务区展开着没有：用户点过就按他的，没点过按条数定（<see cref="RoutineCollapse"/>）。</summary>
    public bool IsRoutinesExpanded => RoutineCollapse.IsExpanded(_routinesExpandedChoice, Routines.Count);

    /// <summary>区头的「3 · 2 开启」；没有任务时为空。</summary>
    public string RoutinesCountText => RoutineCollapse.CountText(Routines.Count, Routines.Count(r => r.IsEnabled)) ?? string.Empty;

    public RelayCommand ToggleRoutinesExpandedCommand => _toggleRoutinesExpanded ??= new RelayCommand(() =>
    {
        // The first click inverts whatever RoutineCollapse derived from the count. After that, the
        // stored choice decides.
        _routinesExpandedChoice = !IsRoutinesExpanded;
        RaiseRoutineCollapse();
    }, () => HasRoutines);

    private void RaiseRoutineCollapse()
    {
        Raise(nameof(IsRoutinesExpanded));
        Raise(nameof(RoutinesCountText));
        _toggleRoutinesExpanded?.Refresh();
    }

    private void RaiseGrokParity()
    {
        Raise(nameof(ShowsPersona));
        Raise(nameof(ShowsRoutines));
        Raise(nameof(ShowsRoutinesInSettings));
    }

    /// <summary>接上会话的例行任务事件。</summary>
    private void WireRoutines()
    {
        // Each handler ignores results for any agent other than the one on screen, because replies
        // can arrive after the user has switched agents.
        Routines.CollectionChanged += (_, _) => RaiseRoutineState();
        _session.RoutinesReceived += (agentId, routines) => OnUi(() =>
        {
            if (IsRoutineAgent(agentId)) ApplyRoutines(routines);
        });
        _session.RoutineRunsReceived += (agentId, jobId, runs) => OnUi(() =>
        {
            if (IsRoutineAgent(agentId)) Routines.FirstOrDefault(r => r.Id == jobId)?.ApplyRuns(runs);
        });
        _session.RoutineActionResult += (agentId, jobId, op, ok, message) => OnUi(() =>
        {
            ApplyRoutineAction(agentId, jobId, op ?? string.Empty, ok, message);
            // 删掉之后服务器不会主动推列表：自己再拉一次。
            if (ok && op == "delete" && IsRoutineAgent(agentId)) RefreshRoutinesIfVisible(true);
        });
    }

    /// <summary>检查器里的例行任务区可见时拉列表；换了助手就清空重来。</summary>
    private void RefreshRoutinesIfVisible(bool force)
    {
        // agentId is null when the routines section should not show. Changing agent, including
        // changing to null, wipes the panel and forces a fetch.
        var agentId = ShowsRoutines ? SelectedAgent?.Id : null;
        if (!string.Equals(agentId, _routinesAgentId, StringComparison.OrdinalIgnoreCase))
        {
            _routinesAgentId = agentId;
            _routinesLoaded = false;
            _routinesLoading = false;
            _routinesError = null;
            Routines.Clear();
            force = true;
        }
        // With no agent, or when the settings page is not showing, only state is raised and
        // nothing is fetched. A later visible call does the load.
        if (agentId is null || !ShowsRoutinesInSettings)
        {
            RaiseRoutineState();
            return;
        }
        // A loaded list younger than RoutinesStaleAfter (one minute) is reused unless the fetch is
        // forced. For example, reopening the panel after 30 seconds does nothing.
        if (!force && _routinesLoaded && DateTimeOffset.UtcNow - _routinesFetchedAt < RoutinesStaleAfter) return;
        _routinesFetchedAt = DateTimeOffset.UtcNow;
        // Without server routine support, an empty list is applied; that still merges in the test
        // routines when the hook is set.
        if (!_session.SupportsRoutines)
        {
            ApplyRoutines(Array.Empty<AgentRoutine>());
            return;
        }
        var cached = _session.RoutinesOf(agentId);
        // Cached routines are shown first. The error is cleared directly before RoutinesLoading is
        // set, so that setter's raise covers both.
        if (cached.Count > 0) ApplyRoutines(cached);
        _routinesError = null;
        RoutinesLoading = true;
        _ = LoadRoutinesAsync(agentId);
    }

    private async Task LoadRoutinesAsync(string agentId)
    {
        // A true result only means the request went out; the list itself arrives through
        // RoutinesReceived.
        if (await _session.RequestRoutinesAsync(agentId).ConfigureAwait(true)) return;
        OnUi(() =>
        {
            // The failure is shown only if the panel still shows this agent.
            if (!IsRoutineAgent(agentId)) return;
            RoutinesLoading = false;
            RoutinesError = "没连上，例行任务读不出来";
        });
    }

    /// <summary>服务器给的列表（加上测试假任务）并进界面：同一条任务沿用原来的行。</summary>
    private void ApplyRoutines(IReadOnlyList<AgentRoutine> routines)
    {
        var agentId = _routinesAgentId;
        // Test routines are appended after the server list when the hook is set and a panel agent
        // exists.
        var all = agentId is not null && TestRoutines is { } fake
            ? routines.Concat(fake(agentId)).ToList()
            : routines.ToList();
        // Reconciles the list in place so existing row objects are kept. Rows missing from the new
        // list are removed first, walking backwards so indexes stay valid. Then each routine is
        // inserted or moved to its index.
        for (var i = Routines.Count - 1; i >= 0; i--)
            if (!all.Any(r => r.Id == Routines[i].Id)) Routines.RemoveAt(i);
        for (var i = 0; i < all.Count; i++)
        {
            var routine = all[i];
            var existing = Routines.FirstOrDefault(r => r.Id == routine.Id);
            // Math.Min bounds the insert index. For example, at i = 3 with only two rows present,
            // the new row goes to index 2.
            if (existing is null)
                Routines.Insert(Math.Min(i, Routines.Count),
                    new RoutineRow(routine, ToggleRoutine, RunRoutineNow, ExpandRoutine, DeleteRoutine));
            else
            {
                existing.Apply(routine);
                var at = Routines.IndexOf(existing);
                // An existing row is updated in place by Apply and moved only when it sits at a
                // different index.
                if (at != i && i < Routines.Count) Routines.Move(at, i);
            }
        }
        // Applying a list counts as a finished load. The error and loading flags are cleared
        // directly, then one state raise follows.
        _routinesLoaded = true;
        _routinesError = null;
        _routinesLoading = false;
        RaiseRoutineState();
    }

    /// <summary>本机替助手做完一步（YH-16）：有任务在跑时刷新列表的「上次运行」。</summary>
    private void RecordRoutinePerformed(LocalStep step)
    {
        // Acts only while the routines panel has an agent and at least one routine is running.
        if (_routinesAgentId is null || !Routines.Any(r => r.IsRunning)) return;
        // A fetch within the last five seconds suppresses another one, so a burst of local steps
        // causes at most one refresh per five seconds.
        if (DateTimeOffset.UtcNow - _routinesFetchedAt < TimeSpan.FromSeconds(5)) return;
        RefreshRoutinesIfVisible(true);
    }

    // MARK: - 资料库

    /// <summary>AS-08：当前助手一轮干完（活动清空）时，已经看过的资料库重新拉一次。</summary>
    private void RefreshAgentAssetsIfActivity(string agentId, AgentActivity? activity)
    {
        // Only the end of a turn (a null activity) triggers a reload. It applies only to an agent
        // whose assets were already fetched or whose library page is open.
        if (activity is not null || string.IsNullOrEmpty(agentId)) return;
        if (!_agentAssets.ContainsKey(agentId) && !string.Equals(_libraryAgentId, agentId, StringComparison.OrdinalIgnoreCase)) return;
        _ = RequestAgentAssetsAsync(agentId);
    }

    /// <summary>检查器的「资料库」页：当前助手发布的站点和接手的仓库。</summary>
    public RelayCommand ShowLibraryPageCommand => _showLibraryPage ??= new RelayCommand(() =>
    {
        if (!IsAgentConversation || SelectedAgent?.Id is not { } agentId) return;
        // The sidebar is collapsed only when the inspector was closed. Then the Library page is
        // chosen and loading starts.
        if (!ShowsInspector) CollapseSidebarForDrawer();
        InspectorPage = InspectorPage.Library;
        ShowsInspector = true;
        LoadLibrary(agentId);
    });

    /// <summary>资料库里的一行：在浏览器里打开它的地址。</summary>
    public RelayCommand<string> OpenLibraryUrlCommand => _openLibraryUrl ??= new RelayCommand<string>(url =>
    {
        // An empty URL is ignored, and a failed browser launch shows a toast.
        if (!string.IsNullOrEmpty(url) && !OpenBrowser(url)) Toast("没能打开浏览器");
    });

    /// <summary>资料库的状态一行：正在读、读不出来、或什么都没有；有内容时为空。</summary>
    public string LibraryNote => _libraryNote;

    /// <summary>资料页开着时换了助手：换成新助手的资料库。</summary>
    private void RefreshLibraryIfVisible()
    {
        // Reloads only when the library page is open and the selected agent differs from the one
        // on display.
        if (ShowsInspector && InspectorPage == InspectorPage.Library && SelectedAgent?.Id is { } agentId
            && !string.Equals(agentId, _libraryAgentId, StringComparison.OrdinalIgnoreCase))
            LoadLibrary(agentId);
    }

    private void LoadLibrary(string agentId)
    {
        // The AgentAssetsChanged handler is attached once for the life of the view model. It
        // refills only for the agent currently shown.
        if (!_libraryHooked)
        {
            _libraryHooked = true;
            AgentAssetsChanged += changed =>
            {
                if (string.Equals(changed, _libraryAgentId, StringComparison.OrdinalIgnoreCase)) FillLibrary(changed);
            };
        }
        _libraryAgentId = agentId;
        _ = RequestLibraryAsync(agentId);
        // The lists are filled at once from whatever is cached, so the page shows cached rows or
        // the loading note while the request is in flight.
        FillLibrary(agentId);
    }

    private async Task RequestLibraryAsync(string agentId)
    {
        // When the request fails, the error is stored for that agent and shown only if the library
        // still shows that agent.
        if (await RequestAgentAssetsAsync(agentId)) return;
        OnUi(() =>
        {
            if (!string.Equals(agentId, _libraryAgentId, StringComparison.OrdinalIgnoreCase)) return;
            _agentAssetsErrors[agentId] = "没连上，资料库读不出来";
            FillLibrary(agentId);
        });
    }

    /// <summary>按收到的资产清单（测试时再加上假资料）重铺三张列表。</summary>
    private void FillLibrary(string agentId)
    {
        var inventory = _agentAssets.GetValueOrDefault(agentId);
        LibrarySites.Clear();
        // A site without a name shows its URL instead. Test sites are appended after the real
        // ones.
        foreach (var site in (inventory?.Sites ?? []).Concat(TestAssets?.Sites ?? []))
            LibrarySites.Add(new LibraryRow(site.Name.Length > 0 ? site.Name : site.Url, site.Since, site.Url));
        LibraryRepos.Clear();
        // An archived repo shows 已归档 in place of its URL, and the URL is still passed as the link.
        foreach (var repo in (inventory?.Repos ?? []).Concat(TestAssets?.Repos ?? []))
            LibraryRepos.Add(new LibraryRow(repo.Path, repo.Archived ? "已归档" : repo.Url, repo.Url));
        // Note priority: a stored error first; then the loading note (no inventory and no test
        // data); then the empty message when all three lists are empty; otherwise blank.
        _libraryNote = _agentAssetsErrors.TryGetValue(agentId, out var error) ? error
            : inventory is null && TestAssets is null ? "正在读资料库…"
            : LibrarySites.Count + LibraryRepos.Count + LibraryApps.Count == 0 ? "还没有发布的站点和仓库" : string.Empty;
        Raise(nameof(LibraryNote));
    }

    // MARK: - 能力市场 / 凭据

    /// <summary>能力目录：打开能力市场时让中心把已装能力和公开目录都重新发一遍。</summary>
    private CapabilityCatalogHandle CapabilityCatalog => new(_session);

    /// <summary>
    /// A throwaway handle around the session. Reload requests installed capabilities and, when
    /// supported, a forced public catalog refresh, without awaiting either.
    /// </summary>
    private readonly struct CapabilityCatalogHandle(ClientSession session)
    {
        public void Reload()
        {
            _ = session.RefreshCapabilitiesAsync();
            if (session.SupportsPublicCatalog) _ = session.RefreshPublicCatalogAsync(force: true);
        }
    }

    /// <summary>凭据请求被中心拒收：落到对应的卡片上，没有卡片就提示。</summary>
    private void CredentialFailed(string operationId, string message)
    {
        // Finds the credential card whose RequestId matches the operation id. With no matching
        // card, the message becomes the general warning.
        var row = _credentialRows.Values.FirstOrDefault(r => string.Equals(r.RequestId, operationId, StringComparison.Ordinal));
        if (row is not null) row.Fail(message);
        else Warning = message;
    }

    // MARK: - 测试钩子（只在测试配置下由 App 打开）

    /// <summary>测试：每只助手多摆的假资料库。</summary>
    public AgentAssetInventory? TestAssets { get; set; }

    /// <summary>测试：把本机当作网关没报电脑能力。</summary>
    public bool TestNoComputer { get; set; }

    /// <summary>测试：给每只助手的例行任务列表追加本机假任务。</summary>
    public Func<string, IReadOnlyList<AgentRoutine>>? TestRoutines { get; set; }

    /// <summary>
    /// Test roster of count fake cloud agents, numbered from 1 with two-digit ids. A count of zero
    /// or less gives an empty list.
    /// </summary>
    public static IReadOnlyList<AgentSummary> FakeAgents(int count)
        => Enumerable.Range(1, Math.Max(0, count))
            .Select(i => new AgentSummary(
                $"{TestAgentPrefix}{i:D2}",
                $"测试助手 {i}",
                Description: "侧栏滚动测试用的假助手",
                Location: "cloud"))
            .ToList();

    public static AgentAssetInventory FakeAssets(int count)
    {
        // Builds n sites and n repos; every third repo is marked archived, for example repos 3 and
        // 6.
        var n = Math.Max(0, count);
        var sites = Enumerable.Range(1, n)
            .Select(i => new AgentAssetSite($"qa-site-{i}", $"测试站点 {i}", $"https://qa-site-{i}.example.com", "2025-01-01"))
            .ToList();
        var repos = Enumerable.Range(1, n)
            .Select(i => new AgentAssetRepo(i, $"repos/qa-repo-{i}", $"https://git.example.com/qa/repo-{i}.git", i % 3 == 0))
            .ToList();
        return new AgentAssetInventory(0, 0, sites, repos, 0);
    }

    public static IReadOnlyList<AgentRoutine> FakeRoutines(int count)
    {
        var now = DateTimeOffset.Now;
        // Fake routines vary by index. Odd ones run daily; even ones run weekly and have a last
        // run and a duration. Every third is disabled, and every fourth has an error as its last
        // run.
        return Enumerable.Range(1, Math.Max(0, count))
            .Select(i => new AgentRoutine(
                $"{TestRoutinePrefix}{i}",
                $"测试例行任务 {i}",
                $"第 {i} 条本机假任务：整理今天的消息并发一份摘要",
                i % 2 == 0 ? "每周一 09:00" : "每天 09:00",
                i % 3 != 0,
                now.AddHours(i),
                i % 2 == 0 ? now.AddDays(-1) : null,
                i % 2 == 0 ? (i % 4 == 0 ? "error" : "ok") : null,
                i % 4 == 0 ? "测试用的失败" : null,
                i % 2 == 0 ? 1200L * i : null,
                false))
            .ToList();
    }
}
