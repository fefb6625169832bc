/*
 * Backs the group-chat member panel, the main Bot choice with its daily report settings, and the
 * choice of which conversation opens at startup. Session events are routed through OnUi, and
 * roster changes then re-raise a batch of derived properties that are recomputed on each read from
 * SelectedServerGroup. Kick, leave and dissolve ask for confirmation and then start a session call
 * without awaiting it. Main Bot state lives in _primaryKey and _primaryKnown, which are updated
 * locally before the matching preference is sent. Startup selection records what it is still
 * waiting for in _startupLastPending and _startupPrimaryPending, and the Resume methods finish
 * that work as later batches arrive. AutoSelect marks these programmatic picks so that
 * NoteConversationSelected can tell them apart from user clicks.
 */
using EllaRa.App;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>
    /// Created in InitGroupHumans, so it is null before that runs, which is why RaiseGroupHumans
    /// uses ?.Refresh(). Its can-execute is CanInviteColleague.
    /// </summary>
    public RelayCommand InviteColleagueCommand { get; private set; }

    // --- 群聊人类成员名单 ------------------------------------------------------------------
    // 只列人类成员。所有权在服务器：这里只管读名单、发「邀请 / 移除 / 退出 / 解散」，
    // 名单变化时刷新。

    private void InitGroupHumans()
    {
        // All group commands are created here, so bindings that read them before InitGroupHumans
        // runs see null.
        KickGroupHumanCommand = new RelayCommand<GroupHumanRow>(KickGroupHuman);
        LeaveHumanGroupCommand = new RelayCommand(LeaveHumanGroup);
        DissolveHumanGroupCommand = new RelayCommand(DissolveHumanGroup);
        InviteColleagueCommand = new RelayCommand(() => InviteColleagueRequested?.Invoke(), () => CanInviteColleague);
        _session.GroupInvitesChanged += () => OnUi(() => GroupInvitesChanged?.Invoke());
        _session.GroupInviteReceived += invite => OnUi(() => ShowTransientNotice(invite.Sentence));
        // Every roster change re-raises the whole derived-property batch instead of working out
        // which values actually changed.
        _session.GroupHumansChanged += (_, _) => OnUi(RaiseGroupHumans);
        _session.GroupRemoved += (_, reason, name) => OnUi(() =>
        {
            // An empty name leaves the label empty, so the message has no quotes. For example,
            // reason "kicked" with name "A" gives 你已被移出群聊「A」; any reason other than kicked or
            // dissolved gets the "you left" text.
            var label = name.Length > 0 ? $"「{name}」" : string.Empty;
            Warning = reason switch
            {
                "kicked" => $"你已被移出群聊{label}",
                "dissolved" => $"群聊{label}已被群主解散",
                _ => $"你已退出群聊{label}",
            };
        });
    }

    /// <summary>
    /// Both are null when there is no session or no user, and they are passed as-is to the
    /// GroupHumanRows helpers.
    /// </summary>
    private string? MyUserId => _session.Session?.User?.Id;
    private string? MyName => _session.Session?.User?.DisplayName;

    /// <summary>
    /// 当前选中的服务器群。名单 / 离开 / 解散 / 邀请入口都只认它。
    /// </summary>
    public ServerGroup? SelectedServerGroup
        => IsServerGroup ? _session.GroupById(_selectedGroupId) : null;

    /// <summary>服务器是否支持群名单。</summary>
    public bool SupportsGroupHumans => _session.SupportsGroupHumans;

    /// <summary>详情面板要不要显示成员板块（服务器不支持时整段藏起来）。</summary>
    public bool ShowsHumanSection => SupportsGroupHumans && SelectedServerGroup is not null;

    /// <summary>
    /// Empty when no server group is selected, so the heading binding never sees null.
    /// </summary>
    public string HumanHeading
        => SelectedServerGroup is { } group ? GroupHumanRows.Heading(group, MyUserId, MyName) : string.Empty;

    /// <summary>
    /// Rebuilt by GroupHumanRows.Build on every read with no cache, so HumanSlotsUsed builds it
    /// again. It is empty when the server lacks roster support even if a group is selected.
    /// </summary>
    public IReadOnlyList<GroupHumanRow> HumanRows
        => SelectedServerGroup is { } group && ShowsHumanSection
            ? GroupHumanRows.Build(group, MyUserId, MyName)
            : [];

    /// <summary>
    /// The wording depends on SupportsGroupMulti: direct add on multi-capable servers, invitation
    /// otherwise.
    /// </summary>
    public string InviteColleagueLabel
        => _session.SupportsGroupMulti ? "拉同事进群" : "邀请同事";

    /// <summary>灰字提示：两步接受的服务器只能发邀请，不能直接拉进来。</summary>
    public string InviteColleagueHint
        => _session.SupportsGroupMulti
            ? "只列出同公司同事；拉进来立即入群，对方只收到一条通知。"
            : "只列出同公司同事；受邀同事同意后可在群内使用助手的全部能力。";

    /// <summary>
    /// All of the invite rules live in GroupHumanRows.CanInvite; this only supplies the group and
    /// the two capability flags.
    /// </summary>
    public bool CanInviteColleague
        => GroupHumanRows.CanInvite(SelectedServerGroup, SupportsGroupHumans, _session.SupportsGroupMulti);

    /// <summary>
    /// Only a non-owner of a human group sees Leave. The owner sees Dissolve instead, unless the
    /// group is read-only, in which case neither button shows.
    /// </summary>
    public bool ShowsLeaveHumanGroup
        => ShowsHumanSection && SelectedServerGroup is { IsHumanGroup: true, IAmOwner: false };

    public bool ShowsDissolveHumanGroup
        => ShowsHumanSection && SelectedServerGroup is { IsHumanGroup: true, IAmOwner: true, ReadOnly: false };

    /// <summary>群主账号停用后整群转只读：悬横条、不能发。</summary>
    public string? GroupReadOnlyReason
        => SelectedServerGroup is { ReadOnly: true }
            ? "这个群已转为只读（助手主人的账号已停用），可以查看历史，不能发送"
            : null;

    /// <summary>
    /// The composer is locked exactly when a read-only reason exists, so both properties follow the
    /// same ReadOnly flag.
    /// </summary>
    public bool IsComposerReadOnly => GroupReadOnlyReason is not null;

    /// <summary>收到但还没处理的入群邀请。</summary>
    public IReadOnlyList<GroupInvite> PendingGroupInvites => _session.GroupInvites;

    /// <summary>
    /// Several of these properties are declared in other parts of the class. Any new property that
    /// depends on the selected group or the roster must be added here, or the view will not update
    /// after a roster event.
    /// </summary>
    private void RaiseGroupHumans()
    {
        Raise(nameof(SelectedServerGroup));
        Raise(nameof(SupportsGroupHumans));
        Raise(nameof(ShowsHumanSection));
        Raise(nameof(ShowsSingleMemberHint));
        Raise(nameof(CanAddToGroup));
        Raise(nameof(IsHumanGroupMemberView));
        Raise(nameof(ShowsAllAgentsInGroupHint));
        Raise(nameof(HumanHeading));
        Raise(nameof(GroupMembersLabel));
        Raise(nameof(HumanRows));
        Raise(nameof(CanInviteColleague));
        Raise(nameof(InviteColleagueLabel));
        Raise(nameof(InviteColleagueHint));
        Raise(nameof(GroupAgentItems));
        Raise(nameof(GroupMembers));
        Raise(nameof(CanRenameGroup));
        Raise(nameof(ShowsLeaveHumanGroup));
        Raise(nameof(ShowsDissolveHumanGroup));
        Raise(nameof(GroupReadOnlyReason));
        Raise(nameof(IsComposerReadOnly));
        Raise(nameof(Placeholder));
        Raise(nameof(ComposerHint));
        InviteColleagueCommand?.Refresh();
        RefreshComposer();
    }

    /// <summary>邀请弹窗的候选名单：先查空间通讯录，不行再向服务器要同事名单。</summary>
    public async Task<(IReadOnlyList<WebDirectoryPerson> Candidates, string? Error)> LoadColleaguesAsync()
    {
        // Each invite entry point requires a selected server group, and this one returns an error
        // string instead of throwing.
        if (SelectedServerGroup is not { } group)
        {
            return ([], "没有选中的群聊");
        }

        string? spaceError = null;
        // The shared-workspace directory is tried first; a successful response returns right away
        // and skips the session query.
        if (SupportsSpaceApi)
        {
            var response = await SpaceApiAsync("GET", "/api/admin/shared-workspaces/invite-directory");
            if (response.Ok)
            {
                return (GroupHumanRows.InviteCandidates(
                    SharedWorkspaceWeb.ParseDirectory(response.Data), group, MyUserId), null);
            }

            // The "error" field of the JSON body is preferred when it is non-empty, otherwise the
            // transport error. It is kept only to report if the fallback also fails.
            spaceError = (response.Data as JsonObject)?["error"]?.ToString() is { Length: > 0 } detail
                ? detail
                : response.Error;
        }

        // Falls back to asking the session, with a 3-second timeout; a null result means that list
        // is not available.
        var people = await _session.RequestGroupColleaguesAsync(group.Id, TimeSpan.FromSeconds(3));
        if (people is not null)
        {
            return (GroupHumanRows.InviteCandidates(people, group, MyUserId), null);
        }

        // A failure from the space API beats the generic hint, so the user sees the more specific
        // cause.
        return ([], spaceError ?? "当前连接还不能查同事名单，可以直接输入对方的用户名邀请");
    }

    /// <summary>选中弹窗里的一个同事发邀请。</summary>
    public async Task<bool> InviteColleagueAsync(WebDirectoryPerson person)
    {
        if (SelectedServerGroup is not { } group)
        {
            return false;
        }

        // The numeric id is formatted with invariant culture, and an empty username is sent as
        // null, so only the id identifies the person.
        return await _session.InviteToGroupAsync(
            group.Id,
            person.Id.ToString(CultureInfo.InvariantCulture),
            string.IsNullOrEmpty(person.Username) ? null : person.Username);
    }

    /// <summary>弹窗名单里没有 / 对方还没加入过这个群时，按用户名邀请。</summary>
    public async Task<bool> InviteByUsernameAsync(string username)
    {
        // Whitespace-only input is rejected. The trimmed name is sent with a null id, so the
        // server resolves the person by username alone.
        if (SelectedServerGroup is not { } group || username.Trim() is not { Length: > 0 } trimmed)
        {
            return false;
        }

        return await _session.InviteToGroupAsync(group.Id, null, trimmed);
    }

    /// <summary>已用名额（只数没有状态标记的成员）。</summary>
    public int HumanSlotsUsed => HumanRows.Count(row => row.StateLabel is null);

    public async Task<bool> RespondGroupInviteAsync(GroupInvite invite, bool accept)
    {
        // A notice appears only on success; on failure the caller gets false and shows its own
        // feedback.
        var ok = await _session.RespondGroupInviteAsync(invite.GroupId, accept);
        if (ok)
        {
            OnUi(() => ShowTransientNotice(accept ? $"已加入群聊「{invite.GroupName}」" : "已拒绝这条邀请"));
        }

        return ok;
    }

    private void KickGroupHuman(GroupHumanRow? row)
    {
        // Rows whose CanKick is false are ignored even if the command fires, so the row decides
        // who can be removed.
        if (row is null || SelectedServerGroup is not { } group || !row.CanKick)
        {
            return;
        }

        // Canceling the dialog ends the action with no server call.
        if (!MessageDialog.Confirm(Application.Current?.MainWindow, "移出群聊", $"把「{row.Name}」移出群聊？", "移出", "取消", true))
        {
            return;
        }

        // Not awaited and nothing changes locally; the list updates only when the session raises
        // its roster events.
        _ = _session.KickGroupHumanAsync(group.Id, row.UserId);
    }

    private void LeaveHumanGroup()
    {
        if (SelectedServerGroup is not { } group)
        {
            return;
        }

        if (!MessageDialog.Confirm(Application.Current?.MainWindow, "退出群聊", $"退出群聊「{group.Name}」？退出后看不到这个群的新消息。", "退出", "取消", true))
        {
            return;
        }

        // Also not awaited; the GroupRemoved handler in InitGroupHumans produces the "you left"
        // warning.
        _ = _session.LeaveGroupAsync(group.Id);
    }

    private void DissolveHumanGroup()
    {
        if (SelectedServerGroup is not { } group)
        {
            return;
        }

        if (!MessageDialog.Confirm(Application.Current?.MainWindow, "解散群聊", $"解散群聊「{group.Name}」？所有成员的这个群都会消失，聊天记录也一起删除。", "解散", "取消", true))
        {
            return;
        }

        // Deletion is left to the server, and the view follows through the same GroupRemoved path
        // as other members.
        _ = _session.DeleteGroupAsync(group.Id);
    }
    /// <summary>
    /// Requested fires at most once per run, guarded by _introShownThisRun. Settled fires whenever
    /// prefs show the intro was seen or a primary exists.
    /// </summary>
    public event Action? MainBotIntroRequested;
    public event Action? MainBotIntroSettled;

    /// <summary>把一个私聊设为 / 取消主 Bot。</summary>
    private void ToggleMainBot(ConversationRow? row)
    {
        // Only live one-to-one rows that have an agent id can be toggled; group rows and empty ids
        // do nothing.
        if (row is null || row.IsGroup || !row.IsLive || string.IsNullOrEmpty(row.AgentId))
        {
            return;
        }

        // Because there is a single _primaryKey, setting a new main Bot replaces the old one.
        // Toggling a row that is already main sets the key to null. Local state changes before the
        // server call, so the UI updates at once.
        var becomes = !row.IsMainBot;
        _primaryKey = becomes ? row.AgentId : null;
        // Marks the primary as decided even when the key is now null, which tells the intro policy
        // "known, none" rather than "unknown".
        _primaryKnown = true;
        SyncConversations();
        Raise(nameof(MainBotName));
        Raise(nameof(SelectedIsMainBot));
        Raise(nameof(ShowsMainBotReport));
        _ = _session.SendConversationPrefAsync(row.AgentId, primary: becomes);
        ShowTransientNotice(becomes ? $"已把「{row.DisplayName}」设为主 Bot" : $"已取消「{row.DisplayName}」的主 Bot");
        MarkIntroSeenIfNeeded();
    }

    /// <summary>一人一个主 Bot。</summary>
    public string? MainBotName
    {
        get
        {
            // Null both when no key is set and when the agent is not in Agents yet, so a primary
            // from an unloaded batch shows no name.
            var key = _primaryKey;
            return key is null
                || Agents.FirstOrDefault(agent => string.Equals(agent.Id, key, StringComparison.OrdinalIgnoreCase)) is not { } main
                ? null
                : VisibleName(main);
        }
    }

    /// <summary>
    /// 当前选中的助手就是主 Bot。
    /// </summary>
    public bool SelectedIsMainBot
        => SelectedAgent is { } agent
        && _primaryKey is { } key
        && string.Equals(agent.Id, key, StringComparison.OrdinalIgnoreCase);

    private void ApplyMainBotPrefs(ServerEvent ev)
    {
        // Only raises _primaryKnown to true; nothing here resets it to false.
        if (ev.PrimaryKey is not null || ev.ConversationPrefs.Any(pref => pref.Primary))
        {
            _primaryKnown = true;
        }
        Raise(nameof(MainBotName));
        Raise(nameof(SelectedIsMainBot));
        RaiseMainBotSettings();
        MarkIntroSeenIfNeeded();
        // Settled fires on either condition, even if the intro was already requested earlier in
        // this run.
        if (_session.MainBot?.IntroSeen == true || !string.IsNullOrEmpty(_primaryKey))
        {
            MainBotIntroSettled?.Invoke();
        }

        // 主 Bot 是否已知还没定时传 null，由策略决定要不要宣讲。
        if (
            EllaRa.Core.App.MainBotPolicy.ShouldShowIntro(
                _session.SupportsMainBot,
                _session.MainBot,
                _primaryKnown ? _primaryKey ?? string.Empty : null,
                _introShownThisRun)
        )
        {
            // Set before invoking, so a handler that triggers another prefs event cannot request
            // the intro again. The policy receives null for unknown and an empty string for
            // known-without-primary.
            _introShownThisRun = true;
            MainBotIntroRequested?.Invoke();
        }

        // 启动期还在等主 Bot：它出现在列表里就选中它。
        if (_startupPrimaryPending && _primaryKey is { } primary
            && Agents.FirstOrDefault(agent => string.Equals(agent.Id, primary, StringComparison.OrdinalIgnoreCase)) is { } main)
        {
            // The pending flag is cleared before selecting. The selection runs inside AutoSelect,
            // so NoteConversationSelected does not treat it as a user action.
            _startupPrimaryPending = false;
            AutoSelect(() => SelectedAgent = main);
        }
    }

    /// <summary>有主 Bot 时下发一次「已宣讲」标记，此后宣讲弹窗不再对这个账号出现。</summary>
    private void MarkIntroSeenIfNeeded()
    {
        // _introMarkSent stops repeat sends within this instance; the policy decides whether a
        // mark is due at all.
        if (_introMarkSent || !EllaRa.Core.App.MainBotPolicy.ShouldMarkIntroSeen(_session.SupportsMainBot, _session.MainBot, _primaryKey))
        {
            return;
        }

        _introMarkSent = true;
        _ = _session.SendMainBotSettingsAsync(introSeen: true);
    }

    /// <summary>
    /// 还没宣讲过、也还没有主 Bot。
    /// </summary>
    public bool MainBotIntroStillWanted
        => _session.MainBot is { IntroSeen: false } && string.IsNullOrEmpty(_primaryKey);

    /// <summary>宣讲弹窗的候选项（带隐藏状态）。</summary>
    public IReadOnlyList<MainBotChoice> MainBotChoices
        => Agents
            .Select(agent => new MainBotChoice(agent.Id, VisibleName(agent), agent.AvatarUrl, _profiles.IsHidden(agent.Id)))
            .ToArray();

    /// <summary>有没有任何助手。</summary>
    public bool HasAnyBot => Agents.Count > 0;

    /// <summary>
    /// The agent is matched ignoring case; an unknown id returns without changing anything.
    /// </summary>
    public async Task ChooseMainBotAsync(string agentId)
    {
        if (Agents.FirstOrDefault(agent => string.Equals(agent.Id, agentId, StringComparison.OrdinalIgnoreCase)) is not { } agent)
        {
            return;
        }

        _primaryKey = agent.Id;
        _primaryKnown = true;
        // A hidden agent is unhidden locally and on the server before it becomes the main Bot, so
        // the chosen row shows up in the list.
        if (_profiles.IsHidden(agent.Id))
        {
            _profiles.Update(agent.Id, profile => profile with { Hidden = false });
            _ = _session.SendConversationPrefAsync(agent.Id, hidden: false);
            RaiseHiddenState();
        }

        SyncConversations();
        Raise(nameof(MainBotName));
        // The primary preference and the intro-seen flag are awaited one after the other, so
        // selection and the notice come after both sends finish.
        await _session.SendConversationPrefAsync(agent.Id, primary: true);
        _introMarkSent = true;
        await _session.SendMainBotSettingsAsync(introSeen: true);
        AutoSelect(() => SelectedAgent = agent);
        ShowTransientNotice($"已把「{VisibleName(agent)}」设为主 Bot");
    }

    /// <summary>关掉宣讲弹窗 = 知道了设置位置，只下发「已宣讲」标记。</summary>
    public Task SkipMainBotIntroAsync()
    {
        // Skipping sets no primary. It only records the intro as seen and blocks later automatic
        // marks in this run.
        _introMarkSent = true;
        return _session.SendMainBotSettingsAsync(introSeen: true);
    }

    // --- 主 Bot 日报 -------------------------------------
    // 绑定读的是「已应用」的值，保存期间叠一层本地待确认值；保存结束后待确认值清掉。

    public bool MainBotDailyReport
    {
        // A pending value overrides the stored one while a save is in flight. Without any settings
        // the default is true.
        get => _pendingDailyReport ?? _session.MainBot?.DailyReport ?? true;
        set
        {
            // The setter does not await the save, but the getter reflects the pending value right
            // away.
            _ = SetMainBotReportAsync(value, null);
        }
    }

    public string MainBotDailyTime
    {
        // Without settings the default is "09:00", and a pending value shows ahead of the stored
        // one.
        get => _pendingDailyTime ?? _session.MainBot?.DailyTime ?? "09:00";
        set
        {
            // Null, or the value already shown, is ignored, so a binding echo does not start
            // another save.
            if (value is null || value == MainBotDailyTime)
            {
                return;
            }

            _ = SetMainBotReportAsync(null, value);
        }
    }

    /// <summary>半小时粒度的候选列表；当前时间不在其中时也插进去。</summary>
    public IReadOnlyList<string> MainBotTimeChoices
        => HalfHours.Contains(MainBotDailyTime, StringComparer.Ordinal)
            ? HalfHours
            : [.. HalfHours.Append(MainBotDailyTime).OrderBy(time => time, StringComparer.Ordinal)];

    /// <summary>没有主 Bot 设置能力时整块隐藏。</summary>
    public bool SupportsMainBotSettings => _session.SupportsMainBot;

    /// <summary>只在当前打开的私聊是主 Bot 时出现；切会话即自然消失。</summary>
    public bool ShowsMainBotReport
        => SelectedIsMainBot && SupportsMainBotSettings && _selectedGroupId is null;

    /// <summary>
    /// True while either field has a pending value, which covers a save that changes only one of
    /// them.
    /// </summary>
    public bool IsSavingMainBotSettings
        => _pendingDailyReport.HasValue || _pendingDailyTime is not null;

    /// <summary>保存失败时的短提示。</summary>
    public string MainBotSettingsError
    {
        get => _mainBotSettingsError;
        private set
        {
            // Set returns true only on an actual change, so HasMainBotSettingsError is raised only
            // when the text changes.
            if (Set(ref _mainBotSettingsError, value))
            {
                Raise(nameof(HasMainBotSettingsError));
            }
        }
    }

    public bool HasMainBotSettingsError => _mainBotSettingsError.Length > 0;

    public async Task<bool> SetMainBotReportAsync(bool? enabled, string? time)
    {
        // A bad time is rejected before any pending value is set or any request is sent, so the
        // shown time stays as it was.
        if (time is not null && !EllaRa.Core.App.MainBotSettings.IsValidTime(time))
        {
            MainBotSettingsError = "时间格式是 HH:mm";
            RaiseMainBotSettings();
            return false;
        }

        // Only the fields passed in are overlaid; a null argument means that field is unchanged.
        if (enabled is not null)
        {
            _pendingDailyReport = enabled.Value;
        }

        if (time is not null)
        {
            _pendingDailyTime = time;
        }

        MainBotSettingsError = "";
        RaiseMainBotSettings();
        var reply = await _session.SendMainBotSettingsAsync(dailyReport: enabled, dailyTime: time);
        // Pending values are cleared whatever the outcome. On failure the getters fall back to the
        // session's stored values, which is the "restored" behavior the timeout message describes.
        if (enabled is not null)
        {
            _pendingDailyReport = null;
        }

        if (time is not null)
        {
            _pendingDailyTime = null;
        }

        if (!reply.Ok)
        {
            // On a timeout the fixed text is used. Otherwise the server message is used, then the
            // code, then a generic fallback, e.g. empty message with code "x" gives 没保存上：x.
            MainBotSettingsError = reply.TimedOut
                ? "保存超时，已恢复原来的设置"
                : "没保存上：" + (string.IsNullOrWhiteSpace(reply.Message) ? reply.Code ?? "未知错误" : reply.Message);
        }

        RaiseMainBotSettings();
        return reply.Ok;
    }

    private void RaiseMainBotSettings()
    {
        Raise(nameof(MainBotDailyReport));
        Raise(nameof(MainBotDailyTime));
        Raise(nameof(MainBotTimeChoices));
        Raise(nameof(ShowsMainBotReport));
        Raise(nameof(SupportsMainBotSettings));
        Raise(nameof(IsSavingMainBotSettings));
        Raise(nameof(SelectedIsMainBot));
    }

    private string? AccountId => _session.Session?.User?.Id;

    /// <summary>
    /// Both startup fallbacks stop as soon as the user opens something.
    /// </summary>
    private void NoteConversationSelected(string key)
    {
        if (!_autoSelecting)
        {
            _startupPrimaryPending = false; // 用户亲自开了点什么，启动期的兜底到此为止
            _startupLastPending = null;
        }

        // 启动自动选中到的不是还在等的那一行时不落盘记忆，只有用户手动打开某行才落盘。
        if (_autoSelecting && _startupLastPending is not null && _startupLastPending != key)
        {
            // While startup waits for a different remembered row, an automatic pick elsewhere
            // refreshes main Bot flags but does not overwrite the remembered conversation.
            Raise(nameof(SelectedIsMainBot));
            Raise(nameof(ShowsMainBotReport));
            return;
        }

        // Only user selections, or automatic ones matching the awaited key, are stored as the
        // account's last conversation.
        _incidentReads?.RememberConversation(AccountId, key);
        Raise(nameof(SelectedIsMainBot));
        Raise(nameof(ShowsMainBotReport));
    }

    /// <summary>
    /// 启动时集中决定先打开哪个会话：持久化的上次打开的会话优先；没有时回退当前主 Bot；
    /// 都选不中就留空，等主 Bot 偏好或后续列表到达时再选。
    /// </summary>
    private bool SelectStartupConversation()
    {
        // The last conversation is read per account; the primary fallback flag is reset and then
        // set again at the end if nothing was chosen.
        var last = _incidentReads?.LastConversation(AccountId);
        _startupPrimaryPending = false;

        // 群聊按 key 在会话列表里找那一行（群聊没有 agent id）。
        var groupRows = Conversations.Where(row => row.IsGroup).ToList();
        // Agent ids and group keys share one list. Membership here ignores case, but the group
        // lookup below uses exact equality.
        var keys = Agents.Select(a => a.Id).Concat(groupRows.Select(row => row.ConversationKey)).ToList();
        if (!string.IsNullOrEmpty(last) && !keys.Contains(last, StringComparer.OrdinalIgnoreCase))
        {
            // 不在本批列表里：可能已经不存在，也可能是还没到的分批。
            _startupLastPending = last;
        }

        // The policy picks between the remembered key and the primary; null means neither is
        // available in this batch.
        var choice = EllaRa.Core.App.MainBotPolicy.StartupConversation(last, _primaryKey, keys);
        if (choice is not null)
        {
            var agent = Agents.FirstOrDefault(i => string.Equals(i.Id, choice, StringComparison.OrdinalIgnoreCase));
            if (agent is not null)
            {
                // Agents are matched first, so a choice that is both an agent id and a group key
                // opens the agent.
                AutoSelect(() => SelectedAgent = agent);
                return true;
            }
        }

        if (choice is not null)
        {
            // Group rows are found by exact key, because group conversations have no agent id.
            var groupRow = groupRows.FirstOrDefault(row => row.ConversationKey == choice);
            if (groupRow is not null)
            {
                AutoSelect(() => SelectedConversation = groupRow);
                return true;
            }
        }

        // True when a remembered key exists but was not in this batch.
        var lastGroup = !string.IsNullOrEmpty(last) && !keys.Contains(last, StringComparer.OrdinalIgnoreCase);
        // The primary fallback is armed only if nothing usable was remembered and the primary is
        // not yet known. For example, last empty with _primaryKnown false sets it to true, so
        // ApplyMainBotPrefs selects the primary when it arrives.
        _startupPrimaryPending = (string.IsNullOrEmpty(last) || lastGroup) && !_primaryKnown;
        return false;
    }

    /// <summary>群分批到达时保持「最近打开的群」入口可选中（不回落到默认助手）。</summary>
    private void ResumeStartupGroup()
    {
        // Only remembered group keys are handled here; agent keys go to ResumeStartupAgent.
        if (_startupLastPending is null || !EllaRa.Core.App.MainBotPolicy.IsGroupKey(_startupLastPending))
        {
            return;
        }

        var key = _startupLastPending;
        var row = Conversations.FirstOrDefault(a => a.IsGroup && a.ConversationKey == key);
        if (row is null)
        {
            // 服务器已列全群却没有这一行：把死群号清掉，避免之后一直等下去。
            if (_session.ServerGroupsListed)
            {
                // Once the server has listed every group, a missing group is treated as gone. The
                // current agent is then remembered so the next startup does not wait for it again.
                _startupLastPending = null;
                var cur = SelectedAgent?.Id;
                if (!string.IsNullOrEmpty(cur) && !IsGroupConversation)
                {
                    _incidentReads?.RememberConversation(AccountId, cur);
                }
            }

            return;
        }

        _startupLastPending = null;
        _startupPrimaryPending = false;
        // Both startup waits end here, and the selection is marked automatic.
        AutoSelect(() => SelectedConversation = row);
    }

    /// <summary>助手列表分批、首批里没有「最近打开的助手」时，等后续列表到达后再兑现。</summary>
    private void ResumeStartupAgent()
    {
        // The mirror of ResumeStartupGroup: non-group keys only.
        if (_startupLastPending is null || EllaRa.Core.App.MainBotPolicy.IsGroupKey(_startupLastPending))
        {
            return;
        }

        var id = _startupLastPending;
        // Agent ids are compared ignoring case, as in the startup lookup.
        var agent = Agents.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
        if (agent is not null)
        {
            _startupLastPending = null;
            _startupPrimaryPending = false;
            AutoSelect(() => SelectedAgent = agent);
            return;
        }

        // 服务器已列全助手：这个助手已经不存在了，清掉死号。
        if (_session.ServerAgentsListed)
        {
            // As with groups, a missing agent after a full listing is dropped and the current one
            // is remembered instead.
            _startupLastPending = null;
            var cur = SelectedAgent?.Id;
            if (!string.IsNullOrEmpty(cur) && !IsGroupConversation)
            {
                _incidentReads?.RememberConversation(AccountId, cur);
            }
        }
    }

    private void AutoSelect(Action select)
    {
        // The flag is reset in finally, so a throwing selection does not leave later user clicks
        // marked as automatic.
        _autoSelecting = true;
        try
        {
            select();
        }
        finally
        {
            _autoSelecting = false;
        }
    }

    /// <summary>本会话处于 needs_you，且用户还没读到那一刻。</summary>
    private bool NeedsAttention(string rowId, string conversationKey)
    {
        // Only the needs_you phase can ask for attention; any other phase or no work returns
        // false.
        var work = _session.WorkOf(rowId);
        if (work is null || work.Phase != "needs_you")
        {
            return false;
        }

        // An open conversation, or a need already downgraded for this row and work item, does not
        // count.
        if (IsOpen(conversationKey) || _downgradedNeeds.Contains(NeedKey(rowId, work)))
        {
            return false;
        }

        // Otherwise attention depends on whether the read position has passed the moment the work
        // entered needs_you.
        return !ConversationReadPolicy.SeenSince(work.Since, _session.ReadOf(conversationKey), ReadableProjection(conversationKey));
    }
}
