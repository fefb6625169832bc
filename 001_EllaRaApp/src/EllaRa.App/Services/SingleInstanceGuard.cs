/*
 * Decides whether this process is the first for its identity and relays two signals between
 * processes. Acquire tries the session-local mutex without waiting, or for up to five seconds in
 * tests, and opens or creates two auto-reset events. The first process registers thread-pool waits
 * that run a callback on each signal, while a later process only sets the activation event.
 * Dispose unregisters the waits, closes the events and releases the mutex if it is owned.
 */
using System.Runtime.Versioning;

namespace EllaRa.App.Services;

/// <summary>
/// 每个身份（正式 / 预发布 / 每个测试镜像，见 <c>AppProfile.InstanceName</c>）只跑一个进程。
/// 用本会话（<c>Local\</c>）里的具名互斥量判定谁是第一个；两个具名事件当门铃：
/// <c>Local\&lt;名字&gt;.Activate</c> —— 后来的进程按一下，第一个进程把窗口提到前台；
/// <c>Local\&lt;名字&gt;.Quit</c> —— 安装程序或测试脚本按一下，第一个进程正常退出（先落盘再关）。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SingleInstanceGuard : IDisposable
{
    // 测试脚本常常刚请求退出就马上再启动：给上一个进程留几秒收尾，免得新进程把自己当成第二个。
    private static readonly TimeSpan TestHandover = TimeSpan.FromSeconds(5);

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private readonly EventWaitHandle _quit;
    private readonly List<RegisteredWaitHandle> _waits = [];
    private readonly Lock _gate = new();
    private bool _owned;
    private bool _disposed;

    private SingleInstanceGuard(Mutex mutex, bool owned, EventWaitHandle activate, EventWaitHandle quit)
    {
        _mutex = mutex;
        _owned = owned;
        _activate = activate;
        _quit = quit;
    }

    /// <summary>这个进程是不是本身份的第一个（唯一该继续启动的那个）。</summary>
    public bool IsFirst => _owned;

    /// <summary>占位。<paramref name="isTest"/> 为 true 时多等几秒让上一个测试进程退干净。</summary>
    public static SingleInstanceGuard Acquire(string name, bool isTest)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        var prefix = @"Local\" + name;
        var mutex = new Mutex(false, prefix + ".Instance");
        bool owned;
        try
        {
            // WaitOne returns false while another process holds the mutex; a zero timeout makes an
            // ordinary start decide at once.
            owned = mutex.WaitOne(isTest ? TestHandover : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // 上一个进程没释放就没了（崩溃或被结束）：互斥量归我们了
            owned = true;
        }
        // 两个门铃都是「有就打开、没有就建」：谁先到都行，先按下的铃会一直亮到有人来取。
        var activate = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + ".Activate");
        // Auto-reset: each signal is consumed by a single wait, and several rings that arrive
        // before the callback runs collapse into one.
        var quit = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + ".Quit");
        return new SingleInstanceGuard(mutex, owned, activate, quit);
    }

    /// <summary>后来的进程调用：叫醒第一个进程（它会把窗口提到前台并取走转交的链接）。</summary>
    public void SignalExisting()
    {
        try { _activate.Set(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>第一个进程调用：每次被后来的进程叫醒就在线程池上跑一次 <paramref name="onActivate"/>。</summary>
    public void ListenForActivation(Action onActivate) => Listen(_activate, onActivate);

    /// <summary>第一个进程调用：收到退出请求时在线程池上跑 <paramref name="onQuit"/>。</summary>
    public void ListenForQuitRequest(Action onQuit) => Listen(_quit, onQuit);

    private void Listen(EventWaitHandle handle, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // The lock orders Listen against Dispose, so no wait gets registered after the list has
        // been unregistered; Listen after Dispose throws instead.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _waits.Add(ThreadPool.RegisterWaitForSingleObject(handle, (_, _) =>
            {
                try { callback(); }
                catch (Exception ex) { DiagnosticLog.Fault("instance", ex); }
            }, null, Timeout.Infinite, executeOnlyOnce: false));
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var wait in _waits) wait.Unregister(null);
            _waits.Clear();
        }
        _activate.Dispose();
        _quit.Dispose();
        if (_owned)
        {
            // Cleared before release so IsFirst reports false after disposal and a second Dispose
            // cannot try to release again.
            _owned = false;
            // 互斥量只能由占住它的线程释放；换了线程就交给进程退出时系统回收
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
