/*
 * Asks on the UI dispatcher whether a write location may be granted by opening the write-grant
 * tree editor with that location marked. The tool thread blocks in Invoke until the editor closes.
 * A failure to show it counts as not allowed.
 */
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Views;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Services;

// 助手要写一个还没允许的位置：把主窗口叫出来，弹「哪些位置可写」的目录树（已替人标出那个位置），
// 人点「允许并继续」后勾选结果写回 WriteGrants，调用方再按新授权复查一次。取消、出错都按不允许。
public sealed class DesktopWriteGrantPrompt(
    Dispatcher dispatcher,
    Func<Window?> owner,
    Action showMain,
    Func<WriteGrants> grants,
    Func<HomePathResolver> resolver) : ILocalWriteGrantPrompt
{
    public bool AskWrite(string directory, string target)
    {
        try
        {
            return dispatcher.Invoke(() =>
            {
                showMain();
                var main = owner() is { IsVisible: true } window ? window : null;
                // The grants and resolver delegates are read at each call, and the editor's result
                // is returned as is.
                return WriteGrantTreeWindow.Edit(main, grants(), resolver(), null, directory, target);
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
        {
            DiagnosticLog.Write("local", "写入批准窗没能弹出，按不允许处理：" + ex.Message);
            return false;
        }
    }
}
