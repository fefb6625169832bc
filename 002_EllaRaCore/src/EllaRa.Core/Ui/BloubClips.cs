/*
 * Holds hand-made keyframe clips and plays them back at a given time. Play clamps the time into
 * the clip's range from TotalOf and samples the position, rotation, scale and lid tracks through
 * Sample, which holds null keys and shapes each segment with CubicBezier. It resolves the face
 * through FaceAt, then packs everything into one BloubClipPose. Nothing is cached between calls,
 * and Near is a separate helper for unwrapping angles.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// 手作的动画片段目录，以及回放片段的方法。
/// </summary>
/// <remarks>
/// 键值约定：<see cref="BloubClip.Position"/> 的 V 是 [x, y]（片段单位，上为正），
/// <see cref="BloubClip.Rotation"/> 是 [x, y, z] 度（x 正为低头，y 正为向右看，z 正为身体向左歪），<see cref="BloubClip.Scale"/> 是 [zoom]，
/// <see cref="BloubClip.Lids"/> 是 [闭合度 0..1]。V 为 null 的键沿用前一个键的值（停顿）。
/// Ease 是从这个键到下一个键那一段的三次贝塞尔 [x1, y1, x2, y2]，null 为线性。
/// 表情键从 T 起生效；Face 为 null 回到正视脸 <see cref="BloubExpression.Front"/>；
/// 不是 Cut 的换脸在 <see cref="FaceEase"/> 秒内渐变，Cut 的换脸一步到位并用一次眨眼遮住。
/// </remarks>
public static class BloubClips
{
    /// <summary>表情渐变的时长（秒）。</summary>
    public const double FaceEase = 0.3;

    /// <summary>遮住硬切换脸的眨眼时长（秒）。</summary>
    public const double CutBlink = 0.18;

    /// <summary>
    /// Bezier control points [x1, y1, x2, y2], the same as CSS ease-in-out. These arrays are shared
    /// by reference across keys, so writing into one would change every segment that names it.
    /// </summary>
    private static readonly double[] EaseInOut = [0.42, 0, 0.58, 1];
    private static readonly double[] EaseOut = [0.16, 1, 0.3, 1];
    private static readonly double[] EaseIn = [0.5, 0, 0.75, 0];

    /// <summary>
    /// 干活：低头看手上的活，视线左右扫读两行，中间点一下头，偶尔抬眼想一想，
    /// 再低头接着做。首尾一致，可以无缝循环。
    /// </summary>
    public static readonly BloubClip Working = new(
        "working",
        4.8,
        Position:
        [
            new(0.0, [0, -0.04], EaseInOut),
            new(0.6, [-0.05, -0.05], EaseInOut),
            new(1.4, [0.05, -0.05], EaseInOut),
            new(1.7, [0, -0.09], EaseOut),        // 点头
            new(2.0, [-0.05, -0.05], EaseInOut),
            new(2.8, [0.05, -0.05], EaseInOut),
            new(3.3, [0, 0.02], EaseInOut),       // 抬眼想一想
            new(3.9, null, EaseInOut),
            new(4.8, [0, -0.04], null),
        ],
        Rotation:
        [
            new(0.0, [14, 0, 0], EaseInOut),
            new(0.6, [15, -12, -3], EaseInOut),
            new(1.4, [15, 12, 3], EaseInOut),
            new(1.7, [22, 0, 0], EaseOut),
            new(2.0, [15, -12, -3], EaseInOut),
            new(2.8, [15, 12, 3], EaseInOut),
            new(3.3, [-6, 8, -4], EaseInOut),
            new(3.9, null, EaseInOut),
            new(4.8, [14, 0, 0], null),
        ],
        Scale:
        [
            new(0.0, [1], EaseInOut),
            new(1.7, [0.97], EaseOut),
            new(2.0, [1], EaseInOut),
            new(3.3, [1.02], EaseInOut),
            new(3.9, null, EaseInOut),
            new(4.8, [1], null),
        ],
        Lids:
        [
            new(0.0, [0.35], EaseInOut),
            new(1.7, [0.5], EaseOut),
            new(2.0, [0.35], EaseInOut),
            new(3.3, [0], EaseInOut),
            new(3.9, null, EaseIn),
            new(4.8, [0.35], null),
        ],
        Expression:
        [
            new(0.0, BloubExpression.Attentif, false),
            new(3.3, BloubExpression.Curieux, false),
            new(4.2, BloubExpression.Attentif, false),
        ]);

    /// <summary>
    /// 说话：正对着你，随语气一顿一顿地上下点、轻轻左右歪头，说到兴头上放大一点、
    /// 换成开心脸，收尾回到正视。首尾一致，可以无缝循环。
    /// </summary>
    public static readonly BloubClip Talking = new(
        "talking",
        3.2,
        Position:
        [
            new(0.0, [0, 0], EaseOut),
            new(0.25, [0, 0.04], EaseInOut),
            new(0.5, [0, 0], EaseOut),
            new(0.8, [0.02, 0.05], EaseInOut),
            new(1.1, [0, 0], EaseOut),
            new(1.5, [-0.02, 0.06], EaseInOut),
            new(1.9, [0, 0], EaseOut),
            new(2.2, [0, 0.03], EaseInOut),
            new(2.5, [0, 0], EaseInOut),
            new(3.2, [0, 0], null),
        ],
        Rotation:
        [
            new(0.0, [0, 0, 0], EaseInOut),
            new(0.5, [4, 5, -4], EaseInOut),
            new(1.1, [-3, -4, 3], EaseInOut),
            new(1.5, [6, 0, 0], EaseOut),
            new(1.9, [0, -6, -5], EaseInOut),
            new(2.5, [2, 4, 3], EaseInOut),
            new(3.2, [0, 0, 0], null),
        ],
        Scale:
        [
            new(0.0, [1], EaseOut),
            new(0.25, [1.03], EaseInOut),
            new(0.5, [1], EaseOut),
            new(1.5, [1.05], EaseInOut),
            new(1.9, [1], EaseOut),
            new(2.2, [1.02], EaseInOut),
            new(2.5, [1], null),
            new(3.2, [1], null),
        ],
        Lids:
        [
            new(0.0, [0], null),
            new(3.2, [0], null),
        ],
        Expression:
        [
            new(0.0, BloubExpression.Front, false),
            new(1.35, BloubExpression.Heureux, false),
            new(2.3, null, false),
        ]);

    /// <summary>片段的总时长：声明的时长与最后一个键两者取大。</summary>
    public static double TotalOf(BloubClip clip)
    {
        // Starts from the declared Duration and only grows. In Working the tracks end at 4.8 and
        // the last face key is at 4.2, so the total stays 4.8.
        var end = clip.Duration;
        foreach (var track in new[] { clip.Position, clip.Rotation, clip.Scale, clip.Lids })
            if (track.Length > 0) end = Math.Max(end, track[^1].T);
        if (clip.Expression.Length > 0) end = Math.Max(end, clip.Expression[^1].T);
        return end;
    }

    /// <summary>回放片段在 <paramref name="t"/> 秒时的姿态；超出范围的时间夹到首尾。</summary>
    public static BloubClipPose Play(BloubClip clip, double t)
    {
        // NaN or infinite time becomes 0, and out-of-range time is clamped. Working at t = 6 holds
        // its 4.8 pose, so wrapping for a loop is up to the caller.
        t = Math.Clamp(double.IsFinite(t) ? t : 0, 0, TotalOf(clip));
        // Each rest value is used when a track is empty or a key's vector is too short: centred,
        // unrotated, zoom 1, lids open.
        var pos = Sample(clip.Position, t, [0, 0]);
        var rot = Sample(clip.Rotation, t, [0, 0, 0]);
        var zoom = Sample(clip.Scale, t, [1]);
        var lids = Sample(clip.Lids, t, [0]);
        var (face, from, mix, blink) = FaceAt(clip.Expression, t);
        // Arguments go in this order: rotation x, y, z, then position x, y, then zoom (1 if
        // missing), then lid closure clamped into 0..1 whatever the keys hold.
        return new BloubClipPose(
            At(rot, 0), At(rot, 1), At(rot, 2),
            At(pos, 0), At(pos, 1),
            At(zoom, 0, 1),
            BloubMath.Clamp01(At(lids, 0)),
            face, from, mix, blink);
    }

    /// <summary>把角度 <paramref name="degrees"/> 加减整圈，落到离 <paramref name="around"/> 不超过 180 度的地方。</summary>
    public static double Near(double degrees, double around)
    {
        // C# % keeps the dividend's sign, so d lies in (-360, 360) and the branches fold it into
        // (-180, 180]. Near(350, 0) gives -10 and Near(-190, 0) gives 170.
        var d = (degrees - around) % 360;
        if (d > 180) d -= 360;
        else if (d <= -180) d += 360;
        return around + d;
    }

    private static double At(double[] v, int i, double fallback = 0) => i < v.Length ? v[i] : fallback;

    // 一条键轨在 t 处的值：找到所在的段，按起点键的缓动插值；V 为 null 的键沿用前值。
    private static double[] Sample(BloubKey[] keys, double t, double[] rest)
    {
        if (keys.Length == 0) return rest;
        var values = new double[keys.Length][];
        var last = rest;
        // Resolves holds first. A null V copies the previous key's resolved value, or rest for a
        // null first key, so Working's position key at 3.9 repeats [0, 0.02] from 3.3.
        for (var i = 0; i < keys.Length; i++)
            values[i] = last = keys[i].V ?? last;
        if (t <= keys[0].T) return values[0];
        for (var i = 0; i < keys.Length - 1; i++)
        {
            var a = keys[i];
            var b = keys[i + 1];
            // Keys are expected in ascending T. The first segment whose end time reaches t is the
            // one used.
            if (t > b.T) continue;
            var span = b.T - a.T;
            // Two keys with the same T give a zero span, and u = 1 jumps straight to the later
            // value instead of dividing by zero.
            var u = span <= 0 ? 1 : (t - a.T) / span;
            // The starting key's Ease shapes the segment, and null or fewer than four numbers
            // means linear. The last key's Ease is never read.
            var e = a.Ease is { Length: >= 4 } ez ? CubicBezier(ez[0], ez[1], ez[2], ez[3], u) : u;
            var va = values[i];
            var vb = values[i + 1];
            var n = Math.Max(va.Length, vb.Length);
            var result = new double[n];
            for (var k = 0; k < n; k++)
                result[k] = BloubMath.Lerp(At(va, k, At(rest, k)), At(vb, k, At(rest, k)), e);
            return result;
        }
        return values[^1];
    }

    // 表情：当前生效的键、上一张脸、渐变进度，以及硬切时遮挡用的眨眼。
    private static (BloubExpression Face, BloubExpression From, double Mix, double Blink) FaceAt(BloubFaceKey[] keys, double t)
    {
        var face = BloubExpression.Front;
        var from = BloubExpression.Front;
        var mix = 1.0;
        var blink = 0.0;
        foreach (var key in keys)
        {
            // 硬切前后各半个眨眼。
            var half = CutBlink / 2;
            // This runs before the T > t skip so the blink starts ahead of the cut. It is 1 at the
            // key and falls linearly to 0 at 0.09 s on either side, so it is 0.5 at 0.045 s away;
            // overlapping cuts keep the larger value.
            if (key.Cut && Math.Abs(t - key.T) < half)
                blink = Math.Max(blink, 1 - Math.Abs(t - key.T) / half);
            // Every key at or before t is applied in array order, so the last such key decides the
            // face.
            if (key.T > t) continue;
            var next = key.Face ?? BloubExpression.Front;
            from = face;
            face = next;
            // Cuts and keys at time 0 show at once, and other keys ramp over FaceEase. Talking at
            // t = 1.5 is 0.15 s into the Heureux key at 1.35, which gives 0.5 before easing.
            mix = key.Cut || key.T == 0 ? 1 : BloubMath.Clamp01((t - key.T) / FaceEase);
        }
        if (mix < 1) mix = BloubMath.EaseOutCubic(mix);
        return (face, from, mix, blink);
    }

    // CSS 式三次贝塞尔缓动：先由 x 反解参数，再取 y。
    private static double CubicBezier(double x1, double y1, double x2, double y2, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        static double Curve(double p1, double p2, double s) =>
            3 * (1 - s) * (1 - s) * s * p1 + 3 * (1 - s) * s * s * p2 + s * s * s;
        double lo = 0, hi = 1, s = x;
        // Bisects for the parameter whose x equals the input, and 24 halvings narrow it to about
        // 6e-8. This relies on x rising with s, which holds when x1 and x2 lie in 0..1, as they do
        // in all three eases above.
        for (var i = 0; i < 24; i++)
        {
            s = (lo + hi) / 2;
            if (Curve(x1, x2, s) < x) lo = s; else hi = s;
        }
        return Curve(y1, y2, s);
    }
}
