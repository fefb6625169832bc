using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace EllaRa.App.Views;

// Tile toolbar reveal on hover: its Popup opens while the pointer is over the tile or rests on the
// Popup itself, and closes after a short grace period - the grace is what lets the pointer cross from
// the tile onto the Popup across their gap without the toolbar flickering away and back. It also
// closes the moment the tile stops being visible or is unloaded.
public static class DraftTileHover
{
    static readonly TimeSpan LeaveGrace = TimeSpan.FromMilliseconds(160);

    public static readonly DependencyProperty ToolbarProperty = DependencyProperty.RegisterAttached(
        "Toolbar", typeof(Popup), typeof(DraftTileHover), new PropertyMetadata(null, OnToolbarChanged));

    public static Popup? GetToolbar(DependencyObject element) => (Popup?)element.GetValue(ToolbarProperty);
    public static void SetToolbar(DependencyObject element, Popup? value) => element.SetValue(ToolbarProperty, value);

    static void OnToolbarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement tile || e.NewValue is not Popup popup) return;
        var timer = new DispatcherTimer(DispatcherPriority.Input, tile.Dispatcher) { Interval = LeaveGrace };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!tile.IsMouseOver && popup.Child?.IsMouseOver != true) popup.IsOpen = false;
        };

        popup.PlacementTarget = tile;
        popup.Placement = PlacementMode.Custom;
        popup.CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
            [new CustomPopupPlacement(new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height + 2), PopupPrimaryAxis.Horizontal)];

        tile.MouseEnter += (_, _) =>
        {
            timer.Stop();
            // A hidden toolbar has nothing to show, so the popup opens only when its child is visible.
            if (tile.IsEnabled && tile.IsVisible && popup.Child is { Visibility: Visibility.Visible }) popup.IsOpen = true;
        };
        tile.MouseLeave += (_, _) => timer.Start();

        tile.IsVisibleChanged += (_, _) => { if (!tile.IsVisible) popup.IsOpen = false; };
        tile.Unloaded += (_, _) => { timer.Stop(); popup.IsOpen = false; };

        // The toolbar is a separate visual tree (the popup child), so it needs its own presence
        // handlers; pressing a toolbar button closes the popup right away rather than waiting out the
        // grace.
        var popupChild = popup.Child;
        if (popupChild is not null)
        {
            popupChild.MouseEnter += (_, _) => timer.Stop();
            popupChild.MouseLeave += (_, _) => timer.Start();
            popupChild.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => popup.IsOpen = false), true);
        }

        tile.PreviewMouseLeftButtonDown += (_, _) => popup.IsOpen = false;
    }
}
