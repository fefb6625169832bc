/*
 * Decides on and delivers new-message alerts on the UI thread. Notify gathers the current state
 * into a MessageAlertPolicy.Environment and asks the policy. If it says yes, Notify records the
 * alert for deduplication and the per-agent cooldown, and Deliver then re-reads the Windows
 * notification permission and lets AlertRouting choose a tray balloon or the in-app banner.
 * Deduplication remembers a bounded number of message keys in insertion order, and the shared
 * collections are guarded by one lock.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Threading;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using Microsoft.Win32;

namespace EllaRa.App.Services;

/// <summary>
/// 新消息提醒：该不该提醒由 <see cref="MessageAlertPolicy"/> 决定（总开关、窗口是不是正看着这段对话、
/// 过期、同一助手的冷却），走哪条路由 <see cref="AlertRouting"/> 决定——系统通知能弹就发托盘气泡（系统横幅），
/// Windows 那边把通知关了且用户留着「自己的横幅」时，改弹右下角的 <see cref="BannerWindow"/>。
/// 点气泡由托盘的 MessageClicked 打开那只助手，点横幅走 <see cref="Reveal"/>。
/// </summary>
public sealed class MessageAlerts
{
    /// <summary>
    /// Upper bound on remembered message keys. When the 513th distinct key is added, the oldest one
    /// is dropped and could alert again.
    /// </summary>
    private const int RememberedKeys = 512;

    private readonly TrayPresence _tray;
    private readonly UiPreferences? _prefs;
    private readonly Func<SystemAlertPermission>? _permissionProbe;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Last alert time per agent id, compared case-insensitively. Entries are only ever set here,
    /// never removed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastAlertAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _alertedKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the insertion order of _alertedKeys so the oldest key can be evicted first.
    /// </summary>
    private readonly Queue<string> _alertedOrder = new();
    private readonly Lock _gate = new();

    /// <param name="permissionProbe">读 Windows 通知权限的办法；不给就读本机设置（注册表和免打扰状态）。</param>
    public MessageAlerts(TrayPresence tray, UiPreferences? prefs, Func<SystemAlertPermission>? permissionProbe = null)
    {
        _tray = tray;
        _prefs = prefs;
        _permissionProbe = permissionProbe;
        // Notify and PostTest marshal onto the dispatcher of the thread that constructed this
        // object.
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>主窗口是否在前台（可见、没最小化、是活动窗口）。在界面线程上调用。</summary>
    public Func<bool> IsForeground { get; init; } = () => false;

    /// <summary>主窗口正在看的那段对话（助手 id 或群的行 id），没在看就是 null。在界面线程上调用。</summary>
    public Func<string?> ViewingAgentId { get; init; } = () => null;

    /// <summary>点了应用内横幅：打开那只助手。</summary>
    public Action<string>? Reveal { get; init; }

    /// <summary>最近一次读到的系统通知权限。</summary>
    public SystemAlertPermission Permission { get; private set; } = SystemAlertPermission.Unknown;

    /// <summary>重新读一次 Windows 的通知设置（设置页每次刷新状态行时调）。</summary>
    public SystemAlertPermission RefreshPermission()
    {
        SystemAlertPermission permission;
        try
        {
            // An injected probe takes precedence. An exception from either source yields Unknown,
            // which is still stored.
            permission = _permissionProbe?.Invoke() ?? ReadSystemPermission();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("alert", "读通知权限失败，先按能弹处理：" + ex.Message);
            permission = SystemAlertPermission.Unknown;
        }
        Permission = permission;
        return permission;
    }

    /// <summary>
    /// 一条刚到的回复：该提醒就提醒，返回是否发出了提醒。同一条消息（按 Key）只提醒一次。
    /// 可以在任何线程调用，判断和弹出都在界面线程上做。
    /// </summary>
    public bool Notify(MessageAlertPolicy.Candidate candidate)
    {
        // A call from another thread blocks until the UI thread has run Notify, then returns its
        // result.
        if (!_dispatcher.CheckAccess())
            return _dispatcher.Invoke(() => Notify(candidate));

        var now = DateTimeOffset.Now;
        bool already;
        DateTimeOffset last;
        // State is read under the lock, the policy runs without it, and the lock is taken again to
        // record the alert.
        lock (_gate)
        {
            already = _alertedKeys.Contains(candidate.Key);
            last = _lastAlertAt.TryGetValue(candidate.AgentId, out var at) ? at : default;
        }
        var env = new MessageAlertPolicy.Environment(
            _prefs?.NotificationsEnabled ?? true, IsForeground(), ViewingAgentId(), now, already, last);
        if (!MessageAlertPolicy.ShouldAlert(candidate, env)) return false;

        lock (_gate)
        {
            _lastAlertAt[candidate.AgentId] = now;
            // Add returns false for a key that is already present, so a repeated key never enters
            // the order queue twice.
            if (_alertedKeys.Add(candidate.Key))
            {
                _alertedOrder.Enqueue(candidate.Key);
                while (_alertedOrder.Count > RememberedKeys) _alertedKeys.Remove(_alertedOrder.Dequeue());
            }
        }
        var body = MessageAlertPolicy.Body(candidate, _prefs?.NotificationPreview ?? true);
        Deliver(candidate.Title, body, candidate.AgentId);
        return true;
    }

    /// <summary>设置页「发一条测试通知」：不看前台和冷却，按当前路由发一条。</summary>
    public void PostTest()
    {
        if (!_dispatcher.CheckAccess())
        {
            // Unlike Notify, the test is queued without waiting for it.
            _dispatcher.InvokeAsync(PostTest);
            return;
        }
        Deliver("测试通知", "通知正常：助手发来新消息时会这样提醒你。", null);
    }

    /// <summary>按权限和「自己的横幅」开关选路：系统气泡，或应用内横幅。</summary>
    private void Deliver(string title, string body, string? agentId)
    {
        // The permission is read fresh for every delivery, so a change in the Windows settings
        // applies to the next alert.
        var permission = RefreshPermission();
        var fallback = _prefs?.InAppBannerEnabled ?? true;
        var channel = AlertRouting.Channel(permission, fallback);
        DiagnosticLog.Write("alert", $"提醒 → {channel}（权限 {permission}）");
        if (channel == AlertChannel.InApp)
        {
            var reveal = Reveal;
            // An empty agent id, as with the test notification, makes a click on the banner do
            // nothing.
            BannerWindow.Show(title, body, agentId ?? string.Empty,
                id => { if (id.Length > 0) reveal?.Invoke(id); },
                null, _prefs?.NotificationSound ?? true);
            return;
        }
        // 系统气泡的提示音由 Windows 按它自己的通知设置决定。
        _tray.Post(title, body, agentId);
    }

    // —— 读 Windows 的通知设置 ——

    private const string PushKey = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";
    private const string PerAppKey = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";

    private enum QueryUserNotificationState
    {
        NotPresent = 1,
        Busy = 2,
        RunningD3DFullScreen = 3,
        PresentationMode = 4,
        AcceptsNotifications = 5,
        QuietTime = 6,
        App = 7,
    }

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out QueryUserNotificationState state);

    /// <summary>
    /// 系统总开关（PushNotifications\ToastEnabled）、本程序单独的开关（Notifications\Settings 下以本程序 exe 命名的那一项），
    /// 再看此刻会不会被压下去（全屏、演示、安静时段）。
    /// </summary>
    private static SystemAlertPermission ReadSystemPermission()
    {
        if (!OperatingSystem.IsWindows()) return SystemAlertPermission.Unknown;
        try
        {
            using (var push = Registry.CurrentUser.OpenSubKey(PushKey))
            {
                // Order matters: the system-wide toggle is checked before the per-app entry, and
                // both before the momentary quiet state. A ToastEnabled value of 0 wins over
                // everything else.
                if (push?.GetValue("ToastEnabled") is int toasts && toasts == 0) return SystemAlertPermission.SystemOff;
            }
            if (AppSwitchedOff()) return SystemAlertPermission.AppOff;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Registry read errors give Unknown, not Allowed.
            return SystemAlertPermission.Unknown;
        }
        try
        {
            // A zero HRESULT means success. Busy, full-screen, presentation and quiet-time states
            // map to QuietHours; every other state maps to Allowed.
            if (SHQueryUserNotificationState(out var state) == 0)
            {
                return state switch
                {
                    QueryUserNotificationState.Busy or QueryUserNotificationState.RunningD3DFullScreen
                        or QueryUserNotificationState.PresentationMode or QueryUserNotificationState.QuietTime
                        => SystemAlertPermission.QuietHours,
                    _ => SystemAlertPermission.Allowed,
                };
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // 读不到免打扰状态就只按开关算。
        }
        // Reached when the state query fails or is unavailable. With neither toggle off, sending
        // is treated as allowed.
        return SystemAlertPermission.Allowed;
    }

    /// <summary>没打包的程序在通知设置里按 exe 路径登记；找到以本程序 exe 结尾、Enabled=0 的那一项就是被单独关了。</summary>
    private static bool AppSwitchedOff()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        var name = Path.GetFileName(exe);
        using var settings = Registry.CurrentUser.OpenSubKey(PerAppKey);
        if (settings is null) return false;
        foreach (var sub in settings.GetSubKeyNames())
        {
            // A subkey matches if it equals the exe file name, equals the full exe path, or ends
            // with a backslash plus the file name. For C:\Apps\app.exe, that covers "app.exe",
            // "C:\Apps\app.exe" and "Something\app.exe".
            if (!sub.EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(sub, name, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(sub, exe, StringComparison.OrdinalIgnoreCase)) continue;
            using var key = settings.OpenSubKey(sub);
            // Only an integer Enabled value of 0 counts as switched off. A missing value or any
            // other number lets the loop go on to further matching subkeys.
            if (key?.GetValue("Enabled") is int enabled && enabled == 0) return true;
        }
        return false;
    }
}
