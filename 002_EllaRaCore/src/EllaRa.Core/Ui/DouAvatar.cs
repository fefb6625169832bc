/*
 * Turns an agent id into a deterministic avatar and supplies the geometry and SVG path strings
 * that renderers draw. The static constructor first fills the 96-direction cosine and sine tables.
 * It then builds the shape radius profiles, ring seeds, blink schedule, bar profile and spiral
 * path, and the profile builders read those tables. Shape profiles come from signed-distance
 * functions: each of 96 rays is bisected to the zero crossing, then the radii are smoothed and
 * scaled. Per-frame helpers turn a ring seed plus time into arc paths and compute eye poses and
 * lid openness. Every coordinate in an emitted path passes through N, which rounds to hundredths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EllaRa.Core.Ui;

/// <summary>
/// 云豆形象 · UI 引擎中立内核。
///
/// 各引擎都消费本类的输出 —— 形状轮廓已经预采样成 96 个半径值，各引擎只需用平滑曲线把它闭合。
///
///   <see cref="Shapes"/>      10 个形状 · 每个是一份长度 96 的半径表。
///   <see cref="Palette"/>     10 套配色。
///   <see cref="Rings"/>       6 条彩光环，静态种子（落点/相位/色相），逐帧数据交给 <see cref="ArcRender"/>。
///   <see cref="Expressions"/> 8 个表情眼 —— 每只眼的尺寸/倾角/样式 + 静止视线。
///   <see cref="SpiralFull"/>  漩涡路径。
///   <see cref="BarUpright"/>  竖条的半径轮廓。
/// </summary>
/// <remarks>
/// <see cref="Resolve(string)"/> 由 id 的 FNV-1a 哈希确定形状、配色与表情，对同一个 id 恒定。
/// </remarks>
public static class DouAvatar
{
    /// <summary>形状总数。</summary>
    public const int ShapeCount = 10;

    /// <summary>配色总数。</summary>
    public const int ColorCount = 10;

    /// <summary>表情总数。</summary>
    public const int ExpressionCount = 8;

    /// <summary>设计坐标下的形状半径。</summary>
    public const double Rayon = 100.0;

    /// <summary>viewBox 半宽 = Rayon + 56。</summary>
    public const double HalfViewBox = Rayon + 56.0;  // 156

    /// <summary>光环公转一个周期的时长（秒）。</summary>
    public const double OrbitLoopSec = 2.0 * 1.0 * 1.2;  // 2.4

    /// <summary>光环公转一个周期的帧数。</summary>
    public const int OrbitFrames = 48;

    /// <summary>通知蓝。</summary>
    public const string NotifBlue = "#2496E8";

    /// <summary>
    /// Full turn in radians (2π); every angle-to-sample conversion divides by it.
    /// </summary>
    internal const double Tau = 6.283185307179586;
    /// <summary>
    /// Direction count for every radius profile, the Cos/Sin tables and the default hull
    /// resolution, giving a step of 3.75° between samples.
    /// </summary>
    internal const int Samples = 96;

    // 96 个方向上预先算好的 cos/sin。
    internal static readonly double[] Cos, Sin;
    /// <summary>
    /// Order matters here: Cos and Sin must be filled before BuildShapes and ProfileFromPolygon
    /// run, because both index these tables.
    /// </summary>
    static DouAvatar()
    {
        Cos = new double[Samples];
        Sin = new double[Samples];
        for (int i = 0; i < Samples; i++)
        {
            // Index 0 points along +X and increasing indices turn toward +Y, so sample i sits at
            // i·3.75°.
            double a = i / (double)Samples * Tau;
            Cos[i] = System.Math.Cos(a);
            Sin[i] = System.Math.Sin(a);
        }
        Shapes = BuildShapes();
        Rings = BuildRings();
        Blinks = BuildBlinks();
        // Bar outline: a hull around a circle of radius 0.132 at y −0.505 and one of radius 0.075
        // at y 0.13, profiled from their midpoint y −0.1875.
        BarUpright = ProfileFromPolygon(HullOfCircles(0.0, -0.505, 0.132, 0.0, 0.13, 0.075, Samples), 0.0, BarUprightCy);
        // Spiral of 29 points (steps 28 plus the end point) winding from 2.48 to 9.95 radians
        // while the radius shrinks from 24 to 5.6.
        SpiralFull = Spiral(28, 9.95, 5.6);
    }

    /// <summary>云豆配色板。</summary>
    public static readonly DouColor[] Palette = new[]
    {
        new DouColor("dou-sky",        "晴空蓝",   "#2B7FFF", "#FAF8F5", "none",    "#FF4D94"),
        new DouColor("hongdou-red",    "热力红",   "#EF4444", "#FAF8F5", "none",    "#38BDF8"),
        new DouColor("grok-ink",       "曜石黑",   "#141417", "#FAF8F5", "none",    "#38BDF8"),
        new DouColor("douyin-violet",  "霓虹紫",   "#7C3AED", "#FAF8F5", "none",    "#F472B6"),
        new DouColor("sunny-orange",   "暖阳橙",   "#FF7A1A", "#FAF8F5", "none",    "#38BDF8"),
        new DouColor("mint-emerald",   "嫩芽绿",   "#10B981", "#FAF8F5", "none",    "#FBBF24"),
        new DouColor("clear-aqua",     "松石青",   "#06B6D4", "#FAF8F5", "none",    "#F43F5E"),
        new DouColor("amber-gold",     "向日葵金",  "#F59E0B", "#FAF8F5", "none",    "#2563EB"),
        new DouColor("berry-rose",     "蜜桃粉",   "#F43F5E", "#FAF8F5", "none",    "#38BDF8"),
        new DouColor("cloud-white",    "奶白",     "#EBF3FF", "#2563EB", "#BFDBFE", "#EC4899"),
    };

    /// <summary>云豆形象形状（共 ShapeCount 个）。</summary>
    public static readonly DouShape[] Shapes;

    /// <summary>彩色光环。静态种子；逐帧数据交给 <see cref="ArcRender"/>。</summary>
    public static readonly DouRing[] Rings;

    // 双眼相对中心的分开角度（度）。
    internal const double EyeSplit = 17.2;
    /// <summary>
    /// Default eye width and height, used by the neutral expression and the capsule eye of the
    /// wink.
    /// </summary>
    internal const double EyeW = 0.20, EyeH = 0.39;  // 默认眼宽、眼高

    // 眼睛静止时的视线。
    internal static readonly DouGaze RestGaze = new(10.5, 12.5, -4.2);

    /// <summary>表情眼集合。</summary>
    public static readonly DouExpression[] Expressions = new DouExpression[]
    {
        new("neutre", "亲和微仰", RestGaze, EyeSplit,
            new DouEye[] { new DouEye(EyeW, EyeH, 0.0, 1.0, "capsule"), new DouEye(EyeW, EyeH, 0.0, 1.0, "capsule") }),
        new("yundou-wink", "招牌笑眼", new(9.0, 12.0, -4.0), EyeSplit,
            new DouEye[] { new DouEye(0.25, 0.38, 0.0, 1.0, "chevron"), new DouEye(EyeW, 0.40, 0.0, 1.0, "capsule") }),
        new("hongdou-proud", "傲娇挑眉眼", new(7.0, 12.0, -3.0), 17.0,
            Pair(0.185, 0.370, tilt: -22.0)),
        new("douyin-star", "闪亮星芒眼", new(8.0, 12.0, -3.5), 17.4,
            Pair(0.30, 0.42, kind: "star")),
        new("caihong-happy", "弯弯笑眼", new(7.0, 12.0, -3.0), EyeSplit,
            Pair(0.26, 0.34, kind: "arc")),
        new("attentif", "乖巧正视", new(2.0, 9.0, -1.0), EyeSplit,
            Pair(0.205, 0.40)),
        new("curieux", "好奇大小眼", new(12.0, 13.0, -9.0), 17.0,
            new DouEye[] { new DouEye(0.215, 0.44, -3.0, 1.0, "capsule"), new DouEye(0.18, 0.34, -3.0, 1.0, "capsule") }),
        new("sparkle", "元气清亮大眼", new(8.0, 13.0, -4.0), 17.5,
            Pair(0.225, 0.45)),
    };

    /// <summary>眨眼起始时刻（秒）。</summary>
    internal static readonly double[] Blinks;

    /// <summary>漩涡路径。</summary>
    public static readonly string SpiralFull;

    // 笑眼 ^ 的基础轮廓：从 (-1, 0) 出发向 48 个方向二分求 SDF 零点。
    private static readonly Lazy<Pt[]> ChevronBase = new(() =>
    {
        // Built on first access through Lazy, so the bisection cost is paid only when a chevron
        // eye is first drawn.
        var pts = new Pt[48];
        for (int i = 0; i < 48; i++)
        {
            double a = i / 48.0 * Tau;
            double c = System.Math.Cos(a), s = System.Math.Sin(a);
            // Assumes the start point (-1, 0) is inside the eyelid shape and that the boundary
            // lies within 24 units along every ray; 16 halvings give a precision of about 24/65536
            // ≈ 0.0004.
            double lo = 0.0, hi = 24.0;
            for (int j = 0; j < 16; j++)
            {
                double m = (lo + hi) * 0.5;
                // Non-positive distance means the midpoint is still inside, so the inner bound
                // moves out; otherwise the outer bound moves in.
                if (SdEyelid(-1.0 + c * m, 0.0 + s * m) <= 0) lo = m; else hi = m;
            }
            double r = (lo + hi) * 0.5;
            pts[i] = new Pt(-1.0 + c * r, 0.0 + s * r);
        }
        return pts;
    });

    /// <summary>
    /// Midpoint of the two bar circle centres, (−0.505 + 0.13)/2, so every profile ray starts
    /// inside the hull.
    /// </summary>
    internal const double BarUprightCy = -0.1875;

    /// <summary>竖条的半径轮廓。</summary>
    internal static readonly double[] BarUpright;

    /// <summary>
    /// The second eye gets the negated tilt, so a tilted pair mirrors across the vertical axis.
    /// </summary>
    static DouEye[] Pair(double w, double h, double tilt = 0.0, double open = 1.0, string kind = "capsule")
        => new[] { new DouEye(w, h, tilt, open, kind), new DouEye(w, h, -tilt, open, kind) };

    static DouRing[] BuildRings()
    {
        // Fixed seed makes the rings identical on every run; any change to the number or order of
        // rng() calls below reshuffles every ring.
        Func<double> rng = CreateRng(659918);
        var rings = new DouRing[6];
        for (int i = 0; i < 6; i++)
        {
            double a = 1.3 + rng() * 0.1, b = 0.05 + rng() * 0.4;
            // Base angles spread the six rings over half a turn (i·30°) plus up to 0.5 rad of
            // jitter.
            double α = i / 6.0 * System.Math.PI + rng() * 0.5;
            double spd = 3.0 + rng() * 0.7;
            // Rounds revolutions per 2.4 s loop to a whole number of at least 1, so the orbit
            // repeats exactly each loop. Example: spd 3.35 gives 8.04, which rounds to 8, and the
            // stored speed becomes 8/2.4 ≈ 3.333. With spd in 3.0–3.7, the rounded count is 7, 8
            // or 9.
            double n = System.Math.Max(1, JsRound(spd * OrbitLoopSec));
            double ph = rng() * Tau, k = 0.6 + rng() * 0.25;
            // Ring i's hue starts at i·60° plus up to 30°, with a span of 60–120°.
            double hue = i * 360.0 / 6 + rng() * 30.0, span = 60.0 + rng() * 60.0;
            double w = 0.052 + rng() * 0.012;
            rings[i] = new DouRing(a, b, α, n / OrbitLoopSec, ph, k, hue, span, w, 0.0, 0.06);
        }
        return rings;
    }

    /// <summary>JS Math.round（半进位）—— .NET 默认是银行家舍入。</summary>
    internal static double JsRound(double x)
    {
        // Rounds half toward +∞: 2.5 → 3 where Math.Round gives 2, and −2.5 → −2 because floor is
        // −3 and the remainder is exactly 0.5.
        double f = System.Math.Floor(x);
        return x - f >= 0.5 ? f + 1.0 : f;
    }

    static double[] BuildBlinks()
    {
        // Seeded so the blink times are fixed across runs. The list comes out ascending, which
        // BlinkLid's early break depends on.
        Func<double> rng = CreateRng(24301);
        var list = new List<double>();
        // First blink at 1.4 s; later gaps are 1.9–4.6 s, and the schedule covers times below 900
        // s.
        double ti = 1.4;
        while (ti < 900)
        {
            list.Add(ti);
            ti += 1.9 + rng() * 2.7;
            // With probability 0.18 a second blink follows 0.24 s later. That is longer than the
            // 0.18 s blink, so the two windows never overlap.
            if (rng() < 0.18) { list.Add(ti); ti += 0.24; }
        }
        return list.ToArray();
    }

    // ── SDF 基元 ─────────────────────

    internal readonly record struct Pt(double X, double Y);

    /// <summary>
    /// Polynomial smooth minimum: where the two distances differ by less than k it dips below the
    /// hard minimum, blending the shapes. Example: a = b = 0.1, k = 0.12 gives h = 1 and a result
    /// of 0.1 − 0.03 = 0.07. A k of zero or less falls back to the plain minimum.
    /// </summary>
    static double SMin(double a, double b, double k)
    {
        if (k <= 0.0) return System.Math.Min(a, b);
        double h = System.Math.Max(k - System.Math.Abs(a - b), 0.0) / k;
        return System.Math.Min(a, b) - h * h * k * 0.25;
    }

    static double SdCircle(double x, double y, double cx, double cy, double r)
        => Hypot(x - cx, y - cy) - r;

    static double SdCapsule(double x, double y, double ax, double ay, double bx, double by, double r)
    {
        // Projects the point onto segment a–b; when a equals b, dd is zero and the divisor becomes
        // 1, so the capsule degrades to a circle of radius r at a.
        double px = x - ax, py = y - ay, dx = bx - ax, dy = by - ay;
        double dd = dx * dx + dy * dy;
        double h = Clamp((px * dx + py * dy) / (dd == 0.0 ? 1.0 : dd));
        return Hypot(px - dx * h, py - dy * h) - r;
    }

    static double SdRoundBox(double x, double y, double cx, double cy, double bx, double by, double r)
    {
        // bx and by are half-extents; the Hypot term handles points outside a corner, and the
        // Min/Max term gives the negative inside distance. Subtracting r rounds the corners.
        double dx = System.Math.Abs(x - cx) - bx, dy = System.Math.Abs(y - cy) - by;
        return Hypot(System.Math.Max(dx, 0.0), System.Math.Max(dy, 0.0)) + System.Math.Min(System.Math.Max(dx, dy), 0.0) - r;
    }

    static double SdTriangle(double px, double py, double x0, double y0, double x1, double y1, double x2, double y2)
    {
        // Guards zero-length edges against division by zero.
        static double Or1(double ay) => ay == 0 ? 1 : ay;

        double e0x = x1 - x0, e0y = y1 - y0;
        double e1x = x2 - x1, e1y = y2 - y1;
        double e2x = x0 - x2, e2y = y0 - y2;
        double v0x = px - x0, v0y = py - y0;
        double v1x = px - x1, v1y = py - y1;
        double v2x = px - x2, v2y = py - y2;
        double t0 = Clamp((v0x * e0x + v0y * e0y) / Or1(e0x * e0x + e0y * e0y));
        double t1 = Clamp((v1x * e1x + v1y * e1y) / Or1(e1x * e1x + e1y * e1y));
        double t2 = Clamp((v2x * e2x + v2y * e2y) / Or1(e2x * e2x + e2y * e2y));
        double d0x = v0x - e0x * t0, d0y = v0y - e0y * t0;
        double d1x = v1x - e1x * t1, d1y = v1y - e1y * t1;
        double d2x = v2x - e2x * t2, d2y = v2y - e2y * t2;
        // Winding sign makes the inside test work for both clockwise and counter-clockwise vertex
        // order.
        int sign = (e0x * e2y - e0y * e2x) >= 0 ? 1 : -1;
        double d = System.Math.Min(System.Math.Min(d0x * d0x + d0y * d0y, d1x * d1x + d1y * d1y), d2x * d2x + d2y * d2y);
        double s = System.Math.Min(System.Math.Min(sign * (v0x * e0y - v0y * e0x), sign * (v1x * e1y - v1y * e1x)), sign * (v2x * e2y - v2y * e2x));
        // Distance to the nearest edge, negated when the point is on the inner side of all three
        // edges.
        return System.Math.Sqrt(d) * (s >= 0 ? -1 : 1);
    }

    // ── 设计核（形状集）───────────────────────────────

    static double[] SmoothRadii(double[] radii, int passes)
    {
        // Works on a copy so the caller's array is untouched; each pass rebuilds into a fresh
        // buffer so reads never see values already updated in the same pass.
        double[] a = (double[])radii.Clone();
        int n = a.Length;
        for (int p = 0; p < passes; p++)
        {
            var b = new double[n];
            for (int i = 0; i < n; i++)
                b[i] = a[(i - 2 + n) % n] * 0.08 + a[(i - 1 + n) % n] * 0.24 + a[i] * 0.36 + a[(i + 1) % n] * 0.24 + a[(i + 2) % n] * 0.08;
            a = b;
        }
        return a;
    }

    static double[] Normalize(double[] radii, double max)
    {
        // Scales so the largest radius equals max. An all-zero or negative profile is returned as
        // is (the same array); an empty array would make Max throw.
        double m = radii.Max();
        if (m <= 0) return radii;
        double k = max / m;
        return radii.Select(r => r * k).ToArray();
    }

    /// <summary>从 SDF 求半径轮廓 —— 每个角等距 96 条射线并二分找零点。</summary>
    static double[] ProfileFromSdf(Func<double, double, double> sdf, int smoothPasses, double maxNorm)
    {
        var raw = new double[Samples];
        for (int i = 0; i < Samples; i++)
        {
            // Search band 0.05–1.65 units; 20 halvings give about 1.5e-6 precision. A ray that is
            // inside across the whole band ends near 1.65, and one outside everywhere ends near
            // 0.05.
            double lo = 0.05, hi = 1.65;
            for (int j = 0; j < 20; j++)
            {
                double m = (lo + hi) * 0.5;
                if (sdf(Cos[i] * m, Sin[i] * m) <= 0) lo = m; else hi = m;
            }
            raw[i] = (lo + hi) * 0.5;
        }
        double[] smoothed = smoothPasses > 0 ? SmoothRadii(raw, smoothPasses) : raw;
        return Normalize(smoothed, maxNorm);
    }

    static DouShape[] BuildShapes()
    {
        // Resolve and RandomPreset produce indices over this array's positions, so reordering
        // entries changes which shape a given id or stored preset gets.
        return new[]
        {
            new DouShape("yundou-crown", "云豆本尊团", true, -36.0, ProfileFromSdf((x, y) =>
                SMin(SMin(SMin(SMin(SdCapsule(x, y, -0.36, 0.17, 0.36, 0.17, 0.55), SdCircle(x, y, 0, 0.08, 0.6), 0.12),
                SdCircle(x, y, 0, -0.42, 0.42), 0.07), SdCircle(x, y, -0.4, -0.22, 0.4), 0.07), SdCircle(x, y, 0.4, -0.22, 0.4), 0.07),
            smoothPasses: 1, maxNorm: 1.04)),
            new DouShape("fluffy-souffle", "蓬松棉花云", true, -34.0, ProfileFromSdf((x, y) =>
            {
                // Base circle of radius 0.58 with six bumps blended onto it.
                var body = SdCircle(x, y, 0, 0.02, 0.58);
                var b = new[] { -90.0, -32, 28, 90, 152, -148 };
                var bx = new[] { 0.40, 0.39, 0.41, 0.40, 0.41, 0.39 };
                var by = new[] { 0.39, 0.43, 0.44, 0.36, 0.44, 0.43 };
                for (int i = 0; i < b.Length; i++)
                {
                    // Degrees to radians; −90° puts a bump straight along −Y.
                    double α = b[i] * System.Math.PI / 180.0;
                    // by[i] sets each bump centre's distance from the origin and bx[i] its radius;
                    // blend width 0.06.
                    body = SMin(body, SdCircle(x, y, System.Math.Cos(α) * by[i], System.Math.Sin(α) * by[i], bx[i]), 0.06);
                }
                return body;
            }, smoothPasses: 1, maxNorm: 1.05)),
            new DouShape("yundou-mochi", "雪媚娘大福", true, -38.0, ProfileFromSdf((x, y) =>
                SMin(SMin(SdCapsule(x, y, -0.26, -0.06, 0.26, -0.06, 0.58), SdCapsule(x, y, -0.34, 0.16, 0.34, 0.16, 0.56), 0.14), SdCircle(x, y, 0, 0.02, 0.65), 0.14),
            smoothPasses: 1, maxNorm: 1.03)),
            new DouShape("peach-bean", "蜜桃爱心豆", true, -35.0, ProfileFromSdf((x, y) =>
                SMin(SMin(SMin(SdCircle(x, y, -0.32, -0.22, 0.5), SdCircle(x, y, 0.32, -0.22, 0.5), 0.05), SdCircle(x, y, 0, 0.18, 0.58), 0.12), SdCapsule(x, y, -0.20, 0.14, 0.20, 0.14, 0.52), 0.12),
            smoothPasses: 1, maxNorm: 1.04)),
            new DouShape("cloud-toast", "云顶方糖豆", true, -36.0, ProfileFromSdf((x, y) =>
                SMin(SMin(SMin(SdRoundBox(x, y, 0, 0.16, 0.44, 0.32, 0.34), SdCircle(x, y, -0.38, -0.26, 0.38), 0.06), SdCircle(x, y, 0, -0.36, 0.44), 0.08), SdCircle(x, y, 0.38, -0.26, 0.38), 0.06),
            smoothPasses: 1, maxNorm: 1.05)),
            new DouShape("lucky-yuanbao", "元宝福袋豆", true, -32.0, ProfileFromSdf((x, y) =>
                SMin(SMin(SMin(SMin(SdCircle(x, y, 0, 0.08, 0.62), SdCircle(x, y, 0, -0.24, 0.46), 0.1), SdCircle(x, y, -0.48, -0.08, 0.38), 0.07), SdCircle(x, y, 0.48, -0.08, 0.38), 0.07),
                SdCapsule(x, y, -0.34, 0.20, 0.34, 0.20, 0.48), 0.12),
            smoothPasses: 1, maxNorm: 1.05)),
            new DouShape("cat-cloud", "灵耳云猫团", false, -26.0, ProfileFromSdf((x, y) =>
            {
                // Body from a capsule and a circle; the ears are triangles inflated by 0.082,
                // which rounds their tips.
                var cloud = SMin(SdCapsule(x, y, -0.22, 0.09, 0.22, 0.09, 0.54), SdCircle(x, y, 0, 0.04, 0.61), 0.1);
                var ears = System.Math.Min(SdTriangle(x, y, -0.18, -0.38, -0.68, 0, -0.53, -0.59) - 0.082, SdTriangle(x, y, 0.18, -0.38, 0.68, 0, 0.53, -0.59) - 0.082);
                // With zero smoothing passes for this shape, the ear points are not averaged away
                // in the profile.
                return SMin(cloud, ears, 0.03);
            }, smoothPasses: 0, maxNorm: 1.05)),
            new DouShape("bear-puff", "呆萌熊耳团", false, -25.0, ProfileFromSdf((x, y) =>
            {
                var head = SMin(SdCapsule(x, y, -0.26, 0.14, 0.26, 0.14, 0.52), SdCircle(x, y, 0, 0.01, 0.605), 0.1);
                // Inflating by 0.195, much more than the cat's 0.082, turns the triangles into
                // rounder lobes.
                var ears = System.Math.Min(SdTriangle(x, y, -0.20, -0.33, -0.58, 0.06, -0.49, -0.45) - 0.195, SdTriangle(x, y, 0.20, -0.33, 0.58, 0.06, 0.49, -0.45) - 0.195);
                return SMin(head, ears, 0.032);
            }, smoothPasses: 0, maxNorm: 1.05)),
            new DouShape("cloud-pillow", "蓬松卧云枕", false, -34.0, ProfileFromSdf((x, y) =>
            {
                // Circles placed lower down and wider out, blended pairwise, then joined to a
                // capsule along y 0.20.
                var body = SdCircle(x, y, 0, -0.30, 0.48);
                body = SMin(body, SdCircle(x, y, -0.38, -0.10, 0.42), 0.06);
                body = SMin(body, SdCircle(x, y, 0.38, -0.10, 0.42), 0.06);
                body = SMin(body, SdCircle(x, y, -0.48, 0.18, 0.42), 0.07);
                body = SMin(body, SdCircle(x, y, 0.48, 0.18, 0.42), 0.07);
                return SMin(body, SdCapsule(x, y, -0.38, 0.20, 0.38, 0.20, 0.44), 0.10);
            }, smoothPasses: 1, maxNorm: 1.05)),
            new DouShape("sakura-mochi", "樱花五瓣团", false, -36.0, ProfileFromSdf((x, y) =>
            {
                // A centre disc of radius 0.56 with five petal circles every 72°, starting at
                // −90°.
                var petal = SdCircle(x, y, 0, 0, 0.56);
                for (int j = 0; j < 5; j++)
                {
                    double α = (-90 + j * 72) * Math.PI / 180.0;
                    petal = SMin(petal, SdCircle(x, y, Math.Cos(α) * 0.38, Math.Sin(α) * 0.38, 0.44), 0.055);
                }
                return petal;
            }, smoothPasses: 1, maxNorm: 1.05)),
        };
    }

    /// <summary>多边形的半径轮廓：从 (cx, cy) 沿 96 个方向求与多边形各边的最远交点。</summary>
    internal static double[] ProfileFromPolygon(IReadOnlyList<Pt> poly, double cx, double cy)
    {
        // Each ray from (cx, cy) is intersected with every edge, including the closing edge from
        // the last point back to the first, and the farthest hit is kept. A direction that meets
        // no edge stays at 0, so the centre should lie inside the polygon.
        var radii = new double[Samples];
        int n = poly.Count;
        for (int i = 0; i < Samples; i++)
        {
            double dx = Cos[i], dy = Sin[i];
            double best = 0.0;
            for (int j = 0; j < n; j++)
            {
                Pt a = poly[j], b = poly[(j + 1) % n];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                // Cross product of ray and edge directions; near zero means they are parallel and
                // that edge is skipped.
                double den = dx * ey - dy * ex;
                if (System.Math.Abs(den) < 1e-9) continue;
                double qx = a.X - cx, qy = a.Y - cy;
                // t is the distance along the ray and s the position along the edge; a hit counts
                // only when s is within [0, 1] and t is beyond the best so far.
                double t = (qx * ey - qy * ex) / den;
                double s = (qx * dy - qy * dx) / den;
                if (t > best && s >= 0 && s <= 1) best = t;
            }
            radii[i] = best;
        }
        return radii;
    }

    /// <summary>两个圆的外公切线包络（胶囊状多边形）。</summary>
    internal static List<DouAvatar.Pt> HullOfCircles(double x1, double y1, double r1, double x2, double y2, double r2v, int steps = 96)
    {
        // A zero centre distance is nudged to 1e-6 to avoid division by zero.
        double dx = x2 - x1, dy = y2 - y1, d = Hypot(dx, dy);
        if (d == 0) d = 1e-6;
        // a1 is the angle, from the centre line, of the tangent contact points; clamping keeps
        // Acos in its domain when one circle contains the other. For the bar, d = 0.635 and (0.132
        // − 0.075)/0.635 ≈ 0.0898, so a1 ≈ 1.481 rad.
        double u = System.Math.Atan2(dy, dx), a1 = System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, (r1 - r2v) / d)));
        var pts = new List<DouAvatar.Pt>();
        // Arc on circle 1 sweeps the side facing away from circle 2 (τ − 2·a1). With steps 96 it
        // yields 49 points, and the second loop adds 49 more on circle 2, so the straight tangent
        // edges are the joins between the two arcs.
        for (int i = 0; i <= steps / 2; i++)
        { double t = u + a1 + (Tau - 2 * a1) * i / (steps / 2); pts.Add(new DouAvatar.Pt(x1 + System.Math.Cos(t) * r1, y1 + System.Math.Sin(t) * r1)); }
        for (int i = 0; i <= steps / 2; i++)
        { double t = u - a1 + 2 * a1 * i / (steps / 2); pts.Add(new DouAvatar.Pt(x2 + System.Math.Cos(t) * r2v, y2 + System.Math.Sin(t) * r2v)); }
        return pts;
    }

    /// <summary>按角度线性插值半径。</summary>
    internal static double RadiusAtAngle(double[] radii, double angle)
    {
        int n = radii.Length;
        // Wraps any angle, including negatives, into [0, 1) turns before scaling to an index.
        // Example: −π/2 gives −0.25, then 0.75, then sample 72.
        double t = (((angle / Tau) % 1 + 1) % 1) * n;
        int idx = (int)System.Math.Floor(t);
        // Linear blend between the two neighbouring samples; idx % n wraps the last sample back to
        // 0.
        return Lerp(radii[idx % n], radii[(idx + 1) % n], t - idx);
    }

    /// <summary>闭合点列 → SVG 路径（Catmull-Rom → 三次 Bézier）。</summary>
    internal static string ClosedPath(IReadOnlyList<Pt> pts, double tension = 1.0 / 6.0)
    {
        int n = pts.Count;
        // Fewer than three points yields an empty string rather than a path.
        if (n < 3) return string.Empty;
        var sb = new StringBuilder();
        sb.Append('M').Append(N(pts[0].X)).Append(' ').Append(N(pts[0].Y));
        for (int i = 0; i < n; i++)
        {
            // Segment i runs from pts[i] to pts[i+1], using the wrapped neighbours on either side,
            // so n segments close the loop back at pts[0].
            Pt p0 = pts[(i - 1 + n) % n], p1 = pts[i], p2 = pts[(i + 1) % n], p3 = pts[(i + 2) % n];
            AppendCurve(sb, p0, p1, p2, p3, tension);
        }
        return sb.Append('Z').ToString();
    }

    static string OpenSplinePath(IReadOnlyList<Pt> pts, double tension = 1.0 / 6.0)
    {
        // Needs at least one point; the end segments reuse the first or last point as their
        // missing neighbour, and no Z is appended, so the path stays open.
        int n = pts.Count;
        var sb = new StringBuilder();
        sb.Append('M').Append(N(pts[0].X)).Append(' ').Append(N(pts[0].Y));
        for (int i = 0; i < n - 1; i++)
            AppendCurve(sb, pts[System.Math.Max(0, i - 1)], pts[i], pts[i + 1], pts[System.Math.Min(n - 1, i + 2)], tension);
        return sb.ToString();
    }

    static void AppendCurve(StringBuilder sb, Pt p0, Pt p1, Pt p2, Pt p3, double tension)
    {
        // Catmull-Rom to cubic Bézier: each control point is offset by tension times the neighbour
        // chord, and the default 1/6 is the uniform conversion.
        var c1 = new Pt(p1.X + (p2.X - p0.X) * tension, p1.Y + (p2.Y - p0.Y) * tension);
        var c2 = new Pt(p2.X - (p3.X - p1.X) * tension, p2.Y - (p3.Y - p1.Y) * tension);
        sb.Append('C').Append(N(c1.X)).Append(' ').Append(N(c1.Y))
          .Append(' ').Append(N(c2.X)).Append(' ').Append(N(c2.Y))
          .Append(' ').Append(N(p2.X)).Append(' ').Append(N(p2.Y));
    }

    // 漩涡路径：角度与半径随 t 插值。
    static string Spiral(int steps, double phiEnd, double radEnd)
    {
        // t^0.86 lies above t inside (0, 1), so the radius shrinks slightly ahead of the angle.
        // The sweep covers 7.47 rad, about 1.19 turns, around (14.5, −11.5).
        var pts = new List<Pt>();
        for (int i = 0; i <= steps; i++)
        {
            double t = i / (double)steps;
            double phi = Lerp(2.48, phiEnd, t);
            double r = Lerp(24, radEnd, System.Math.Pow(t, 0.86));
            pts.Add(new Pt(14.5 + System.Math.Cos(phi) * r, -11.5 + System.Math.Sin(phi) * r));
        }
        return OpenSplinePath(pts);
    }

    // ── 表情眼路径 ─────────────────────

    /// <summary>圆角胶囊眼：宽 w、高 h，圆角半径取半宽与半高中较小者。</summary>
    internal static string CapsulePath(double w, double h)
    {
        // Sizes are floored at 0.01 so the arcs never get zero radius. The corner radius is half
        // the shorter side, so that side becomes a full semicircle. Example: w 0.2 and h 0.39 give
        // r 0.1 with straight sides from y −0.095 to 0.095.
        double a = (System.Math.Max(w, 0.01)) / 2.0, b = (System.Math.Max(h, 0.01)) / 2.0;
        double r = System.Math.Min(a, b);
        return $"M{N(-a)} {N(-b + r)}A{N(r)} {N(r)} 0 0 1 {N(-a + r)} {N(-b)}L{N(a - r)} {N(-b)}A{N(r)} {N(r)} 0 0 1 {N(a)} {N(-b + r)}L{N(a)} {N(b - r)}A{N(r)} {N(r)} 0 0 1 {N(a - r)} {N(b)}L{N(-a + r)} {N(b)}A{N(r)} {N(r)} 0 0 1 {N(-a)} {N(b - r)}Z";
    }

    /// <summary>笑眼 ^：按宽高缩放基础轮廓（缩放比限制在 0.78–1.18）。</summary>
    internal static string ChevronWinkPath(double w, double h)
    {
        // The divisors 25 and 38 are the reference width and height; w 25 and h 38 leave the base
        // outline unscaled. w 30 gives 1.2, clamped to 1.18.
        double sx = Clamp(w / 25.0, 0.78, 1.18);
        double sy = Clamp(h / 38.0, 0.78, 1.18);
        return ClosedPath(ChevronBase.Value.Select(p => new Pt(p.X * sx, p.Y * sy)).ToArray());
    }

    /// <summary>星芒眼：四个二次曲线尖角。</summary>
    internal static string StarSparklePath(double w, double h)
    {
        // Floors of 22 and 28 keep the star from collapsing; w = h = 0 gives rx 14.96 and ry
        // 16.24.
        double rx = System.Math.Max(w, 22.0) * 0.68;
        double ry = System.Math.Max(h, 28.0) * 0.58;
        // Control points at 28% of each radius pull every edge toward the centre, making the four
        // tips concave spikes.
        double qx = rx * 0.28, qy = ry * 0.28;
        return $"M 0 {N(-ry)} "
             + $"Q {N(qx)} {N(-qy)} {N(rx)} 0 "
             + $"Q {N(qx)} {N(qy)} 0 {N(ry)} "
             + $"Q {N(-qx)} {N(qy)} {N(-rx)} 0 "
             + $"Q {N(-qx)} {N(-qy)} 0 {N(-ry)} Z";
    }

    /// <summary>弯弯笑眼：上拱的弧带，两端圆头。</summary>
    internal static string HappyArcPath(double w, double h)
    {
        // Ends sit at y = 0.45·b, and the upper curve's control point at −1.35·b raises the arch.
        // The inner curve is offset 7.5 units, and the 5.5-radius arcs round the two ends.
        // Example: w 20, h 24 gives a 12.4 and b 8.64.
        double a = System.Math.Max(w, 20.0) * 0.62;
        double b = System.Math.Max(h, 24.0) * 0.36;
        return $"M {N(-a)} {N(b * 0.45)} "
             + $"Q 0 {N(-b * 1.35)} {N(a)} {N(b * 0.45)} "
             + $"A 5.5 5.5 0 0 1 {N(a - 7.5)} {N(b * 0.45 + 7.5)} "
             + $"Q 0 {N(-b * 0.45)} {N(-a + 7.5)} {N(b * 0.45 + 7.5)} "
             + $"A 5.5 5.5 0 0 1 {N(-a)} {N(b * 0.45)} Z";
    }

    // ── 颜色 ─────────────────────

    /// <summary>HSL → #rrggbb。</summary>
    internal static string Wheel(double hue, double s = 0.65, double l = 0.6)
    {
        // Each channel is scaled to 0–255, rounded half-up and written as two lowercase hex
        // digits.
        static string Hex(double v) => ((int)JsRound(v * 255.0)).ToString("x2", CultureInfo.InvariantCulture);

        // Wraps the hue into [0, 360), negatives included: −30 becomes 330.
        double h = (hue % 360.0 + 360.0) % 360.0;
        double c = (1.0 - System.Math.Abs(2.0 * l - 1.0)) * s;
        double x = c * (1.0 - System.Math.Abs(h / 60.0 % 2.0 - 1.0));
        // Standard HSL chroma c, secondary x and offset m. With the defaults and hue 0: c 0.52, x
        // 0, m 0.34, giving 219, 87, 87 = #db5757.
        double m = l - c / 2.0;
        (double r, double g, double b) = h < 60 ? (c, x, 0.0)
            : h < 120 ? (x, c, 0.0)
            : h < 180 ? (0.0, c, x)
            : h < 240 ? (0.0, x, c)
            : h < 300 ? (x, 0.0, c)
            : (c, 0.0, x);
        return "#" + Hex(r + m) + Hex(g + m) + Hex(b + m);
    }

    /// <summary>两种 #rrggbb 颜色按 t 线性混合。</summary>
    internal static string MixHex(string from, string to, double t)
    {
        // Both inputs must be #rrggbb; t is not clamped, with 0 returning from and 1 returning to.
        int[] a = ParseHex(from);
        int[] b = ParseHex(to);
        return "#" + string.Concat(a.Select((x, i) => ((int)JsRound(x + (b[i] - x) * t)).ToString("x2", CultureInfo.InvariantCulture)));
    }

    internal static int[] ParseHex(string h)
    {
        // Skips the leading character and parses the remaining hex digits as one packed 0xRRGGBB
        // value; non-hex text makes int.Parse throw.
        int v = int.Parse(h.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new[] { (v >> 16) & 255, (v >> 8) & 255, v & 255 };
    }

    // ── 双眼姿态 ────────────────────

    internal readonly record struct EyePose(double X, double Y, double A, double B, double C, double D, double Depth);

    static (double[] U, double[] V) Spin(double[] u, double[] v, double angle)
    {
        // Rotates the vector pair (u, v) within their shared plane by angle, returning new arrays
        // and leaving the inputs unchanged.
        double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
        return (new[] { u[0] * c + v[0] * s, u[1] * c + v[1] * s, u[2] * c + v[2] * s },
                new[] { v[0] * c - u[0] * s, v[1] * c - u[1] * s, v[2] * c - u[2] * s });
    }

    /// <summary>按视线（偏航/俯仰/翻滚）与双眼分开角，求左右眼的位置与朝向。</summary>
    internal static EyePose[] EyePoses(DouGaze gaze, double scale, double split)
    {
        // Starts from a forward +Z, right +X, down +Y frame.
        double[] fwd = { 0.0, 0.0, 1.0 };
        double[] right = { 1.0, 0.0, 0.0 };
        double[] down = { 0.0, 1.0, 0.0 };

        (fwd, right) = Spin(fwd, right, Rad(gaze.Yaw));
        (down, fwd) = Spin(down, fwd, Rad(gaze.Pitch));
        (right, down) = Spin(right, down, Rad(gaze.Roll));
        // Yaw, then pitch, then roll have already been applied in that order; rotations do not
        // commute, so reordering them changes the result. Index 0 is the −split eye and index 1
        // the +split eye.
        return new[] { Build(-1), Build(1) };

        EyePose Build(int side)
        {
            // Each eye turns only forward and right by ±split degrees. Example: zero gaze and
            // split 17.2 give forward (0.2957, 0, 0.9553), so X = 0.2957·scale and Depth 0.955.
            var (f, r) = Spin(fwd, right, Rad(split * side));
            // X and Y are the scaled forward projection, A–B and C–D the on-screen right and down
            // axes, and Depth the forward Z component.
            return new EyePose(f[0] * scale, f[1] * scale, r[0], r[1], down[0], down[1], f[2]);
        }
    }

    // ── 动画 ─────────────────────

    /// <summary>周期为 period 的平滑噪声（三个正弦叠加）。</summary>
    internal static double LoopNoise(double t, double period, double seed)
    {
        // Harmonics 1, 2 and 3 of the base frequency make the signal repeat exactly every period;
        // the weights sum to 1, so the output stays within [−1, 1].
        double a = t / period * Tau;
        return 0.55 * System.Math.Sin(a + seed) + 0.3 * System.Math.Sin(2.0 * a + seed * 1.7 + 1.1) + 0.15 * System.Math.Sin(3.0 * a + seed * 2.3 + 2.4);
    }

    /// <summary>眼皮开合度：1 = 全开；眨眼持续 0.18 秒。</summary>
    internal static double BlinkLid(double t)
    {
        // Scans the ascending schedule and stops at the first start after t, returning on the
        // first window that contains t. Each call costs time proportional to the blinks already
        // past.
        foreach (double start in Blinks)
        {
            if (t < start) break;
            double p = (t - start) / 0.18;
            if (p >= 0 && p <= 1)
                return p < 0.45 ? 1.0 - p / 0.45 : (p - 0.45) / 0.55;
        }
        return 1.0;
    }

    /// <summary>
    /// For t in [0, 1], maps 0 → 0 and 1 → 1 with a fast start that flattens toward the end.
    /// </summary>
    internal static double EaseOutQuint(double t) => 1.0 - System.Math.Pow(1.0 - t, 5.0);

    internal static double EaseOutCubic(double t) => 1.0 - System.Math.Pow(1.0 - t, 3.0);

    /// <summary>按种子生成确定性的 [0,1) 随机数序列。</summary>
    internal static Func<double> CreateRng(uint seed)
    {
        // Each returned delegate owns its own state, so two generators with the same seed produce
        // the same sequence independently.
        uint a = seed;
        return () =>
        {
            // Mulberry32-style steps: the additions and multiplications wrap modulo 2^32, and
            // dividing by 2^32 keeps results in [0, 1).
            a += 0x6D2B79F5U;
            uint t = (a ^ (a >> 15)) * (1U | a);
            t = (t + ((t ^ (t >> 7)) * (61U | t))) ^ t;
            return (t ^ (t >> 14)) / 4294967296.0;
        };
    }

    /// <summary>某一时刻的光环帧：按公转角采样椭圆弧，前后两半分别成路径，并给出渐变端点与三段色。</summary>
    internal static DouArcFrame ArcRender(DouRing seed, double t, double scale, string id, double opacity)
    {
        // Because each ring's speed is a whole number of turns per 2.4 s, t and t + 2.4 give the
        // same phase.
        double phi = seed.Phase + t * seed.Speed * Tau;
        double ct = System.Math.Cos(seed.Tilt), st = System.Math.Sin(seed.Tilt);
        // Out-of-plane factor sqrt(1 − K²); a K of 1 or more makes it 0, and then every point goes
        // to the first path.
        double kt = System.Math.Sqrt(System.Math.Max(0.0, 1 - seed.K * seed.K));
        double sweepC = seed.Sweep * Tau;
        var pts = new System.Text.StringBuilder();
        var pts2 = new System.Text.StringBuilder();
        // Holds the previous point's side; null before the first point, so the first point always
        // starts with M.
        bool? dbg = null;
        for (int j = 0; j <= 56; j++)
        {
            double u = phi + j / 56.0 * sweepC;
            double cu = System.Math.Cos(u), su = System.Math.Sin(u);
            // Point on a circle of radius A whose second axis is scaled by K, rotated by Tilt and
            // offset to (Cx, Cy); 57 samples cover Sweep·τ radians.
            double X = seed.A * (cu * ct + su * -st * seed.K) + seed.Cx, Y = seed.A * (cu * st + su * ct * seed.K) + seed.Cy;
            bool drift = seed.A * su * kt < 0;
            // A point on the same side as the one before continues the current subpath with L. A
            // switch starts a new subpath with M in the other builder, so each side can hold
            // several pieces.
            char strB = dbg != null && dbg == drift ? 'L' : 'M';
            var s = drift ? pts2 : pts;
            s.Append(strB).Append(N(X * scale)).Append(' ').Append(N(Y * scale));
            dbg = drift;
        }
        // Gradient endpoints are the two ends of the rotated axis, ±A from the centre, rounded to
        // hundredths.
        double hx = System.Math.Cos(seed.Tilt) * seed.A * scale, hy = System.Math.Sin(seed.Tilt) * seed.A * scale;
        return new DouArcFrame(
            id, pts.ToString(), pts2.ToString(),
            seed.Width * scale, opacity,
            R2(seed.Cx * scale - hx), R2(seed.Cy * scale - hy),
            R2(seed.Cx * scale + hx), R2(seed.Cy * scale + hy),
            new[] { Wheel(seed.Hue, .65, .6), Wheel(seed.Hue + seed.HueSpan * 0.5, .65, .6), Wheel(seed.Hue + seed.HueSpan, .65, .6) });
    }

    // 起点 (ax, ay)、方向 (bax, bay) 的线段，描边半径 5.2。
    internal static double SdStroke(double x, double y, double ax, double ay, double bax, double bay)
    {
        // Segment from a to a + ba with a stroke radius of 5.2; h clamps the projection to the
        // segment ends.
        double px = x - ax, py = y - ay;
        double h = Clamp((px * bax + py * bay) / (bax * bax + bay * bay));
        return Hypot(px - bax * h, py - bay * h) - 5.2;
    }

    // 笑眼 ^：两条斜线段的平滑并集。
    internal static double SdEyelid(double x, double y)
        => SMin(
            SdStroke(x, y, -9.5, -9.6, 18.0, 9.6),
            SdStroke(x, y, -9.5, 9.6, 18.0, -9.6),
            1.2);

    // ── 确定引擎 ──────────────────────────────

    internal static double Clamp(double v, double lo = 0.0, double hi = 1.0) => v < lo ? lo : (v > hi ? hi : v);
    /// <summary>
    /// t outside [0, 1] extrapolates beyond a or b.
    /// </summary>
    internal static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Rounds half-up to hundredths: 1.234 → 123.4 → 123 → 1.23, and −0.005 → −0.5 → 0.
    /// </summary>
    public static double R2(double v) { double x = v * Rayon, f = System.Math.Floor(x); double r = x - f >= 0.5 ? f + 1 : f; return r / Rayon; }
    /// <summary>
    /// Zero, including −0.0, prints as "0"; other values use the round-trip format with the
    /// invariant culture, so the decimal separator is always '.'.
    /// </summary>
    internal static string Js(double v) => v == 0 ? "0" : v.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Every path coordinate passes through here, so all emitted numbers carry at most two
    /// decimals.
    /// </summary>
    public static string N(double v) => Js(R2(v));
    internal static double Hypot(double x, double y) => System.Math.Sqrt(x * x + y * y);
    /// <summary>
    /// Degrees to radians.
    /// </summary>
    internal static double Rad(double d) => d * System.Math.PI / 180.0;

    /// <summary>FNV-1a 32 位。逐字节喂入 UTF-8，与引擎实现无关。</summary>
    public static uint Fnv1a(string text)
    {
        // Standard 32-bit FNV-1a offset basis and prime. Each byte is XORed in and then
        // multiplied, wrapping modulo 2^32; null hashes the same as an empty string.
        uint h = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(text ?? string.Empty)) { h ^= b; h *= 16777619; }
        return h;
    }

    /// <summary>由 agentId 的 FNV-1a 哈希稳定派生形象：(hash / 10) % 10、hash % 10、(hash / 100) % 8。</summary>
    public static DouIdentity Resolve(string agentId)
    {
        uint h = Fnv1a(agentId);
        // Decimal digits of the hash pick the indices. Example: h = 1234567 yields 6 from
        // (h/10)%10, 7 from h%10 and 1 from (h/100)%8.
        return new DouIdentity(h, (int)((h / 10) % 10), (int)(h % 10), (int)((h / 100) % 8));
    }

    /// <summary>有有效预设时，用预设的形状与配色覆盖按 id 派生的结果。</summary>
    public static DouIdentity Resolve(string agentId, DouPreset? preset)
    {
        DouIdentity id = Resolve(agentId);
        // Only a non-null, valid preset replaces the shape and colour; the expression always stays
        // the one derived from the hash.
        if (preset is { } p && p.IsValid) id = id with { Shape = p.Shape, Color = p.Color };
        return id;
    }

    /// <summary>随机生成一个预设（形状 + 配色）。</summary>
    public static DouPreset RandomPreset(System.Random? random = null)
    {
        // Uses the shared Random when none is given; Next(n) returns 0 to n−1, so both indices
        // fall inside their arrays.
        var rng = random ?? System.Random.Shared;
        return new DouPreset(rng.Next(Shapes.Length), rng.Next(Palette.Length));
    }

}
