/*
 * Shows a modal window in three modes: a notice, a confirm and a text prompt. All three start from
 * Shell, which sets the title, headline and body, then pass through one of two Build overloads
 * that set up the buttons. Attach picks an owner or centres the window on screen. The ShowDialog
 * result comes from OnConfirm and OnCancel setting DialogResult. The window is dragged by its
 * card, except where the press lands on a button or text box, and ForPreview builds the same
 * window without showing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EllaRa.App.Views;

public partial class MessageDialog : Window
{
    private MessageDialog()
    {
        // The fade animates opacity to 1 over 160 ms; SnapshotAndReplace replaces any opacity
        // animation already running.
        InitializeComponent();
        // 打开时淡入。
        Loaded += static (sender, _) => ((MessageDialog)sender).BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)) { EasingFunction = new QuadraticEase() }, HandoffBehavior.SnapshotAndReplace);
    }

    public static void Notify(Window? owner, string title, string body = "")
    {
        var dialog = Build(title, body);
        Attach(dialog, owner);
        dialog.ShowDialog();
    }

    public static bool Confirm(Window? owner, string title, string body = "", string confirmText = "确定", string cancelText = "取消", bool danger = false)
    {
        var dialog = Build(title, body, confirmText, cancelText, danger);
        Attach(dialog, owner);
        // Closing the window without either button leaves a null result, which counts as false
        // here.
        return dialog.ShowDialog() == true;
    }

    public static string? Prompt(Window? owner, string title, string body, string confirmText, int maxLength, string? initial = null)
    {
        var dialog = Build(title, body, confirmText, "取消", danger: false);
        dialog.Input.Visibility = Visibility.Visible;
        dialog.Input.MaxLength = maxLength;
        dialog.Input.Text = initial ?? string.Empty;
        // Focus and selection run on Loaded, once the window is shown, so typing replaces any
        // initial text.
        dialog.Loaded += (_, _) => { dialog.Input.Focus(); dialog.Input.SelectAll(); };
        Attach(dialog, owner);
        // Returns the trimmed text: "  ab " gives "ab"; a cancelled dialog or input that is blank
        // after trimming gives null.
        return dialog.ShowDialog() == true ? dialog.Input.Text.Trim() is { } t && t.Length > 0 ? t : null : null;
    }

    /// <summary>构造弹窗而不显示，供预览使用。</summary>
    public static MessageDialog ForPreview(string title, string body, string? confirmText = null, string cancelText = "取消", bool danger = false) =>
        confirmText is null ? Build(title, body) : Build(title, body, confirmText, cancelText, danger);

    /// <summary>
    /// Notice variant: the cancel button is hidden, leaving the confirm button as the only choice.
    /// </summary>
    private static MessageDialog Build(string title, string body)
    {
        var dialog = Shell(title, body);
        dialog.CancelButton.Visibility = Visibility.Collapsed;
        dialog.ConfirmButton.Content = "知道了";
        return dialog;
    }

    private static MessageDialog Build(string title, string body, string confirmText, string cancelText, bool danger)
    {
        var dialog = Shell(title, body);
        dialog.CancelButton.Content = cancelText;
        dialog.ConfirmButton.Content = confirmText;
        // A danger dialog swaps the confirm style, recolours the badge and redraws its glyph.
        if (danger)
        {
            dialog.ConfirmButton.Style = (Style)dialog.FindResource("DangerButton");
            var rose = (Brush)dialog.FindResource("Danger");
            dialog.BadgeFill.Fill = rose;
            dialog.BadgeGlyph.Stroke = rose;
            dialog.BadgeGlyph.Data = Geometry.Parse("M8,3.5 V9 M8,12 V12.2");
            // Moving the default button means Enter chooses cancel rather than the dangerous
            // action.
            dialog.ConfirmButton.IsDefault = false;
            dialog.CancelButton.IsDefault = true;
        }
        return dialog;
    }

    private static MessageDialog Shell(string title, string body)
    {
        var dialog = new MessageDialog { Title = title, Headline = { Text = title }, Body = { Text = body } };
        // Only an empty body is hidden; a body of spaces still shows.
        dialog.Body.Visibility = body.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        return dialog;
    }

    // 宿主窗口尚未加载时不设 Owner，改为屏幕居中。
    private static void Attach(MessageDialog dialog, Window? owner)
    {
        // The owner must be non-null and already loaded before it is used.
        if (owner is { IsLoaded: true })
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>弹窗没有原生标题栏，卡片承担拖动句柄（按钮与输入框保留自己的鼠标手势）。</summary>
    private void OnDragCard(object sender, MouseButtonEventArgs e)
    {
        // Ignores anything but a press, and any press that begins inside a button or text box.
        if (e.ButtonState != MouseButtonState.Pressed || IsInteractive(e.OriginalSource as DependencyObject))
            return;
        // DragMove throws InvalidOperationException when the left button is no longer down; that
        // case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    // 从事件源向上查找，到卡片为止；途经按钮或输入框则视为交互元素。
    private static bool IsInteractive(DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is ButtonBase or TextBox) return true;
            if (node is Border { Name: "Card" }) return false;
            // Visual elements follow the visual tree; other nodes, such as text content, have no
            // visual parent, so the logical parent is used instead.
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        // Reaching the top without meeting the card or an interactive element counts as
        // non-interactive.
        return false;
    }
}
