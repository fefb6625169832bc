/*
 * Draws the avatar with WPF drawing primitives and hosts it in two controls. DouPainter turns a
 * DouFrame sampled from a DouEngine into layered drawing calls in frame coordinates centred on the
 * origin, where ScaleFor maps 100 units (or 156 with rings fitted) to half the tile's shorter
 * side. It caches parsed geometries, brushes and whole still frames. DouAvatarPreview samples its
 * engine on every render and runs a timer only while a shape change is still settling.
 * DouPresetRows builds ten shape and ten colour swatches; a pick updates Preset and raises
 * PresetChanged, and Refresh re-marks the selection whenever Preset changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

// ---- the shared painter --------------------------------------------------------------------------

// The avatar renderer, static and dependency-free so the gallery's ToggleSwatches and the live
// preview draw with it rather than each re-deriving the maths.
public static class DouPainter
{
    /// <summary>
    /// Share of the half-side that the body's 100 units fill when no rings are present; ScaleFor
    /// subtracts up to 0.24 from it.
    /// </summary>
    public const double BodyFit = 0.86;
    public const double OrbitFit = 0.62;

    /// <summary>
    /// Keyed by the raw path text with ordinal comparison; GeometryOf stops adding entries at 512.
    /// </summary>
    static readonly Dictionary<string, Geometry> Geometries = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the exact hex string, so differently cased spellings of one colour are separate
    /// entries; no size limit is applied.
    /// </summary>
    static readonly Dictionary<string, Brush> Brushes = new(StringComparer.Ordinal);

    /// <summary>
    /// Ring presence is the opacity of the most opaque arc in the frame, or 0 when the frame has no
    /// arcs.
    /// </summary>
    public static double ScaleFor(Size size, DouFrame frame, bool fitRings)
        => ScaleFor(size, frame.Arcs.Count == 0 ? 0 : frame.Arcs.Max(a => a.Opacity), fitRings);

    // Rings fill the tile on a 156 circle. A resting body shrinks by up to about a quarter, tied to how
    // present the rings are, so it shrinks continuously instead of popping.
    public static double ScaleFor(Size size, double rings, bool fitRings)
    {
        var fill = Math.Min(size.Width, size.Height) / 2;
        // Ring presence is ignored here: the 156-unit ring radius maps to the half-side, so a
        // 200×120 tile gives 60 / 156 ≈ 0.385.
        if (fitRings) return fill / 156;
        // Example: a 200×120 tile gives fill 60, and rings 0.5 give fit 0.86 − 0.12 = 0.74, so the
        // scale is 60 × 0.74 / 100 = 0.444; full rings give fit 0.62.
        var fit = BodyFit + (-0.24 * Math.Clamp(rings, 0, 1));
        return fill * fit / 100;
    }

    // One frozen group per distinct face. A preset here never moves, so caching the painted frame is
    // exact.
    static readonly Dictionary<(int Shape, int Color, int Expression, DouState State), DrawingGroup> Statics = new();

    /// <summary>
    /// Renders one still frame at time 0 and freezes it so one group can be shared by every tile;
    /// the group stays in frame units and DrawStatic applies the tile's scale. Cached entries are
    /// never removed.
    /// </summary>
    public static DrawingGroup Static(DouIdentity identity, DouState state)
    {
        var key = (identity.Shape, identity.Color, identity.Expression, state);
        if (Statics.TryGetValue(key, out var cached)) return cached;
        var engine = new DouEngine(identity.Shape, identity.Expression, state);
        var frame = engine.Sample(0, 100, 1);
        var group = new DrawingGroup();
        using (var dc = group.Open()) DrawUnits(dc, frame, identity.Shape, identity.Color);
        group.Freeze();
        Statics[key] = group;
        return group;
    }
    public static void Draw(DrawingContext dc, Size size, DouFrame frame, int shape, int color, bool fitRings)
    {
        var scale = ScaleFor(size, frame, fitRings);
        // An empty tile gives a scale of 0, so nothing is pushed or drawn.
        if (scale <= 0) return;

        // Scales frame units and moves the frame's origin to the tile centre; the Pop below
        // restores the caller's transform.
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, size.Width / 2, size.Height / 2));
        DrawUnits(dc, frame, shape, color);
        dc.Pop();
    }

    public static void DrawStatic(DrawingContext dc, Size size, DouIdentity identity, DouState state, bool fitRings)
    {
        var geometry = Static(identity, state);
        // A frozen group has no frame to inspect, so ring presence comes from the state: Orbit
        // counts as full rings and any other state as none.
        var scale = ScaleFor(size, state == DouState.Orbit ? 1.0 : 0.0, fitRings);
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, size.Width / 2, size.Height / 2));
        dc.DrawDrawing(geometry);
        dc.Pop();
    }

    // Back arcs, body, eyes, notch, sprout, dots, notification, front arcs - in that order.
    public static void DrawUnits(DrawingContext dc, DouFrame frame, int shape, int color)
    {
        // Shape and colour indices are taken modulo 10, so 12 selects entry 2.
        var palette = DouAvatar.Palette[color % 10];
        var drawn = DouAvatar.Shapes[shape % 10];
        var body = BrushOf(palette.Hex);
        var eye = BrushOf(palette.EyeHex);

        // Each arc has two paths: Back is drawn here beneath the body and Front is drawn last over
        // everything, so a ring can pass behind the body and then in front of it.
        foreach (var arc in frame.Arcs)
            DrawArc(dc, arc, arc.Back);

        // DotsBehind chooses whether the dots go under the body here or over it after the body
        // block; only one of the two calls runs.
        if (frame.DotsBehind)
            DrawDots(dc, frame, palette);

        if (GeometryOf(frame.BodyPath) is { } bodyGeometry)
        {
            // This opacity stays pushed across the face features and the sprout, so fading the
            // body fades them too.
            dc.PushOpacity(Math.Clamp(frame.BodyAlpha, 0, 1));
            // A palette whose Rim is the literal "none" gets no outline.
            var rim = palette.Rim != "none" ? Stroke(palette.Rim, 2) : null;
            dc.DrawGeometry(body, rim, bodyGeometry);

            // Everything drawn on the face stays inside the body's own shape.
            dc.PushClip(bodyGeometry);

            foreach (var slot in frame.Eyes)
            {
                // An empty eye path has nothing to draw.
                if (GeometryOf(slot.D) is not { } eyeGeometry) continue;
                // Each eye carries its own affine matrix, applied inside the body's clip; the
                // transform and the opacity are popped in reverse order of pushing.
                dc.PushTransform(new MatrixTransform(slot.A, slot.B, slot.C, slot.Dd, slot.E, slot.F));
                dc.PushOpacity(Math.Clamp(DouAvatar.R2(slot.Alpha), 0, 1));
                dc.DrawGeometry(eye, null, eyeGeometry);
                dc.Pop();
                dc.Pop();
            }

            if (frame.Notch is { } notch)
                dc.DrawEllipse(eye, null, new Point(notch.X, notch.Y), notch.R, notch.R);

            // Ends only the clip; the body opacity pushed above still applies to the sprout.
            dc.Pop();

            // The sprout is drawn unclipped, and only while no notification is showing.
            if (drawn.DefaultCurl && frame.Sprout.Alpha > 0.05 && frame.Notif is null)
                DrawSprout(dc, frame.Sprout, palette.IsWhiteBean ? "#2563EB" : palette.Hex);

            // Pops the body opacity pushed at the start of this block.
            dc.Pop();
        }

        if (!frame.DotsBehind)
            DrawDots(dc, frame, palette);

        // The notification dot sits over the body and dots but under the front arcs, and it is not
        // clipped.
        if (frame.Notif is { } notif)
            dc.DrawEllipse(BrushOf("#2496E8"), null, new Point(notif.X, notif.Y), notif.R, notif.R);

        foreach (var arc in frame.Arcs)
            DrawArc(dc, arc, arc.Front);
    }

    static void DrawSprout(DrawingContext dc, DouSprout sprout, string hex)
    {
        // The spiral is stroked, not filled, so it is parsed without the fill-rule prefix; an
        // unparseable spiral draws nothing.
        if (GeometryOf(DouAvatar.SpiralFull, fill: false) is not { } geometry) return;

        // Matrix operations append, so the spiral is scaled by its alpha about its own origin,
        // then rotated by Swing degrees, then moved to (X, Y); as alpha rises the sprout both
        // grows and fades in.
        var m = Matrix.Identity;
        m.Scale(sprout.Alpha, sprout.Alpha);
        m.Rotate(sprout.Swing);
        m.Translate(sprout.X, sprout.Y);
        dc.PushTransform(new MatrixTransform(m));
        dc.PushOpacity(Math.Clamp(sprout.Alpha, 0, 1));

        var pen = new Pen(BrushOf(hex), 7.2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        dc.DrawGeometry(null, pen, geometry);

        dc.Pop();
        dc.Pop();
    }

    // A dot with a depth mixes the eye colour towards the body colour by that depth.
    static void DrawDots(DrawingContext dc, DouFrame frame, DouColor colorDef)
    {
        foreach (var dot in frame.Dots)
        {
            // With depth t the colour runs from the eye colour at t = 0 to the body colour at t =
            // 1; a dot with no depth uses the body colour.
            var brush = dot.Depth is { } t ? BrushOf(MixHex(colorDef.EyeHex, colorDef.Hex, t)) : BrushOf(colorDef.Hex);
            dc.PushOpacity(Math.Clamp(dot.Opacity, 0, 1));
            dc.DrawEllipse(brush, null, new Point(dot.X, dot.Y), dot.R, dot.R);
            dc.Pop();
        }
    }

    // Per-channel mix, halves rounded away from zero.
    static string MixHex(string from, string to, double t)
    {
        // Example: channels 0x20 and 0xE0 at t = 0.5 give 32 + 96 = 128, which is 0x80; channels 0
        // and 1 at t = 0.5 give 0.5, which rounds to 1.
        byte Mix(byte x, byte y) => (byte)Math.Round(x + ((y - x) * t), MidpointRounding.AwayFromZero);
        var a = ParseColor(from);
        var b = ParseColor(to);
        // The result is six uppercase hex digits with no alpha, so mixes that round to the same
        // channels share one BrushOf entry.
        return $"#{Mix(a.R, b.R):X2}{Mix(a.G, b.G):X2}{Mix(a.B, b.B):X2}";
    }

    // Arc paths vary from frame to frame, so they are parsed without the cache.
    static void DrawArc(DrawingContext dc, DouArcFrame arc, string path)
    {
        // Empty paths, non-positive opacity and unparseable paths are all skipped without drawing.
        if (path.Length == 0 || arc.Opacity <= 0.0 || GeometryOf(path, fill: false, cache: false) is not { } geometry) return;

        // Absolute mapping puts the gradient ends in frame units, so the shading follows the arc's
        // own X1,Y1 to X2,Y2 line rather than its bounding box; Stops needs at least three
        // entries.
        var dark = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(arc.X1, arc.Y1),
            EndPoint = new Point(arc.X2, arc.Y2),
            GradientStops =
            {
                new GradientStop(ParseColor(arc.Stops[0]), 0),
                new GradientStop(ParseColor(arc.Stops[1]), 0.5),
                new GradientStop(ParseColor(arc.Stops[2]), 1),
            },
        };
        dark.Freeze();

        var pen = new Pen(dark, arc.Width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        pen.Freeze();

        dc.PushOpacity(Math.Clamp(DouAvatar.R2(arc.Opacity), 0, 1));
        dc.DrawGeometry(null, pen, geometry);
        dc.Pop();
    }

    // Parsed geometries are frozen and, when asked for, cached (up to 512 entries).
    static Geometry? GeometryOf(string path, bool fill = true, bool cache = true)
    {
        // Null and empty paths mean no drawing.
        if (string.IsNullOrEmpty(path)) return null;
        if (cache && Geometries.TryGetValue(path, out var cached)) return cached;

        try
        {
            // The "F1 " prefix selects the Nonzero fill rule for filled shapes; stroked paths keep
            // the path-markup default, and a fill rule does not change a pen's stroke.
            var geometry = Geometry.Parse((fill ? "F1 " : string.Empty) + path);
            geometry.Freeze();
            // Past 512 entries, new paths are still parsed and returned but are parsed again on
            // every call.
            if (cache && Geometries.Count < 512) Geometries[path] = geometry;
            return geometry;
        }
        catch (FormatException)
        {
            // A malformed path loses its one drawing, not the whole tile.
            return null;
        }
    }

    /// <summary>
    /// Brushes are frozen, so one instance can be shared by every drawing that uses that hex
    /// string.
    /// </summary>
    public static Brush BrushOf(string hex)
    {
        if (Brushes.TryGetValue(hex, out var cached)) return cached;
        var brush = new SolidColorBrush(ParseColor(hex));
        brush.Freeze();
        return Brushes[hex] = brush;
    }

    static Pen Stroke(string hex, double width)
    {
        var pen = new Pen(BrushOf(hex), width);
        pen.Freeze();
        return pen;
    }

    // Only the low three bytes are read, so a leading alpha byte is ignored.
    public static Color ParseColor(string hex)
    {
        // Reads the digits after any leading '#' as one hexadecimal number; a three-digit form is
        // not expanded, so "#FFF" reads as 0x000FFF.
        var value = Convert.ToUInt32(hex.TrimStart('#'), 16);
        return Color.FromRgb((byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF));
    }
}

/// <summary>
/// A live, animated single avatar: each render samples the engine at the elapsed clock, and a shape
/// change morphs in place when client-area animation is enabled.
/// </summary>
public sealed class DouAvatarPreview : FrameworkElement
{
    /// <summary>
    /// AffectsRender repaints on any preset change; the callback also decides whether the engine is
    /// rebuilt or animated.
    /// </summary>
    public static readonly DependencyProperty PresetProperty = DependencyProperty.Register(
        nameof(Preset), typeof(DouPreset), typeof(DouAvatarPreview),
        new FrameworkPropertyMetadata(new DouPreset(0, 0), FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((DouAvatarPreview)d).OnPresetChanged()));

    /// <summary>
    /// A new expression discards the engine, so the next render builds one with it and the change
    /// shows without a transition.
    /// </summary>
    public static readonly DependencyProperty ExpressionProperty = DependencyProperty.Register(
        nameof(Expression), typeof(int), typeof(DouAvatarPreview),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((DouAvatarPreview)d)._engine = null));

    readonly DateTime _born = DateTime.UtcNow;
    DouEngine? _engine;
    DispatcherTimer? _timer;

    public DouPreset Preset { get => (DouPreset)GetValue(PresetProperty); set => SetValue(PresetProperty, value); }
    public int Expression { get => (int)GetValue(ExpressionProperty); set => SetValue(ExpressionProperty, value); }

    /// <summary>
    /// Seconds since the control was created, plus 10; Sample and SetShape both read this one
    /// clock.
    /// </summary>
    double Now => (DateTime.UtcNow - _born).TotalSeconds + 10;

    void OnPresetChanged()
    {
        // Without animation (or before the first render) the engine is simply rebuilt on the next render.
        if (_engine is null || !SystemParameters.ClientAreaAnimation)
        {
            // The render that AffectsRender queues then builds a fresh engine with the new shape,
            // so the shape swaps without a morph.
            _engine = null;
            return;
        }

        // A colour-only change leaves the engine alone; the repaint reads the new colour from
        // Preset.
        if (_engine.ShapeIndex != Preset.Shape)
        {
            _engine.SetShape(Preset.Shape, Now);
            // The timer is created once and reused, and removing the handler before adding it
            // keeps a single Tick handler however many changes arrive.
            _timer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = BloubMotionClock.Interval };
            _timer.Tick -= OnTick;
            _timer.Tick += OnTick;
            _timer.Start();
        }
    }

    void OnTick(object? sender, EventArgs e)
    {
        InvalidateVisual();
        // Repaints on each tick and then stops once the morph has settled or the engine was
        // discarded; a later shape change restarts it.
        if (_engine is null || _engine.IsSettled(Now)) _timer?.Stop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Built lazily so that a discarded engine is rebuilt from the current Shape and
        // Expression, always in the Idle state.
        _engine ??= new DouEngine(Preset.Shape, Expression, DouState.Idle);
        var frame = _engine.Sample(Now, 100, 0);
        // Unlike DouPainter.ScaleFor, the body here fills a fixed 0.8 of the half-side: a 200×200
        // element gives 100 × 0.8 / 100 = 0.8.
        var fit = Math.Min(RenderSize.Width, RenderSize.Height) / 2 * 0.8 / 100;
        dc.PushTransform(new MatrixTransform(fit, 0, 0, fit, RenderSize.Width / 2, RenderSize.Height / 2));
        DouPainter.DrawUnits(dc, frame, Preset.Shape, Preset.Color);
        dc.Pop();
    }
}

// ---- the gallery rows ----------------------------------------------------------------------------

// The preset pickers: a row of shapes and a row of colours, each cell a drawn swatch, with the
// current choice ringed.
public sealed class DouPresetRows : StackPanel
{
    /// <summary>
    /// Two-way by default so a binding receives user picks; any change, from a pick or from the
    /// binding, runs Refresh, which repaints the swatches.
    /// </summary>
    public static readonly DependencyProperty PresetProperty = DependencyProperty.Register(
        nameof(Preset), typeof(DouPreset), typeof(DouPresetRows),
        new FrameworkPropertyMetadata(new DouPreset(0, 0), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((DouPresetRows)d).Refresh()));

    const double ShapeSwatch = 38;
    const double ColorSwatch = 30;

    readonly List<ToggleSwatch> _shapes = new();
    readonly List<ToggleSwatch> _colors = new();

    /// <summary>
    /// Raised only for picks made in these rows, after Preset has been set; external changes to
    /// Preset do not raise it.
    /// </summary>
    public event Action<DouPreset>? PresetChanged;

    public DouPreset Preset { get => (DouPreset)GetValue(PresetProperty); set => SetValue(PresetProperty, value); }

    public DouPresetRows()
    {
        Children.Add(Label("形状"));
        // The negative horizontal margin offsets each swatch's 3-unit margin, so the outer
        // swatches line up with the label.
        var shapes = new WrapPanel { Margin = new Thickness(-3, 0, -3, 0) };
        for (var i = 0; i < 10; i++)
        {
            // A for-loop variable is shared across iterations, so each closure needs its own copy;
            // capturing i would make every swatch see 10.
            var index = i;
            // Preset.Color is read at paint time, not when the swatch is built, so the shape
            // swatches follow the chosen colour.
            var swatch = new ToggleSwatch(ShapeSwatch, (dc, size) => DouPainter.DrawStatic(dc, size, new DouIdentity(0, index, Preset.Color, 0), DouState.Idle, fitRings: false));
            AutomationProperties.SetName(swatch, "形状 " + DouAvatar.Shapes[index].Name);
            swatch.ToolTip = DouAvatar.Shapes[index].Name;
            swatch.Picked += () => Pick(Preset with { Shape = index });
            _shapes.Add(swatch);
            shapes.Children.Add(swatch);
        }
        Children.Add(shapes);

        Children.Add(Label("颜色", top: 14));
        var colors = new WrapPanel { Margin = new Thickness(-3, 0, -3, 0) };
        for (var i = 0; i < 10; i++)
        {
            var index = i;
            var color = DouAvatar.Palette[i];
            var swatch = new ToggleSwatch(ColorSwatch, (dc, size) =>
            {
                // A 30-unit swatch gives a radius of 10, which leaves room for the hover halo and
                // the selection ring.
                var radius = Math.Min(size.Width, size.Height) / 2 - 5;
                // A colour without a rim gets a divider-coloured ring.
                var rim = color.Rim != "none"
                    ? new Pen(DouPainter.BrushOf(color.Rim), 1.5)
                    : new Pen(TryFindResource("Divider") as Brush ?? Brushes.Gray, 1);
                dc.DrawEllipse(DouPainter.BrushOf(color.Hex), rim, new Point(size.Width / 2, size.Height / 2), radius, radius);
            });
            AutomationProperties.SetName(swatch, "颜色 " + color.Name);
            swatch.ToolTip = color.Name;
            swatch.Picked += () => Pick(Preset with { Color = index });
            _colors.Add(swatch);
            colors.Children.Add(swatch);
        }
        Children.Add(colors);

        // Marks the initial selection, since the property callback does not run for the default
        // value.
        Refresh();
    }

    void Pick(DouPreset preset)
    {
        // DouPreset compares by value, so picking the current cell again does nothing and raises
        // no event.
        if (preset == Preset) return;
        // Setting Preset runs Refresh through the property callback before the event fires.
        Preset = preset;
        PresetChanged?.Invoke(preset);
    }

    // Shape swatches are painted in the current colour, so they repaint on every change.
    void Refresh()
    {
        for (var i = 0; i < _shapes.Count; i++)
        {
            _shapes[i].IsSelected = i == Preset.Shape;
            _shapes[i].InvalidateVisual();
        }

        // Colour swatches do not depend on the shape, so only their selection is updated, and
        // IsSelected repaints only the cells whose state flips.
        for (var i = 0; i < _colors.Count; i++)
            _colors[i].IsSelected = i == Preset.Color;
    }

    // A drawn swatch with a hover halo and an accent ring around the current choice.
    sealed class ToggleSwatch : FrameworkElement
    {
        /// <summary>
        /// Paints the cell's content between the hover halo and the selection ring, given the
        /// element's render size.
        /// </summary>
        readonly Action<DrawingContext, Size> _paint;
        bool _selected;

        public ToggleSwatch(double edge, Action<DrawingContext, Size> paint)
        {
            _paint = paint;
            Width = Height = edge;
            Margin = new Thickness(3);
            Focusable = true;
            Cursor = System.Windows.Input.Cursors.Hand;
            // The default focus rectangle is removed; keyboard focus shows as the same halo as
            // hover.
            FocusVisualStyle = null;
        }

        public event Action? Picked;
        public bool IsSelected { get => _selected; set { if (_selected == value) return; _selected = value; InvalidateVisual(); } }

        /// <summary>
        /// Hover and focus change only the halo, so each of these transitions just repaints.
        /// </summary>
        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e) => InvalidateVisual();
        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e) => InvalidateVisual();
        protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e) => InvalidateVisual();
        protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e) => InvalidateVisual();

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click also takes keyboard focus, so Space or Enter can pick again afterwards.
            Focus();
            Picked?.Invoke();
            e.Handled = true;
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Only Space and Enter pick the focused cell; other keys are left unhandled.
            if (e.Key is System.Windows.Input.Key.Space or System.Windows.Input.Key.Enter)
            {
                Picked?.Invoke();
                e.Handled = true;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            var center = new Point(RenderSize.Width / 2, RenderSize.Height / 2);
            var radius = Math.Min(RenderSize.Width, RenderSize.Height) / 2;
            if (IsMouseOver || IsKeyboardFocused)
                dc.DrawEllipse(Resource("SidebarHover"), null, center, radius, radius);
            _paint(dc, RenderSize);
            if (_selected)
            {
                // A radius one unit smaller with a 2-unit pen keeps the ring's stroke inside the
                // element's bounds.
                var ring = new Pen(Resource("Accent"), 2);
                ring.Freeze();
                dc.DrawEllipse(null, ring, center, radius - 1, radius - 1);
            }
        }

        /// <summary>
        /// A missing theme resource falls back to gray.
        /// </summary>
        Brush Resource(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    static TextBlock Label(string text, double top = 0)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, top, 0, 8),
        };
        // A resource reference rather than a one-time lookup, so the label follows later changes
        // to PrimaryText.
        label.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        return label;
    }
}
