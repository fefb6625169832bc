/*
 * Hosts a DialogPanel in its own borderless, content-sized top-level window, used when no
 * in-window host is available. The window and panel close each other: the panel's CloseRequested
 * closes the window, and closing the window closes the panel if it is still open. ShowAsync shows
 * the window modelessly and returns a task that completes when the window closes.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.Core.App;

namespace EllaRa.App.Views;

internal sealed class DialogHostWindow : Window
{
    private static readonly Geometry CloseGlyph = Geometry.Parse("M4,4 L12,12 M12,4 L4,12");

    private readonly DialogPanel _panel;

    private DialogHostWindow(DialogPanel panel)
    {
        _panel = panel;
        Title = string.IsNullOrEmpty(panel.Title) ? Brand.WindowName : panel.Title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        SetResourceReference(BackgroundProperty, "PageBackground");
        SetResourceReference(BorderBrushProperty, "Divider");
        BorderThickness = new Thickness(1);
        if (Application.Current?.TryFindResource("UiFont") is FontFamily uiFont)
        {
            FontFamily = uiFont;
        }

        var grid = new Grid();
        grid.Children.Add(panel);

        // The button goes through panel.Close, so the panel's Closing handlers can still cancel
        // it.
        if (panel.ShowsCloseButton)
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
            close.Click += (_, _) => panel.Close();
            grid.Children.Add(close);
        }

        Content = grid;
        panel.CloseRequested += OnPanelClosed;
        // Unsubscribing before panel.Close stops the panel's CloseRequested from calling Close
        // again on a window that is already closing.
        Closed += (_, _) =>
        {
            panel.CloseRequested -= OnPanelClosed;
            if (!panel.IsClosed) panel.Close();
        };
        Loaded += (_, _) => panel.FocusInside();
    }

    public static Task ShowAsync(Window? owner, DialogPanel panel)
    {
        var host = new DialogHostWindow(panel);
        // WPF rejects an owner that has not been shown yet, so an unloaded owner falls back to
        // centering on the screen.
        if (owner is not null && owner.IsLoaded)
        {
            host.Owner = owner;
            host.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            host.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        var completion = new TaskCompletionSource();
        // Show does not block, so this task is what marks the end of the dialog for the caller.
        host.Closed += (_, _) => completion.TrySetResult();
        host.Show();
        host.Activate();
        return completion.Task;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Runs after base handling and only when nothing has handled the key yet, so a child
        // control that consumes Escape keeps the dialog open.
        if (!e.Handled && e.Key == Key.Escape && _panel.ClosesOnEscape)
        {
            _panel.Close();
            e.Handled = true;
        }
    }

    private void OnPanelClosed(DialogPanel panel) => Close();
}
