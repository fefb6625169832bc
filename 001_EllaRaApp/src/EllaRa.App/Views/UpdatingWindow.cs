/*
 * Shows a small card while an installer runs and a new app instance is expected. A dispatcher
 * timer ticks every 250 ms. On each tick the card checks whether the installer process is still
 * alive and whether a new instance with a main window has appeared. It passes both facts, plus the
 * time spent in the current stage, to UpdateHandoffPolicy.Next. A stage change restarts the stage
 * clock and re-renders the text and mascot. The returned action can relaunch the app once or
 * dismiss the card. Only a live card starts the timer and hooks Closing, which schedules cleanup
 * and shuts the application down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;
using EllaRa.Core.Update;

namespace EllaRa.App.Views;

/// <summary>
/// 过渡卡：旧版本退出、安装程序在后台装的这段时间里，由临时副本带着 <c>--updating</c> 参数起来显示。
/// 按 <see cref="UpdateHandoffPolicy"/> 走：安装程序还在跑就是「正在安装」，它退出后等新版本露面；
/// 新版本出现就打勾淡出，等太久或安装程序超时就报失败、把装好的应用重新打开，再关掉自己。
/// </summary>
public sealed class UpdatingWindow : Window
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(250);

    private readonly UpdatingArgs _transition;
    /// <summary>
    /// When false, the card never starts the timer or watches processes, and closing it does not
    /// shut down the application.
    /// </summary>
    private readonly bool _live;
    private readonly DouCloudMascotView _mascot = new() { Width = 120, Height = 120, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _headline = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
    private readonly DispatcherTimer _timer;
    private HandoffStage _stage = HandoffStage.Installing;
    /// <summary>
    /// Each stage change resets this, so UpdateHandoffPolicy sees the time spent in the current
    /// stage only.
    /// </summary>
    private DateTime _stageSince = DateTime.UtcNow;
    /// <summary>
    /// Ensures the app is launched at most once, however many ticks return LaunchApp.
    /// </summary>
    private bool _launched;

    /// <param name="transition">从命令行读回来的交接参数：要装的版本、安装程序进程、装好后要打开的程序。</param>
    /// <param name="live">true 时真的盯着安装程序和新进程走流程；false 只摆样子（预览）。</param>
    public UpdatingWindow(UpdatingArgs transition, bool live)
    {
        _transition = transition;
        _live = live;
        Title = Brand.WindowName;
        Width = 340;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        // Only a live card stays above other windows; preview cards do not.
        Topmost = live;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "PageBackground");
        SetResourceReference(BorderBrushProperty, "Divider");
        SetResourceReference(ForegroundProperty, "PrimaryText");
        BorderThickness = new Thickness(1);
        // The UiFont resource is applied only when the application defines one as a FontFamily.
        if (Application.Current?.TryFindResource("UiFont") is FontFamily uiFont) FontFamily = uiFont;
        _detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        body.Children.Add(_mascot);
        body.Children.Add(_headline);
        body.Children.Add(_detail);
        Content = body;
        // The window is borderless, so it is dragged by its body. DragMove is called only while
        // the left button is down, which WPF requires.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };

        // Background priority lets ticks wait behind input and rendering work on the dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TickInterval };
        _timer.Tick += (_, _) => Step();
        // Renders before the window is shown, so the first frame already shows the Installing
        // stage.
        Render();
        if (live)
        {
            // Polling starts only after the window has loaded.
            Loaded += (_, _) => _timer.Start();
            Closing += OnClosing;
        }
    }

    /// <summary>测试探针用：摆出某一阶段的过渡卡，不看任何进程。</summary>
    public static UpdatingWindow ForPreview(HandoffStage stage)
    {
        // A preview uses installer id 0 and the current executable. No process is checked, because
        // the timer never starts.
        var window = new UpdatingWindow(new UpdatingArgs(AppIdentity.Version, 0, Environment.ProcessPath ?? "EllaRa.exe"), false);
        window._stage = stage;
        // The constructor already rendered Installing, so the chosen stage is rendered again here.
        window.Render();
        return window;
    }

    private void Step()
    {
        var now = DateTime.UtcNow;
        var (next, action) = UpdateHandoffPolicy.Next(_stage, InstallerAlive(), NewInstanceSeen(), now - _stageSince);
        if (next != _stage)
        {
            DiagnosticLog.Write("update", $"过渡卡：{_stage} → {next}");
            _stage = next;
            _stageSince = now;
            Render();
        }
        switch (action)
        {
            // Repeated LaunchApp actions on later ticks fall through without doing anything.
            case HandoffAction.LaunchApp when !_launched:
                _launched = true;
                LaunchApp();
                break;
            case HandoffAction.Dismiss:
                // The timer stops before Close, so no tick can run on a closing window.
                _timer.Stop();
                Close();
                break;
        }
    }

    private void Render()
    {
        // 「等新版本露面」还是安装的延续，云朵不该先摆出出错的样子。
        _mascot.State = _stage == HandoffStage.Relaunching ? DouCloudState.Installing : DouCloudMascot.ForHandoff(_stage);
        (_headline.Text, _detail.Text) = _stage switch
        {
            HandoffStage.Validating => ("正在校验更新包…", UpdatePillCopy.InstallingHint),
            HandoffStage.Installing => (UpdatePillCopy.Installing, UpdatePillCopy.InstallingHint),
            HandoffStage.Relaunching => (UpdatePillCopy.Relaunching(_transition.Version), string.Empty),
            HandoffStage.Done => (UpdatePillCopy.Updated(_transition.Version), string.Empty),
            _ => (UpdatePillCopy.Failed, string.Empty),
        };
        // An empty detail line is collapsed, so it takes no space under the headline.
        _detail.Visibility = _detail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private bool InstallerAlive()
    {
        try
        {
            // GetProcessById throws when no process has that id; that case lands in the catch and
            // means the installer has exited.
            using var installer = Process.GetProcessById(_transition.InstallerPid);
            return !installer.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;   // 进程已经没了
        }
    }

    // 新版本露面：同名程序、不是自己也不是正在退出的旧进程，并且已经有了主窗口。
    private bool NewInstanceSeen()
    {
        // Process.GetProcessesByName expects a name without the extension.
        var name = Path.GetFileNameWithoutExtension(_transition.AppExe);
        var self = Environment.ProcessId;
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                try
                {
                    // Skips this card's own process, the old instance named by ExceptPid, and
                    // processes that have already exited.
                    if (process.Id == self || process.Id == _transition.ExceptPid || process.HasExited) continue;
                    // A process with no main window yet is not counted; the check repeats on the
                    // next tick.
                    if (process.MainWindowHandle == IntPtr.Zero) continue;
                    // Only a definite path mismatch rejects a process. An unreadable path (null)
                    // still counts as a match by name.
                    if (SamePath(process) is false) continue;
                    return true;
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    // 进程刚好退出或读不了，当它不算。
                }
            }
        }
        return false;
    }

    // 路径读不到（权限）时返回 null，只凭名字认。
    private bool? SamePath(Process process)
    {
        try
        {
            var path = process.MainModule?.FileName;
            if (path is null) return null;
            // Both paths are made absolute and compared case-insensitively.
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(_transition.AppExe), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or IOException or ArgumentException)
        {
            return null;
        }
    }

    // 新版本一直没露面：把装好的应用打开，别让用户面对一个没有窗口的桌面。
    private void LaunchApp()
    {
        try
        {
            // The exe is started directly rather than through the shell, with its own folder as
            // the working directory, or an empty directory when it has none.
            Process.Start(new ProcessStartInfo(_transition.AppExe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(_transition.AppExe) ?? string.Empty,
            });
            DiagnosticLog.Write("update", "过渡卡：新版本没露面，重新打开 " + _transition.AppExe);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            DiagnosticLog.Write("update", "过渡卡：重新打开应用失败：" + ex.Message);
        }
    }

    // 过渡卡跑在临时副本里：关掉时排一个稍后的清理，再把本进程收掉。
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _timer.Stop();
        UpdateLauncher.ScheduleStageCleanup(AppContext.BaseDirectory);
        // Shutdown is posted at Background priority, so the current close finishes before the
        // application exits.
        Dispatcher.InvokeAsync(() => Application.Current?.Shutdown(), DispatcherPriority.Background);
    }
}
