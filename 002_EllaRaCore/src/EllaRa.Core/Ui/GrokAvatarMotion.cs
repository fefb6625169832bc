using System.Collections.Generic;
using System;
using System.Linq;

namespace EllaRa.Core.Ui;

/// <summary>
/// Animation state machine for one Grok avatar in the stream header.
/// Amplitude interpolates [0,1] over a fixed real-time duration.
/// Setting Working to True transitions amplitude toward 1; when set to False
/// it transitions amplitude toward 0.  Disallowing motion forces amplitude to 0;
/// while invisible the animation is paused.
/// </summary>
public sealed class GrokAvatarMotion
{
    public static readonly TimeSpan Ease = TimeSpan.FromMilliseconds(600);
    double _progress;
    public bool Working { get; private set; }
    public bool Visible { get; private set; } = true;
    public bool MotionAllowed { get; private set; } = true;
    public double Time { get; private set; }
    public double Amplitude => MotionAllowed ? Smooth(_progress) : 0;
    public bool Transitioning { get; private set; }
    public bool IsRunning => Visible && MotionAllowed && (Working || Transitioning || _progress > 0);

    /// <summary>Invoked after each step that advances the animation.</summary>
    public System.Action? Repaint { get; set; }

    /// <summary>
    /// Sets the working, visibility and motion state.  Returns True if
    /// IsRunning changed.  Disallowing motion resets the progress; becoming
    /// visible while not working resets it too, while becoming visible during
    /// work keeps the progress reached so far.
    /// </summary>
    public bool Set(bool working, bool visible, bool motionAllowed, bool transitioning = false)
    {
        bool wasRunning = IsRunning;
        bool resuming = visible && !Visible;
        Working = working;
        Transitioning = transitioning;
        Visible = visible;
        MotionAllowed = motionAllowed;

        if (!motionAllowed)
        {
            _progress = 0;
        }
        else if (resuming && !working)
        {
            _progress = 0;
        }

        bool changed = wasRunning != IsRunning;
        if (changed) StateChanged?.Invoke();
        return changed;
    }

    public event Action? StateChanged;

    public bool Advance(double seconds)
    {
        if (!IsRunning || seconds <= 0)
            return IsRunning;

        Time += seconds;

        double delta = seconds / Ease.TotalSeconds;
        _progress = Working
            ? Math.Min(1, _progress + delta)
            : Math.Max(0, _progress - delta);

        Repaint?.Invoke();

        if (!IsRunning)
        {
            StateChanged?.Invoke();
            return false;
        }

        return true;
    }

    static double Smooth(double progress) =>
        progress * progress * (3 - 2 * progress);
}

/// <summary>Drives the registered avatar motions and reports whether any of
/// them still needs ticking.</summary>
public sealed class GrokAvatarClock
{
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(33);
    readonly HashSet<GrokAvatarMotion> _motions = new();
    readonly Dictionary<GrokAvatarMotion, Action> _handlers = new();
    bool _running;

    public int ActiveCount => _motions.Count(motion => motion.IsRunning);
    public int Count => _motions.Count;
    public bool IsRunning => _running;
    public event Action<bool>? RunningChanged;

    public void Register(GrokAvatarMotion motion)
    {
        if (!_motions.Add(motion))
            return;
        Action handler = Reevaluate;
        _handlers[motion] = handler;
        motion.StateChanged += handler;
        Reevaluate();
    }

    public void Unregister(GrokAvatarMotion motion)
    {
        if (!_motions.Remove(motion))
            return;
        if (_handlers.Remove(motion, out Action? handler))
            motion.StateChanged -= handler;
        Reevaluate();
    }

    public void Tick(double seconds)
    {
        foreach (GrokAvatarMotion motion in _motions.ToArray())
            motion.Advance(seconds);
        Reevaluate();
    }

    void Reevaluate()
    {
        bool running = _motions.Any(motion => motion.IsRunning);
        if (running == _running)
            return;
        _running = running;
        RunningChanged?.Invoke(running);
    }
}
