/*
 * Keeps one chat connection alive on a background loop. Each round opens a socket from the
 * factory, sends hello with the saved event cursor and waits for hello_ok. It then pings, watches
 * for silence and forwards parsed server events to subscribers. When a round ends, the loop backs
 * off using an attempt counter, unless a sign-in failure or an unsupported protocol ends it for
 * good through SignedOut or UpdateRequired. Suspend, Resume and RetryNow steer the loop from other
 * threads through the volatile flags, the wake completion source and the per-round cancellation
 * source, and StopAsync cancels the lifetime source and waits for the loop to drain.
 */
namespace EllaRa.Core.Net;

using System.Diagnostics;
using EllaRa.Core.Protocol;

/// <summary>
/// 维持一条聊天长连接：握手、静默保活、掉线后按退避重连、ack、转发事件。
///
///  - 记住游标。断线重连时随 hello 带上游标补事件；
///  - 睡眠时挂起，醒来后立即重连，退避归零；
///  - 主动重试。不等退避到期，立刻再试一次；退避只管悄悄重试的频率。
/// </summary>
public sealed class ChatSocket : IAsyncDisposable
{
    private readonly IClientSocketFactory _factory;
    private readonly ChatSocketOptions _options;
    /// <summary>
    /// Defaults to Task.Delay; every backoff wait and every timer wait inside the receive loop go
    /// through it.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Defaults to Random.Shared.NextDouble; one sample is drawn per backoff wait and handed to the
    /// reconnect delay.
    /// </summary>
    private readonly Func<double> _sample;

    /// <summary>
    /// Serializes all writes, so caller frames from SendAsync and the loop's hello, pings and
    /// local.accepted acks never interleave on the socket.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private CancellationTokenSource? _life;   // 整个运行期的取消源
    private Task? _loop;
    /// <summary>
    /// Set only from hello_ok until that round's finally block clears it, so IsReady and SendAsync
    /// see a socket only after the handshake.
    /// </summary>
    private IClientSocket? _live;

    /// <summary>当前这一轮的取消源。Suspend 和 RetryNow 通过它打断退避等待或正在进行的连接。</summary>
    private CancellationTokenSource? _round;

    /// <summary>
    /// Read and written from caller threads and from the loop, hence volatile; the loop consumes
    /// _skipWait once per round.
    /// </summary>
    private volatile bool _asleep;
    private volatile bool _skipWait;
    private readonly Lock _wakeGate = new();
    /// <summary>
    /// Replaced under _wakeGate each time the loop goes to sleep; Resume completes whichever
    /// instance is current.
    /// </summary>
    private TaskCompletionSource _wake = NewWake();

    public SocketStatus Status { get; private set; } = new(SocketState.Idle);

    public ChatSocket(
        IClientSocketFactory factory,
        ChatSocketOptions? options = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<double>? sample = null)
    {
        _factory = factory;
        _options = options ?? new ChatSocketOptions();
        _delay = delay ?? Task.Delay;
        _sample = sample ?? Random.Shared.NextDouble;
    }

    public event Action<ServerEvent>? EventReceived;
    public event Action<SocketStatus>? StatusChanged;

    /// <summary>握手已完成、可以发帧。</summary>
    public bool IsReady => _live is not null;

    /// <summary>
    /// 收到的事件游标。重连时随 hello 带给服务端，用来补漏掉的事件。
    /// </summary>
    public long? EventCursor { get; set; }

    /// <summary>
    /// 马上重试一次，不等退避到期。
    /// 连着或没启动时为空操作。
    /// </summary>
    public void RetryNow()
    {
        // The flag makes the next round skip its backoff, and cancelling the round cuts short a
        // wait already in progress.
        if (_live is not null || _loop is null) return;
        _skipWait = true;
        CancelRound();
    }

    /// <summary>
    /// 进入睡眠：打断当前这一轮，直到 Resume 之前不再重连。
    /// </summary>
    public void Suspend()
    {
        // Cancelling the round also ends an open connection, so the loop drops back to the top and
        // parks in WaitForWakeAsync.
        if (_asleep) return;
        _asleep = true;
        CancelRound();
    }

    /// <summary>重新连接。下一轮的退避归零。</summary>
    public void Resume()
    {
        if (!_asleep) return;
        _asleep = false;
        // Setting _skipWait as well makes the first round after waking connect at once, with no
        // backoff.
        _skipWait = true;
        // Pairs with the gate in WaitForWakeAsync: the loop either already sees _asleep as false
        // or has published a fresh _wake that this call completes.
        using (_wakeGate.EnterScope())
        {
            _wake.TrySetResult();
        }
    }

    private void CancelRound()
    {
        // The loop disposes each round's source when the round ends, so a late call from another
        // thread can find it disposed.
        try { _round?.Cancel(); }
        catch (ObjectDisposedException) { /* 这一轮已经释放 */ }
    }

    /// <summary>
    /// Continuations run asynchronously, so completing the source inside Resume does not run the
    /// loop on Resume's thread while it holds _wakeGate.
    /// </summary>
    private static TaskCompletionSource NewWake()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Start(ClientEndpoint endpoint, string token, string deviceId = "", string deviceName = "")
    {
        // Only a loop that is still running blocks a restart; after a sign-out, an update or a
        // stop, Start may run again and replaces the lifetime source.
        if (_loop is { IsCompleted: false })
            throw new InvalidOperationException("这条 socket 已经启动过了");
        _life?.Dispose();
        _life = new CancellationTokenSource();
        var life = _life.Token;
        // The loop runs on the thread pool, so Start returns immediately and progress arrives
        // through StatusChanged.
        _loop = Task.Run(() => RunAsync(endpoint, token, deviceId, deviceName, life), life);
    }

    /// <summary>停掉它且连接真的关了。</summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? life = _life; Task? loop = _loop;
        // Clearing the fields first makes a second StopAsync a no-op and lets RetryNow see that
        // the loop is gone.
        _life = null; _loop = null;
        if (life is null) return;                    // 没启动过也是空操作
        await life.CancelAsync();
        if (loop is not null)
        {
            // 循环被取消时会抛出取消异常，这里吞掉。
            try { await loop; } catch (OperationCanceledException) { }
        }
        // Disposed only after the loop has finished, because every round links its token to this
        // source.
        life.Dispose();
    }

    /// <summary>
    /// 在当前连接上发一帧。没连着报 NotConnected，写出失败报 Failed。
    /// </summary>
    public async ValueTask<SendOutcome> SendAsync(byte[] frame, CancellationToken cancellationToken = default)
    {
        // Read once, because the loop may clear _live at any moment; the local copy keeps this
        // call on one socket.
        IClientSocket? socket = _live;
        if (socket is null) return SendOutcome.NotConnected;
        bool ok = await SendOnAsync(socket, frame, cancellationToken);
        return ok ? SendOutcome.Sent : SendOutcome.Failed;
    }

    private async Task RunAsync(
        ClientEndpoint endpoint, string token, string deviceId, string deviceName, CancellationToken cancellationToken)
    {
        // Attempt 0 means a first try or a fresh wake, with no backoff. Each unsteady round raises
        // it by one, and it picks the delay index.
        int attempt = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            if (_asleep)
            {
                Publish(new SocketStatus(SocketState.Asleep, "离线（电脑可能在睡眠）", attempt));
                if (!await WaitForWakeAsync(cancellationToken)) break;
                // Waking restarts the backoff from zero.
                attempt = 0;
            }

            using var round = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _round = round;
            Round result;
            // Example: after two failed rounds attempt is 2, so the delay is computed for index 1
            // with a fresh jitter sample.
            if (attempt > 0 && !_skipWait)
            {
                TimeSpan wait = _options.Reconnect.Delay(attempt - 1, _sample());
                Publish(new SocketStatus(SocketState.Waiting, $"{wait.TotalSeconds:0.#} 秒后重连", attempt));
                // Suspend, RetryNow or Stop can cut this wait short; the checks below decide what
                // that cancellation meant.
                await SafeDelay(wait, round.Token);
            }
            if (cancellationToken.IsCancellationRequested) break;
            // Suspend arrived during the wait, so go back and sleep instead of connecting.
            if (_asleep) continue;

            // Reading and clearing together means one RetryNow or Resume buys exactly one
            // immediate round.
            bool instant = _skipWait;
            _skipWait = false;
            if (instant)
            {
                // 主动重试另切一轮：新的取消源登记进 _round，Suspend 才能砍它。
                _round = null; round.Dispose();
                using var fresh = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _round = fresh;
                result = await ConnectOnceAsync(endpoint, token, deviceId, deviceName, 0, fresh.Token);
                _round = null;
                // An immediate round reports attempt 0 in its status; whatever its outcome, the
                // next ordinary round waits with attempt 1.
                if (Finish(result, attempt)) return;
                attempt = 1;
                continue;
            }

            result = await ConnectOnceAsync(endpoint, token, deviceId, deviceName, attempt, round.Token);
            _round = null;
            if (Finish(result, attempt)) return;
            if (cancellationToken.IsCancellationRequested) break;
            // A connection that stayed ready for SteadyAfter resets the backoff to its first step;
            // a short-lived one keeps climbing, for example from 3 to 4.
            attempt = result.WasSteady ? 1 : attempt + 1;
        }
        Publish(new SocketStatus(SocketState.Stopped));
    }

    /// <summary>
    /// 睡眠时挂到醒来为止。取消令牌也能把它放出来。
    /// </summary>
    private async Task<bool> WaitForWakeAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource stop = new();
        CancellationTokenRegistration registration;
        Task wake;
        using (_wakeGate.EnterScope())
        {
            // Resume already ran between the loop's flag check and here, so there is nothing to
            // wait for.
            if (!_asleep) return !cancellationToken.IsCancellationRequested;
            _wake = NewWake();
            wake = _wake.Task;
        }
        // An already-cancelled token runs the callback at once and completes stop, so registering
        // after leaving the gate loses nothing.
        registration = cancellationToken.Register(() => stop.TrySetResult());
        try { await Task.WhenAny(wake, stop.Task); }
        finally { registration.Dispose(); }
        // False tells the loop to stop; true means Resume woke it.
        return !cancellationToken.IsCancellationRequested;
    }

    /// <summary>失效登录、需要升级都在外层统一收尾一次。</summary>
    private bool Finish(Round round, int attempt)
    {
        // Sign-out wins when both outcomes are present; either one ends the loop for good, unlike
        // ordinary failures.
        if (round.SignOut is { } reason)
        {
            Publish(new SocketStatus(SocketState.Stopped, reason, attempt));
            Raise(SignedOut, reason);
            return true;
        }
        if (round.UpdateUrl is { } url)
        {
            Publish(new SocketStatus(SocketState.NeedsUpdate, "需要更新 DOU", attempt));
            Raise(UpdateRequired, url);
            return true;
        }
        return false;
    }

    /// 一条失效的登录多一个结局：不是“等一会儿再试”，而是回登录页。
    public event Action<string>? SignedOut;

    /// 客户端版本太旧，连不上聊天服务了：要把用户带去下载页。
    public event Action<string>? UpdateRequired;

    private async Task<Round> ConnectOnceAsync(
        ClientEndpoint endpoint, string token, string deviceId, string deviceName,
        int attempt, CancellationToken cancellationToken)
    {
        // Each round gets a fresh socket, and the finally block closes and disposes it whatever
        // happens.
        var socket = _factory.Create();
        bool ready = false;
        bool ackLocal = false;   // 只在收齐 local_ack_v1 能力后才回 local.accepted
        long readyAt = 0; string? signOut = null; string? updateUrl = null;
        Task<string?>? pending = null;
        try
        {
            try
            {
                Publish(new SocketStatus(SocketState.Connecting, endpoint.Url.Host, attempt));
                await socket.ConnectAsync(endpoint.Url, cancellationToken);
                // The hello's write result is not checked here; a hello that never arrives ends
                // the round as a handshake timeout.
                await SendOnAsync(socket, ClientFrame.Hello(token, deviceId, deviceName, EventCursor),
                    cancellationToken);

                // 两条时间线分开：握手超时只管 hello_ok 前；就绪后用
                // “静默超时（服务端下发）”判连接死。
                long helloDeadline = Stopwatch.GetTimestamp()
                    + (long)(_options.HelloTimeout.TotalSeconds * Stopwatch.Frequency);
                long lastInbound = Stopwatch.GetTimestamp();
                long lastPing = Stopwatch.GetTimestamp();
                TimeSpan silenceTimeout = _options.SilenceTimeout;

                while (!cancellationToken.IsCancellationRequested)
                {
                    // 接收在 socket 静止时也必须一直挂着，但不能在这里干等：
                    // 服务端的下一个事件可能要数分钟后才来，保活和超时判断不能拴在远端流量上。
                    pending ??= socket.ReceiveTextAsync(cancellationToken);

                    // Before hello_ok the wait is the time left until helloDeadline, negative once
                    // it has passed; after it, the wait runs to whichever comes first, the next
                    // ping or the silence limit.
                    TimeSpan wait = ready
                        ? Min(_options.PingInterval - Stopwatch.GetElapsedTime(lastPing),
                              silenceTimeout - Stopwatch.GetElapsedTime(lastInbound))
                        : Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), helloDeadline);
                    // An overdue ping clamps the wait to zero, so the timer branch runs straight
                    // away.
                    if (ready && wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                    if (!ready && wait <= TimeSpan.Zero)
                    {
                        Publish(new SocketStatus(SocketState.Waiting, "握手超时", attempt));
                        SocketTrace.Write("发出 hello 后服务端一直没回 hello_ok");
                        break;
                    }

                    Task delay = SafeDelay(wait, cancellationToken);
                    // The timer won: decide between handshake timeout, silence timeout and a ping,
                    // and otherwise keep waiting on the same receive.
                    if (await Task.WhenAny(pending, delay) != pending)
                    {
                        if (!ready)
                        {
                            Publish(new SocketStatus(SocketState.Waiting, "握手超时", attempt));
                            break;
                        }
                        if (Stopwatch.GetElapsedTime(lastInbound) >= silenceTimeout)
                        {
                            Publish(new SocketStatus(SocketState.Waiting, "连接无响应", attempt));
                            break;
                        }
                        if (Stopwatch.GetElapsedTime(lastPing) >= _options.PingInterval)
                        {
                            lastPing = Stopwatch.GetTimestamp();
                            // A failed ping write ends the round like a dead connection.
                            if (!await SendOnAsync(socket, ClientFrame.Ping(), cancellationToken)) break;
                        }
                        continue;
                    }

                    string? raw = await pending;
                    pending = null;
                    // A null read counts as a remote close; the close status is examined after the
                    // finally block.
                    if (raw is null) break;
                    // Any inbound text, even a frame that will not parse, counts as life for the
                    // silence timeout.
                    lastInbound = Stopwatch.GetTimestamp();

                    ServerEvent? serverEvent = ServerEventParser.Parse(raw);
                    // Unparsable text is dropped without reaching subscribers.
                    if (serverEvent is null) continue;

                    if (SocketFailure.RequiresSignIn(serverEvent))
                    {
                        // 这条令牌再也连不上，退避重连只会让用户等不懂为什么永远好不了。回登录页。
                        signOut = serverEvent.ErrorText ?? "登录已失效，请重新登录";
                        break;
                    }
                    if (ProtocolSupport.IsUnsupported(serverEvent))
                    {
                        updateUrl = ProtocolSupport.UpdateUrlOf(serverEvent);
                        // Subscribers still get the unsupported-protocol event before the round
                        // ends.
                        Raise(EventReceived, serverEvent);
                        break;
                    }

                    if (!ready && serverEvent.Type == "hello_ok")
                    {
                        // 静默超时按服务端下发的心跳间隔的两倍来定
                        if (serverEvent.HeartbeatIntervalMs is > 0 and var beat)
                            silenceTimeout = TimeSpan.FromMilliseconds(beat * 2d);
                        // Example: a heartbeat of 15000 ms gives a 30 s silence limit, while a
                        // missing or non-positive one keeps the configured SilenceTimeout.
                        ready = true;
                        readyAt = Stopwatch.GetTimestamp();
                        // The first ping goes out one full PingInterval after readiness, not
                        // immediately.
                        lastPing = readyAt;
                        _live = socket;
                        // Whether requests are acknowledged is decided once per connection, from
                        // the hello_ok feature list.
                        ackLocal = serverEvent.Features.Contains("local_ack_v1");
                        Publish(new SocketStatus(SocketState.Ready));
                    }
                    // The acknowledgement is written before subscribers see the request.
                    if (ackLocal && serverEvent.Type == "local.request"
                        && serverEvent.RequestId is { Length: > 0 } requestId)
                    {
                        // accepted 只代表“这条请求我收到了”。
                        await SendOnAsync(socket, ClientFrame.LocalAccepted(requestId), cancellationToken);
                    }
                    // hello_ok itself is forwarded too, after the status has already switched to
                    // Ready.
                    Raise(EventReceived, serverEvent);
                }
            }
            catch (OperationCanceledException) { /* stopping */ }
            catch (Exception error)
            {
                // Any other failure ends the round, puts its message in the status and counts as
                // an ordinary retry.
                SocketTrace.Write("连接这一轮失败：" + error.GetBaseException().Message);
                Publish(new SocketStatus(SocketState.Waiting, error.Message, attempt));
            }
        }
        finally
        {
            // Clearing _live first keeps SendAsync from picking up a socket that is about to
            // close.
            _live = null;
            Observe(pending);   // 服务端如果晚一点关口子，接收会喷异常
            await SafeCloseAsync(socket);
        }

        // 关闭码也可能说明登录已失效，不兜住它就只有“正在重连”一句话。
        if (signOut is null && SocketFailure.RequiresSignIn(socket.Closed))
            signOut = socket.Closed?.Reason ?? "登录已失效，请重新登录";
        // 关闭码说明协议版本不受支持：用户得升级。
        if (signOut is null && updateUrl is null && ProtocolSupport.IsUnsupported(socket.Closed))
            updateUrl = "https://app.example/download";
        // Steady needs hello_ok and at least SteadyAfter since readiness, measured when the Round
        // is built; a handshake that never finished is never steady.
        return new Round(ready && Stopwatch.GetElapsedTime(readyAt) >= _options.SteadyAfter, signOut, updateUrl);
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>
    /// Returns false when the lock wait is cancelled or the write throws; a cancellation during the
    /// write itself propagates to the caller.
    /// </summary>
    private async Task<bool> SendOnAsync(IClientSocket socket, byte[] frame, CancellationToken cancellationToken)
    {
        // 取消时放弃等锁，当作没发出去。
        try { await _sendLock.WaitAsync(cancellationToken); }
        catch (OperationCanceledException) { return false; }
        try
        {
            await socket.SendTextAsync(frame, cancellationToken);
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return false;
        }
        finally { _sendLock.Release(); }
    }

    private static async Task SafeCloseAsync(IClientSocket socket)
    {
        // 关闭可能在挂起的服务端上长期阻塞。3s 是重连窗口和进程退出都能接受的搁置上限。
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(3));
        // Close and dispose are guarded separately, so a failed close still lets the socket be
        // disposed.
        try { await socket.CloseAsync(timeout.Token); }
        catch (Exception) { /* 已经挂了的连接关不掉不是错误 */ }
        try { await socket.DisposeAsync(); }
        catch (Exception) { /* 清理异常与此无关 */ }
    }

    private async Task<bool> SafeDelay(TimeSpan wait, CancellationToken cancellationToken)
    {
        // Returns false when cancelled, whether the delay throws or completes; callers in this
        // class ignore the result and check their own tokens.
        try { await _delay(wait, cancellationToken); return !cancellationToken.IsCancellationRequested; }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Reading Exception marks a faulted, abandoned receive as observed, so it does not surface
    /// later as an unobserved task exception.
    /// </summary>
    private static void Observe(Task? task) => task?.ContinueWith(
        finished => finished.Exception, TaskScheduler.Default);

    private void Publish(SocketStatus status)
    {
        // Status is updated before handlers run, so a handler that reads Status sees the new
        // value.
        Status = status;
        Raise(StatusChanged, status);
    }

    private static void Raise<T>(Action<T>? handler, T payload)
    {
        try { handler?.Invoke(payload); }
        catch (Exception) { /* 订阅方的异常不许杀掉接收循环 */ }
    }

    public async ValueTask DisposeAsync()
    {
        // The loop must stop before the send lock is disposed, since it takes that lock for hello,
        // pings and acks.
        await StopAsync();
        _sendLock.Dispose();
    }

    /// <summary>
    /// WasSteady feeds the backoff, while SignOut and UpdateUrl carry the final outcomes that
    /// Finish acts on.
    /// </summary>
    private sealed record Round(bool WasSteady, string? SignOut, string? UpdateUrl = null);
}

/// <summary>
/// NotConnected covers both the time before hello_ok and the gaps between rounds.
/// </summary>
public enum SendOutcome
{
    /// <summary>连着，帧已写出。</summary>
    Sent,
    /// <summary>此刻没有连着。</summary>
    NotConnected,
    /// <summary>连着，但写出失败。</summary>
    Failed,
}
