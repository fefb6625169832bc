/*
 * Builds the per-shape radius tables on first use by bisecting along rays through signed distance
 * functions that are negative inside a shape, and keeps per-shape eye-offset tables beside them.
 * Profile finds the edge on each ray, optionally smooths around the ring, then rescales to an RMS
 * radius of 1. Shapes are composed by min, a smooth minimum, and subtracting constants to round
 * corners. Both arrays are indexed by shape number, so entry order must follow BloubShape.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// 按 <c>(int)BloubShape</c> 索引的静态表：每个身形 64 个方向上的半径（与 <see cref="BloubMath"/> 的
/// Cos64/Sin64 同序，0 号朝右、顺时针——屏幕 y 向下），以及各动画/表情下眼睛的偏移。
/// </summary>
/// <remarks>半径按面积归一：均方半径为 1，身形换了轮廓也和单位圆一样大。</remarks>
public static class BloubTables
{
    /// <summary>
    /// Changing this resizes every radius array, which has to keep matching BloubMath's 64-entry
    /// direction tables.
    /// </summary>
    private const int N = 64;

    /// <summary>各身形的 64 个半径，顺序同 <see cref="BloubShape"/>。</summary>
    public static readonly double[][] Radii =
    [
        Profile((x, y) => Circle(x, y, 0, 0, 1), 0),                                     // Cercle
        Profile((x, y) => Ellipse(x, y, 1.12, 0.86, 0.06), 1),                           // Galet：扁圆卵石，底略平
        Profile((x, y) => Superellipse(x, y, 4), 0),                                     // Squircle
        Profile((x, y) => Capsule(x, y, -0.42, 0, 0.42, 0, 0.78), 1),                    // Capsule：横胶囊
        Profile((x, y) => Polygon(x, y, 3, -90, 0.92) - 0.24, 1),                        // Triangle：圆角正三角，尖朝上
        Profile((x, y) => Polygon(x, y, 6, -90, 1.0) - 0.12, 1),                         // Hexagone：圆角六边形，尖朝上
        Profile(Cloud, 1),                                                               // Nuage
        Profile((x, y) => UnevenCapsule(x, y, 0, 0.22, 0.78, 0, -0.88, 0.14), 1),        // Goutte：水滴，尖朝上
    ];

    /// <summary>
    /// 各身形的眼睛偏移（体半径为单位）。键是 <c>动画|表情</c> 或 <c>动画|</c>（只看动画），
    /// 见 <see cref="BloubAnimator"/>；没有键就不偏移。轮廓越窄或越偏的地方，眼睛就往体心挪。
    /// </summary>
    public static readonly Dictionary<string, (double Dx, double Dy)>[] EyeOffsets =
    [
        // Cercle：圆就是基准，不挪。
        new(StringComparer.Ordinal),
        // Galet：更扁，眼睛略下沉。
        new(StringComparer.Ordinal)
        {
            ["idle|"] = (0, 0.03),
            ["idle|surpris"] = (0, 0.05),
            ["idle|effraye"] = (0, 0.06),
        },
        // Squircle：四角饱满，只在大眼表情时收一点。
        new(StringComparer.Ordinal)
        {
            ["idle|surpris"] = (0, 0.02),
            ["idle|effraye"] = (0, 0.03),
        },
        // Capsule：上下更矮，眼睛贴近水平中线。
        new(StringComparer.Ordinal)
        {
            ["idle|"] = (0, 0.05),
            ["idle|surpris"] = (0, 0.08),
            ["idle|excite"] = (0, 0.07),
            ["idle|effraye"] = (0, 0.09),
            ["idle|somnolent"] = (0, 0.04),
        },
        // Triangle：上窄下宽，眼睛下移到宽处。
        new(StringComparer.Ordinal)
        {
            ["idle|"] = (0, 0.16),
            ["idle|surpris"] = (0, 0.2),
            ["idle|excite"] = (0, 0.19),
            ["idle|effraye"] = (0, 0.22),
            ["idle|curieux"] = (-0.03, 0.18),
            ["idle|confus"] = (0.03, 0.18),
            ["wink|"] = (0, 0.16),
            ["wide|"] = (0, 0.2),
            ["notify|"] = (0, 0.18),
            ["working|"] = (0, 0.14),
            ["talking|"] = (0, 0.14),
        },
        // Hexagone：棱角处略窄。
        new(StringComparer.Ordinal)
        {
            ["idle|"] = (0, 0.02),
            ["idle|surpris"] = (0, 0.04),
            ["idle|effraye"] = (0, 0.05),
        },
        // Nuage：顶上是云团的鼓包，眼睛放在主体上。
        new(StringComparer.Ordinal)
        {
            ["idle|"] = (0, 0.06),
            ["idle|surpris"] = (0, 0.08),
            ["idle|effraye"] = (0, 0.09),
            ["wide|"] = (0, 0.08),
            ["notify|"] = (0, 0.07),
        },
        // Goutte：尖在上，圆肚在下。
        new(StringComparer.Ordinal)
        {
            ["idle|"] = (0, 0.14),
            ["idle|surpris"] = (0, 0.18),
            ["idle|excite"] = (0, 0.17),
            ["idle|effraye"] = (0, 0.2),
            ["wink|"] = (0, 0.14),
            ["wide|"] = (0, 0.18),
            ["notify|"] = (0, 0.16),
            ["working|"] = (0, 0.12),
            ["talking|"] = (0, 0.12),
        },
    ];

    // ---- 由 SDF 求半径：每个方向二分找零点，可选平滑，再按均方半径归一 ----

    private static double[] Profile(Func<double, double, double> sdf, int smoothPasses)
    {
        var radii = new double[N];
        for (var i = 0; i < N; i++)
        {
            // The angle grows from +x toward +y. With y pointing down on screen that is clockwise,
            // so ray 16 points straight down.
            var a = i / (double)N * BloubMath.Tau;
            double c = Math.Cos(a), s = Math.Sin(a);
            // Assumes the origin is inside the shape and the edge lies within 2.5 along each ray.
            // If a ray crosses the edge more than once, bisection lands on one of the crossings.
            double lo = 0.02, hi = 2.5;
            for (var j = 0; j < 30; j++)
            {
                var m = (lo + hi) / 2;
                if (sdf(c * m, s * m) <= 0) lo = m; else hi = m;
            }
            radii[i] = (lo + hi) / 2;
        }
        // Each pass blends every radius with its neighbours at 1/4, 1/2, 1/4, wrapping at the ends
        // and reading only the previous pass. Radii 1, 2, 1 give 1.5 in the middle.
        for (var p = 0; p < smoothPasses; p++)
        {
            var b = new double[N];
            for (var i = 0; i < N; i++)
                b[i] = radii[(i - 1 + N) % N] * 0.25 + radii[i] * 0.5 + radii[(i + 1) % N] * 0.25;
            radii = b;
        }
        // Area from polar radii is about π times the mean of r², so an RMS of 1 gives the unit
        // circle's area. A circle's radii are all 1 and stay unchanged.
        var rms = Math.Sqrt(radii.Sum(r => r * r) / N);
        for (var i = 0; i < N; i++) radii[i] = Math.Round(radii[i] / rms, 4);
        return radii;
    }

    private static double Circle(double x, double y, double cx, double cy, double r) =>
        Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;

    // 近似椭圆距离，底部（y > 0）再压平一点。
    private static double Ellipse(double x, double y, double a, double b, double flat)
    {
        // Positive y is the lower half on screen. With flat 0.06, Galet's lower half uses a
        // semi-axis of 0.80 instead of 0.86.
        var by = y > 0 ? b - flat : b;
        var k = Math.Sqrt(x * x / (a * a) + y * y / (by * by));
        // Only approximately a distance. Profile tests just the sign, so the found outline is
        // still the exact ellipse.
        return (k - 1) * Math.Min(a, by);
    }

    private static double Superellipse(double x, double y, double n) =>
        Math.Pow(Math.Pow(Math.Abs(x), n) + Math.Pow(Math.Abs(y), n), 1 / n) - 1;

    private static double Capsule(double x, double y, double ax, double ay, double bx, double by, double r)
    {
        double px = x - ax, py = y - ay, dx = bx - ax, dy = by - ay;
        // h projects the point onto segment A–B, clamped to its ends. Distance to that nearest
        // point minus r gives a rounded segment; with r = 0 it is plain segment distance.
        var h = Math.Clamp((px * dx + py * dy) / (dx * dx + dy * dy), 0, 1);
        return Math.Sqrt((px - dx * h) * (px - dx * h) + (py - dy * h) * (py - dy * h)) - r;
    }

    // 正 n 边形（外接圆半径 r，第一个顶点在 startDeg 度）的有向距离。
    private static double Polygon(double x, double y, int sides, double startDeg, double r)
    {
        // Vertices sit on the circumradius starting at startDeg. -90 degrees is up on screen, so
        // the first vertex is the top tip.
        var v = new (double X, double Y)[sides];
        for (var k = 0; k < sides; k++)
        {
            var a = (startDeg + k * 360.0 / sides) * Math.PI / 180;
            v[k] = (Math.Cos(a) * r, Math.Sin(a) * r);
        }
        var d = double.MaxValue;
        var inside = false;
        for (int i = 0, j = sides - 1; i < sides; j = i++)
        {
            double ex = v[j].X - v[i].X, ey = v[j].Y - v[i].Y;
            double wx = x - v[i].X, wy = y - v[i].Y;
            var h = Math.Clamp((wx * ex + wy * ey) / (ex * ex + ey * ey), 0, 1);
            double qx = wx - ex * h, qy = wy - ey * h;
            d = Math.Min(d, qx * qx + qy * qy);
            if ((v[i].Y > y) != (v[j].Y > y) && x < (v[j].X - v[i].X) * (y - v[i].Y) / (v[j].Y - v[i].Y) + v[i].X)
                inside = !inside;
        }
        // Subtracting a constant from this distance, as the Triangle and Hexagone entries do,
        // pushes the outline out by that amount and rounds the corners.
        return (inside ? -1 : 1) * Math.Sqrt(d);
    }

    // 两圆的凸包（不等半径胶囊）。
    private static double UnevenCapsule(double x, double y, double ax, double ay, double ra, double bx, double by, double rb)
    {
        var da = Circle(x, y, ax, ay, ra);
        var db = Circle(x, y, bx, by, rb);
        var dSeg = Capsule(x, y, ax, ay, bx, by, 0);
        // along is the projection as a 0..1 fraction of the segment, so the radius tapers linearly
        // from ra to rb. For Goutte that is 0.78 at the lower centre and 0.14 at the top tip.
        var len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
        double px = x - ax, py = y - ay, ux = (bx - ax) / len, uy = (by - ay) / len;
        var along = Math.Clamp((px * ux + py * uy) / len, 0, 1);
        var r = ra + (rb - ra) * along;
        return Math.Min(Math.Min(da, db), dSeg - r);
    }

    // 云：中间一团，上方三个鼓包，两侧各一个，平滑并起来。
    private static double Cloud(double x, double y)
    {
        // The body is a wide capsule centred slightly below the middle. The three puffs with
        // negative y sit above it on screen.
        var d = Capsule(x, y, -0.4, 0.2, 0.4, 0.2, 0.58);
        (double X, double Y, double R)[] puffs = [(-0.42, -0.18, 0.44), (0.05, -0.42, 0.52), (0.48, -0.14, 0.42), (-0.86, 0.22, 0.32), (0.86, 0.24, 0.3)];
        foreach (var (px, py, pr) in puffs)
            d = SMin(d, Circle(x, y, px, py, pr), 0.12);
        return d;
    }

    private static double SMin(double a, double b, double k)
    {
        // h is 0 once a and b differ by k or more, which gives a plain min. At a = b it is 1 and
        // the result dips by k/4, which is 0.03 for Cloud's 0.12 and fills the creases between
        // puffs.
        var h = Math.Max(k - Math.Abs(a - b), 0) / k;
        return Math.Min(a, b) - h * h * k * 0.25;
    }
}
