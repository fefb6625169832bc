/*
 * Produces geometry and colours for decorative arcs and a triangle silhouette, with every
 * coordinate rounded to two decimals. Build samples a tilted ellipse described by an ArcSeed at
 * time t, splits the samples into polylines by the sign of the sine term, scales them by n and
 * attaches a three-stop colour gradient from Hsl. Orbit and comet seeds come from fixed-seed
 * generators, and play arcs come from a linear formula. TriSil hands out copies of a fixed radius
 * table.
 */
namespace EllaRa.Core.Ui;

using System.Globalization;
using Math = System.Math;

/// <summary>
/// Decorative orbit rings / comet-tail arcs, plus the triangle silhouette animation.
/// </summary>
public static class BloubArcs
{
    internal const double CometR = 0.129;

    /// <summary>Quantize a value to 2 decimals (half-up) for stable, trim-friendly strings.</summary>
    public static double Q(double v) => Math.Floor(v * 100 + 0.5) / 100 + 0;
    /// <summary>
    /// The invariant culture always writes "." as the decimal point, whatever the machine's locale.
    /// </summary>
    internal static string Num(double v) => Q(v).ToString(CultureInfo.InvariantCulture);

    /// <summary>Map hue degrees to a packed 0xRRGGBB uint (round-half-up, like Math.round).</summary>
    public static uint Hsl(double h, double s = 0.55, double l = 0.62)
    {
        uint U(double v) => (uint)Math.Floor(v * 255 + 0.5);
        // Double modulo keeps negative hues in range, so -30 becomes 330.
        var hh = ((h % 360) + 360) % 360;
        var cc = (1 - Math.Abs(2 * l - 1)) * s;
        var xx = cc * (1 - Math.Abs((hh / 60) % 2 - 1));
        var m = l - cc / 2;
        double r, g, b;
        if (hh < 60) { r = cc; g = xx; b = 0; }
        else if (hh < 120) { r = xx; g = cc; b = 0; }
        else if (hh < 180) { r = 0; g = cc; b = xx; }
        else if (hh < 240) { r = 0; g = xx; b = cc; }
        else if (hh < 300) { r = xx; g = 0; b = cc; }
        else { r = cc; g = 0; b = xx; }
        // With the default s and l, hue 0 gives cc 0.418 and m 0.411, so the packed colour is
        // 0xD36969.
        return (U(r + m) << 16) | (U(g + m) << 8) | U(b + m);
    }

    internal static BloubArc Build(ArcSeed e, double t, double n, string id, double opacity)
    {
        var a = e.Phase + t * e.Speed * 2 * Math.PI;
        var cosTilt = Math.Cos(e.Tilt);
        var sinTilt = Math.Sin(e.Tilt);
        // If K is 1 or more in magnitude, depth is 0, so no point counts as behind and the whole
        // arc becomes one polyline in back.
        var depth = Math.Sqrt(Math.Max(0, 1 - e.K * e.K));
        var total = e.Sweep * 2 * Math.PI;
        var back = new List<BloubPolyline>();
        var front = new List<BloubPolyline>();
        List<BloubPoint>? cur = null;
        bool? curBehind = null;
        const int steps = 64;
        // There are 65 samples, because both ends of the sweep are included.
        for (var i = 0; i <= steps; i++)
        {
            var th = a + (i / (double)steps) * total;
            var cx = Math.Cos(th);
            var sy = Math.Sin(th);
            var x = e.A * (cx * cosTilt + sy * -sinTilt * e.K) + e.Cx;
            var y = e.A * (cx * sinTilt + sy * cosTilt * e.K) + e.Cy;
            var behind = e.A * sy * depth < 0;
            // A new polyline starts on the first sample and each time the behind flag flips.
            // Behind runs go to front and the rest go to back.
            if (cur == null || behind != curBehind)
            {
                cur = [];
                (behind ? front : back).Add(new BloubPolyline(cur));
            }
            cur.Add(new BloubPoint(Q(x * n), Q(y * n)));
            curBehind = behind;
        }
        // These are the two ends of the tilted major axis, scaled by n. They go with the start,
        // middle and end hues of the gradient.
        var hx = Math.Cos(e.Tilt) * e.A * n;
        var hy = Math.Sin(e.Tilt) * e.A * n;
        return new BloubArc(id, back, front, e.Width * n, opacity,
            Q((e.Cx * n) - hx), Q((e.Cy * n) - hy), Q((e.Cx * n) + hx), Q((e.Cy * n) + hy),
            [Hsl(e.Hue), Hsl(e.Hue + (e.HueSpan * 0.5)), Hsl(e.Hue + e.HueSpan)]);
    }

    /// <summary>
    /// The table is cloned, so callers can change their copy without touching the shared array. The
    /// offset sits 0.213 along the rotated direction, so rot 0 gives (0, 0.213).
    /// </summary>
    internal static Silhouette TriSil(double rot) => new(
        (double[])AnimTriangleR.Clone(), rot,
        -0.213 * Math.Sin(rot), 0.213 * Math.Cos(rot), 1, 1);

    private static ArcSeed[] BuildOrbit()
    {
        // The seed is fixed, so each rnd() call takes the next value in one sequence; reordering
        // or adding calls changes every later ring.
        var rnd = BloubMath.Mulberry32(659918);
        var arr = new ArcSeed[6];
        for (var i = 0; i < 6; i++)
        {
            var rx = 1.3 + rnd() * 0.1;
            var ry = 0.05 + rnd() * 0.4;
            var tilt = (i / 6.0) * Math.PI + (rnd() * 0.5);
            var sweep = 3 + rnd() * 0.7;
            var start = rnd() * 2 * Math.PI;
            var speed = 0.6 + rnd() * 0.25;
            var hue = (i * 360.0 / 6) + (rnd() * 30);
            var hueSpan = 60 + rnd() * 60;
            double aW = 0.05 + rnd() * 0.012;
            arr[i] = new ArcSeed(rx, ry, tilt, sweep, start, speed, hue, hueSpan, aW, 0, 0.1);
        }
        return arr;
    }

    private static ArcSeed[] BuildComet()
    {
        var rnd = BloubMath.Mulberry32(49383);
        var arr = new ArcSeed[4];
        for (var i = 0; i < 4; i++)
        {
            // l runs -1.5, -0.5, 0.5, 1.5, so the sizes spread evenly around the base. For
            // example, rx ranges from 0.81175 to 0.88825.
            var l = i - 1.5;
            var rx = 0.85 * (1 + (l * 0.03));
            var ry = 0.17647058823529413 * (1 + (l * 0.16));
            var tilt = 0.5934119456780721 + (l * 0.035);
            var phase = -i * 0.045 + (rnd() * 0.012);
            var hue = (i * 85) + (rnd() * 20);
            arr[i] = new ArcSeed(rx, ry, tilt, 0.5833333333333334, phase, 0.34, hue, 80,
                0.095, 0, 0);
        }
        return arr;
    }

    internal static readonly ArcSeed[] OrbitRings = BuildOrbit();

    /// <summary>
    /// With t from 0 to 3, the hues are 95, 157, 219 and 281.
    /// </summary>
    internal static readonly ArcSeed[] PlayArcs = Enumerable.Range(0, 4).Select(t => new ArcSeed(
        0.78 + (t * 0.2), 0.05 + (t * 0.02), -0.62 + (t * 0.05), 0.3,
        0.06 * t, 0.4, 95 + (t * 62), 100, 0.05, 0, -0.12)).ToArray();

    internal static readonly ArcSeed[] CometArcs = BuildComet();

    internal static readonly double[] AnimTriangleR = [
        0.7819, 0.8211, 0.8747, 0.944, 1.0223, 1.096, 1.1401, 1.134, 1.0808, 1.0047,
        0.9265, 0.8603, 0.8104, 0.773, 0.745, 0.7273, 0.7151, 0.7118, 0.7148, 0.7245,
        0.7427, 0.768, 0.8037, 0.8518, 0.9148, 0.9876, 1.0583, 1.1073, 1.1109, 1.0667,
        0.994, 0.9164, 0.8482, 0.7948, 0.7555, 0.7261, 0.7056, 0.6925, 0.6859, 0.6869,
        0.6938, 0.7084, 0.7305, 0.7615, 0.804, 0.8595, 0.9311, 1.0092, 1.0791, 1.1171,
        1.1054, 1.0501, 0.9779, 0.905, 0.845, 0.799, 0.7656, 0.7413, 0.7258, 0.716,
        0.7146, 0.7204, 0.733, 0.7528,
    ];
}
