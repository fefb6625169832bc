using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace EllaRa.App.Views;

/// Bottom-right "new message" banner: one at a time (a new one replaces the old), auto-dismisses after the display interval, and a
/// click deep-links to that agent via the callback.
public partial class BannerWindow : Window
{
    /// <summary>
    /// This is the single slot behind one banner at a time.
    /// </summary>
    private static BannerWindow? _current;

    private readonly DispatcherTimer _timer;
    private readonly Action<string>? _onClick;
    private readonly string _agentId;

    private BannerWindow(string title, string body, string agentId, Action<string>? onClick, TimeSpan life)
    {
        InitializeComponent();
        Headline.Text = title;
        Body.Text = body;
        Body.Visibility = body.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _agentId = agentId;
        _onClick = onClick;
        _timer = new DispatcherTimer { Interval = life };
        _timer.Tick += (_, _) => Dismiss();
    }

    /// Place the banner in the bottom-right corner of the work area (above the taskbar).
    private void PlaceBottomRight()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width;
        // ActualHeight is zero until the window has been laid out, which is why placement runs
        // again on ContentRendered.
        Top = area.Bottom - ActualHeight;
    }

    public static void Show(string title, string body, string agentId, Action<string>? onClick, TimeSpan? life = null, bool sound = true)
    {
        DismissAll(); // one at a time — a new banner replaces any still on screen
        var banner = new BannerWindow(title, body, agentId, onClick, life ?? TimeSpan.FromSeconds(7));
        _current = banner;
        // This re-corners the banner once its real rendered height is known.
        banner.ContentRendered += (_, _) => banner.PlaceBottomRight();
        // Only clear the slot if this banner is still the current one, so a late close doesn't drop a newer banner.
        banner.Closed += (_, _) => { if (ReferenceEquals(_current, banner)) _current = null; };
        banner.Show();
        banner.PlaceBottomRight(); // corner it up-front too, so the first paint is already in the right place
        banner._timer.Start();
        if (sound) System.Media.SystemSounds.Asterisk.Play();
    }

    /// <summary>
    /// The preview instance is never shown, has no running timer, and doesn't occupy the current
    /// slot.
    /// </summary>
    public static BannerWindow ForPreview(string title, string body) =>
        new(title, body, "jw012", null, TimeSpan.FromSeconds(7));

    public static void DismissAll()
    {
        _current?.Dismiss();
        _current = null;
    }

    private void Dismiss()
    {
        _timer.Stop();
        Close();
    }

    private void OnClicked(object sender, MouseButtonEventArgs e)
    {
        var id = _agentId;
        var onClick = _onClick;
        // The banner is closed before the callback runs, so the deep link opens with the banner
        // already gone.
        Dismiss();
        onClick?.Invoke(id);
    }

    private void OnDismiss(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // don't let the X close also trigger the deep-link click
        Dismiss();
    }
}
