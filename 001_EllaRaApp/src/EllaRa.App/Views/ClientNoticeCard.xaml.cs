/*
 * A borderless, non-modal notice window. Show is the only public way to create one, and the
 * private constructor fills in the title, body, a local-time stamp and a level color. A card
 * attaches to its owner when the owner is visible and loaded; otherwise it opens centered without
 * taking focus. Read starts true and only Close(false) turns it off, so any other close counts as
 * read.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EllaRa.App.Services;

namespace EllaRa.App.Views;

/// <summary>
/// 一张服务器公告：标题、时间、正文和「知道了」。不模态，挂在主窗口上（主窗口不可见时屏幕居中）。
/// 人关掉的算看过（<see cref="Read"/>）；程序收走的（退出登录）用 <see cref="Close(bool)"/> 传 false。
/// </summary>
public partial class ClientNoticeCard : Window
{
    private ClientNoticeCard(ClientNotice notice)
    {
        InitializeComponent();
        Notice = notice;
        Title = notice.Title.Length > 0 ? notice.Title : "公告";
        Headline.Text = Title;
        Body.Text = notice.Body;
        Body.Visibility = notice.Body.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Stamp.Text = notice.CreatedAt is { } at
            ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : string.Empty;
        Stamp.Visibility = Stamp.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The level is matched after lowercasing, so WARN picks the Warning brush. Unknown or
        // empty levels use the accent color.
        var level = notice.Level.ToLowerInvariant();
        LevelDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, level switch
        {
            "warning" or "warn" => "Warning",
            "critical" or "error" or "danger" or "urgent" => "Danger",
            _ => "Accent",
        });
    }

    public ClientNotice Notice { get; }

    /// <summary>是不是人自己关掉的。</summary>
    public bool Read { get; private set; } = true;

    /// <summary>弹出一张公告并返回它（不等它关）。</summary>
    public static ClientNoticeCard Show(ClientNotice notice, Window? owner)
    {
        var card = new ClientNoticeCard(notice);
        var attached = owner is { IsVisible: true, IsLoaded: true };
        if (attached) card.Owner = owner;
        else
        {
            // 主窗口收在托盘里：屏幕居中弹出，但不抢正在用的别的程序的焦点。
            card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            card.ShowActivated = false;
        }
        card.Show();
        if (attached) card.Activate();
        return card;
    }

    /// <summary>关掉；read=false 表示不是人看完关的（比如退出登录时收走）。</summary>
    public void Close(bool read)
    {
        Read = read;
        Close();
    }

    private void OnDone(object sender, RoutedEventArgs e) => Close(true);

    /// <summary>没有原生标题栏，卡片本身当拖动把手（按钮、正文框保留自己的鼠标手势）。</summary>
    private void OnDragCard(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only while the button is pressed and only when the press did not land on
        // a button, text box or scroll bar.
        if (e.ButtonState != MouseButtonState.Pressed || e.OriginalSource is DependencyObject source && IsInteractive(source))
            return;
        // DragMove throws InvalidOperationException when the mouse button is no longer down; that
        // case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private static bool IsInteractive(DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is ButtonBase or TextBoxBase or ScrollBar) return true;
            // The walk stops at the card border, so elements above the card never count as
            // interactive.
            if (node is Border { Name: "Card" }) return false;
            // Visual parents are followed for visuals and logical parents otherwise, because text
            // content elements such as runs are not in the visual tree.
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }
}
