/*
 * Holds the math behind an animated pair of eyes. A seeded random generator builds a fixed blink
 * timetable that Lid reads, and layered sine waves drive IdleMotion's per-frame gaze, drift and
 * breathing offsets. ProjectEyes turns a three-axis frame by a gaze given in degrees, then places
 * each eye on screen and returns its right and up vectors there. Outline and CatmullRom turn a
 * 64-sample radius table into a closed cubic Bezier path. A fixed table of faces, indexed by
 * expression, is blended with LerpFace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EllaRa.Core.Ui;

public static class BloubMath
{
    public const double Tau = 2 * Math.PI;
    public const double ShapeMorph = 0.45;
    public const double DefaultSplit = 15.46;
    public const double DefaultEyeW = 0.186;
    public const double DefaultEyeH = 0.412;

    /// <summary>
    /// Unit-circle samples at 64 equal steps, where index i lies at i/64 of a turn. Outline reads
    /// these by index, so the radius table it is given needs at least 64 entries.
    /// </summary>
    private static readonly double[] Cos64 = Enumerable.Range(0, 64).Select(i => Math.Cos(i / 64.0 * Tau)).ToArray();
    private static readonly double[] Sin64 = Enumerable.Range(0, 64).Select(i => Math.Sin(i / 64.0 * Tau)).ToArray();

    // ---- scalar helpers ----
    public static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;
    public static double EaseOutQuint(double x) => 1 - Math.Pow(1 - x, 5);
    public static double EaseOutCubic(double x) => 1 - Math.Pow(1 - x, 3);
    public static double EaseInOutCubic(double x) => x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;
    private static double Rad(double degrees) => degrees * Math.PI / 180.0;

    // ---- shape table ----
    public static IReadOnlyList<double> Radii(BloubShape shape) => BloubTables.Radii[(int)shape];

    // Mulberry32 — seeded RNG so the blink schedule is stable across launches.
    public static Func<double> Mulberry32(uint seed)
    {
        // The closure owns t and advances it on every call, so each returned delegate is its own
        // sequence and the same seed always replays the same numbers. Dividing by 2^32 keeps the
        // result in [0, 1).
        uint t = seed;
        return () =>
        {
            t += 0x6D2B79F5;
            uint x = (t ^ (t >> 15)) * (1u | t);
            x = (x + ((x ^ (x >> 7)) * (61u | x))) ^ x;
            return (x ^ (x >> 14)) / 4294967296.0;
        };
    }

    // ---- blink ----
    public static readonly double[] BlinkSchedule = BuildBlinks();

    /// <summary>
    /// Builds strictly ascending blink start times from 1.4 s up to the 900 s period, using a fixed
    /// seed so the timetable is identical on every run.
    /// </summary>
    private static double[] BuildBlinks()
    {
        const double period = 900, length = 0.18;
        var rand = Mulberry32(24301);
        var stops = new List<double>();
        double t = 1.4;
        while (t < period)
        {
            stops.Add(t);
            // The gap to the next blink is 1.9 s plus up to 2.7 s, so blinks fall between 1.9 and
            // 4.6 s apart.
            t += 1.9 + rand() * 2.7;
            // The 0.18 constant also serves as a probability here: about 18% of the time a second
            // start is added, and the loop then adds another 0.24 s later, giving a quick double
            // blink.
            if (rand() < length) { stops.Add(t); t += 0.24; }
        }
        return stops.ToArray();
    }

    private const double BlinkLength = 0.18;

    private const double BlinkPeriod = 900;

    /// Eyelid closure: 1 = open (fully round iris), 0 = shut.
    public static double Lid(double t)
    {
        // Time wraps into the 900 s timetable. A negative t is left as is and matches no start, so
        // it reads as open.
        if (t >= BlinkPeriod) t %= BlinkPeriod;
        foreach (var start in BlinkSchedule)
        {
            // Stopping early is correct only because BlinkSchedule is ascending.
            if (t < start) break;
            double p = (t - start) / BlinkLength;
            // The result is a V shape. The lid closes linearly over the first 45% of the 0.18 s
            // blink and reopens over the rest. For example, 0.0405 s after a start, p = 0.225,
            // which gives 1 - 0.225/0.45 = 0.5.
            if (p >= 0 && p <= 1)
                return p < BloubMath.ShapeMorph
                    ? 1 - p / BloubMath.ShapeMorph
                    : (p - BloubMath.ShapeMorph) / (1 - BloubMath.ShapeMorph);
        }
        return 1;
    }

    /// Minimum visible opening during a blink.
    private const double EyeOpenFloor = 0.06;

    /// <summary>
    /// Maps x, clamped to [0, 1], onto [0.06, 1]. For example, x = 0.5 gives 0.53.
    /// </summary>
    private static double EyeOpen(double x) => EyeOpenFloor + (1 - EyeOpenFloor) * Clamp01(x);

    // ---- idle motion: layered incommensurate sinusoids (never loops visibly) ----
    public static double Loop(double t, double period, double seed = 0)
    {
        // The weights 0.55 + 0.30 + 0.15 sum to 1, so the result stays within [-1, 1]. It repeats
        // every `period`, and IdleMotion mixes unrelated periods to hide that.
        double a = t / period * Tau;
        return 0.55 * Math.Sin(a + seed) + 0.30 * Math.Sin(2 * a + seed * 1.7 + 1.1) + 0.15 * Math.Sin(3 * a + seed * 2.3 + 2.4);
    }

    /// Idle motion offsets the caller applies on top of its own base gaze and size.
    ///
    /// `amplitude` scales every channel except `Lid`; blinking only happens while it is above 0.5.
    /// It defaults to 1.
    public readonly record struct Idle(double DYaw, double DPitch, double DRoll, double Lid, double DriftX, double DriftY, double Breath);

    /// <summary>
    /// Yaw, pitch and roll scale with wander × amplitude, reaching about 7.1°, 5.5° and 2.2° at 1.
    /// Drift and breath scale with amplitude only, so wander = 0 stills the head but keeps
    /// breathing.
    /// </summary>
    public static Idle IdleMotion(double t, double wander = 1, bool blink = true, double amplitude = 1)
    {
        double s = wander * amplitude;
        return new Idle(
            (Loop(t, 11.3, 0.4) * 5.5 + Loop(t, 3.7, 2.1) * 1.6) * s,
            (Loop(t, 9.1, 1.3) * 4.2 + Loop(t, 4.3, 0.7) * 1.3) * s,
            Loop(t, 13.7, 3.2) * 2.2 * s,
            blink && amplitude > 0.5 ? Lid(t) : 1,
            Loop(t, 7.9, 1.9) * 0.006 * amplitude,
            Loop(t, 5.3, 0.3) * 0.007 * amplitude,
            1 + Math.Sin(t / 3.4 * Tau) * 0.005 * amplitude);
    }

    // ---- 3D projection: eye billboard vectors -> faces the screen ----
    private static (double[], double[]) Rotate(double[] e, double[] t, double angle)
    {
        // Turns the pair e and t within their shared plane. Orthonormal inputs stay orthonormal.
        // At 90°, e becomes t and t becomes -e.
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return (
            new[] { e[0] * c + t[0] * s, e[1] * c + t[1] * s, e[2] * c + t[2] * s },
            new[] { t[0] * c - e[0] * s, t[1] * c - e[1] * s, t[2] * c - e[2] * s });
    }

    /// `gaze` is DEGREES. Returned A/B/C/D are the unit-direction matrix coefficients.
    public readonly record struct Gaze(double Yaw, double Pitch, double Roll);

    public readonly record struct Projected(
        double X, double Y, double A, double B, double C, double D, double Depth);

    /// <summary>
    /// Rotate the orthonormal eye frame by yaw, then pitch, then roll, and project both eyes.
    /// </summary>
    public static Projected[] ProjectEyes(Gaze gaze, double scale, double split)
    {
        // The frame starts as depth = +z, right = +x and up = +y. It is turned by yaw, then pitch,
        // then roll, each time rotating the two axes perpendicular to the third.
        double[] depth = { 0, 0, 1 };
        double[] right = { 1, 0, 0 };
        double[] up = { 0, 1, 0 };

        // The local function captures depth, right and up as variables. It runs only in the return
        // statement, after all three rotations, so it sees the turned frame.
        Projected One(int side)
        {
            // Each eye's direction is swung sideways by ±split degrees, with the left eye first.
            // At zero gaze with split 15.46, the right eye lands at X ≈ 0.267 × scale with Depth ≈
            // 0.964.
            var (eDepth, eRight) = Rotate(depth, right, Rad(split * side));
            return new Projected(
                eDepth[0] * scale, eDepth[1] * scale,
                eRight[0], eRight[1], up[0], up[1],
                eDepth[2]);
        }

        (depth, right) = Rotate(depth, right, Rad(gaze.Yaw));
        (up, depth) = Rotate(up, depth, Rad(gaze.Pitch));
        (right, up) = Rotate(right, up, Rad(gaze.Roll));

        return [One(-1), One(1)];
    }


    // ---- silhouette: radii -> smooth closed path (Catmull-Rom -> cubic Bezier) ----
    /// Linear interpolation of the eye's radius (normalised) at `angle`, wrapping.
    public static double RadiusAt(IReadOnlyList<double> radii, double angle)
    {
        int n = radii.Count;
        // The double modulo maps any angle, including a negative one, into [0, n). For example,
        // with n = 4 and angle = π/4, u = 0.5, which is halfway between radii[0] and radii[1].
        double u = ((angle / Tau) % 1 + 1) % 1 * n;
        int i = (int)Math.Floor(u);
        // The % n wrap blends the last sample with radii[0], so the outline closes smoothly.
        return Lerp(radii[i % n], radii[(i + 1) % n], u - (i));
    }

    // A cubic Bezier segment, from point `a`, with control points `c1` and `c2`,
    // ending at point `b`.
    public static BloubBezier[] CatmullRom(IReadOnlyList<BloubPoint> p, double tension = 1.0 / 6.0)
    {
        int n = p.Count;
        var curves = new BloubBezier[n];
        for (int i = 0; i < n; i++)
        {
            // Segment i runs from p[i] to p[i+1] over a closed loop. Its control points follow the
            // neighbours' chord scaled by tension, and the default 1/6 gives uniform Catmull-Rom.
            var p0 = p[(i - 1 + n) % n];
            var p1 = p[i];
            var p2 = p[(i + 1) % n];
            var p3 = p[(i + 2) % n];
            // The start point p[i] is not stored. It is the end of the previous segment, wrapping
            // around so that the last segment ends at p[0].
            curves[i] = new BloubBezier(
                new BloubPoint(p1.X + (p2.X - p0.X) * tension, p1.Y + (p2.Y - p0.Y) * tension),
                new BloubPoint(p2.X - (p3.X - p1.X) * tension, p2.Y - (p3.Y - p1.Y) * tension),
                p2);
        }
        return curves;
    }

    internal static BloubPoint[] Outline(Silhouette sil, double scale)
    {
        const int n = 64;
        double cos = Math.Cos(sil.Rot), sin = Math.Sin(sil.Rot);
        var pts = new BloubPoint[n];
        for (int i = 0; i < n; i++)
        {
            double rv = sil.Radii[i];
            double lx = rv * Cos64[i], ly = rv * Sin64[i];
            // Each point is rotated by Rot first, then stretched by Sx and Sy along screen axes,
            // then offset by Cx and Cy. After that, everything is multiplied by scale.
            double x = lx * cos - ly * sin, y = lx * sin + ly * cos;
            pts[i] = new BloubPoint((x * sil.Sx + sil.Cx) * scale, (y * sil.Sy + sil.Cy) * scale);
        }
        return pts;
    }

    // ---- default face ----
    public static readonly Gaze DefaultGaze = new(28.49, 28.62, -13);
    /// <summary>
    /// W and H are full sizes, and Rx and Ry write through to them. Setting Ry = 0.2 stores H = 0.4
    /// and leaves the other fields unchanged.
    /// </summary>
    public record struct EyeShape(double W, double H, double Tilt = 0, double Open = 1)
    {
        // 半宽/半高：眼睛的两个半径，写入时换回宽高。
        public double Rx { readonly get => W / 2; set => W = value * 2; }
        public double Ry { readonly get => H / 2; set => H = value * 2; }
    }

    public sealed record Face(Gaze Gaze, double Split, EyeShape Left, EyeShape Right);

    /// <summary>
    /// Both eyes get the same shape, but the right eye's tilt is negated so the two tilts mirror
    /// each other.
    /// </summary>
    private static Face Mirrored(Gaze gaze, double split, double w, double h, double tilt = 0, double open = 1) =>
        new(gaze, split, new EyeShape(w, h, tilt, open), new EyeShape(w, h, -tilt, open));

    /// <summary>
    /// Entries are looked up by the enum's integer value, so their order must follow
    /// BloubExpression's declaration order. There are 17 faces.
    /// </summary>
    private static readonly Face[] Faces =
    [
        // Default rest face.
        new Face(DefaultGaze, DefaultSplit, new EyeShape(DefaultEyeW, DefaultEyeH), new EyeShape(DefaultEyeW, DefaultEyeH)),
        Mirrored(new Gaze(4, 5, -4), 16, 0.21, 0.44),
        Mirrored(new Gaze(3, -3, 0), 19, 0.45, 0.47),
        Mirrored(new Gaze(6, -14, 0), 19.5, 0.40, 0.56, -10),
        Mirrored(new Gaze(5, 9, 0), 17, 0.27, 0.17, 14),
        Mirrored(new Gaze(4, 14, 0), 18, 0.34, 0.13, 20),
        Mirrored(new Gaze(3, 7, 0), 17, 0.34, 0.15, 30),
        Mirrored(new Gaze(3, -13, 0), 16, 0.22, 0.40, -28),
        Mirrored(new Gaze(2, -20, 0), 20.5, 0.40, 0.60),
        new Face(new Gaze(12, 6, -6), 16, new EyeShape(0.21, 0.40), new EyeShape(0.22, 0.15)),
        new Face(new Gaze(-14, 3, 8), 16.5, new EyeShape(0.20, 0.44, -18), new EyeShape(0.28, 0.17, 14)),
        new Face(new Gaze(16, -9, -15), 16.5, new EyeShape(0.24, 0.46, -8), new EyeShape(0.20, 0.38, -8)),
        Mirrored(new Gaze(5, 17, 0), 17, 0.30, 0.15, 18),
        Mirrored(new Gaze(-19, -14, -7), 14, 0.17, 0.30),
        Mirrored(new Gaze(-22, 2, 0), 16, 0.30, 0.12),
        Mirrored(new Gaze(6, -9, -3), 16, 0.20, 0.42, 0, 0.42),          // 'open' half-shuts the eyes
        new Face(new Gaze(4, 8, 0), 15.46, new EyeShape(0.186, 0.412), new EyeShape(0.186, 0.412)) // Front：正视的静止脸
    ];

    /// <summary>
    /// A value outside 0..16 throws IndexOutOfRangeException.
    /// </summary>
    public static Face FaceOf(BloubExpression expression) => Faces[(int)expression];

    /// Stable lowercase identifier.
    public static string IdOf(BloubExpression expression) => expression.ToString().ToLowerInvariant();
    /// <summary>
    /// Uses the member name lowercased with no separators, so multi-word names run together.
    /// </summary>
    public static string IdOf(BloubAnimation animation) => animation.ToString().ToLowerInvariant();

    // ---- interpolation ----
    internal static EyeShape LerpEye(EyeShape a, EyeShape b, double t) =>
        new(Lerp(a.W, b.W, t), Lerp(a.H, b.H, t), Lerp(a.Tilt, b.Tilt, t), Lerp(a.Open, b.Open, t));
    internal static Gaze LerpGaze(Gaze a, Gaze b, double t) =>
        new(Lerp(a.Yaw, b.Yaw, t), Lerp(a.Pitch, b.Pitch, t), Lerp(a.Roll, b.Roll, t));
    /// <summary>
    /// Blends field by field without clamping t, so t outside [0, 1] extrapolates. For example,
    /// splits of 16 and 19 at t = 0.5 give 17.5.
    /// </summary>
    internal static Face LerpFace(Face a, Face b, double t) =>
        new(LerpGaze(a.Gaze, b.Gaze, t), Lerp(a.Split, b.Split, t), LerpEye(a.Left, b.Left, t), LerpEye(a.Right, b.Right, t));
}
