/*
 * Implements the core notifier by posting each request onto the UI dispatcher captured at
 * construction. There it reads the environment, fills in when this agent last got a toast, and
 * asks the alert policy. It then either logs a skip or records the time and hands the balloon to
 * the tray, logging any exception instead of letting it escape the dispatcher.
 */
using System.Windows.Threading;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Services;

/// <summary>
/// 本机工具里「通知」这一项（core 的 <see cref="INotifier"/>）：远端助手要提醒人时，只发托盘气泡，不抢焦点。
/// 走 <see cref="RemoteLocalAlertPolicy.ShouldPostExplicitNotify"/>：总开关关着、窗口正在前台、
/// 或同一只助手 60 秒内刚提醒过，都不发。环境在界面线程上读（它要看主窗口），工具线程不等结果。
/// </summary>
public sealed class QuietRemoteNotifier : INotifier
{
    private readonly TrayPresence _tray;
    private readonly Func<RemoteLocalAlertPolicy.Environment> _environment;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Last-posted time per agent id, compared case-insensitively; it is touched only inside the
    /// dispatcher callback, so every access runs on that one thread.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastPosted = new(StringComparer.OrdinalIgnoreCase);

    public QuietRemoteNotifier(TrayPresence tray, Func<RemoteLocalAlertPolicy.Environment> environment)
    {
        _tray = tray;
        _environment = environment;
        // Captures the dispatcher of the constructing thread, so the instance has to be created on
        // the UI thread for the environment read to run there.
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public void Post(string title, string body, string agentId)
    {
        _dispatcher.InvokeAsync(() =>
        {
            try
            {
                // A null agent id shares the empty-string slot, so all posts without an id
                // throttle together; the tray then gets null, and a click just opens the main
                // window.
                var key = agentId ?? string.Empty;
                var last = _lastPosted.TryGetValue(key, out var at) ? at : DateTimeOffset.MinValue;
                var env = _environment() with { LastToastAt = last };
                if (!RemoteLocalAlertPolicy.ShouldPostExplicitNotify(env))
                {
                    DiagnosticLog.Write("local", "助手的通知没弹（前台、关了通知或刚提醒过）");
                    return;
                }
                // Stores env.Now rather than reading the clock again, so the saved time matches
                // the moment the policy judged.
                _lastPosted[key] = env.Now;
                _tray.Post(title, body, string.IsNullOrEmpty(agentId) ? null : agentId);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Fault("local", ex);
            }
        });
    }
}
