/*
 * Renders one bot avatar per element while every instance shares one static clock and one static
 * DispatcherTimer. The static constructor starts the timer when Clock raises RunningChanged with
 * true and stops it on false, and each tick feeds Clock the elapsed seconds, capped at 0.1. Each
 * view owns a GrokAvatarHost that is attached on Loaded and detached on Unloaded, and OnRender
 * draws with the host's Motion time and amplitude. Working state comes from the Working property
 * or the shared Activity registry, and a change to either calls the host's Update.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>
/// A rendering surface for one bot's avatar; every view is ticked by the one shared
/// <see cref="GrokAvatarClock"/>, whose timer runs only while the clock reports it is running.
/// </summary>
public sealed class BotAvatarView : FrameworkElement
{
    /// <summary>One timer for every view, ticking the shared clock; not a per-view member.</summary>
    private static DispatcherTimer? _clockTimer;
    /// <summary>
    /// Reset when the timer starts so the first tick's delta does not include the stopped period.
    /// </summary>
    private static DateTime _lastTick;

    public static readonly DependencyProperty IdentityProperty =
        DependencyProperty.Register(nameof(Identity), typeof(string), typeof(BotAvatarView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AvatarColorProperty =
        DependencyProperty.Register(nameof(AvatarColor), typeof(string), typeof(BotAvatarView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty WorkingProperty =
        DependencyProperty.Register(nameof(Working), typeof(bool), typeof(BotAvatarView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
                static (d, _) => ((BotAvatarView)d)._host.Update()));

    static BotAvatarView()
    {
        // One app-wide timer, started and stopped with the shared clock.
        Clock.RunningChanged += running =>
        {
            if (running)
            {
                _clockTimer ??= new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = GrokAvatarClock.Interval,
                };
                _clockTimer.Tick -= OnClockTick;
                _clockTimer.Tick += OnClockTick;
                _lastTick = DateTime.UtcNow;
                _clockTimer.Start();
            }
            else
                _clockTimer?.Stop();
        };
    }

    private static void OnClockTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // Capped so a stalled dispatcher causes a single short step; e.g. a 2 s gap advances Clock
        // by only 0.1 s.
        var delta = Math.Min((now - _lastTick).TotalSeconds, 0.1);
        _lastTick = now;
        Clock.Tick(delta);
    }

    private readonly GrokAvatarHost _host;

    internal static GrokAvatarClock Clock { get; } = new();

    /// <summary>哪些助手正在干活（主界面按会话的工作状态报进来）：Identity 是其中一只的视图也按工作中画。</summary>
    public static GrokAvatarActivity Activity { get; } = new();

    public BotAvatarView()
    {
        // The lambda reads ShowsWorking each time it is called, so the host sees current Working
        // and Activity state.
        _host = new GrokAvatarHost(this, () => ShowsWorking);
        Loaded += (_, _) =>
        {
            // Subscribed only while loaded, so the static Activity event does not keep unloaded
            // views referenced.
            Activity.Changed += OnActivityChanged;
            _host.Attach();
        };
        Unloaded += (_, _) =>
        {
            Activity.Changed -= OnActivityChanged;
            _host.Detach();
        };
    }

    private void OnActivityChanged() => _host.Update();

    /// <summary>自己被设成 <see cref="Working"/>，或 <see cref="Activity"/> 报这只助手在干活。</summary>
    private bool ShowsWorking => Working || Activity.IsWorking(Identity ?? string.Empty);

    public string? Identity
    {
        get => (string?)GetValue(IdentityProperty);
        set => SetValue(IdentityProperty, value);
    }

    public string? AvatarColor
    {
        get => (string?)GetValue(AvatarColorProperty);
        set => SetValue(AvatarColorProperty, value);
    }

    public bool Working
    {
        get => (bool)GetValue(WorkingProperty);
        set => SetValue(WorkingProperty, value);
    }

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        GrokAvatarPainter.DrawFor(
            context,
            RenderSize,
            Identity,
            AvatarColor,
            ShowsWorking,
            _host.Motion.Time,
            _host.Motion.Amplitude);
    }
}
