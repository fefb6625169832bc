/*
 * Shows a desktop screenshot taken earlier across the whole covered area, dims it, and lets the
 * user either drag a rectangle or click one of the supplied regions. The chosen area is cropped
 * into a PNG. A left press records its point and captures the mouse. Moving 4 units or more on
 * either axis turns the press into a drag, which is painted live. Otherwise the release counts as
 * a click on the topmost region under the pointer. ToPixels maps stage units to screenshot pixels
 * and Paint maps them back, so both depend on the stage's laid-out size. Finish ends the dialog by
 * setting DialogResult, which WPF allows only for a window opened with ShowDialog.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using EllaRa.App.Services;
using Path = System.Windows.Shapes.Path;

namespace EllaRa.App.Views;

/// <summary>
/// 截图框选：把先截好的整块桌面原样铺满屏幕，上面压一层暗色，用户拖出一块区域，或者单击选中鼠标下的窗口 / 整块显示器。
/// 松手就把那一块裁下来写成 PNG，路径放在 <see cref="ResultPath"/>，对话框结果为 true；Esc 或右键取消。
/// </summary>
public sealed class RegionPickWindow : Window
{
    /// <summary>
    /// Measured in stage units (DIPs), not screenshot pixels, and checked per axis.
    /// </summary>
    private const int DragThreshold = 4;
    /// <summary>
    /// The Win32 SWP_NOACTIVATE flag: placement does not activate the window, and the Loaded
    /// handler activates it instead.
    /// </summary>
    private const uint SwpNoActivate = 0x0010;
    /// <summary>
    /// The Win32 HWND_TOPMOST insert-after value, which puts the window in the topmost band while
    /// positioning it.
    /// </summary>
    private static readonly nint HwndTopmost = -1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    private readonly BitmapSource _shot;
    /// <summary>
    /// _x and _y are used only to place the window. _width and _height also define the pixel space
    /// in which every selection rectangle is expressed and clipped.
    /// </summary>
    private readonly int _x;
    private readonly int _y;
    private readonly int _width;
    private readonly int _height;
    private readonly IReadOnlyList<PixelRect> _regions;
    private readonly Canvas _stage;
    private readonly Path _shade;
    private readonly Rectangle _frame;
    private readonly Border _sizeTag;
    private readonly TextBlock _sizeText;
    /// <summary>
    /// Null whenever no left press on the stage is in progress, so OnUp ignores a release that has
    /// no matching press.
    /// </summary>
    private Point? _pressedAt;
    private bool _dragging;
    private PixelRect? _hovered;

    /// <param name="shot">截好的整块桌面。</param>
    /// <param name="x">截图左上角在桌面上的横坐标（设备像素）。</param>
    /// <param name="y">截图左上角在桌面上的纵坐标（设备像素）。</param>
    /// <param name="width">截图宽（设备像素）。</param>
    /// <param name="height">截图高（设备像素）。</param>
    /// <param name="regions">可以单击直接选中的区域，按从上到下的叠放次序，坐标以截图左上角为原点。</param>
    public RegionPickWindow(BitmapSource shot, int x, int y, int width, int height, IReadOnlyList<PixelRect> regions)
    {
        _shot = shot;
        _x = x;
        _y = y;
        _width = width;
        _height = height;
        _regions = regions;

        Title = "截图";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Cursor = Cursors.Cross;
        Background = Brushes.Black;

        // The image is stretched to the stage. Nearest-neighbour scaling keeps pixels sharp when
        // the DIP-to-pixel ratio is not 1:1.
        var photo = new Image { Source = shot, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.NearestNeighbor);
        // The shade is about half-opaque black. Paint supplies its geometry, and it ignores hit
        // tests so mouse input reaches _stage beneath it.
        _shade = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), IsHitTestVisible = false };
        _frame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x0E, 0xA5, 0xE9)),
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _sizeText = new TextBlock { Foreground = Brushes.White, FontSize = 12 };
        _sizeTag = new Border
        {
            Child = _sizeText,
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        var hint = new Border
        {
            Child = new TextBlock
            {
                Text = "拖动框选区域，单击选中窗口 · Esc 取消",
                Foreground = Brushes.White,
                FontSize = 13,
            },
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };

        // A transparent brush, unlike a null one, makes the whole canvas hit-testable, so clicks
        // on empty areas still raise its mouse events. Clipping keeps the size tag inside the
        // window.
        _stage = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        _stage.Children.Add(_shade);
        _stage.Children.Add(_frame);
        _stage.Children.Add(_sizeTag);
        // Grid children stack in insertion order: screenshot at the bottom, interactive stage in
        // the middle, and the hint on top, which is not hit-testable.
        var root = new Grid();
        root.Children.Add(photo);
        root.Children.Add(_stage);
        root.Children.Add(hint);
        Content = root;

        _stage.MouseLeftButtonDown += OnDown;
        _stage.MouseMove += OnMove;
        _stage.MouseLeftButtonUp += OnUp;
        // A right-button release cancels at any time, even in the middle of a drag.
        _stage.MouseRightButtonUp += (_, _) => Finish(null);
        // The hole is computed from the stage size, so a resize drops the selection and repaints
        // full shade.
        _stage.SizeChanged += (_, _) => Paint(null);
        // Handled at window level through the preview event, so Esc cancels whichever element has
        // focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Finish(null);
        };
        Loaded += (_, _) =>
        {
            // Activation and focus are requested here because SetWindowPos was told not to
            // activate; without them Esc would not reach the window.
            Activate();
            Focus();
            Paint(null);
        };
    }

    /// <summary>裁好的截图文件；取消或没写下来时是 null。</summary>
    public string? ResultPath { get; private set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // 按设备像素盖住截图那块桌面：跨屏、各屏缩放不同时用逻辑单位摆不准。
        var handle = new WindowInteropHelper(this).Handle;
        // Device-pixel placement is tried first. If it fails, the fallback converts both corners
        // to DIPs with the composition target's device-to-DIP transform, or the identity when none
        // is available. At 150% scaling, pixel corner (3000, 1500) becomes (2000, 1000).
        if (!SetWindowPos(handle, HwndTopmost, _x, _y, _width, _height, SwpNoActivate))
        {
            var source = PresentationSource.FromVisual(this);
            var toDip = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = toDip.Transform(new Point(_x, _y));
            // The far corner is transformed and the near corner subtracted, so the size gets the
            // same scaling as the position.
            var size = toDip.Transform(new Point(_x + _width, _y + _height));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = size.X - topLeft.X;
            Height = size.Y - topLeft.Y;
        }
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _pressedAt = e.GetPosition(_stage);
        _dragging = false;
        // Capture keeps move and up events coming even if the pointer leaves the window during a
        // drag.
        _stage.CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        var now = e.GetPosition(_stage);
        // Drag handling runs only while a press is recorded and the left button is still down.
        // Otherwise the pointer just hovers.
        if (_pressedAt is { } start && e.LeftButton == MouseButtonState.Pressed)
        {
            // Once set, dragging stays on even if the pointer returns near the start. With a press
            // at (100, 100), moving to (103, 102) is still a click, while (104, 100) starts a
            // drag.
            if (!_dragging && (Math.Abs(now.X - start.X) >= DragThreshold || Math.Abs(now.Y - start.Y) >= DragThreshold))
                _dragging = true;
            if (_dragging)
            {
                Paint(Dragged(start, now));
                return;
            }
        }
        // Hovering highlights the topmost region under the pointer, or clears the hole when there
        // is none.
        _hovered = RegionAt(now);
        Paint(_hovered);
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_pressedAt is not { } start) return;
        _stage.ReleaseMouseCapture();
        var now = e.GetPosition(_stage);
        // A drag selects the dragged rectangle, and a click selects the region under the release
        // point.
        var picked = _dragging ? Dragged(start, now) : RegionAt(now);
        _pressedAt = null;
        _dragging = false;
        // An empty result, such as a click outside every region, leaves the window open and only
        // restores the full shade.
        if (picked is not { IsEmpty: false } rect)
        {
            Paint(null);
            return;
        }
        Finish(rect);
    }

    /// <summary>把选中的那块裁下来写成文件，关窗。<paramref name="rect"/> 为 null 是取消。</summary>
    private void Finish(PixelRect? rect)
    {
        // The area is clipped again to the screenshot. A null or fully out-of-range rectangle
        // takes the cancel path.
        if (rect is { } area && area.ClipTo(_width, _height) is { IsEmpty: false } clipped)
        {
            var path = ImageFiles.NewShotPath("截图");
            if (ImageFiles.WritePng(RegionShot.Crop(_shot, clipped), path))
            {
                ResultPath = path;
                DiagnosticLog.Write("shot", $"框选了 {clipped.Width}×{clipped.Height}");
                DialogResult = true;
                return;
            }
            // A failed write deletes whatever was left at the path and falls through to cancel, so
            // ResultPath stays null.
            ImageFiles.TryDelete(path);
            DiagnosticLog.Write("shot", "截图写不下来");
        }
        // Setting DialogResult to false closes the window with no result.
        DialogResult = false;
    }

    /// <summary>鼠标下最上面那块可选区域（窗口在前，整块显示器垫底）。</summary>
    private PixelRect? RegionAt(Point point)
    {
        var (px, py) = ToPixels(point);
        // The first match wins, which relies on regions being ordered topmost first.
        foreach (var region in _regions)
        {
            if (region.Contains(px, py)) return region.ClipTo(_width, _height);
        }
        return null;
    }

    private PixelRect Dragged(Point from, Point to)
    {
        var (x1, y1) = ToPixels(from);
        var (x2, y2) = ToPixels(to);
        // Both ends are converted to screenshot pixels first, and the result is clipped so a drag
        // past the stage edge stays inside the shot.
        return PixelRect.FromCorners(x1, y1, x2, y2).ClipTo(_width, _height);
    }

    private (int X, int Y) ToPixels(Point point)
    {
        // This is pixels per stage unit, and it falls back to 1 before layout. With a 3840-pixel
        // shot on a 2560-unit stage the scale is 1.5, so x = 100 maps to pixel 150.
        var scaleX = _stage.ActualWidth > 0 ? _width / _stage.ActualWidth : 1;
        var scaleY = _stage.ActualHeight > 0 ? _height / _stage.ActualHeight : 1;
        return ((int)Math.Round(point.X * scaleX), (int)Math.Round(point.Y * scaleY));
    }

    /// <summary>暗层挖掉选中的那块，画框和尺寸；没有选中就整屏压暗。</summary>
    private void Paint(PixelRect? selection)
    {
        var width = _stage.ActualWidth;
        var height = _stage.ActualHeight;
        // Before layout there is nothing to size against. Loaded and SizeChanged paint again once
        // the stage has a size.
        if (width <= 0 || height <= 0) return;
        var all = new RectangleGeometry(new Rect(0, 0, width, height));
        if (selection is not { IsEmpty: false } pixels)
        {
            _shade.Data = all;
            _frame.Visibility = Visibility.Collapsed;
            _sizeTag.Visibility = Visibility.Collapsed;
            return;
        }

        // This is the inverse of ToPixels. Pixel X = 150 on a 3840-pixel shot shown 2560 units
        // wide is drawn at 100.
        var scaleX = width / _width;
        var scaleY = height / _height;
        var hole = new Rect(pixels.X * scaleX, pixels.Y * scaleY, pixels.Width * scaleX, pixels.Height * scaleY);
        // Excluding the hole from the full-stage rectangle leaves the selected part of the
        // screenshot undimmed.
        _shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, all, new RectangleGeometry(hole));
        _frame.Width = hole.Width;
        _frame.Height = hole.Height;
        Canvas.SetLeft(_frame, hole.X);
        Canvas.SetTop(_frame, hole.Y);
        _frame.Visibility = Visibility.Visible;
        _sizeText.Text = $"{pixels.Width} × {pixels.Height}";
        Canvas.SetLeft(_sizeTag, hole.X);
        // The tag sits 24 units above the hole. When the hole is closer than 24 to the top, the
        // tag moves 4 units below its bottom edge instead.
        Canvas.SetTop(_sizeTag, hole.Y >= 24 ? hole.Y - 24 : hole.Bottom + 4);
        _sizeTag.Visibility = Visibility.Visible;
    }
}
