/*
 * Plays a video in an overlay window kept over its owner window, either from a local file or, when
 * no path is given, through a play session. Control starts in Start. A local path goes to
 * StartLocal. Otherwise the first reply goes to Apply, which plays a ready URL, shows a
 * transcoding card and polls, shows a status message, or falls back to downloading the original
 * and then playing it as a local file. Media failures and the open watchdog both end in Fail,
 * which sends a stream into RecoverAsync and shows the unsupported card for a local file. A 250 ms
 * clock keeps the seek bar in step with playback. Save, save-as and open-with all get their file
 * from LocalFileAsync, and _life is cancelled on close so that pending session calls, polling and
 * downloads stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.Core.Chat;
using EllaRa.Core.Media;
using EllaRa.Core.Net;
using EllaRa.Core.Services;
using EllaRa.Core.Storage;

namespace EllaRa.App.Views;

/// <summary>
/// 视频的内嵌预览，盖在主窗口上。
///
/// 两种来路：
/// 磁盘上有本地文件就放本地文件；
/// 没有的就用播放会话在线播放：转码中轮询播放态直到就绪，放的时候出错先找播放会话恢复（换新地址接着放），
/// 恢复不了的按播放态决定提示还是下载原件，下好了按本地文件放。
///
/// 已知放不了的格式不启动播放器，直接给「打开方式」和保存。
/// </summary>
public partial class VideoPlayerWindow : Window
{
    // 本地文件 15 秒还没打开就当打不开。
    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(15);
    // 在线取流慢一些，多给一点时间。
    private static readonly TimeSpan StreamOpenTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Null means streaming. DownloadThenPlayAsync fills it with the downloaded file, and from then
    /// on the window behaves as if it had been opened on a local path.
    /// </summary>
    private string? _path;
    private readonly string _name;
    /// <summary>
    /// Null for the local-file constructor. Streaming and RecoverAsync depend on it being set.
    /// </summary>
    private readonly PlaySession? _play;
    private readonly PlayReply? _first;                                  // 打开时已经拿到的播放态
    /// <summary>
    /// Receives a percent progress reporter and the window lifetime token. The result carries
    /// either a local Path or an Error text.
    /// </summary>
    private readonly Func<IProgress<int>, CancellationToken, Task<AttachmentFetch>>? _download;
    private readonly Func<Task<string?>>? _poster;                       // 取封面的本地路径
    /// <summary>
    /// Replaced by each ShowTranscoding call and linked to _life, so closing the window also ends
    /// the poll.
    /// </summary>
    private CancellationTokenSource? _poll;                              // 转码轮询
    /// <summary>
    /// Set by RecoverAsync and ResumeStreamAsync before PlayStream. OnMediaOpened consumes it once
    /// and then clears it.
    /// </summary>
    private TimeSpan? _resumeAt;                                         // 换一批链接接着放：新网址重开后跳过去
    private bool _recovering;                                            // 恢复中不再并发恢复
    /// <summary>
    /// Blocks a second download from starting. It also stops late progress reports from overwriting
    /// the status text and makes PollAsync drop a result that arrives after a download has begun.
    /// </summary>
    private bool _downloading;
    private string? _localCopy;                                          // 在线放时临时下好的原件：保存按钮也用它，不反复下
    /// <summary>
    /// Started only when media opens. Each tick calls SyncProgress.
    /// </summary>
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Used as a one-shot timer. If the media still has not opened when the interval expires, it
    /// calls Fail. The interval is 15 s for local files and 30 s for streams.
    /// </summary>
    private readonly DispatcherTimer _watchdog;
    /// <summary>
    /// Set by OnMediaOpened and cleared by PlayStream and ReleasePlayer. Seeking and play/pause are
    /// ignored while it is false.
    /// </summary>
    private bool _opened;
    private bool _playing;
    private bool _ended;
    private bool _dragging;
    /// <summary>
    /// True only while SyncProgress writes Seek.Value, so OnSeekChanged does not treat that write
    /// as a user seek.
    /// </summary>
    private bool _syncingSeek;
    /// <summary>
    /// SyncProgress keeps showing this position until the player reports a position within 0.5 s of
    /// it.
    /// </summary>
    private TimeSpan? _seekTarget;                                       // 拖到一半不回弹，等真的跳过去
    private bool _fullScreen;
    /// <summary>
    /// Makes Release run only once, even if Closed fires after an earlier release.
    /// </summary>
    private bool _released;
    private string? _savedPath;
    private bool _saving;
    /// <summary>
    /// Cancelled in the Closed handler. Every session call, poll and download is given this token
    /// or a token linked to it.
    /// </summary>
    private readonly CancellationTokenSource _life = new CancellationTokenSource();

    public VideoPlayerWindow(string path, string name)
    {
        InitializeComponent();
        _path = path;
        // A blank name falls back to the file name, e.g. "C:\v\a.mp4" becomes "a.mp4".
        _name = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(path) : name;
        // Render priority lets the progress refresh run alongside drawing instead of waiting
        // behind it.
        _clock = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(250) };
        _watchdog = new DispatcherTimer { Interval = OpenTimeout };
        Setup();
    }

    /// <summary>在线播放：没有本地文件时用播放会话 <paramref name="play"/> 和起手那条播放态 <paramref name="first"/>；
    /// <paramref name="download"/> 下载原件，<paramref name="poster"/> 取封面，转码等待时垫在状态卡下面。</summary>
    public VideoPlayerWindow(string name, PlaySession play, PlayReply first,
        Func<IProgress<int>, CancellationToken, Task<AttachmentFetch>> download, Func<Task<string?>>? poster = null)
    {
        InitializeComponent();
        // _path stays null here, so Streaming is true until a download supplies a file.
        _name = string.IsNullOrWhiteSpace(name) ? "视频" : name;
        _play = play;
        _first = first;
        _download = download;
        _poster = poster;
        _clock = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(250) };
        _watchdog = new DispatcherTimer { Interval = StreamOpenTimeout };
        Setup();
    }

    /// <summary>
    /// Streaming is true only while there is no local path and a session exists. After a successful
    /// download it becomes false, so a later failure shows the unsupported card instead of
    /// attempting another recovery.
    /// </summary>
    private bool Streaming => _path == null && _play != null;

    /// <summary>
    /// Both constructors call this after their fields are set. Playback itself waits for Loaded,
    /// because the player element has to be in the visual tree first.
    /// </summary>
    private void Setup()
    {
        Title = _name;
        Caption.Text = _name;
        UnsupportedText.Text = "此格式无法预览";
        UnsupportedName.Text = _name;
        // The slider and the player are both set to 0.8 so they agree before the first
        // OnVolumeChanged.
        Volume.Value = 0.8;
        Player.Volume = 0.8;
        _clock.Tick += (_, _) => SyncProgress();
        // The timer stops itself on the first tick, so each Start of the watchdog gives exactly
        // one timeout check.
        _watchdog.Tick += (_, _) =>
        {
            _watchdog.Stop();
            if (!_opened)
            {
                DiagnosticLog.Write("video", $"{_name} {_watchdog.Interval.TotalSeconds:0} 秒没打开");
                Fail();
            }
        };
        Loaded += (_, _) => Start();
        // Cancelling _life first lets pending awaits end quietly before the player is released and
        // the owner handlers are removed.
        Closed += (_, _) => { _life.Cancel(); Release(); Detach(); };
    }

    private void Start()
    {
        // In streaming mode nothing starts here if no first reply was supplied.
        if (_path is null)
        {
            // 打开时的播放态已经在手里了，不重复请求。
            if (_first is not null) Apply(_first);
            return;
        }
        StartLocal();
    }

    private void StartLocal()
    {
        HideStatus();
        // The interval is reset because this method is also reached after a download, when the
        // watchdog may still hold the 30 s stream timeout.
        _watchdog.Interval = OpenTimeout;
        // 已知放不了的格式不启动播放器。
        if (VideoPlayback.IsKnownUnsupported(_name) || VideoPlayback.IsKnownUnsupported(_path))
        {
            ShowUnsupported();
            return;
        }
        // A path that is not absolute cannot form a Uri and throws UriFormatException, which is
        // treated as an unplayable file.
        try { Player.Source = new Uri(_path); }
        catch (UriFormatException error)
        {
            DiagnosticLog.Write("video", $"路径不对 {_path}：{error.Message}");
            ShowUnsupported();
            return;
        }
        // Play is requested before the media has opened. The watchdog then waits for OnMediaOpened
        // or a failure, whichever comes first.
        Player.Play();
        SetPlaying(true);
        _watchdog.Start();
        Focus();
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        _opened = true;
        _watchdog.Stop();
        OpeningText.Visibility = Visibility.Collapsed;
        // A file that opens with no usable picture counts as a failure, so a stream that opens
        // without a picture still goes into recovery.
        if (VideoPlayback.OpenedWithoutPicture(Player.HasVideo, Player.NaturalVideoWidth, Player.NaturalVideoHeight))
        {
            DiagnosticLog.Write("video", $"{_name} 打开了但没有画面");
            Fail();
            return;
        }
        if (Player.NaturalDuration.HasTimeSpan)
        {
            // The maximum has a lower bound so the slider range stays positive, e.g. a reported
            // duration of 0 s gives a maximum of 0.001.
            Seek.Maximum = Math.Max(0.001, Player.NaturalDuration.TimeSpan.TotalSeconds);
            Seek.IsEnabled = true;
        }
        // After a reconnect, the saved position is clamped against the new media's duration.
        // _seekTarget keeps the bar from flashing back to 0 before the jump takes effect.
        if (_resumeAt is { } resume)
        {
            _resumeAt = null;
            var position = VideoPlayback.ClampSeek(resume, Duration);
            Player.Position = position;
            _seekTarget = position;
        }
        _clock.Start();
        SyncProgress();
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        DiagnosticLog.Write("video", $"放不了 {_name}{(Streaming ? "（在线）" : string.Empty)}：{e.ErrorException?.Message}");
        Fail();
    }

    /// <summary>打开失败：放本地文件的就显示「无法预览」；在线放的先找播放会话恢复。</summary>
    private void Fail()
    {
        // A stream is not reported as unplayable straight away; the session is asked for a
        // replacement first.
        if (Streaming)
        {
            _ = RecoverAsync();
            return;
        }
        ShowUnsupported();
    }

    private void Apply(PlayReply reply)
    {
        switch (reply.State)
        {
            // Ready with no Url does not match this case. It falls through to default and
            // downloads the original instead.
            case PlayState.Ready when reply.Url is { } url:
                // 原件本身是已知放不了的格式就不启动播放器。
                if (reply.Variant == "original" && VideoPlayback.IsKnownUnsupported(_name))
                {
                    ShowUnsupported();
                    break;
                }
                PlayStream(url);
                break;
            case PlayState.Transcoding:
                ShowTranscoding(reply);
                break;
            case PlayState.Unauthorized:
                ShowStatus("无法播放", "登录已失效，请重新登录后再打开。", false);
                break;
            case PlayState.Forbidden:
                ShowStatus("无法播放", "没有查看这个附件的权限。", false);
                break;
            default:
                // 其余情况记下播放态，退回下载原件。
                DiagnosticLog.Write("video", $"{_name} 在线播放退回下载（{reply.State} {reply.Reason}）");
                _ = DownloadThenPlayAsync();
                break;
        }
    }

    /// <summary>
    /// Every new URL restarts the open cycle: the opened and ended flags are cleared and the
    /// watchdog is re-armed with the stream timeout.
    /// </summary>
    private void PlayStream(Uri url)
    {
        HideStatus();
        _opened = false;                                                 // 新地址重新等打开 / 超时
        _ended = false;
        _watchdog.Stop();
        _watchdog.Interval = StreamOpenTimeout;
        try { Player.Source = url; }
        catch (InvalidOperationException error)
        {
            DiagnosticLog.Write("video", $"在线播放打不开 {_name}：{error.Message}");
            // If the player rejects the URL, the original is downloaded instead.
            _ = DownloadThenPlayAsync();
            return;
        }
        Player.Play();
        SetPlaying(true);
        _watchdog.Start();
        Focus();
    }

    private async Task RecoverAsync()
    {
        // Skips the call when a recovery is already running, so that a watchdog timeout and a
        // media failure together do not both reconnect.
        if (_recovering || _play is null) return;
        _recovering = true;
        // Before opening, the pending _resumeAt is kept. E.g. if a resumed stream at 95 s fails
        // again before it opens, the next attempt still resumes at 95 s instead of at 0.
        var at = _opened ? Player.Position : _resumeAt ?? TimeSpan.Zero;
        _watchdog.Stop();
        _clock.Stop();
        // The failed stream is released before awaiting the session, so it stops playing while the
        // reconnect runs.
        ReleasePlayer();
        ShowStatus("正在重新连接…", null, false);
        try
        {
            var recovery = await _play.RecoverAsync(_life.Token);
            DiagnosticLog.Write("video", $"{_name} 在线播放出错后：{recovery.Kind} {recovery.Reply.State} {recovery.Reply.Reason}");
            switch (recovery.Kind)
            {
                case PlayRecoveryKind.Resume when recovery.Reply.Url is { } url:
                    // A position of 0 needs no seek, so _resumeAt becomes null.
                    _resumeAt = at > TimeSpan.Zero ? at : null;
                    PlayStream(url);
                    return;
                case PlayRecoveryKind.GiveUp:
                    ShowStatus("播放链接失效了，重新打开一次试试。", "也可以下载原件后再播放。", download: true);
                    return;
            }
            // 没有新网址能给：转码中就按播放态继续轮询，下到本地的就本地放，放不了的原件给下载。
            Apply(recovery.Reply);
        }
        catch (OperationCanceledException) { }
        finally { _recovering = false; }
    }

    /// <summary>暂停久了播放链接可能过期：先问一次播放会话，没换就接着放，换了就用新地址从原位置重开。</summary>
    private async Task ResumeStreamAsync()
    {
        // Does nothing while a recovery is in progress; that recovery will start playback itself.
        if (_play is null || _recovering) return;
        // The position is read before the await so the reopen resumes where the user paused.
        var at = Player.Position;
        PlayReply? fresh;
        try { fresh = await _play.RefreshIfStaleAsync(_life.Token); }
        catch (OperationCanceledException) { return; }
        // Null means the link is still valid, so playback simply continues.
        if (fresh is null) { Player.Play(); SetPlaying(true); return; }
        _clock.Stop();
        ReleasePlayer();
        // A ready reply with a URL reopens at the saved position. Any other reply goes through
        // Apply, which may show a status, poll or download.
        if (fresh is { State: PlayState.Ready, Url: { } url }) { _resumeAt = at; PlayStream(url); }
        else Apply(fresh);
    }

    private void ShowTranscoding(PlayReply reply)
    {
        ShowStatus("视频处理中…", "转好后会自动开始播放，也可以先下载原件。", download: true);
        _ = ShowPosterAsync();
        // Only one poll runs at a time. A new transcoding reply cancels the previous poll before
        // starting its own.
        _poll?.Cancel();
        _poll = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _ = PollAsync(reply, _poll.Token);
    }

    private async Task PollAsync(PlayReply reply, CancellationToken cancellationToken)
    {
        try
        {
            var done = await _play!.PollAsync(reply, null, null, cancellationToken);
            // A result that arrives after cancellation, or after a download has started, is
            // ignored so it cannot restart the player.
            if (cancellationToken.IsCancellationRequested || _downloading) return;
            if (done.State == PlayState.Transcoding)
            {
                // 轮询到头还在处理：不编进度，提示可以先下载原件。
                StatusDetail.Text = "处理时间较长，可以先下载原件。";
                return;
            }
            Apply(done);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>在状态卡下面垫一张封面。任何一步失败都留着状态卡，用户照样在等一个能用的结果。</summary>
    private async Task ShowPosterAsync()
    {
        // A poster already loaded is only made visible again, because HideStatus collapses it
        // without clearing its Source.
        if (_poster is null || PosterImage.Source is not null)
        {
            PosterImage.Visibility = PosterImage.Source is null ? Visibility.Collapsed : Visibility.Visible;
            return;
        }
        var path = await _poster();
        // The status card may have been replaced while the path was being fetched, e.g. by
        // playback starting, and then the poster is not shown.
        if (path is null || !File.Exists(path) || StatusCard.Visibility != Visibility.Visible) return;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;                // 读完就放掉文件，保存那边要能覆盖
            image.UriSource = new Uri(path);
            image.EndInit();
            // Freezing makes the bitmap immutable.
            image.Freeze();
            PosterImage.Source = image;
            PosterImage.Visibility = Visibility.Visible;
        }
        catch (Exception error) when (error is IOException or NotSupportedException or UriFormatException)
        {
            DiagnosticLog.Write("video", $"封面读不出来 {path}：{error.Message}");
        }
    }

    private void OnDownloadOriginal(object sender, RoutedEventArgs e) => _ = DownloadThenPlayAsync();

    /// <summary>下原件，下载中显示进度，下好了按本地文件放。</summary>
    private async Task DownloadThenPlayAsync()
    {
        // Polling, the watchdog and the clock are all stopped first, so none of them can act on
        // the player during the download.
        if (_download is null || _downloading) return;
        _downloading = true;
        _poll?.Cancel();
        _watchdog.Stop();                                                // 下载时间不算打不开的时候
        _clock.Stop();
        ReleasePlayer();
        ShowStatus("正在下载原件…", null, false);
        var progress = new Progress<int>(percent =>
        {
            if (_downloading) StatusText.Text = $"正在下载原件… {percent}%";
        });
        try
        {
            var result = await _download(progress, _life.Token);
            // The flag is cleared before StartLocal, so any progress reports still in flight no
            // longer change the text.
            _downloading = false;
            if (result.Path is { } local)
            {
                // From here on Streaming is false, and Save and Open With use this file directly.
                _path = local;
                PosterImage.Visibility = Visibility.Collapsed;
                StartLocal();
            }
            else
            {
                ShowStatus("下载失败", result.Error ?? "下载失败，请检查网络后再点一次。", download: true);
            }
        }
        catch (OperationCanceledException) { }
        finally { _downloading = false; }
    }

    /// <summary>
    /// The player and control bar are hidden while a status card shows. The download button appears
    /// only if a download function exists. The poster is left alone so ShowPosterAsync can place it
    /// under the card.
    /// </summary>
    private void ShowStatus(string title, string? detail, bool download)
    {
        StatusText.Text = title;
        StatusDetail.Text = detail ?? string.Empty;
        StatusDetail.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
        DownloadOriginalButton.Visibility = download && _download is not null ? Visibility.Visible : Visibility.Collapsed;
        StatusCard.Visibility = Visibility.Visible;
        OpeningText.Visibility = Visibility.Collapsed;
        UnsupportedCard.Visibility = Visibility.Collapsed;
        ControlBar.Visibility = Visibility.Collapsed;
        Player.Visibility = Visibility.Collapsed;
    }

    private void HideStatus()
    {
        StatusCard.Visibility = Visibility.Collapsed;
        PosterImage.Visibility = Visibility.Collapsed;
        UnsupportedCard.Visibility = Visibility.Collapsed;
        // "Opening" stays visible until OnMediaOpened collapses it.
        OpeningText.Visibility = Visibility.Visible;
        ControlBar.Visibility = Visibility.Visible;
        Player.Visibility = Visibility.Visible;
    }

    /// <summary>给「保存 / 另存为 / 打开方式」一个本地文件：本地文件那条路直接有；
    /// 在线播的就下一份原件，报进度，下完留在本机，再保存就不重下。
    /// 取不到就返回 null。</summary>
    private async Task<string?> LocalFileAsync()
    {
        // The order is: the local path, then the cached copy, then a fresh download. A stream that
        // was already downloaded for playback returns through _path.
        if (_path is not null) return _path;
        if (_localCopy is not null) return _localCopy;
        if (_download is null) return null;
        SavedText.Visibility = Visibility.Visible;
        SavedText.Text = "正在下载原件…";
        var progress = new Progress<int>(percent => SavedText.Text = $"正在下载原件… {percent}%");
        try
        {
            var fetched = await _download(progress, _life.Token);
            SavedText.Visibility = Visibility.Collapsed;
            // Only a successful download is cached, so a failed one is tried again on the next
            // save.
            if (fetched.Path is { } local) return _localCopy = local;
            MessageDialog.Notify(this, "下载失败", $"「{_name}」{(fetched.Error ?? "下载失败，请检查网络后再点一次。")}");
            return null;
        }
        catch (OperationCanceledException) { return null; }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // Pausing keeps the last frame on screen. TogglePlay later uses _ended to restart from 0.
        Player.Pause();                                                  // 留在最后一帧
        _ended = true;
        SetPlaying(false);
        SyncProgress();
    }

    private void ShowUnsupported()
    {
        _watchdog.Stop();
        _clock.Stop();
        ReleasePlayer();
        OpeningText.Visibility = Visibility.Collapsed;
        UnsupportedCard.Visibility = Visibility.Visible;
        ControlBar.Visibility = Visibility.Collapsed;
        Player.Visibility = Visibility.Collapsed;
    }

    private void TogglePlay()
    {
        // Play/pause does nothing until media has opened or while the unsupported card is showing.
        if (!_opened || UnsupportedCard.Visibility == Visibility.Visible) return;
        if (_playing)
        {
            Player.Pause();
            SetPlaying(false);
            return;
        }
        if (_ended)
        {
            Player.Position = TimeSpan.Zero;
            _seekTarget = null;
            _ended = false;
        }
        // 在线放的暂停久了链接可能过期：先问一次播放会话再接着放。
        if (Streaming)
        {
            var reply = _play?.Current;
            if (reply is not null && !AttachmentPlay.IsFresh(reply, DateTimeOffset.UtcNow))
            { _ = ResumeStreamAsync(); return; }
        }
        Player.Play();
        SetPlaying(true);
    }

    private void SetPlaying(bool playing)
    {
        _playing = playing;
        PlayGlyphPath.Data = (Geometry)FindResource(playing ? "PauseGlyph" : "PlayGlyph");
        PlayButton.ToolTip = playing ? "暂停 (空格)" : "播放 (空格)";
    }

    /// <summary>时长未知就是 null；拖动 / 点击 / 快捷键都用它钳位。</summary>
    private TimeSpan? Duration => Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : null;

    /// <summary>
    /// Skipped during a drag so the thumb follows the mouse and not the playback position.
    /// </summary>
    private void SyncProgress()
    {
        if (_dragging) return;
        var now = Player.Position;
        if (_seekTarget is { } target)
        {
            // Example: after a seek to 60 s the player may still report 0.2 s, so the bar shows 60
            // s. Once the player reports 59.8 s the difference is under 0.5 s, and the target is
            // dropped.
            if (Math.Abs((now - target).TotalSeconds) < 0.5) _seekTarget = null; else now = target;
        }
        _syncingSeek = true;
        // Min keeps the value within the slider range even if the position overshoots the maximum.
        try { Seek.Value = Math.Min(Seek.Maximum, now.TotalSeconds); } finally { _syncingSeek = false; }
        TimeText.Text = VideoPlayback.FormatProgress(now, Duration);
    }

    /// <summary>
    /// Ignored until media has opened. The target is clamped to the known duration, and the ended
    /// flag is cleared so play continues from the new position and does not restart at 0.
    /// </summary>
    private void SeekTo(TimeSpan target)
    {
        if (!_opened) return;
        var position = VideoPlayback.ClampSeek(target, Duration);
        Player.Position = position;
        _seekTarget = position;
        _ended = false;
        SyncProgress();
    }

    private void OnSeekDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) => _dragging = true;

    private void OnSeekDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _dragging = false;
        // The jump happens only on release, using the slider's final value.
        SeekTo(TimeSpan.FromSeconds(Seek.Value));
    }

    /// <summary>点轨道立刻跳过去；拖的时候同一个事件也在触发，这时只改时间示数，等松手再跳。</summary>
    private void OnSeekChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores writes from SyncProgress and changes made before the window has loaded.
        if (_syncingSeek || !IsLoaded) return;
        if (_dragging) { TimeText.Text = VideoPlayback.FormatProgress(TimeSpan.FromSeconds(e.NewValue), Duration); return; }
        SeekTo(TimeSpan.FromSeconds(e.NewValue));
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Guards against this handler running before the player field is assigned.
        if (Player is null) return;
        Player.Volume = VideoPlayback.ClampVolume(e.NewValue);
        // Moving the slider to any value above 0 turns mute off.
        if (Player.IsMuted && e.NewValue > 0) SetMuted(false);           // 拖起来就是想听
    }

    private void SetMuted(bool muted)
    {
        Player.IsMuted = muted;
        MuteGlyphPath.Data = (Geometry)FindResource(muted ? "MuteGlyph" : "VolumeGlyph");
        MuteButton.ToolTip = muted ? "取消静音" : "静音";
    }

    private void OnToggleMute(object sender, RoutedEventArgs e) => SetMuted(!Player.IsMuted);

    private void OnTogglePlay(object sender, RoutedEventArgs e) => TogglePlay();

    private void OnToggleFullScreen(object sender, RoutedEventArgs e) => SetFullScreen(!_fullScreen);

    private void OnStageDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click toggles full screen; single clicks pass through unhandled.
        if (e.ClickCount != 2) return;
        e.Handled = true;
        SetFullScreen(!_fullScreen);
    }

    /// <summary>全屏是把窗口最大化铺满屏幕；退出全屏再盖回主窗口上。</summary>
    private void SetFullScreen(bool fullScreen)
    {
        if (_fullScreen == fullScreen) return;
        _fullScreen = fullScreen;
        if (fullScreen)
        {
            WindowState = WindowState.Maximized;
            Player.Margin = new Thickness(0);                            // 铺满整个画面
        }
        else
        {
            WindowState = WindowState.Normal;
            Player.Margin = new Thickness(0, 52, 0, 84);
            // Leaving full screen places the window back over the owner, which may have moved in
            // the meantime.
            Cover();
        }
        FullGlyphPath.Data = (Geometry)FindResource(fullScreen ? "ExitFullGlyph" : "EnterFullGlyph");
        FullButton.ToolTip = fullScreen ? "退出全屏 (Esc / F11)" : "全屏 (F11 / 双击画面)";
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+S saves and Ctrl+Shift+S saves as. Any other modifier combination with S is not a
        // shortcut.
        var s = e.Key == Key.S && Keyboard.Modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift);
        if (s)
        {
            e.Handled = true;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) OnSaveAs(sender, e);
            else OnSave(sender, e);
            return;
        }
        // The remaining shortcuts work only with no modifier held.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                if (_fullScreen) SetFullScreen(false); else Close();
                break;
            case Key.Space:
                e.Handled = true;
                TogglePlay();
                break;
            case Key.F11:
                e.Handled = true;
                SetFullScreen(!_fullScreen);
                break;
            case Key.Left:
                e.Handled = true;
                // Steps back or forward 5 s. SeekTo clamps the result, e.g. pressing Left at 3 s
                // clamps the −2 s target.
                SeekTo(Player.Position - TimeSpan.FromSeconds(5));
                break;
            case Key.Right:
                e.Handled = true;
                SeekTo(Player.Position + TimeSpan.FromSeconds(5));
                break;
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // async void：取文件或交接时抛出的异常在这里接住，不让它沉进 Dispatcher 把进程带走。
    private async void OnOpenWith(object sender, RoutedEventArgs e)
    {
        // Catches any failure while getting or handing off the file, so the async void handler
        // always ends in a message to the user.
        try
        {
            // 带着路径跑 OpenAs_RunDLL，弹出系统的「打开方式」对话框。
            if (await LocalFileAsync() is not { } source) return;
            // 用不着等它退出，句柄当场放掉。
            var local = DownloadsFolder.Handoff(source, _name);
            try
            {
                // The process is disposed immediately; nothing waits for the dialog to close.
                using var proc = Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + local)
                { UseShellExecute = false });
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException)
            {
                DiagnosticLog.Write("video", $"打开方式 {source} 失败：{error.Message}");
                MessageDialog.Notify(this, "无法打开", $"没能弹出「打开方式」。文件已经下到本机：{local}");
            }
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("video", $"下载视频 {_name} 失败：{error.Message}");
            MessageDialog.Notify(this, "无法打开", $"没能取到文件。请检查网络后再试一次，或者用浏览器下载。（{error.Message}）");
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // _saving is shared with OnSaveAs, so only one save runs at a time. The finally block
        // restores the button even on early returns.
        if (_saving) return;
        _saving = true;
        SaveButton.IsEnabled = false;
        SaveButton.Content = "正在保存…";
        try
        {
            // 保存落到「下载」文件夹，要挑位置就用「另存为…」。
            if (await LocalFileAsync() is not { } source) return;
            if (await VideoSave.ToDownloadsAsync(source, _name) is not { } target) // 保存失败返回 null，提示一句。
            {
                MessageDialog.Notify(this, "保存失败", "没能保存到「下载」文件夹，可以点「另存为…」自己挑个位置。");
                return;
            }
            ShowSaved(target);
        }
        finally
        {
            _saving = false;
            SaveButton.IsEnabled = true;
            SaveButton.Content = "保存";
        }
    }

    private async void OnSaveAs(object sender, RoutedEventArgs e)
    {
        // Same guard as OnSave, so a save-as cannot start while a save is still downloading or
        // copying.
        if (_saving) return;
        _saving = true;
        SaveAsButton.IsEnabled = false;
        try
        {
            if (await LocalFileAsync() is not { } source) return;
            // 显式「另存为」的成功结果也要让用户看到。
            if (await VideoSave.SaveAsAsync(this, source, _name, "另存视频", false) is { } target)
                ShowSaved(target);
        }
        finally
        {
            _saving = false;
            SaveAsButton.IsEnabled = true;
        }
    }

    private void OnReveal(object sender, RoutedEventArgs e)
    {
        if (_savedPath is { } path) VideoSave.Reveal(path);
    }

    /// <summary>保存结果单独显示，不混进状态卡；落在「下载」文件夹的给一句提示。</summary>
    private void ShowSaved(string target)
    {
        _savedPath = target;
        // Paths with a folder segment matching the downloads folder name get the longer hint; any
        // other target just shows "已保存".
        SavedText.Text = target.Contains($"\\{DownloadHandoff.FolderName}\\", StringComparison.OrdinalIgnoreCase) ? VideoSave.SavedHint(target) : "已保存";
        SavedText.ToolTip = target;
        SavedText.Visibility = Visibility.Visible;
        RevealButton.Visibility = Visibility.Visible;
    }

    /// <summary>放开占着文件的句柄。WPF 的 MediaElement 不会自己 Close。</summary>
    private void ReleasePlayer()
    {
        // Stop, Close and a null Source together release the file or stream the player holds.
        try { Player.Stop(); Player.Close(); Player.Source = null; }
        catch (InvalidOperationException error) { DiagnosticLog.Write("video", "释放播放器出错：" + error.Message); }
        // The flags are cleared so toggling and seeking stay blocked until the next open.
        _opened = false;
        _playing = false;
    }

    private void Release()
    {
        // Called from Closed. The flag makes any repeated call do nothing.
        if (_released) return;
        _released = true;
        _clock.Stop();
        _watchdog.Stop();
        ReleasePlayer();
    }

    // 盖住主窗口，跟着它移动、缩放、最小化。
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window is positioned over the owner first; the handlers added next keep it there
        // afterwards.
        Cover();
        // These three subscriptions must match the removals in Detach, or the owner would keep a
        // reference to the closed window.
        if (Owner is { } owner)
        {
            owner.LocationChanged += OnOwnerMoved;
            owner.SizeChanged += OnOwnerMoved;
            owner.StateChanged += OnOwnerStateChanged;
        }
    }

    private void Detach()
    {
        if (Owner is { } owner)
        {
            owner.LocationChanged -= OnOwnerMoved;
            owner.SizeChanged -= OnOwnerMoved;
            owner.StateChanged -= OnOwnerStateChanged;
        }
    }

    private void OnOwnerMoved(object? sender, EventArgs e)
    {
        // Owner moves are ignored while in full screen, so the maximized window stays in place.
        if (!_fullScreen) Cover();                                   // 全屏就是自己铺满屏幕的，不跟着主窗口跑
    }

    /// <summary>主窗口最小化了就关掉，别让盖在上面的窗口悬在屏幕上。</summary>
    private void OnOwnerStateChanged(object? sender, EventArgs e)
    {
        // Closing here runs the Closed handler, which releases the player and detaches these
        // handlers.
        if (Owner?.WindowState == WindowState.Minimized) Close();
        else OnOwnerMoved(sender, e);
    }

    private void Cover()
    {
        // The same bounds rule as the image viewer is used, so both overlays cover the owner the
        // same way.
        var bounds = ImageViewerWindow.CoverBounds(Owner);
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
    }
}
