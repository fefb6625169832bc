/*
 * Computes a 2D eye offset per face shape and expression that keeps both eyes' stadium-shaped
 * footprints inside the face contour. Offset returns zero unless the state is idle with an
 * expression, and otherwise memoises Solve per (shape, expression id). Solve builds four trials by
 * nudging the gaze yaw and pitch, and pairs footprints on the shape's contour with footprints on
 * the base silhouette. Resous measures worst-case clearance through Pire and Approche, then
 * searches twelve directions for the shortest shift that restores the reference clearance. The
 * result is divided by 100 and rounded to five decimals.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace EllaRa.Core.Ui;

internal static class EyeFit
{
    /// <summary>
    /// One eye footprint: the centre (X,Y), the half-vector (Ax,Ay) of the stadium's straight
    /// segment, the cap radius R, and the tilted 2x2 pose matrix M.
    /// </summary>
    private sealed record Print(double X, double Y, double Ax, double Ay, double R, double[] M);

    private sealed record Trial(List<Print> Prints, List<Print> Reference,
        List<DouAvatar.Pt> Contour, List<DouAvatar.Pt> CalContour);

    /// <summary>
    /// Hypot(0.006, 0.007) × 100 ≈ 0.922, which is slack added to every required clearance.
    /// </summary>
    private static readonly double Flottement = DouAvatar.Hypot(0.006, 0.007) * 100;

    private const double DeriveYaw = 7.1;
    private const double DerivePitch = 5.5;

    private static readonly ConcurrentDictionary<(int Shape, string Expr), (double X, double Y)> Cache = new();

    /// <summary>
    /// The mean radius times 0.95 scales the eye positions; for example, radii {1, 0.8} give 0.855.
    /// An empty array gives 0.9.
    /// </summary>
    public static double CoreFaceFit(double[] radii)
    {
        if (radii.Length == 0) return 0.9;
        var sum = 0.0;
        foreach (var r in radii) sum += r;
        return sum / radii.Length * 0.95;
    }

    public static (double X, double Y) Offset(int shape, DouState state, string? exprId)
    {
        if (state != DouState.Idle || exprId is null) return (0, 0);
        return Cache.GetOrAdd((shape, exprId), key =>
            Solve(key.Shape, DouAvatar.Expressions.First(e => e.Id == key.Expr)));
    }

    private static List<Print> Empreintes(DouGaze gaze, double split, DouEye[] eyes, double[] radii)
    {
        var prints = new List<Print>();
        var poses = DouAvatar.EyePoses(gaze, 100.0, split);
        var c = CoreFaceFit(radii);
        for (int n = 0; n < 2; n++)
        {
            var pose = poses[n];
            // An eye with depth ≤ 0.02 is skipped, so a list can hold zero, one or two prints.
            if (pose.Depth <= 0.02) continue;
            var eye = eyes[n];
            var phi = eye.Tilt * Math.PI / 180.0;
            var (Cs, Sn) = (Math.Cos(phi), Math.Sin(phi));
            // Rotates the pose's linear part by the eye tilt, converted from degrees to radians.
            var a = pose.A * Cs + pose.C * Sn; var b = pose.B * Cs + pose.D * Sn;
            var c2 = -pose.A * Sn + pose.C * Cs; var d = -pose.B * Sn + pose.D * Cs;
            var W = Math.Max(eye.W * 100, 0.01) / 2; var H = Math.Max(eye.H * 100, 0.01) / 2;
            // The shorter half-axis is the cap radius. For example, W=10 and H=4 give R=4, a
            // horizontal segment and a reach of 6.
            var R = Math.Min(W, H); var vert = H > W;
            var reach = vert ? H - R : W - R;     // stadium span along its long axis
            prints.Add(new Print(pose.X * c, pose.Y * c,
                (vert ? c2 : a) * reach, (vert ? d : b) * reach, R, [a, b, c2, d]));
        }
        return prints;
    }

    private static (double Dist, double Ux, double Uy) Approche(
        List<DouAvatar.Pt> pts, double x0, double y0, double x1, double y1)
    {
        // Returns the smallest distance from any contour point to the segment, with t clamped to
        // [0,1], plus the unit vector from that point to the segment. A zero-length segment uses
        // t=0.
        var vx = x1 - x0; var vy = y1 - y0; var len2 = vx * vx + vy * vy;
        var best = double.PositiveInfinity; double bx = 0, by = 0;
        foreach (var p in pts)
        {
            var t = len2 > 0 ? ((p.X - x0) * vx + (p.Y - y0) * vy) / len2 : 0;
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            var dx = x0 + t * vx - p.X; var dy = y0 + t * vy - p.Y; var d2 = dx * dx + dy * dy;
            if (d2 < best) { best = d2; bx = dx; by = dy; }
        }
        var dist = Math.Sqrt(best);
        return (dist, dist > 1e-9 ? bx / dist : 0, dist > 1e-9 ? by / dist : 0);
    }

    /// <summary>
    /// Returns the minimum of distance minus needed extent over the prints shifted by (tx,ty); a
    /// negative value means overlap, and no prints gives +Infinity.
    /// </summary>
    private static double Pire(List<DouAvatar.Pt> pts, List<Print> emps, double tx, double ty)
    {
        var worst = double.PositiveInfinity;
        foreach (var e in emps)
        {
            var cx = e.X + tx; var cy = e.Y + ty;
            var (d, ux, uy) = Approche(pts, cx - e.Ax, cy - e.Ay, cx + e.Ax, cy + e.Ay);
            // The cap radius is stretched by M along the direction to the nearest point, which
            // gives the footprint's reach toward it.
            var deg = e.R * DouAvatar.Hypot(e.M[0] * ux + e.M[1] * uy, e.M[2] * ux + e.M[3] * uy) + Flottement;
            if (d - deg < worst) worst = d - deg;
        }
        return worst;
    }

    private static (double X, double Y) Resous(List<Trial> trials)
    {
        double Marge(double tx, double ty)
        {
            var acc = double.PositiveInfinity;
            foreach (var tr in trials)
                acc = Math.Min(acc, Pire(tr.Contour, tr.Prints, tx, ty));
            return acc;
        }

        // The target level is the worst clearance of base-radii prints on the base contour with no
        // shift.
        var borne_min = double.PositiveInfinity;
        foreach (var tr in trials)
            borne_min = Math.Min(borne_min, Pire(tr.CalContour, tr.Reference, 0, 0));

        var cx = 0.0; var cy = 0.0;
        var carte = trials[0].Prints;
        // Builds the negated centroid of the first trial's prints. Centroid (-20,30) gives
        // (20,-30), and 36.06 × 1.25 ≈ 45.07 sets the search radius, which is never below 35.
        foreach (var e in carte) { cx -= e.X / carte.Count; cy -= e.Y / carte.Count; }
        var tailleNoeud = Math.Max(35.0, DouAvatar.Hypot(cx, cy) * 1.25);
        // Capping the target by the margin at the centring shift makes the target reachable there.
        borne_min = Math.Min(borne_min, Marge(cx, cy));

        var base_ = Marge(0, 0);
        if (base_ >= borne_min && base_ >= 0) return (0, 0);    // already inside

        // The target is clamped to at least 0.
        var h = Math.Max(borne_min, 0.0);
        double tx = 0, ty = 0;
        double ntx = 0, nty = 0; var nearD = double.PositiveInfinity;
        var base_n = base_;
        for (int i = 0; i < 12; i++)
        {
            var ang = i / 12.0 * 2 * Math.PI;
            var cosA = Math.Cos(ang); var sinA = Math.Sin(ang);
            // When even the full radius misses the target, samples at 0.3, 0.6 and 1.0 of the
            // radius keep the best improvement over the unshifted margin as a fallback.
            if (Marge(cosA * tailleNoeud, sinA * tailleNoeud) < h)
            {
                foreach (var s in new[] { 0.3, 0.6, 1.0 })
                {
                    var mn = Marge(cosA * tailleNoeud * s, sinA * tailleNoeud * s);
                    if (mn > base_n) { base_n = mn; ntx = cosA * tailleNoeud * s; nty = sinA * tailleNoeud * s; }
                }
                continue;
            }
            // Eight bisection steps find the nearest distance that meets the target, to within
            // radius/256; the shortest distance across all directions wins.
            double lo = 0, hi = tailleNoeud;
            for (int j = 0; j < 8; j++)
            {
                var mid = (lo + hi) / 2;
                if (Marge(cosA * mid, sinA * mid) >= h) hi = mid; else lo = mid;
            }
            if (hi < nearD) { nearD = hi; tx = cosA * hi; ty = sinA * hi; }
        }
        // If no direction met the target, the fallback is used, which stays (0,0) when nothing
        // improved.
        var fx = double.IsPositiveInfinity(nearD) ? ntx : tx;
        var fy = double.IsPositiveInfinity(nearD) ? nty : ty;
        return (Fixed5(fx / 100), Fixed5(fy / 100));
    }

    /// <summary>
    /// Rounds by way of the invariant "F5" text, so 0.123456 becomes 0.12346.
    /// </summary>
    private static double Fixed5(double v) =>
        double.Parse(v.ToString("F5", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    private static (double X, double Y) Solve(int shape, DouExpression expr)
    {
        var radii = DouAvatar.Shapes[shape].Radii;

        var basePose = DouEngine.Base();
        // The shape's radii are placed on the base silhouette to form the bounding contour.
        var calibre = basePose.Sil with { Radii = radii };
        var borne = DouEngine.ToPoints(calibre, 100);
        var reference = DouEngine.ToPoints(basePose.Sil, 100);

        var trials = new List<Trial>();
        // Every combination of ±7.1 yaw and ±5.5 pitch becomes a trial, and the offset must hold
        // for all four.
        foreach (var dYaw in new[] { -DeriveYaw, DeriveYaw })
            foreach (var dPitch in new[] { -DerivePitch, DerivePitch })
            {
                var g = new DouGaze(expr.Gaze.Yaw + dYaw, expr.Gaze.Pitch + dPitch, expr.Gaze.Roll);
                trials.Add(new Trial(
                    Empreintes(g, expr.Split, expr.Eyes, radii),
                    Empreintes(g, expr.Split, expr.Eyes, basePose.Sil.Radii),
                    borne, reference));
            }
        return Resous(trials);
    }
}
