/*
 * Turns a mascot state and a time in seconds into a pose of body, curl and eye transforms, then
 * turns that pose into eye shapes, a visor offset and a shadow scale. Callers pick a state from
 * update-card flags or a handoff stage and call Sample each frame, at the pace FrameInterval
 * gives. They then pass the pose to Eyes, VisorShift and ShadowHeightFactor. Every method here is
 * static and keeps no state between calls, so the same state, time and flag always give the same
 * pose. JellyHop, BlinkPulse, Smoothstep and Breath are the curve pieces that Sample combines.
 */
using System;
using EllaRa.Core.Update;

namespace EllaRa.Core.Ui;

/// <summary>
/// Mascot animation model: deterministic state/time sampling, reduced-motion mapping and eye morphology.
/// </summary>
public static class DouCloudMascot
{
    public const double Canvas = 1024.0;
    public const double PaddingScale = 0.96;
    /// <summary>
    /// BreatheAmp scales body motion and CurlSpring scales curl motion in Sample. ParallaxAmp
    /// scales the final gaze, JellyHop's first-segment squash and ReadyWink's curl lift.
    /// </summary>
    public const double BreatheAmp = 1.2;
    public const double CurlSpring = 1.25;
    public const double ParallaxAmp = 1.15;
    public const double BodyPivotX = 500.0;
    public const double BodyPivotY = 675.0;
    public const double CurlPivotX = 795.0;
    public const double CurlPivotY = 222.0;
    public const double ShadowX = 500.0;
    public const double ShadowY = 816.0;
    public const double ShadowRadius = 315.0;
    public const double ShadowScaleY = 0.22;
    public const double ShadowAlphaLight = 0.24;
    public const double ShadowAlphaDark = 0.34;
    /// <summary>
    /// The frame intervals are about 16.7 ms for 60 fps and 33.3 ms for 30 fps.
    /// </summary>
    public readonly static TimeSpan ActiveFrame = TimeSpan.FromMilliseconds(1000.0 / 60.0);
    public readonly static TimeSpan BackgroundFrame = TimeSpan.FromMilliseconds(1000.0 / 30.0);

    /// <summary>
    /// Each value matches the modulus that Sample hard-codes for the same state, so changing one
    /// without the other desynchronises callers from the loop. Any value not listed falls back to
    /// 2.8.
    /// </summary>
    public static double CycleSeconds(DouCloudState state) => state switch
    {
        DouCloudState.ReadyWink => 2.8,
        DouCloudState.Checking => 2.6,
        DouCloudState.Downloading => 2.4,
        DouCloudState.Installing => 2.8,
        DouCloudState.Complete => 2.6,
        DouCloudState.Error => 3.4,
        _ => 2.8
    };

    /// <summary>Active native motion targets 60 fps; inactive or window-hidden frames idle at 30 fps.</summary>
    public static TimeSpan FrameInterval(bool windowActive) => windowActive ? ActiveFrame : BackgroundFrame;

    /// <summary>
    /// The flags are checked in priority order: installing, then downloading, then checking. For
    /// example, downloading and failed both true gives Downloading. The failed flag only matters
    /// when no activity flag is set.
    /// </summary>
    public static DouCloudState ForUpdateCard(bool checking, bool downloading, bool installing, bool failed)
    {
        if (installing) return DouCloudState.Installing;
        if (downloading) return DouCloudState.Downloading;
        if (checking) return DouCloudState.Checking;
        return failed ? DouCloudState.Error : DouCloudState.ReadyWink;
    }

    /// <summary>
    /// Validating and Installing both show the Installing motion, and Done shows Complete. Any
    /// other stage value falls to Error.
    /// </summary>
    public static DouCloudState ForHandoff(HandoffStage stage) => stage switch
    {
        HandoffStage.Validating or HandoffStage.Installing => DouCloudState.Installing,
        HandoffStage.Done => DouCloudState.Complete,
        _ => DouCloudState.Error
    };

    public static double Smoothstep(double edge0, double edge1, double x)
    {
        // This is the cubic Hermite ease. For example, Smoothstep(0.65, 0.88, 0.765) gives t = 0.5
        // and returns 0.5. Inputs before edge0 give 0 and inputs past edge1 give 1.
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>1 on a one-blink slice, sin-ramped to zero at both ends.</summary>
    public static double BlinkPulse(double c, double t0, double duration = 0.15) =>
        (c >= t0 && c <= t0 + duration) ? Math.Sin((c - t0) / duration * Math.PI) : 0.0;

    /// <summary>Elastic hop: 0-16% unloaded rise (up-squash), 16-64% collapse crossing
    /// below ground (down-squash), 64-84% rebound, 84-100% spring.</summary>
    public static (double lift, double sx, double sy) JellyHop(double phase, double jumpHeight, double squashAmt)
    {
        // The phase is wrapped into [0,1) even when negative, because C# % keeps the dividend's
        // sign. For example, -0.1 becomes 0.9. Lagged calls such as (tc - 0.17) / 1.4 rely on
        // this. Each segment is a half sine that starts and ends at zero, so the result returns to
        // (0, 1, 1) at every segment boundary.
        var p = (phase % 1 + 1) % 1;
        if (p < 0.16)
        {
            var up = Math.Sin(p / 0.16 * Math.PI);
            // The first segment peaks at p = 0.08. With jumpHeight 36 the lift there is 10.08, sx
            // widens and sy narrows by the same amount.
            return (up * jumpHeight * 0.28, 1 + up * squashAmt * ParallaxAmp, 1 - up * squashAmt * ParallaxAmp);
        }
        if (p < 0.64)
        {
            var dn = Math.Sin((p - 0.16) / 0.48 * Math.PI);
            // This is the longest segment. Lift reaches -jumpHeight at p = 0.40. With squashAmt
            // 0.0576, sx drops to about 0.953 and sy grows to about 1.053.
            return (-dn * jumpHeight, 1 - dn * squashAmt * 0.82, 1 + dn * squashAmt * 0.92);
        }
        if (p < 0.84)
        {
            var plateau = Math.Sin((p - 0.64) / 0.20 * Math.PI);
            // The rebound uses 22% of the height and a symmetric squash.
            return (plateau * jumpHeight * 0.22, 1 + plateau * squashAmt * 0.95, 1 - plateau * squashAmt * 0.95);
        }
        var s = Math.Sin((p - 0.84) / 0.16 * Math.PI);
        // The final spring is small, at 8% of the height and 30% of the squash, and it ends back
        // at rest when p wraps to 1.
        return (-s * jumpHeight * 0.08, 1 - s * squashAmt * 0.30, 1 + s * squashAmt * 0.30);
    }

    /// <summary>Per-state motion sample. seconds may be unbounded; phases wrap modulo their cycle.</summary>
    public static DouCloudPose Sample(DouCloudState state, double seconds, bool reducedMotion = false)
    {
        // Negative times clamp to 0, so each tc below is non-negative.
        var t = Math.Max(0, seconds);
        // The initial values are the neutral pose. A state with no case below returns this pose
        // unchanged.
        double bodyX = 0, bodyY = 0, bodyScaleX = 1, bodyScaleY = 1, bodyRotateDeg = 0, bodySkew = 0;
        double riseDrop = 0, gazeX = 0, gazeY = 0;
        double halfBlinkLeft = 0, halfBlinkRight = 0, leftWink = 0, rightWink = 0, sadSlant = 0, eyeScaleY = 1;
        double curlRotateDeg = 0, curlTranslateX = 0, stressX = 0, curlScale = 1;

        switch (state)
        {
            // Phase tc / 1.4 gives two hops per 2.8 s cycle. h1 lags h0 by 0.17 s and drives the
            // curl, and riseDrop is the gap between the two lifts. The eyes follow a timeline: two
            // half blinks, then the right eye closes into a wink from 0.65 s, holds until 2.15 s
            // and reopens by 2.4 s.
            case DouCloudState.ReadyWink:
            {
                var tc = t % 2.8;
                var h0 = JellyHop(tc / 1.4, 36, 36 / 625.0);
                var h1 = JellyHop((tc - 0.17) / 1.4, 37.5, 37.5 / 600.0);
                bodyY = h0.lift;
                bodyScaleX = h0.sx;
                bodyScaleY = h0.sy;
                bodyX = Math.Sin(tc / 2.8 * Math.PI * 2) * 12 * BreatheAmp;
                bodyRotateDeg = Math.Sin(tc / 2.8 * Math.PI * 2) * 4.2 * BreatheAmp;
                bodySkew = Math.Cos(tc / 2.8 * Math.PI * 2) * 0.028 * BreatheAmp;
                riseDrop = (h1.lift - h0.lift) * 0.32;
                // These curl oscillators use the unwrapped t, not tc, so they run on across cycle
                // wraps instead of restarting.
                curlTranslateX = h1.lift * ParallaxAmp - 6 * Math.Sin(t * 4.5) * CurlSpring;
                curlRotateDeg = Math.Cos(t * 2.25 - 0.30) * 14 * CurlSpring;
                stressX = h1.lift * -0.45 + Math.Sin(t * 4.5 - 0.4) * 14 * CurlSpring;
                curlScale = 1 + (h1.sy - 1) * BreatheAmp;
                if (tc < 0.65)
                {
                    halfBlinkLeft = Math.Max(BlinkPulse(tc, 0.10, 0.14), BlinkPulse(tc, 0.32, 0.14));
                    halfBlinkRight = halfBlinkLeft;
                    gazeX = Math.Sin(tc * 4.5) * 0.18;
                    gazeY = h0.lift * 0.006;
                }
                else if (tc < 0.90)
                {
                    // For example, at tc = 0.765, r = 0.5 and the sine terms peak, giving gazeX
                    // 0.24, gazeY -0.22 and eyeScaleY 1.10.
                    var r = Smoothstep(0.65, 0.88, tc);
                    rightWink = r;
                    gazeX = 0.24 * Math.Sin(r * Math.PI);
                    gazeY = -0.22 * Math.Sin(r * Math.PI);
                    eyeScaleY = 1 + 0.10 * Math.Sin(r * Math.PI);
                }
                else if (tc < 2.15)
                {
                    rightWink = 1;
                    gazeX = Math.Sin((tc - 0.9) * 3.0) * 0.28;
                    gazeY = h0.lift * 0.005 - 0.08;
                    if (tc >= 1.50) halfBlinkLeft = BlinkPulse(tc, 1.50, 0.15);
                }
                else
                {
                    rightWink = 1 - Smoothstep(2.15, 2.4, tc);
                    gazeX = -0.18 * (1 - Smoothstep(2.4, 2.75, tc));
                    halfBlinkLeft = BlinkPulse(tc, 2.52, 0.14);
                    halfBlinkRight = halfBlinkLeft;
                }
                break;
            }
            // Phase tc / 0.65 gives four hops per 2.6 s cycle. sway completes one sine per cycle,
            // while gazeY's cosine completes two.
            case DouCloudState.Checking:
            {
                var tc = t % 2.6;
                var h0 = JellyHop(tc / 0.65, 26.4, 26.4 / 550.0);
                var h1 = JellyHop((tc - 0.14) / 0.65, 27.5, 27.5 / 550.0);
                var sway = Math.Sin(tc / 2.6 * Math.PI * 2);
                bodyY = h0.lift;
                bodyX = sway * 20 * BreatheAmp;
                bodyScaleX = h0.sx;
                bodyScaleY = h0.sy;
                bodyRotateDeg = sway * 5.2 * BreatheAmp;
                bodySkew = sway * 0.038 * BreatheAmp;
                riseDrop = (h1.lift - h0.lift) * 0.30;
                // Math.Abs(sway) makes the curl pull back and swell on both sides of the sway, not
                // just one.
                curlTranslateX = h1.lift * 1.10 - Math.Abs(sway) * 12 * CurlSpring;
                curlRotateDeg = sway * 16 * CurlSpring;
                stressX = sway * 18 * CurlSpring + Math.Sin(t * 14) * 5 * CurlSpring;
                curlScale = 1 + Math.Abs(sway) * 0.06 * CurlSpring;
                gazeX = sway * 0.88;
                gazeY = Math.Cos(tc / 2.6 * Math.PI * 4) * 0.22 - 0.1;
                halfBlinkLeft = Math.Max(BlinkPulse(tc, 0.62, 0.13), BlinkPulse(tc, 1.92, 0.13));
                halfBlinkRight = halfBlinkLeft;
                eyeScaleY = 0.94 + 0.12 * Math.Abs(sway);
                break;
            }
            // Phase tc / 0.8 gives three hops per 2.4 s cycle.
            case DouCloudState.Downloading:
            {
                var tc = t % 2.4;
                var h0 = JellyHop(tc / 0.8, 40.8, 0.0672);
                var h1 = JellyHop((tc - 0.15) / 0.8, 42.5, 0.07);
                var dash = Math.Sin(tc / 2.4 * Math.PI * 2);
                bodyY = h0.lift;
                bodyX = dash * 15 * BreatheAmp;
                bodyScaleX = h0.sx;
                bodyScaleY = h0.sy;
                bodyRotateDeg = dash * 4.5 * BreatheAmp;
                bodySkew = dash * 0.032 * BreatheAmp;
                riseDrop = (h1.lift - h0.lift) * 0.35;
                curlTranslateX = h1.lift * 1.22;
                curlRotateDeg = dash * 15 * CurlSpring;
                stressX = -h1.lift * 0.48 + dash * 14 * CurlSpring;
                curlScale = 1 + (h1.sy - 1) * 1.3;
                gazeX = dash * 0.42;
                gazeY = h0.lift * 0.007 - 0.06;
                // The wink eases in over 0.85–1.02 s and out over 1.38–1.55 s, and is 0 outside
                // that window.
                if (tc > 0.85 && tc < 1.55)
                    rightWink = Smoothstep(0.85, 1.02, tc) * (1 - Smoothstep(1.38, 1.55, tc));
                halfBlinkLeft = Math.Max(BlinkPulse(tc, 0.48, 0.13), BlinkPulse(tc, 2.05, 0.13));
                // The right half-blink is scaled by (1 - rightWink), so the eye does not blink
                // while it is winked shut.
                halfBlinkRight = halfBlinkLeft * (1 - rightWink);
                eyeScaleY = 1 + (h0.sy - 1) * 1.1;
                break;
            }
            // No hop here: the body drifts on one sine and cosine per 2.8 s. b lags a by 0.16 s to
            // drive the curl, and the right eye stays winked throughout.
            case DouCloudState.Installing:
            {
                var tc = t % 2.8;
                var a = tc / 2.8 * Math.PI * 2;
                var b = (tc - 0.16) / 2.8 * Math.PI * 2;
                bodyY = Math.Sin(a) * 12 * BreatheAmp;
                bodyX = Math.Cos(a) * 4 * BreatheAmp;
                bodyScaleX = 1 + Math.Cos(a) * 0.022 * BreatheAmp;
                bodyScaleY = 1 - Math.Cos(a) * 0.022 * BreatheAmp;
                bodyRotateDeg = (-1.8 + Math.Sin(a) * 1.4) * BreatheAmp;
                bodySkew = Math.Cos(a) * 0.012 * BreatheAmp;
                riseDrop = (Math.Sin(b) - Math.Sin(a)) * 4.5 * BreatheAmp;
                curlTranslateX = Math.Sin(b) * 14 * CurlSpring;
                curlRotateDeg = Math.Cos(b) * 6 * CurlSpring;
                stressX = Math.Sin(b) * 8 * CurlSpring;
                curlScale = 1 + 0.03 * Math.Cos(b) * CurlSpring;
                gazeX = Math.Sin(a) * 0.14;
                gazeY = Math.Cos(a) * 0.08 - 0.04;
                rightWink = 1;
                halfBlinkLeft = BlinkPulse(tc, 1.40, 0.15);
                break;
            }
            case DouCloudState.Complete:
            {
                var tc = t % 2.6;
                // The first 1.5 s holds two hops, using phase tc / 0.75. The remaining 1.1 s plays
                // one Breath cycle, with u running from 0 to 1.
                var h0 = tc < 1.50 ? JellyHop(tc / 0.75, 46 * BreatheAmp, 0.084) : Breath((tc - 1.50) / 1.10, 12, 0.022 * BreatheAmp);
                // lagged clamps at 0, so for tc below 0.16 the curl sits at the hop's rest pose
                // instead of wrapping backward. It reaches at most 2.44, covering about 0.85 of
                // its breath sine.
                var lagged = Math.Max(0, tc - 0.16);
                var h1 = lagged < 1.50 ? JellyHop(lagged / 0.75, 57.5, 0.07 * CurlSpring) : (lift: Math.Sin((lagged - 1.50) / 1.10 * Math.PI * 2) * 10 * CurlSpring, sx: 1.0, sy: 1.0);
                bodyY = h0.lift;
                bodyX = Math.Sin(tc / 2.6 * Math.PI * 4) * 12 * BreatheAmp;
                bodyScaleX = h0.sx;
                bodyScaleY = h0.sy;
                // During the hops, rotation swings once per hop. Afterwards it holds at -3.2 × 1.2
                // = -3.84 degrees.
                bodyRotateDeg = (tc < 1.50 ? Math.Sin(tc / 0.75 * Math.PI * 2) * 6 : -3.2) * BreatheAmp;
                bodySkew = Math.Sin(tc / 2.6 * Math.PI * 4) * 0.032 * BreatheAmp;
                riseDrop = (h1.lift - h0.lift) * 0.36;
                curlTranslateX = h1.lift * 1.30;
                curlRotateDeg = Math.Cos(t * 4.8) * 14 * CurlSpring;
                stressX = -h1.lift * 0.55 + Math.Sin(t * 4.8) * 16 * CurlSpring;
                curlScale = 1 + (h1.sy - 1) * 1.35;
                if (tc < 1.45)
                {
                    // The left wink eases in over 0.18 s and out from 1.22 to 1.45 s. The right
                    // eye is winked at the same time, so both eyes are closed through the hops.
                    leftWink = Smoothstep(0, 0.18, tc) * (1 - Smoothstep(1.22, 1.45, tc));
                    rightWink = 1;
                    gazeY = -0.24 * Math.Sin(tc / 1.45 * Math.PI);
                }
                else
                {
                    rightWink = 1;
                    gazeX = 0.18 * Math.Sin((tc - 1.45) * 3.2);
                    halfBlinkLeft = BlinkPulse(tc, 2.05, 0.14);
                }
                break;
            }
            case DouCloudState.Error:
            {
                var tc = t % 3.4;
                var a = tc / 3.4 * Math.PI * 2;
                var b = (tc - 0.16) / 3.4 * Math.PI * 2;
                // This is a wobble of two full sine periods over the first 0.55 s that fades
                // linearly to zero. For example, at tc = 0.06875 it is 1 × 0.875 = 0.875. After
                // 0.55 s it is 0.
                var redistribution = tc < 0.55 ? Math.Sin(tc / 0.55 * Math.PI * 4) * (1 - tc / 0.55) : 0.0;
                // The body sits at a fixed 16.8 offset, plus a slow sine. The curl, sad slant and
                // squashed eyes are held at fixed error values.
                bodyY = (14 + Math.Sin(a) * 6) * BreatheAmp;
                bodyX = (redistribution * 16 + Math.Sin(a) * 4) * BreatheAmp;
                bodyScaleX = 1 + (0.022 + Math.Sin(a) * 0.014) * BreatheAmp;
                bodyScaleY = 1 - (0.022 + Math.Sin(a) * 0.014) * BreatheAmp;
                // Math.Sin(a) is multiplied by BreatheAmp twice, giving an effective swing of 1.44
                // degrees.
                bodyRotateDeg = (redistribution * 4 - 2.2 + Math.Sin(a) * BreatheAmp) * BreatheAmp;
                bodySkew = redistribution * 0.025 * BreatheAmp;
                riseDrop = 4.8;
                curlTranslateX = (18 + Math.Sin(b) * 8) * CurlSpring;
                curlRotateDeg = redistribution * 10 * CurlSpring;
                stressX = (8.5 + Math.Sin(b) * 5) * CurlSpring;
                curlScale = 0.98;
                gazeX = redistribution * 0.45;
                gazeY = 0.3 + Math.Sin(a) * 0.06;
                sadSlant = 1;
                eyeScaleY = 0.8;
                halfBlinkLeft = BlinkPulse(tc, 1.85, 0.22);
                halfBlinkRight = halfBlinkLeft;
                break;
            }
        }

        // Blink, wink and sadSlant are left as sampled, so the eyes still blink and wink over time
        // while every transform is held at rest.
        if (reducedMotion)
        {
            // Hold the settled frame; only the error gaze and eye squash remain.
            riseDrop = bodySkew = bodyRotateDeg = bodyY = bodyX = 0;
            bodyScaleX = bodyScaleY = 1;
            stressX = curlTranslateX = curlRotateDeg = 0;
            curlScale = 1;
            gazeX = 0;
            // These values repeat the Error case's baseline gaze and eye height.
            gazeY = state == DouCloudState.Error ? 0.3 : 0;
            eyeScaleY = state == DouCloudState.Error ? 0.8 : 1;
        }

        // Gaze is the only output scaled here, by ParallaxAmp. Argument order must match
        // DouCloudPose's constructor.
        return new DouCloudPose(
            bodyX, bodyY, bodyScaleX, bodyScaleY, bodyRotateDeg, bodySkew, riseDrop,
            gazeX * ParallaxAmp, gazeY * ParallaxAmp,
            halfBlinkLeft, halfBlinkRight, leftWink, rightWink, sadSlant, eyeScaleY,
            curlRotateDeg, curlTranslateX, stressX, curlScale);
    }

    /// <summary>
    /// Breath covers one full cycle as u runs from 0 to 1. sx and sy move in opposite directions,
    /// and sx is widest at u = 0 and u = 1.
    /// </summary>
    private static (double lift, double sx, double sy) Breath(double u, double amplitude, double squash)
        => (Math.Sin(u * Math.PI * 2) * amplitude, 1 + Math.Cos(u * Math.PI * 2) * squash, 1 - Math.Cos(u * Math.PI * 2) * squash);

    /// <summary>Shared ocular shift projection.</summary>
    public static (double passX, double passY) VisorShift(in DouCloudPose pose)
        => (
            Math.Clamp(pose.GazeX * 17, -22, 22),
            Math.Clamp(pose.GazeY * 11 + pose.VisorLagY, -15, 15)
        );

    /// <summary>Contact shadow size multiplier, scaled with body lift.</summary>
    public static double ShadowHeightFactor(in DouCloudPose pose)
        => Math.Clamp(1 + pose.BodyY / 95.0, 0.48, 1.28);

    /// <summary>Left/right eyes: authored open positions plus shared ocular shift.</summary>
    public static (DouCloudEye Left, DouCloudEye Right) Eyes(in DouCloudPose pose)
    {
        // Both eyes share one offset: a clamped direct gaze term plus 0.85 of the visor shift. For
        // example, GazeX 0.276 gives 11.59 + 0.85 × 4.69 ≈ 15.58.
        var (passX, passY) = VisorShift(in pose);
        var shiftX = Math.Clamp(pose.GazeX * 42, -52, 52) + passX * 0.85;
        var shiftY = Math.Clamp(pose.GazeY * 26, -30, 30) + passY * 0.85;
        // Positive GazeX shrinks the left eye and enlarges the right eye by 6% per unit, in both
        // height and stroke.
        var inward = 1 - pose.GazeX * 0.06;
        var outward = 1 + pose.GazeX * 0.06;
        // At SadSlant 1, the top and bottom points shift 20 units in opposite directions and the
        // middle point shifts 4. All three drop by 6.
        var arc = pose.SadSlant * 20;
        var midDrop = pose.SadSlant * 6;
        // Left eye
        var leftWinkAmt = pose.LeftWink;
        // A blink cuts the 35.5 half-height by up to 94%, leaving about 2.13 at a full blink. The
        // blink is scaled by (1 - wink), so a fully winked eye ignores it.
        var leftH = 35.5 * (1 - pose.BlinkLeft * (1 - leftWinkAmt) * 0.94) * inward * pose.EyeScaleY;
        var left = Morph(
            openTop: (404 + arc, 564.5 - leftH + midDrop),
            openMid: (404 + arc * 0.2, 564.5 + midDrop),
            openBottom: (404 - arc, 564.5 + leftH + midDrop),
            winkTop: (375, 523), winkMid: (432, 560), winkBottom: (375, 591),
            w: leftWinkAmt, shiftX, shiftY, stroke: (38 * (1 - leftWinkAmt) + 34.5 * leftWinkAmt) * inward);
        // Right eye
        var rightWinkAmt = pose.RightWink;
        // This mirrors the left eye: the arc signs are flipped and outward replaces inward.
        var rightH = 35.5 * (1 - pose.BlinkRight * (1 - rightWinkAmt) * 0.94) * outward * pose.EyeScaleY;
        var right = Morph(
            openTop: (598.5 - arc, 564.5 - rightH + midDrop),
            openMid: (598.5 - arc * 0.2, 564.5 + midDrop),
            openBottom: (598.5 + arc, 564.5 + rightH + midDrop),
            winkTop: (627.5, 523), winkMid: (569.5, 560), winkBottom: (627.5, 591),
            w: rightWinkAmt, shiftX, shiftY, stroke: (38 * (1 - rightWinkAmt) + 34.5 * rightWinkAmt) * outward);
        return (left, right);
    }

    /// <summary>
    /// Each coordinate is blended linearly from the open point toward the fixed wink chevron by w,
    /// then the shared shift is added. For example, the left top X at w = 0.5 with no arc is 404 ×
    /// 0.5 + 375 × 0.5 = 389.5, plus shiftX.
    /// </summary>
    private static DouCloudEye Morph((double X, double Y) openTop, (double X, double Y) openMid, (double X, double Y) openBottom,
        (double X, double Y) winkTop, (double X, double Y) winkMid, (double X, double Y) winkBottom,
        double w, double shiftX, double shiftY, double stroke)
        => new(
            openTop.X * (1 - w) + winkTop.X * w + shiftX, openTop.Y * (1 - w) + winkTop.Y * w + shiftY,
            openMid.X * (1 - w) + winkMid.X * w + shiftX, openMid.Y * (1 - w) + winkMid.Y * w + shiftY,
            openBottom.X * (1 - w) + winkBottom.X * w + shiftX, openBottom.Y * (1 - w) + winkBottom.Y * w + shiftY,
            stroke);
}
