using System.Runtime.InteropServices;

namespace EllaRa.Core.Ui;

using static BloubMath;
using static BloubClips;

/// <summary>
/// The one source of pose truth for a reaction.
/// <para>
/// <see cref="Duration"/> is the LOOP period. The <see cref="Pose"/> delegate
/// receives <c>t</c> in <c>[0, Duration)</c>. <see cref="Of"/> looks a spec up
/// by its id.
/// </para>
/// <para>
/// <b>Clip animations</b> (<see cref="BloubAnimation.Working"/>,
/// <see cref="BloubAnimation.Talking"/>) replay authored clip poses through
/// <see cref="FromClip"/>: rotations are wrapped to within 180 degrees of the
/// face's rest angles, and positions scale by the travel constant <c>0.6</c>.
/// </para>
/// </summary>
internal sealed record AnimationSpec(
    BloubAnimation Id,
    double Duration,
    double Morph,
    bool BlinkIn,
    bool BaseFace,
    bool BaseBody,
    Func<double, Pose> Pose
)
{
    // ============================================================== registry

    public static readonly AnimationSpec[] All =
    [
        //                id                  dur   morph blink  face  body
        new(BloubAnimation.Idle,    2.4, 0.45, false, true,  true,  _ => Ui.Pose.Default()),
        new(BloubAnimation.Thinking,2.6, 0.40, true,  false, false, Loading),
        new(BloubAnimation.Wink,    1.60, 0.30, true, false, true,  _ => Ui.Pose.Default() with
        {
            Face = FaceOf(new(-5.37, 4.55, 6.7), 16.25, new(0.236, 0.464, 0, 1), new(0.447, 0.089, 0, 1)),
        }),
        new(BloubAnimation.Wide,    1.80, 0.55, true, false, true,  _ => Ui.Pose.Default() with
        {
            Face = FaceOf(new(6.92, -21.96, 11.6), 18.43, new(0.356, 0.875, 0, 1), new(0.356, 0.875, 0, 1)),
        }),
        new(BloubAnimation.Notify,  2.20, 0.50, true, false, true,  Amazed),
        new(BloubAnimation.Sleep,   2.4, 0.50, false, false, false, Tranquil),
        new(BloubAnimation.Play,    2.0, 0.50, true,  false, false, Excited),
        new(BloubAnimation.Orbit,   3.4, 0.60, false, false, false, Follow),
        new(BloubAnimation.Swirl,   1.3, 0.3, true, true, true, Swirl),
        new(BloubAnimation.Comet,   2.4, 0.45, false, false, false, Comet),
        new(BloubAnimation.Working, TotalOf(Working), 0.45, false, false, true, t => FromClip(Play(Working, t))),
        new(BloubAnimation.Talking, TotalOf(Talking), 0.35, false, false, true, t => FromClip(Play(Talking, t))),
        new(BloubAnimation.Waiting, 3.6959913571644627, 0.40, false, false, false, Orbiting),
    ];

    /// <summary>
    /// Indexing by the enum value assumes All lists one spec per id in the id's numeric order.
    /// Reordering All breaks lookups, and an id past the end throws IndexOutOfRangeException.
    /// </summary>
    public static AnimationSpec Of(BloubAnimation id) => All[(int)id];

    // ============================================================== builders

    private const double DotR = 0.165;  // diameter 0.330
    private const double DotGrow = 1.25;

    // Left-to-right dot centres.
    private static readonly double[] DotX = { -0.557, -0.013, 0.532 };

    private static Face FaceOf(Gaze gaze, double split, EyeShape left, EyeShape right) =>
        new Face(gaze, split, left, right);

    private static double Pulse(double t, int k)
    {
        // C# % keeps the sign of the dividend, so the second "+ 1) % 1" folds negative times into
        // [0, 1). The period is 1.5 s, and each dot starts 0.5 s after the one before. For t = 0,
        // k = 2 this gives c ≈ 0.333.
        var c = ((t - k * 0.5) / 1.5 % 1 + 1) % 1;       // duty 0.5
        // The pulse is active only in the first half of each cycle. Doubling then clamping holds
        // it at 1 for c in [0.125, 0.375], so the top is flat instead of a single peak.
        return Clamp01((c < 0.5 ? 0.5 - 0.5 * Math.Cos(c * Math.PI * 4) : 0) * 2);
    }

    /// <summary>
    /// Thinking: three dots spread out from the centre while each one grows
    /// and brightens in a staggered pulse.
    /// </summary>
    private static Pose Loading(double t)
    {
        // Cubic ease-out spread over the first 0.3 s.
        var spread = 0.3 + 0.7 * EaseOutCubic(Clamp01(t / 0.30));
        // Only the outer dots (k = 0 and 2) become BloubDots; the middle one is drawn as the
        // silhouette below.
        var dots = new[] { 0, 2 }.Select(k =>
        {
            var p = Pulse(t, k);
            return new BloubDot(DotX[k] * spread, 0,
                DotR * (1 + 0.25 * p), 0.55 + 0.45 * p);
        }).ToArray();
        var pulse = Pulse(t, 1);

        // The middle dot is the silhouette itself.
        return Ui.Pose.Default() with
        {
            Sil = Silhouette.Circle(DotR * (1 + 0.25 * pulse), DotX[1], 0),
            EyeAlpha = 0,
            Dots = dots,
        };
    }

    /// <summary>
    /// Swirl: the first three orbit rings sweep in one after another and fade
    /// out by 1.22 s.
    /// </summary>
    private static Pose Swirl(double t)
    {
        // Each ring fades in over 0.14 s, starting 0.06 s after the previous one; all rings fade
        // out together from 0.88 s to 1.22 s.
        return Ui.Pose.Default() with
        {
            Arcs = new FrozenArray<ArcRef>([
                .. BloubArcs.OrbitRings.Take(3).Select((seed, n) => new ArcRef(
                    $"sw{n}", seed, t,
                    Clamp01((t - n * 0.06) / 0.14) * Clamp01((1.22 - t) / 0.34))),
            ]),
        };
    }

    /// <summary>
    /// Comet: the sphere contracts to 0.129 of its size on a 0.55 s
    /// ease-out-quint, holds, then from 1.85 s regrows on a 0.6 s
    /// ease-out-quint while the comet arcs pass; the eyes return from 2 s.
    /// </summary>
    private static Pose Comet(double t)
    {
        // The scale goes from 1 at t = 0 to 0.129 at 0.55 s.
        var shrunk = 1 - 0.871 * EaseOutQuint(Clamp01(t / 0.55));
        // regrow moves from 0 at 1.85 s towards 1 at 2.45 s and blends the scale back to full
        // size.
        var regrow = EaseOutQuint(Clamp01((t - 1.85) / 0.6));
        // The arcs fade in over 0.15–0.4 s and out over 1.65–1.95 s.
        var arcAlpha = Clamp01((t - 0.15) / 0.25) * Clamp01((1.95 - t) / 0.3);
        return Ui.Pose.Default() with
        {
            Sil = Silhouette.Circle(shrunk + (1 - shrunk) * regrow, 0,
                Math.Sin(Clamp01(t / 1.7) * Math.PI) * 0.035),
            EyeAlpha = Clamp01((t - 2) / 0.35),
            Arcs = new FrozenArray<ArcRef>([
                .. BloubArcs.CometArcs.Select((seed, n) => new ArcRef($"cm{n}", seed, t, arcAlpha)),
            ]),
        };
    }

    /// <summary>
    /// Notify: a wide-eyed face with a notification badge that pops in over
    /// 0.45 s with a slight overshoot, placed at -42 degrees on the card.
    /// </summary>
    private static Pose Amazed(double t)
    {
        var face = FaceOf(new(-21.94, -5.82, -12.2), 18.89,
            new(0.505, 0.498, 0, 1), new(0.505, 0.498, 0, 1));
        const double chord = 1.003;
        var touch = Clamp01(t / 0.45);
        // The overshoot peaks near touch = 0.5 at about 1.1155 and falls back to 1 at touch = 1.
        var overshoot = 1 + 0.14 * Math.Sin(touch * Math.PI) * (1 - touch * 0.35);
        // Once the pop-in ends, the size is pinned to exactly 0.15 rather than relying on sin(π)
        // being zero.
        var size = 0.15 * (touch < 1 ? overshoot : 1);
        // The badge sits 1.003 from the centre at -42 degrees, about (0.745, -0.671).
        var a = -42 * Math.PI / 180;
        return Ui.Pose.Default() with
        {
            Face = face,
            Notif = new(Math.Cos(a) * chord, Math.Sin(a) * chord, size, size + 0.054),
        };
    }

    /// <summary>
    /// Sleep: no eyes; the sphere shrinks to a small disc that bobs up and down
    /// by 0.19 with a 0.6 s period.
    /// </summary>
    private static Pose Tranquil(double t)
    {
        // Angular speed 10π/3 gives a 0.6 s period, so the 2.4 s loop holds exactly four bobs. The
        // centre y swings between -0.08 and 0.30.
        return Ui.Pose.Default() with
        {
            Sil = Silhouette.Circle(0.1585, 0, 0.11 + Math.Sin(10 * Math.PI / 3 * t) * 0.19),
            EyeAlpha = 0,
        };
    }

    /// <summary>
    /// Play: a triangle silhouette with the play arcs sliding left, fading in
    /// over 0.35 s and out towards 2.2 s.
    /// </summary>
    private static Pose Excited(double t)
    {
        // The arcs fade in over 0.35 s and fade out from 1.7 s towards zero at 2.2 s.
        var k = Clamp01(t / 0.35) * Clamp01((2.2 - t) / 0.5);
        var eye = new EyeShape(0.18, 0.34, 0, 1);
        return Ui.Pose.Default() with
        {
            Sil = BloubArcs.TriSil(0),
            Face = FaceOf(new(12, -8, -6), 15, eye, eye),
            Arcs = new FrozenArray<ArcRef>([
                .. BloubArcs.PlayArcs.Select((s, i) => new ArcRef(
                    $"sw{i}", s with { Cx = 0.45 - t * 0.42 }, t, k)),
            ]),
        };
    }

    /// <summary>
    /// Orbit: the triangle spins up, then from 1.6 s relaxes back into the round
    /// body while the orbit rings fade in one after another and out by 3.6 s.
    /// The gaze sways side to side until the body settles.
    /// </summary>
    private static Pose Follow(double t)
    {
        // The spin ramps in over 0.35 s so rotation starts from rest. Full speed is -2.5π rad/s.
        var spinIn = EaseInOutCubic(Clamp01(t / 0.35));
        var rot = -2.5 * Math.PI * t * spinIn;
        // settle is 0 until 1.6 s and reaches 1 at 2.5 s. It blends the triangle radii, offset and
        // gaze sway back to rest.
        var settle = EaseInOutCubic(Clamp01((t - 1.6) / 0.9));
        var tri = BloubArcs.TriSil(rot);
        var fade = Clamp01(t / 0.8) * Clamp01((3.6 - t) / 0.9);
        // This assumes TriSil returns at least 64 radii.
        var radii = new double[64];
        for (var h = 0; h < 64; h++)
        {
            // Each radius lerps towards 1, the unit circle.
            radii[h] = tri.Radii[h] + (1 - tri.Radii[h]) * settle;
        }
        // Eye height grows from 0.34 to 0.41 as the body settles.
        var eye = new EyeShape(0.18, 0.34 + settle * 0.07, 0, 1);
        return Ui.Pose.Default() with
        {
            Sil = new Silhouette(radii, rot, tri.Cx * (1 - settle), tri.Cy * (1 - settle), 1, 1),
            Face = FaceOf(new(28.49 + Math.Sin(t * 6.5) * 65 * (1 - settle), -4 + settle * 32, -13),
                15.46, eye, eye),
            Arcs = new FrozenArray<ArcRef>([
                .. BloubArcs.OrbitRings.Select((seed, n) => new ArcRef(
                    $"rg{n}", seed, t, fade * Clamp01((t - n * 0.13) / 0.3))),
            ]),
        };
    }

    /// <summary>
    /// Waiting: five dots circle the small central core; dots in front are
    /// larger and brighter than those behind.
    /// </summary>
    internal static Pose Orbiting(double t)
    {
        // 1.7 rad/s makes one turn take 2π/1.7 ≈ 3.696 s, which is the Waiting Duration in All, so
        // the loop closes on a full revolution.
        var spin = t * 1.7;
        var dots = Enumerable.Range(0, 5).Select(i =>
        {
            var a = spin + i * 2 * Math.PI / 5;
            var c = Math.Cos(a);
            // Dots behind the core (cos ≤ 0) stay at half size; the dot at a = 0 is full size.
            var depth = 0.5 + 0.5 * Clamp01(c);
            // Alpha reaches 1 once cos ≥ 0.6 and never drops below 0.18.
            return new BloubDot(
                Math.Sin(a) * 0.8387096774193549,
                -c * 0.352258064516129,
                Math.Max(0.1935483870967742 * depth, 0.005),
                Math.Clamp((c + 0.4) / 0.6, 0.18, 1));
        }).ToArray();
        return Ui.Pose.Default() with
        {
            Sil = Silhouette.Circle(0.3064516129032258, 0, 0),
            EyeAlpha = 0,
            Dots = dots,
        };
    }

    // Gaze used for the front expression when it is played from a clip.
    internal static readonly Gaze ClipFront = new(4, 8, 0);

    /// <summary>Card units per clip position unit.</summary>
    internal const double ClipTravel = 0.6;

    /// <summary>
    /// Only the Front expression swaps its gaze for ClipFront; all others keep their own.
    /// </summary>
    private static Face ClipFace(BloubExpression expression)
    {
        var face = BloubMath.FaceOf(expression);
        return expression == BloubExpression.Front
            ? face with { Gaze = ClipFront }
            : face;
    }

    private static double Wrap180(double degrees, double around) =>
        BloubClips.Near(degrees, around);

    /// <summary>
    /// Converts a clip pose into a pose: rotations wrap around the face's rest
    /// angles, positions scale by <see cref="ClipTravel"/>, and lids or blinks
    /// close the eyes.
    /// </summary>
    internal static Pose FromClip(BloubClipPose c)
    {
        var f = ClipFace(c.Face);
        // At a FaceMix of 1 or more the target expression is used alone.
        if (c.FaceMix < 1)
        {
            // Cross-fade the two expressions.
            f = LerpFace(ClipFace(c.FaceFrom), f, c.FaceMix);
        }
        var gaze = f.Gaze;
        // Yaw adds the clip's y rotation while pitch and roll subtract x and z. Each result is
        // then wrapped to within 180 degrees of the rest angle.
        var g = new Gaze(
            Wrap180(gaze.Yaw + c.RotY, gaze.Yaw),
            Wrap180(gaze.Pitch - c.RotX, gaze.Pitch),
            Wrap180(gaze.Roll - c.RotZ, gaze.Roll));
        // Whichever of lids or blink is more closed wins.
        var closed = Math.Max(c.Lids, c.Blink);
        EyeShape Lid(EyeShape e)
        {
            // closed = 1 forces Open to 0, while closed = 0 leaves the eye as authored.
            e.Open = Math.Min(e.Open, 1 - closed);
            return e;
        }
        static EyeShape Clip(EyeShape e)
        {
            // Cap the eye radii.
            e.Rx = Math.Min(e.Rx, 2.152);
            e.Ry = Math.Min(e.Ry, 2);
            return e;
        }
        // Clip y is negated for the card offset, and the body roll is converted from degrees to
        // radians.
        return Ui.Pose.Default() with
        {
            // The body travels as a whole; its roll is the clip's z rotation
            // with the sign reversed.
            Sil = Silhouette.Circle(1, 0, 0) with { Rot = Wrap180(-c.RotZ, 0) * Math.PI / 180 },
            OffX = c.PosX * ClipTravel,
            OffY = -c.PosY * ClipTravel,
            Face = new Face(g, f.Split, Clip(Lid(f.Left)), Clip(Lid(f.Right))),
            Zoom = c.Zoom,
        };
    }
}
