/*
 * Runs silent update checks and downloads for the WPF app. A dispatcher timer fires 30 seconds
 * after Start, calls TryInstallWhileAwayAsync, then runs a scheduled check and re-arms itself.
 * CheckAsync gates every check through UpdateSchedule, reads the release feed (or a local test
 * file), and plans a verdict. A user check opens the update window at once; an automatic check
 * downloads in the background first. The pending state moves through Downloading, Ready or
 * Available, and each change is raised on the dispatcher thread through PendingChanged. The
 * window's choice snoozes the release, skips it, or quits the process. Dispose cancels the shared
 * token used by every fetch and download.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Views;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Update;

namespace EllaRa.App.Services;

/// <summary>
/// 静默更新的编排。启动 30 秒后先试一次离开时安装，之后按检查计划定时查清单;
/// 发现新版本就在后台下载,下载校验通过后亮一个更新按钮并按偏好弹更新卡,
/// 用户决定什么时候换。下载失败就改成点了再下;用户选择安装时本进程退出让路。
/// </summary>
public sealed partial class UpdateGuard : IDisposable
{
    // 首查不能挤进冷启动时间。
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Starts from the persisted last-check time, and the first automatic check becomes due
    /// StartupDelay after construction.
    /// </summary>
    private readonly UpdateSchedule _schedule;
    private DispatcherTimer? _timer;
    private readonly Dispatcher _dispatcher;
    private readonly Func<Window?> _owner;
    private readonly UpdatePrefs _prefs;
    private readonly HttpClient _http;
    private readonly UpdateDownloader _downloader;
    private readonly CancellationTokenSource _cancel = new();
    /// <summary>
    /// Maps a release version to its verified download path (ordinal keys), so a later check reuses
    /// a file that still exists instead of downloading it again.
    /// </summary>
    private readonly Dictionary<string, string> _downloaded = new(StringComparer.Ordinal);
    /// <summary>
    /// The state shown by the UI, changed only through SetPending so that PendingChanged always
    /// fires.
    /// </summary>
    private PendingUpdate _pending = PendingUpdate.None;
    /// <summary>
    /// Staging starts at most once and is shared by the background download and the update window
    /// through StageOnce.
    /// </summary>
    private Task<string>? _staging;
    /// <summary>
    /// _prompting guards Prompt against re-entry: ShowDialog keeps pumping messages, so a queued
    /// automatic prompt could otherwise open a second window.
    /// </summary>
    private bool _disposed, _prompting;
    private readonly Action _quit;
    /// <summary>
    /// Caps how long the timer sleeps, so every tick re-runs the schedule check and the check
    /// returns Busy when nothing is due yet.
    /// </summary>
    private static readonly TimeSpan PreferencePollInterval = TimeSpan.FromMinutes(1);

    // 测试包（--profile Test）用环境变量覆盖更新清单来源：指向一份本地 releases.json。
    // 用来点验"发现 → 亮更新钮"整条链路的 UI。只读本机文件：不下载、不安装；正式包忽略。
    private static readonly string? TestFeedFile =
        AppPaths.Profile.IsTest
            ? Environment.GetEnvironmentVariable("ELLARA_TEST_UPDATE_FEED_FILE") is { Length: > 0 } f ? f : null
            : null;

    /// <summary>测试包不连更新源,除非点验 UI 的本地清单开着。</summary>
    private static bool UpdatesOff => AppPaths.Profile.IsTest && TestFeedFile is null;

    /// <summary>
    /// A null prefs gets a fresh UpdatePrefs, and prerelease is passed through to the downloader.
    /// </summary>
    public UpdateGuard(Dispatcher dispatcher, Func<Window?> owner, Action quit, UpdatePrefs? prefs = null, Func<PrereleaseIdentity>? prerelease = null)
    {
        _dispatcher = dispatcher;
        _owner = owner;
        _quit = quit;
        _prefs = prefs ?? new UpdatePrefs();
        _schedule = new(_prefs.LoadLastChecked(), null, true, DateTimeOffset.UtcNow + StartupDelay);
        // 走系统代理。
        _http = SystemProxy.CreateHttpClient(TimeSpan.FromMinutes(10));
        // The user agent carries the running version, and no-cache asks intermediaries for a fresh
        // manifest on every check.
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("EllaRa", AppIdentity.Version));
        _http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        _downloader = new(_http, prerelease, message => DiagnosticLog.Write("update", message));
    }

    public PendingUpdate Pending => _pending;
    public event Action<PendingUpdate>? PendingChanged;
    public UpdatePrefs Prefs => _prefs;
    public Func<bool>? IsBusy { get; set; }

    public void Start()
    {
        // Repeated calls do nothing. Start also does nothing when updates are off or the object is
        // disposed.
        if (UpdatesOff || _timer is not null || _disposed) return;
        if (TestFeedFile is not null)
            DiagnosticLog.Write("update", "测试包：更新清单改读本地文件 " + TestFeedFile + "，不下载不安装");
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = StartupDelay };
        _timer.Tick += async (_, _) =>
        {
            // The timer stops for the whole async tick so it cannot fire again mid-await. If
            // TryInstallWhileAwayAsync returns true, the timer stays stopped for good.
            _timer?.Stop();
            if (await TryInstallWhileAwayAsync().ConfigureAwait(true)) return;
            await CheckAutomaticallyAsync(UpdateCheckTrigger.Scheduled).ConfigureAwait(true);
            ScheduleNext();
        };
        _timer.Start();
    }

    private void ScheduleNext()
    {
        // While a check runs, rescheduling is skipped, because CheckAsync's finally block
        // reschedules itself after Complete.
        if (_disposed || _timer is null || _schedule.IsChecking) return;
        _timer.Stop();
        var remaining = _schedule.Remaining(DateTimeOffset.UtcNow);
        // Example: 20 s remaining gives a 20 s interval, 5 min remaining gives 1 min, and zero or
        // overdue also gives 1 min.
        _timer.Interval = remaining > TimeSpan.Zero && remaining < PreferencePollInterval ? remaining : PreferencePollInterval;
        _timer.Start();
    }

    private async Task CheckAutomaticallyAsync(UpdateCheckTrigger trigger)
    {
        // Callers of this method never await it, so any exception is only logged.
        try { await CheckAsync(trigger, null).ConfigureAwait(true); }
        catch (Exception ex) { DiagnosticLog.Write("update", "自动检查更新异常：" + ex.Message); }
    }

    public async Task<UpdateCheckOutcome> CheckAsync(bool userInitiated, Window? owner = null) =>
        await CheckAsync(userInitiated ? UpdateCheckTrigger.User : UpdateCheckTrigger.Scheduled, owner).ConfigureAwait(true);

    private async Task<UpdateCheckOutcome> CheckAsync(UpdateCheckTrigger trigger, Window? owner = null)
    {
        if (UpdatesOff)
            return new UpdateCheckOutcome(UpdateCheckKind.Failed, "独立测试包不连接正式更新源，请使用新测试包更新。", null);
        // TryBegin refuses when a check is already running or the trigger is not yet due, and the
        // result is then Busy.
        if (_disposed || !_schedule.TryBegin(DateTimeOffset.UtcNow, trigger))
            return new UpdateCheckOutcome(UpdateCheckKind.Busy, "正在检查或尚未到自动检查时间", null);
        var userInitiated = trigger == UpdateCheckTrigger.User;
        if (trigger == UpdateCheckTrigger.CatchUp)
            DiagnosticLog.Write("update", "切回前台/醒来，距上次检查已过 10 分钟，补查一次");
        // The timer stays off during the check and is restarted by ScheduleNext in the finally
        // block.
        _timer?.Stop();
        // failed starts true, so an exception thrown from CheckCoreAsync is still recorded as a
        // failed check.
        var failed = true;
        try
        {
            var outcome = await CheckCoreAsync(userInitiated, owner).ConfigureAwait(true);
            failed = outcome.Kind == UpdateCheckKind.Failed;
            return outcome;
        }
        finally
        {
            // Complete must come before LastCheckedAt is read below, since the null-forgiving
            // access relies on it being set. The time is saved even when the check failed.
            _schedule.Complete(DateTimeOffset.UtcNow, failed);
            if (failed)
            {
                if (_schedule.StartupRetryDueAt.HasValue)
                    DiagnosticLog.Write("update", $"启动首查失败，{UpdateSchedule.StartupRetryDelay.TotalSeconds:0} 秒后补查一次");
            }
            _prefs.SaveLastChecked(_schedule.LastCheckedAt!.Value);
            ScheduleNext();
        }
    }

    private async Task<UpdateCheckOutcome> CheckCoreAsync(bool userInitiated, Window? owner)
    {
        IReadOnlyList<UpdateRelease> releases;
        try
        {
            // The fetch is capped at one minute and is also cancelled by Dispose through the
            // shared token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(1));
            if (TestFeedFile is { } feedFile)
                releases = UpdateFeed.Parse(await File.ReadAllTextAsync(feedFile, timeout.Token).ConfigureAwait(true));
            else
                releases = await _downloader.FetchAsync(timeout.Token).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Only these exception types become a Failed outcome. Any other type propagates and is
            // still counted as failed in CheckAsync's finally.
            DiagnosticLog.Write("update", "检查更新失败：" + ex.Message);
            return new UpdateCheckOutcome(UpdateCheckKind.Failed, "检查失败：" + ex.Message, null);
        }

        // A running version that cannot be parsed falls back to AppVersion.Zero.
        var current = AppVersion.Parse(AppIdentity.Version) ?? AppVersion.Zero;
        // The manifest entry for the running version supplies the build number that is stored for
        // it.
        var running = releases.FirstOrDefault(release => AppVersion.Parse(release.Version) == current);
        if (running is not null) _prefs.SaveCurrentBuild(AppIdentity.Version, running.Build);
        // A user-initiated check ignores the skipped version, so a release the user skipped can
        // still be offered when asked for.
        var skipped = userInitiated ? null : _prefs.LoadSkippedVersion();
        var plan = UpdatePlanner.Plan(releases, current, skipped, Environment.OSVersion.Version.Build);
        DiagnosticLog.Write("update", $"当前 {current}，清单 {releases.Count} 条，结论 {plan.Verdict}");
        switch (plan.Verdict)
        {
            case UpdateVerdict.Prompt:
                if (plan.Release is not null && userInitiated)
                {
                    // An existing Downloading or Ready state for the same version is kept rather
                    // than reset to Available.
                    if (_pending.Kind == PendingUpdateKind.None || _pending.Version != plan.Release.Version)
                        SetPending(new PendingUpdate(PendingUpdateKind.Available, plan.Release, null));
                    Prompt(plan.Release, owner);
                    return new UpdateCheckOutcome(UpdateCheckKind.Prompted, "发现新版本 " + plan.Release.Version, plan.Release.Version);
                }
                if (plan.Release is not null)
                {
                    // BeginBackgroundDownload is async void, so this returns Downloading at once
                    // while the download continues.
                    BeginBackgroundDownload(plan.Release);
                    return new UpdateCheckOutcome(UpdateCheckKind.Downloading, "发现新版本 " + plan.Release.Version + "，正在后台下载", plan.Release.Version);
                }
                break;
            case UpdateVerdict.Skipped:
                if (plan.Release is not null)
                    return new UpdateCheckOutcome(UpdateCheckKind.UpToDate, "你跳过了 " + plan.Release.Version, plan.Release.Version);
                break;
            case UpdateVerdict.OsTooOld:
                return new UpdateCheckOutcome(UpdateCheckKind.OsTooOld, "有新版本，但这台电脑的 Windows 版本太老，装不上", null);
        }
        return new UpdateCheckOutcome(UpdateCheckKind.UpToDate, $"已经是最新版本（{current}）", null);
    }

    /// <summary>按检查计划补查一次;没到时间就什么都不做。</summary>
    public void CheckIfStale()
    {
        // Uses the Scheduled trigger, so TryBegin turns this into a Busy no-op when the schedule
        // is not due.
        _ = CheckAutomaticallyAsync(UpdateCheckTrigger.Scheduled);
    }

    public void CheckOnReturn()
    {
        // Only works after Start has created the timer.
        if (_disposed || _timer is null) return;
        _ = CheckAutomaticallyAsync(UpdateCheckTrigger.CatchUp);
    }

    /// <summary>
    /// A version is snoozed while its stored deadline is still in the future.
    /// </summary>
    private bool IsSnoozed(string version) =>
        _prefs.LoadSnoozedUntil(version) is { } until && until > DateTimeOffset.UtcNow;

    /// <summary>"稍后再看":这个版本暂时不提醒。</summary>
    private void Snooze(string version)
    {
        if (string.IsNullOrEmpty(version)) return;
        _prefs.SaveSnoozed(version, DateTimeOffset.UtcNow + UpdatePrefs.SnoozeDuration);
    }

    private async void BeginBackgroundDownload(UpdateRelease release)
    {
        // A second check for the version already downloading does not start another download.
        if (_pending.Kind == PendingUpdateKind.Downloading && _pending.Version == release.Version) return;
        if (_downloaded.TryGetValue(release.Version, out var downloaded) && File.Exists(downloaded))
        {
            // When nothing is pending and the version is snoozed, it stays silent. When something
            // is already pending, it refreshes to Ready.
            if (_pending.Kind == PendingUpdateKind.None && IsSnoozed(release.Version)) return;
            SetPending(new PendingUpdate(PendingUpdateKind.Ready, release, downloaded));
            PromptAutomatically(release);
            return;
        }
        // The test profile never downloads. It only marks the release Available and may show the
        // card.
        if (AppPaths.Profile.IsTest)
        {
            if (_pending.Kind == PendingUpdateKind.None && IsSnoozed(release.Version)) return;
            DiagnosticLog.Write("update", "测试包：发现 " + release.Version + "，不下载，直接亮更新钮");
            SetPending(new PendingUpdate(PendingUpdateKind.Available, release, null));
            PromptAutomatically(release);
            return;
        }
        SetPending(new PendingUpdate(PendingUpdateKind.Downloading, release, null));
        DiagnosticLog.Write("update", "后台下载 " + release.Version);
        try
        {
            var directory = UpdateHandoff.DownloadDirectory(Path.GetTempPath());
            var lastPercent = -1;
            // Progress is created on the dispatcher thread, so its callback runs there. Values are
            // rounded to whole percents and repeats are dropped, e.g. 0.414 gives 41 and is
            // ignored if 41 was last. Updates stop once the pending state moves on.
            var progress = new Progress<double>(value =>
            {
                var percent = (int)Math.Round(Math.Clamp(value, 0d, 1d) * 100d);
                if (percent == lastPercent || _pending.Kind != PendingUpdateKind.Downloading || _pending.Version != release.Version) return;
                lastPercent = percent;
                SetPending(new PendingUpdate(PendingUpdateKind.Downloading, release, null) { Progress = percent / 100d });
            });
            var path = await _downloader.DownloadAsync(release, directory, progress, _cancel.Token).ConfigureAwait(true);
            _downloaded[release.Version] = path;
            // Staging starts only after the first successful download, and later downloads reuse
            // the same task.
            _staging ??= UpdateLauncher.StageAsync(_cancel.Token);
            DiagnosticLog.Write("update", release.Version + " 后台下载校验通过：" + path);
            SetPending(new PendingUpdate(PendingUpdateKind.Ready, release, path));
            PromptAutomatically(release);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Dispose, and SetPending ignores changes once disposed.
            SetPending(PendingUpdate.None);
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or IOException)
        {
            DiagnosticLog.Write("update", release.Version + " 后台下载失败，改成点了再下：" + ex.Message);
            // A failed download falls back to Available, so the update window fetches the file
            // when the user chooses it.
            SetPending(new PendingUpdate(PendingUpdateKind.Available, release, null));
            PromptAutomatically(release);
        }
    }

    private void PromptAutomatically(UpdateRelease release)
    {
        if (_disposed) return;
        var autoCheck = _prefs.LoadAutoCheck();
        var snoozed = IsSnoozed(release.Version);
        // ShouldPrompt weighs the auto-check preference, the snooze and whether a card is already
        // open. The branches below only choose the log message.
        if (!UpdatePromptPolicy.ShouldPrompt(autoCheck, snoozed, _prompting))
        {
            if (!autoCheck)
            {
                DiagnosticLog.Write("update", $"自动检查：{release.Version} {_pending.Kind}，自动提示已关，只亮底栏和头像蓝点不弹卡");
                return;
            }
            if (snoozed)
                DiagnosticLog.Write("update", $"自动检查：{release.Version} {_pending.Kind}，用户按过稍后，只刷底栏不弹卡");
            return;
        }
        DiagnosticLog.Write("update", $"自动检查：{release.Version} {_pending.Kind}，弹更新卡");
        // Showing the card waits until the app is idle, and the conditions are checked again
        // because they may change in the meantime. The current pending release is preferred over
        // the one passed in.
        _dispatcher.InvokeAsync(() =>
        {
            if (!_disposed && !_prompting && _pending.Kind != PendingUpdateKind.None && _prefs.LoadAutoCheck())
                Prompt(_pending.Release ?? release, null);
        }, DispatcherPriority.ApplicationIdle);
    }

    private void SetPending(PendingUpdate pending)
    {
        // Nothing changes after Dispose, including the clearing done by a cancelled download.
        if (_disposed) return;
        _pending = pending;
        var handler = PendingChanged;
        if (handler is null) return;
        // The handler is copied once, then raised synchronously on the UI thread or queued to it
        // from other threads.
        if (_dispatcher.CheckAccess())
        {
            handler(pending);
            return;
        }
        _dispatcher.InvokeAsync(() => handler(pending));
    }

    /// <summary>
    /// Checks the manifest again before installing, with a 10-second limit. A null result means
    /// install the held release as is, including when the fetch fails.
    /// </summary>
    private async Task<UpdateRelease?> FindNewerAsync(UpdateRelease held)
    {
        try
        {
            using var patience = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            patience.CancelAfter(TimeSpan.FromSeconds(10));
            var releases = await _downloader.FetchAsync(patience.Token).ConfigureAwait(true);
            var current = AppVersion.Parse(AppIdentity.Version) ?? AppVersion.Zero;
            return UpdatePlanner.Supersedes(held, releases, current, Environment.OSVersion.Version.Build);
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or OperationCanceledException)
        {
            DiagnosticLog.Write("update", "安装前复核清单失败，按 " + held.Version + " 装：" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Hiding the update button snoozes that version and clears the pending state.
    /// </summary>
    public void DismissPending()
    {
        if (_pending.Kind == PendingUpdateKind.None) return;
        DiagnosticLog.Write("update", "用户收起 " + _pending.Version + " 的更新钮，24 小时后再提");
        Snooze(_pending.Version);
        SetPending(PendingUpdate.None);
    }

    private void Prompt(UpdateRelease release, Window? preferredOwner)
    {
        if (_prompting) return;
        _prompting = true;
        try { PromptCore(release, preferredOwner); }
        finally { _prompting = false; }
    }

    private void PromptCore(UpdateRelease release, Window? preferredOwner)
    {
        // The window gets the pending snapshot, the downloader and StageOnce, so it can download
        // and stage on its own.
        var window = new UpdateWindow(release, AppIdentity.Version, _downloader, _pending, StageOnce);
        // Owner order: the caller's visible window, then the host's visible window, otherwise a
        // standalone topmost window centred on screen.
        if (preferredOwner is not null && preferredOwner.IsVisible)
        {
            window.Owner = preferredOwner;
        }
        else if (_owner() is { IsVisible: true } owner)
        {
            window.Owner = owner;
        }
        else
        {
            window.ShowInTaskbar = true;
            window.Topmost = true;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        window.ShowDialog();
        // The window may have switched to another release, so the choice applies to
        // window.Release.
        release = window.Release;
        switch (window.Choice)
        {
            // Later only snoozes; the pending state and update button stay.
            case UpdateChoice.Later:
                DiagnosticLog.Write("update", "用户稍后再看 " + release.Version + "，24 小时内不再弹卡");
                Snooze(release.Version);
                return;
            case UpdateChoice.Skip:
                // Skip persists the version, so automatic checks ignore it until the user checks
                // by hand.
                _prefs.SaveSkippedVersion(release.Version);
                DiagnosticLog.Write("update", "用户跳过 " + release.Version);
                SetPending(PendingUpdate.None);
                return;
            case UpdateChoice.Installing:
                DiagnosticLog.Write("update", "安装 " + release.Version + "，本进程退出让路");
                // Installing clears any skipped version and then asks the host to quit.
                _prefs.SaveSkippedVersion(null);
                _quit();
                return;
        }
    }

    /// <summary>
    /// The first caller's token governs the shared staging task, and every later caller awaits the
    /// same task.
    /// </summary>
    private Task<string> StageOnce(CancellationToken token) => _staging ??= UpdateLauncher.StageAsync(token);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling before disposing lets in-flight fetches and downloads observe the
        // cancellation first.
        _cancel.Cancel();
        _timer?.Stop();
        _cancel.Dispose();
        _http.Dispose();
    }
}
