/*
 * Hosts a WebView2 window for each agent that shows a remote page. A static, case-insensitive
 * registry keeps one registered window per agent id. Open brings a registered window to the front
 * through TryActivate, sends the page to the system browser when no WebView2 runtime is reported,
 * or builds a window, registers it and raises OpenChanged. The constructor stacks a waiting layer
 * over the hidden WebView, and InitializeAsync runs on Loaded to wire message, navigation and
 * crash handlers before it navigates. StartWaiting, ShowPage and ShowFailure switch that layer,
 * while Retry, TeachSaved and the Closed handler pass control back to listeners through the static
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using EllaRa.App.Services;
using EllaRa.Core.Net;
using EllaRa.Core.Storage;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>
/// 机械师的"电脑"——每个机械师一台云电脑，这扇窗里显示它的画面。
///
/// 这扇窗和主窗口共一个进程。窗是单例：同一台机械师再点，把已开的那扇拎到前面。
/// </summary>
public sealed class ComputerWindow : Window
{
    static readonly Color Backdrop = Color.FromRgb(0x1C, 0x1C, 0x1E);

    /// 测试专用开关，让测试能指挥画面窗：
    ///   hold ：窗正常开，只是不导航——停在"正在连接"
    ///   fail ：3 秒后当作连接失败
    ///   其他 ：照常开画面页
    public static string TestHold { get; set; }
    /// <summary>
    /// Keys compare with ordinal-ignore-case, so "A1" and "a1" reach the same window; entries are
    /// added in Open before Show and removed in the Closed handler.
    /// </summary>
    static readonly Dictionary<string, ComputerWindow> OpenWindows = new(StringComparer.OrdinalIgnoreCase);

    /// 机械师点了"重试"、画面窗已关，要重新换票据 → agentId
    public static event Action<string>? RetryRequested;

    /// 画面窗开关变化 → agentId
    public static event Action<string>? OpenChanged;

    /// 教学录制已交给助手学、画面窗收起 → agentId
    public static event Action<string>? TeachSaved;

    /// <summary>这台机械师的画面窗在不在。</summary>
    public static bool IsOpenFor(string agentId) =>
        !string.IsNullOrEmpty(agentId) && OpenWindows.ContainsKey(agentId);

    /// <summary>拿这台机械师已开的画面窗到前面来。已最小化的先还原。返回值表示
    /// 真的拿到了</summary>
    public static bool TryActivate(string agentId)
    {
        // An empty id, or one with no registered window, returns false, which tells Open to build
        // a new window.
        if (string.IsNullOrEmpty(agentId) || !OpenWindows.TryGetValue(agentId, out var w)) return false;
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        return true;
    }

    readonly Uri _page;
    readonly WebView2 _web;
    readonly Grid _loading;
    readonly BotAvatarView _avatar;
    readonly ProgressRing _ring;
    readonly TextBlock _status;
    readonly TextBlock _hint;
    readonly System.Windows.Controls.Button _retry;
    readonly System.Windows.Threading.DispatcherTimer _waitTimer;
    DateTime _waitStart;
    bool _shown;       // 页加载出来过就不再等待
    bool _fellBack;    // 只退到浏览器一次
    readonly string _agentId;

    public ComputerWindow(string agentId, string agentName, Uri page)
    {
        _web = new WebView2();
        _loading = new Grid { Background = new SolidColorBrush(Backdrop) };
        _avatar = new BotAvatarView
        {
            Identity = "DOU", Width = 72, Height = 72, Working = true
        };
        _ring = new ProgressRing
        {
            Width = 22, Height = 22, Thickness = 2.5, IsIndeterminate = true,
            Margin = new Thickness(0, 22, 0, 0),
            Fill = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
            Track = new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
        };
        _status = new TextBlock
        {
            Text = "正在连接云电脑…", FontSize = 15, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };
        _hint = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _retry = new System.Windows.Controls.Button
        {
            Content = "重试",
            Margin = new Thickness(0, 18, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Cursor = Cursors.Hand,
            Template = RetryTemplate(),
        };
        // Ticks once a second while waiting, and each tick asks UpdateWaitHint whether a hint is
        // due yet.
        _waitTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromSeconds(1),
        };
        _agentId = agentId;
        _page = page;
        Title = string.IsNullOrWhiteSpace(agentName) ? "画面" : $"{agentName} · 画面";
        Width = 1280; Height = 800; MinWidth = 640; MinHeight = 420;
        // Open replaces this with CenterScreen when there is no visible owner to center on.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Backdrop);

        // DefaultBackgroundColor 要的是 System.Drawing 的颜色，不是 WPF 的。
        _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(
            Backdrop.R, Backdrop.G, Backdrop.B);

        var loadingStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        loadingStack.Children.Add(_avatar);
        loadingStack.Children.Add(_ring);
        loadingStack.Children.Add(_status);
        loadingStack.Children.Add(_hint);
        loadingStack.Children.Add(_retry);
        _loading.Children.Add(loadingStack);
        _retry.Click += (_, _) => Retry();
        _waitTimer.Tick += (_, _) => UpdateWaitHint();

        // 等待层盖在 WebView 上面，页加载完再藏起来。
        var root = new Grid();
        root.Children.Add(_web);
        // Added after the WebView in the same Grid cell, so it draws on top; the WebView also
        // starts Hidden until ShowPage reveals it.
        root.Children.Add(_loading);
        _web.Visibility = System.Windows.Visibility.Hidden;
        Content = root;

        // The clock starts at construction, so elapsed wait time includes WebView setup as well as
        // navigation.
        StartWaiting();

        // Initialization waits for Loaded; exceptions inside InitializeAsync are caught there and
        // turned into a browser fallback.
        Loaded += async (_, _) => await InitializeAsync();
        Closed += (_, _) =>
        {
            _waitTimer.Stop();
            _avatar.Working = false;
            // The reference check removes the entry only while it still points at this window, so
            // a different window registered under the same id is left alone; OpenChanged fires
            // only when an entry was removed.
            if (OpenWindows.TryGetValue(_agentId, out var w) && ReferenceEquals(w, this))
            {
                OpenWindows.Remove(_agentId);
                OpenChanged?.Invoke(_agentId);
            }
            // 不这么干，WebView2 进程会陪着窗口一起留到进程退出。
            try { _web.Dispose(); }
            catch (System.Exception e)
            {
                DiagnosticLog.Write("computer", $"关画面窗口时 WebView2 释放失败：{e.GetType().Name}");
            }
        };
    }

    /// <summary>打开这台机械师的画面窗；已开就拎到前面。拿不到 WebView2 运行时
    /// 就退到浏览器。</summary>
    public static void Open(Window owner, string agentId, string agentName, Uri page)
    {
        if (TryActivate(agentId)) return;

        if (!HasRuntime())
        {
            OpenInBrowser(page);
            return;
        }

        var win = new ComputerWindow(agentId, agentName, page);
        // Registering before Show makes IsOpenFor true by the time OpenChanged fires, and a second
        // Open for the same id then activates this window.
        OpenWindows[agentId] = win;
        // 主窗口看得见才挂作 owner；否则不要 owner，在屏幕居中。
        if (owner != null && owner.IsVisible) win.Owner = owner;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.Show();
        win.Activate();
        OpenChanged?.Invoke(agentId);
    }

    static bool HasRuntime()
    {
        try
        {
            // A null or empty version string, or any exception from the lookup, counts as no
            // runtime.
            return !string.IsNullOrEmpty(
                CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (System.Exception e)
        {
            DiagnosticLog.Write("computer", $"没有 WebView2 运行时，改用浏览器：{e.GetType().Name}");
            return false;
        }
    }

    async Task InitializeAsync()
    {
        try
        {
            // 用户数据放客户端自己的目录。
            var data = Path.Combine(AppPaths.Default, "webview2");
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // later opens.
            Directory.CreateDirectory(data);

            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: data);
            await _web.EnsureCoreWebView2Async(env);

            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;

            // 画面页发来 teach_saved：教学录制已交给助手，收起画面窗。
            core.WebMessageReceived += (_, e) =>
            {
                string? type = null;
                // A parse failure, a missing "type" or a non-string "type" leaves type null, so
                // the message is ignored.
                try { type = System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson)?["type"]?.GetValue<string>(); }
                catch (System.Exception) { /* 不是能认的消息就不理 */ }
                if (type == "teach_saved")
                {
                    DiagnosticLog.Write("computer", "教学录制已交给助手学，收起画面窗");
                    TeachSaved?.Invoke(_agentId);
                    Close();
                }
            };

            // 要开新窗口的链接不在这里开，安全的交给浏览器。
            core.NewWindowRequested += (_, e) =>
            {
                // Setting Handled keeps WebView2 from opening its own popup; the URI reaches the
                // browser only if ExternalLink.TryGetSafe accepts it, otherwise the request is
                // dropped.
                e.Handled = true;
                if (ExternalLink.TryGetSafe(e.Uri, out var exported)) OpenInBrowser(exported);
            };

            // 只让画面页自己在这扇窗里跳；别的地址一律外开。
            core.NavigationStarting += (_, e) =>
            {
                // Navigation stays in this window only when the target parses as an absolute URI
                // and EllaRaApi.NeedsAuth accepts it; anything else is cancelled and offered to
                // the browser.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
                    !EllaRa.Core.Protocol.EllaRaApi.NeedsAuth(target))
                {
                    e.Cancel = true;
                    if (ExternalLink.TryGetSafe(target, out var external)) OpenInBrowser(external);
                }
            };

            core.NavigationCompleted += (_, e) =>
            {
                // ShowPage ignores repeats, so later successful in-window navigations change
                // nothing; a failed one puts the waiting layer back with the retry button.
                if (e.IsSuccess) ShowPage();
                else
                {
                    DiagnosticLog.Write("computer", $"画面页没加载出来：{e.WebErrorStatus}");
                    ShowFailure("连不上云电脑");
                }
            };
            // Every process failure kind is handled the same way: the window stays open and shows
            // retry rather than falling back to the browser.
            core.ProcessFailed += (_, e) =>
            {
                DiagnosticLog.Write("computer", $"WebView2 进程退出：{e.ProcessFailedKind}");
                ShowFailure("画面中断了");
            };

            // The handlers are attached before this point so the first navigation's completion is
            // seen; a null TestHold falls to default and navigates normally, and "hold" leaves the
            // wait timer running so the hint and retry still appear.
            switch (TestHold)
            {
                case "hold":   // 见 TestHold
                    DiagnosticLog.Write("test-computer-hold", "测试开关：画面窗停在等待页，不加载画面页");
                    break;
                case "fail":   // 见 TestHold
                    DiagnosticLog.Write("test-computer-hold", "测试开关：画面窗 3 秒后当作加载失败");
                    // The await resumes on the UI dispatcher context, so ShowFailure afterwards
                    // updates the controls on the UI thread.
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    ShowFailure("连不上云电脑");
                    break;
                default:
                    core.Navigate(_page.AbsoluteUri);   // 用 AbsoluteUri：ToString() 会把 %XX 解回去
                    break;
            }
        }
        catch (System.Exception e)   // 运行时坏了就退到浏览器
        {
            DiagnosticLog.Write("computer", $"WebView2 初始化失败，改用浏览器：{e.GetType().Name}");
            // Any exception from the steps above, including environment creation, ends here.
            FallBack();
        }
    }

    /// <summary>开始等待：转圈、计时；提示何时出现由 ComputerView.WindowWaitHint 决定</summary>
    void StartWaiting()
    {
        // Puts back the connecting state and restarts the one-second timer measured from now.
        _waitStart = DateTime.UtcNow;
        _shown = false;
        _status.Text = "正在连接云电脑…";
        _ring.Visibility = Visibility.Visible;
        _ring.IsIndeterminate = true;
        _avatar.Working = true;
        _hint.Visibility = Visibility.Collapsed;
        _retry.Visibility = Visibility.Collapsed;
        _waitTimer.Start();
    }

    void UpdateWaitHint()
    {
        // WindowWaitHint maps elapsed time to hint text, or to null while it is too early; the
        // first non-null result shows the hint and retry and stops the timer, so the hint is set
        // once per wait.
        var hint = ComputerView.WindowWaitHint(DateTime.UtcNow - _waitStart);
        if (hint == null) return;               // 还没到出提示的时候
        _hint.Text = hint;
        _hint.Visibility = Visibility.Visible;
        _retry.Visibility = Visibility.Visible;
        _waitTimer.Stop();
    }

    void ShowPage()
    {
        // The guard makes repeated NavigationCompleted successes harmless.
        if (_shown) return;
        _shown = true;
        _waitTimer.Stop();
        _web.Visibility = System.Windows.Visibility.Visible;
        _loading.Visibility = System.Windows.Visibility.Collapsed;
        _avatar.Working = false;
    }

    void ShowFailure(string text)
    {
        _shown = false;                          // 之后再加载成功还得能把页亮出来
        _waitTimer.Stop();
        _loading.Visibility = System.Windows.Visibility.Visible;
        _web.Visibility = System.Windows.Visibility.Hidden;
        _avatar.Working = false;
        // The ring stops and hides, leaving only the status text and the retry button.
        _ring.IsIndeterminate = false;
        _ring.Visibility = Visibility.Collapsed;
        _status.Text = text;
        _hint.Visibility = Visibility.Collapsed;
        _retry.Visibility = Visibility.Visible;
    }

    void Retry()
    {
        DiagnosticLog.Write("computer", "画面窗点了重试：关窗重新换票据");
        var agent = _agentId;
        // Close comes before RetryRequested, so the window is already closing when handlers ask
        // for a new ticket and reopen it.
        Close();
        RetryRequested?.Invoke(agent);
    }

    static ControlTemplate RetryTemplate()
    {
        // 画面窗是纯暗色：WPF 默认按钮的浅灰底反而扎眼。圆角、半透描边、不发亮
        return (ControlTemplate)XamlReader.Parse("""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             TargetType="Button">
              <Border x:Name="Bd" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                      CornerRadius="8" BorderThickness="1" BorderBrush="#40FFFFFF"
                      Background="#14FFFFFF" Padding="18,7">
                <TextBlock Text="{TemplateBinding Content}" Foreground="White" FontSize="13"
                           HorizontalAlignment="Center"/>
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsMouseOver" Value="True">
                  <Setter TargetName="Bd" Property="Background" Value="#2EFFFFFF"/>
                </Trigger>
                <Trigger Property="IsPressed" Value="True">
                  <Setter TargetName="Bd" Property="Background" Value="#40FFFFFF"/>
                </Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);
    }

    /// <summary>退到浏览器并关窗，只退一次。</summary>
    void FallBack()
    {
        // The flag keeps a second failure from opening the browser again.
        if (_fellBack) return;
        _fellBack = true;
        OpenInBrowser(_page);
        Close();
    }

    static void OpenInBrowser(Uri url)
    {
        // A URL that ExternalLink.TryGetSafe rejects is dropped without notice; only a failed
        // ExternalLink.Open reaches the user, as a dialog with no owner.
        if (!ExternalLink.TryGetSafe(url, out var safe)) return;

        if (!ExternalLink.Open(safe))
        {
            DiagnosticLog.Write("computer", "浏览器也打不开");
            MessageDialog.Notify(owner: null, "打不开画面", "没有可用的浏览器，请稍后重试。");
        }
    }
}
