namespace EllaRa.Core.Ui;

/// <summary>
/// 云豆形象的动画引擎：把形状、表情和状态按时刻合成一帧 <see cref="DouFrame"/>。
/// </summary>
/// <remarks>
/// 每一帧都由时刻直接算出，不靠上一帧累积。设计坐标下体半径为 100（<see cref="DouAvatar.Rayon"/>），
/// <c>scale</c> 就是这个半径画出来的大小。换形状时半径表在 <see cref="Morph"/> 秒内缓动过去，
/// 中途再换就从已经到达的轮廓出发。
/// </remarks>
public sealed class DouEngine
{
    /// <summary>换形状的缓动时长（秒）。</summary>
    public const double Morph = 0.45;

    /// <summary>身体轮廓：96 个方向的半径，加旋转、中心和缩放（体半径为单位）。</summary>
    public sealed record Outline(double[] Radii, double Rot = 0, double Cx = 0, double Cy = 0, double Sx = 1, double Sy = 1);

    /// <summary>一个姿态：轮廓、视线、双眼分开角、两只眼和眼睛层的透明度。</summary>
    public sealed record Pose(Outline Sil, DouGaze Gaze, double Split, DouEye[] Eyes, double EyeAlpha = 1.0);

    // 思考时三颗点的横向位置与半径。
    private static readonly double[] DotX = [-0.557, -0.013, 0.532];
    private const double DotR = 0.165;

    private int _shape;
    private int _fromShape;
    private double[]? _fromRadii;
    /// <summary>
    /// Negative infinity makes IsSettled true before any SetShape.
    /// </summary>
    private double _shapeAt = double.NegativeInfinity;
    private readonly int _expression;
    private readonly DouState _state;

    public DouEngine(int shape, int expression, DouState state)
    {
        // Wrap accepts any int, negatives included; e.g. −1 picks the last shape.
        _shape = Wrap(shape, DouAvatar.ShapeCount);
        _fromShape = _shape;
        _expression = Wrap(expression, DouAvatar.ExpressionCount);
        _state = state;
    }

    /// <summary>当前（目标）形状的序号。</summary>
    public int ShapeIndex => _shape;

    /// <summary>静止的基准姿态：单位圆身体、默认表情。眼睛贴合（<see cref="EyeFit"/>）以它为参照。</summary>
    internal static Pose Base()
    {
        var neutre = DouAvatar.Expressions[0];
        return new Pose(new Outline(Enumerable.Repeat(1.0, DouAvatar.Samples).ToArray()), neutre.Gaze, neutre.Split, neutre.Eyes);
    }

    /// <summary>轮廓按 <paramref name="scale"/> 放大后的闭合点列（每个半径一个点）。</summary>
    internal static List<DouAvatar.Pt> ToPoints(Outline sil, double scale)
    {
        var n = sil.Radii.Length;
        double cos = Math.Cos(sil.Rot), sin = Math.Sin(sil.Rot);
        var pts = new List<DouAvatar.Pt>(n);
        for (var i = 0; i < n; i++)
        {
            var a = i / (double)n * DouAvatar.Tau;
            double lx = sil.Radii[i] * Math.Cos(a), ly = sil.Radii[i] * Math.Sin(a);
            double x = lx * cos - ly * sin, y = lx * sin + ly * cos;
            pts.Add(new DouAvatar.Pt((x * sil.Sx + sil.Cx) * scale, (y * sil.Sy + sil.Cy) * scale));
        }
        return pts;
    }

    /// <summary>换到另一个形状，从 <paramref name="t"/> 起缓动过去。</summary>
    public void SetShape(int shape, double t)
    {
        shape = Wrap(shape, DouAvatar.ShapeCount);
        // Re-selecting the current shape leaves an ongoing morph untouched.
        if (shape == _shape) return;
        // Must run before _shape changes: RadiiAt reads the current target and progress, so a
        // switch mid-morph starts from the outline already reached.
        _fromRadii = RadiiAt(t);
        _fromShape = _shape;
        _shape = shape;
        _shapeAt = t;
    }

    /// <summary>换形状的缓动在 <paramref name="t"/> 时是否已经结束。</summary>
    public bool IsSettled(double t) => t - _shapeAt >= Morph;

    // 换形状的进度，已缓动。
    private double Progress(double t) =>
        _fromRadii is null ? 1 : DouAvatar.EaseOutQuint(DouAvatar.Clamp((t - _shapeAt) / Morph));

    private double[] RadiiAt(double t)
    {
        var target = DouAvatar.Shapes[_shape].Radii;
        var k = Progress(t);
        // Returns the shape's own array, not a copy, so callers must not write into it. _fromRadii
        // and the target must have the same length.
        if (_fromRadii is null || k >= 1) return target;
        var radii = new double[target.Length];
        for (var i = 0; i < radii.Length; i++) radii[i] = DouAvatar.Lerp(_fromRadii[i], target[i], k);
        return radii;
    }

    /// <summary>
    /// 时刻 <paramref name="t"/>（秒）的一帧。<paramref name="scale"/> 是体半径画出的大小；
    /// <paramref name="amplitude"/> 缩放闲置摆动，0 为静止，低于 0.5 时不眨眼。
    /// </summary>
    public DouFrame Sample(double t, double scale, double amplitude = 1)
    {
        var radii = RadiiAt(t);
        var expr = DouAvatar.Expressions[_expression];
        var shape = DouAvatar.Shapes[_shape];

        // 闲置摆动：视线游移、微漂移、呼吸和眨眼（与 EyeFit 留出的余量同一套幅度）。
        var dYaw = (DouAvatar.LoopNoise(t, 11.3, 0.4) * 5.5 + DouAvatar.LoopNoise(t, 3.7, 2.1) * 1.6) * amplitude;
        var dPitch = (DouAvatar.LoopNoise(t, 9.1, 1.3) * 4.2 + DouAvatar.LoopNoise(t, 4.3, 0.7) * 1.3) * amplitude;
        var dRoll = DouAvatar.LoopNoise(t, 13.7, 3.2) * 2.2 * amplitude;
        var driftX = DouAvatar.LoopNoise(t, 7.9, 1.9) * 0.006 * amplitude;
        var driftY = DouAvatar.LoopNoise(t, 5.3, 0.3) * 0.007 * amplitude;
        var breath = 1 + Math.Sin(t / 3.4 * DouAvatar.Tau) * 0.005 * amplitude;
        // Blinks only when amplitude is above 0.5; Sleep overrides lid below.
        var lid = amplitude > 0.5 ? DouAvatar.BlinkLid(t) : 1.0;

        var sil = new Outline(radii, 0, driftX, driftY, 1, breath);
        var gaze = expr.Gaze;
        var eyes = expr.Eyes;
        var eyeAlpha = 1.0;
        // Only shapes with DefaultCurl show the sprout, and Thinking hides it.
        var sproutAlpha = shape.DefaultCurl ? 1.0 : 0.0;
        var swing = Math.Sin(t * 2.4) * 6 * amplitude;
        var dots = new List<DouDotFrame>();
        var arcs = new List<DouArcFrame>();
        DouCircle? notif = null, notch = null;

        switch (_state)
        {
            case DouState.Wink:
                // 左眼眨成笑眼 ^。
                eyes = [new DouEye(0.25, 0.38, 0, 1, "chevron"), eyes[1]];
                break;
            case DouState.Wide:
                eyes = eyes.Select(e => e with { W = e.W * 1.18, H = e.H * 1.12 }).ToArray();
                // Moves the gaze halfway toward (2, 9, −1).
                gaze = new DouGaze(DouAvatar.Lerp(gaze.Yaw, 2, 0.5), DouAvatar.Lerp(gaze.Pitch, 9, 0.5), DouAvatar.Lerp(gaze.Roll, -1, 0.5));
                break;
            case DouState.Notify:
            {
                // 通知点落在 -42 度的轮廓上，0.45 秒内带一点回弹地弹出；身体上挖出一圈眼睛色的缺口。
                var touch = DouAvatar.Clamp(t / 0.45);
                // The pop-in is timed from t = 0, not from when the state was set. The bounce
                // peaks midway: touch 0.5 gives 1 + 0.14 × 0.825 ≈ 1.116, so the dot reaches about
                // 0.167 before settling at 0.15.
                var overshoot = 1 + 0.14 * Math.Sin(touch * Math.PI) * (1 - touch * 0.35);
                var size = 0.15 * (touch < 1 ? overshoot : 1);
                var a = DouAvatar.Rad(-42);
                // The ×1.003 puts the dot just outside the outline.
                var rim = DouAvatar.RadiusAtAngle(radii, a) * 1.003;
                double nx = (Math.Cos(a) * rim + sil.Cx) * scale, ny = (Math.Sin(a) * rim * sil.Sy + sil.Cy) * scale;
                notif = new DouCircle(nx, ny, size * scale);
                // The notch is 0.054 wider than the dot, leaving a ring around it.
                notch = new DouCircle(nx, ny, (size + 0.054) * scale);
                break;
            }
            case DouState.Thinking:
            {
                // 身体缩成中间那颗点，左右两颗点错拍地胀缩变亮；不露眼睛和芽。
                var spread = 0.3 + 0.7 * DouAvatar.EaseOutCubic(DouAvatar.Clamp(t / 0.30));
                foreach (var k in new[] { 0, 2 })
                {
                    var p = Pulse(t, k);
                    dots.Add(new DouDotFrame(DotX[k] * spread * scale, 0, DotR * (1 + 0.25 * p) * scale, 0.55 + 0.45 * p));
                }
                var mid = DotR * (1 + 0.25 * Pulse(t, 1));
                // The body itself becomes the middle dot, centred on DotX[1] with radius `mid`.
                sil = sil with { Cx = DotX[1], Cy = 0, Sx = mid, Sy = mid };
                eyeAlpha = 0;
                sproutAlpha = 0;
                break;
            }
            case DouState.Orbit:
                // 彩光环绕身公转，视线跟着左右摆。
                arcs.AddRange(DouAvatar.Rings.Select((ring, n) => DouAvatar.ArcRender(ring, t, scale, $"rg{n}", 1.0)));
                // Amplitude is floored at 0.3 so the sway stays visible even with idle motion off;
                // the peak is ±18° at amplitude 1.
                gaze = gaze with { Yaw = gaze.Yaw + Math.Sin(t / DouAvatar.OrbitLoopSec * DouAvatar.Tau) * 18 * Math.Max(amplitude, 0.3) };
                break;
            case DouState.Exclaim:
            {
                // 每 1.2 秒蹦一下：起跳时压扁、落地回弹，眼睛睁大往上看。
                var p = t % 1.2 / 1.2;
                var hop = p < 0.4 ? Math.Sin(p / 0.4 * Math.PI) : 0;
                var squash = p < 0.4 ? 0 : Math.Sin((p - 0.4) / 0.6 * Math.PI) * Math.Exp(-(p - 0.4) * 6);
                sil = sil with { Cy = sil.Cy - hop * 0.12, Sx = 1 + squash * 0.06, Sy = sil.Sy * (1 - squash * 0.06 + hop * 0.03) };
                eyes = eyes.Select(e => e with { W = e.W * 1.1, H = e.H * 1.15 }).ToArray();
                gaze = gaze with { Pitch = gaze.Pitch + 6 };
                swing += hop * 14;
                break;
            }
            case DouState.Sleep:
                // 眯成一条缝往下看，呼吸放慢加深，不再眨眼。
                eyes = eyes.Select(e => e with { Open = 0.12, Kind = "capsule" }).ToArray();
                gaze = gaze with { Pitch = gaze.Pitch - 10 };
                sil = sil with { Sy = 1 + Math.Sin(t / 4.2 * DouAvatar.Tau) * 0.02 * Math.Max(amplitude, 0.25) };
                // Stops blinking while asleep; the slit itself comes from Open = 0.12.
                lid = 1;
                break;
        }

        var frameEyes = new List<DouEyeFrame>(2);
        // Thinking sets eyeAlpha to 0, so no eye frames are produced.
        if (eyeAlpha > 0.01)
        {
            var look = new DouGaze(gaze.Yaw + dYaw, gaze.Pitch + dPitch, gaze.Roll + dRoll);
            var poses = DouAvatar.EyePoses(look, scale, expr.Split);
            // Scaled by the smaller axis so the eyes still fit a squashed body.
            var fit = EyeFit.CoreFaceFit(radii) * Math.Min(sil.Sx, sil.Sy);
            var (ox, oy) = EyeOffset(t);
            for (var n = 0; n < 2; n++)
            {
                var pose = poses[n];
                // Eyes turned nearly edge-on or away are dropped; alpha fades in over depth
                // 0.02..0.12 below.
                if (pose.Depth <= 0.02) continue;
                var eye = eyes[n];
                var phi = DouAvatar.Rad(eye.Tilt);
                double cs = Math.Cos(phi), sn = Math.Sin(phi);
                // Tilt rotates the projected frame; b and d are the vertical terms, which `open`
                // scales next.
                double a = pose.A * cs + pose.C * sn, b = pose.B * cs + pose.D * sn;
                double c = -pose.A * sn + pose.C * cs, d = -pose.B * sn + pose.D * cs;
                // The tighter of blink and expression wins, and the eye never closes fully: at 0
                // it keeps 0.06 of its height.
                var open = 0.06 + 0.94 * DouAvatar.Clamp(Math.Min(lid, eye.Open));
                frameEyes.Add(new DouEyeFrame(EyePath(eye, scale), a, b * open, c, d * open,
                    pose.X * fit + (sil.Cx + ox) * scale, pose.Y * fit + (sil.Cy + oy) * scale,
                    eyeAlpha * DouAvatar.Clamp(pose.Depth / 0.12)));
            }
        }

        var sprout = new DouSprout(0, 0, 0, 0);
        if (sproutAlpha > 0)
        {
            var a = DouAvatar.Rad(shape.SproutDeg);
            var rim = DouAvatar.RadiusAtAngle(radii, a);
            sprout = new DouSprout((Math.Cos(a) * rim * sil.Sx + sil.Cx) * scale, (Math.Sin(a) * rim * sil.Sy + sil.Cy) * scale,
                swing, sproutAlpha);
        }

        return new DouFrame
        {
            BodyPath = DouAvatar.ClosedPath(ToPoints(sil, scale)),
            BodyAlpha = 1.0,
            EyeAlpha = eyeAlpha,
            Eyes = frameEyes,
            Dots = dots,
            Arcs = arcs,
            Notif = notif,
            Notch = notch,
            Sprout = sprout,
        };
    }

    // 眼睛贴合偏移（体半径为单位）：换形状途中在新旧两个形状的偏移之间缓动。
    private (double X, double Y) EyeOffset(double t)
    {
        var id = DouAvatar.Expressions[_expression].Id;
        var to = EyeFit.Offset(_shape, _state, id);
        var k = Progress(t);
        // Eye offsets ease with the same progress as the radii, so eyes and outline arrive
        // together.
        if (k >= 1 || _fromShape == _shape) return to;
        var from = EyeFit.Offset(_fromShape, _state, id);
        return (DouAvatar.Lerp(from.X, to.X, k), DouAvatar.Lerp(from.Y, to.Y, k));
    }

    // 按眼睛样式出路径，尺寸为画出来的大小。
    private static string EyePath(DouEye eye, double scale)
    {
        double w = eye.W * scale, h = eye.H * scale;
        return eye.Kind switch
        {
            "chevron" => DouAvatar.ChevronWinkPath(w, h),
            "star" => DouAvatar.StarSparklePath(w, h),
            "arc" => DouAvatar.HappyArcPath(w, h),
            _ => DouAvatar.CapsulePath(w, h),
        };
    }

    // 三颗点错拍的脉冲：周期 1.5 秒、占空一半。
    private static double Pulse(double t, int k)
    {
        // The phase stays in 0..1 even for negative t; each dot lags the previous one by 0.5 s.
        var c = ((t - k * 0.5) / 1.5 % 1 + 1) % 1;
        // Active for half of each 1.5 s cycle; the raw value peaks at 2 at c = 0.25 before Clamp,
        // giving a flattened top.
        return DouAvatar.Clamp((c < 0.5 ? 0.5 - 0.5 * Math.Cos(c * Math.PI * 4) : 0) * 2);
    }

    /// <summary>
    /// count must be positive; e.g. Wrap(−1, 5) = 4.
    /// </summary>
    private static int Wrap(int value, int count) => (value % count + count) % count;
}
