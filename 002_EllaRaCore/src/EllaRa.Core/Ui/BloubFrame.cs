namespace EllaRa.Core.Ui;

/// <summary>
/// One frame of the blob mark: the quantized body points, eyes, dots, orbit arcs and
/// notification badge. Treat the arrays as read-only.
/// </summary>
public sealed class BloubFrame
{
    public required BloubPoint[] Body { get; init; }
    public required IReadOnlyList<BloubEye> Eyes { get; init; }
    public required IReadOnlyList<BloubDot> Dots { get; init; }
    public IReadOnlyList<BloubArc> Arcs { get; init; } = Array.Empty<BloubArc>();
    public BloubNotif? Notif { get; init; }

    /// <summary>The quantized body as smoothed cubic Beziers (tension 0.16666666666666666).</summary>
    public BloubBezier[] BodyCurve() => BloubMath.CatmullRom(Body, 0.16666666666666666);
}
