/*
 * Copies the running install folder into a per-version temp stage so a helper can run from that
 * copy, then starts the silent installer and, if possible, the helper. Visible windows are moved
 * out of view before the installer starts and are restored only if launching throws. The stage
 * path returned by StageAsync is passed on as helperExe. A stage removes itself later through a
 * delayed cmd.exe call, and CleanStaleTemp clears old stages and old installers at startup. Under
 * the test profile every public method stops early, and Launch throws.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Update;

namespace EllaRa.App.Services;

/// <summary>更新接交：应用让出桌面给安装程序。</summary>
public static class UpdateLauncher
{
    private const string ExeName = "EllaRa.exe";

    /// <summary>
    /// 把当前安装包复制到每次唯一的临时目录。
    /// </summary>
    public static Task<string?> StageAsync(CancellationToken token) => Task.Run(() =>
    {
        if (AppPaths.Profile.IsTest)
            return null;
        // BaseDirectory ends with a separator, so it is trimmed before being used as the base for
        // relative paths.
        var current = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var stage = UpdateHandoff.StageDirectory(Path.GetTempPath(), AppIdentity.Version);
        try
        {
            // A stage left over from the same version is wiped first, so files deleted from the
            // install cannot linger in the copy.
            if (Directory.Exists(stage))
                Directory.Delete(stage, recursive: true);
            var stopwatch = Stopwatch.StartNew();
            long bytes = 0;
            foreach (var source in Directory.EnumerateFiles(
                current, "*", SearchOption.AllDirectories))
            {
                // Cancellation surfaces here and is caught below as a silent null result.
                token.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(current, source);
                var target = Path.Combine(stage, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, overwrite: true);
                // Bytes are summed only for the log line, which uses integer division: 5,500,000
                // bytes prints as 5 MB.
                bytes += new FileInfo(target).Length;
            }

            // A missing exe, a copy error or cancellation all yield null, which Launch reads as
            // "no helper".
            var exe = Path.Combine(stage, ExeName);
            if (!File.Exists(exe))
            {
                DiagnosticLog.Write("update", "临时副本里没有 EllaRa.exe，不起过渡卡");
                return null;
            }
            DiagnosticLog.Write("update",
                $"临时副本就绪：{bytes / 1024 / 1024} MB，{stopwatch.ElapsedMilliseconds} ms，{stage}");
            return exe;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("update", "复制临时副本失败，这次没有过渡卡：" + ex.Message);
            return null;
        }
    }, token);

    /// <summary>起无声安装器，成功后再派过渡卡守卫。</summary>
    public static void Launch(string installer, string version, string? helperExe)
    {
        if (AppPaths.Profile.IsTest)
            throw new InvalidOperationException("独立测试包禁止启动正式安装器。");

        var startInfo = new ProcessStartInfo(installer)
        {
            Arguments = "/VERYSILENT /CURRENTUSER /NOCANCEL /NORESTART /SUPPRESSMSGBOXES",
            UseShellExecute = true
        };
        // The installer has already started by this point, so everything after it only concerns
        // the optional helper.
        var process = Process.Start(startInfo);
        var processPath = Environment.ProcessPath;
        // Without the installer process, a helper path or this executable's path, the helper
        // cannot be given its arguments and is skipped.
        if (process == null || helperExe == null || processPath == null)
        {
            DiagnosticLog.Write("update", "安装程序已起，这次没有过渡卡");
            return;
        }
        try
        {
            var helper = new ProcessStartInfo(helperExe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(helperExe) ?? string.Empty
            };
            // The helper gets the target version, the installer's process id, this executable's
            // path and this process's id.
            foreach (var argument in UpdateHandoff.HelperArguments(
                version, process.Id, processPath, Environment.ProcessId))
                helper.ArgumentList.Add(argument);
            Process.Start(helper);
            DiagnosticLog.Write("update", $"过渡卡已起：等安装程序 {process.Id}");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            DiagnosticLog.Write("update", "过渡卡起不来（更新照常进行）：" + ex.Message);
        }
    }

    /// <summary>
    /// Hidden entries store NaN for Left and Top, since hidden windows keep their position.
    /// </summary>
    private readonly record struct SavedWindow(
        Window Window, bool Hidden, double Left, double Top, bool ShowInTaskbar);

    /// <summary>
    /// 把可见窗口移开后启动安装器；启动失败时恢复窗口。
    /// </summary>
    public static async Task HandoffAsync(string installer, string version, string? helperExe)
    {
        var saved = MoveWindowsAside();
        var dispatcher = Application.Current?.Dispatcher;
        // Awaiting a Background-priority no-op lets higher-priority dispatcher work, such as
        // rendering the moved windows, run before the installer starts.
        if (dispatcher != null)
            await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        try
        {
            Launch(installer, version, helperExe);
        }
        catch
        {
            RestoreWindows(saved);
            throw;
        }
    }

    private static List<SavedWindow> MoveWindowsAside()
    {
        var saved = new List<SavedWindow>();
        var app = Application.Current;
        if (app == null)
            return saved;
        foreach (Window window in app.Windows)
        {
            if (!window.IsVisible)
                continue;
            // Non-transparent windows are hidden outright. Transparent ones instead get zero
            // opacity, leave the taskbar and move off-screen.
            if (!window.AllowsTransparency)
            {
                // 非透明窗口直接隐藏。
                saved.Add(new SavedWindow(window, true, double.NaN, double.NaN,
                    window.ShowInTaskbar));
                window.Hide();
                continue;
            }
            saved.Add(new SavedWindow(
                window, false, window.Left, window.Top, window.ShowInTaskbar));
            // A running opacity animation would override the local value set next, so it is
            // cleared first.
            window.BeginAnimation(UIElement.OpacityProperty, null);
            window.Opacity = 0;
            window.ShowInTaskbar = false;
            window.Left = -32000;
        }
        return saved;
    }

    private static void RestoreWindows(List<SavedWindow> saved)
    {
        foreach (var state in saved)
        {
            if (state.Hidden)
            {
                // Windows that have been unloaded since they were saved are skipped rather than
                // shown again.
                if (state.Window.IsLoaded)
                    state.Window.Show();
                continue;
            }
            if (!state.Window.IsLoaded)
                continue;
            state.Window.BeginAnimation(UIElement.OpacityProperty, null);
            state.Window.Opacity = 1;
            if (!double.IsNaN(state.Left))
                state.Window.Left = state.Left;
            if (!double.IsNaN(state.Top))
                state.Window.Top = state.Top;
            state.Window.ShowInTaskbar = state.ShowInTaskbar;
        }
    }

    /// <summary>当前进程就是阶段副本里的代码，立即删掉会把自己镜像删掉。</summary>
    public static void ScheduleStageCleanup(string stageDirectory)
    {
        if (AppPaths.Profile.IsTest)
            return;
        // The trailing separator is trimmed before the marker check and quoting.
        var path = stageDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Only paths containing the update temp folder followed by "stage-" are deleted.
        if (!IsStageDirectory(path))
            return;
        // A quote would end the quoted cmd argument and % would be expanded by cmd, so such paths
        // are not scheduled.
        if (path.IndexOfAny(new[] { '"', '%' }) >= 0)
            return;
        try
        {
            var startInfo = new ProcessStartInfo("cmd.exe")
            {
                Arguments = "/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"" + path + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(startInfo);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            DiagnosticLog.Write("update", "清理临时副本没排上：" + ex.Message);
        }
    }

    /// <summary>启动时清历史副本和过时的安装包。</summary>
    public static void CleanStaleTemp()
    {
        if (AppPaths.Profile.IsTest)
            return;
        var durable = UpdateHandoff.DownloadDirectory(Path.GetTempPath());
        if (!Directory.Exists(durable))
            return;
        try
        {
            // Each stage is deleted on its own, so one locked directory does not stop the rest.
            foreach (var directory in Directory.EnumerateDirectories(durable, "stage-*"))
            {
                try
                {
                    Directory.Delete(directory, recursive: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            foreach (var installer in Directory.EnumerateFiles(durable, "EllaRa-Setup-*.exe"))
            {
                // 文件名里带版本；不比当前版本新或读不出版本的安装包都删。
                var version = AppVersion.Parse(Path.GetFileNameWithoutExtension(installer)
                    ["EllaRa-Setup-".Length..]);
                // If the running version cannot be parsed, Zero is used, so an installer is
                // deleted only if its version is unparsable or not above Zero.
                var running = AppVersion.Parse(AppIdentity.Version) ?? AppVersion.Zero;
                if (version is null || version <= running)
                {
                    try
                    {
                        File.Delete(installer);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("update", "清理更新临时目录失败：" + ex.Message);
        }
    }

    private static bool IsStageDirectory(string path)
    {
        // With a folder named U on Windows, the marker is "U\stage-", matched case-insensitively
        // anywhere in the path.
        var marker = $"{AppPaths.Profile.UpdateTempFolder}{Path.DirectorySeparatorChar}stage-";
        return path.Contains(marker, StringComparison.OrdinalIgnoreCase);
    }
}
