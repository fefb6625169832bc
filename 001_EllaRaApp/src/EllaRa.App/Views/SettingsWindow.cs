/*
 * Settings dialog panel that callers configure after construction through properties and Bind*
 * methods: credential source, notification preferences, update callbacks, account data, sign-out
 * and deletion actions, full-access preference and path resolver. The constructor renders every
 * section with null inputs, so each starts disabled, hidden or at its default, and each setter or
 * Bind call then turns its section on. The flags _loading and _updatingPrefs keep toggle handlers
 * from writing values back while the code itself is setting checkboxes. Credential rows are
 * rebuilt from the source's list on every change notification, with a two-click arm and confirm
 * for clearing and a local set of keys waiting for the center's reply. Computer-authorization
 * changes go through ComputerAuth, then LocalFullAccess.Apply, then RefreshComputerAuth.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using EllaRa.App.Services;
using EllaRa.Core.Capabilities;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Net;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Update;

namespace EllaRa.App.Views;

/// <summary>
/// 设置窗口：账号、通知、本机电脑操控授权、更新和插件凭据。
/// </summary>
public partial class SettingsWindow : DialogPanel
{
    /// <summary>
    /// How long a key stays in the clearing set after Clear was sent, before the timer releases it
    /// and shows the "no reply yet" notice.
    /// </summary>
    private static readonly TimeSpan ClearReplyTimeout = TimeSpan.FromSeconds(15);

    /// <summary>页面行由这个集合驱动，刷新时替换内容而不是反复改面板。</summary>
    public ObservableCollection<CredentialRow> CredentialItems { get; }
        = new ObservableCollection<CredentialRow>();
    /// <summary>
    /// Keys whose clear request was sent and is still pending. RebuildCredentials drops a key once
    /// its entry is gone or no longer CanClear, so the center's updated list is what ends the
    /// waiting state.
    /// </summary>
    private readonly HashSet<string> _clearingCredentials = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until BindCredentials receives a source; while null the list is empty and the sign-in
    /// hint is shown.
    /// </summary>
    private SettingsCredentials? _credentials;
    /// <summary>
    /// Disposed on rebind and when the window closes, so an old source stops pushing rebuilds.
    /// </summary>
    private IDisposable? _credentialsSubscription;
    /// <summary>两步确认：第一次点击进入待确认，第二次才真删。</summary>
    private string? _armedCredential;

    /// <summary>
    /// Supplies Consent.ToolsEnabled, State and State.Grants for the whole computer-authorization
    /// section.
    /// </summary>
    private readonly LocalHostService _localHost;
    /// <summary>主题管家；没递（预览、测试）时外观那排灰掉。</summary>
    private readonly Appearance? _appearance;
    /// <summary>
    /// Called after the tools switch changes; the returned task is not awaited here.
    /// </summary>
    private readonly Func<Task> _capsChanged;
    private Func<Window, Task<UpdateCheckOutcome>>? _checkForUpdates;
    private UpdatePrefs? _updatePrefs;
    /// <summary>
    /// Once true, RefreshUpdateRow returns early and the update button stays disabled, so the
    /// transient notice is never overwritten.
    /// </summary>
    private bool _transientCopy;
    /// <summary>
    /// Set while the UpdatePrefs setter loads the checkboxes, so OnUpdatePrefChanged does not save
    /// the loaded values straight back.
    /// </summary>
    private bool _updatingPrefs;
    private Action? _openDevices;
    private Action? _signOut;
    private Func<string, Task<AccountDeletionOutcome>>? _deleteAccount;
    /// <summary>
    /// True only when notification preferences are bound; ApplyMasterSwitch needs it as well as the
    /// master checkbox.
    /// </summary>
    private bool _notifyLive;
    private UiPreferences? _notifyPrefs;
    private MessageAlerts? _alerts;
    private ILocalFullAccessPreference? _fullAccessPreference;
    private HomePathResolver? _grantResolver;
    /// <summary>
    /// Starts true so checkbox events raised during construction are ignored. BindNotifications and
    /// RefreshComputerAuth save and restore it rather than resetting it to false, so a nested call
    /// keeps the outer value.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Never null: the Pending setter maps null to PendingUpdate.None.
    /// </summary>
    private PendingUpdate _pending = PendingUpdate.None;

    public SettingsWindow(LocalHostService localHost, Func<Task> capsChanged, Appearance? appearance = null)
    {
        // Must run first because every following line touches named controls.
        InitializeComponent();
        _localHost = localHost;
        _capsChanged = capsChanged;
        _appearance = appearance;
        BindTheme();
        // Only a first value; BindWriteGrants below calls RefreshComputerAuth, which recomputes
        // the switch from the current mode.
        ToolsEnabled.IsChecked = localHost.Consent.ToolsEnabled;
        DeviceName.Text = AppPaths.Profile.DeviceName(Environment.MachineName);
        PcStatus.Text = PcStatusText(null);
        BindNotifications(null, null);
        BindCredentials(null);
        BindWriteGrants(null);
        UpdateVersion.Text = Brand.WindowName + " " + AppIdentity.Version;
        UsageRows.ItemsSource = UsageSummary.Rows(null, 0); // 没登录就没有
        SignOutButton.IsEnabled = false;
        // A non-null notice from the process path marks this process as a transient copy and
        // replaces the update status text.
        var transient = InstallLocation.TransientNotice(Environment.ProcessPath);
        if (transient is not null)
        {
            _transientCopy = true;
            UpdateStatus.Text = transient;
        }
        // Goes through the property setter, so both update switches show their default of checked
        // and are disabled, and RefreshUpdateRow runs.
        UpdatePrefs = null;                // 还没把偏好交过来，开关先静默
        UpdateCheckButton.IsEnabled = false;     // 等 CheckForUpdates 交过来再放开
        OtherPcGroup.Visibility = Visibility.Collapsed; // 没有「管另一台电脑」的管道就不露
        AccountDeletionBody.Text = $"永久删除，无法恢复";
        // From here on, checkbox events are real user changes.
        _loading = false;
    }

    /// <summary>外观三选一按当前 Appearance.Mode 勾上；用 Click 而不是 Checked，这里勾选不会反写回去。</summary>
    private void BindTheme()
    {
        // With no appearance manager the radio buttons show System and the group is disabled.
        var mode = _appearance?.Mode ?? AppTheme.System;
        ThemeLight.IsChecked = mode == AppTheme.Light;
        ThemeDark.IsChecked = mode == AppTheme.Dark;
        ThemeSystem.IsChecked = mode == AppTheme.System;
        ThemeOptions.IsEnabled = _appearance is not null;
    }

    /// <summary>选了就写进 Appearance.Mode：它落盘到 UiPreferences.Theme，偏好变了再整套换色。</summary>
    private void OnThemeChosen(object sender, RoutedEventArgs e)
    {
        if (_appearance is null) return;
        // The sender's identity picks the mode; any other sender, in practice ThemeSystem, yields
        // System.
        _appearance.Mode = ReferenceEquals(sender, ThemeDark) ? AppTheme.Dark
            : ReferenceEquals(sender, ThemeLight) ? AppTheme.Light
            : AppTheme.System;
    }

    /// <summary>
    /// 绑定插件凭据页并订阅变更。
    /// 页面会主动请求一次最新列表，避免打开时仍显示很久以前的本地状态。
    /// </summary>
    public void BindCredentials(SettingsCredentials? credentials)
    {
        // Dispose the previous subscription first so a rebind does not leave two sources
        // triggering rebuilds.
        _credentialsSubscription?.Dispose();
        _credentials = credentials;
        CredentialRows.ItemsSource = CredentialItems;
        // The callback may arrive off the UI thread, so it is marshalled to the dispatcher before
        // touching the collection.
        _credentialsSubscription = credentials?.Subscribe(() =>
        {
            if (Dispatcher.CheckAccess()) RebuildCredentials();
            else Dispatcher.InvokeAsync(RebuildCredentials);
        });

        // 先按当前内存状态渲染一次，避免首笔协议到达前界面闪空。
        RebuildCredentials();
        if (credentials is not null)
        {
            // Every time the window is activated the list is requested again.
            Activated += (_, _) => _credentials?.Refresh();
            Closed += (_, _) => _credentialsSubscription?.Dispose();
            credentials.Refresh();
        }
    }

    /// <summary>把清单变成可渲染行，并保留点了「清除」的行等中心确认。</summary>
    private void RebuildCredentials()
    {
        var entries = _credentials?.List() ?? Array.Empty<CredentialEntry>();
        // Example: key "mail" is in the clearing set; after the center clears it, the entry either
        // disappears or reports CanClear false, so the key is removed. If it still reports
        // CanClear true, it stays clearing until the timer fires.
        _clearingCredentials.RemoveWhere(key =>
        {
            var current = entries.FirstOrDefault(e => e.Key == key);
            return current is not { CanClear: true };
        });
        // The armed key is dropped once no entry with that key can still be cleared, so a stale
        // confirm button never lingers.
        if (_armedCredential is not null && entries.All(e => e.Key != _armedCredential || !e.CanClear))
            _armedCredential = null;

        // Rows are recreated; each CredentialRow keeps a reference to this page and asks it for
        // its armed and clearing state.
        CredentialItems.Clear();
        foreach (var entry in entries)
            CredentialItems.Add(new CredentialRow(entry, this));

        CredentialsEmpty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty-state text depends on whether any source is bound, not on the list contents.
        CredentialsEmpty.Text = _credentials is null
            ? "登录并连上中心后，这里会列出插件用到的授权码和网页授权。"
            : "还没有需要凭据的插件。在插件市场里添加网易邮箱、Linear 这类插件后，它们的凭据会列在这里。";
        CredentialRows.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>行按钮由这两个方法驱动，避免命令对象反过来引用页面造成循环。</summary>
    internal bool IsCredentialArmed(string key) => _armedCredential == key;
    internal bool IsCredentialClearing(string key) => _clearingCredentials.Contains(key);

    /// <summary>
    /// Only one key can be armed at a time, so arming a row disarms any other; the previous notice
    /// is cleared.
    /// </summary>
    internal void ArmCredential(string key)
    {
        _armedCredential = key;
        SetCredentialNotice(null);
        RefreshCredentialRows();
    }

    internal void DisarmCredential()
    {
        _armedCredential = null;
        RefreshCredentialRows();
    }

    /// <summary>真正的清除动作：只对已确认的那一行发出，中心超时没回话就放开。</summary>
    internal async Task ConfirmClearCredentialAsync(CredentialEntry entry)
    {
        // Acts only when this entry is the armed one, so a row that was disarmed or rebuilt in the
        // meantime cannot trigger a clear.
        if (_armedCredential != entry.Key || _credentials is null)
            return;

        // Disarms before the await so a repeated click cannot send a second request.
        _armedCredential = null;
        _clearingCredentials.Add(entry.Key);
        RefreshCredentialRows();

        // False means the request was not sent; the key is released at once and a retry notice is
        // shown.
        var sent = await _credentials.Clear(entry.Key);
        if (!sent)
        {
            _clearingCredentials.Remove(entry.Key);
            RefreshCredentialRows();
            SetCredentialNotice("还没连上中心，稍后再试。");
            return;
        }

        // This notice is shown when the request was sent, before the center confirms it.
        SetCredentialNotice($"已删除「{entry.Title}」的凭据。插件还在，之后可以重新填写或授权。");

        // One-shot timer: it stops itself on its first tick.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = ClearReplyTimeout,
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Remove returns false when a rebuild already dropped the key after the reply, so no
            // notice appears in that case.
            if (_clearingCredentials.Remove(entry.Key))
            {
                SetCredentialNotice("中心还没回话，稍后回到这一页再看一眼。");
                RefreshCredentialRows();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// 主行动的按类型分流：网页授权没有能贴进授权码框的值，贴了等于没贴。
    /// 授权码才跳页面去自动种值；打不开浏览器就把链接原样亮出来，别让人对着一个按钮干等。
    /// </summary>
    internal void ActOnCredential(CredentialEntry entry)
    {
        if (_credentials is null) return;
        // Only OAuth entries that carry an AuthUrl open the browser; every other entry, including
        // OAuth without a URL, goes to Manage.
        if (entry.Kind == CredentialKind.Oauth &&
            entry.AuthUrl is { } url)
        {
            SetCredentialNotice(_credentials.OpenBrowser(url)
                ? $"已在浏览器打开「{entry.Title}」的授权页：登录并点「允许」，回到这里会自动更新。"
                : $"打不开浏览器，把这个地址贴进浏览器完成授权：{url}");
            return;
        }
        // Manage is captured before Close so the callback is still held after the window closes,
        // then invoked with the entry key.
        var manage = _credentials.Manage;
        Close();
        manage(entry.Key);
    }

    private void RefreshCredentialRows()
    {
        // Each row re-reads its armed and clearing state without rebuilding the collection.
        foreach (var row in CredentialItems) row.Refresh();
    }

    private void SetCredentialNotice(string? text)
    {
        CredentialsNotice.Text = text ?? string.Empty;
        CredentialsNotice.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// 从别处点进来时直接开在对应那一页。
    /// </summary>
    public void OpenAt(string page)
    {
        // A page name that matches no case leaves the current navigation selection unchanged.
        switch (page)
        {
            case "general": NavGeneral.IsChecked = true; return;
            case "notifications":
                // 通知设置在常规页上，先切过去。
                NavGeneral.IsChecked = true;
                NotificationTroubleshooting.IsExpanded = true; // 故障排查折叠是本页呈现状态，不写 UiPreferences。
                // 还没加载时滚不过去，等 Loaded 再滚。
                if (IsLoaded) NotificationTroubleshooting.BringIntoView();
                else Loaded += (_, _) => NotificationTroubleshooting.BringIntoView();
                return;
            case "thispc": NavThisPc.IsChecked = true; return;
            case "credentials": NavCredentials.IsChecked = true; return;
            // 没有 general 兜底：调用方点名了非法 page 时什么都不改，免得把选中关系抹掉。
            case "usage": NavUsage.IsChecked = true; return;
            case "update": NavUpdate.IsChecked = true; return;
        }
    }

    /// <summary>
    /// 交进来就把「检查更新」那排接通：按钮能点。
    /// 临时副本跑着就整排停住，退出再来。
    /// </summary>
    public Func<Window, Task<UpdateCheckOutcome>>? CheckForUpdates
    {
        get => _checkForUpdates;
        set
        {
            _checkForUpdates = value;
            // Example: a null value with a Ready pending update and InstallPending set still
            // enables the button; a transient copy disables it in every case.
            UpdateCheckButton.IsEnabled = !_transientCopy && (value is not null || HasInstallable);
        }
    }

    /// <summary>更新偏好：自动检查和空闲时自动安装两个开关；null 时开关按默认显示且不可改。</summary>
    public UpdatePrefs? UpdatePrefs
    {
        get => _updatePrefs;
        set
        {
            _updatePrefs = value;
            // Saves and restores the guard so a nested use keeps the outer value.
            var was = _updatingPrefs;
            _updatingPrefs = true;
            // With no preferences both switches show checked, matching the defaults.
            UpdateAutoPrompt.IsChecked = value?.LoadAutoCheck() ?? true;
            UpdateIdleInstall.IsChecked = value?.LoadAutoInstallWhenIdle() ?? true;
            UpdateAutoPrompt.IsEnabled = value is not null;
            UpdateIdleInstall.IsEnabled = value is not null;
            _updatingPrefs = was;
            RefreshUpdateRow();
        }
    }

    /// <summary>状态行读它；外壳先下好这个版本再交进来，也能让窗口一开就看见。</summary>
    public PendingUpdate Pending
    {
        get => _pending;
        set { _pending = value ?? PendingUpdate.None; RefreshUpdateRow(); }
    }

    /// <summary>按钮在手里有现成要装的东西时会变成「更新并重启」；null 就只管检查。</summary>
    public Func<Task>? InstallPending { get; set; }

    /// <summary>
    /// 从 Temp\ 跑起来时进来，这一排没有安全的选项，所以按钮摘掉、话说给人听。
    /// </summary>
    public bool TransientCopy
    {
        get => _transientCopy;
        set
        {
            _transientCopy = value;
            if (value)
            {
                // Shows the transient notice, or an empty string when none is returned, and locks
                // the button.
                UpdateStatus.Text = InstallLocation.TransientNotice("\\Temp\\") ?? "";
                UpdateCheckButton.IsEnabled = false;
            }
            else
            {
                // Leaving transient mode recomputes the button and status text.
                RefreshUpdateRow();
            }
        }
    }

    /// <summary>按钮此刻能做的事是不是「装它」；「正在下载」时不算 —— 那时该等。</summary>
    private bool HasInstallable =>
        _pending.Kind is PendingUpdateKind.Ready or PendingUpdateKind.Available &&
        InstallPending is not null;

    private void RefreshUpdateRow()
    {
        if (_transientCopy) return; // 文案不能再被这里覆盖掉
        UpdateCheckButton.Content = HasInstallable ? "更新并重启" : "检查更新";
        // The transient case needs no check here because the early return above already handled
        // it.
        UpdateCheckButton.IsEnabled = HasInstallable || _checkForUpdates is not null;

        var last = _updatePrefs?.LoadLastChecked();
        // Example: a last check 90 minutes ago gives Ago "1 小时前" followed by "查过".
        var ago = last is null ? "还没查过" : Ago(DateTimeOffset.Now - last.Value) + "查过";
        // Example for Downloading: Progress 0.437 rounds 43.7 to "44%"; a negative Progress omits
        // the percentage.
        UpdateStatus.Text = _pending.Kind switch
        {
            PendingUpdateKind.Ready => $"新版本 {_pending.Version} 已下好，重启就能用",
            PendingUpdateKind.Available => $"有新版本 {_pending.Version}",
            PendingUpdateKind.Downloading => _pending.Progress >= 0
                ? $"正在下载新版本 {_pending.Version}… {Math.Round(_pending.Progress * 100):0}%"
                : $"正在下载新版本 {_pending.Version}…",
            _ => _updatePrefs is null ? "" : $"已是最新版本 · {ago}",
        };
    }

    /// <summary>
    /// The casts truncate: 59 minutes gives "59 分钟前", 25 hours gives "1 天前".
    /// </summary>
    private static string Ago(TimeSpan span)
    {
        if (span < TimeSpan.FromMinutes(1)) return "刚刚";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} 分钟前";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} 小时前";
        return $"{(int)span.TotalDays} 天前";
    }

    private void OnUpdatePrefChanged(object sender, RoutedEventArgs e)
    {
        // Ignores events raised while the setter loads values, and events with nothing to save
        // into.
        if (_updatingPrefs || _updatePrefs is null) return;
        if (ReferenceEquals(sender, UpdateAutoPrompt))
            _updatePrefs.SaveAutoCheck(UpdateAutoPrompt.IsChecked == true);
        else if (ReferenceEquals(sender, UpdateIdleInstall))
            _updatePrefs.SaveAutoInstallWhenIdle(UpdateIdleInstall.IsChecked == true);
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // Installing takes precedence over checking whenever something installable is held.
        if (HasInstallable && InstallPending is { } install)
        {
            UpdateCheckButton.IsEnabled = false;
            try { await install(); }                 // 安装并准备重启；正常会等到进程退出
            finally { RefreshUpdateRow(); }          // 走得通就不会回到这里
            return;
        }
        // With neither an installable update nor a check callback, the click does nothing.
        if (_checkForUpdates is not { } check) return;
        UpdateCheckButton.IsEnabled = false;
        UpdateStatus.Text = "正在检查…";
        try
        {
            // The check callback receives OwnerWindow.
            var outcome = await check(OwnerWindow);
            // Refreshes first so any Pending set during the check is shown, then overrides the
            // text for UpToDate, or with the outcome message when nothing is installable.
            RefreshUpdateRow();
            if (outcome.Kind == UpdateCheckKind.UpToDate) UpdateStatus.Text = "已是最新版本 · 刚刚查过";
            else if (!HasInstallable) UpdateStatus.Text = outcome.Message; // 有更新通常就不占这一行了
        }
        catch (Exception ex)
        {
            UpdateStatus.Text = $"检查失败：{ex.Message}";
        }
        finally
        {
            // The button is re-enabled after success or failure, except for a transient copy.
            if (!_transientCopy) UpdateCheckButton.IsEnabled = true; // 临时副本始终保持禁用
        }
    }

    /// <summary>把「管理其他设备」的路子递进来；没递就整组藏起来。</summary>
    public Action? OpenDevices
    {
        get => _openDevices;
        set
        {
            _openDevices = value;
            // The other-PC group is visible exactly when a callback is present.
            OtherPcGroup.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void OnOpenDevices(object sender, RoutedEventArgs e) => _openDevices?.Invoke();

    /// <summary>账号名称、邮箱与登录状态；null 时藏起账号卡片。</summary>
    public SettingsAccount? Account
    {
        set
        {
            // Write-only property; null hides the account card and resets usage rows to the
            // signed-out state.
            AccountCard.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
            PcStatus.Text = PcStatusText(value?.Status);
            if (value is null)
            {
                UsageRows.ItemsSource = UsageSummary.Rows(null, 0);
                return;
            }
            UsageRows.ItemsSource = UsageSummary.Rows(value.Entitlement, value.KnownAgents);
            AccountName.Text = value.Name;
            AccountEmail.Text = value.Email;
            // Name, email and initial keep their previous text when null is assigned, but the card
            // is hidden.
            AccountInitial.Text = Initial(value.Name);
        }
    }

    /// <summary>
    /// 「本机状态」那行的文字。连上了不写 IP 和端口 —— 那是连接细节，进了UI只会吓人，换台设备也全变。
    /// </summary>
    internal static string PcStatusText(string? status) =>
        status is null ? "未登录"
        : status.StartsWith("已连接", StringComparison.Ordinal) ? "已连接"
        : status;

    /// <summary>退出登录的动作；没递就不让点「退出登录」。</summary>
    public Action? SignOut
    {
        get => _signOut;
        set
        {
            _signOut = value;
            // Sign-out is only clickable once an action is supplied.
            SignOutButton.IsEnabled = value is not null;
        }
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        if (!MessageDialog.Confirm(OwnerWindow, "退出当前账号？",
                "清除这台设备上的登录凭据，不影响服务器上的对话。", "退出登录", "取消", true))
            return;
        // The action is captured before Close and invoked after the window has closed.
        var action = _signOut;
        Close();
        action?.Invoke();
    }

    public Func<string, Task<AccountDeletionOutcome>>? DeleteAccount
    {
        get => _deleteAccount;
        set
        {
            _deleteAccount = value;
            // The deletion card is visible exactly when a delete callback is present.
            AccountDeletionCard.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public Action<string>? AccountDeleted { get; set; }

    private void OnDeleteAccount(object sender, RoutedEventArgs e)
    {
        if (_deleteAccount is not { } delete) return;
        var window = new AccountDeletionWindow(delete) { Owner = OwnerWindow };
        // Only a true dialog result continues; the deletion window's DoneMessage is then passed to
        // AccountDeleted after this window closes.
        if (window.ShowDialog() != true) return;
        var deleted = AccountDeleted;
        var message = window.DoneMessage;
        Close();
        deleted?.Invoke(message);
    }

    private static string Initial(string name)
    {
        var t = name.Trim();
        // Example: "  alice " gives "A"; an empty or whitespace-only name gives "?".
        return t.Length == 0 ? "?" : t.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// 绑定通知偏好和系统通知状态。
    /// prefs 为 null 时开关按默认显示且不可改；alerts 为 null 时不能发测试通知。
    /// </summary>
    public void BindNotifications(UiPreferences? prefs, MessageAlerts? alerts)
    {
        _notifyPrefs = prefs;
        _alerts = alerts;
        var was = _loading;
        // Guards OnNotifyChanged so loading the four checkboxes does not save them back.
        _loading = true;
        NotifyEnabled.IsChecked = prefs?.NotificationsEnabled ?? true;
        NotifyPreview.IsChecked = prefs?.NotificationPreview ?? true;
        NotifySound.IsChecked = prefs?.NotificationSound ?? true;
        NotifyFallback.IsChecked = prefs?.InAppBannerEnabled ?? true;
        _loading = was;
        // Without preferences the master switch is disabled and the sub rows are greyed by
        // ApplyMasterSwitch.
        _notifyLive = prefs is not null;
        RefreshSaveFolder();
        NotifyEnabled.IsEnabled = _notifyLive;
        TestNotify.IsEnabled = alerts is not null;
        ApplyMasterSwitch();
        RefreshNotifyStatus();
    }

    private void RefreshSaveFolder()
    {
        // A custom folder that no longer exists is shown with a fallback note; the saved
        // preference itself is left unchanged.
        var custom = _notifyPrefs?.SaveFolder;
        SaveFolderText.Text = custom is null ? "默认：下载\\DOU 文件夹"
            : (Directory.Exists(custom) ? custom : custom + "（找不到，暂时存到 下载\\DOU）");
        SaveFolderText.ToolTip = custom;
        // Reset is enabled only when a custom folder is set; Change only when preferences are
        // bound.
        SaveFolderReset.IsEnabled = custom is not null;
        SaveFolderChange.IsEnabled = _notifyPrefs is not null;
    }

    private void OnSaveFolderChange(object sender, RoutedEventArgs e)
    {
        if (_notifyPrefs is null) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择文件默认保存位置",
            Multiselect = false,
        };
        var initial = DownloadsFolder.SaveDialogFolder(consumeNameChoice: false);
        // The dialog starts in the saved custom folder if any, otherwise in the default; nothing
        // is set when the default is null.
        if (initial is not null) dialog.InitialDirectory = _notifyPrefs.SaveFolder ?? initial;
        // A cancelled dialog or a blank folder name leaves the setting unchanged.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;
        _notifyPrefs.SaveFolder = dialog.FolderName;
        // DownloadsFolder.Custom is updated too, so later saves use the new folder at once.
        DownloadsFolder.Custom = _notifyPrefs.SaveFolder;
        RefreshSaveFolder();
    }

    private void OnSaveFolderReset(object sender, RoutedEventArgs e)
    {
        if (_notifyPrefs is null) return;
        _notifyPrefs.SaveFolder = null;
        DownloadsFolder.Custom = null;
        RefreshSaveFolder();
    }

    /// <summary>
    /// 三行子开关跟着总开关走：总开关关掉或偏好没接上时，一起灰掉。
    /// </summary>
    private void ApplyMasterSwitch()
    {
        // Sub rows are live only when preferences are bound and the master switch is checked.
        var alive = _notifyLive && NotifyEnabled.IsChecked == true;
        foreach (var row in new[] { NotifyPreviewRow, NotifySoundRow, NotifyFallbackRow })
        {
            row.IsEnabled = alive;
            row.Opacity = alive ? 1 : 0.45;
        }
    }

    private void OnNotifyChanged(object sender, RoutedEventArgs e)
    {
        // All four preferences are written from their checkboxes on every change, whichever one
        // fired.
        if (_loading || _notifyPrefs is null) return;
        _notifyPrefs.NotificationsEnabled = NotifyEnabled.IsChecked == true;
        _notifyPrefs.NotificationPreview = NotifyPreview.IsChecked == true;
        _notifyPrefs.NotificationSound = NotifySound.IsChecked == true;
        _notifyPrefs.InAppBannerEnabled = NotifyFallback.IsChecked == true;
        ApplyMasterSwitch();
        RefreshNotifyStatus();
    }

    /// <summary>
    /// Windows 允许用户在通知中心关掉通知 —— 这时系统通知会被静默丢弃，
    /// 后台消息「一点动静都没有」就成了谜题。把权限和子开关合成一行，别让人猜。
    /// </summary>
    private void RefreshNotifyStatus()
    {
        // Without alerts bound, permission is taken as Allowed, so the line reflects only the
        // switches.
        var permission = _alerts?.RefreshPermission() ?? SystemAlertPermission.Allowed;
        var enabled = NotifyEnabled.IsChecked == true;
        var fallback = NotifyFallback.IsChecked == true;
        NotifyStatus.Text = AlertRouting.StatusLine(permission, enabled, fallback);
        // A resource reference rather than a fixed brush, so the dot follows theme changes.
        NotifyDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
            AlertRouting.IsHealthy(permission, enabled, fallback) ? "SuccessDot" : "Danger");
    }

    private void OnTestNotification(object sender, RoutedEventArgs e)
    {
        _alerts?.PostTest();
        RefreshNotifyStatus();
    }

    private void OnOpenSystemNotifications(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed to open the ms-settings URI through the shell.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true }); }
        catch (Exception ex) { MessageDialog.Notify(OwnerWindow, "打不开 Windows 设置", ex.Message); }
    }

    private void OnToolsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var on = ToolsEnabled.IsChecked == true;
        // Ignores events that do not change the stored consent.
        if (on == _localHost.Consent.ToolsEnabled) return;
        if (on) ComputerAuth.OnSwitchedOn(Preference); // 重新打开算一次授权，上次的退出勾选作废
        _localHost.Consent.ToolsEnabled = on;
        // Applied after consent is updated so it sees the new value.
        LocalFullAccess.Apply(_localHost.State, on, Preference);
        RefreshComputerAuth();
        _capsChanged();
    }

    /// <summary>
    /// 递一个把「退出后怎样」记下来的法子；不递就只记在内存里。
    /// </summary>
    public ILocalFullAccessPreference? FullAccessPreference
    {
        get => _fullAccessPreference;
        set { _fullAccessPreference = value; RefreshComputerAuth(); }
    }

    /// <summary>
    /// Until FullAccessPreference is set, a lazily created in-memory preference starting with
    /// OptedOut = true is used; the setter replaces it.
    /// </summary>
    private ILocalFullAccessPreference Preference => _fullAccessPreference ??= new InMemoryFullAccessPreference { OptedOut = true };

    // —— 电脑授权 ——

    private void OnScopeWhole(object sender, RoutedEventArgs e)
    {
        // Whole-computer scope is written into the grants, then full access is reapplied with the
        // current tools consent.
        ComputerAuth.ChooseWholeComputer(_localHost.State.Grants);
        LocalFullAccess.Apply(_localHost.State, _localHost.Consent.ToolsEnabled, Preference);
        DiagnosticLog.Write("local", "电脑授权 → 全部可用");
        RefreshComputerAuth();
    }

    private void OnScopeFolders(object sender, RoutedEventArgs e)
    {
        // 已经是「指定文件夹」就不再弹框；要改位置走「编辑」。
        if (CurrentMode() == ComputerAuthMode.Folders) return;
        PickFolders();
    }

    private void OnEditFolders(object sender, RoutedEventArgs e) => PickFolders();

    private void PickFolders()
    {
        // Mode switches to Folders only when the editor returns true; the refresh below always
        // runs, so a cancelled pick puts the radio buttons back to the real mode.
        if (WriteGrantTreeWindow.EditFolders(OwnerWindow, _localHost.State.Grants, GrantResolver, null))
        {
            ComputerAuth.ChooseFolders(_localHost.State.Grants, Preference);
            LocalFullAccess.Apply(_localHost.State, _localHost.Consent.ToolsEnabled, Preference);
            DiagnosticLog.Write("local", $"电脑授权 → 指定文件夹（{_localHost.State.Grants.WritableRoots.Count} 个）");
        }
        RefreshComputerAuth();
    }

    /// <summary>
    /// Mode is derived from tools consent, the opt-out flag and the grants; no mode is stored here.
    /// </summary>
    private ComputerAuthMode CurrentMode() =>
        ComputerAuth.ModeOf(_localHost.Consent.ToolsEnabled, Preference.OptedOut, _localHost.State.Grants);

    /// <summary>
    /// 按当前授权模式刷新总开关、范围选项和说明；刷新期间不触发切换事件。
    /// </summary>
    public void RefreshComputerAuth()
    {
        var was = _loading;
        // Set while checkboxes are assigned so OnToolsToggled ignores them; restored in finally
        // even if a summary call throws.
        _loading = true;
        try
        {
            var mode = CurrentMode();
            var on = mode != ComputerAuthMode.Off;
            ToolsEnabled.IsChecked = on;
            ScopeWhole.IsChecked = mode == ComputerAuthMode.WholeComputer;
            ScopeFolders.IsChecked = mode == ComputerAuthMode.Folders;
            // Folders mode lists the granted entries through the current resolver; other modes
            // show the fixed description.
            FoldersDetail.Text = mode == ComputerAuthMode.Folders
                ? ComputerAuth.FoldersSummary(_localHost.State.Grants.Entries(GrantResolver))
                : "只能改你勾选的位置，其他位置只能看";
            EditFolders.Visibility = mode == ComputerAuthMode.Folders ? Visibility.Visible : Visibility.Collapsed;
            ReadOnlyHint.Visibility = mode == ComputerAuthMode.ReadOnly ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _loading = was; }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>递上展示名解析器；之后面板里的路径行都是展示名。没递就退回真实路径。</summary>
    public void BindWriteGrants(HomePathResolver? resolver)
    {
        _grantResolver = resolver;
        RefreshComputerAuth();
    }

    /// <summary>
    /// Falls back to the host state's resolver when none was bound.
    /// </summary>
    private HomePathResolver GrantResolver => _grantResolver ?? _localHost.State.Resolver;
}
