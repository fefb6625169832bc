/*
 * Shows DialogPanel instances as stacked overlay layers above the page. Each shown panel is
 * wrapped in a Layer, which builds a clickable scrim, a centered or full-size card, and the card's
 * animations. ShowAsync adds the layer and returns a task that completes only after the layer's
 * exit animation finishes. OnCloseRequested and OnActivateRequested keep the _layers list and the
 * Grid's Children in the same order, so the last layer is both the topmost drawn and the one Top,
 * Escape and refocusing act on. The host collapses itself when no layer remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;

namespace EllaRa.App.Views;

/// <summary>
/// Layered overlay: zero or more <see cref="DialogPanel"/> sit above whatever content the
/// caller put underneath, each over a full-window scrim. Non-modal composition — callers
/// may await a layer, show several at once, or simply discard the task.
/// </summary>
public sealed class OverlayHost : Grid
{
    /// <summary>
    /// Wraps one panel: Root holds the scrim and the card, and Completion is the signal an awaiting
    /// ShowAsync caller resumes on.
    /// </summary>
    private sealed class Layer
    {
        public DialogPanel Panel { get; }
        public Grid Root { get; }
        public TaskCompletionSource Completion { get; } = new();

        private readonly Grid _card;
        private readonly Border _surface;
        private readonly ScaleTransform _scale = new(1, 1);
        private readonly TranslateTransform _slide = new();
        private readonly double _width, _height, _minWidth, _minHeight;
        private readonly bool _fills;

        /// <summary>
        /// Saves the panel's size and minimum size, then clears them and stretches the panel so
        /// that only the card is sized, which lets Clamp shrink it to fit the host.
        /// </summary>
        public Layer(OverlayHost host, DialogPanel panel)
        {
            Panel = panel;
            _fills = panel.FillsHost;
            _width = panel.Width;
            _height = panel.Height;
            _minWidth = panel.MinWidth;
            _minHeight = panel.MinHeight;
            panel.Width = double.NaN;
            panel.Height = double.NaN;
            panel.MinWidth = 0;
            panel.MinHeight = 0;
            panel.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.VerticalAlignment = VerticalAlignment.Stretch;

            // Dimmed page behind the card; a click on it closes the panel if the panel allows it.
            var scrim = new Border();
            scrim.SetResourceReference(Border.BackgroundProperty, "DialogScrim");
            // The click is marked handled whether or not the panel closes, so it never reaches
            // content under the overlay.
            scrim.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                if (Panel.ClosesOnScrim)
                {
                    Panel.Close();
                }
            };

            // Shadow sits behind the opaque surface that holds the panel (it paints first).
            var shadow = new Border { CornerRadius = new CornerRadius(16), Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Opacity = 0.26, Color = Colors.Black } };
            shadow.SetResourceReference(Border.BackgroundProperty, "PageBackground");
            var frame = panel;
            _surface = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Child = frame, SnapsToDevicePixels = true };
            _surface.SetResourceReference(Border.BackgroundProperty, "PageBackground");
            _surface.SetResourceReference(Border.BorderBrushProperty, "Divider");
            // The clip is rebuilt on each resize so content stays inside the rounded corners,
            // radius 16 for cards and 0 for full-size panels.
            _surface.SizeChanged += (_, e) => _surface.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), _fills ? 0 : 16, _fills ? 0 : 16);
            var stack = new Grid();
            if (_fills)
            {
                _surface.CornerRadius = new CornerRadius(0);
                _surface.BorderThickness = new Thickness(0);
            }
            else
            {
                stack.Children.Add(shadow);
            }

            stack.Children.Add(_surface);

            // Optional close affordance (the close glyph).
            if (panel.ShowsCloseButton && !_fills)
            {
                var close = new Button
                {
                    Tag = CloseGlyph,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 10, 10, 0),
                    ToolTip = "关闭",
                    IsTabStop = false,
                };
                close.SetResourceReference(StyleProperty, "IconButton");
                System.Windows.Automation.AutomationProperties.SetName(close, "关闭");
                close.Click += (_, _) => Panel.Close();
                stack.Children.Add(close);
            }

            // Full-size panels stretch and slide in; other panels are centered and scale in. The
            // matching transform is chosen once here, and Enter and Exit animate only that one.
            _card = new Grid
            {
                HorizontalAlignment = _fills ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
                VerticalAlignment = _fills ? VerticalAlignment.Stretch : VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _fills ? _slide : _scale,
            };
            _card.Children.Add(stack);
            // Lets the card take mouse input even where it overlaps the window's custom chrome
            // area.
            WindowChrome.SetIsHitTestVisibleInChrome(_card, true);

            Root = new Grid { Focusable = false };
            Root.Children.Add(scrim);
            Root.Children.Add(_card);
        }

        /// <summary>
        /// Limits a non-full card to the host size minus Inset on each side. For example, with an
        /// 800-wide host, maxW is 752, so a saved width of 900 becomes 752. A NaN saved width stays
        /// NaN, which means auto-size. A host no wider than 48 gives no limit.
        /// </summary>
        public void Clamp(double hostWidth, double hostHeight)
        {
            if (_fills)
            {
                _card.Width = double.NaN;
                _card.Height = double.NaN;
                _card.MaxWidth = double.PositiveInfinity;
                _card.MaxHeight = double.PositiveInfinity;
                _card.MinWidth = 0;
                _card.MinHeight = 0;
                return;
            }

            double maxW = hostWidth > Inset * 2 ? hostWidth - Inset * 2 : double.PositiveInfinity;
            double maxH = hostHeight > Inset * 2 ? hostHeight - Inset * 2 : double.PositiveInfinity;
            _card.MaxWidth = maxW;
            _card.MaxHeight = maxH;
            _card.Width = double.IsNaN(_width) ? double.NaN : Math.Min(_width, maxW);
            _card.Height = double.IsNaN(_height) ? double.NaN : Math.Min(_height, maxH);
            // Minimum sizes are capped too, so a large MinWidth cannot push the card past the
            // host.
            _card.MinWidth = Math.Min(_minWidth, maxW);
            _card.MinHeight = Math.Min(_minHeight, maxH);
        }

        /// <summary>
        /// Focus is moved at Loaded priority so the panel's content is in the tree and laid out
        /// before FocusInside runs.
        /// </summary>
        public void Enter()
        {
            if (Instant)
            {
                Root.Opacity = 1;
                Panel.Dispatcher.BeginInvoke(Panel.FocusInside, System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Root.Opacity = 0;
            if (_fills)
            {
                Root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, EnterDuration) { EasingFunction = ease });
                // With FillBehavior.Stop the animation drops away at its end, leaving X at its
                // base value of 0.
                _slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(Inset, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
                Panel.Dispatcher.BeginInvoke(Panel.FocusInside, System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            // Resets the base scale to 1, because the entrance animations stop rather than hold,
            // and the card must rest at full size.
            _scale.ScaleX = 1; _scale.ScaleY = 1;
            Root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, EnterDuration) { EasingFunction = ease });
            var sx = new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
            var sy = new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
            Panel.Dispatcher.BeginInvoke(Panel.FocusInside, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Hit testing is turned off first so a closing layer ignores clicks while it fades. The
        /// done callback runs from the fade's Completed event, or at once when Instant is set.
        /// </summary>
        public void Exit(Action done)
        {
            Root.IsHitTestVisible = false;
            if (Instant)
            {
                done();
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fade = new DoubleAnimation(0, ExitDuration) { EasingFunction = ease };
            fade.Completed += (_, _) => done();
            if (_fills)
            {
                _slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(Inset, ExitDuration) { EasingFunction = ease });
                Root.BeginAnimation(UIElement.OpacityProperty, fade);
                return;
            }
            var sx = new DoubleAnimation(0.98, ExitDuration) { EasingFunction = ease };
            var sy = new DoubleAnimation(0.98, ExitDuration) { EasingFunction = ease };
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
            Root.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        private static readonly Geometry CloseGlyph = Geometry.Parse("M4,4 L12,12 M12,4 L4,12"); // 16×16
    }

    /// <summary>
    /// Inset is both the margin Clamp keeps around cards and the slide distance for full-size
    /// panels.
    /// </summary>
    private const double Inset = 24;
    private const double Radius = 16;
    private static readonly TimeSpan EnterDuration = TimeSpan.FromMilliseconds(180);
    private static readonly TimeSpan ExitDuration = TimeSpan.FromMilliseconds(140);

    /// <summary>
    /// Test hook: when set, layers appear and disappear at once without enter/exit animations.
    /// </summary>
    public static bool Instant { get; set; }

    /// <summary>
    /// Ordered bottom to top; the last entry is the topmost layer.
    /// </summary>
    private readonly List<Layer> _layers = new();
    private Window? _hostWindow;

    public OverlayHost()
    {
        Visibility = Visibility.Collapsed;
        Focusable = false;
        SizeChanged += (_, _) => ClampAll();
        // The window's Closed event is hooked only the first time, because Loaded can fire again
        // when the host re-enters the tree.
        Loaded += (_, _) =>
        {
            if (_hostWindow is null)
            {
                var window = Window.GetWindow(this);
                if (window is not null)
                {
                    _hostWindow = window;
                    window.Closed += (_, _) => CloseAll();
                }
            }
        };
    }

    public bool IsOpen => _layers.Count > 0;

    public DialogPanel? Top => _layers.Count > 0 ? _layers[^1].Panel : null;

    /// <summary>Fires after the last layer has fully exited — lets the owner drop modal transforms.</summary>
    public event Action? AllClosed;

    /// <summary>
    /// A panel that is already closed is not shown, and its task is already complete. The first
    /// Clamp uses the current size, and later resizes go through ClampAll.
    /// </summary>
    public Task ShowAsync(DialogPanel panel)
    {
        if (panel.IsClosed)
        {
            return Task.CompletedTask;
        }

        var layer = new Layer(this, panel);
        _layers.Add(layer);
        Children.Add(layer.Root);
        Visibility = Visibility.Visible;
        layer.Clamp(ActualWidth, ActualHeight);

        panel.CloseRequested += OnCloseRequested;
        panel.ActivateRequested += OnActivateRequested;
        layer.Enter();
        return layer.Completion.Task;
    }

    /// <summary>Escape semantics: Escape closes the top layer unless it opted out.</summary>
    public bool TryCloseTop()
    {
        var top = Top;
        if (top is null)
        {
            return false;
        }
        if (top.ClosesOnEscape)
        {
            top.Close();
        }
        return true;
    }

    public void CloseAll()
    {
        // Iterates a copy because OnCloseRequested removes entries from _layers.
        foreach (var layer in _layers.ToArray())
        {
            layer.Panel.Close();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled && e.Key == Key.Escape && TryCloseTop())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Detaches from the panel before anything else. The layer leaves _layers at once, so Top and
    /// IsOpen update right away, but its Root stays in Children until Exit calls back.
    /// </summary>
    private void OnCloseRequested(DialogPanel panel)
    {
        panel.CloseRequested -= OnCloseRequested;
        panel.ActivateRequested -= OnActivateRequested;
        var layer = _layers.FirstOrDefault(candidate => ReferenceEquals(candidate.Panel, panel));
        if (layer is null)
        {
            return;
        }

        _layers.Remove(layer);
        // Removal waits for the exit animation so closing is visible; awaiting callers
        // resume once the layer has gone.
        layer.Exit(() =>
        {
            Children.Remove(layer.Root);
            layer.Completion.TrySetResult();
            if (_layers.Count == 0)
            {
                Visibility = Visibility.Collapsed;
                AllClosed?.Invoke();
            }
            else
            {
                // Focus returns to the new topmost layer.
                _layers[^1].Panel.FocusInside();
            }
        });
    }

    /// <summary>
    /// Brings the layer to the front by moving it to the end of both _layers and Children. A Grid
    /// draws later children above earlier ones.
    /// </summary>
    private void OnActivateRequested(DialogPanel panel)
    {
        var layer = _layers.FirstOrDefault(candidate => ReferenceEquals(candidate.Panel, panel));
        if (layer is null)
        {
            return;
        }
        _layers.Remove(layer);
        _layers.Add(layer);
        Children.Remove(layer.Root);
        Children.Add(layer.Root);
        panel.FocusInside();
    }

    private void ClampAll()
    {
        foreach (var layer in _layers)
        {
            layer.Clamp(ActualWidth, ActualHeight);
        }
    }
}
