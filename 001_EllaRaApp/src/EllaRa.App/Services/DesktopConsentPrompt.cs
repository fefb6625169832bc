/*
 * Implements the local consent prompt by showing a modal ConsentWindow on the UI dispatcher while
 * the calling tool thread blocks in Invoke. A DispatcherTimer closes the window after
 * AnswerWindow. Anything other than an explicit accept, including a failure to show the window,
 * returns Deny.
 */
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Views;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Services;

// 本机工具的逐次确认：在界面线程上弹 ConsentWindow，调用方（工具线程）一直等到有答复。
// 没有“默认同意”：关掉窗口、出错或超过 AnswerWindow 没人理，都按拒绝。
public sealed class DesktopConsentPrompt(Dispatcher dispatcher, Func<Window?> owner) : ILocalConsentPrompt
{
    /// <summary>弹窗等人回答的最长时间，过了自动拒绝。</summary>
    public static readonly TimeSpan AnswerWindow = TimeSpan.FromMinutes(2);

    public ConsentDecision Ask(LocalConsentRequest request)
    {
        try
        {
            return dispatcher.Invoke(() =>
            {
                var window = new ConsentWindow(request);
                // The dialog is owned by the main window only when that window is visible;
                // otherwise it is centred on screen.
                if (owner() is { IsVisible: true } main) window.Owner = main;
                else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                var timeout = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = AnswerWindow };
                // Closing the window makes ShowDialog return a value other than true, which the
                // line below turns into Deny.
                timeout.Tick += (_, _) => { timeout.Stop(); window.Close(); };
                timeout.Start();
                try
                {
                    return window.ShowDialog() == true ? window.Decision : ConsentDecision.Deny;
                }
                finally
                {
                    // Stopped in every case, so a timer left over from an earlier prompt cannot
                    // close a later window.
                    timeout.Stop();
                }
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
        {
            DiagnosticLog.Write("consent", "确认窗没能弹出，按拒绝处理：" + ex.Message);
            return ConsentDecision.Deny;
        }
    }
}
