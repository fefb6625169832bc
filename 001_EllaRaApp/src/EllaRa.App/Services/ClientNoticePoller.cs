/*
 * Polls a notice endpoint through an injected fetch delegate and queues new notices in ascending
 * id order for the UI to take one at a time. A background loop, on-demand polls and UI calls share
 * state under one lock, while a semaphore allows only one fetch in flight. Two cursors are kept.
 * The acknowledged id records what the user has seen and is persisted to a small JSON file. The
 * fetch cursor records what this session has already fetched and is reset by Start and Stop. Each
 * poll re-checks the token of the run it started in, so results that arrive after Stop are
 * dropped.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using EllaRa.Core.Net;
using EllaRa.Core.Storage;

namespace EllaRa.App.Services;

/// <summary>
/// 定时拉服务器公告，新公告按 id 排进队列，一张张交给界面（<see cref="ClientNoticeShowGate"/> 取）。
/// 什么时候拉：登录后 <see cref="Start"/> 立刻一次，之后每隔一段时间一次；回到窗口、电脑醒来时 <see cref="PollNowAsync"/> 补一次（有最小间隔）。
/// 看过的公告记在「已读游标」里（默认落盘），下次启动只拉比它新的；没看完就退出登录的那张，重新登录后还会再来。
/// 401 停到下次登录，404（服务器没有这个接口）本次运行不再拉。
/// </summary>
public sealed class ClientNoticePoller
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(15);

    /// <summary>补拉的最小间隔：窗口来回切换不会每次都打一遍服务器。</summary>
    private static readonly TimeSpan NowGap = TimeSpan.FromSeconds(60);

    private readonly Func<string, long?, CancellationToken, Task<ClientNoticeFetch>> _fetch;
    private readonly TimeSpan _interval;
    private readonly string? _cursorFile;
    private readonly Lock _gate = new();
    /// <summary>
    /// A semaphore rather than the lock, because it is held across the awaited fetch.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private readonly List<ClientNotice> _queue = new();
    private Func<string?>? _token;
    private CancellationTokenSource? _run;
    /// <summary>
    /// Only grows, because Acknowledge ignores ids that are not newer, and it is loaded from disk
    /// at construction.
    /// </summary>
    private long _acknowledged;
    /// <summary>
    /// Once set, polls ask for notices after this id instead of after the acknowledged id. Notices
    /// that are queued but unread are therefore not fetched again while the run lasts.
    /// </summary>
    private long? _fetchCursor;
    /// <summary>
    /// Set by a 401 or 404 response and cleared only by Start.
    /// </summary>
    private bool _halted;
    /// <summary>
    /// Starts at MinValue so the first PollNowAsync after Start is never throttled.
    /// </summary>
    private DateTimeOffset _lastPoll = DateTimeOffset.MinValue;
    private int _generation;

    /// <param name="fetch">拉一次：(令牌, 游标, 取消) → 结果。</param>
    /// <param name="interval">定时拉的间隔；null 用 15 分钟。</param>
    /// <param name="cursorFile">已读游标落在哪；null 用数据目录下的 client-notices.json。</param>
    /// <param name="persistCursor">已读游标要不要落盘；不落盘就每次启动从头拉。</param>
    public ClientNoticePoller(
        Func<string, long?, CancellationToken, Task<ClientNoticeFetch>> fetch,
        TimeSpan? interval = null,
        string? cursorFile = null,
        bool persistCursor = true)
    {
        _fetch = fetch;
        // A zero or negative interval falls back to 15 minutes.
        _interval = interval is { } span && span > TimeSpan.Zero ? span : DefaultInterval;
        // When persistence is off the path stays null, so LoadCursor returns 0 and SaveCursor does
        // nothing.
        _cursorFile = persistCursor ? cursorFile ?? Path.Combine(AppPaths.Default, "client-notices.json") : null;
        _acknowledged = LoadCursor();
    }

    /// <summary>一行诊断（拉取结果、停拉的原因）。</summary>
    public event Action<string>? Diagnostic;

    /// <summary>队列里有待看的公告了（在后台线程上触发）。</summary>
    public event Action? NoticesQueued;

    /// <summary>每次 Start / Stop 加一；闸门据此认出退出登录前那张没看完的卡。</summary>
    public int Generation
    {
        get { lock (_gate) return _generation; }
    }

    /// <summary>开始拉：立刻一次，之后定时。再调一次等于先 Stop。</summary>
    public void Start(Func<string?> token)
    {
        // Cancels any previous run first. That run's loop may still be inside a fetch, which is
        // why timed polls wait on the semaphore.
        Stop();
        CancellationTokenSource run;
        lock (_gate)
        {
            _token = token;
            _halted = false;
            _fetchCursor = null;
            _lastPoll = DateTimeOffset.MinValue;
            _run = run = new CancellationTokenSource();
            _generation++;
        }
        _ = Task.Run(() => LoopAsync(run.Token));
    }

    /// <summary>补拉一次（回到窗口、醒来）；没开始、停拉了或刚拉过就什么也不做。</summary>
    public Task PollNowAsync()
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_run is null || _halted) return Task.CompletedTask;
            // Example: if the last poll started 30 seconds ago, this call does nothing. The timed
            // loop also stamps _lastPoll, so it counts as well.
            if (DateTimeOffset.UtcNow - _lastPoll < NowGap) return Task.CompletedTask;
            token = _run.Token;
        }
        // With wait set to false, the call gives up if a fetch is already running instead of
        // queueing behind it.
        return Task.Run(() => PollAsync(token, wait: false));
    }

    /// <summary>停拉并清空队列（退出登录、关主窗口）。没确认看过的公告下次还会拉到。</summary>
    public void Stop()
    {
        CancellationTokenSource? run;
        lock (_gate)
        {
            run = _run;
            if (run is null) return;
            _run = null;
            _token = null;
            // Queued notices are dropped without being acknowledged, and the fetch cursor is
            // reset. The next Start therefore asks again from the acknowledged id and gets them
            // back.
            _queue.Clear();
            _fetchCursor = null;
            _generation++;
        }
        // Cancelled outside the lock. Any poll holding this run's token sees the cancellation at
        // its next check and discards its result.
        run.Cancel();
        run.Dispose();
    }

    /// <summary>取队首的一张（按 id 从旧到新）。</summary>
    public bool TryDequeue(out ClientNotice? notice)
    {
        lock (_gate)
        {
            if (_queue.Count == 0)
            {
                notice = null;
                return false;
            }
            notice = _queue[0];
            // The queue is kept sorted, so removing index 0 yields the lowest id.
            _queue.RemoveAt(0);
            return true;
        }
    }

    /// <summary>这张看过了：已读游标前移并落盘。</summary>
    public void Acknowledge(ClientNotice notice)
    {
        long cursor;
        lock (_gate)
        {
            if (notice.Id <= _acknowledged) return;
            _acknowledged = cursor = notice.Id;
        }
        SaveCursor(cursor);
    }

    private async Task LoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await PollAsync(token, wait: true).ConfigureAwait(false);
                // The delay follows every poll, including failed or skipped ones. Cancellation
                // during the delay throws, and the catch below ends the loop quietly.
                await Task.Delay(_interval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <param name="wait">定时那一轮等上一次拉完（可能是停掉前那一轮还没收尾）；补拉碰上正在拉就算了。</param>
    private async Task PollAsync(CancellationToken token, bool wait)
    {
        // 同一时刻只拉一次。
        if (wait) await _busy.WaitAsync(token).ConfigureAwait(false);
        else if (!await _busy.WaitAsync(0, CancellationToken.None).ConfigureAwait(false)) return;
        try
        {
            string? bearer;
            long? after;
            lock (_gate)
            {
                if (_halted || token.IsCancellationRequested) return;
                bearer = _token?.Invoke();
                // Example: after a restart with 42 acknowledged and no fetch yet, the request asks
                // for notices after 42. When nothing has been acknowledged, null is sent.
                after = _fetchCursor ?? (_acknowledged > 0 ? _acknowledged : null);
                // Stamped even when the token turns out to be missing, so throttling counts the
                // attempt.
                _lastPoll = DateTimeOffset.UtcNow;
            }
            // Without a token the poll is skipped quietly, and the timed loop keeps running.
            if (string.IsNullOrEmpty(bearer)) return;

            ClientNoticeFetch result;
            try
            {
                result = await _fetch(bearer, after, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Diagnostic?.Invoke("拉公告出错：" + ex.Message);
                return;
            }
            // Checked again after the await, because Stop may have run while the fetch was in
            // flight.
            if (token.IsCancellationRequested) return;

            switch (result.Status)
            {
                case ClientNoticeFetchStatus.Unauthorized:
                    Halt(token, "拉公告 401：令牌失效，停到下次登录");
                    return;
                case ClientNoticeFetchStatus.NotFound:
                    Halt(token, "服务器没有公告接口（404），本次不再拉");
                    return;
                case ClientNoticeFetchStatus.Failed:
                    Diagnostic?.Invoke("拉公告失败：" + (result.Detail ?? "未知原因") + "，到点再试");
                    return;
            }

            int added;
            bool waiting;
            lock (_gate)
            {
                if (token.IsCancellationRequested) return;
                added = 0;
                foreach (var notice in result.Notices)
                {
                    // The queue check also covers notices added earlier in this same loop, so an
                    // id repeated within one response is queued once.
                    if (notice.Id <= _acknowledged || _queue.Any(queued => queued.Id == notice.Id)) continue;
                    if (_fetchCursor is { } seen && notice.Id <= seen) continue;
                    _queue.Add(notice);
                    added++;
                }
                // Restores ascending id order whatever order the server returned.
                _queue.Sort((a, b) => a.Id.CompareTo(b.Id));
                var newest = result.Notices.Count > 0 ? result.Notices.Max(notice => notice.Id) : (long?)null;
                // Takes the largest of the server cursor, the newest id received and the current
                // position, so the cursor never moves backward. Example: server cursor 50, newest
                // notice 48, current 45 gives 50.
                var next = Math.Max(Math.Max(result.Cursor ?? 0, newest ?? 0), _fetchCursor ?? _acknowledged);
                _fetchCursor = next > 0 ? next : null;
                waiting = _queue.Count > 0;
            }
            if (added > 0) Diagnostic?.Invoke($"新公告 {added} 条");
            // 队列里还有没看的（比如窗口藏着时到的）也再提醒一次界面。
            if (waiting) NoticesQueued?.Invoke();
        }
        finally
        {
            // Released in finally, so the early returns inside the try also free the semaphore.
            _busy.Release();
        }
    }

    private void Halt(CancellationToken token, string why)
    {
        lock (_gate)
        {
            // A halt coming from a poll of an already stopped run is ignored, so it cannot halt
            // the run that replaced it.
            if (token.IsCancellationRequested) return;
            _halted = true;
        }
        Diagnostic?.Invoke(why);
    }

    private long LoadCursor()
    {
        if (_cursorFile is null) return 0;
        try
        {
            if (!File.Exists(_cursorFile)) return 0;
            // A missing file, a missing key or null JSON yields 0; a value of the wrong type
            // throws and is caught below as 0.
            return JsonNode.Parse(File.ReadAllText(_cursorFile))?["acknowledged"]?.GetValue<long>() ?? 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or InvalidOperationException or FormatException)
        {
            return 0;
        }
    }

    private void SaveCursor(long cursor)
    {
        if (_cursorFile is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cursorFile)!);
            // Written to a temporary file and then moved over the real one, so an interrupted
            // write leaves the previous cursor intact.
            var temp = _cursorFile + ".tmp";
            File.WriteAllText(temp, new JsonObject { ["acknowledged"] = cursor }.ToJsonString());
            File.Move(temp, _cursorFile, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostic?.Invoke("已读游标没能落盘：" + ex.Message);
        }
    }
}
