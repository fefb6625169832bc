/*
 * Renders an animated character as a WPF element. BloubView turns its dependency properties into a
 * BloubLook and a BloubAnimator, redraws on a DispatcherTimer driven by a Stopwatch, and hands
 * each sampled BloubFrame to BloubPainter. Look properties (Seed, Shape, ColorIndex) rebuild the
 * look and drop the animator, while mood properties (Expression, Animation) retarget the live
 * animator in place. Flash overlays a one-shot animation for a timed span, and EndFlash then
 * restores the target pose. The clock and timer run only while the element is loaded, visible and
 * client-area animation is on; otherwise OnRender draws with motion 0 and no arcs.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>
///     Paints a blouber. Everything -- shape, mood, animation -- rides in from outside.
/// </summary>
public sealed class BloubView : FrameworkElement
{
    /// <summary>
    /// Side length in device-independent units at or below which the view counts as small: flashes
    /// are skipped, every other tick is dropped and ring arcs are not drawn.
    /// </summary>
    private const double SmallSize = 28;

    /// <summary>
    /// Expression and Animation both route to OnMoodChanged, which retargets an existing animator
    /// instead of rebuilding it.
    /// </summary>
    public static readonly DependencyProperty ExpressionProperty =
        DependencyProperty.Register(nameof(Expression), typeof(BloubExpression), typeof(BloubView),
            new FrameworkPropertyMetadata(BloubExpression.Neutre, OnMoodChanged));

    public static readonly DependencyProperty AnimationProperty =
        DependencyProperty.Register(nameof(Animation), typeof(BloubAnimation), typeof(BloubView),
            new FrameworkPropertyMetadata(BloubAnimation.Sleep, OnMoodChanged));

    /// <summary>
    /// Seed, Shape and ColorIndex route to OnLookChanged, which recomputes _look and discards the
    /// animator.
    /// </summary>
    public static readonly DependencyProperty SeedProperty =
        DependencyProperty.Register(nameof(Seed), typeof(string), typeof(BloubView),
            new FrameworkPropertyMetadata(null, OnLookChanged));

    public static readonly DependencyProperty ShapeProperty =
        DependencyProperty.Register(nameof(Shape), typeof(BloubShape?), typeof(BloubView),
            new FrameworkPropertyMetadata(null, OnLookChanged));

    /// <summary>
    /// -1 means no override; OnLookChanged only applies values from 0 to 11.
    /// </summary>
    public static readonly DependencyProperty ColorIndexProperty =
        DependencyProperty.Register(nameof(ColorIndex), typeof(int), typeof(BloubView),
            new FrameworkPropertyMetadata(-1, OnLookChanged));

    /// <summary>Plays once after we first appear.</summary>
    public static readonly DependencyProperty IntroProperty =
        DependencyProperty.Register(nameof(Intro), typeof(BloubAnimation?), typeof(BloubView));

    /// <summary>
    ///     Opt in for the blouber's own surface: a click flashes a wink, pointer presence starts
    ///     doze, and the whole box takes the pointer.
    /// </summary>
    public static readonly DependencyProperty InteractiveProperty =
        DependencyProperty.Register(nameof(Interactive), typeof(bool), typeof(BloubView),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Animation time source; it is stopped whenever the view is not runnable, so Now pauses
    /// instead of jumping ahead when motion resumes.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private DispatcherTimer? _flashTimer;
    /// <summary>
    /// Non-null while a Flash is playing; LoopsTarget, mood changes and hover handling all check it
    /// to leave the transient pose alone.
    /// </summary>
    private BloubAnimation? _flash;
    /// <summary>
    /// Set only when OnMouseEnter finds an interactive view with a live animator and no flash.
    /// </summary>
    private bool _hover;
    /// <summary>
    /// Guards Intro so it is tried on the first qualifying Loaded only, not on every reload.
    /// </summary>
    private bool _introPlayed;

    private DispatcherTimer? _timer;
    private BloubAnimator? _animator;
    /// <summary>
    /// Toggled on each small-size tick so that alternate ticks are skipped.
    /// </summary>
    private bool _odd;
    private BloubLook _look = BloubLook.Brand;

    public BloubView()
    {
        // Refresh runs first so the clock and timer are already going when the deferred Flash
        // checks IsRunnable.
        Loaded += (_, _) =>
        {
            Refresh();
            // The intro is skipped when the target Animation is a ring, and _introPlayed is set
            // even if Flash later returns early, so it is attempted once.
            if (!BloubAnimator.IsRing(Animation) && !_introPlayed && Intro is { } intro)
            {
                _introPlayed = true;
                // Deferred at Loaded priority, which runs after layout, so ActualWidth and
                // ActualHeight are set when Flash checks Small.
                Dispatcher.BeginInvoke(() => Flash(intro), DispatcherPriority.Loaded);
            }
        };
        Unloaded += (_, _) =>
        {
            // Stops ticking and cancels any running flash without applying it; in that case
            // EndFlash also drops the animator, so OnRender builds a fresh one next time.
            StopTimer();
            EndFlash(false);
        };
        IsVisibleChanged += (_, _) => Refresh();
        SnapsToDevicePixels = false;
    }

    public BloubExpression Expression
    {
        get => (BloubExpression)GetValue(ExpressionProperty);
        set => SetValue(ExpressionProperty, value);
    }

    public BloubAnimation Animation
    {
        get => (BloubAnimation)GetValue(AnimationProperty);
        set => SetValue(AnimationProperty, value);
    }

    public string? Seed
    {
        get => (string?)GetValue(SeedProperty);
        set => SetValue(SeedProperty, value);
    }

    public BloubShape? Shape
    {
        get => (BloubShape?)GetValue(ShapeProperty);
        set => SetValue(ShapeProperty, value);
    }

    public int ColorIndex
    {
        get => (int)GetValue(ColorIndexProperty);
        set => SetValue(ColorIndexProperty, value);
    }

    public BloubAnimation? Intro
    {
        get => (BloubAnimation?)GetValue(IntroProperty);
        set => SetValue(IntroProperty, value);
    }

    public bool Interactive
    {
        get => (bool)GetValue(InteractiveProperty);
        set => SetValue(InteractiveProperty, value);
    }

    private BloubMood Mood => new(Animation, Expression);

    /// <summary>Ring animations loop -- unless a gesture's transient is holding the pose right now.</summary>
    private bool LoopsTarget => _flash == null && BloubAnimator.IsRing(Animation);

    /// <summary>
    /// Before layout, ActualWidth and ActualHeight are 0, so the declared Width and Height are
    /// used; an unset Width is NaN, Math.Min then yields NaN and the comparison is false.
    /// </summary>
    private bool Small => Math.Min(ActualWidth > 0 ? ActualWidth : Width,
                                   ActualHeight > 0 ? ActualHeight : Height) <= SmallSize;

    /// <summary>
    ///     Show <paramref name="animation"/> once, for <c>cycles</c> × its own duration, then
    ///     settle back to <see cref="Animation"/>. Does nothing while motion is off or the
    ///     element is hidden: a bee-ing blouber nobody can see is just cycles burned.
    /// </summary>
    public void Flash(BloubAnimation animation, double? cycles = null)
    {
        if (!IsRunnable || Small) return;
        // Thinking defaults to 1.4 cycles and every other animation to one; e.g. a 2 s animation
        // at 1.4 gives a 2800 ms timer.
        var beats = cycles ?? (animation == BloubAnimation.Thinking ? 1.4 : 1);
        var ms = BloubAnimator.DurationOf(animation) * beats * 1000;
        // Animations that report no positive duration are not flashed.
        if (ms <= 0) return;

        // Reuses the live animator so the flash starts from the current pose, and turns Loop off
        // so the transient is not repeated.
        _animator ??= new BloubAnimator(_look.Shape, Expression, Animation);
        _flash = animation;
        _animator.Loop = false;
        // Pass through another state first so re-flashing the current one restarts it.
        if (_animator.State == animation) _animator.SetState(BloubAnimation.Sleep, Now);
        _animator.SetState(animation, Now);

        // One timer per view, reused across flashes; removing before adding keeps a single
        // OnFlashDone handler, and Stop before setting Interval restarts the countdown on a
        // re-flash.
        _flashTimer ??= new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
        _flashTimer.Tick -= OnFlashDone;
        _flashTimer.Tick += OnFlashDone;
        _flashTimer.Stop();
        _flashTimer.Interval = TimeSpan.FromMilliseconds(ms);
        _flashTimer.Start();
        Refresh();
    }

    private void OnFlashDone(object? sender, EventArgs e) => EndFlash(true);

    /// <summary>
    /// With apply true (timer fired) on a runnable view, the animator is handed back to the target
    /// mood; otherwise it is dropped so OnRender rebuilds it.
    /// </summary>
    private void EndFlash(bool apply)
    {
        _flashTimer?.Stop();
        if (_flash is null) return;
        _flash = null;
        if (apply && _animator is { } animator && IsRunnable)
        {
            animator.Loop = LoopsTarget;
            animator.SetExpression(Expression, Now);
            animator.SetState(_hover && Animation == BloubAnimation.Sleep ? BloubAnimation.Sleep : Animation, Now);
        }
        else
            _animator = null;
        InvalidateVisual();
    }

    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // Hover is only recorded with an animator and no active flash, so entering during a flash
        // leaves _hover false and the later leave does nothing.
        if (!Interactive || _flash != null || _animator is not { } animator || !IsRunnable) return;
        _hover = true;
        if (Animation == BloubAnimation.Sleep)
            animator.SetState(BloubAnimation.Sleep, Now);
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Only undoes a hover that OnMouseEnter actually recorded.
        if (!_hover) return;
        _hover = false;
        if (_flash == null && _animator is { } animator && IsRunnable)
            animator.SetState(Animation, Now);
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        // Each release on an interactive view flashes a wink, restarting it if a wink is already
        // playing.
        if (Interactive) Flash(BloubAnimation.Wink);
    }

    // interactive: the whole box takes the pointer, not just the painted body and its gaps
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        // When the view is not interactive or the point is outside the render box, the base hit
        // test applies, which tests against the drawn content.
        if (!Interactive || !new Rect(RenderSize).Contains(hitTestParameters.HitPoint))
            return base.HitTestCore(hitTestParameters);

        return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    /// <summary>
    /// Each look shifts time by Phase*10 seconds, so views with different looks started together
    /// are out of step; e.g. Phase 0.3 adds 3 s.
    /// </summary>
    private double Now => _clock.Elapsed.TotalSeconds + _look.Phase * 10;

    /// <summary>Read live, never cached.</summary>
    private static bool MotionAllowed => SystemParameters.ClientAreaAnimation;

    private static void OnMoodChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (BloubView)d;
        if (view._animator is { } animator && view.IsRunnable)
        {
            // a gesture's transient already diverged from Animation; replaying the bucket
            // here would snap the pose the user just watched into its mood-matched twin
            if (view._flash != null) animator.SetExpression(view.Expression, view.Now);
            // a hovered sleeping bot keeps dozing
            else if (view._hover && view.Animation == BloubAnimation.Sleep)
                animator.Apply(new BloubMood(BloubAnimation.Sleep, view.Expression), view.Now);
            else
                animator.Apply(view.Mood, view.Now);
            // Recomputed after the mood is applied, so switching into or out of a ring animation
            // changes looping, while an active flash keeps Loop false.
            animator.Loop = view.LoopsTarget;
        }
        else
            view._animator = null; // Draw rebuilds it with the mood current and in its mood-matched pose
        view.Refresh();
    }

    private static void OnLookChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (BloubView)d;
        // the animator carries the old shape into mid-flight frames -- drop it too, Draw
        // rebuilds against Seed/Shape/ColorIndex the moment the new look is in
        var look = string.IsNullOrEmpty(view.Seed) ? BloubLook.Brand : BloubLook.For(view.Seed);
        if (view.Shape is { } shape) look = look with { Shape = shape };
        if (view.ColorIndex is >= 0 and < 12) look = look with { ColorIndex = view.ColorIndex };
        view._look = look;
        view._animator = null;
        view.Refresh();
    }

    /// <summary>No timer and no stopwatch while off screen or under Reduced motion -- a
    /// listening bubble in a collapsed dock shouldn't burn a core for inaudible blinking.</summary>
    private bool IsRunnable => IsLoaded && IsVisible && MotionAllowed;

    private void Refresh()
    {
        if (IsRunnable) { _clock.Start(); StartTimer(); }
        else { _clock.Stop(); StopTimer(); }
        InvalidateVisual();
    }

    private void StartTimer()
    {
        // Created once and reused; remove-then-add keeps a single OnTick subscription however
        // often Refresh runs.
        _timer ??= new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = BloubMotionClock.Interval };
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void StopTimer() => _timer?.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        // If the view was hidden or motion was switched off between ticks, Refresh stops the timer
        // and clock.
        if (!IsRunnable) { Refresh(); return; }
        // At small size odd ticks just submit the same pixels again.
        if (Math.Min(ActualWidth, ActualHeight) <= SmallSize && (_odd = !_odd)) return;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = new Size(ActualWidth, ActualHeight);
        if (size.Width <= 0 || size.Height <= 0) return;

        // A rebuilt animator starts in the target Animation, except that a ring animation on a
        // non-runnable or small view starts in Sleep.
        _animator ??= new BloubAnimator(_look.Shape, Expression,
            IsRunnable && !Small || !BloubAnimator.IsRing(Animation) ? Animation : BloubAnimation.Sleep)
        { Loop = LoopsTarget };
        var motion = IsRunnable ? 1 : 0;
        var frame = _animator.Sample(Now, BloubPainter.ScaleFor(size), motion);
        // still or tiny: draw without the rings
        if ((motion == 0 || Math.Min(size.Width, size.Height) <= SmallSize) && frame.Arcs.Count > 0)
            frame = new BloubFrame { Body = frame.Body, Eyes = frame.Eyes, Dots = frame.Dots, Notif = frame.Notif };

        BloubPainter.Draw(drawingContext, size, frame, _look);
    }
}

/// <summary>Draws blouber frames with frozen, cached brushes.</summary>
public static class BloubPainter
{
    public const double BodyScale = 0.86;
    /// <summary>
    /// Keyed by packed 0xRRGGBB values; a plain Dictionary with no locking, and entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<uint, SolidColorBrush> Brushes = new();

    public static SolidColorBrush BrushOf(uint rgb)
    {
        if (Brushes.TryGetValue(rgb, out var cached)) return cached;
        var brush = new SolidColorBrush(ColorOf(rgb));
        // Frozen so one read-only brush can be shared across every render that uses the colour.
        brush.Freeze();
        Brushes[rgb] = brush;
        return brush;
    }

    /// <summary>
    /// The top byte is ignored; e.g. 0x336699 gives R 0x33, G 0x66, B 0x99.
    /// </summary>
    public static Color ColorOf(uint rgb) => Color.FromRgb(
        (byte)(rgb >> 16 & 0xFF), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF));

    /// <summary>
    /// Body radius is half the shorter side times 0.86; e.g. a 100x60 box gives 30 * 0.86 = 25.8.
    /// </summary>
    public static double ScaleFor(Size size) => Math.Min(size.Width, size.Height) / 2 * BodyScale;

    public static void Draw(DrawingContext context, Size size, BloubFrame frame, BloubLook look)
    {
        var center = new Point(size.Width / 2, size.Height / 2);
        var body = BrushOf(look.Color);
        var eye = BrushOf(look.EyeColor);

        // All frame coordinates are relative to the box centre; the matching Pop is the last call
        // in Draw.
        context.PushTransform(new TranslateTransform(center.X, center.Y));

        // Back segments of the arcs are drawn first, beneath the body.
        foreach (var arc in frame.Arcs) DrawArc(context, arc, arc.Back);

        Geometry body_geo = BodyGeometry(frame);
        // The notification badge cuts a round notch of radius NotchR out of the body, and the
        // badge circle is drawn into it further down.
        if (frame.Notif is { } n)
            body_geo = new CombinedGeometry(GeometryCombineMode.Exclude, body_geo,
                new EllipseGeometry(new Point(n.X, n.Y), n.NotchR, n.NotchR));
        context.DrawGeometry(body, null, body_geo);

        foreach (var e in frame.Eyes)
        {
            // Each eye is placed by its own matrix, then drawn as a rounded rectangle centred on
            // that local origin.
            context.PushTransform(new MatrixTransform(e.M11, e.M12, e.M21, e.M22, e.OffsetX, e.OffsetY));
            context.PushOpacity(double.Clamp(e.Alpha, 0, 1));
            var cr = e.CornerRadius;
            context.DrawRoundedRectangle(eye, null,
                new Rect(-e.Width / 2, -e.Height / 2, e.Width, e.Height), cr, cr);
            // Pops opacity and then transform, the reverse of the push order.
            context.Pop(); context.Pop();
        }
        foreach (var d in frame.Dots)
        {
            context.PushOpacity(double.Clamp(d.Opacity, 0, 1));
            context.DrawEllipse(body, null, new Point(d.X, d.Y), d.R, d.R);
            context.Pop();
        }
        if (frame.Notif is { } notif)
            context.DrawEllipse(BrushOf(0xE8483F), null,
                new Point(notif.X, notif.Y), notif.R, notif.R);

        // after the cutout, or a tilted arc stops at the round hole instead of passing over it
        foreach (var arc in frame.Arcs) DrawArc(context, arc, arc.Front);

        context.Pop();
    }

    private static void DrawArc(DrawingContext context, BloubArc arc, IReadOnlyList<BloubPolyline> lines)
    {
        if (lines.Count == 0 || arc.Opacity <= 0) return;

        var geometry = new StreamGeometry();
        using (var open = geometry.Open())
            foreach (var line in lines)
            {
                // Polylines with fewer than two points are skipped; each remaining one becomes its
                // own open, unfilled figure.
                if (line.Points.Count < 2) continue;
                open.BeginFigure(new Point(line.Points[0].X, line.Points[0].Y), false, false);
                for (var i = 1; i < line.Points.Count; i++)
                    open.LineTo(new Point(line.Points[i].X, line.Points[i].Y), true, true);
            }
        geometry.Freeze();

        // Absolute mapping lays the three-stop gradient along the arc's own X1,Y1 to X2,Y2 in
        // centred coordinates rather than across the geometry's bounds.
        var stroke = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(arc.X1, arc.Y1), EndPoint = new Point(arc.X2, arc.Y2),
            GradientStops =
            {
                new GradientStop(ColorOf(arc.Stops[0]), 0), new GradientStop(ColorOf(arc.Stops[1]), 0.5),
                new GradientStop(ColorOf(arc.Stops[2]), 1),
            },
        };
        stroke.Freeze();

        var pen = new Pen(stroke, arc.Width)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();

        context.PushOpacity(double.Clamp(arc.Opacity, 0, 1));
        context.DrawGeometry(null, pen, geometry);
        context.Pop();
    }

    /// <summary>
    /// Body[0] opens a filled, closed figure, and BodyCurve supplies the Bezier segments that
    /// follow it.
    /// </summary>
    private static StreamGeometry BodyGeometry(BloubFrame frame)
    {
        var geometry = new StreamGeometry();
        using (var open = geometry.Open())
        {
            var start = frame.Body[0];
            open.BeginFigure(new Point(start.X, start.Y), true, true);
            foreach (var bezier in frame.BodyCurve())
                open.BezierTo(new Point(bezier.C1.X, bezier.C1.Y), new Point(bezier.C2.X, bezier.C2.Y),
                              new Point(bezier.End.X, bezier.End.Y), true, true);
        }
        geometry.Freeze();
        return geometry;
    }
}
