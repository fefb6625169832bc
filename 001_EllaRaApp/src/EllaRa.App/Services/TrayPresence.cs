/*
 * Owns the notification-area icon, its context menu and balloon posts, all bound to the dispatcher
 * of the creating thread. The constructor builds the menu, wires each click to a plain event for
 * the app to handle, and shows the icon. Refresh rewrites the tooltip and menu state. Post shows a
 * clipped balloon and remembers which agent it was for, so a later click can be routed. Dispose
 * hides and frees the native pieces. Calls from other threads are re-posted to the dispatcher, and
 * Dispose waits for that.
 */
using System.IO;
using System.Windows.Threading;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace EllaRa.App.Services;

/// <summary>
/// 通知区域（托盘）图标：左键 = 把会话窗口叫到前台；右键菜单里有状态、本机工具、设置、检查更新、退出登录和退出。
/// 气泡通知（Windows 10 起显示成系统横幅）也从这里发：点气泡打开对应的助手。
/// 用 WinForms 的 NotifyIcon；它的消息窗口挂在创建它的界面线程上，所以事件都在界面线程上触发，
/// 别的线程调 <see cref="Refresh"/> / <see cref="Post"/> 会先切回界面线程。
/// </summary>
public sealed class TrayPresence : IDisposable
{
    // NotifyIcon.Text 的上限（老系统 63 个字符）；气泡标题 63、正文 255。
    private const int TipLimit = 63;
    private const int BalloonTitleLimit = 63;
    private const int BalloonBodyLimit = 255;
    private const int BalloonMilliseconds = 6000;

    private readonly Dispatcher _dispatcher;
    private readonly string _displayName;
    private readonly WinForms.NotifyIcon _icon;
    private readonly WinForms.ContextMenuStrip _menu;
    private readonly WinForms.ToolStripMenuItem _statusItem;
    private readonly WinForms.ToolStripMenuItem _authItem;
    private readonly WinForms.ToolStripMenuItem _toolsItem;
    private readonly WinForms.ToolStripMenuItem _signOutItem;
    private readonly Drawing.Icon _glyph;
    private string? _balloonAgentId;
    private bool _disposed;

    public TrayPresence(string displayName)
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        // A blank name falls back to a fixed default, because the name appears in menu items, the
        // tooltip and balloon titles.
        _displayName = string.IsNullOrWhiteSpace(displayName) ? "DOU" : displayName.Trim();
        _glyph = LoadGlyph();

        _menu = new WinForms.ContextMenuStrip();
        // Bold marks the default action, the same one a left click on the icon raises.
        var open = new WinForms.ToolStripMenuItem("打开 " + _displayName) { Font = new Drawing.Font(_menu.Font, Drawing.FontStyle.Bold) };
        open.Click += (_, _) => OpenRequested?.Invoke();
        // Status and authorization rows are disabled because they are read-only labels whose text
        // comes from Refresh.
        _statusItem = new WinForms.ToolStripMenuItem("未连接") { Enabled = false };
        _authItem = new WinForms.ToolStripMenuItem("电脑授权：未开启") { Enabled = false };
        _toolsItem = new WinForms.ToolStripMenuItem("本机工具…");
        _toolsItem.Click += (_, _) => ToolsToggleRequested?.Invoke();
        var settings = new WinForms.ToolStripMenuItem("设置…");
        settings.Click += (_, _) => SettingsRequested?.Invoke();
        var update = new WinForms.ToolStripMenuItem("检查更新…");
        update.Click += (_, _) => UpdateCheckRequested?.Invoke();
        // Hidden until Refresh reports a signed-in user.
        _signOutItem = new WinForms.ToolStripMenuItem("退出登录") { Visible = false };
        _signOutItem.Click += (_, _) => SignOutRequested?.Invoke();
        var exit = new WinForms.ToolStripMenuItem("退出 " + _displayName);
        exit.Click += (_, _) => ExitRequested?.Invoke();
        _menu.Items.AddRange(new WinForms.ToolStripItem[]
        {
            open,
            new WinForms.ToolStripSeparator(),
            _statusItem,
            _authItem,
            _toolsItem,
            new WinForms.ToolStripSeparator(),
            settings,
            update,
            _signOutItem,
            new WinForms.ToolStripSeparator(),
            exit,
        });

        _icon = new WinForms.NotifyIcon
        {
            Icon = _glyph,
            Text = Clip(_displayName, TipLimit),
            ContextMenuStrip = _menu,
        };
        // Only the left button raises OpenRequested; the right button is left to the attached
        // ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) OpenRequested?.Invoke();
        };
        // The agent id is cleared as it is read, and a closed balloon clears it too, so a stale id
        // cannot route a later click.
        _icon.BalloonTipClicked += (_, _) =>
        {
            var agentId = _balloonAgentId;
            _balloonAgentId = null;
            if (string.IsNullOrEmpty(agentId)) OpenRequested?.Invoke();
            else MessageClicked?.Invoke(agentId);
        };
        _icon.BalloonTipClosed += (_, _) => _balloonAgentId = null;
        _icon.Visible = true;
    }

    /// <summary>左键单击托盘图标或菜单「打开」。</summary>
    public event Action? OpenRequested;

    /// <summary>菜单「退出」：退出整个程序。</summary>
    public event Action? ExitRequested;

    public event Action? SettingsRequested;

    public event Action? UpdateCheckRequested;

    /// <summary>菜单「退出登录」：只退账号，由调用方先确认。</summary>
    public event Action? SignOutRequested;

    /// <summary>菜单「本机工具」：进设置的「这台电脑」页。</summary>
    public event Action? ToolsToggleRequested;

    /// <summary>点了带助手 id 的气泡：参数是那只助手（或群）的 id。</summary>
    public event Action<string>? MessageClicked;

    /// <summary>刷新提示文字和菜单：连接状态、是否登录、本机工具开没开、电脑授权说明。</summary>
    public void Refresh(string status, bool signedIn, bool toolsOn, string computerAuth)
    {
        // The re-post is asynchronous, so the caller returns before the menu changes; the disposed
        // check runs after the hop, on the UI thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(() => Refresh(status, signedIn, toolsOn, computerAuth));
            return;
        }
        if (_disposed) return;
        _icon.Text = Clip($"{_displayName} · {status}", TipLimit);
        _statusItem.Text = status;
        _authItem.Text = computerAuth;
        // When signed out, the authorization and sign-out rows are hidden and the tools item stays
        // visible but disabled.
        _authItem.Visible = signedIn;
        _toolsItem.Text = toolsOn ? "本机工具：已开启…" : "本机工具：未开启…";
        _toolsItem.Checked = toolsOn;
        _toolsItem.Enabled = signedIn;
        _signOutItem.Visible = signedIn;
    }

    /// <summary>
    /// 发一条系统气泡（不抢焦点）。agentId 非空时，点气泡会触发 <see cref="MessageClicked"/>；否则只打开主窗口。
    /// </summary>
    public void Post(string title, string body, string? agentId)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.InvokeAsync(() => Post(title, body, agentId));
            return;
        }
        if (_disposed) return;
        var heading = Clip(string.IsNullOrWhiteSpace(title) ? _displayName : title.Trim(), BalloonTitleLimit);
        // 气泡正文不能是空的：没有正文就只把标题再说一遍。
        var text = Clip(string.IsNullOrWhiteSpace(body) ? heading : body.Trim(), BalloonBodyLimit);
        // Only the latest balloon's agent is remembered; a second Post before the click replaces
        // the target.
        _balloonAgentId = agentId;
        try
        {
            _icon.ShowBalloonTip(BalloonMilliseconds, heading, text, WinForms.ToolTipIcon.None);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            DiagnosticLog.Write("tray", "气泡没能发出：" + ex.Message);
        }
    }

    public void Dispose()
    {
        if (!_dispatcher.CheckAccess())
        {
            // Synchronous Invoke, so the icon has already been hidden and released when Dispose
            // returns to a caller on another thread.
            _dispatcher.Invoke(Dispose);
            return;
        }
        if (_disposed) return;
        _disposed = true;
        // 先藏起来再释放，否则图标会在通知区域残留到鼠标划过为止。
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _glyph.Dispose();
    }

    /// <summary>托盘图标用程序自己的图标；取不到时用系统的通用程序图标。</summary>
    private static Drawing.Icon LoadGlyph()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe) && Drawing.Icon.ExtractAssociatedIcon(exe) is { } own) return own;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or System.ComponentModel.Win32Exception)
        {
            DiagnosticLog.Write("tray", "读不到程序图标，用系统图标：" + ex.Message);
        }
        // Cloning gives this class an icon it owns, so disposing _glyph later never disposes the
        // shared system icon.
        return (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Keeps limit−1 characters and appends an ellipsis, so the result is exactly limit long; a
    /// 70-character tooltip with limit 63 becomes 62 characters plus "…".
    /// </summary>
    private static string Clip(string text, int limit) =>
        text.Length <= limit ? text : text[..(limit - 1)] + "…";
}
