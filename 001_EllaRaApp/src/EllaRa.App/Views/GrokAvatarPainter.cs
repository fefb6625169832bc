namespace EllaRa.App.Views;

using System.Windows;
using System.Windows.Media;
using EllaRa.Core.Ui;

/// <summary>
/// Paints bot avatars: the organic shape-0 avatar with its swaying eye group
/// and working glow, the glyph shapes with their ink gradient and working
/// ring, and the backdrop, border and rings of image avatars.
/// </summary>
internal static class GrokAvatarPainter
{
    // --- Per-view dispatch ---
    /// <summary>
    /// Draws the avatar for a view identity: its glyph shape when the stored
    /// avatar names one, else the per-view derivation over
    /// <paramref name="rawColor"/>.
    /// </summary>
    public static void DrawFor(DrawingContext dc, Size size, string identity,
        string rawColor, bool working, double time, double amplitude)
    {
        // A zero or negative size draws nothing. This also keeps the later divisions by the extent
        // away from zero.
        if (size.Width <= 0 || size.Height <= 0) return;
        // A null colour becomes empty before parsing, so the parse never sees null.
        ParsedBotAvatar parsed = GrokAvatar.ParseBotAvatar((rawColor ?? string.Empty).Trim());
        GrokAvatarSpec spec = GrokAvatar.ForView(identity, rawColor);
        // Only a non-image value that names a shape takes the glyph path. Images and values
        // without a shape index fall through to the organic avatar.
        if (!parsed.IsImage && parsed.ShapeIndex is { } shapeIndex)
        {
            DrawShape(dc, size, shapeIndex, spec.ColorDef, working, time, amplitude);
            return;
        }
        Draw(dc, size, spec, working, time, amplitude);
    }

    // --- Organic avatar (shape 0) ---
    /// <summary>
    /// Draws the organic avatar. <paramref name="working"/> adds the full
    /// single-tone halo; <paramref name="amplitude"/> (0..1) drives the
    /// morph, the per-family body motion and a partial halo. The drop
    /// shadow layers are drawn only while the halo is below full strength.
    /// </summary>
    public static void Draw(
        DrawingContext dc, Size size, GrokAvatarSpec spec,
        bool working, double time, double amplitude)
    {
        // The smaller side sets the scale, so the avatar fits non-square sizes. For example,
        // 240x120 gives unit 1.
        double extent = Math.Min(size.Width, size.Height);
        double unit = extent / 120.0;
        var organic = Organic(spec.Seed);
        var ink = Solid(spec.ColorDef.Hex);

        Geometry body;
        if (amplitude > 0)
        {
            double cycle = Fraction(time / spec.MorphDurationS);
            // This is a triangle wave over the cycle: 0 -> 1 at mid-cycle -> 0. The morph
            // therefore returns to the first chain without a jump. At cycle 0.25 and amplitude
            // 0.5, t is 0.25.
            double t = (cycle < 0.5 ? cycle * 2 : 2 - cycle * 2) * amplitude;
            body = Morph(organic.A, organic.B, t);
        }
        else
        {
            body = organic.PathA;
        }

        // Maps the 120-unit design space, centred on (0,0), onto the canvas centre. An extent of
        // 240 gives 2 px per unit.
        dc.PushTransform(new MatrixTransform(unit, 0, 0, unit,
            size.Width / 2, size.Height / 2));

        // Whole body moves as one rigid unit (transform sits OUTSIDE the eye
        // rotation).
        Matrix bodyTransform = amplitude > 0
            ? WorkingBodyMatrix(spec.ShapeFamily, time, amplitude)
            : Matrix.Identity;
        // The push is skipped for identity, so the Pop below must test the same flag to keep
        // pushes and pops balanced.
        bool hasBodyTransform = !bodyTransform.IsIdentity;
        if (hasBodyTransform) dc.PushTransform(new MatrixTransform(bodyTransform));

        // Working forces the full halo. Otherwise the amplitude gives a partial one, and any value
        // below 1 also brings in the shadows.
        double glowFactor = working ? 1 : amplitude;
        if (glowFactor > 0)
        {
            // With extent 120: Round(19.2) = 19, and 19/120*0.9 = 0.1425. That gives spread
            // 1.1425, and 1.2565 for the outer layer.
            double spread = 1 + Math.Round(extent * 0.16) / extent * 0.9;
            DrawHalo(dc, body, Solid(WithAlpha(spec.ColorDef.Hex, (byte)(85 * glowFactor))), spread);
            DrawHalo(dc, body, Solid(WithAlpha(spec.ColorDef.Hex, (byte)(42 * glowFactor))), 1 + (spread - 1) * 1.8);
        }
        if (glowFactor < 1)
        {
            // Dividing by the unit keeps the drop constant on screen at any size. At extent 60,
            // the unit is 0.5 and the offset is 4 units.
            double offset = 2.0 / unit; // 2 SVG units ~ 2 CSS px
            // The far layer goes down first and the near layer over it, and the body is painted
            // last on top of both.
            DrawOffset(dc, body, ShadowFar, 0, offset * 1.4, spread: 1.03);
            DrawOffset(dc, body, ShadowNear, 0, offset, spread: 1);
        }
        dc.DrawGeometry(ink, null, body);
        // Popped before the eyes, so the eyes get only their own rotation about the centre.
        if (hasBodyTransform) dc.Pop();

        // Eyes sway inside.
        dc.PushTransform(new RotateTransform(spec.EyeRotateDeg));
        var eyeBrush = Solid("#0B0C0E");
        dc.DrawGeometry(eyeBrush, null, LeftEye);
        dc.DrawGeometry(eyeBrush, null, RightEye);
        dc.Pop();

        // Matches the design-space transform pushed first.
        dc.Pop();
    }

    /// <summary>Blend between the first point chain (t = 0) and the second
    /// chain (t = 1), rebuilt as a closed chain of cubic segments.</summary>
    private static Geometry Morph(
        (double X, double Y)[] a, (double X, double Y)[] b, double t)
    {
        // Both chains must have the same, non-zero number of points; b is indexed by a's count,
        // and points[0] must exist.
        int count = a.Length;
        var points = new Point[count];
        for (int i = 0; i < count; i++)
            points[i] = new Point(
                a[i].X + (b[i].X - a[i].X) * t,
                a[i].Y + (b[i].Y - a[i].Y) * t);

        var geometry = new StreamGeometry();
        using (StreamGeometryContext c = geometry.Open())
        {
            // The last segment (i = count - 1) ends at points[0], which closes the loop.
            c.BeginFigure(points[0], isFilled: true, isClosed: true);
            for (int i = 0; i < count; i++)
            {
                // Indices wrap so the chain is closed; adding count avoids a negative remainder at
                // i = 0. The control points p1 + (p2 - p0)/6 make a smooth curve through every
                // point.
                Point p0 = points[(i - 1 + count) % count];
                Point p1 = points[i];
                Point p2 = points[(i + 1) % count];
                Point p3 = points[(i + 2) % count];
                c.BezierTo(
                    new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6),
                    new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6),
                    p2,
                    isStroked: true,
                    isSmoothJoin: true);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    private sealed record OrganicCache(
        (double X, double Y)[] A, (double X, double Y)[] B, Geometry PathA);

    /// <summary>
    /// Entries are only added, never removed: one per seed.
    /// </summary>
    private static readonly Dictionary<long, OrganicCache> OrganicCaches = new();

    private static OrganicCache Organic(long seed)
    {
        if (!OrganicCaches.TryGetValue(seed, out OrganicCache? organic))
        {
            // The two chains are the morph ends (0 and 0.42). PathA is the still shape used when
            // the amplitude is 0.
            organic = new OrganicCache(
                GrokAvatar.OrganicAvatarPoints(seed, 0),
                GrokAvatar.OrganicAvatarPoints(seed, 0.42),
                Frozen(Geometry.Parse(GrokAvatar.OrganicAvatarPath(seed, 0))));
            OrganicCaches[seed] = organic;
        }
        return organic;
    }

    // Per-design motion families; families 3 and 4 share one motion, as do
    // 5 and 9, and 2 and 8.
    private readonly record struct Key(double At, double Tx, double Ty, double Rot, double Sx, double Sy);
    // Scale happens ABOUT (0, origin) then the key adds its translation.
    private enum Order { TranslateScale, RotateTranslate, RotateScale }
    /// <summary>
    /// Period is in seconds, and the key At values run from 0 to 1. Keys must be in ascending At
    /// order for Sample, and each family's first and last keys match, so the loop has no seam.
    /// </summary>
    private sealed record Family(
        double Period, Order Order, double OriginY, Key[] Keys);
    private static readonly Family Float = new(1.8, Order.TranslateScale, 0, new Key[] {
        new(0, 0, 2, 0, 1.02, 1), new(0.5, 0, -3, 0, 0.98, 1), new(1, 0, 2, 0, 1.02, 1) });
    private static readonly Family Stretch = new(1.35, Order.TranslateScale, 0, new Key[] {
        new(0, 0, 2, 0, 1.04, 0.96), new(0.5, 0, -3, 0, 0.96, 1.05), new(1, 0, 2, 0, 1.04, 0.96) });
    private static readonly Family Sway = new(1.6, Order.RotateTranslate, 0, new Key[] {
        new(0, -1, 0, -3, 1, 1), new(0.5, 1, 0, 3, 1, 1), new(1, -1, 0, -3, 1, 1) });
    private static readonly Family Turn = new(2.4, Order.RotateScale, 0, new Key[] {
        new(0, 0, 0, -4, 0.98, 0.98), new(0.5, 0, 0, 4, 1.04, 1.04), new(1, 0, 0, -4, 0.98, 0.98) });
    private static readonly Family Squash = new(1.35, Order.TranslateScale, 0, new Key[] {
        new(0, 0, 0, 0, 1.04, 0.96), new(0.5, 0, 0, 0, 0.96, 1.04), new(1, 0, 0, 0, 1.04, 0.96) });
    /// <summary>
    /// The peak sits at 0.45, so the swell is quicker than the shrink.
    /// </summary>
    private static readonly Family Pulse = new(1.1, Order.TranslateScale, 0, new Key[] {
        new(0, 0, 0, 0, 0.96, 0.96), new(0.45, 0, 0, 0, 1.06, 1.06), new(1, 0, 0, 0, 0.96, 0.96) });
    /// <summary>
    /// This family pivots about (0, -36) in design units rather than the centre.
    /// </summary>
    private static readonly Family RingFamily = new(1.35, Order.RotateScale, -36, new Key[] {
        new(0, 0, 0, -4, 1, 1), new(0.35, 0, 0, 5, 1, 1), new(0.65, 0, 0, -3, 1, 1), new(1, 0, 0, -4, 1, 1) });

    private static Family FamilyOf(int shapeFamily)
    {
        switch (shapeFamily)
        {
            case 0: return Float;
            case 1: return Stretch;
            case 2:
            case 8: return Sway;
            case 3:
            case 4: return Turn;
            case 5:
            case 9: return Squash;
            case 6: return Pulse;
            case 7: return RingFamily;
            default: return Float;
        }
    }

    /// <summary>The whole body transform about the disc centre: the
    /// family's motion is applied about (0, origin) in the family's own
    /// order, scaled down by the amplitude.</summary>
    private static Matrix WorkingBodyMatrix(int shapeFamily, double time, double amplitude)
    {
        Family family = FamilyOf(shapeFamily);
        Key state = Sample(family.Keys, Fraction(time / family.Period));
        double tx = state.Tx * amplitude;
        double ty = state.Ty * amplitude;
        double rot = state.Rot * amplitude;
        // The amplitude scales the deviation from 1. For example, Sx 1.04 at amplitude 0.5 gives
        // 1.02.
        double sx = 1 + (state.Sx - 1) * amplitude;
        double sy = 1 + (state.Sy - 1) * amplitude;
        var m = Matrix.Identity;
        // WPF Matrix calls append, so the steps run in call order: move the pivot to the origin,
        // apply the motion, then move it back.
        m.Translate(0, -family.OriginY);
        switch (family.Order)
        {
            case Order.TranslateScale:
                // Scale is applied before the key's translation, so the translation is not scaled.
                m.Scale(sx, sy);
                m.Translate(tx, ty);
                break;
            case Order.RotateTranslate:
                m.Translate(tx, ty);
                m.Rotate(rot);
                break;
            case Order.RotateScale:
                m.Scale(sx, sy);
                m.Rotate(rot);
                break;
        }
        m.Translate(0, family.OriginY);
        return m;
    }

    /// <summary>
    /// Returns the eased value in the first segment whose end is at or past the position. With one
    /// key it returns that key, and an empty array throws at keys[^1].
    /// </summary>
    private static Key Sample(Key[] keys, double at)
    {
        for (int i = 0; i < keys.Length - 1; i++)
        {
            var from = keys[i];
            var to = keys[i + 1];
            if (at <= to.At)
            {
                // Equal At values would divide by zero, so a zero-length segment starts at its
                // first key.
                double local = to.At > from.At ? (at - from.At) / (to.At - from.At) : 0;
                double eased = CubicBezier(0.42, 0, 0.58, 1, local);
                return new Key(at,
                    Lerp(from.Tx, to.Tx, eased), Lerp(from.Ty, to.Ty, eased),
                    Lerp(from.Rot, to.Rot, eased),
                    Lerp(from.Sx, to.Sx, eased), Lerp(from.Sy, to.Sy, eased));
            }
        }
        return keys[^1];
    }

    // --- Glyph shapes ---
    /// <summary>Draws a glyph shape over its ink gradient with two eye
    /// highlights. While working, the ring turns behind the shape, the shape
    /// enlarges, breathes in opacity and shows a halo; otherwise it gets a
    /// drop shadow.</summary>
    public static void DrawShape(
        DrawingContext dc, Size size, int shapeIndex, GrokColorDef colorDef,
        bool working, double time, double amplitude)
    {
        // Canvas is 259 SVG units (the glyph geometry + its 15-unit margin).
        double extent = Math.Min(size.Width, size.Height);
        // 259 units cover the glyph plus a 15-unit margin on each side.
        double unit = extent / 259.0;
        Geometry shape = Shape(shapeIndex);
        var centre = new Point(size.Width / 2, size.Height / 2);

        if (working)
            DrawRing(dc, size, Ring(colorDef.Light), time, withDot: true);

        // Working enlarges the shape about the canvas centre and lets it
        // breathe in opacity.
        double breathe = 1;
        double enlarge = 1;
        if (working)
        {
            enlarge = 1.04;
            if (amplitude > 0)
            {
                double c = Fraction(time / 2.0);
                double t = c < 0.5 ? c * 2 : 2 - c * 2;
                // At full amplitude, the opacity dips from 1 to 0.5 at mid-cycle of a 2 s loop.
                // Working with amplitude 0 stays fully opaque.
                breathe = 1 - 0.5 * CubicBezier(0.4, 0, 0.6, 1, t) * amplitude;
            }
        }

        // Pushed as enlarge, then opacity, then glyph. They are popped in reverse below, and the
        // opacity pop must use the same breathe < 1 test.
        dc.PushTransform(new ScaleTransform(enlarge, enlarge, centre.X, centre.Y));
        if (breathe < 1) dc.PushOpacity(breathe);
        dc.PushTransform(new MatrixTransform(unit, 0, 0, unit,
            (size.Width - extent) / 2 + 15 * unit,
            (size.Height - extent) / 2 + 15 * unit));

        if (working)
        {
            string light = colorDef.Light;
            // The halos and the shadows both scale about (114.2705, 114.2705) in glyph units.
            // Changing one origin without the other shifts them apart.
            DrawHalo(dc, shape, Solid(WithAlpha(light, 80)), 1.06, 114.2705);
            DrawHalo(dc, shape, Solid(WithAlpha(light, 40)), 1.12, 114.2705);
        }
        else
        {
            double offset = 2.0 / unit; // 2 SVG units ~ 2 CSS px
            DrawOffset(dc, shape, ShadowFar, 0, offset * 1.5, spread: 1.02, 114.2705);
            DrawOffset(dc, shape, ShadowNear, 0, offset, spread: 1, 114.2705);
        }
        dc.DrawGeometry(Ink(colorDef), null, shape);

        var shine = Solid(colorDef.EyeColor);
        dc.DrawEllipse(shine, null, new Point(85.2705, 106.2705), 10, 7);
        dc.DrawEllipse(shine, null, new Point(143.2705, 106.2705), 10, 7);

        dc.Pop(); // glyph transform
        if (breathe < 1) dc.Pop();
        dc.Pop(); // enlarge
    }

    /// <summary>Geometry shapes, built once from their
    /// <see cref="GrokAvatar.ShapePath"/> data and frozen.</summary>
    private static Geometry Shape(int index)
    {
        if (!ShapeCache.TryGetValue(index, out Geometry? geometry))
        {
            geometry = Frozen(Geometry.Parse(GrokAvatar.ShapePath(index)));
            ShapeCache[index] = geometry;
        }
        return geometry;
    }

    /// <summary>Light-to-dark diagonal ink.</summary>
    private static Brush Ink(GrokColorDef colorDef)
    {
        // Lookups ignore case, so "#FFF" and "#fff" share one brush.
        string key = colorDef.Light + colorDef.Dark;
        if (!InkCache.TryGetValue(key, out Brush? brush))
        {
            brush = Frozen(new LinearGradientBrush(
                ParseColor(colorDef.Light), ParseColor(colorDef.Dark),
                new Point(0, 0), new Point(1, 1)));
            InkCache[key] = brush;
        }
        return brush;
    }

    /// <summary>The working ring's stroke: white (0%) -> 90% tint (60%) ->
    /// transparent tint (100%) from (2,2) to (46,46).</summary>
    private static Brush Ring(string light)
    {
        if (!RingCache.TryGetValue(light, out Brush? brush))
        {
            Color tint = ParseColor(light);
            // Absolute mapping places the gradient in the ring's 48-unit space, so it turns with
            // the ring.
            var gradient = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(2, 2),
                EndPoint = new Point(46, 46),
            };
            gradient.GradientStops.Add(new GradientStop(Colors.White, 0));
            gradient.GradientStops.Add(new GradientStop(
                Color.FromArgb(230, tint.R, tint.G, tint.B), 0.6));
            gradient.GradientStops.Add(new GradientStop(
                Color.FromArgb(0, tint.R, tint.G, tint.B), 1));
            brush = Frozen(gradient);
            RingCache[light] = brush;
        }
        return brush;
    }

    private static readonly Dictionary<int, Geometry> ShapeCache = new();
    private static readonly Dictionary<string, Brush> InkCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Brush> RingCache = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Geometry RingArc = BuildRingArc();

    private static readonly Geometry LeftEye = Frozen(
        new RectangleGeometry(new Rect(-14, -12, 7, 24), radiusX: 3.5, radiusY: 3.5));
    private static readonly Geometry RightEye = Frozen(
        new RectangleGeometry(new Rect(7, -12, 7, 24), radiusX: 3.5, radiusY: 3.5));

    // --- Image identities ---
    /// <summary>Draws the image avatar's elliptical backdrop over two
    /// slightly lowered shadow ellipses.</summary>
    public static void DrawImageBackdrop(DrawingContext dc, Size size)
    {
        var centre = new Point(size.Width / 2, size.Height / 2);
        double rx = size.Width / 2;
        double ry = size.Height / 2;
        // Both shadows sit lower than the backdrop and are drawn before it, so only their lower
        // rims show.
        dc.DrawEllipse(ShadowFar, null, new Point(centre.X, centre.Y + 2.6), rx + 0.8, ry + 0.8);
        dc.DrawEllipse(ShadowNear, null, new Point(centre.X, centre.Y + 1.6), rx, ry);
        dc.DrawEllipse(ImageBackdrop, null, centre, rx, ry);
    }

    private static readonly Brush ImageBackdrop = Solid(ParseColor("#f1f1ee"));
    private static readonly Pen ImageBorder = Frozen(new Pen(
        Solid(Color.FromArgb(20, 0, 0, 0)), 1));
    private static readonly Brush ShadowNear = Solid(Color.FromArgb(48, 0, 0, 0));
    private static readonly Brush ShadowFar = Solid(Color.FromArgb(22, 0, 0, 0));
    private static readonly Brush White = Solid(Colors.White);

    public static void DrawImageBorder(DrawingContext dc, Size size)
    {
        // Inset by half the 1 px pen, so the stroke stays inside the bounds.
        dc.DrawEllipse(null, ImageBorder, new Point(size.Width / 2, size.Height / 2),
            size.Width / 2 - 0.5, size.Height / 2 - 0.5);
    }

    /// <summary>The dwell breath scale: 1 at rest, swelling up to
    /// 1 + 0.07 * amplitude over a 1.6 s cycle.</summary>
    public static double Breathe(double time, double amplitude)
    {
        if (amplitude <= 0) return 1;
        double cycle = Fraction(time / 1.6);
        double t = cycle < 0.5 ? cycle * 2 : 2 - cycle * 2;
        return 1 + 0.07 * CubicBezier(0.42, 0, 0.58, 1, t) * amplitude;
    }

    /// <summary>Brightens the image avatar with a white wash that follows
    /// the breath scale.</summary>
    public static void DrawBrighten(DrawingContext dc, Size size, double breathe)
    {
        // Inverts Breathe: 0.07 must match its swell. For example, breathe 1.035 gives strength
        // 0.5 and alpha 13.
        double strength = (breathe - 1) / 0.07;
        if (strength <= 0) return;
        dc.DrawEllipse(Solid(Color.FromArgb((byte)(26 * strength), 255, 255, 255)), null,
            new Point(size.Width / 2, size.Height / 2), size.Width / 2, size.Height / 2);
    }

    /// <summary>The working rings around the image avatar: three layered
    /// ellipses that follow the breath, then the shared turning ring with
    /// its glow.</summary>
    public static void DrawImageRing(
        DrawingContext dc, Size size, double time, double breathe)
    {
        var centre = new Point(size.Width / 2, size.Height / 2);
        // The +1 keeps the innermost ring just outside the breathing image.
        double rx = size.Width / 2 * breathe + 1;
        double ry = size.Height / 2 * breathe + 1;
        var outer = Color.FromArgb(38, 0x25, 0x63, 0xeb);
        var middle = Color.FromArgb(77, 0x25, 0x63, 0xeb);
        dc.DrawEllipse(null, Stroke(outer, 8), centre, rx + 2, ry + 2);
        dc.DrawEllipse(null, Stroke(middle, 4), centre, rx + 1, ry + 1);
        dc.DrawEllipse(null, Stroke(ParseColor("#2563eb"), 2), centre, rx, ry);
        DrawRing(dc, size, Solid("#2563eb"), time, withDot: false,
            glow: Color.FromArgb(64, 0x25, 0x63, 0xeb));
    }

    /// <summary>The turning ring: a 3.2-unit stroke on a 48-unit canvas, a
    /// full 360 deg turn over 1.2 s on cubic-bezier(0.4,0,0.2,1), with an
    /// optional white 2.8-unit dot at (43,24) and an optional 7-unit glow
    /// stroke behind.</summary>
    private static void DrawRing(
        DrawingContext dc, Size size, Brush stroke, double time, bool withDot,
        Color? glow = null)
    {
        // The extra 8 px let the ring overhang the avatar. At extent 40 the unit is 1, so radius
        // 22 reaches 2 px past the 20 px edge.
        double unit = (Math.Min(size.Width, size.Height) + 8) / 48.0;
        // Eases within each 1.2 s turn. The wrap from 360 back to 0 shows no jump.
        double angle = 360 * CubicBezier(0.4, 0, 0.2, 1, Fraction(time / 1.2));
        dc.PushTransform(new MatrixTransform(unit, 0, 0, unit,
            size.Width / 2 - 24 * unit, size.Height / 2 - 24 * unit));
        // Turns about the centre of the 48-unit canvas.
        dc.PushTransform(new RotateTransform(angle, 24, 24));
        Geometry path = RingArc;
        if (glow is { } glowColor)
            dc.DrawGeometry(null, Stroke(glowColor, 7, round: true), path);
        dc.DrawGeometry(null, Stroke(stroke, 3.2, round: true), path);
        if (withDot)
            dc.DrawEllipse(White, null, new Point(43, 24), 2.8, 2.8);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>A clockwise arc of the 22-radius circle centred (24,24),
    /// from about -34 deg to about 117 deg, frozen once and shared by all
    /// ring strokes.</summary>
    private static Geometry BuildRingArc()
    {
        // This works out to about -34.46 deg. The span to a1 is about 151.66 deg, so the large-arc
        // flag below is false.
        double a0 = -(138.23007675795088 - 125) / 22 * 180 / Math.PI;
        double a1 = 117.19591264039566;
        var centre = new Point(24, 24);
        var path = new StreamGeometry();
        using (StreamGeometryContext c = path.Open())
        {
            c.BeginFigure(OnCircle(centre, 22, a0), isFilled: false, isClosed: false);
            c.ArcTo(OnCircle(centre, 22, a1), new Size(22, 22), 0, a1 - a0 > 180, SweepDirection.Clockwise, true, false);
        }
        path.Freeze();
        return path;
    }

    /// <summary>Glow around the exact silhouette: the path scaled by the
    /// spread about (origin, origin).</summary>
    private static void DrawHalo(
        DrawingContext dc, Geometry geometry, Brush brush, double spread,
        double origin = 0)
    {
        // The organic body is centred on 0, so the default origin scales it about its own centre.
        dc.PushTransform(new ScaleTransform(spread, spread, origin, origin));
        dc.DrawGeometry(brush, null, geometry);
        dc.Pop();
    }

    /// <summary>An offset copy of the geometry, scaled by the spread and then
    /// moved by (dx, dy), used as a shadow layer.</summary>
    /// <param name="origin">The point (origin, origin) the scale is about.</param>
    private static void DrawOffset(
        DrawingContext dc, Geometry geometry, Brush brush, double dx, double dy,
        double spread, double origin = 0)
    {
        var m = Matrix.Identity;
        // Scale first, then translate, so the offset is not scaled by the spread.
        m.ScaleAt(spread, spread, origin, origin);
        m.Translate(dx, dy);
        dc.PushTransform(new MatrixTransform(m));
        dc.DrawGeometry(brush, null, geometry);
        dc.Pop();
    }

    private static Point OnCircle(Point centre, double radius, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        return new Point(
            centre.X + radius * Math.Cos(radians),
            centre.Y + radius * Math.Sin(radians));
    }

    private static Pen Stroke(Color color, double width, bool round = false)
    {
        return Stroke(Solid(color), width, round);
    }

    private static Pen Stroke(Brush brush, double width, bool round = false)
    {
        var pen = new Pen(brush, width);
        if (round)
        {
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;
        }
        pen.Freeze();
        return pen;
    }

    // --- Shared math ---
    private static double Fraction(double value)
    {
        // NaN or infinity yields 0, which also covers a zero duration or period in the division.
        if (!double.IsFinite(value)) return 0.0;
        double f = value - Math.Floor(value);
        // Guards against tiny negative rounding results.
        return f < 0 ? 0 : f;
    }

    private static double Lerp(double a, double b, double t)
    {
        return a + (b - a) * t;
    }

    /// <summary>Evaluates a CSS cubic-bezier easing at <paramref name="x"/>
    /// by bisecting on the x axis.</summary>
    internal static double CubicBezier(double x1, double y1, double x2, double y2, double x)
    {
        static double Axis(double p1, double p2, double t)
        {
            double mt = 1 - t;
            return 3 * mt * mt * t * p1 + 3 * mt * t * t * p2 + t * t * t;
        }

        // Outside 0..1 the curve is clamped to its end values.
        if (x <= 0) return 0.0;
        if (x >= 1) return 1.0;
        double low = 0, high = 1, t = x;
        // 24 halvings narrow t to within about 6e-8 before y is read.
        for (int i = 0; i < 24; i++)
        {
            t = (low + high) / 2;
            if (Axis(x1, x2, t) < x) low = t; else high = t;
        }
        return Axis(y1, y2, t);
    }

    internal static Color ParseColor(string hex)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or NullReferenceException)
        {
            // Any of these failures falls back to a fixed colour, so a colour is always returned.
            return (Color)ColorConverter.ConvertFromString("#8B5CF6");
        }
    }

    private static Color WithAlpha(string hex, byte alpha)
    {
        Color c = ParseColor(hex);
        return Color.FromArgb(alpha, c.R, c.G, c.B);
    }

    private static readonly Dictionary<string, SolidColorBrush> SolidCache = new(
        StringComparer.OrdinalIgnoreCase);

    internal static SolidColorBrush Solid(string hex)
    {
        if (!SolidCache.TryGetValue(hex, out SolidColorBrush? brush))
        {
            brush = Frozen(new SolidColorBrush(ParseColor(hex)));
            SolidCache[hex] = brush;
        }
        return brush;
    }

    /// <summary>
    /// Not cached: each call freezes a new brush.
    /// </summary>
    private static SolidColorBrush Solid(Color color) => Frozen(new SolidColorBrush(color));

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
