/*
 * Shows a group of images in a borderless window that covers its owner and keeps covering it as
 * the owner moves, resizes or changes state. It closes when the owner is minimized. The gallery
 * object holds the current position. Arrow keys and the side buttons call Step, which asks the
 * gallery to move. If it did, ShowImage refreshes the buttons, counter and caption and starts
 * LoadAsync. LoadAsync finds a local path, caching it per index in _known, and decodes the file on
 * a worker thread. It throws its result away if a newer load began while it waited. Owner event
 * handlers are added in OnSourceInitialized and removed when the window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EllaRa.App.Services;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>
/// 看大图：盖在主窗口上的一层暗底，图按原尺寸显示（放不下就等比缩小）。同一组里的其他图用左右键或两侧按钮切换，
/// Esc 或右上角关闭。还没下到本机的图打开时再取。
/// </summary>
public sealed class ImageViewerWindow : Window
{
    private static readonly Color Backdrop = Color.FromArgb(0xF0, 0x10, 0x10, 0x12);

    private readonly IReadOnlyList<ViewerImage> _images;
    /// <summary>
    /// Local paths keyed by image index, filled from knownPath and from each non-empty Resolve
    /// result, so going back to an image skips resolving it again. An empty or null result is not
    /// stored, so that image is resolved again on the next visit.
    /// </summary>
    private readonly Dictionary<int, string> _known = new();
    private readonly Image _photo;
    private readonly TextBlock _caption;
    private readonly TextBlock _counter;
    private readonly TextBlock _status;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly ImageGallery _gallery;
    /// <summary>
    /// Each LoadAsync takes the next value of this counter. A load only applies its result if the
    /// counter still holds its value, so only the most recent request updates the view.
    /// </summary>
    private int _loadSequence;

    /// <param name="images">这一组图。</param>
    /// <param name="index">先看哪一张。</param>
    /// <param name="knownPath">那一张已经在本机的路径，有就不再去取。</param>
    public ImageViewerWindow(IReadOnlyList<ViewerImage> images, int index, string? knownPath = null)
    {
        _images = images;
        _gallery = new ImageGallery(images.Count, index);
        // The known path is stored under the gallery's Index, not the raw index argument, so it
        // matches the position LoadAsync will later look up.
        if (!string.IsNullOrEmpty(knownPath)) _known[_gallery.Index] = knownPath;

        Title = "查看图片";
        // No chrome and no resizing: the window's position and size come only from Cover.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Manual placement so the Left and Top values set by Cover are used as they stand.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = new SolidColorBrush(Backdrop);
        Foreground = Brushes.White;

        // Uniform with DownOnly means a picture smaller than the area stays at its own size, while
        // a larger one is scaled down keeping its aspect ratio. The margins keep it clear of the
        // top row and the side buttons.
        _photo = new Image
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(72, 56, 72, 40),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(_photo, BitmapScalingMode.HighQuality);

        _status = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
        };

        // The right margin of 120 keeps the caption away from the close button, and long names end
        // in an ellipsis.
        _caption = new TextBlock
        {
            Margin = new Thickness(20, 16, 120, 0),
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        _counter = new TextBlock
        {
            Margin = new Thickness(0, 16, 0, 0),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };

        var close = Glyph("✕", "关闭 (Esc)", HorizontalAlignment.Right, VerticalAlignment.Top);
        close.Margin = new Thickness(0, 10, 12, 0);
        close.Click += (_, _) => Close();
        _previous = Glyph("‹", "上一张 (←)", HorizontalAlignment.Left, VerticalAlignment.Center);
        _previous.Margin = new Thickness(12, 0, 0, 0);
        _previous.Click += (_, _) => Step(-1);
        _next = Glyph("›", "下一张 (→)", HorizontalAlignment.Right, VerticalAlignment.Center);
        _next.Margin = new Thickness(0, 0, 12, 0);
        _next.Click += (_, _) => Step(1);

        // A transparent brush, unlike no background, makes the empty parts of the grid
        // hit-testable, so clicks on the backdrop reach the handler below.
        var stage = new Grid { Background = Brushes.Transparent };
        // Later children draw above earlier ones, so the buttons and texts sit on top of the
        // picture.
        stage.Children.Add(_photo);
        stage.Children.Add(_status);
        stage.Children.Add(_caption);
        stage.Children.Add(_counter);
        stage.Children.Add(_previous);
        stage.Children.Add(_next);
        stage.Children.Add(close);
        // 点暗底（不是点图）就关掉。
        stage.MouseLeftButtonUp += (_, e) =>
        {
            // OriginalSource is the grid itself only when the click landed on its own background;
            // clicks on the picture, texts or buttons report those elements instead.
            if (ReferenceEquals(e.OriginalSource, stage)) Close();
        };
        Content = stage;

        // The tunnelling preview event lets the window see arrow keys and Esc before any child can
        // consume them.
        PreviewKeyDown += OnKeyDown;
        // The first image is shown once the window has loaded, not in the constructor.
        Loaded += (_, _) => ShowImage();
        Closed += (_, _) => Detach();
    }

    /// <summary>
    /// 盖住 <paramref name="owner"/> 的那块区域（设备无关单位）：主窗口最大化时是它所在屏幕的工作区，
    /// 平常就是它自己的外框；没有可见的主窗口时是主屏的工作区。
    /// </summary>
    public static Rect CoverBounds(Window? owner)
    {
        if (owner is null || !owner.IsVisible || owner.WindowState == WindowState.Minimized)
            return SystemParameters.WorkArea;
        if (owner.WindowState == WindowState.Maximized)
        {
            // For a maximized owner, its own Left and Top do not describe the visible area, so the
            // screen's working area is used instead. That area is in device pixels and is turned
            // into device-independent units with TransformFromDevice. For example, at 150% scaling
            // a 1920×1040 pixel area becomes 1280×693.33.
            var handle = new WindowInteropHelper(owner).Handle;
            var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            var source = PresentationSource.FromVisual(owner);
            if (source?.CompositionTarget is { } target)
            {
                var toDip = target.TransformFromDevice;
                var topLeft = toDip.Transform(new Point(area.Left, area.Top));
                var bottomRight = toDip.Transform(new Point(area.Right, area.Bottom));
                return new Rect(topLeft, bottomRight);
            }
            // There is no presentation source to convert with, so this falls back to the primary
            // work area.
            return SystemParameters.WorkArea;
        }
        // Normal state: the owner's outer frame, using its rendered size.
        return new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Cover runs once the native window exists. Owner events are only followed when an Owner
        // has been set.
        Cover();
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

    private void OnOwnerMoved(object? sender, EventArgs e) => Cover();

    /// <summary>主窗口最小化就一起关掉，别悬在桌面上。</summary>
    private void OnOwnerStateChanged(object? sender, EventArgs e)
    {
        // Restoring or maximizing the owner changes the area to cover, so those state changes
        // re-run Cover.
        if (Owner?.WindowState == WindowState.Minimized) Close();
        else Cover();
    }

    private void Cover()
    {
        var bounds = CoverBounds(Owner);
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Setting Handled stops the handled keys from going on to the focused child.
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                Close();
                break;
            case Key.Left:
                e.Handled = true;
                Step(-1);
                break;
            case Key.Right:
                e.Handled = true;
                Step(1);
                break;
        }
    }

    private void Step(int delta)
    {
        // If Move returns false, nothing is redrawn or reloaded.
        if (_gallery.Move(delta)) ShowImage();
    }

    private void ShowImage()
    {
        var index = _gallery.Index;
        // With a single image the side buttons are removed entirely; at either end of a longer
        // group they are only disabled.
        _previous.Visibility = _gallery.HasMany ? Visibility.Visible : Visibility.Collapsed;
        _next.Visibility = _gallery.HasMany ? Visibility.Visible : Visibility.Collapsed;
        _previous.IsEnabled = _gallery.CanPrevious;
        _next.IsEnabled = _gallery.CanNext;
        _counter.Text = _gallery.Position;
        // An empty group gets only the status text, because reading _images[index] would fail.
        if (_gallery.Count == 0)
        {
            _status.Text = "没有可以看的图片";
            return;
        }
        _caption.Text = _images[index].Name;
        Title = _images[index].Name;
        // The task is not awaited. LoadAsync catches its expected failures, and its sequence check
        // discards results that are no longer wanted.
        _ = LoadAsync(index);
    }

    private async Task LoadAsync(int index)
    {
        var sequence = ++_loadSequence;
        // Clearing the old picture first stops it showing under the loading text while the next
        // one is fetched.
        _photo.Source = null;
        _status.Text = "正在加载…";
        BitmapSource? bitmap = null;
        string? path = null;
        try
        {
            if (!_known.TryGetValue(index, out path))
            {
                path = await _images[index].Resolve();
                if (!string.IsNullOrEmpty(path)) _known[index] = path;
            }
            // Decoding runs on the thread pool so a large file does not block the window. The
            // result is assigned after the await, back on the calling context.
            if (!string.IsNullOrEmpty(path)) bitmap = await Task.Run(() => ImageFiles.Load(path));
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or System.Net.Http.HttpRequestException)
        {
            // Only IO, invalid-operation and HTTP failures are logged and turned into the failure
            // text. Any other exception ends the task that ShowImage discarded.
            DiagnosticLog.Write("image", $"看大图取不到 {_images[index].Name}：{error.Message}");
        }
        // 等的时候已经翻到别的图了：这次的结果作废。
        if (sequence != _loadSequence) return;
        _photo.Source = bitmap;
        // 文件到了却解不出来（坏的、截断的、改了扩展名的）用图库的那句话。
        _status.Text = bitmap is not null ? string.Empty
            : string.IsNullOrEmpty(path) ? "这张图打不开" : ImageGallery.LoadFailedText;
    }

    /// <summary>
    /// Builds the close and navigation buttons. They are not focusable, so clicking them leaves
    /// keyboard focus where it was and the arrow keys keep working.
    /// </summary>
    private static Button Glyph(string text, string tip, HorizontalAlignment horizontal, VerticalAlignment vertical)
    {
        var button = new Button
        {
            Content = text,
            ToolTip = tip,
            Width = 44,
            Height = 44,
            FontSize = 22,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Focusable = false,
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
        };
        return button;
    }
}
