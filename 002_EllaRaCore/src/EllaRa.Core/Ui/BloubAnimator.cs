namespace EllaRa.Core.Ui;

/// <summary>The animation engine. It turns the current animation and expression into a frame, evaluated from the clock.</summary>
/// <remarks>Mood and animation are two separate axes that combine freely. The animation owns the body, the expression owns the face
/// and their eye offsets go together. A change in animation morphs from where the outgoing animation is to the incoming one, and an
/// interruption during a morph keeps the pose already reached as the departure. A ring animation with <see cref="Loop"/> set starts
/// again after each full duration. The expression eases over its own morph, separately from the animation.</remarks>
public sealed class BloubAnimator
{
    readonly double[] _radii;
    readonly Dictionary<string, (double Dx, double Dy)> _offsets;

    BloubAnimation _cur;
    BloubAnimation? _prev;
    Pose? _departFige;                 //< Where an outgoing animation already was when a new one interrupts it.
    double _tCur;
    double _tPrev;
    double _blinkAt = -10;
    BloubExpression _expr;
    BloubExpression? _exprPrev;
    double _exprAt = -10;

    /// <param name="state">The animation the animator starts in, shown from the first frame without a morph into it.</param>
    public BloubAnimator(BloubShape shape, BloubExpression expression = BloubExpression.Neutre, BloubAnimation state = BloubAnimation.Idle)
    {
        Shape = shape;
        _radii = BloubTables.Radii[(int)shape];
        _offsets = BloubTables.EyeOffsets[(int)shape];
        _cur = state;
        _expr = expression;
    }

    public BloubShape Shape { get; }
    /// <summary>The animation last set, toward which the picture morphs.</summary>
    public BloubAnimation State => _cur;
    /// <summary>Whether a ring animation starts again over its end instead of being frozen at the last frame.</summary>
    /// <remarks>The restart resets the previous animation and the clock together, which is what <see cref="Wrap"/> does.</remarks>
    public bool Loop { get; set; }
    /// <summary>The face the animation is currently wearing.</summary>
    public BloubExpression Expression => _expr;
    public BloubMood Mood => new(_cur, _expr);
    /// <summary>The last moment the animation or the expression changed.</summary>
    public double LastChangeAt => Math.Max(_tCur, _exprAt);

    /// <summary>Whether the morph of the animation, the change of expression and the blink are all over at <paramref name="t"/>.</summary>
    public bool IsSettled(double t)
    {
        var morph = _cur == BloubAnimation.Notify ? Math.Max(AnimationSpec.Of(_cur).Morph, 0.45) : AnimationSpec.Of(_cur).Morph;
        return t - _tCur >= morph && t - _exprAt >= 0.45 && t - _blinkAt >= 0.2;
    }

    /// <summary>Thinking, the swirl, the ring animations and the tours, the animations that keep moving on their own rather than
    /// holding a pose.</summary>
    public bool IsAnimatedState => _cur is BloubAnimation.Thinking or BloubAnimation.Swirl or BloubAnimation.Tour or BloubAnimation.Listening
        or BloubAnimation.Waiting or BloubAnimation.Notify or BloubAnimation.Working or BloubAnimation.TickTock or BloubAnimation.Visit;

    /// <summary>A ring animation is one that runs for its duration and can start again, which is what a loop wraps over.</summary>
    public static bool IsRing(BloubAnimation state) => state is BloubAnimation.Listening or BloubAnimation.Waiting or BloubAnimation.Notify or BloubAnimation.Working;

    /// <summary>The running time of the animation defined in one place, so a loop and a scenario read the same count.</summary>
    public static double DurationOf(BloubAnimation state) => AnimationSpec.Of(state).Duration;

    /// <summary>Sets the expression and the animation of a mood.</summary>
    public void Apply(BloubMood mood, double t)
    {
        SetExpression(mood.Expression, t);
        SetState(mood.Animation, t);
    }

    /// <summary>Changes the face, whose change is eased from the previous expression.</summary>
    public void SetExpression(BloubExpression expression, double t)
    {
        if (expression == _expr) return;
        _exprPrev = _expr;
        _expr = expression;
        _exprAt = t;
    }

    /// <summary>Changes the animation, and when a morph is still under way, freezes the pose reached so the next morph leaves from
    /// there.</summary>
    public void SetState(BloubAnimation state, double t)
    {
        if (state == _cur) return;
        var morph = AnimationSpec.Of(_cur).Morph;
        bool gelee = _prev is not null && t - _tCur < morph;
        _departFige = gelee ? Compose(t) : null;
        _prev = _cur;
        _tPrev = _tCur;
        _cur = state;
        _tCur = t;
        if (AnimationSpec.Of(state).BlinkIn) _blinkAt = t;
    }

    /// <summary>Restarts a looping ring animation at the last whole multiple of its duration, morphing from its own previous
    /// revolution.</summary>
    void Wrap(double t)
    {
        if (!Loop || !IsRing(_cur)) return;
        var duree = AnimationSpec.Of(_cur).Duration;
        if (duree <= 0 || t - _tCur < duree) return;
        var nouveau = _tCur + Math.Floor((t - _tCur) / duree) * duree;
        _departFige = null;
        _prev = _cur;
        _tPrev = nouveau - duree;
        _tCur = nouveau;
    }

    /// <summary>The face at a given moment, eased from the previous expression.</summary>
    BloubMath.Face FaceAt(double t)
    {
        var cible = BloubMath.FaceOf(_expr);
        if (_exprPrev is not { } ancien) return cible;
        var s = (t - _exprAt) / 0.45;
        return s >= 1 ? cible : BloubMath.LerpFace(BloubMath.FaceOf(ancien), cible, BloubMath.EaseOutQuint(BloubMath.Clamp01(s)));
    }

    /// <summary>The pose of an animation at a given moment, with the shape's radii where the animation takes the base body and
    /// <paramref name="face"/> where it takes the base face.</summary>
    Pose Posed(BloubAnimation state, double t, BloubMath.Face face)
    {
        var spec = AnimationSpec.Of(state);
        var pose = spec.Pose(t);
        if (spec.BaseBody) pose = pose with { Sil = pose.Sil with { Radii = _radii } };
        if (spec.BaseFace) pose = pose with { Face = face };
        return pose;
    }

    /// <summary>The eye offset of an animation, looked up with the expression first and then for the animation alone; the swirl and
    /// the tours fall back to the idle one.</summary>
    (double Dx, double Dy) Offset(BloubAnimation state, BloubExpression? expression)
    {
        var id = BloubMath.IdOf(state);
        if (expression is { } mood && _offsets.TryGetValue(id + "|" + BloubMath.IdOf(mood), out var charge)) return charge;
        if (_offsets.TryGetValue(id + "|", out var base_)) return base_;
        return state is BloubAnimation.Swirl or BloubAnimation.TickTock or BloubAnimation.Visit ? Offset(BloubAnimation.Idle, expression) : (0, 0);
    }

    /// <summary>The eye offset of an animation while the change of expression is still easing.</summary>
    (double Dx, double Dy) Decalage(double t, BloubAnimation state)
    {
        var ancien = Offset(state, _exprPrev);
        var cible = Offset(state, _expr);
        if (ancien == cible) return cible;
        var s = (t - _exprAt) / 0.45;
        if (s >= 1) return cible;
        var e = BloubMath.EaseOutQuint(BloubMath.Clamp01(s));
        return (BloubMath.Lerp(ancien.Dx, cible.Dx, e), BloubMath.Lerp(ancien.Dy, cible.Dy, e));
    }

    /// <summary>Where the outgoing animation is, or null when there is nothing to leave from.</summary>
    Pose? Origin(double t, BloubMath.Face face) => _departFige ?? (_prev is { } p ? Posed(p, Math.Max(0, t - _tPrev), face) : null);

    /// <summary>The pose at a given moment, morphed from the outgoing animation while the morph lasts.</summary>
    Pose Compose(double t)
    {
        var spec = AnimationSpec.Of(_cur);
        var face = FaceAt(t);
        var cible = Posed(_cur, Math.Max(0, t - _tCur), face);
        var entreee = t - _tCur;
        if (entreee >= spec.Morph) return cible;

        var origine = Origin(t, face);
        return origine is null ? cible : Pose.Lerp(origine, cible, BloubMath.EaseOutQuint(BloubMath.Clamp01(entreee / spec.Morph)));
    }

    /// <summary>The frame at a given moment, computed from that moment rather than accumulated from the last frame.</summary>
    public BloubFrame Sample(double e, double scale, double amplitude = 1)
    {
        Wrap(e);
        var spec = AnimationSpec.Of(_cur);
        var face = FaceAt(e);
        var pose = Posed(_cur, Math.Max(0, e - _tCur), face);
        var (dx, dy) = Decalage(e, _cur);

        var entree = e - _tCur;
        if (entree < spec.Morph && Origin(e, face) is { } origine)
        {
            var v = BloubMath.EaseOutQuint(BloubMath.Clamp01(entree / spec.Morph));
            pose = Pose.Lerp(origine, pose, v);
            if (_prev is { } lastAnim)
            {
                var (oox, ooy) = Decalage(e, lastAnim);
                (dx, dy) = (BloubMath.Lerp(oox, dx, v), BloubMath.Lerp(ooy, dy, v));
            }
        }
        var scaleEffectif = scale * pose.Zoom;

        var respire = pose.EyeAlpha > 0.01;
        var idle = BloubMath.IdleMotion(e, respire ? 1 : 0, respire, amplitude);

        var doigt = new BloubMath.Gaze(pose.Face.Gaze.Yaw + idle.DYaw, pose.Face.Gaze.Pitch + idle.DPitch, pose.Face.Gaze.Roll + idle.DRoll);
        var paupiereBN = BloubMath.Clamp01((e - _blinkAt) / 0.2);                        //< Down, up and held open.
        var paupiere = paupiereBN < 1 && amplitude > 0.5 ? Math.Abs(paupiereBN * 2 - 1) : 1;
        var ouvert = Math.Min(idle.Lid, paupiere);

        var gx = pose.OffX + idle.DriftX;
        var gy = pose.OffY + idle.DriftY;
        var silEff = pose.Sil with { Cx = pose.Sil.Cx + gx, Cy = pose.Sil.Cy + gy, Sy = pose.Sil.Sy * idle.Breath };
        var corps = BloubMath.Outline(silEff, scaleEffectif);

        var yeux = new List<BloubEye>(2);
        if (pose.EyeAlpha > 0.01)
        {
            var proj = BloubMath.ProjectEyes(doigt, scaleEffectif, pose.Face.Split);
            for (int k = 0; k < 2; k++)
            {
                var p = proj[k];
                if (p.Depth <= 0.02) continue;
                var ey = k == 0 ? pose.Face.Left : pose.Face.Right;
                double dlBord(double px, double py) => BloubMath.RadiusAt(pose.Sil.Radii, Math.Atan2(py, px) - pose.Sil.Rot);
                double rigieConnexion = ey.Tilt * Math.PI / 180, cRot = Math.Cos(rigieConnexion), sRot = Math.Sin(rigieConnexion);
                double la = p.A * cRot + p.C * sRot, lb = p.B * cRot + p.D * sRot, lc = -p.A * sRot + p.C * cRot, ld = -p.B * sRot + p.D * cRot;
                var pal = 0.06 + 0.94 * BloubMath.Clamp01(Math.Min(ouvert, ey.Open));
                yeux.Add(new BloubEye(Math.Max(ey.W * scaleEffectif, 0.01), Math.Max(ey.H * scaleEffectif, 0.01), la, lb * pal, lc, ld * pal,
                    p.X * dlBord(p.X, p.Y) + (gx + dx) * scaleEffectif, p.Y * dlBord(p.X, p.Y) + (gy + dy) * scaleEffectif,
                    pose.EyeAlpha * BloubMath.Clamp01(p.Depth / 0.12)));
            }
        }
        var points = pose.Dots.Where(dot => dot.Opacity > 0.01 && dot.R > 0.0005)
            .Select(dot => new BloubDot((dot.X + gx) * scaleEffectif, (dot.Y + gy) * scaleEffectif, dot.R * scaleEffectif, dot.Opacity)).ToArray();
        BloubNotif? notif = null;
        if (pose.Notif is { } n)
        {
            double dlBord(double px, double py) => BloubMath.RadiusAt(pose.Sil.Radii, Math.Atan2(py, px) - pose.Sil.Rot);
            var rb = dlBord(n.X, n.Y);
            notif = new BloubNotif((n.X * rb + gx) * scaleEffectif, (n.Y * rb + gy) * scaleEffectif, n.R * scaleEffectif, n.Notch * scaleEffectif);
        }
        var arcs = pose.Arcs.Where(arc => arc.Opacity > 0.01).Select(arc => BloubArcs.Build(arc.Seed, arc.T, scaleEffectif, arc.Id, arc.Opacity)).ToArray();

        return new BloubFrame { Body = corps, Eyes = yeux, Dots = points, Notif = notif, Arcs = arcs };
    }
}
