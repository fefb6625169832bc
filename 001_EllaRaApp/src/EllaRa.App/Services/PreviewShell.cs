/*
 * Gives a preview build its own taskbar identity by calling the shell's per-process AppUserModelID
 * setter with the instance name. Non-preview profiles return at once. Failures, whether an error
 * result or a missing shell export, are only logged.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using EllaRa.Core.Storage;

namespace EllaRa.App.Services;

/// <summary>
/// 预发布版在 Windows 外壳里的身份。正式版和预发布版可以同时装、同时开：
/// 启动时（任何窗口出现之前）给预发布进程一个自己的 AppUserModelID，
/// 任务栏按钮、固定项、跳转列表和系统通知就不会和正式版并成一组。窗口里的「预发布」字样由 Brand / PrereleaseBadge 负责。
/// </summary>
[SupportedOSPlatform("windows")]
public static class PreviewShell
{
    /// <summary>预发布进程的外壳身份（与实例名相同）。</summary>
    public static string AppUserModelId => AppPaths.Profile.InstanceName;

    public static void Apply()
    {
        if (!AppPaths.Profile.IsPreview) return;
        try
        {
            // A negative HRESULT means failure; it is logged as eight hex digits and startup
            // continues.
            var hr = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            if (hr < 0) DiagnosticLog.Write("preview", $"设置任务栏身份失败 0x{hr:X8}");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            DiagnosticLog.Write("preview", "设置任务栏身份失败：" + ex.Message);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
