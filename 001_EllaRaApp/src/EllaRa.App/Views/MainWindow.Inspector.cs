using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using EllaRa.App.ViewModels;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;
using EllaRa.Platform.Windows;

namespace EllaRa.App.Views;

public partial class MainWindow : Window
{
    private async Task OpenChangePassword()
    {
        // A missing ChangePassword means there is no usable session, so the dialog is never
        // opened.
        if (ChangePassword is null)
        {
            MessageDialog.Notify(this, "修改密码", "登录已失效，请重新登录");
            return;
        }
        var panel = new ChangePasswordWindow(ChangePassword);
        await ShowDialogPanelAsync(panel);
        var outcome = panel.Outcome;
        // A null Outcome means the panel closed without a result, and there is nothing to report.
        if (outcome is null)
        {
            return;
        }
        // Only Changed and Unauthorized produce feedback here. Any other kind returns silently.
        if (outcome.Kind == PasswordChangeKind.Changed)
        {
            MessageDialog.Notify(this, "密码已修改", outcome.Message);
        }
        else if (outcome.Kind == PasswordChangeKind.Unauthorized)
        {
            MessageDialog.Notify(this, "修改密码", outcome.Message);
            // An unauthorized reply ends the session once the notice has been raised.
            _model.RaiseSignOut("改密后需要重新登录");
        }
    }

    /// The inspector drawer dismisses by sliding out to the right while fading —
    /// an animation WPF won't play on its own when the panel is simply collapsed.
    /// The live panel is rendered into a bitmap snapshot, and that image is what animates out.
    private void FadeOutInspector()
    {
        // A hidden or sub-pixel panel has nothing worth snapshotting. RenderTargetBitmap also
        // rejects a zero pixel size.
        if (!InspectorPanel.IsVisible || InspectorPanel.ActualWidth < 1 || InspectorPanel.ActualHeight < 1)
        {
            return;
        }
        var width = InspectorPanel.ActualWidth;
        var height = InspectorPanel.ActualHeight;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The panel is painted through a VisualBrush at the origin, so the bitmap gets its content
        // without its offset inside the parent.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var brush = new VisualBrush(InspectorPanel)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            };
            context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }
        // Pixel size follows DPI, so 360×600 DIP at 150% becomes 540×900 pixels. Passing the
        // matching pixels-per-inch keeps the image at 360×600 DIP.
        var snapshot = new RenderTargetBitmap(
            (int)Math.Ceiling(width * dpi.DpiScaleX),
            (int)Math.Ceiling(height * dpi.DpiScaleY),
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        snapshot.Render(visual);
        snapshot.Freeze();
        // The ghost is positioned in the host's coordinates so it lands exactly over the live
        // panel.
        var offset = InspectorPanel.TranslatePoint(new Point(0, 0), InspectorGhostHost);
        var shift = new TranslateTransform();
        var ghost = new Image
        {
            Source = snapshot,
            Width = width,
            Height = height,
            RenderTransform = shift,
        };
        Canvas.SetLeft(ghost, offset.X);
        Canvas.SetTop(ghost, offset.Y);
        // This drops any ghost still fading from an earlier dismissal, so two never stack.
        InspectorGhostHost.Children.Clear();
        InspectorGhostHost.Children.Add(ghost);
        var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(200)));
        // The fade is 200 ms and the slide 240 ms. The ghost is removed at the fade's end, so the
        // last 40 ms of the 24 DIP slide would be invisible anyway.
        fade.Completed += (_, _) => InspectorGhostHost.Children.Remove(ghost);
        shift.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(0, 24, new Duration(TimeSpan.FromMilliseconds(240))) { EasingFunction = HeaderShiftEase });
        ghost.BeginAnimation(OpacityProperty, fade);
    }

    /// Tracks the window's size-move loop so live drags keep instant frames
    /// and only discrete resizes glide.
    private nint TrackLiveResize(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The hook only observes. It returns 0 and leaves handled false, so every message still
        // reaches default processing.
        if (msg == WmEnterSizeMove)
        {
            _liveResizing = true;
        }
        else if (msg == WmExitSizeMove)
        {
            _liveResizing = false;
        }
        return 0;
    }

    /// The title's width step becomes a glide between the steps instead of a snap,
    /// unless the window is being live-resized, the title is hidden, the step is small
    /// or client-area animation is turned off.
    private void SetHeaderTitleWidth(double width)
    {
        // A target change of half a pixel or less is ignored, so layout jitter never restarts a
        // running glide.
        if (!double.IsNaN(_headerTitleTarget) && Math.Abs(_headerTitleTarget - width) <= 0.5)
        {
            return;
        }
        _headerTitleTarget = width;
        var from = HeaderTitle.MaxWidth;
        // An infinite or NaN MaxWidth means no width has been applied yet, so there is nothing to
        // glide from. Steps under 24 DIP also snap.
        if (_liveResizing || !HeaderTitle.IsVisible
            || double.IsInfinity(from) || double.IsNaN(from) || Math.Abs(from - width) < 24
            || !SystemParameters.ClientAreaAnimation)
        {
            // The running glide is stopped first, so it cannot overwrite the snapped width on its
            // next frame.
            StopHeaderTitleWidth();
            HeaderTitle.MaxWidth = width;
            return;
        }
        StartHeaderTitleWidth(from, width);
    }

    private void StopHeaderTitleWidth()
    {
        if (!_titleWidthAnimating)
        {
            return;
        }
        _titleWidthAnimating = false;
        CompositionTarget.Rendering -= OnHeaderTitleWidthFrame;
    }

    private void StartHeaderTitleWidth(double from, double to)
    {
        _titleWidthFrom = from;
        _titleWidthTo = to;
        _titleWidthElapsed = 0;
        _titleWidthLastFrame = null;
        // A retarget restarts from the current width with elapsed time reset. The frame handler is
        // attached only once.
        HeaderTitle.MaxWidth = from;
        if (!_titleWidthAnimating)
        {
            _titleWidthAnimating = true;
            // The per-frame handler stays attached until StopHeaderTitleWidth removes it. The flag
            // prevents a double subscription.
            CompositionTarget.Rendering += OnHeaderTitleWidthFrame;
        }
    }

    /// Centers the title pill over the conversation column (which ends at the docked
    /// inspector on the right), keeping clear of the header's right-hand controls, and
    /// places it where <see cref="HeaderTitleLayout.PlaceIsland"/> says.
    /// Whatever room remains for the pill becomes its MaxWidth, and the title gets the
    /// name width that fits into it.
    private void FitHeaderTitle()
    {
        var rightWidth = HeaderRight.ActualWidth + HeaderRight.Margin.Left + HeaderRight.Margin.Right;
        var contentLeft = ChatHeader.ActualWidth;
        var padding = ChatHeader.Parent is Border b ? b.Padding.Left : 0;
        var inspectorWidth = _model.ShowsInspector ? InspectorPanel.Width : 0;
        var naturalCenter = HeaderTitleLayout.ChatCenter(contentLeft, padding, inspectorWidth);
        var modelWidth = Math.Max(HeaderNameRow.ActualWidth,
            HeaderModelTag.IsVisible ? HeaderModelTag.ActualWidth + HeaderModelTag.Margin.Left + HeaderModelTag.Margin.Right : 0);
        // titleInset is the part of the pill the title text does not get. minRoom asks for that
        // inset plus at least 100 DIP for the name.
        var titleInset = HeaderPill.ActualWidth - modelWidth + (HeaderNameRow.ActualWidth - HeaderTitle.ActualWidth)
            - HeaderPillChevron.ActualWidth - HeaderPillChevron.Margin.Left + HeaderChevronOpenWidth + 4;
        var (shift, ownRoom) = HeaderTitleLayout.PlaceIsland(contentLeft, naturalCenter, 0, rightWidth, gap: 6,
            minRoom: Math.Max(0, titleInset) + 100);
        // A left margin m on the centered pill moves its center by m/2, a right margin by −m/2,
        // so the shift is applied as twice its value on one side.
        var pillMargin = shift * 2 >= contentLeft
            ? new Thickness(shift * 2 - contentLeft, 0, 0, 0)
            : new Thickness(0, 0, contentLeft - 2 * shift, 0);
        // Margin is reassigned only when it moves by more than half a pixel. Every assignment
        // invalidates layout and would run this fit again.
        if (Math.Abs(HeaderPill.Margin.Left - pillMargin.Left) > 0.5
            || Math.Abs(HeaderPill.Margin.Right - pillMargin.Right) > 0.5)
        {
            HeaderPill.Margin = pillMargin;
        }
        if (Math.Abs(HeaderPill.MaxWidth - ownRoom) > 0.5 || double.IsPositiveInfinity(HeaderPill.MaxWidth))
        {
            HeaderPill.MaxWidth = ownRoom;
        }
        SetHeaderTitleWidth(HeaderTitleLayout.NameWidthInRoom(ownRoom, titleInset, _compactHeader));
    }

    private void OnModelPill(object sender, RoutedEventArgs e)
    {
        if (sender is not Button pill)
        {
            return;
        }
        // The menu is rebuilt on every click, so it always reflects the current groups, notice and
        // connection state.
        var menu = new ContextMenu
        {
            PlacementTarget = pill,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            VerticalOffset = 0,
        };
        var groups = _model.ModelGroups;
        var notice = _model.ModelMenuNotice;
        if (notice is not null)
        {
            var state = new MenuItem { Header = notice, IsEnabled = false };
            menu.Items.Add(state);
            // Retry is the one notice the user can act on.
            if (notice == "尚未取得模型列表，点击重试。")
            {
                state.IsEnabled = true;
                state.Click += (_, _) => _model.RefreshModelOptionsAsync(null);
            }
        }
        else if (groups.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "正在获取可用模型…", IsEnabled = false });
        }
        // With no models known yet, opening the menu asks the backend for them.
        if (groups.Count == 0 && _model.IsConnected && _model.TakesModelControl)
        {
            _model.RefreshModelOptionsAsync(null);
        }
        var canSwitch = _model.CanPickModel && _model.IsConnected;
        foreach (var group in groups)
        {
            // A separator goes before every group except when the menu is still empty. The first
            // group after a notice is therefore separated too.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new Separator());
            }
            // Provider shown as an inert caption line above its models.
            menu.Items.Add(new MenuItem
            {
                Header = group.Provider,
                IsEnabled = false,
                FontSize = 11.5,
                Padding = new Thickness(10, 4, 10, 3),
            });
            foreach (var item in group.Items)
            {
                var row = new MenuItem
                {
                    Header = item.Label,
                    IsChecked = item.Current,
                    IsEnabled = !item.Current && canSwitch,
                    ToolTip = item.Ref,
                };
                var chosen = item;
                row.Click += (_, _) => _model.SelectModel(chosen);
                menu.Items.Add(row);
            }
        }
        menu.IsOpen = true;
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        if (!MessageDialog.Confirm(this, EllaRa.Core.App.SignOutCopy.Title, EllaRa.Core.App.SignOutCopy.Body,
                EllaRa.Core.App.SignOutCopy.Confirm, EllaRa.Core.App.SignOutCopy.Cancel, danger: true))
        {
            return;
        }
        _model.RaiseSignOut("用户主动退出");
    }
}
