/*
 * Wraps one chat attachment (an image, a video or a plain file) for the message view. The
 * constructor copies display facts from the ChatAttachment, builds every command, and tries to
 * bind a local path. That path comes from the item itself or, for videos, from AttachmentFetcher's
 * cache once the cache is bound. BeginLoad starts background work: image thumbnails are fetched
 * and decoded off the UI thread, and video posters are fetched from the server or probed from the
 * local file, with results marshalled back through the application dispatcher. Open and the Run*
 * helpers share one _opening flag, so only one action runs at a time. If a local file's header
 * shows it is not a video, the item is demoted to a plain file.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Services;
using EllaRa.Core.Storage;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 消息里的一个附件：图片、视频或普通文件。
/// </summary>
/// <param name="item">从消息解析出来的附件描述。</param>
public sealed partial class AttachmentItem : Observable
{
    /// <summary>
    /// Decode scales images wider than this many pixels down to this width; narrower images keep
    /// their size.
    /// </summary>
    private const int ThumbnailWidth = 960;

    /// <summary>贴在消息里的宽度。</summary>
    public const double DisplayWidth = 480d;

    /// <summary>
    /// Source description of the attachment; when IsStub is set on it, every command and the image
    /// load are disabled.
    /// </summary>
    private readonly ChatAttachment _item;
    private ImageSource? _thumbnail;
    private ImageSource? _poster;
    /// <summary>
    /// Thumbnail load guards. _loading is set while the load runs. _failed stays set after a fetch
    /// or decode failure, so later BeginLoad calls do not try again.
    /// </summary>
    private bool _loading;
    private bool _failed;
    /// <summary>
    /// Same pair of guards for the poster or first frame, kept apart so a thumbnail failure does
    /// not block the poster.
    /// </summary>
    private bool _posterLoading;
    private bool _posterFailed;
    /// <summary>
    /// Shared by Open and every Run* helper, so a second click while one action is fetching is
    /// ignored. Each async body clears it in finally.
    /// </summary>
    private bool _opening;
    private string? _hint;
    private string? _failure;
    private string? _durationLabel;
    /// <summary>
    /// Width requested from VideoProbe for first frames probed from the local file; it equals
    /// DisplayWidth.
    /// </summary>
    private const int LocalPosterWidth = 480;

    /// <summary>
    /// 按本地文件路径缓存已发视频的首帧和时长。
    /// <para>键不区分大小写：Windows 路径不分大小写。</para>
    /// </summary>
    private static readonly Dictionary<string, (ImageSource? Poster, TimeSpan? Duration)> LocalPosters =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>下载进度的上报对象，同一时刻只报给一个。</summary>
    private sealed class DownloadProgress : IProgress<int>
    {
        /// <summary>所属的附件。</summary>
        private readonly AttachmentItem _owner;
        /// <summary>
        /// Stays 0 until Finish is called. It is read and written with Volatile so that a Finish on
        /// one thread is seen by a Report on another.
        /// </summary>
        private int _finished;

        public DownloadProgress(AttachmentItem owner) => _owner = owner;

        /// <summary>下载结束后的迟到回调要丢掉。</summary>
        public bool IsFinished => Volatile.Read(ref _finished) == 1;

        /// <summary>下载结束，之后迟到的进度就不再报了。</summary>
        public void Finish() => Volatile.Write(ref _finished, 1);

        /// <summary>
        /// Turns a percentage into hint text; for example, 42 becomes 正在下载… 42%. Passing this lets
        /// Report check IsFinished again after it hops to the UI thread.
        /// </summary>
        public void Report(int value)
        {
            if (!IsFinished)
            {
                _owner.Report($"正在下载… {value}%", this);
            }
        }
    }

    /// <summary>
    /// 视频首帧/海报、图片解码都可能失败。图片会落回图标，视频不会落回静态远端图。
    /// </summary>
    public AttachmentItem(ChatAttachment item)
    {
        _item = item;
        Name = item.Name;
        // ByteCount of 0 or less yields an empty label, so the card shows no size rather than a
        // zero.
        SizeLabel = item.ByteCount > 0 ? item.SizeLabel : string.Empty;
        IsImage = item.IsImage;
        IsVideo = item.IsVideo;
        KindLabel = item.KindLabel;
        (NameStem, NameExtension) = FileCardName.Split(item.Name);
        IsArchive = FileCardName.IsArchive(item.Name);
        _durationLabel = item.DurationLabel;
        // Fields are assigned directly here, so no change notifications are raised during
        // construction.
        _hint = HintFor(item, item.IsVideo, _durationLabel);
        Icon = IconFor(item, item.IsVideo);
        // Every command's can-execute check excludes stubs. Image, video and file commands also
        // require the matching kind, and because the lambdas read IsVideo and IsPlainFile each
        // time they run, a later demotion changes which commands apply.
        OpenCommand = new RelayCommand(Open, () => !_item.IsStub);
        CopyImageCommand = new RelayCommand(() => RunImage(ImageFiles.CopyFile), () => IsImage && !_item.IsStub);
        SaveImageCommand = new RelayCommand(() => RunImage(path =>
        {
            ImageFiles.SaveCopy(Application.Current?.MainWindow, path, Name);
        }), () => IsImage && !_item.IsStub);
        // Save to Downloads. A non-null result flashes the hint built by VideoSave.SavedHint. Null
        // means the copy failed, and a dialog points the user to Save As.
        SaveVideoCommand = new RelayCommand(() => RunVideo(async path =>
        {
            var saved = await VideoSave.ToDownloadsAsync(path, Name);
            if (saved is not null)
            {
                FlashHint(VideoSave.SavedHint(saved));
                return;
            }

            MessageDialog.Notify(Application.Current?.MainWindow, "保存失败", "没能保存到「下载」文件夹，可以右键「另存为…」自己挑个位置。");
        }), () => IsVideo && !_item.IsStub);
        SaveVideoAsCommand = new RelayCommand(() => RunVideo(async path =>
        {
            var saved = await VideoSave.SaveAsAsync(Application.Current?.MainWindow, path, Name, "另存视频", false);
            if (saved is not null)
            {
                FlashHint("已保存");
            }
        }), () => IsVideo && !_item.IsStub);
        // Tries to copy into Downloads first; if that copy fails, the cached path itself is
        // revealed instead.
        RevealVideoCommand = new RelayCommand(() => RunVideo(async path =>
        {
            var downloaded = await VideoSave.ToDownloadsAsync(path, Name);
            VideoSave.Reveal(downloaded ?? path);
        }), () => IsVideo && !_item.IsStub);
        SaveFileAsCommand = new RelayCommand(() => RunFile(async path =>
        {
            var saved = await VideoSave.SaveAsAsync(Application.Current?.MainWindow, path, Name, "另存为", true);
            if (saved is not null)
            {
                FlashHint("已保存");
            }
        }), () => IsPlainFile && !_item.IsStub);
        // Unlike the video variant, a plain file without a Downloads copy is not revealed in
        // place; the user gets an explanatory dialog instead.
        RevealFileCommand = new RelayCommand(() => RunFile(async path =>
        {
            var downloaded = await VideoSave.ToDownloadsAsync(path, Name);
            if (downloaded is not null)
            {
                VideoSave.Reveal(downloaded);
                return;
            }

            MessageDialog.Notify(Application.Current?.MainWindow, "没能在文件夹中显示",
                $"「{Name}」没能放进「下载\\{DownloadHandoff.FolderName}」文件夹（下载文件夹找不到或没有写入权限）。可以点「另存为…」自己挑个位置。");
        }), () => IsPlainFile && !_item.IsStub);
        EditImageCommand = new RelayCommand(() => RunImage(path =>
        {
            ImageAnnotatorWindow.EditAndCopy(Application.Current?.MainWindow, path, null);
        }), () => IsImage && !_item.IsStub);

        // A path on the item that exists on disk wins, and the cache lookup is skipped. Videos
        // without one ask the cache. Images get their path later from LoadAsync.
        var localPath = item.Path;
        if (localPath is not null && localPath.Length > 0 && File.Exists(localPath))
        {
            LocalPath = localPath;
            DemoteFakeVideo(localPath);
            return;
        }

        if (IsVideo)
        {
            RecallDownloadedVideo();
        }
    }

    /// <summary>
    /// 视频先问缓存里有没有已下载的副本；缓存后端还没就绪就等它就绪再问。
    /// </summary>
    private void RecallDownloadedVideo()
    {
        // The cache may already hold a downloaded copy; its header is checked just like a path
        // that came with the item.
        var cached = AttachmentFetcher.Cached(_item);
        if (cached is not null)
        {
            LocalPath = cached;
            DemoteFakeVideo(cached);
            return;
        }

        // If the cache is not bound yet, subscribe once; OnCacheBound unsubscribes itself. If it
        // is bound but had no copy, LocalPath stays null until a download sets it.
        if (!AttachmentFetcher.IsBound)
        {
            AttachmentFetcher.Bound += OnCacheBound;
        }
    }

    /// <summary>
    /// 缓存后端到了：回去问一次路径。
    /// </summary>
    private void OnCacheBound()
    {
        // Checks IsVideo and LocalPath again, because a demotion or a download may have happened
        // between subscribing and the event.
        void Recall()
        {
            if (!IsVideo || LocalPath is not null)
            {
                return;
            }

            var cached = AttachmentFetcher.Cached(_item);
            if (cached is not null)
            {
                LocalPath = cached;
                DemoteFakeVideo(cached);
            }
        }

        // Unsubscribe first. Otherwise the static event keeps a reference to this item and would
        // call it on every later Bound.
        AttachmentFetcher.Bound -= OnCacheBound;
        var dispatcher = Application.Current?.Dispatcher;
        // Bound may arrive on any thread, but property changes belong on the UI thread. Recall
        // runs inline only when already on that thread or when there is no application.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Recall();
            return;
        }

        _ = dispatcher.InvokeAsync(Recall);
    }

    /// <summary>
    /// 标成视频的附件，文件头读出来确实不是视频时，改按普通文件处理。
    /// 返回是否做了调整。
    /// </summary>
    private bool DemoteFakeVideo(string path)
    {
        if (!IsVideo || ChatMedia.FileLooksLikeVideo(path) != false)
        {
            // null = 读不到文件：不是视频能证实的事。只有「读到了、确实不是视频」才改。
            return false;
        }

        // Rewrites every derived display field as if the item had arrived as a plain file. Each
        // one is then raised so bindings refresh; IsPlainFile and HasDuration are computed, so
        // they need explicit notices too.
        IsVideo = false;
        _durationLabel = null;
        _hint = HintFor(_item, video: false, duration: null);
        Icon = IconFor(_item, video: false);
        KindLabel = "文件";
        Raise(nameof(IsVideo));
        Raise(nameof(IsPlainFile));
        Raise(nameof(HasDuration));
        Raise(nameof(DurationLabel));
        Raise(nameof(Hint));
        Raise(nameof(Icon));
        Raise(nameof(KindLabel));
        DiagnosticLog.Write("video", $"「{Name}」文件头不是视频，按普通文件处理");
        return true;
    }

    /// <summary>
    /// 展示用的文件名。
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// 大小文字，服务端没报大小（0）就说不上，置空。
    /// </summary>
    public string SizeLabel { get; }

    /// <summary>
    /// 是不是图片，而不是一个普通文件，控制贴不贴缩略图。
    /// </summary>
    public bool IsImage { get; }

    /// <summary>
    /// 是不是视频，决定 <see cref="OpenCommand"/> 走播放器。
    /// </summary>
    public bool IsVideo { get; private set; }

    /// <summary>
    /// 类型小标：视频显示「视频」、图片显示「图片」、其他附件显示「文件」。
    /// </summary>
    public string KindLabel { get; private set; }

    /// <summary>
    /// 既不是图片也不是视频的普通文件。
    /// </summary>
    public bool IsPlainFile => !IsImage && !IsVideo;

    /// <summary>
    /// 文件名拆成主名与扩展名两段。
    /// </summary>
    public string NameStem { get; }

    /// <summary>
    /// Extension part returned by FileCardName.Split, paired with NameStem.
    /// </summary>
    public string NameExtension { get; }

    /// <summary>
    /// 压缩包：卡片标题里主名加粗、扩展名贴在后面。
    /// </summary>
    public bool IsArchive { get; }

    /// <summary>
    /// 文字说明；失败时就被 <see cref="HasFailure"/> 盖掉。
    /// </summary>
    public string? Hint
    {
        get => _hint;
        private set => Set(ref _hint, value);
    }

    /// <summary>
    /// 上一次打开失败的人话，下一次再试时被清掉，而不是让用户永远看到一条过期的错误。
    /// </summary>
    public string? Failure
    {
        get => _failure;
        private set
        {
            // HasFailure is computed from _failure, so it is raised whenever Set reports an actual
            // change.
            if (Set(ref _failure, value))
            {
                Raise(nameof(HasFailure));
            }
        }
    }

    /// <summary>
    /// 有真正的失败原因、不是只有「点击播放」的提示。
    /// </summary>
    public bool HasFailure => !string.IsNullOrEmpty(_failure);

    /// <summary>
    /// 文件名前的图标字符。
    /// </summary>
    public string Icon { get; private set; }

    /// <summary>
    /// 点击打开附件。
    /// </summary>
    public RelayCommand OpenCommand { get; }
    public RelayCommand CopyImageCommand { get; }
    public RelayCommand SaveImageCommand { get; }
    public RelayCommand EditImageCommand { get; }
    public RelayCommand SaveVideoCommand { get; }
    public RelayCommand SaveVideoAsCommand { get; }
    public RelayCommand RevealVideoCommand { get; }
    public RelayCommand SaveFileAsCommand { get; }
    public RelayCommand RevealFileCommand { get; }

    /// <summary>
    /// 已经下到本机的路径，没下据读到之前是 null。
    /// </summary>
    public string? LocalPath { get; private set; }

    /// <summary>
    /// 图片从「还没下载」到「解码好了」这条路走下来。
    /// </summary>
    public event Action? ThumbnailArrived;

    /// <summary>
    /// 解码后的缩略图，没解开就是 null（收据卡或显示那台机器读不到文件）。
    /// </summary>
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set
        {
            // Three computed properties depend on _thumbnail, so each is raised before
            // ThumbnailArrived is invoked. The event fires on whichever thread assigned the
            // property.
            if (Set(ref _thumbnail, value))
            {
                Raise(nameof(HasThumbnail));
                Raise(nameof(ShowsCard));
                Raise(nameof(ShowsImage));
                ThumbnailArrived?.Invoke();
            }
        }
    }

    /// <summary>
    /// 有缩略图就不再显示下载说明。
    /// </summary>
    public bool HasThumbnail => _thumbnail is not null;

    /// <summary>
    /// 视频的海报或首帧，没有就是 null。
    /// </summary>
    public ImageSource? Poster
    {
        get => _poster;
        private set
        {
            // A poster affects HasPoster and ShowsCard but not ShowsImage, which tracks only the
            // thumbnail.
            if (Set(ref _poster, value))
            {
                Raise(nameof(HasPoster));
                Raise(nameof(ShowsCard));
            }
        }
    }

    /// <summary>
    /// 有视频首帧就不显示静态图标卡片，显示视频气泡。
    /// </summary>
    public bool HasPoster => _poster is not null;

    /// <summary>
    /// 视频时长字符串，读不到就不显示脚注上的时长。
    /// </summary>
    public string? DurationLabel
    {
        get => _durationLabel;
        private set
        {
            // A new duration rebuilds Hint. For example, for a video, duration 0:42 with size 12
            // MB gives 0:42 · 12 MB · 点击播放.
            if (Set(ref _durationLabel, value))
            {
                Raise(nameof(HasDuration));
                Hint = HintFor(_item, IsVideo, value);
            }
        }
    }

    /// <summary>
    /// 只有视频且读出了时长才为真。
    /// </summary>
    public bool HasDuration => IsVideo && _durationLabel is not null;

    /// <summary>
    /// 收据卡：视频已有首帧时由大图气泡承担，不再叠一张下载图标卡片。
    /// </summary>
    public bool ShowsCard => _thumbnail is null && _poster is null;

    /// <summary>
    /// 图片：只有真正解码好了才算正文，解码中或失败都落回收据卡，不能留一个 NaN×NaN 的空框。
    /// </summary>
    public bool ShowsImage => _thumbnail is not null;

    /// <summary>
    /// 在线程池读那一下，快或慢对 UI 都没有意义，别占着 UI 线程等本地磁盘。
    /// </summary>
    public void BeginLoad()
    {
        // Poster work is started for every item first. The checks that follow gate only the image
        // thumbnail, so repeated calls start nothing new while a load runs, after it succeeds, or
        // after it fails.
        BeginPosterLoad();
        if (!IsImage || _loading || _failed || _thumbnail is not null || _item.IsStub)
        {
            return;
        }

        // Set before the fire-and-forget task starts, so a second BeginLoad during its awaits
        // returns early; LoadAsync clears it in finally.
        _loading = true;
        _ = LoadAsync();
    }

    private void BeginPosterLoad()
    {
        // 服务端没给海报的视频，本机有文件就自己探首帧。
        if (!_item.HasPoster && IsVideo && LocalPath is { } localPath)
        {
            if (!_posterLoading && !_posterFailed && _poster is null)
            {
                _posterLoading = true;
                _ = LoadLocalPosterAsync(localPath);
            }
            // Returns even when a probe is already running or has failed; without a server poster
            // there is nothing else to try.
            return;
        }

        // Server poster path: skipped when the server gave none, or when one is already loading,
        // has failed or is set.
        if (!_item.HasPoster || _posterLoading || _posterFailed || _poster is not null)
        {
            return;
        }

        _posterLoading = true;
        _ = LoadPosterAsync();
    }

    private async Task LoadLocalPosterAsync(string path)
    {
        try
        {
            // Keyed by path, case-insensitively, so another item showing the same file reuses its
            // frame and duration. A result with a null frame is cached too, so that file is not
            // probed again.
            if (!LocalPosters.TryGetValue(path, out var cached))
            {
                // Awaited without ConfigureAwait(false), so the rest resumes on the captured
                // context (the UI thread when BeginLoad was called there). That is what lets
                // DurationLabel and Poster be assigned directly.
                var probed = await VideoProbe.ProbeAsync(path, LocalPosterWidth);
                cached = (probed.Frame, probed.Duration);
                LocalPosters[path] = cached;
            }

            // Fills in the duration only when the item brought none; a null label from
            // VideoDuration leaves it unset.
            if (DurationLabel is null
                && VideoDuration.Label(cached.Duration) is { } duration)
            {
                DurationLabel = duration;
            }

            // A missing frame marks only the poster as failed; a duration found by the same probe
            // has already been applied.
            if (cached.Poster is not { } image)
            {
                _posterFailed = true;
                return;
            }

            Poster = image;
        }
        catch (Exception exception)
        {
            _posterFailed = true;
            DiagnosticLog.Write("video", $"已发视频首帧失败：{exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            _posterLoading = false;
        }
    }

    private async Task LoadPosterAsync()
    {
        try
        {
            // With ConfigureAwait(false) the rest may continue on a pool thread, which is why
            // Poster is assigned through the dispatcher below.
            if (await AttachmentFetcher.PosterAsync(_item).ConfigureAwait(false) is not { } path)
            {
                // 海报取不到就保持图标占位。
                _posterFailed = true;
                return;
            }

            // Decoding runs on a pool thread. The frame comes back frozen, which is what allows it
            // to be handed to the UI thread.
            var image = await Task.Run(() => Decode(path)).ConfigureAwait(false);
            if (image is null)
            {
                // A failed decode keeps the icon placeholder, and _posterFailed stops later
                // BeginLoad calls from fetching again.
                _posterFailed = true;
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                Poster = image;
                return;
            }

            await dispatcher.InvokeAsync(() => Poster = image);
        }
        finally
        {
            _posterLoading = false;
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            if (await AttachmentFetcher.LocalCopyAsync(_item).ConfigureAwait(false) is not { } path)
            {
                _failed = true;
                return;
            }

            // Recorded before decoding, so the open and save commands can reuse the file even when
            // it turns out not to be a decodable image.
            LocalPath = path;
            var image = await Task.Run(() => Decode(path)).ConfigureAwait(false);
            if (image is null)
            {
                _failed = true;
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                Thumbnail = image;
                return;
            }

            await dispatcher.InvokeAsync(() => Thumbnail = image);
        }
        finally
        {
            _loading = false;
        }
    }

    private static ImageSource? Decode(string path)
    {
        try
        {
            using var stream = LocalFile.OpenRead(path);
            // OnLoad reads all pixels before the stream is disposed at the end of the using scope.
            // IgnoreColorProfile skips embedded colour profiles.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
            {
                return null;
            }

            BitmapSource frame = decoder.Frames[0];
            // For example, a 3840-pixel-wide photo gives scale 960 / 3840 = 0.25 and becomes 960
            // wide, while a 600-pixel one is left as is. Height uses the same factor, so the
            // aspect ratio is kept.
            if (frame.PixelWidth > ThumbnailWidth && frame.PixelWidth > 0)
            {
                var scale = ThumbnailWidth / (double)frame.PixelWidth;
                frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            }

            // Freezing makes the bitmap usable from the UI thread even though it was built on a
            // pool thread.
            frame.Freeze();
            return frame;
        }
        catch (Exception exception) when (exception is IOException or UriFormatException or NotSupportedException
            or ArgumentException or FileFormatException or OutOfMemoryException or InvalidOperationException)
        {
            // The listed I/O and decode failures become null, which callers treat as failed; other
            // exception types propagate.
            return null;
        }
    }

    /// <summary>
    /// Each Run* helper refuses the call when another action is running, when the item is a stub,
    /// or when the kind does not match. Otherwise it sets _opening and leaves clearing it to the
    /// async body.
    /// </summary>
    private void RunImage(Action<string> action)
    {
        if (_opening || !IsImage || _item.IsStub)
        {
            return;
        }

        _opening = true;
        _ = RunImageAsync(action);
    }

    private void RunVideo(Func<string, Task> action)
    {
        if (_opening || !IsVideo || _item.IsStub)
        {
            return;
        }

        _opening = true;
        _ = RunVideoAsync(action);
    }

    private void RunFile(Func<string, Task> action)
    {
        if (_opening || !IsPlainFile || _item.IsStub)
        {
            return;
        }

        _opening = true;
        // Plain files reuse RunVideoAsync because both take an async action on the local path;
        // only the guard differs.
        _ = RunVideoAsync(action);
    }

    /// <summary>
    /// 先把附件取到本机，再在 UI 线程上跑给定的动作。
    /// </summary>
    private async Task RunVideoAsync(Func<string, Task> action)
    {
        try
        {
            // A null result means EnsureLocalAsync has already recorded the failure and told the
            // user, so there is nothing left to do.
            if (await EnsureLocalAsync().ConfigureAwait(false) is not { } path)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                await action(path);
                return;
            }

            // InvokeAsync with an async lambda yields an operation wrapping a Task. Unwrap waits
            // for the action itself, so _opening is cleared only after the dialog or copy has
            // finished.
            await dispatcher.InvokeAsync(() => action(path)).Task.Unwrap();
        }
        finally
        {
            _opening = false;
        }
    }

    /// <summary>
    /// 临时把说明换成一句结果，几秒后恢复。
    /// </summary>
    private void FlashHint(string text)
    {
        Report(text);
        // After four seconds Hint returns to the normal duration, size and action line. The
        // continuation runs on the pool, and Report marshals the change back to the UI thread.
        _ = Task.Delay(TimeSpan.FromSeconds(4)).ContinueWith(_ => Report(HintFor(_item, IsVideo, DurationLabel)), TaskScheduler.Default);
    }

    private async Task RunImageAsync(Action<string> action)
    {
        try
        {
            if (await EnsureLocalAsync().ConfigureAwait(false) is not { } path)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action(path);
                return;
            }

            // InvokeAsync is awaited, so _opening stays set until the synchronous action has
            // returned on the UI thread.
            await dispatcher.InvokeAsync(() => action(path));
        }
        finally
        {
            _opening = false;
        }
    }

    /// <summary>
    /// 所在消息的全部附件，图片查看器用来在同一条消息的图片之间切换。
    /// </summary>
    public Func<IReadOnlyList<AttachmentItem>>? Siblings { get; set; }

    /// <summary>
    /// 不声不响地把附件取到本机：能取就取，取不到返回 null，什么也不提示。
    /// </summary>
    public async Task<string?> ResolveQuietlyAsync()
    {
        // Same order as EnsureLocalAsync, but with no hint, no Failure and no dialog. An existing
        // local file wins, stubs give null, and otherwise there is one fetch without progress.
        var local = LocalPath;
        if (local is not null && local.Length > 0 && File.Exists(local))
        {
            return local;
        }
        if (_item.IsStub)
        {
            return null;
        }

        var fetch = await AttachmentFetcher.FetchAsync(_item).ConfigureAwait(false);
        if (fetch.Path is { } path)
        {
            // Only a successful fetch overwrites LocalPath; a failed one leaves the previous value
            // in place.
            LocalPath = path;
        }

        return fetch.Path;
    }

    /// <summary>
    /// 本机已有就直接用，没有就下载；下载失败时提示原因。
    /// </summary>
    private async Task<string?> EnsureLocalAsync()
    {
        var local = LocalPath;
        // A LocalPath whose file has since been deleted falls through to a fresh download.
        if (local is not null && local.Length > 0 && File.Exists(local))
        {
            return local;
        }

        // A fresh reporter for each download. Finish is called right after the fetch returns, so
        // late progress callbacks cannot overwrite the restored hint.
        var progress = new DownloadProgress(this);
        Report("正在下载…");
        // Clears an earlier failure before retrying, so the old message does not linger during the
        // new attempt.
        Failure = null;
        var result = await AttachmentFetcher.FetchAsync(_item, progress).ConfigureAwait(false);
        progress.Finish();
        Report(HintFor(_item, IsVideo, DurationLabel));
        if (result.Path is { } path)
        {
            LocalPath = path;
            return path;
        }

        // Without a specific error from the fetcher, a generic message asking the user to check
        // the network is used.
        var message = result.Error ?? "下载失败，请检查网络后再点一次。";
        var dispatcher = Application.Current?.Dispatcher;
        // Failure and the dialog are set on the UI thread. Without a dispatcher there is no
        // application to show a dialog in, so only Failure is recorded.
        if (dispatcher is not null)
        {
            await dispatcher.InvokeAsync(() =>
            {
                Failure = message;
                Tell(result, IsImage ? "无法打开图片" : IsVideo ? "无法保存视频" : "附件没取下来", message);
            });
        }
        else
        {
            Failure = message;
        }
        return null;
    }

    /// <summary>
    /// 附件因登录失效取不到、用户选了「重新登录」时触发。
    /// </summary>
    public static event Action? SignInRequested;

    /// <summary>
    /// 取附件失败时提示：登录失效就问要不要重新登录，其他情况只报原因。
    /// </summary>
    private void Tell(AttachmentFetch result, string title, string message)
    {
        var owner = Application.Current?.MainWindow;
        // Only results flagged NeedsSignIn offer to sign in again; everything else gets a plain
        // notice with the file name prefixed.
        if (!result.NeedsSignIn)
        {
            MessageDialog.Notify(owner, title, $"「{Name}」{message}");
            return;
        }

        if (MessageDialog.Confirm(owner, "登录已失效", $"「{Name}」打不开：{message}。",
            "重新登录", "稍后", false))
        {
            // A static event, so one listener handles sign-in for every attachment; nothing
            // happens when none is subscribed.
            SignInRequested?.Invoke();
        }
    }

    /// <summary>
    /// 打开放到异步任务里跑；同步异常不能穿过 ICommand 边界，否则缩略图点击会变成无反馈失败。
    /// </summary>
    private void Open()
    {
        if (_opening)
        {
            return;
        }

        // Set synchronously, before any await, so a double click starts only one OpenAsync.
        _opening = true;
        _ = OpenAsync();
    }

    private async Task OpenAsync()
    {
        // The dispatcher is read on the calling thread before any await and handed on, because
        // later code resumes on pool threads.
        var dispatcher = Application.Current?.Dispatcher;
        try
        {
            await FetchAndOpenAsync(dispatcher).ConfigureAwait(false);
        }
        finally
        {
            _opening = false;
        }
    }

    /// <summary>
    /// 先试在线播放：可播就直接起播放器并返回 true，不可播就返回 false，由调用方改为下载后播放。
    /// </summary>
    private async Task<bool> TryStreamAsync(PlaySession play, Dispatcher dispatcher)
    {
        Report("正在打开…");
        Failure = null;
        PlayReply reply;
        try
        {
            // Only IOException and InvalidOperationException become a Failed reply, with the
            // exception type name as the reason; other exceptions propagate.
            reply = await play.RequestAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            reply = PlayReply.Of(PlayState.Failed, exception.GetType().Name);
        }

        // The normal hint is restored whether or not streaming turns out to be possible.
        Report(HintFor(_item, IsVideo, DurationLabel));
        // Ready and Transcoding both count as playable; any other state sends the caller to
        // download before playing.
        if (reply.State is not (PlayState.Ready or PlayState.Transcoding))
        {
            DiagnosticLog.Write("video", $"{Name} 在线播放不可用（{reply.State} {reply.Reason}），改为下载后播放");
            return false;
        }

        // accept_hevc is logged as 1 when AcceptHevc is true or null, and as 0 only when it is
        // explicitly false.
        DiagnosticLog.Write("video", $"{Name} 在线播放 {reply.State} variant={reply.Variant} accept_hevc={(play.AcceptHevc != false ? 1 : 0)}");
        await dispatcher.InvokeAsync(() =>
        {
            OpenToolTips.Close();
            // The player receives this item's download and poster delegates, so a download started
            // from the player also records LocalPath here.
            var player = new VideoPlayerWindow(Name, play, reply, DownloadOriginalAsync, PosterQuietlyAsync);
            // The player is owned by the main window only when that window is visible; otherwise
            // it opens without an owner.
            if (Application.Current?.MainWindow is { IsVisible: true } owner)
            {
                player.Owner = owner;
            }

            player.Show();
            player.Activate();
        });
        return true;
    }

    /// <summary>
    /// 播放器要原文件时下载，下好了就记下本地路径。
    /// </summary>
    private async Task<AttachmentFetch> DownloadOriginalAsync(IProgress<int> progress, CancellationToken cancellationToken)
    {
        // The player's cancellation token and progress are passed straight through. The fetch
        // result is returned unchanged so the player can present its own error.
        var fetch = await AttachmentFetcher.FetchAsync(_item, progress, cancellationToken).ConfigureAwait(false);
        if (fetch.Path is { } path)
        {
            LocalPath = path;
        }

        return fetch;
    }

    /// <summary>
    /// 取海报，出错就返回 null，不提示。
    /// </summary>
    private async Task<string?> PosterQuietlyAsync()
    {
        try
        {
            // The listed exception types are turned into null; any other exception still reaches
            // the caller.
            return await AttachmentFetcher.PosterAsync(_item).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// 把说明换成给定文字，可从任意线程调用。
    /// </summary>
    private void Report(string text, DownloadProgress? still = null)
    {
        // On the UI thread, or with no application, Hint is set at once and still is ignored. From
        // other threads the update is queued and not awaited.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Hint = text;
            return;
        }

        _ = dispatcher.InvokeAsync(() =>
        {
            // 只有「还在下载」时进度才能把说明盖掉：迟到的进度不能把「已存到下载」盖掉。
            if (still is null || !still.IsFinished)
            {
                Hint = text;
            }
        });
    }

    /// <summary>
    /// 大小和类型拼成一行，没有真实大小（服务端没报）就不在卡片上捏造一个。
    /// </summary>
    private static string HintFor(ChatAttachment item, bool video, string? duration)
    {
        // Null or empty parts are dropped before joining. For example, a non-video with ByteCount
        // 0 gives an empty string, and a 3 MB video with no duration gives 3 MB · 点击播放.
        var size = item.ByteCount > 0 ? item.SizeLabel : string.Empty;
        var action = video ? "点击播放" : string.Empty;
        // 视频没读到时长也照旧显示大小和「点击播放」——空时长不压掉整行。
        var parts = new[] { video ? duration : null, size, action }.Where(part => !string.IsNullOrEmpty(part));
        return string.Join(" · ", parts);
    }

    private static string IconFor(ChatAttachment item, bool video)
    {
        // The image flag comes first. The video check uses the current flag, so a demoted video
        // falls through to the extension table, and unknown extensions get the fallback character.
        if (item.IsImage)
        {
            return "🖼";
        }

        if (video)
        {
            return "🎬";
        }

        return ChatMedia.ExtensionOf(item.Name) switch
        {
            "pdf" => "📕",
            "doc" or "docx" => "📄",
            "xls" or "xlsx" or "csv" => "📊",
            "ppt" or "pptx" => "📽",
            "zip" or "rar" or "7z" => "🗜",
            "wav" or "mp3" or "m4a" => "🎵",
            _ => "📎"
        };
    }
}
