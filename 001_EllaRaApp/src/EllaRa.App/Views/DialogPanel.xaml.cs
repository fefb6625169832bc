/*
 * Base control for dialog content that is shown either inside the main window or in a separate
 * host window. Close runs a cancellable protocol: first the public Closing and Closed events, then
 * the internal CloseRequested that tells whichever host holds the panel to remove it. While the
 * panel is loaded, it re-raises its host window's activation as its own Activated event.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace EllaRa.App.Views;

public class DialogPanel : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(DialogPanel), new PropertyMetadata(string.Empty));

    private Window? _activationSource;

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public event CancelEventHandler? Closing;
    public event EventHandler? Closed;
    public event EventHandler? Activated;
    internal event Action<DialogPanel>? CloseRequested;
    internal event Action<DialogPanel>? ActivateRequested;

    public bool IsClosed { get; private set; }
    public bool ClosesOnScrim { get; set; } = true;
    public bool ClosesOnEscape { get; set; } = true;
    public bool ShowsCloseButton { get; set; } = true;
    public bool FillsHost { get; set; }
    public Window? OwnerWindow => Window.GetWindow(this);

    public DialogPanel()
    {
        Focusable = true;
        FocusVisualStyle = null;
        IsTabStop = false;
        // Cycle wraps Tab focus inside the panel instead of letting it move out to the host.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        Loaded += (_, _) => AttachActivation(Window.GetWindow(this));
        Unloaded += (_, _) => AttachActivation(null);
        // Registered on the panel itself, so a bubbling Click from any descendant button marked
        // IsCancel closes the dialog.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnDescendantButtonClick));
    }

    private void OnDescendantButtonClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is Button { IsCancel: true })
        {
            Close();
        }
    }

    private void AttachActivation(Window? window)
    {
        // The identity check prevents a second subscription when Loaded fires again for the same
        // window.
        if (ReferenceEquals(_activationSource, window)) return;
        if (_activationSource is not null) _activationSource.Activated -= OnHostActivated;
        _activationSource = window;
        if (window is not null) window.Activated += OnHostActivated;
    }

    private void OnHostActivated(object? sender, EventArgs e)
    {
        if (!IsClosed) Activated?.Invoke(this, EventArgs.Empty);
    }

    public void Close()
    {
        // Repeat calls do nothing, and a Closing handler that sets Cancel leaves IsClosed false,
        // so Close can be tried again later.
        if (IsClosed) return;
        var args = new CancelEventArgs();
        Closing?.Invoke(this, args);
        if (args.Cancel) return;

        IsClosed = true;
        Closed?.Invoke(this, EventArgs.Empty);
        CloseRequested?.Invoke(this);
    }

    public void Activate()
    {
        ActivateRequested?.Invoke(this);
        Activated?.Invoke(this, EventArgs.Empty);
    }

    internal void FocusInside()
    {
        // Falls back to focusing the panel itself, which is focusable, when it has no tabbable
        // descendant.
        if (!MoveFocus(new TraversalRequest(FocusNavigationDirection.First))) Focus();
    }

    public static Task ShowAsync(DependencyObject owner, DialogPanel panel)
    {
        // Example: an owner element inside a visible MainWindow resolves to that window, and the
        // panel is shown in-window. With no visible MainWindow at all, the panel gets its own
        // DialogHostWindow.
        var window = owner as Window ?? (owner is null ? null : Window.GetWindow(owner));
        if (window is MainWindow mainHost && mainHost.IsVisible) return mainHost.ShowDialogPanelAsync(panel);
        if (Application.Current?.MainWindow is MainWindow host && host.IsVisible) return host.ShowDialogPanelAsync(panel);
        return DialogHostWindow.ShowAsync(window, panel);
    }
}
