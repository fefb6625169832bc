using System;
using System.Collections.Generic;
using System.Linq;

namespace EllaRa.Core.Ui;

/// <summary>Silhouette radiale N=64 : rayons, rotation, centre et échelle.</summary>
internal sealed record Silhouette(double[] Radii, double Rot = 0, double Cx = 0, double Cy = 0, double Sx = 1, double Sy = 1)
{
    public static Silhouette Circle(double r, double cx = 0, double cy = 0)
        => new(Enumerable.Repeat(r, 64).ToArray(), 0, cx, cy);

    public static Silhouette Lerp(Silhouette a, Silhouette b, double t)
    {
        var radii = new double[64];
        for (var k = 0; k < 64; k++) radii[k] = BloubMath.Lerp(a.Radii[k], b.Radii[k], t);
        var drot = b.Rot - a.Rot;
        while (drot > Math.PI) drot -= 2 * Math.PI;
        while (drot < -Math.PI) drot += 2 * Math.PI;
        return new Silhouette(radii, a.Rot + drot * t,
            BloubMath.Lerp(a.Cx, b.Cx, t), BloubMath.Lerp(a.Cy, b.Cy, t),
            BloubMath.Lerp(a.Sx, b.Sx, t), BloubMath.Lerp(a.Sy, b.Sy, t));
    }
}

/// <summary>Notification d'une face ; null = face sans notif.</summary>
internal sealed record NotifSpec(double X, double Y, double R, double Notch);

/// <summary>
/// Pose cible : silhouette + dots + face + offsets globaux + notif.
/// Préfixes d'ids des arcs : `a` (sortante) / `b` (entrante).
/// </summary>
internal sealed record Pose(Silhouette Sil, double OffX, double OffY, BloubMath.Face Face,
    double EyeAlpha, IReadOnlyList<BloubDot> Dots, NotifSpec Notif)
{
    public IReadOnlyList<ArcRef> Arcs { get; init; } = [];
    public double Zoom { get; init; } = 1.0;

    public static Pose Default()
        => new(Silhouette.Circle(1), 0, 0, BloubMath.FaceOf(BloubExpression.Neutre), 1.0, [], null);

    /// <summary>
    /// Interpolation Pose→Pose : silhouette, offsets, face, EyeAlpha et zoom interpolés,
    /// dots et arcs des deux poses avec opacité pondérée, notif basculée à 0.5.
    /// </summary>
    public static Pose Lerp(Pose e, Pose t, double n)
    {
        var wOut = 1 - n;
        var sil = Silhouette.Lerp(e.Sil, t.Sil, n);
        var offX = BloubMath.Lerp(e.OffX, t.OffX, n);
        var offY = BloubMath.Lerp(e.OffY, t.OffY, n);
        var face = BloubMath.LerpFace(e.Face, t.Face, n);
        var alpha = BloubMath.Lerp(e.EyeAlpha, t.EyeAlpha, n);
        var dots = new List<BloubDot>();
        dots.AddRange(e.Dots.Select(d => d with { Opacity = d.Opacity * wOut }));
        dots.AddRange(t.Dots.Select(d => d with { Opacity = d.Opacity * n }));
        var notif = n < 0.5 ? e.Notif : t.Notif;
        var arcs = new List<ArcRef>();
        arcs.AddRange(e.Arcs.Select(a => a with { Id = "a" + a.Id, Opacity = a.Opacity * wOut }));
        arcs.AddRange(t.Arcs.Select(a => a with { Id = "b" + a.Id, Opacity = a.Opacity * n }));
        var r = new Pose(sil, offX, offY, face, alpha, new FrozenArray<BloubDot>(dots), notif)
            { Zoom = BloubMath.Lerp(e.Zoom, t.Zoom, n), Arcs = new FrozenArray<ArcRef>(arcs) };
        return r;
    }
}
