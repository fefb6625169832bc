/*
 * Hosts one settings panel at a time inside a single borderless window and returns a task that
 * completes when that window closes. ShowAsync either creates a shell or, while the last one is
 * still visible, swaps the new panel into it and brings it forward. Panel and shell closes are
 * tied together: closing the panel closes the shell, and closing the shell closes the panel. The
 * _ignorePanelClose flag and Detach stop the shell from closing itself while it is the one closing
 * a panel. When an owner is given, the shell is placed over the owner's cover bounds and closes
 * along with that owner.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using MediaGeometry = System.Windows.Media.Geometry;

namespace EllaRa.App.Views;

// One shared shell hosts whichever settings panel is active, so switching
// tabs flips the content in place instead of opening and closing windows
// over each other. Borderless, 40px caption with the close button, and a
// divider between the sidebar and the content.
internal sealed class SettingsShellWindow : Window
{
    /// <summary>
    /// Used both as the chrome caption height and as the header row height, so the draggable strip
    /// matches the header exactly.
    /// </summary>
    public const double CaptionBand = 40;

    /// <summary>
    /// The shell that ShowAsync reuses. It is cleared only when that same shell closes, so an older
    /// shell closing late cannot clear a newer one.
    /// </summary>
    private static SettingsShellWindow? _current;

    private SettingsWindow _panel;
    private Window? _anchor;
    /// <summary>
    /// True while the shell itself is closing a panel, so OnPanelClosed does not close the shell in
    /// return.
    /// </summary>
    private bool _ignorePanelClose;
    /// <summary>
    /// Every ShowAsync call for this shell gets this same task. Callers that awaited an earlier tab
    /// therefore resume only when the whole shell closes.
    /// </summary>
    private readonly TaskCompletionSource _done = new();

    internal FrameworkElement Surface { get; }

    internal SettingsShellWindow(SettingsWindow panel)
    {
        _panel = panel;
        Title = EllaRa.Core.App.Brand.WindowName + " 设置";
        Width = 800;
        Height = 600;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        ResizeMode = ResizeMode.CanResize;

        Background = Brushes.Transparent;
        // The dynamic resource replaces the transparent default and follows later changes to
        // PageBackground.
        SetResourceReference(BackgroundProperty, "PageBackground");
        if (Application.Current?.TryFindResource("UiFont") is FontFamily uiFont)
        {
            FontFamily = uiFont;
        }
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // UseAeroCaptionButtons is false, so the only caption button is the close button built in
        // BuildSurface.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = CaptionBand,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        Surface = BuildSurface();
        Content = Surface;
        Mount(panel);
        Closed += (_, _) => OnShellClosed();
    }

    // A tab click while the shell is already up swaps the panel in place
    // and returns the shell's completion task.
    public static Task ShowAsync(Window? owner, SettingsWindow panel)
    {
        // Only a visible shell is reused; a hidden or closed one falls through, and a new shell
        // replaces _current.
        if (_current is { IsVisible: true } existing)
        {
            existing.Swap(panel);
            // A minimized shell is restored, and raised once more when idle.
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }
            existing.Activate();
            existing.BringForwardWhenIdle();
            return existing._done.Task;
        }

        var shell = new SettingsShellWindow(panel);
        _current = shell;
        // Placement runs before Show because the startup location and Left/Top must be set before
        // the window first appears.
        shell.AttachAnchor(owner);
        shell.Show();
        shell.Activate();
        shell.BringForwardWhenIdle();
        return shell._done.Task;
    }

    private void BringForwardWhenIdle()
    {
        // ApplicationIdle runs after pending layout and input. The visibility check is repeated
        // because the shell may have closed in the meantime.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
        {
            if (!IsVisible)
            {
                return;
            }
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            Focus();
        });
    }

    private Grid BuildSurface()
    {
        var surface = new Grid();
        surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(CaptionBand) });
        surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Grid();
        // This 190px column and the divider's 190px left margin must stay equal so the divider
        // sits on the column edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var title = new TextBlock
        {
            Text = EllaRa.Core.App.Brand.WindowName + " 设置",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
        var titleHost = new Border { Child = title };
        titleHost.SetResourceReference(Border.BackgroundProperty, "SidebarBackground");

        var close = new Button
        {
            ToolTip = "关闭",
            Tag = MediaGeometry.Parse("M0.5,0.5 L9.5,9.5 M9.5,0.5 L0.5,9.5"),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        close.SetResourceReference(StyleProperty, "CaptionCloseButton");
        // Without this, clicks inside the caption band go to window dragging instead of reaching
        // the button.
        WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        // Closing goes through the panel, and its CloseRequested event then closes the shell via
        // OnPanelClosed.
        close.Click += (_, _) => _panel.Close();
        var actionHost = new Border { Child = close };
        actionHost.SetResourceReference(Border.BackgroundProperty, "PageBackground");
        Grid.SetColumn(actionHost, 1);

        // The divider spans the caption band only, between sidebar and content.
        var divider = new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(190, 0, 0, 0),
        };
        divider.SetResourceReference(Border.BackgroundProperty, "Divider");
        Grid.SetColumnSpan(divider, 2);

        header.Children.Add(titleHost);
        header.Children.Add(actionHost);
        header.Children.Add(divider);
        surface.Children.Add(header);

        var body = new Grid();
        Grid.SetRow(body, 1);
        surface.Children.Add(body);
        return surface;
    }

    /// <summary>
    /// Relies on the order used in BuildSurface: child 0 is the header and child 1 is the body
    /// grid.
    /// </summary>
    private Grid Body => (Grid)((Grid)Surface).Children[1];

    private void Mount(SettingsWindow panel)
    {
        _panel = panel;
        // The panel may arrive pre-sized; let it fill the body instead.
        panel.Width = double.NaN;
        panel.Height = double.NaN;
        panel.MinWidth = 0;
        panel.MinHeight = 0;
        panel.HorizontalAlignment = HorizontalAlignment.Stretch;
        panel.VerticalAlignment = VerticalAlignment.Stretch;
        // Clearing first keeps at most one panel in the body.
        Body.Children.Clear();
        Body.Children.Add(panel);
        panel.CloseRequested += OnPanelClosed;
        // On the first mount the shell is not loaded yet, so focus waits for Loaded; Swap focuses
        // directly instead.
        Loaded += (_, _) => panel.FocusInside();
    }

    private void Swap(SettingsWindow panel)
    {
        // Unsubscribing comes first so that closing the old panel never reaches OnPanelClosed; the
        // flag covers the same path a second time.
        Detach(_panel);
        _ignorePanelClose = true;
        if (!_panel.IsClosed)
        {
            _panel.Close();
        }
        _ignorePanelClose = false;
        Mount(panel);
        panel.FocusInside();
    }

    private void Detach(SettingsWindow panel)
    {
        panel.CloseRequested -= OnPanelClosed;
    }

    // When the panel closes, the shell goes with it, unless the panel is
    // being closed by the shell itself.
    private void OnPanelClosed(DialogPanel panel)
    {
        if (_ignorePanelClose)
        {
            return;
        }
        Close();
    }

    // The shell opens over the owner's cover bounds; without a visible
    // owner it is centred on the screen.
    private void AttachAnchor(Window? owner)
    {
        if (owner is null || !owner.IsVisible)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        _anchor = owner;
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Place positions the shell inside the rectangle that ImageViewerWindow.CoverBounds
        // returns for the owner.
        var cover = ImageViewerWindow.CoverBounds(owner);
        var (left, top) = Place(cover.Left, cover.Top, cover.Width, cover.Height, Width, Height);
        Left = left;
        Top = top;
        // Removed again in OnShellClosed, so the owner does not keep calling into a closed shell.
        owner.Closed += OnAnchorClosed;
    }

    // Centred on the cover; but when that overlaps the denied band in the
    // cover's top-right corner, park the window left of the band if it fits
    // there, otherwise push it down below the band.
    private const double DeniedBandWidth = 138;
    private const double DeniedBandHeight = 52;

    internal static (double Left, double Top) Place(
        double ownerLeft, double ownerTop, double ownerWidth, double ownerHeight, double width, double height)
    {
        // Degenerate boxes keep the cover's top-left corner.
        if (ownerWidth <= 0 || ownerHeight <= 0 || width <= 0 || height <= 0)
        {
            return (ownerLeft, ownerTop);
        }
        // Math.Max stops a window larger than the cover from starting left of or above the cover.
        // Example: a cover at 0,0 of 1000x800 with an 800x600 window gives 100,100, which lies
        // below the 52px band and is kept.
        var left = ownerLeft + Math.Max(0, (ownerWidth - width) / 2);
        var top = ownerTop + Math.Max(0, (ownerHeight - height) / 2);
        var ownerRight = ownerLeft + ownerWidth;
        var deniedLeft = ownerRight - DeniedBandWidth;
        // Example: a 1000x620 cover with an 800x600 window gives top 10, and its right edge at 900
        // passes deniedLeft 862. The parked left is 62, which is within the cover, so the result
        // is 62,10. With an 850-wide cover, the parked left would be -88, so the window goes to
        // 25,52.
        if (top < ownerTop + DeniedBandHeight
            && left + width > deniedLeft && left < ownerRight)
        {
            var parked = deniedLeft - width;
            if (parked >= ownerLeft)
            {
                return (parked, top);
            }
            return (left, ownerTop + DeniedBandHeight);
        }
        return (left, top);
    }

    private void OnAnchorClosed(object? sender, EventArgs e)
    {
        // Skips the close if the shell never finished loading.
        if (IsLoaded)
        {
            Close();
        }
    }

    private void OnShellClosed()
    {
        if (_anchor is not null)
        {
            _anchor.Closed -= OnAnchorClosed;
            _anchor = null;
        }
        Detach(_panel);
        if (!_panel.IsClosed)
        {
            // Marked before closing the panel, and never cleared, because the shell is already on
            // its way out.
            _ignorePanelClose = true;
            _panel.Close();
        }
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
        // TrySetResult keeps a repeated completion from throwing.
        _done.TrySetResult();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape only counts if nothing else handled it and the panel opts in. Closing the panel
        // then closes the shell through OnPanelClosed.
        if (!e.Handled && e.Key == Key.Escape && _panel.ClosesOnEscape)
        {
            _panel.Close();
            e.Handled = true;
        }
    }
}
