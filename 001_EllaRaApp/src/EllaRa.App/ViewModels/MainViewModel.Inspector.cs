/*
 * Handles the inspector drawer's routine actions, its workspace browser and its device lists, and
 * decides which inspector page is actually shown. Routine toggles, runs and deletes are sent
 * through `_session` without waiting. A row is rolled back either when the send itself fails or
 * when `ApplyRoutineAction` later gets a failed result from the gateway. Workspace navigation goes
 * through `OpenWorkspace`, which shows the cached listing at once and asks for a fresh one.
 * `SyncWorkspace` then fills the list only when the arriving listing matches the selected agent
 * and the current path. Most properties are computed with no backing store, so the code raises
 * their names in groups after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Workspace;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    // MARK: - 例行任务：列表与动作

    /// 开关一拨就发，失败才回退这一条。
    private void ToggleRoutine(RoutineRow row, bool enabled)
    {
        // Runs before the early returns, so it happens even when nothing is sent.
        RaiseRoutineCollapse();
        if (_routinesAgentId is not { } agentId) return;
        // Rows that `IsTestRoutine` flags never reach the gateway.
        if (IsTestRoutine(row)) return;
        // Cleared either in `SendToggleAsync` when the send fails, or in `ApplyRoutineAction` when
        // the "set_enabled" result arrives.
        row.IsToggling = true;
        _ = SendToggleAsync(agentId, row, enabled);
    }

    private async Task SendToggleAsync(string agentId, RoutineRow row, bool enabled)
    {
        // A false return means the request never went out, so the switch is put back on the UI
        // thread. For example, if the user turned a routine on (enabled = true) and the send
        // failed, `Revert(false)` shows it off again.
        if (!await _session.SetRoutineEnabledAsync(agentId, row.Id, enabled)) OnUi(() =>
        {
            row.IsToggling = false;
            row.Revert(!enabled);
        });
    }

    /// "现在跑一次"：发出去就转起来，真正的结论由网关在任务做完后用一条会话消息递回来。
    private void RunRoutineNow(RoutineRow row)
    {
        if (_routinesAgentId is not { } agentId) return;
        // A row already running, or already flagged as starting, is not started a second time.
        if (row.IsRunning || IsTestRoutine(row)) return;
        // Cleared here when the send fails, or in `ApplyRoutineAction` on a failed "run" result.
        row.IsStarting = true;
        _ = SendRunNowAsync(agentId, row);
    }

    private async Task SendRunNowAsync(string agentId, RoutineRow row)
    {
        if (!await _session.RunRoutineNowAsync(agentId, row.Id)) OnUi(() =>
        {
            row.IsStarting = false;
            ShowTransientNotice("没连上，没跑起来");
        });
    }

    private void DeleteRoutine(RoutineRow row)
    {
        if (_routinesAgentId is not { } agentId) return;
        if (IsTestRoutine(row)) return;
        // The injectable `ConfirmRoutineDelete` wins; otherwise a modal danger-styled confirm box
        // asks against the main window.
        var ask = ConfirmRoutineDelete
            ?? (name => MessageDialog.Confirm(
                Application.Current?.MainWindow,
                $"删除「{name}」",
                "会删掉这条例行任务，以后不再运行。删除后无法恢复。",
                "删除",
                "取消",
                danger: true));
        // Cancelling returns before any request is made.
        if (!ask(row.Name)) return;
        // The row is not removed locally; the outcome is reported through the "delete" case of
        // `ApplyRoutineAction`.
        _ = SendDeleteAsync(agentId, row);
    }

    /// 询问删除例行任务（可替换）。为 null 时用标准确认框；
    /// 单测可以替换它，免得被弹窗的同步阻塞卡住。
    public Func<string, bool>? ConfirmRoutineDelete { get; set; }

    private async Task SendDeleteAsync(string agentId, RoutineRow row)
    {
        // Only a failed send is reported here; a success or a gateway-side failure comes back as a
        // "delete" action result.
        if (!await _session.DeleteRoutineAsync(agentId, row.Id)) OnUi(() =>
        {
            ShowTransientNotice("没连上，没删掉");
        });
    }

    private void ExpandRoutine(RoutineRow row)
    {
        if (_routinesAgentId is not { } agentId) return;
        // Test rows get an empty run history at once, with no request.
        if (IsTestRoutine(row))
        {
            row.ApplyRuns([]);
            return;
        }
        // 只有第一次需要菊花：已经拿到的记录刷新过程中继续铺着，不闪回"提取中"。
        if (row.Runs.Count == 0) row.RunsLoading = true;
        // Records arrive elsewhere; a failed fetch comes back as the "runs" op and is shown as an
        // empty history.
        _ = _session.RequestRoutineRunsAsync(agentId, row.Id);
    }

    /// <summary>
    /// Applies the gateway's answer to a routine request, keyed by `op`. `jobId` may be null or
    /// name a row no longer listed, so each case copes with a null row.
    /// </summary>
    private void ApplyRoutineAction(string agentId, string? jobId, string op, bool ok, string? message)
    {
        // Results for an agent other than the one whose routines are shown are ignored.
        if (!IsRoutineAgent(agentId)) return;
        var row = jobId is null ? null : Routines.FirstOrDefault(r => r.Id == jobId);
        switch (op)
        {
            case "set_enabled":
                if (row is not null)
                {
                    row.IsToggling = false;
                    // After the optimistic flip, `row.IsEnabled` holds the requested state, so
                    // negating it restores the old one. For example, a row switched on that fails
                    // goes back to off.
                    if (!ok) row.Revert(!row.IsEnabled);
                }
                break;
            case "run":
                if (!ok)
                {
                    if (row is not null) row.IsStarting = false;
                    ShowTransientNotice("没跑起来：" + (message ?? "未知原因"));
                }
                else if (row is not null) ShowTransientNotice($"「{row.Name}」开始跑了，结果会发到它平时发的地方");
                break;
            case "delete":
                // Uses a generic name when the deleted row is no longer in the list.
                ShowTransientNotice(ok
                    ? $"已删除「{row?.Name ?? "例行任务"}」"
                    : "没删掉：" + (message ?? "未知原因"));
                break;
            case "runs":
                // 拉记录失败不另报错，当作没有记录。
                if (row is not null) row.ApplyRuns([]);
                break;
            // Any op not listed above ends the routine-list load with an error, falling back to a
            // default message.
            default:
                RoutinesLoading = false;
                RoutinesError = message ?? "例行任务读不出来";
                break;
        }
    }

    /// <summary>
    /// Refreshes every derived routine property at once, because none of them raise change
    /// notifications themselves.
    /// </summary>
    private void RaiseRoutineState()
    {
        Raise(nameof(ShowsRoutines));
        Raise(nameof(ShowsRoutinesInSettings));
        Raise(nameof(RoutinesLoading));
        Raise(nameof(HasRoutines));
        Raise(nameof(ShowsRoutinesEmpty));
        Raise(nameof(ShowsRoutinesLoading));
        Raise(nameof(RoutinesError));
        Raise(nameof(HasRoutinesError));
        RaiseRoutineCollapse();
    }
    public string AccountDevicesSummary => WorkspaceDevices.Summary(AccountDevices);
    public string OfflineDevicesTitle => WorkspaceDevices.OfflineFoldTitle(AccountOfflineDevices.Count);
    public bool HasOfflineDevices => AccountOfflineDevices.Count > 0;
    public bool ShowsOfflineDeviceRows => IsOfflineDevicesExpanded && HasOfflineDevices;
    /// <summary>
    /// `ShowsOfflineDeviceRows` depends on this flag, so it is raised only when the value actually
    /// changes.
    /// </summary>
    public bool IsOfflineDevicesExpanded
    {
        get => _offlineDevicesExpanded;
        set
        {
            if (Set(ref _offlineDevicesExpanded, value))
                Raise(nameof(ShowsOfflineDeviceRows));
        }
    }

    /// <summary>
    /// Created on first use and kept in the field, so bindings always see the same command
    /// instance.
    /// </summary>
    public RelayCommand ToggleOfflineDevicesCommand =>
        _toggleOfflineDevices ??= new RelayCommand(() => IsOfflineDevicesExpanded = !IsOfflineDevicesExpanded);

    public string CurrentDeviceName => _currentDevice?.DisplayName ?? string.Empty;
    public string CurrentDeviceStatus => _currentDevice?.ShortStatus ?? string.Empty;
    public bool CurrentDeviceCanControl => _currentDevice?.CanControl ?? false;
    public bool ShowsCurrentDeviceMarker => _currentDevice is not null;
    /// <summary>
    /// Non-empty only while the session lacks device-list support; `ShowsAccountDevicesNote` keys
    /// off its length.
    /// </summary>
    public string AccountDevicesNote
    {
        get
        {
            if (!_session.SupportsDeviceList)
                return "中心还没下发设备清单，这里暂时只认得出你正在用的这一台。";
            return string.Empty;
        }
    }
    public bool ShowsAccountDevicesNote => AccountDevicesNote.Length > 0;
    public bool HasAccountDevices => AccountDevices.Count > 0;
    public bool ShowsNoAccountDevices => !HasAccountDevices;
    public RelayCommand RefreshAccountDevicesCommand =>
        _refreshAccountDevices ??= new RelayCommand(RefreshAccountDevices);

    /// <summary>
    /// The stored page is kept; only the page that is reported falls back. For example, with Screen
    /// stored, switching to a group conversation shows Settings, and returning to an agent
    /// conversation shows Screen again without any setter call.
    /// </summary>
    public InspectorPage InspectorPage
    {
        get
        {
            // 暂存着工作空间/电脑/资料页，在当前会话里没有去处时退回设置页。
            if (_inspectorPage == InspectorPage.Screen && IsGroupConversation
                || _inspectorPage == InspectorPage.Computer && !ShowsComputerTab
                || _inspectorPage == InspectorPage.Library && !IsAgentConversation)
                return InspectorPage.Settings;
            return _inspectorPage;
        }
        private set
        {
            if (Set(ref _inspectorPage, value))
                RaiseInspectorState();
        }
    }
    public bool ShowsScreenInspector => ShowsInspector && InspectorPage == InspectorPage.Screen;
    public bool ShowsScreenToggle => IsAgentConversation;
    public bool IsScreenOpen => ShowsScreenInspector;
    public string ScreenHint => "工作空间：看看我的工作区和你登录着的电脑";
    public RelayCommand ToggleScreenCommand => _toggleScreen ??=
        new RelayCommand(ToggleScreen, () => HasAgent && !IsGroupConversation);
    public bool ShowsInspectorTabs => IsAgentConversation;
    /// <summary>
    /// Goes through the toggle only when Settings is not already showing, so clicking the Settings
    /// tab again never closes the drawer.
    /// </summary>
    public RelayCommand ShowSettingsPageCommand => _showSettingsPage ??= new RelayCommand(() =>
    {
        if (!ShowsInspector || InspectorPage != InspectorPage.Settings)
            ToggleInspectorCommand.Execute(null);
    });
    /// <summary>
    /// Same rule as the Settings tab: the toggle runs only when the Screen page is not already
    /// open, so a repeat click doesn't close it.
    /// </summary>
    public RelayCommand ShowScreenPageCommand => _showScreenPage ??= new RelayCommand(() =>
    {
        if (!ShowsInspector || InspectorPage != InspectorPage.Screen)
            ToggleScreenCommand.Execute(null);
    }, () => HasAgent && !IsGroupConversation);
    /// <summary>
    /// Disabled at the root; `RaiseWorkspaceState` calls `Refresh` so the enabled state follows
    /// navigation.
    /// </summary>
    public RelayCommand WorkspaceUpCommand => _workspaceUp ??= new RelayCommand(
        () => OpenWorkspace(WorkspacePaths.Parent(_workspacePath)),
        () => !IsWorkspaceRoot);
    /// <summary>
    /// `force` requests a new listing even when a cached one exists.
    /// </summary>
    public RelayCommand RefreshWorkspaceCommand => _workspaceRefresh ??= new RelayCommand(() =>
    {
        OpenWorkspace(_workspacePath, force: true);
        RefreshDevices();
    });
    /// <summary>
    /// Directories navigate. Files are only selected, and the `SelectedWorkspaceEntry` setter then
    /// opens the preview.
    /// </summary>
    public RelayCommand<WorkspaceEntry> OpenWorkspaceEntryCommand => _openEntry ??= new RelayCommand<WorkspaceEntry>(entry =>
    {
        if (entry is { IsDirectory: true })
        {
            OpenWorkspace(WorkspacePaths.Join(_workspacePath, entry.Name));
            return;
        }
        if (entry is not null)
            SelectedWorkspaceEntry = entry;
    });
    /// <summary>
    /// Fold crumbs stand for collapsed middle levels and do nothing when clicked.
    /// </summary>
    public RelayCommand<WorkspaceCrumb> OpenCrumbCommand => _openCrumb ??= new RelayCommand<WorkspaceCrumb>(crumb =>
    {
        if (crumb is { IsFold: false })
            OpenWorkspace(crumb.Path);
    });

    public string WorkspaceTitle => $"{VisibleTitle} 的工作区";
    public string WorkspacePath => _workspacePath;
    public bool IsWorkspaceRoot => WorkspacePaths.IsRoot(_workspacePath);

    /// <summary>
    /// `Set` returns false for an unchanged value, so setting true while already loading does not
    /// reset the start time or the timer.
    /// </summary>
    public bool IsWorkspaceLoading
    {
        get => _workspaceLoading;
        private set
        {
            if (!Set(ref _workspaceLoading, value)) return;
            if (value) { _workspaceAskedAt = DateTimeOffset.Now; StartWorkspaceTick(); }
            else _workspaceTick?.Stop();
            RaiseWorkspaceState();
        }
    }

    /// 0…1，读目录已耗的时间占上限的比例。
    public double WorkspaceLoadProgress => IsWorkspaceLoading
        ? Math.Clamp((DateTimeOffset.Now - _workspaceAskedAt) / WorkspaceTimeout, 0, 1)
        : 0;

    /// <summary>
    /// Whole seconds only, truncated: 3.7 seconds shows "3 秒", and anything under 1 second shows no
    /// count.
    /// </summary>
    public string WorkspaceLoadingText
    {
        get
        {
            var waited = (int)(DateTimeOffset.Now - _workspaceAskedAt).TotalSeconds;
            return waited < 1 ? "正在读工作区…" : $"正在读工作区… {waited} 秒";
        }
    }

    /// <summary>
    /// Retry appears only when the feature is supported, nothing is loading, and there is an error
    /// to retry from.
    /// </summary>
    public bool ShowsWorkspaceRetry => SupportsWorkspaceScreen && !IsWorkspaceLoading && WorkspaceError.Length > 0;

    /// <summary>
    /// One timer is created lazily and reused for every load.
    /// </summary>
    private void StartWorkspaceTick()
    {
        _workspaceTick ??= CreateWorkspaceTick();
        _workspaceTick.Start();
    }

    private DispatcherTimer CreateWorkspaceTick()
    {
        // Bound to `_dispatcher`, so ticks run on the UI thread and may touch bound properties
        // directly.
        var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // A tick that arrives after loading has already ended stops the timer itself.
            if (!IsWorkspaceLoading) { timer.Stop(); return; }
            if (DateTimeOffset.Now - _workspaceAskedAt >= WorkspaceTimeout)
            {
                // The `IsWorkspaceLoading` setter stops the timer, so no explicit `Stop` is needed
                // here.
                IsWorkspaceLoading = false;
                WorkspaceError = "等了 20 秒没有回音，中心可能正忙。";
                return;
            }
            Raise(nameof(WorkspaceLoadProgress));
            Raise(nameof(WorkspaceLoadingText));
            // `WorkspaceEmptyText` shows the loading text while the list is empty, so it needs a
            // refresh on every tick too.
            Raise(nameof(WorkspaceEmptyText));
        };
        return timer;
    }

    public string WorkspaceError
    {
        get => _workspaceError;
        private set
        {
            if (Set(ref _workspaceError, value))
                RaiseWorkspaceState();
        }
    }

    public bool ShowsHiddenFiles
    {
        get => _showsHiddenFiles;
        set
        {
            // Both the list and the tree are rebuilt from the cached listing; no new request is
            // sent.
            if (!Set(ref _showsHiddenFiles, value)) return;
            Raise(nameof(HiddenFilesHint));
            RefillWorkspaceEntries();
            RefillTree();
        }
    }

    public WorkspaceEntry? SelectedWorkspaceEntry
    {
        get => _selectedEntry;
        set
        {
            // `OpenWorkspace` sets this back to null. The setter then returns after raising, with
            // no navigation, so selecting a directory does not loop.
            if (!Set(ref _selectedEntry, value)) return;
            Raise(nameof(SelectedEntryDetail));
            Raise(nameof(HasSelectedEntry));
            Raise(nameof(WorkspaceStatusLeft));
            // Only entries of kind File open a preview; other non-directory kinds are just
            // selected.
            if (value is { IsDirectory: true })
                OpenWorkspace(WorkspacePaths.Join(_workspacePath, value.Name));
            else if (value is { Kind: WorkspaceEntryKind.File })
                OpenFilePreview(WorkspacePaths.Join(_workspacePath, value.Name));
        }
    }

    public bool HasSelectedEntry => _selectedEntry is not null;

    public string SelectedEntryDetail
    {
        get
        {
            var entry = _selectedEntry;
            if (entry is null) return string.Empty;
            var path = WorkspacePaths.Join(_workspacePath, entry.Name);
            // The path, size label and modified label are joined with " · "; any empty part, such
            // as a blank size label, is dropped by the `Where`.
            var parts = new List<string> { path, entry.SizeLabel };
            if (entry.ModifiedLabel.Length > 0) parts.Add(entry.ModifiedLabel);
            return string.Join("  ·  ", parts.Where(part => part.Length > 0));
        }
    }

    public string HiddenNote
    {
        get
        {
            // With hidden files shown, there is nothing left unlisted to mention.
            if (ShowsHiddenFiles) return string.Empty;
            var listing = CurrentListing();
            return listing is { HiddenCount: > 0 } ? $"还有 {listing.HiddenCount} 项隐藏文件没列出来" : string.Empty;
        }
    }

    // 底栏只有一行，藏几项就只讲几项。
    public string ShortHiddenNote
    {
        get
        {
            if (ShowsHiddenFiles) return string.Empty;
            var listing = CurrentListing();
            return listing is { HiddenCount: > 0 } ? $"隐藏 {listing.HiddenCount} 项" : string.Empty;
        }
    }

    public string WorkspaceTotals
    {
        get
        {
            var listing = CurrentListing();
            // Empty when there is no listing, or when both totals are zero. Three files and zero
            // bytes gives just the file count.
            if (listing is null || (listing.TotalFileCount == 0 && listing.TotalByteCount == 0)) return string.Empty;
            var parts = new List<string>();
            if (listing.TotalFileCount > 0) parts.Add($"{listing.TotalFileCount} 个文件");
            if (listing.TotalByteCount > 0) parts.Add(WorkspaceSize.Label(listing.TotalByteCount));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// `CurrentListing()` is null when no agent is selected or nothing is cached for this path,
    /// which counts as not truncated.
    /// </summary>
    public bool IsWorkspaceTruncated => CurrentListing()?.Truncated ?? false;

    public bool SupportsWorkspaceScreen => _session.SupportsWorkspaceScreen;

    /// <summary>
    /// Checked in order: feature missing, entries present (empty), loading text, error, and finally
    /// hidden-only versus truly empty.
    /// </summary>
    public string WorkspaceEmptyText
    {
        get
        {
            if (!SupportsWorkspaceScreen)
                return "这台服务器还没开放「工作空间」。升级网关之后这里就能看到助手的工作区。";
            if (WorkspaceEntries.Count > 0) return string.Empty;
            if (IsWorkspaceLoading) return WorkspaceLoadingText;
            if (WorkspaceError.Length > 0) return WorkspaceError;
            return HiddenNote.Length > 0 ? "这一层只有隐藏文件。" : "这一层是空的。";
        }
    }

    public bool ShowsWorkspaceEmptyText => WorkspaceEmptyText.Length > 0;

    /// 已经有一屏内容时再出错讲一句——底下的列表还是上次读到的。
    public string WorkspaceErrorNote => WorkspaceEntries.Count > 0 ? WorkspaceError : string.Empty;

    /// <summary>
    /// Same rule as `AccountDevicesNote`, with the wording for the workspace device list.
    /// </summary>
    public string DevicesNote
    {
        get
        {
            if (!_session.SupportsDeviceList)
                return "中心还没下发电脑清单，这里暂时只认得出你正在用的这一台。";
            return string.Empty;
        }
    }
    public string DevicesTitle => "已登录的电脑";
    public string DevicesSummary => WorkspaceDevices.Summary(ScreenDevices);

    public bool IsDevicesExpanded
    {
        get => _devicesExpanded;
        set => Set(ref _devicesExpanded, value);
    }
    public RelayCommand ToggleDevicesCommand => _toggleDevices ??= new RelayCommand(() => IsDevicesExpanded = !IsDevicesExpanded);

    /// <summary>
    /// A second click on an open Screen page collapses the expanded view first, so the drawer
    /// returns to normal width, then hides it.
    /// </summary>
    private void ToggleScreen()
    {
        if (ShowsInspector && InspectorPage == InspectorPage.Screen)
        {
            // 再点一次：展开过就回到普通宽度，并整个关掉。
            CollapseScreenCommand.Execute(null);
            ShowsInspector = false;
            return;
        }
        // 抽屉原本没开时，先把侧栏收起来给它让出位置；
        // 已经开着别的页就原样切过去。
        if (!ShowsInspector) CollapseSidebarForDrawer();
        InspectorPage = InspectorPage.Screen;
        ShowsInspector = true;
        // Forced, so opening the page always shows a fresh listing rather than only the cached
        // one.
        OpenWorkspace(_workspacePath, force: true);
        RefreshDevices();
    }

    // MARK: - 工作空间、工作树与文件预览

    private void OpenWorkspace(string path, bool force = false)
    {
        var normalized = WorkspacePaths.Normalize(path);
        var agentId = SelectedAgent?.Id;
        // With no agent, the list is emptied and the path stays unchanged.
        if (agentId is null)
        {
            WorkspaceEntries.Clear();
            RaiseWorkspaceState();
            return;
        }

        // 之前停在的那层记进历史、选中项取消、换了层就关掉预览。
        var previous = _workspacePath;
        _workspacePath = normalized;
        SelectedWorkspaceEntry = null;
        // Comparing the old and new paths ordinally means a forced refresh of the same folder
        // keeps the open preview.
        if (!string.Equals(previous, normalized, StringComparison.Ordinal))
            CloseFilePreview();
        WorkspaceError = string.Empty;
        FillCrumbs();
        PushHistory(previous, normalized);
        SyncTreeSelection(normalized);

        // A cached listing is shown immediately, so navigation never waits on the network when it
        // has data.
        var cached = _session.WorkspaceAt(agentId, normalized);
        RefillWorkspaceEntries(cached);
        if (cached is not null) SyncTreeListing(cached);

        // 会话没带网关就列不出来——继续说"正在读工作区"只会永远挂着，直接讲清楚。
        if (!SupportsWorkspaceScreen)
        {
            IsWorkspaceLoading = false;
            RaiseWorkspaceState();
            return;
        }
        // 没有缓存、或调用的人催着刷新时才去要；否则先摆上次读到的东西。
        if (cached is null || force)
        {
            IsWorkspaceLoading = true;
            _ = RequestWorkspaceAsync(agentId, normalized);
        }
        RaiseWorkspaceState();
    }

    /// <summary>
    /// A successful send just waits for the "workspace_listing" or "workspace_error" event; only a
    /// failed send is handled here.
    /// </summary>
    private async Task RequestWorkspaceAsync(string agentId, string path)
    {
        var sent = await _session.RequestWorkspaceAsync(agentId, path);
        OnUi(() =>
        {
            if (sent) return;
            IsWorkspaceLoading = false;
            WorkspaceError = "没能把请求发出去，连上以后再试。";
        });
    }

    /// 设备清单是账号级的，不跟着会话切。
    private void RefreshDevices()
    {
        RefreshAccountDevices();
    }

    /// <summary>
    /// Fills at once from the devices already known; a later "devices" event fills again with the
    /// fresh list.
    /// </summary>
    private void RefreshAccountDevices()
    {
        DeviceShareError = string.Empty;
        if (_session.SupportsDeviceList) _ = _session.RequestDevicesAsync();
        FillDevices();
    }

    private void FillDevices()
    {
        var all = _session.Devices.ToList();
        // 中心还没下发清单时，自己这一台永远在线。
        if (all.Count == 0)
            all.Add(new WorkspaceDevice(_session.Session?.DeviceId ?? string.Empty,
                AppPaths.Profile.DeviceName(Environment.MachineName),
                "windows", true, ToolsEnabled, null, null, IsCurrent: true));
        // The account list bands every device; the screen list leaves out handhelds.
        var byAccount = WorkspaceDevices.Band(all);
        var byScreen = WorkspaceDevices.Band(all.Where(device => !device.IsHandheld));
        ScreenDevices.Clear();
        foreach (var device in byScreen.Online.Concat(byScreen.Offline))
            ScreenDevices.Add(device);
        AccountDevices.Clear();
        foreach (var device in byAccount.Online.Concat(byAccount.Offline))
            AccountDevices.Add(device);
        FillDeviceItems(AccountOnlineDevices, byAccount.Online);
        FillDeviceItems(AccountOfflineDevices, byAccount.Offline);
        var flat = byScreen.Online.Concat(byScreen.Offline);
        // Picks the current device from the screen list, else the first online one, else null; a
        // handheld is never chosen here.
        _currentDevice = flat.FirstOrDefault(device => device.IsCurrent) ?? byScreen.Online.FirstOrDefault();
        Raise(nameof(DevicesSummary));
        Raise(nameof(DevicesNote));
        Raise(nameof(AccountDevicesSummary));
        Raise(nameof(AccountDevicesNote));
        Raise(nameof(ShowsAccountDevicesNote));
        Raise(nameof(HasAccountDevices));
        Raise(nameof(ShowsNoAccountDevices));
        Raise(nameof(OfflineDevicesTitle));
        Raise(nameof(HasOfflineDevices));
        Raise(nameof(ShowsOfflineDeviceRows));
        Raise(nameof(CurrentDeviceName));
        Raise(nameof(CurrentDeviceStatus));
        Raise(nameof(CurrentDeviceCanControl));
        Raise(nameof(ShowsCurrentDeviceMarker));
        Raise(nameof(SupportsDeviceAgentShare));
    }

    private void FillCrumbs()
    {
        WorkspaceCrumbs.Clear();
        foreach (var crumb in WorkspacePaths.FoldedCrumbs(_workspacePath))
            WorkspaceCrumbs.Add(crumb);
    }

    /// <summary>
    /// Null when no agent is selected or nothing is cached for the current path.
    /// </summary>
    private WorkspaceListing? CurrentListing()
    {
        return SelectedAgent?.Id is { } agent ? _session.WorkspaceAt(agent, _workspacePath) : null;
    }

    /// 不给清单时按当前这一层的缓存重铺。
    private void RefillWorkspaceEntries(WorkspaceListing? listing = null)
    {
        listing ??= CurrentListing();
        WorkspaceEntries.Clear();
        // A null listing clears the list, leaving it empty.
        foreach (var entry in listing?.Visible(ShowsHiddenFiles) ?? [])
            WorkspaceEntries.Add(entry);
        RaiseWorkspaceState();
    }

    private void SyncWorkspace(ServerEvent serverEvent)
    {
        switch (serverEvent.Type)
        {
            case "hello_ok":
                // 网关升级是换连接才兑现的事，改在握手这一刻重读门闩和设备清单。
                Raise(nameof(SupportsWorkspaceScreen));
                Raise(nameof(SupportsWorkspaceRead));
                Raise(nameof(DevicesNote));
                if (ShowsScreenInspector)
                {
                    OpenWorkspace(_workspacePath, force: true);
                    RefreshDevices();
                }
                break;
            // Any listing for the selected agent grows the tree, whatever its path. Only a listing
            // for the current path replaces the visible entries and ends loading.
            case "workspace_listing" when serverEvent.WorkspaceListing is { } listing:
                // 树是看过哪儿就长到哪儿的——哪一层先到，先长出来。
                if (listing.AgentId == SelectedAgent?.Id) SyncTreeListing(listing);
                if (serverEvent.WorkspaceListing is { } current
                    && current.AgentId == SelectedAgent?.Id
                    && current.Path == _workspacePath)
                {
                    IsWorkspaceLoading = false;
                    WorkspaceError = string.Empty;
                    RefillWorkspaceEntries(current);
                }
                break;
            case "workspace_error":
                // An error with no agent id applies to whatever is currently shown.
                if (serverEvent.AgentId is null || serverEvent.AgentId == SelectedAgent?.Id)
                {
                    IsWorkspaceLoading = false;
                    WorkspaceError = serverEvent.ErrorText ?? "工作区读不出来";
                }
                break;
            case "workspace_file":
                SyncFilePreview(serverEvent);
                break;
            case "devices":
                FillDevices();
                break;
            case "device_share_ok" or "device_share_error":
                SyncDeviceShare(serverEvent);
                break;
        }
    }

    /// <summary>
    /// Returns to the root, the empty path, and clears every piece of per-agent workspace state
    /// before reloading.
    /// </summary>
    private void ResetWorkspaceForAgent()
    {
        _workspacePath = string.Empty;
        SelectedWorkspaceEntry = null;
        CloseFilePreview();
        WorkspaceError = string.Empty;
        IsWorkspaceLoading = false;
        WorkspaceEntries.Clear();
        FillCrumbs();
        ResetScreenSurface();
        Raise(nameof(WorkspaceTitle));
        // Reloads only when the Screen page is visible; otherwise the next `ToggleScreen` forces a
        // load.
        if (ShowsScreenInspector) OpenWorkspace(string.Empty, force: true);
        else RaiseWorkspaceState();
    }

    /// <summary>
    /// Sets up a fixed screen state for previews. The open is not forced, so it uses the cache when
    /// one exists.
    /// </summary>
    public void AssumeScreenForPreview(string path = "", bool expanded = false, bool list = false, string file = "")
    {
        InspectorPage = InspectorPage.Screen;
        ShowsInspector = true;
        OpenWorkspace(path);
        FillDevices();
        AssumeFilePreviewForPreview(file);
        if (list) ShowScreenListCommand.Execute(null);
        if (expanded) ExpandScreenCommand.Execute(null);
    }

    /// 工作区面板两种静态状态：正在读（进度条挂着 N 秒）或读失败（原因 + 重试）。
    public void AssumeWorkspaceStateForPreview(string error = "", double loadingSeconds = -1)
    {
        if (loadingSeconds >= 0)
        {
            // 进页面时会先摆一层上次留下的东西，演示/截图要的是这一帧「只剩进度条」。
            WorkspaceEntries.Clear();
            // The setter starts the timer and stamps the current time, so the timer is stopped and
            // the stamp overwritten afterwards. With 7 seconds, the text reads "7 秒" and stays
            // frozen.
            IsWorkspaceLoading = true;
            _workspaceTick?.Stop();
            // 计时器停住，读数按"已经过了这么久"算，截图里是一帧静止的画面。
            _workspaceAskedAt = DateTimeOffset.Now.AddSeconds(-loadingSeconds);
            RaiseWorkspaceState();
            return;
        }
        if (error.Length > 0)
        {
            IsWorkspaceLoading = false;
            WorkspaceEntries.Clear();
            WorkspaceError = error;
        }
    }

    /// <summary>
    /// Covers every computed workspace property, plus the screen surface, the file preview and the
    /// Up command's enabled state.
    /// </summary>
    private void RaiseWorkspaceState()
    {
        Raise(nameof(WorkspacePath));
        Raise(nameof(IsWorkspaceRoot));
        Raise(nameof(WorkspaceTotals));
        Raise(nameof(IsWorkspaceTruncated));
        Raise(nameof(HiddenNote));
        Raise(nameof(ShortHiddenNote));
        Raise(nameof(WorkspaceEmptyText));
        Raise(nameof(WorkspaceErrorNote));
        Raise(nameof(ShowsWorkspaceEmptyText));
        Raise(nameof(WorkspaceLoadProgress));
        Raise(nameof(WorkspaceLoadingText));
        Raise(nameof(ShowsWorkspaceRetry));
        Raise(nameof(SupportsWorkspaceScreen));
        RaiseScreenSurface();
        RaiseFilePreviewState();
        WorkspaceUpCommand.Refresh();
    }
    /// <summary>
    /// An empty `_previewPath` means no file preview is open.
    /// </summary>
    public string PreviewPath => _previewPath;
    public bool ShowsFilePreview => _previewPath.Length > 0;
}
