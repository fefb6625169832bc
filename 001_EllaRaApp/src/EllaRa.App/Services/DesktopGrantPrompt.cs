/*
 * Asks once, on the UI dispatcher, whether to turn the local tools master switch on, first
 * bringing the main window forward. The tool thread blocks in Invoke until the confirm dialog
 * returns. The answer is logged, and a failure to show the dialog counts as no.
 */
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Views;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Services;

// 本机工具总开关关着、这台电脑上又来了要动电脑的请求：先把主窗口叫出来，再问一次要不要打开。
// 调用方（工具线程）一直等到有答复；答「允许」后由 LocalConsentGate 把总开关打开。出错按不允许。
public sealed class DesktopGrantPrompt(Dispatcher dispatcher, Func<Window?> owner, Action showMain) : ILocalGrantPrompt
{
    public bool AskGrant()
    {
        try
        {
            return dispatcher.Invoke(() =>
            {
                showMain();
                // The main window becomes the dialog owner only if it is visible after showMain;
                // otherwise the dialog gets no owner.
                var main = owner() is { IsVisible: true } window ? window : null;
                var granted = MessageDialog.Confirm(main, "允许助手使用这台电脑？",
                    "助手想在这台电脑上读写文件、运行命令或打开应用。允许后会打开「本机工具」总开关，助手可以使用整台电脑；" +
                    "之后可以随时在「设置 › 这台电脑」里关掉，或改成只允许指定文件夹。",
                    "允许", "不允许");
                DiagnosticLog.Write("consent", granted ? "本机工具授权：允许" : "本机工具授权：不允许");
                return granted;
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
        {
            DiagnosticLog.Write("consent", "授权窗没能弹出，按不允许处理：" + ex.Message);
            return false;
        }
    }
}
