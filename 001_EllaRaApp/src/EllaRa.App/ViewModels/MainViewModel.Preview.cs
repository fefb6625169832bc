/*
 * Drives the workspace side of the main view: a file preview pane, screenshot attachment, the
 * workspace tree with back/forward history and size metrics, and in-conversation search. A preview
 * opens with whatever file the session already caches. If nothing is cached, or a retry forces it,
 * the file is requested and the answer arrives later through SyncFilePreview, matched on agent and
 * path. Image bytes are decoded on a worker thread and kept only if the same file is still
 * showing. Almost every displayed value is computed rather than stored, so each state change ends
 * by raising a batch of property names.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Workspace;
using System.Windows.Media.Imaging;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Comes straight from the session; it decides whether a read is requested at all, whether
    /// retry is offered and which message shows when no file has arrived.
    /// </summary>
    public bool SupportsWorkspaceRead => _session.SupportsWorkspaceRead;

    public WorkspaceFile? PreviewFile => _previewFile;
    /// <summary>
    /// IsScreenCompact is the inverse of IsScreenExpanded, so a preview covers the list while the
    /// drawer is folded and sits beside it once expanded.
    /// </summary>
    public bool PreviewCoversList => ShowsFilePreview && IsScreenCompact;
    public bool PreviewSideBySide => ShowsFilePreview && !IsScreenCompact;
    /// <summary>
    /// Outside side-by-side mode the extra column collapses to zero width, so only the column and
    /// span below decide where the pane lands.
    /// </summary>
    public System.Windows.GridLength PreviewColumnWidth => PreviewSideBySide ? PreviewSideWidth : new(0);
    /// <summary>
    /// Side by side it takes column 2 alone; otherwise it starts at column 1 and spans two columns,
    /// laying itself over the list area.
    /// </summary>
    public int PreviewGridColumn => PreviewSideBySide ? 2 : 1;
    public int PreviewGridSpan => PreviewSideBySide ? 1 : 2;
    public System.Windows.Thickness PreviewBorder => PreviewSideBySide ? new(1, 0, 0, 0) : new(0);
    /// <summary>
    /// Until a file record exists, the title falls back to the last segment of the requested path,
    /// so the header reads correctly while loading.
    /// </summary>
    public string PreviewTitle => _previewFile?.Name ?? WorkspacePaths.Name(_previewPath);
    public string PreviewMeta
    {
        get
        {
            // A readable record supplies its own meta line; otherwise the matching listing entry
            // is found by joining the current folder with each entry name and comparing ordinally
            // against the preview path.
            if (_previewFile is { Kind: not WorkspaceFileKind.Unreadable } file) return file.MetaLine;
            var entry = WorkspaceEntries.FirstOrDefault(candidate => string.Equals(WorkspacePaths.Join(_workspacePath, candidate.Name), _previewPath, StringComparison.Ordinal));
            // Empty parts are dropped before joining, so a size with no modified label shows as
            // the size alone, with no dangling separator.
            return entry is null ? string.Empty : string.Join("  ·  ", new[] { entry.SizeLabel, entry.ModifiedLabel }.Where(part => part.Length > 0));
        }
    }
    public string PreviewText => _previewFile?.HasText == true ? _previewFile.Text : string.Empty;
    public bool PreviewIsMarkdown => _previewFile?.IsMarkdown == true;
    public bool PreviewIsPlain => _previewFile is { HasText: true, IsMarkdown: false };
    /// <summary>
    /// Code keeps its lines unwrapped so indentation and columns stay aligned; every other text
    /// wraps to the pane.
    /// </summary>
    public System.Windows.TextWrapping PreviewWrapping => _previewFile?.IsCode == true
        ? System.Windows.TextWrapping.NoWrap
        : System.Windows.TextWrapping.Wrap;
    public bool PreviewIsImage => _previewImage is not null;
    public System.Windows.Media.ImageSource? PreviewImage => _previewImage;

    public bool IsPreviewLoading
    {
        get => _previewLoading;
        private set
        {
            // Side effects run only when Set reports a real change: turning on stamps the request
            // time and starts the one-second tick, and turning off stops it.
            if (Set(ref _previewLoading, value, nameof(IsPreviewLoading)))
            {
                if (value) { _previewAskedAt = DateTimeOffset.Now; StartPreviewTick(); }
                else _previewTick?.Stop();
                RaiseFilePreviewState();
            }
        }
    }

    /// <summary>
    /// Elapsed time divided by PreviewTimeout, clamped to 0..1; with a 20-second timeout, 5 seconds
    /// gives 0.25 and anything past 20 stays at 1.
    /// </summary>
    public double PreviewLoadProgress => !IsPreviewLoading ? 0 : Math.Clamp((DateTimeOffset.Now - _previewAskedAt) / PreviewTimeout, 0, 1);

    public string PreviewCenterText
    {
        get
        {
            // Checked in priority order: hidden pane, loading, request error, no record yet, then
            // the record's own kind.
            if (!ShowsFilePreview) return string.Empty;
            if (IsPreviewLoading)
            {
                // Seconds are truncated, so the first second shows no count; at 2.7 seconds it
                // shows 2.
                var elapsed = (int)(DateTimeOffset.Now - _previewAskedAt).TotalSeconds;
                return elapsed < 1 ? "正在读取…" : $"正在读取… {elapsed} 秒";
            }
            if (_previewError.Length > 0) return _previewError;
            // With no record and no error, an empty string means the request is simply still
            // outstanding; a hub that cannot read files gets an explanation instead.
            if (_previewFile is null)
                return SupportsWorkspaceRead ? string.Empty : "这台中心还只能列目录，打不开文件。中心更新后这里会自己有内容，不用更新客户端。";
            // Binary files without an image, oversized, truncated and unreadable files put their
            // note in the centre; text files carry their note as the footnote below.
            return _previewFile.Kind switch
            {
                WorkspaceFileKind.Binary when !_previewFile.HasImage => _previewFile.Note,
                WorkspaceFileKind.TooLarge or WorkspaceFileKind.Truncated or WorkspaceFileKind.Unreadable => _previewFile.Note,
                _ => string.Empty,
            };
        }
    }
    public bool ShowsPreviewCenterText => PreviewCenterText.Length > 0;
    public string PreviewFootnote => _previewFile is { HasText: true } file ? file.Note : string.Empty;
    public bool ShowsPreviewFootnote => PreviewFootnote.Length > 0;
    /// <summary>
    /// Retry needs read support, no request in flight, and either a send/timeout error or an
    /// unreadable result.
    /// </summary>
    public bool ShowsPreviewRetry => SupportsWorkspaceRead && !IsPreviewLoading && (_previewError.Length > 0 || _previewFile?.Kind == WorkspaceFileKind.Unreadable);
}

public sealed partial class MainViewModel
{
    /// <summary>
    /// Both commands are built on first access and reused; retry reopens the current path with
    /// force so the cache is bypassed.
    /// </summary>
    public RelayCommand ClosePreviewCommand => _closePreview ??= new RelayCommand(CloseFilePreview);
    public RelayCommand RetryPreviewCommand => _retryPreview ??= new RelayCommand(() => OpenFilePreview(_previewPath, force: true));

    private void OpenFilePreview(string path, bool force = false)
    {
        var normalized = WorkspacePaths.Normalize(path);
        // A blank path or no selected agent leaves the current preview untouched.
        if (normalized.Length == 0 || SelectedAgent?.Id is not { } agentId) return;
        _previewPath = normalized;
        _previewError = string.Empty;
        // The cached copy is shown first, so reopening a known file is instant even when a refresh
        // is requested behind it.
        var cached = _session.WorkspaceFileAt(agentId, normalized);
        ShowPreviewFile(cached);
        // A fetch is asked for only on a cache miss or a forced retry; without read support the
        // spinner is cleared, and the centre text then explains why.
        if (cached is null || force)
        {
            if (!SupportsWorkspaceRead) IsPreviewLoading = false;
            else { IsPreviewLoading = true; _ = RequestFilePreviewAsync(agentId, normalized); }
        }
        RaiseFilePreviewState();
    }

    private async System.Threading.Tasks.Task RequestFilePreviewAsync(string agentId, string path)
    {
        var sent = await _session.RequestWorkspaceFileAsync(agentId, path);
        // ASK CANCELLATION: an ask that never sent must not strand the spinner.
        OnUi(() =>
        {
            // A sent request leaves the spinner to the reply or the timeout; a failure for a path
            // the user has already left is dropped so it cannot overwrite the newer preview.
            if (sent || !string.Equals(path, _previewPath, StringComparison.Ordinal)) return;
            IsPreviewLoading = false;
            _previewError = "没能把请求发出去，连上以后再试。";
            RaiseFilePreviewState();
        });
    }

    private void CloseFilePreview()
    {
        // Closing an already hidden preview is a no-op, so repeated close commands raise nothing.
        if (!ShowsFilePreview) return;
        _previewPath = string.Empty;
        _previewError = string.Empty;
        IsPreviewLoading = false;
        ShowPreviewFile(null);
        RaiseFilePreviewState();
    }

    private void SyncFilePreview(ServerEvent serverEvent)
    {
        var file = serverEvent.WorkspaceFile;
        // Replies for another agent or another path are ignored; after close the path is empty, so
        // late replies no longer match.
        if (file is null || file.AgentId != SelectedAgent?.Id || !string.Equals(file.Path, _previewPath, StringComparison.Ordinal)) return;
        IsPreviewLoading = false;
        _previewError = string.Empty;
        ShowPreviewFile(file);
        RaiseFilePreviewState();
    }

    /// <summary>Installs a result and, for a decodable image, starts decoding the picture beside it.</summary>
    private void ShowPreviewFile(WorkspaceFile? file)
    {
        _previewFile = file;
        // The old picture is cleared before any decode starts, so a previous image never appears
        // next to a new file's title.
        _previewImage = null;
        if (file is not null && file.HasImage) DecodePreviewImage(file);
    }

    private void DecodePreviewImage(WorkspaceFile file)
    {
        // The bytes and path are captured up front because the worker runs after the fields may
        // have moved on.
        var bytes = file.Bytes!;
        var path = file.Path;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            System.Windows.Media.Imaging.BitmapImage? image = null;
            try
            {
                using var stream = new System.IO.MemoryStream(bytes);
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which lets the using block dispose
                // the stream; Freeze lets the image be handed from the worker thread to the UI.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
            }
            catch { image = null; }
            OnUi(() =>
            {
                // Reference equality on the record rejects a decode that finished after the user
                // switched files or a newer reply replaced the record.
                if (!string.Equals(path, _previewPath, StringComparison.Ordinal) || _previewFile != file) return;
                _previewImage = image;
                // On failure the record is replaced by a copy without its bytes.
                if (image is null) _previewFile = file with { Bytes = null };
                RaiseFilePreviewState();
            });
        });
    }

    private void StartPreviewTick()
    {
        // One timer is created lazily and reused across loads; stopping it on load end only pauses
        // it.
        _previewTick ??= CreatePreviewTick();
        _previewTick.Start();
    }

    private DispatcherTimer CreatePreviewTick()
    {
        // Background priority on the view model's dispatcher keeps the once-per-second tick behind
        // input and rendering work.
        var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // A tick that fires after loading has ended just stops the timer.
            if (!IsPreviewLoading) { timer.Stop(); return; }
            // ASK CANCELLATION: a patient spinner is only patient for so long.
            if (DateTimeOffset.Now - _previewAskedAt >= PreviewTimeout)
            {
                IsPreviewLoading = false;
                _previewError = "等了 20 秒没有回音，中心可能正忙。";
                RaiseFilePreviewState();
                return;
            }
            // Otherwise only the two time-dependent values are refreshed each second, not the
            // whole preview state.
            Raise(nameof(PreviewLoadProgress));
            Raise(nameof(PreviewCenterText));
        };
        return timer;
    }

    public void AssumeFilePreviewForPreview(string path)
    {
        // Public entry point that opens a preview without forcing a fetch; an empty path does
        // nothing.
        if (path.Length > 0) OpenFilePreview(path);
    }

    private void RaiseFilePreviewState()
    {
        // None of these values are stored, so every one must be raised after any field they read
        // has changed.
        Raise(nameof(PreviewPath));
        Raise(nameof(ShowsFilePreview));
        Raise(nameof(SupportsWorkspaceRead));
        Raise(nameof(PreviewFile));
        Raise(nameof(PreviewCoversList));
        Raise(nameof(PreviewSideBySide));
        Raise(nameof(PreviewColumnWidth));
        Raise(nameof(PreviewGridColumn));
        Raise(nameof(PreviewGridSpan));
        Raise(nameof(PreviewBorder));
        Raise(nameof(PreviewTitle));
        Raise(nameof(PreviewMeta));
        Raise(nameof(PreviewText));
        Raise(nameof(PreviewIsMarkdown));
        Raise(nameof(PreviewIsPlain));
        Raise(nameof(PreviewWrapping));
        Raise(nameof(PreviewIsImage));
        Raise(nameof(PreviewImage));
        Raise(nameof(PreviewLoadProgress));
        Raise(nameof(PreviewCenterText));
        Raise(nameof(ShowsPreviewCenterText));
        Raise(nameof(PreviewFootnote));
        Raise(nameof(ShowsPreviewFootnote));
        Raise(nameof(ShowsPreviewRetry));
    }
}

public sealed partial class MainViewModel
{
    public RelayCommand ScreenshotCommand { get; private set; } = null!;
    public RelayCommand ScreenshotHiddenCommand { get; private set; } = null!;

    /// <summary>全局截图快捷键。</summary>
    public void ScreenshotFromShortcut() => TakeScreenshot(hideWindow: false);

    /// <summary>参数就是隐藏开关：true 时先藏窗再截。</summary>
    private void TakeScreenshot(bool hideWindow)
    {
        // Without attachment rights nothing is captured; only group conversations get a warning,
        // and other cases return silently.
        if (!CanAttach)
        {
            if (IsGroupConversation) Warning = "群聊暂不支持附件，截图放不进输入框";
            return;
        }
        var owner = System.Windows.Application.Current?.MainWindow;
        string? path;
        // Only the listed exception types become a warning; any other exception propagates to the
        // caller.
        try { path = RegionShot.Capture(owner, hideWindow); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException or OutOfMemoryException or UnauthorizedAccessException)
        {
            Warning = "截图失败：" + ex.Message;
            return;
        }
        // 没截到就什么都不动。
        if (path is null) return;
        // 没能收进附件的截图文件就删掉。
        AddFiles([path]);
        // AddFiles may refuse the file, so acceptance is confirmed by a case-insensitive path
        // match among the attachments.
        if (!Attachments.Any(item => string.Equals(item.Value.Path, path, StringComparison.OrdinalIgnoreCase)))
            ImageFiles.TryDelete(path);
    }
}

/// <summary>
///     工作空间树和它的几个钮。
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    ///     文件树的根，永远常驻。
    /// </summary>
    public ObservableCollection<WorkspaceNode> WorkspaceTree =>
        _workspaceTree ??= [_workspaceRoot];

    public bool IsScreenExpanded
    {
        // The stored flag counts only while the inspector is shown, so hiding the inspector also
        // makes the surface compact.
        get => _screenExpanded && ShowsScreenInspector;
        private set
        {
            // Dependents are raised only on a real change, including every metric, since
            // compactness follows this flag.
            if (!Set(ref _screenExpanded, value, nameof(IsScreenExpanded))) return;
            Raise(nameof(ShowsScreenTree));
            Raise(nameof(ScreenSurfaceHint));
            RaiseScreenMetrics();
        }
    }

    public bool ShowsScreenTree => IsScreenExpanded;
    public string ScreenSurfaceHint => IsScreenExpanded ? "收回抽屉" : "摊开看";
    public string ScreenCaption => VisibleTitle + " 的工作空间";

    /// <summary>网格 ⇄ 列表。</summary>
    public bool IsScreenGrid
    {
        get => _screenGrid;
        private set
        {
            // Grid and list are one flag, so IsScreenList must be raised alongside it.
            if (!Set(ref _screenGrid, value, nameof(IsScreenGrid))) return;
            Raise(nameof(IsScreenList));
        }
    }
    public bool IsScreenList => !IsScreenGrid;

    public string WorkspaceLocation => WorkspaceStatus.Location(_workspacePath);
    /// <summary>
    /// The status line is built from the current entries and differs between compact and expanded.
    /// </summary>
    public string WorkspaceStatusLine => WorkspaceStatus.Line(WorkspaceEntries, IsScreenCompact);

    public bool IsScreenCompact => !IsScreenExpanded;

    /// <summary>
    ///     字号/间距/列宽随紧凑与否一次成型（<see cref="ScreenShell.Metrics"/>）。
    /// </summary>
    private ScreenShell.ScreenMetrics Metrics => ScreenShell.Metrics(IsScreenCompact);

    /// <summary>卡片宽度。</summary>
    public double ScreenTileWidth => Metrics.TileWidth;

    /// <summary>卡片里图标块的边长。</summary>
    public double ScreenTileIcon => Metrics.TileIcon;

    /// <summary>卡片间距。</summary>
    public Thickness ScreenTileMargin => new(Metrics.TileMargin);

    /// <summary>卡片名字区的高度。</summary>
    public double ScreenTileNameHeight => Metrics.NameHeight;

    /// <summary>卡片名字区字号。</summary>
    public double ScreenTileNameFont => Metrics.NameFont;

    /// <summary>卡片名字区行距。</summary>
    public double ScreenTileNameLine => Metrics.NameLine;

    /// <summary>列表行的图标盒边长。</summary>
    public double ScreenRowIcon => Metrics.RowIcon;

    /// <summary>列表行主名字号。</summary>
    public double ScreenRowFont => Metrics.RowFont;

    /// <summary>列表行副名字号。</summary>
    public double ScreenRowSubFont => Metrics.RowSubFont;

    /// <summary>工具条按钮的边长。</summary>
    public double ScreenChromeButton => Metrics.ChromeButton;

    /// <summary>工具条字号。</summary>
    public double ScreenChromeFont => Metrics.ChromeFont;

    /// <summary>底行提示的最大宽度。</summary>
    public double ScreenNoteWidth => Metrics.NoteWidth;

    /// <summary>当前路径的摘要；有选中时让位给选中项那一行。</summary>
    public string WorkspaceStatusLeft =>
        !HasSelectedEntry ? WorkspaceStatus.Location(_workspacePath, WorkspaceTotals) : SelectedEntryDetail;

    /// <summary>
    ///     底行的提示：列表被截断时说一声，否则给隐藏项的说明；紧凑那行短一点。
    /// </summary>
    public string WorkspaceStatusNote
    {
        get
        {
            // A truncated listing outranks the hidden-files note; each message has a shorter form
            // for the compact surface.
            if (!IsWorkspaceTruncated)
                return IsScreenCompact ? ShortHiddenNote : HiddenNote;
            return IsScreenCompact ? "只列了前一批" : "只列出了前面一批";
        }
    }

    private void RaiseScreenMetrics()
    {
        Raise(nameof(IsScreenCompact));
        Raise(nameof(ScreenTileWidth));
        Raise(nameof(ScreenTileIcon));
        Raise(nameof(ScreenTileMargin));
        Raise(nameof(ScreenTileNameHeight));
        Raise(nameof(ScreenTileNameFont));
        Raise(nameof(ScreenTileNameLine));
        Raise(nameof(ScreenRowIcon));
        Raise(nameof(ScreenRowFont));
        Raise(nameof(ScreenRowSubFont));
        Raise(nameof(ScreenChromeButton));
        Raise(nameof(ScreenChromeFont));
        Raise(nameof(ScreenNoteWidth));
        Raise(nameof(WorkspaceStatusLine));
        Raise(nameof(WorkspaceStatusNote));
        // The preview layout values depend on compactness too, so they are raised here as well as
        // with the preview state.
        Raise(nameof(PreviewCoversList));
        Raise(nameof(PreviewSideBySide));
        Raise(nameof(PreviewColumnWidth));
        Raise(nameof(PreviewGridColumn));
        Raise(nameof(PreviewGridSpan));
        Raise(nameof(PreviewBorder));
    }

    public string HiddenFilesHint => ShowsHiddenFiles
        ? "不看隐藏文件"
        : "显示隐藏文件";

    /// <summary>
    /// Built once and reused; it flips the hidden-files setting each time it runs.
    /// </summary>
    public RelayCommand ToggleHiddenFilesCommand => _toggleHidden ??= new RelayCommand(
        () => ShowsHiddenFiles = !ShowsHiddenFiles);

    /// <summary>展开 / 收起，再点一次回去。</summary>
    public RelayCommand ExpandScreenCommand => _expandScreen ??= new RelayCommand(() => IsScreenExpanded = !IsScreenExpanded);
    /// <summary>
    /// Unlike the expand toggle, this only ever folds the drawer.
    /// </summary>
    public RelayCommand CollapseScreenCommand => _collapseScreen ??= new RelayCommand(() => IsScreenExpanded = false);

    /// <summary>
    ///     外观：网格 ⇄ 列表；内容不变。
    /// </summary>
    public RelayCommand ShowScreenGridCommand => _screenGridView ??= new RelayCommand(() => IsScreenGrid = true);
    public RelayCommand ShowScreenListCommand => _screenListView ??= new RelayCommand(() => IsScreenGrid = false);

    /// <summary>后退 / 前进：在走过的路径之间来回。</summary>
    public RelayCommand WorkspaceBackCommand => _workspaceBack
        ??= new RelayCommand(() => Replay(_screenBack, _screenForward), () => _screenBack.Count > 0);
    /// <summary>
    /// CanExecute reads the list counts, so RefreshHistoryCommands must run after any change to
    /// either list or the buttons go stale.
    /// </summary>
    public RelayCommand WorkspaceForwardCommand => _workspaceForward
        ??= new RelayCommand(() => Replay(_screenForward, _screenBack), () => _screenForward.Count > 0);

    /// <summary>
    ///     树里点一层：不是当前层就打开它。
    /// </summary>
    public RelayCommand<WorkspaceNode> OpenWorkspaceNodeCommand => _openNode ??= new RelayCommand<WorkspaceNode>(node =>
    {
        // A null node or the folder already open is ignored, so clicking the current level does
        // not reopen it.
        if (node is not null && node.Path != _workspacePath) OpenWorkspace(node.Path, false);
    });

    /// <summary>展开树里的一个目录：缓存里有清单就直接填，没有就向中心要。</summary>
    public void ExpandWorkspaceNode(WorkspaceNode node)
    {
        // Loaded nodes are skipped, so a node refreshes only through SyncTreeListing or
        // RefillTree, not by expanding it again.
        if (node is null || node.IsLoaded || !SupportsWorkspaceScreen) return;
        if (SelectedAgent?.Id is not { } agent) return;
        // A cached listing fills the node at once; otherwise a listing is requested, and
        // SyncTreeListing fills the node by path when one is applied.
        if (_session.WorkspaceAt(agent, node.Path) is { } listing)
        {
            node.Fill(listing.Entries, ShowsHiddenFiles);
            return;
        }
        _ = _session.RequestWorkspaceAsync(agent, node.Path);
    }
}

/// <summary>历史与树：退路只收录真正发生过的移动。</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    ///     记一次移动：把来处压进退路，清掉前进。重放中或原地不动时不记。
    /// </summary>
    private void PushHistory(string from, string to)
    {
        // Moves made while replaying, and moves to the same path, are not recorded; any new move
        // clears the forward list, as in a browser.
        if (_screenReplaying || string.Equals(from, to, StringComparison.Ordinal)) return;
        _screenBack.Add(from);
        _screenForward.Clear();
        RefreshHistoryCommands();
    }

    /// <summary>
    ///     后退 / 前进的执行体：取出 <paramref name="from"/> 的栈顶，把当前层压进
    ///     <paramref name="into"/>，再打开那一层——重放中不会被记成新的退路。
    /// </summary>
    private void Replay(List<string> from, List<string> into)
    {
        // Trace: back is [/a, /b] and /c is open; going back takes /b, leaves back as [/a], pushes
        // /c onto forward, then opens /b.
        if (from.Count == 0) return;
        var target = from[^1];
        from.RemoveAt(from.Count - 1);
        into.Add(_workspacePath);
        // The flag keeps OpenWorkspace from recording this move as a new one; finally clears it
        // even if opening throws.
        _screenReplaying = true;
        try { OpenWorkspace(target, false); }
        finally { _screenReplaying = false; }
        RefreshHistoryCommands();
    }

    private void RefreshHistoryCommands()
    {
        WorkspaceBackCommand.Refresh();
        WorkspaceForwardCommand.Refresh();
    }

    /// <summary>
    ///     把树的选中态对齐到 <paramref name="path"/>：找到（或补出）那个节点，只选中它并展开。
    /// </summary>
    private void SyncTreeSelection(string path)
    {
        // Reveal returns the node for the path, creating missing levels as needed; SelectOnly
        // deselects every other node.
        var node = _workspaceRoot.Reveal(path);
        _workspaceRoot.SelectOnly(node);
        node.IsExpanded = true;
    }

    /// <summary>
    ///     中心回了一份清单：树里有这个目录就按它重填，没有就跳过。
    /// </summary>
    private void SyncTreeListing(WorkspaceListing listing) =>
        _workspaceRoot.Find(listing.Path)?.Fill(listing.Entries, ShowsHiddenFiles);

    /// <summary>清空树、历史和展开态。</summary>
    private void ResetScreenSurface()
    {
        // The root itself stays and is reselected; only its children, both history lists and the
        // expanded state are cleared.
        _workspaceRoot.Children.Clear();
        _workspaceRoot.IsSelected = true;
        _screenBack.Clear();
        _screenForward.Clear();
        IsScreenExpanded = false;
        RefreshHistoryCommands();
        Raise(nameof(ScreenCaption));
    }

    /// <summary>
    ///     按缓存里已有的清单把整棵树重填一遍。
    /// </summary>
    private void RefillTree()
    {
        if (SelectedAgent?.Id is not { } agent) return;
        // Despite its name this is a queue, so the tree refills breadth-first; children are queued
        // after their parent is filled, so newly added nodes are visited too.
        var stack = new Queue<WorkspaceNode>();
        stack.Enqueue(_workspaceRoot);
        while (stack.Count > 0)
        {
            var node = stack.Dequeue();
            if (_session.WorkspaceAt(agent, node.Path) is { } listing)
                node.Fill(listing.Entries, ShowsHiddenFiles);
            foreach (var child in node.Children) stack.Enqueue(child);
        }
    }

    private void RaiseScreenSurface()
    {
        Raise(nameof(WorkspaceLocation));
        Raise(nameof(WorkspaceStatusLine));
        Raise(nameof(WorkspaceStatusLeft));
        Raise(nameof(WorkspaceStatusNote));
        Raise(nameof(IsScreenExpanded));
        RaiseScreenMetrics();
        Raise(nameof(ShowsScreenTree));
        Raise(nameof(ScreenCaption));
    }
}

public sealed partial class MainViewModel
{
    private string _revealStatus = string.Empty;
    private bool _revealFailed;

    /// <summary>
    ///     搜索跳转的状态提示；空就不显示。
    /// </summary>
    public string RevealStatus
    {
        get => _revealStatus;
        private set
        {
            // HasRevealStatus is derived from the text, so it is raised only when the text
            // actually changes.
            if (Set(ref _revealStatus, value, nameof(RevealStatus)))
                Raise(nameof(HasRevealStatus));
        }
    }

    /// <summary>有没有状态提示要显示。</summary>
    public bool HasRevealStatus => _revealStatus.Length > 0;

    /// <summary>跳转失败时多一个重试钮。</summary>
    public bool RevealFailed
    {
        get => _revealFailed;
        private set => Set(ref _revealFailed, value, nameof(RevealFailed));
    }

    /// <summary>列表侧的重试 / 关掉 / 搜索开关的命令。</summary>
    public RelayCommand RetryRevealCommand { get; private set; } = null!;
    public RelayCommand DismissRevealCommand { get; private set; } = null!;
    public RelayCommand ToggleTranscriptSearchCommand { get; private set; } = null!;
    public RelayCommand CloseTranscriptSearchCommand { get; private set; } = null!;
    public RelayCommand ClearTranscriptSearchCommand { get; private set; } = null!;

    /// <summary>点命中行：跳到那条命中。</summary>
    public RelayCommand<SearchHitRow> SelectTranscriptHitCommand { get; private set; } = null!;

    /// <summary>点消息记录里的子命中：跳到那条记录。</summary>
    public RelayCommand<SearchHitRow> OpenMessageHitCommand { get; private set; } = null!;

    // ===================================================================================
    //                                           初始化
    // ===================================================================================

    private void InitSearch()
    {
        RetryRevealCommand = new RelayCommand(RetryReveal);
        DismissRevealCommand = new RelayCommand(() =>
        {
            // Dismissing drops both the pending reveal and its retry, so neither can fire later.
            _pendingReveal = null;
            _revealRetry = null;
            ClearRevealStatus();
        });
        ToggleTranscriptSearchCommand = new RelayCommand(ToggleTranscriptSearch);
        CloseTranscriptSearchCommand = new RelayCommand(CloseTranscriptSearch);
        ClearTranscriptSearchCommand = new RelayCommand(() =>
        {
            TranscriptSearchQuery = string.Empty;
            // Clearing the query hands focus back to the search box so the user can type again at
            // once.
            TranscriptSearchFocusRequested?.Invoke();
        });
        SelectTranscriptHitCommand = new RelayCommand<SearchHitRow>(row =>
        {
            // Null rows are ignored in both hit commands.
            if (row is not null) SelectTranscriptHit(row.Hit);
        });
        OpenMessageHitCommand = new RelayCommand<SearchHitRow>(row =>
        {
            if (row is not null) OpenMessageHit(row.Hit);
        });

        // 搜索开着时，行变了就重刷命中。
        Rows.CollectionChanged += (_, _) => { if (IsTranscriptSearchOpen) ScheduleSearchRefresh(); };

        // 这几项变了，能不能搜也跟着变。
        PropertyChanged += (_, e) => { if (e.PropertyName is nameof(HasAgent) or nameof(IsGroupConversation) or nameof(IsViewingExchange)) Raise(nameof(CanSearchTranscript)); };
    }

    // ===================================================================================
    //                                          会话内搜索
    // ===================================================================================

    public bool CanSearchTranscript => !IsViewingExchange && (SelectedAgent is not null || IsGroupConversation);

    public bool IsTranscriptSearchOpen
    {
        get => _transcriptSearchOpen;
        private set
        {
            // Opening or closing changes the hint text and every search visibility flag.
            if (!Set(ref _transcriptSearchOpen, value, nameof(IsTranscriptSearchOpen))) return;
            Raise(nameof(TranscriptSearchHint));
            RaiseTranscriptSearchState();
        }
    }

    public string TranscriptSearchQuery
    {
        get => _transcriptSearchQuery;
        set
        {
            // Null becomes empty; each real change schedules a search refresh rather than running
            // one inline.
            if (!Set(ref _transcriptSearchQuery, value ?? string.Empty, nameof(TranscriptSearchQuery))) return;
            Raise(nameof(HasTranscriptSearchQuery));
            Raise(nameof(TranscriptSearchEmptyTitle));
            ScheduleSearchRefresh();
            RaiseTranscriptSearchState();
        }
    }

    public bool HasTranscriptSearchQuery => _transcriptSearchQuery.Length > 0;

    private string TranscriptSearchTrimmed => _transcriptSearchQuery.Trim();

    public string TranscriptSearchHint => IsTranscriptSearchOpen
        ? "关闭搜索 (Esc)"
        : "在会话里搜索 (Ctrl+F)";

    /// <summary>
    /// Whitespace-only input counts as empty and shows the prompt, not a search.
    /// </summary>
    public bool ShowsTranscriptSearchPrompt => IsTranscriptSearchOpen && TranscriptSearchTrimmed.Length == 0;
    /// <summary>
    /// While a refresh is still pending the empty notice is held back, so "not found" does not
    /// flash between keystrokes.
    /// </summary>
    public bool ShowsTranscriptSearchEmpty => IsTranscriptSearchOpen && TranscriptSearchTrimmed.Length > 0 && TranscriptSearchHits.Count == 0 && !_searchPending;
    public bool ShowsTranscriptSearchResults => IsTranscriptSearchOpen && TranscriptSearchHits.Count > 0;
    public string TranscriptSearchEmptyTitle => "没有找到「" + TranscriptSearchTrimmed + "」";

    /// <summary>底角落的范围声明。</summary>
    public string SearchScopeFootnote => "仅搜索已同步到这台设备的消息";

    public event Action? TranscriptSearchFocusRequested;

    public void OpenTranscriptSearch()
    {
        // Opening also runs an immediate refresh, so an existing query shows its hits without
        // waiting for the scheduled one.
        if (!CanSearchTranscript) return;
        IsTranscriptSearchOpen = true;
        RefreshTranscriptHits();
        TranscriptSearchFocusRequested?.Invoke();
    }

    private void ToggleTranscriptSearch()
    {
        if (IsTranscriptSearchOpen) CloseTranscriptSearch();
        else OpenTranscriptSearch();
    }

    public void CloseTranscriptSearch()
    {
        // Already closed with an empty query means nothing to undo, so no events are raised.
        if (!IsTranscriptSearchOpen && _transcriptSearchQuery.Length == 0) return;
        IsTranscriptSearchOpen = false;
        // Clearing the query goes through its setter, which schedules a refresh; the hits are then
        // cleared directly so none stay visible.
        TranscriptSearchQuery = string.Empty;
        TranscriptSearchHits.Clear();
        RaiseTranscriptSearchState();
    }

    /// <summary>回车跳第一条命中。</summary>
    public void SelectFirstTranscriptHit()
    {
        // Enter with no hits does nothing.
        if (TranscriptSearchHits.Count > 0) SelectTranscriptHit(TranscriptSearchHits[0].Hit);
    }

    /// <summary>选中一条命中：关搜索，再跳到那行。</summary>
    private void SelectTranscriptHit(ChatSearchHit hit)
    {
        // Search closes before the jump; a hit without a row id only closes the search.
        CloseTranscriptSearch();
        if (hit.RowId is { } rowId) RevealRow(rowId, TranscriptSettleDelays, null, false);
    }
}
