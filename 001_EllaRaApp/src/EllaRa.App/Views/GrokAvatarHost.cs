/*
 * Decides whether an avatar element should repaint and animate, using four inputs: its load and
 * visibility state, its host window, its position inside the nearest ScrollViewer, and the system
 * client-area-animation setting. Attach hooks the window, scroller and system-parameter events and
 * registers Motion with the shared clock. Detach removes each hook and clears the paint state.
 * Every event funnels into Update, which pushes recomputed inputs into Motion and invalidates the
 * owner only when something changed.
 */
using EllaRa.Core.Ui;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EllaRa.App.Views;

/// <summary>Leaf-local host lifetime, state inputs, invalidation, and clock registration.</summary>
internal sealed class GrokAvatarHost
{
    /// <summary>
    /// Avatars whose smaller side is at most this size repaint only on every other clock frame; see
    /// OnFrame.
    /// </summary>
    internal const double SmallAvatar = 28;
    private readonly FrameworkElement _owner;
    private readonly Func<bool> _working;
    private Window? _window;
    private ScrollViewer? _scroller;
    private bool _attached;
    /// <summary>
    /// Flips on each frame so that small avatars invalidate only on alternate frames.
    /// </summary>
    private bool _frameParity;
    public GrokAvatarMotion Motion { get; } = new();

    public GrokAvatarHost(FrameworkElement owner, Func<bool> working)
    {
        _owner = owner;
        _working = working;
        // Motion's repaint callback is routed through OnFrame, which throttles repaints for small
        // avatars.
        Motion.Repaint = OnFrame;
        owner.IsVisibleChanged += (_, _) => Update();
        owner.SizeChanged += (_, _) => Update();
    }

    public void Attach()
    {
        // Each hook is guarded by its own field, so a repeated Attach only adds hooks that were
        // not found before, such as a window or scroller that was still null.
        if (_window is null)
        {
            Window? host = Window.GetWindow(_owner);
            if (host is not null)
            {
                _window = host;
                _window.StateChanged += OnHostChanged;
                _window.IsVisibleChanged += OnHostVisibleChanged;
            }
        }
        if (_scroller is null)
        {
            ScrollViewer? scroller = FindScroller();
            if (scroller is not null)
            {
                _scroller = scroller;
                _scroller.ScrollChanged += OnScrolled;
            }
        }
        // The static event is subscribed only once, and the subscription keeps this host reachable
        // until Detach removes it.
        if (!_attached)
        {
            SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
            _attached = true;
        }
        BotAvatarView.Clock.Register(Motion);
        Update();
    }

    public void Detach()
    {
        BotAvatarView.Clock.Unregister(Motion);
        if (_window is not null)
        {
            _window.StateChanged -= OnHostChanged;
            _window.IsVisibleChanged -= OnHostVisibleChanged;
            _window = null;
        }

        if (_scroller is not null)
        {
            _scroller.ScrollChanged -= OnScrolled;
            _scroller = null;
        }
        if (_attached)
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParameterChanged;
            _attached = false;
        }
        // Working and MotionAllowed are kept, but the paint state is cleared, so a detached avatar
        // stops painting.
        Motion.Set(Motion.Working, false, Motion.MotionAllowed, false);
    }

    public void Update()
    {
        bool working = _working();
        bool paintState = _owner.IsLoaded && _owner.IsVisible
            && HostVisible() && InViewport();
        bool motionAllowed = SystemParameters.ClientAreaAnimation;
        double oldAmplitude = Motion.Amplitude;
        bool oldWorking = Motion.Working;
        // Set's result is combined with direct checks of Working and Amplitude, so a change in
        // either still invalidates when Set reports false.
        if (Motion.Set(working, paintState, motionAllowed, false)
            || oldWorking != working || Motion.Amplitude != oldAmplitude)
        {
            _owner.InvalidateVisual();
        }
    }

    private void OnFrame()
    {
        double size = Math.Min(_owner.RenderSize.Width, _owner.RenderSize.Height);
        _frameParity = !_frameParity;
        // For example, a 24x40 avatar has size 24, which is at most 28, so it invalidates on half
        // the frames; a 48x48 avatar invalidates on every frame.
        if (size > SmallAvatar || _frameParity)
        {
            _owner.InvalidateVisual();
        }
    }

    private void OnHostChanged(object? sender, EventArgs e) => Update();

    private void OnHostVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        => Update();

    private void OnScrolled(object? sender, ScrollChangedEventArgs e) => Update();

    private void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name is taken to mean any property may have changed.
        if (e.PropertyName is null or nameof(SystemParameters.ClientAreaAnimation))
        {
            // A queued dispatcher action gets a fresh DPI context on its own
            // turn; reentering WPF from the SPI callback is not safe.
            _owner.Dispatcher.BeginInvoke(new Action(Update));
        }
    }

    private bool HostVisible()
    {
        // Falls back to a fresh lookup when Attach found no window; with no window at all, the
        // host counts as visible.
        Window? window = _window ?? Window.GetWindow(_owner);
        return window is null
            || (window.IsVisible && window.WindowState != WindowState.Minimized);
    }

    private bool InViewport()
    {
        Size size = _owner.RenderSize;
        // With no scroller or an empty render size, clipping cannot be checked, so the avatar
        // counts as in view.
        if (_scroller is null || size.Width <= 0 || size.Height <= 0)
        {
            return true;
        }
        try
        {
            // Maps the owner's bounds into scroller coordinates; any partial overlap with the
            // scroller's area counts as visible.
            Rect visible = _owner.TransformToAncestor(_scroller).TransformBounds(new Rect(size));
            Rect viewport = new(0, 0, _scroller.ActualWidth, _scroller.ActualHeight);
            return visible.IntersectsWith(viewport);
        }
        catch (InvalidOperationException)
        {
            return true; // no ancestor relation, e.g. transient detach/measure state
        }
    }

    private ScrollViewer? FindScroller()
    {
        // Walks up the visual parents and returns the nearest ScrollViewer, so inside nested
        // scrollers the innermost one is used.
        for (DependencyObject? p = VisualTreeHelper.GetParent(_owner);
             p is not null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is ScrollViewer viewer)
            {
                return viewer;
            }
        }
        return null;
    }
}
