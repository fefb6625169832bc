using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>基础设施：连接状态、警告条、toast、控制帧分发、退出登录和几个快捷键命令。</summary>
public sealed partial class MainViewModel : Observable, Views.ISelectionToolbarHost
{
    /// <summary>新消息提醒（托盘气泡或横幅），App 启动时交进来；没有就不提醒。</summary>
    public MessageAlerts? Alerts { get; init; }

    // 重连中才值得点"重试"（跳过退避立刻再连）。
    private bool _retryable;
    private bool _testPanelOpen;
    private RelayCommand? _refreshCommand;
    private RelayCommand? _toggleTestPanelCommand;

    // 离线时排队的那两句，连上以后就不再成立。
    private const string ReconnectQueuedWarning = "正在重连，这条连上后自动发出";

    // ---- UI 线程 ----

    /// <summary>把动作送到视图模型所属的 Dispatcher：已在 UI 线程就直接跑，否则排队。</summary>
    private void OnUi(Action action)
    {
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(action);
    }

    // ---- 连接状态 ----

    /// <summary>握手完成、会话就绪才算连上。</summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set => Set(ref _isConnected, value);
    }

    /// <summary>连接状态的一句话（用户菜单、设置页账号卡、模型菜单的离线说明都读它）。
    /// 和托盘同一套说法：连上了以「已连接」开头，本机工具开着时再补一句。</summary>
    public string StatusText => _phase == ConnectionPhase.Ready
        ? (ToolsEnabled ? "已连接 · 本机工具已开启" : ConnectionText.Of(_phase, null))
        : ConnectionText.Of(_phase, _phaseDetail);

    /// <summary>会话的连接阶段变了：刷新在线状态、重试按钮和所有依赖在线的提示。</summary>
    private void ApplyPhase(ConnectionPhase phase, string? detail)
    {
        var wasConnected = IsConnected;
        _phase = phase;
        _phaseDetail = detail;
        _retryable = phase == ConnectionPhase.Reconnecting;
        IsConnected = phase == ConnectionPhase.Ready;

        // 连上了："连上后自动发出"这类排队提示已经兑现，收回。
        if (IsConnected && !wasConnected
            && (_notice.Expire(OfflineQueuedWarning) | _notice.Expire(ReconnectQueuedWarning)))
            RaiseWarning();

        Raise(nameof(StatusText));
        Raise(nameof(ModelMenuNotice));
        Raise(nameof(IsModelListLoading));
        Raise(nameof(ModelHint));
        Raise(nameof(CanSavePersona));
        RaiseAgentOpState();
        RetryCommand.Refresh();
        LoadOlderCommand.Refresh();
        SendCommand.Refresh();
        AbortCommand.Refresh();
    }

    // ---- 控制帧 ----

    /// <summary>会话转来的控制帧（握手、建删 Agent、资产、模型、工作区、设备、转发重发），分给各自的处理。</summary>
    private void ApplyControl(ServerEvent serverEvent)
    {
        // 握手和名册帧会带来新的额度：依赖它的状态全部重读。
        if (serverEvent.Type == "hello_ok" || serverEvent.Entitlement is not null)
        {
            Raise(nameof(Entitlement));
            Raise(nameof(CanCreateAgent));
            Raise(nameof(UsageMenuRows));
            RaiseAgentOpState();
        }
        switch (serverEvent.Type)
        {
            case "hello_ok":
                // 新连接带来新的功能批：模型开关、工作区门闩跟着重读。
                RaiseModelState();
                SyncWorkspace(serverEvent);
                break;
            case "agent_created" or "agent_deleted":
                if (IsAgentOpBusy) SettleAgentOp(null);
                break;
            case "agent_updated" when serverEvent.Agent is { } saved:
                if (_personaSaving && string.Equals(saved.Id, _personaSavingAgentId, StringComparison.OrdinalIgnoreCase))
                    SettlePersonaSaved(saved);
                break;
            case "agent_error":
            {
                var error = string.IsNullOrWhiteSpace(serverEvent.ErrorText) ? "操作没有成功" : serverEvent.ErrorText!;
                if (_personaSaving && (serverEvent.AgentId is null
                        || string.Equals(serverEvent.AgentId, _personaSavingAgentId, StringComparison.OrdinalIgnoreCase)))
                    SettlePersonaSave(error, null);
                else if (IsAgentOpBusy) SettleAgentOp(error);
                else if (_lastAssetsRequest is { } assetsAgent
                         && (serverEvent.AgentId is null || serverEvent.AgentId == assetsAgent))
                {
                    _agentAssetsErrors[assetsAgent] = error;
                    AgentAssetsChanged?.Invoke(assetsAgent);
                }
                else Warning = error;
                break;
            }
            case "agent_assets" when serverEvent.AgentAssets is { } inventory:
            {
                var agentId = serverEvent.AgentId ?? _lastAssetsRequest;
                if (agentId is null) break;
                _agentAssets[agentId] = inventory;
                _agentAssetsErrors.Remove(agentId);
                AgentAssetsChanged?.Invoke(agentId);
                break;
            }
            case "model_options":
                // 切换中的这份清单就是终态；否则只是换一份展示。
                if (serverEvent.AgentId is { Length: > 0 } modelAgent && modelAgent == SelectedAgent?.Id)
                {
                    if (IsSwitchingModel) EndModelSwitch(serverEvent);
                    else ApplyModelOptions(_session.ModelOptions(modelAgent), serverEvent.CurrentModel);
                }
                break;
            case "model_error":
                if (serverEvent.AgentId is null || serverEvent.AgentId == SelectedAgent?.Id)
                    EndModelSwitch(serverEvent);
                break;
            case "workspace_listing" or "workspace_error" or "workspace_file"
                or "devices" or "device_share_ok" or "device_share_error":
                SyncWorkspace(serverEvent);
                break;
            case "agent_relay_resend":
                OnResendReply(serverEvent);
                break;
        }
    }

    /// <summary>资料保存的回音到了：收起"保存中"，改了名就在会话里留一句，草稿以服务器存下的为准。</summary>
    private void SettlePersonaSaved(AgentSummary saved)
    {
        var from = _personaSavingFromName;
        var name = saved.Name.Trim();
        var renamed = from.Length > 0 && !string.Equals(from, name, StringComparison.Ordinal);
        if (renamed) _session.NotePersonaRenamed(saved.Id, name);
        SettlePersonaSave(null, renamed ? "已重命名为 " + name : "已保存");
        FillPersonaDraftFromSaved(saved);
    }

    /// <summary>同一件事的另一个入口（Events.cs 的 OnControl 走这里）。</summary>
    private void SyncControl(ServerEvent serverEvent) => ApplyControl(serverEvent);

    // ---- 警告条 ----

    /// <summary>输入框上方的警告（归属于当前会话；切走时由 ComposerNotice 挂起，切回来再出现）。
    /// 对话框失败时也读它来说明原因。</summary>
    public string Warning
    {
        get => _notice.Text;
        set
        {
            var text = value ?? string.Empty;
            // 同一句再报一次也要重新露出来（用户可能刚点掉它）。
            if (_notice.Show(text, _viewingKey) || (text.Length > 0 && IsWarningDismissed)) RaiseWarning();
        }
    }

    /// <summary>用户点掉了当前这条警告；换上新警告时复位。</summary>
    public bool IsWarningDismissed
    {
        get => _bannerDismissed;
        set => Set(ref _bannerDismissed, value);
    }

    /// <summary>给某个会话留一条警告：正看着它就立刻显示，否则挂在它名下，切回去时出现。</summary>
    private void WarnFor(string owner, string text)
    {
        if (_notice.ShowFor(text ?? string.Empty, owner, _viewingKey ?? string.Empty)) RaiseWarning();
    }

    private void RaiseWarning()
    {
        if (_notice.Text.Length > 0) IsWarningDismissed = false;
        Raise(nameof(Warning));
    }

    // ---- toast ----

    /// <summary>浮在聊天区上方、自己消失的一句话。</summary>
    public string ToastText => _toast;

    /// <summary>确认类 toast 带一个对勾；提醒类不带。</summary>
    public bool ToastShowsCheck => _toastShowsCheck;

    public bool ShowsToast => _toast.Length > 0;

    /// <summary>弹一条 toast。<paramref name="isAlert"/> 为 true 时是提醒：不带对勾，停留更久。</summary>
    private void ShowToast(string text, bool isAlert = false)
        => PostToast(text, !isAlert, isAlert ? TransientNoticeDuration : ToastDuration);

    /// <summary>提醒类 toast 的简写。</summary>
    private void Toast(string text) => ShowToast(text, true);

    /// <summary>一句中性的瞬时通知（操作结果、邀请、会话事件），几秒后自己收起。</summary>
    private void ShowTransientNotice(string text)
        => PostToast(text, false, TransientNoticeDuration);

    private void PostToast(string? text, bool showsCheck, TimeSpan duration)
    {
        text ??= string.Empty;
        _toast = text;
        _toastShowsCheck = showsCheck;
        Raise(nameof(ToastText));
        Raise(nameof(ToastShowsCheck));
        Raise(nameof(ShowsToast));
        if (_toastTimer is null)
        {
            _toastTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher);
            _toastTimer.Tick += (_, _) =>
            {
                // 每条新 toast 都会重新计时，到点收起的总是最新那条。
                _toastTimer!.Stop();
                _toast = string.Empty;
                Raise(nameof(ToastText));
                Raise(nameof(ShowsToast));
            };
        }
        _toastTimer.Stop();
        if (text.Length == 0) return;
        _toastTimer.Interval = duration;
        _toastTimer.Start();
    }

    // ---- 工作态 ----

    /// <summary>当前会话"在干活"相关的显示一起重读（工作标签、等待、停止按钮）。</summary>
    private void RaiseWorkPhase()
    {
        Raise(nameof(IsWorking));
        Raise(nameof(SelectedAgentWorking));
        Raise(nameof(WorkingLabel));
        Raise(nameof(ShowsWaiting));
        Raise(nameof(ShowsStopButton));
        AbortCommand.Refresh();
    }

    // ---- 更新横幅 ----

    /// <summary>有可装的更新、或刚更新完要说一声时显示横幅；点掉（DismissBannerCommand）就收。</summary>
    public bool UpdateBannerVisible => ShowsUpdatePill;

    // ---- 退出登录 / 快捷键命令 ----

    /// <summary>请求退出登录（App 订阅 SignOutRequested 完成真正的退出）。</summary>
    public void RaiseSignOut(string reason) => SignOutRequested?.Invoke(reason);

    /// <summary>Ctrl+-：手动刷新。没连上就立刻重连；连上了就强制重读名册和当前会话的历史。</summary>
    public RelayCommand RefreshCommand => _refreshCommand ??= new RelayCommand(() =>
    {
        if (!IsConnected)
        {
            if (_phase == ConnectionPhase.Asleep) _session.Resume();
            else _session.RetryNow();
            return;
        }
        _ = _session.RefreshAgentsAsync(force: true);
        RefreshHistoryForSelection();
    });

    /// <summary>测试面板是否打开（Ctrl++ 切换）。</summary>
    public bool IsTestPanelOpen
    {
        get => _testPanelOpen;
        set => Set(ref _testPanelOpen, value);
    }

    public RelayCommand ToggleTestPanelCommand => _toggleTestPanelCommand ??= new RelayCommand(() => IsTestPanelOpen = !IsTestPanelOpen);
}
