/*
 * Holds the dispatcher and thread of a background rendering thread under a lock. Shutdown detaches
 * both under the lock, then stops the dispatcher and waits briefly for the thread to end.
 */
using System.Windows.Threading;

namespace EllaRa.App.Services;

/// <summary>
/// 公式预览的渲染线程：排版公式要用 WPF 的绘图对象，又不能占着 UI 线程，就放到一条专用的 STA 线程上做。
/// 线程第一次有活时才起；主窗口关掉时 <see cref="Shutdown"/> 把它停掉，免得进程退不干净。
/// </summary>
public static class MathPreview
{
    private static readonly Lock Gate = new();
    private static Dispatcher? _dispatcher;
    private static Thread? _thread;

    /// <summary>停掉渲染线程（没起过就什么都不用做），等它退出。</summary>
    public static void Shutdown()
    {
        Dispatcher? dispatcher;
        Thread? thread;
        lock (Gate)
        {
            dispatcher = _dispatcher;
            thread = _thread;
            _dispatcher = null;
            _thread = null;
        }
        if (dispatcher is null) return;
        // Runs outside the lock. The join is skipped on the render thread itself, which would
        // otherwise wait on its own exit, and is capped at two seconds elsewhere.
        dispatcher.InvokeShutdown();
        if (thread is not null && thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
    }

}
