/*
 * Renders drag-to-reorder in the sidebar with WPF transforms and a snapshot overlay. Pickup
 * snapshots the dragged row into a scaled, translucent ghost on the host panel and hides the row.
 * FollowGhost then tracks the pointer, and Shift slides sibling rows aside. FlyGhost animates the
 * ghost into its final slot before calling back, and Clear resets a list's rows. Ghost state is
 * held in static fields shared by every caller, so only one ghost exists at a time, and Pickup
 * discards any earlier one. Targets remembers each row's last requested offset so repeated Shift
 * calls do not restart animations.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>
/// 侧边栏拖拽排序落到 WPF 上的那部分：拖影（跟手的半透明快照）、兄弟行的让位位移、
/// 松手后拖影飞到落点。判定和常量都在 core 的 <see cref="SidebarSortable"/>，这里只画。
/// 同一时刻只有一个拖拽，所以拖影状态是静态的。
/// </summary>
internal static class SidebarSortableChrome
{
    /// <summary>每行当前要去的位移；同一目标不重开动画，免得行在原地抖。</summary>
    private static readonly ConditionalWeakTable<FrameworkElement, StrongBox<Point>> Targets = new();

    /// <summary>
    /// _host is the panel holding the ghost. _source is the hidden row, whose original opacity
    /// RemoveGhost restores from _sourceOpacity.
    /// </summary>
    private static Panel? _host;
    private static Image? _ghost;
    private static TranslateTransform? _ghostMove;
    private static ScaleTransform? _ghostScale;
    private static FrameworkElement? _source;
    private static double _sourceOpacity = 1;

    /// <summary>拖影还在（拖着或正飞向落点）。</summary>
    public static bool HasGhost => _ghost is not null;

    /// <summary>行的布局左边（相对 <paramref name="ancestor"/>），不算让位位移。</summary>
    public static double LayoutLeft(FrameworkElement item, UIElement ancestor)
        => item.TranslatePoint(new Point(0, 0), ancestor).X - CurrentShift(item).X;

    /// <summary>行的布局顶边（相对 <paramref name="ancestor"/>），不算让位位移。</summary>
    public static double LayoutTop(FrameworkElement item, UIElement ancestor)
        => item.TranslatePoint(new Point(0, 0), ancestor).Y - CurrentShift(item).Y;

    /// <summary>一行占的纵向步长：高度加上下外边距。</summary>
    public static double Stride(FrameworkElement item)
        => Math.Max(1, item.ActualHeight + item.Margin.Top + item.Margin.Bottom);

    /// <summary>列表行只在纵向让位。</summary>
    public static void Shift(FrameworkElement item, double y, bool animate = false)
        => Shift(item, 0, y, animate);

    /// <summary>
    /// 把行/磁贴挪到 (x, y) 的让位位置。animate 时按 <paramref name="durationMs"/> 缓动过去：
    /// 让位用 ease-out，<paramref name="reverse"/>（让回）用 ease-in；否则立刻到位。
    /// </summary>
    public static void Shift(FrameworkElement item, double x, double y, bool animate = false,
        int durationMs = SidebarSortable.ShiftMs, bool reverse = false)
    {
        var target = new Point(x, y);
        // A newly created box holds (0, 0), so asking an untouched row to shift to (0, 0) returns
        // at the next check.
        var box = Targets.GetOrCreateValue(item);
        var move = MoveOf(item);
        // The call is skipped when the target is unchanged and either an animation toward it has
        // already been started or the row already sits there. An immediate call with the same
        // target still reapplies if the transform has drifted.
        if (box.Value == target && (animate || (move.X == x && move.Y == y))) return;
        box.Value = target;
        if (!animate || durationMs <= 0)
        {
            // A running animation outranks local values, so it is removed before X and Y are set
            // directly.
            move.BeginAnimation(TranslateTransform.XProperty, null);
            move.BeginAnimation(TranslateTransform.YProperty, null);
            move.X = x;
            move.Y = y;
            return;
        }
        var ease = new CubicEase { EasingMode = reverse ? EasingMode.EaseIn : EasingMode.EaseOut };
        var duration = new Duration(TimeSpan.FromMilliseconds(durationMs));
        // SnapshotAndReplace starts the new animation from the current animated value, so a row
        // redirected mid-move does not jump.
        move.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(x, duration) { EasingFunction = ease }, HandoffBehavior.SnapshotAndReplace);
        move.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(y, duration) { EasingFunction = ease }, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// 拿起一行：在 <paramref name="host"/> 上放一张它的快照当拖影（放大、半透明），
    /// 原行留出空位。拍不出快照（还没布局）时不放拖影，原行照常显示。
    /// </summary>
    public static void Pickup(Panel host, FrameworkElement item)
    {
        // This restores the previous source row and removes the old ghost before a new pickup.
        RemoveGhost();
        int width = (int)Math.Ceiling(item.ActualWidth);
        int height = (int)Math.Ceiling(item.ActualHeight);
        // An item that has not been laid out yet gets no ghost, and its opacity is left untouched.
        if (width <= 0 || height <= 0) return;

        var dpi = VisualTreeHelper.GetDpi(item);
        // The bitmap is sized in device pixels and tagged with the item's DPI, so it displays at
        // DIP size. A 200×40 row at 150% becomes 300×60 pixels.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(height * dpi.DpiScaleY)),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // 快照不带让位位移：画在 (0,0)
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new VisualBrush(item) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                null, new Rect(0, 0, item.ActualWidth, item.ActualHeight));
        }
        bitmap.Render(visual);
        bitmap.Freeze();

        // The ghost starts at the row's unshifted layout position in host coordinates.
        _ghostMove = new TranslateTransform(LayoutLeft(item, host), LayoutTop(item, host));
        // The ghost scales about the row's centre, and scaling is applied before the translation,
        // so the lift grows evenly around the ghost.
        _ghostScale = new ScaleTransform(1, 1, item.ActualWidth / 2, item.ActualHeight / 2);
        var transforms = new TransformGroup();
        transforms.Children.Add(_ghostScale);
        transforms.Children.Add(_ghostMove);
        _ghost = new Image
        {
            Source = bitmap,
            Width = item.ActualWidth,
            Height = item.ActualHeight,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = SidebarSortable.OverlayOpacity,
            RenderTransform = transforms,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 4, Direction = 270, Opacity = 0.22, Color = Colors.Black,
            },
        };
        // The maximum Z-index draws the ghost above every other host child.
        Panel.SetZIndex(_ghost, int.MaxValue);
        if (host is Grid grid)
        {
            // Inside a Grid, spanning all rows and columns stops the ghost from being confined to
            // the first cell, so its translation is measured from the grid's top-left.
            Grid.SetRowSpan(_ghost, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(_ghost, Math.Max(1, grid.ColumnDefinitions.Count));
        }
        host.Children.Add(_ghost);
        _host = host;

        _source = item;
        _sourceOpacity = item.Opacity;
        // Zero opacity keeps the row's layout space, which leaves a blank slot where it was.
        item.Opacity = 0;

        var lift = new DoubleAnimation(SidebarSortable.ActiveScale,
            new Duration(TimeSpan.FromMilliseconds(SidebarSortable.CrossMs)))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        _ghostScale.BeginAnimation(ScaleTransform.ScaleXProperty, lift);
        _ghostScale.BeginAnimation(ScaleTransform.ScaleYProperty, lift);
    }

    /// <summary>拖影的左上角跟到 (x, y)（拖拽宿主坐标）。</summary>
    public static void FollowGhost(double x, double y)
    {
        if (_ghostMove is null) return;
        // Any running animation is stopped first; otherwise it would override the directly set
        // position.
        _ghostMove.BeginAnimation(TranslateTransform.XProperty, null);
        _ghostMove.BeginAnimation(TranslateTransform.YProperty, null);
        _ghostMove.X = x;
        _ghostMove.Y = y;
    }

    /// <summary>
    /// 松手：拖影缩回原大小、飞到 <paramref name="target"/> 的左上角（宿主坐标），到了以后撤掉拖影、
    /// 原行显出来，再调用 <paramref name="done"/>。
    /// </summary>
    public static void FlyGhost(Rect target, Action done)
    {
        // Without a ghost, for example when Pickup skipped an unlaid item, done still runs right
        // away.
        if (_ghost is null || _ghostMove is null || _ghostScale is null)
        {
            done();
            return;
        }
        // Kept locally so the completion handler can tell whether this ghost was replaced or
        // removed in the meantime.
        var move = _ghostMove;
        var duration = new Duration(TimeSpan.FromMilliseconds(SidebarSortable.DropMs));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // 缩回原大小，左上角落到目标格
        var settle = new DoubleAnimation(1, duration) { EasingFunction = ease };
        _ghostScale.BeginAnimation(ScaleTransform.ScaleXProperty, settle);
        _ghostScale.BeginAnimation(ScaleTransform.ScaleYProperty, settle);
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(target.Top, duration) { EasingFunction = ease });
        // X and Y share one duration and easing. Only X's completion ends the flight.
        var fly = new DoubleAnimation(target.Left, duration) { EasingFunction = ease };
        // Guards the completion handler so that done runs at most once from it.
        bool finished = false;
        fly.Completed += (_, _) =>
        {
            if (finished) return;
            finished = true;
            if (ReferenceEquals(_ghostMove, move)) RemoveGhost();  // 期间被 Clear 过就已撤掉
            done();
        };
        move.BeginAnimation(TranslateTransform.XProperty, fly);
    }

    /// <summary>列表上所有行回到原位、拖起的行显出来、拖影撤掉。</summary>
    public static void Clear(ItemsControl list)
    {
        // Only rows with realized containers are reset; items without a container are skipped.
        for (int i = 0; i < list.Items.Count; i++)
        {
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement row) continue;
            // Forgetting the target means the next Shift on this row always applies.
            Targets.Remove(row);
            // A frozen transform cannot be changed, so it is left as it is.
            if (row.RenderTransform is TranslateTransform { IsFrozen: false } move)
            {
                move.BeginAnimation(TranslateTransform.XProperty, null);
                move.BeginAnimation(TranslateTransform.YProperty, null);
                move.X = 0;
                move.Y = 0;
            }
            // The ghost is removed only if its source row belongs to this list.
            if (ReferenceEquals(row, _source)) RemoveGhost();
        }
    }

    /// <summary>行当前的让位位移（含动画中的值）。</summary>
    private static Point CurrentShift(FrameworkElement item)
        => item.RenderTransform is TranslateTransform move ? new Point(move.X, move.Y) : new Point();

    /// <summary>行自己的可动 TranslateTransform；没有就装一个。</summary>
    private static TranslateTransform MoveOf(FrameworkElement item)
    {
        // A frozen transform, or one of another type, is replaced by a new TranslateTransform,
        // which discards the existing RenderTransform.
        if (item.RenderTransform is TranslateTransform { IsFrozen: false } move) return move;
        move = new TranslateTransform();
        item.RenderTransform = move;
        return move;
    }

    private static void RemoveGhost()
    {
        // Restores the source row's opacity and resets every piece of ghost state, so later calls
        // see no ghost.
        if (_ghost is not null) _host?.Children.Remove(_ghost);
        if (_source is not null) _source.Opacity = _sourceOpacity;
        _ghost = null;
        _ghostMove = null;
        _ghostScale = null;
        _host = null;
        _source = null;
        _sourceOpacity = 1;
    }
}
