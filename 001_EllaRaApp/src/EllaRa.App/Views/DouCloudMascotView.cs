/*
 * Draws an animated mascot from three bitmap layers plus vector eyes, posed on each frame by
 * DouCloudMascot.Sample from State and elapsed time. A Stopwatch supplies the animation time and
 * restarts on every State change. Frame ticks come from CompositionTarget.Rendering, hooked only
 * while the element and its window are visible and not minimized, and are throttled to the
 * interval that DouCloudMascot chooses. OnRender maps 1024×1024 art space into the element and
 * stacks shadow, shell, visor, eyes and tail under nested transforms.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

public sealed class DouCloudMascotView : FrameworkElement
{
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(DouCloudState), typeof(DouCloudMascotView),
        new FrameworkPropertyMetadata(DouCloudState.ReadyWink,
            FrameworkPropertyMetadataOptions.AffectsRender, OnStateChanged));

    /// <summary>
    /// The bitmaps load once, on first render, and every instance shares them; frozen images can be
    /// used from any thread.
    /// </summary>
    private static readonly Lazy<Layers> s_layers = new(Layers.Load);

    private static readonly Brush ShadowBrush = Freeze(new RadialGradientBrush
    {
        GradientOrigin = new Point(0.5, 0.5),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(255, 2, 24, 82), 0.05714285714285714),
            new GradientStop(Color.FromArgb(140, 4, 34, 108), 0.55),
            new GradientStop(Color.FromArgb(0, 4, 34, 108), 1.0),
        },
    });

    private static readonly Pen EyeDropPen = EyePen(new SolidColorBrush(Color.FromArgb(191, 10, 10, 14)));
    private static readonly Pen EyeBevelPen = EyePen(new SolidColorBrush(Color.FromRgb(207, 201, 190)));
    private static readonly Pen EyeRimPen = EyePen(Brushes.White);
    /// <summary>
    /// Absolute mapping ties the gradient to art-space y from 500 to 620, which is where the eyes
    /// are drawn under the art transforms, rather than to each stroke's own bounds.
    /// </summary>
    private static readonly Pen EyeCorePen = EyePen(new LinearGradientBrush
    {
        MappingMode = BrushMappingMode.Absolute,
        StartPoint = new Point(0, 500),
        EndPoint = new Point(0, 620),
        GradientStops =
        {
            new GradientStop(Color.FromRgb(0xFA, 0xF7, 0xF0), 0.0),
            new GradientStop(Color.FromRgb(0xF3, 0xEF, 0xE6), 0.65),
            new GradientStop(Color.FromRgb(0xEA, 0xE4, 0xDA), 1.0),
        },
    });

    private Window? _window;
    private bool _hooked;
    private readonly Stopwatch _clock = new();
    private TimeSpan _lastFrame = TimeSpan.MinValue;

    public DouCloudMascotView()
    {
        SnapsToDevicePixels = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    public DouCloudState State
    {
        get => (DouCloudState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    /// Design-time / debug pin: render this phase instead of animating.
    public double? FrozenSeconds { get; set; }

    public bool? ReducedMotionOverride { get; set; }

    /// <summary>
    /// When no override is set, the system's client-area animation setting decides, and having it
    /// turned off means reduced motion.
    /// </summary>
    private bool ReducedMotion => ReducedMotionOverride ?? !SystemParameters.ClientAreaAnimation;

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (DouCloudMascotView)d;
        // Restart zeroes a running clock, while Reset zeroes a stopped one without starting it, so
        // a hidden view stays idle. Either way, the new state's animation begins at t = 0.
        // Clearing _lastFrame lets the next tick draw at once.
        if (self._clock.IsRunning) self._clock.Restart(); else self._clock.Reset();
        self._lastFrame = TimeSpan.MinValue;
    }

    private void Attach()
    {
        // Host window events are subscribed once per load. Detach clears _window, so a later load
        // into a different window subscribes again.
        if (_window is null)
        {
            _window = Window.GetWindow(this);
            if (_window is not null)
            {
                _window.StateChanged += OnHostChanged;
                _window.IsVisibleChanged += OnHostVisibleChanged;
                _window.Activated += OnHostChanged;
                _window.Deactivated += OnHostChanged;
            }
        }
        Update();
    }

    private void Detach()
    {
        Hook(false);
        if (_window is not null)
        {
            _window.StateChanged -= OnHostChanged;
            _window.IsVisibleChanged -= OnHostVisibleChanged;
            _window.Activated -= OnHostChanged;
            _window.Deactivated -= OnHostChanged;
            _window = null;
        }
    }

    private void OnHostChanged(object? sender, EventArgs e) => Update();
    private void OnHostVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Update();

    private void Update()
    {
        // A view that is not inside a Window counts as visible whenever it is loaded and visible
        // itself.
        var visible = IsLoaded && IsVisible
            && (_window is null || (_window.IsVisible && _window.WindowState != WindowState.Minimized));
        Hook(visible && !FrozenSeconds.HasValue);
    }

    private void Hook(bool on)
    {
        // Stops the Rendering handler from being added twice, which would run OnFrame twice per
        // refresh.
        if (on == _hooked) return;
        _hooked = on;
        if (on)
        {
            _clock.Start();
            CompositionTarget.Rendering += OnFrame;
        }
        else
        {
            _clock.Stop();
            CompositionTarget.Rendering -= OnFrame;
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed;
        var interval = DouCloudMascot.FrameInterval(_window?.IsActive ?? true);
        // Rendering fires on every display refresh, so ticks are skipped until one interval has
        // passed. The 2 ms slack absorbs refresh jitter: with a 33 ms interval, a tick that comes
        // 31.5 ms after the last draw still redraws instead of waiting another refresh.
        if (_lastFrame != TimeSpan.MinValue && now - _lastFrame < interval - TimeSpan.FromMilliseconds(2)) return;
        _lastFrame = now;
        InvalidateVisual();
    }

    /// <summary>
    /// Prefers 96 on each side but never takes more than is offered: 200×50 available gives 96×50,
    /// and unbounded space gives 96×96.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 96 : Math.Min(96, availableSize.Width),
            double.IsInfinity(availableSize.Height) ? 96 : Math.Min(96, availableSize.Height));

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        var short_ = Math.Min(size.Width, size.Height);
        if (short_ <= 0) return;

        var t = FrozenSeconds ?? _clock.Elapsed.TotalSeconds;
        var pose = DouCloudMascot.Sample(State, t, ReducedMotion);
        var layers = s_layers.Value;
        var source = new Rect(0, 0, 1024, 1024);

        // Contain, then center.
        var scale = short_ / 1024 * 0.96;
        // Example: a 96×96 element gives a scale of 96/1024 × 0.96 = 0.09, so the art spans 92.16
        // pixels with 1.92 to spare on each side, and art point (512,512) lands on the element
        // center.
        var to = Matrix.Identity;
        to.Translate(-512, -512);
        to.Scale(scale, scale);
        to.Translate(size.Width / 2, size.Height / 2);
        dc.PushTransform(new MatrixTransform(to));

        // Art-space pieces first: land shadow, torso, visor + eyes, then the tail.
        DrawShadow(dc, pose);

        // The bob lives on the torso: shell + visor share it so the visor
        // never slides within the bubble.
        var body = Matrix.Identity;
        // Scale, skew and rotation all act about art point (500,675), and the body offset is added
        // afterwards. The appended matrix shears x by SkewX times y.
        body.Translate(-500, -675);
        body.Scale(pose.ScaleX, pose.ScaleY);
        body.Append(new Matrix(1, 0, pose.SkewX, 1, 0, 0));
        body.Rotate(pose.RotateDeg);
        body.Translate(500 + pose.BodyX, 675 + pose.BodyY);
        dc.PushTransform(new MatrixTransform(body));
        dc.DrawImage(layers.Shell, source);

        // The visor offset is pushed inside the body transform, so the visor moves relative to the
        // shell. It is popped before the eyes, which therefore follow only the body.
        var (visorX, visorY) = DouCloudMascot.VisorShift(pose);
        dc.PushTransform(new TranslateTransform(visorX, visorY));
        dc.DrawImage(layers.Visor, source);
        dc.Pop();
        DrawEyes(dc, pose);
        dc.Pop();

        // The tail is drawn outside the body transform, pivots at (795,222) and follows the body
        // offset at 72% horizontally and 85% vertically.
        var tail = Matrix.Identity;
        tail.Translate(-795, -222);
        // The vertical factor mirrors the horizontal one around 1: a CurlScale of 1.1 gives 0.9,
        // so the tail squashes one way as it stretches the other.
        tail.Scale(pose.CurlScale, 2.0 - pose.CurlScale);
        tail.Rotate(pose.CurlRotDeg);
        tail.Translate(795 + pose.BodyX * 0.72 + pose.CurlBobX,
            222 + pose.BodyY * 0.85 + pose.CurlBobY);
        dc.PushTransform(new MatrixTransform(tail));
        dc.DrawImage(layers.Curl, source);
        dc.Pop();

        dc.Pop();
    }

    /// The landing shadow rides the body's sway; its height factor flattens
    /// it and sets its opacity.
    private static void DrawShadow(DrawingContext dc, in DouCloudPose pose)
    {
        // Example: with a factor of 1 and a ScaleX of 1, the radius-315 ellipse becomes 630 wide
        // and about 139 tall, centered at y 816, and is drawn at 0.24 opacity.
        var wf = DouCloudMascot.ShadowHeightFactor(pose);
        var m = Matrix.Identity;
        m.Scale(wf * pose.ScaleX, 0.22 * wf);
        m.Translate(500 + pose.BodyX * 0.65, 816);
        dc.PushTransform(new MatrixTransform(m));
        dc.PushOpacity(Math.Clamp(0.24 * wf, 0.0, 1.0));
        dc.DrawEllipse(ShadowBrush, null, new Point(0, 0), 315, 315);
        dc.Pop();
        dc.Pop();
    }

    /// Each eye is a stroked polyline drawn in four offset layers:
    /// drop shadow, bevel, rim and core.
    private static void DrawEyes(DrawingContext dc, in DouCloudPose pose)
    {
        var (left, right) = DouCloudMascot.Eyes(pose);
        foreach (var eye in new[] { left, right })
        {
            // The four strokes are offset copies drawn back to front, so the core at zero offset
            // ends up on top.
            var line = Polyline(eye);
            DrawStroke(dc, line, EyeDropPen, eye.StrokeWidth, 3.0, 4.0);
            DrawStroke(dc, line, EyeBevelPen, eye.StrokeWidth, 2.0, 2.2);
            DrawStroke(dc, line, EyeRimPen, eye.StrokeWidth * 0.96, -1.2, -1.2);
            DrawStroke(dc, line, EyeCorePen, eye.StrokeWidth * 0.96, 0.0, 0.0);
        }
    }

    private static void DrawStroke(DrawingContext dc, Geometry line, Pen template, double width, double dx, double dy)
    {
        // The template pens are frozen, so a mutable copy is taken to set the thickness and is
        // frozen again for drawing.
        var pen = template.CloneCurrentValue();
        pen.Thickness = width;
        pen.Freeze();
        dc.PushTransform(new TranslateTransform(dx, dy));
        dc.DrawGeometry(null, pen, line);
        dc.Pop();
    }

    private static Geometry Polyline(in DouCloudEye eye)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(eye.TopX, eye.TopY), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(eye.MidX, eye.MidY), isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(eye.BottomX, eye.BottomY), isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Pen EyePen(Brush brush)
    {
        // Freezing both brush and pen lets them sit in static fields shared by every instance.
        brush.Freeze();
        var pen = new Pen(brush, 1.0)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    private sealed record Layers(BitmapSource Shell, BitmapSource Visor, BitmapSource Curl)
    {
        public static Layers Load() => new(Png("cloud-shell-384.png"), Png("cloud-visor-384.png"), Png("cloud-curl-384.png"));

        private static BitmapSource Png(string name)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/EllaRa;component/dou-cloud/{name}");
            // OnLoad decodes the whole image during EndInit, so the frozen bitmap keeps no open
            // stream.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
