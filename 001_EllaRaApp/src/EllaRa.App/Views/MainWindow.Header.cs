/*
 * Builds the account section of the user menu as WPF controls and reacts to layout changes in the
 * chat header and transcript. UserMenuItems puts an optional identity header and rule first, then
 * the actions: an update entry, the usage submenu, optional shared spaces and a fixed base list.
 * Clickable entries are told apart by the UserMenuAction in their Tag. The layout handlers reset
 * transcript margins and padding from the chat area's top rows and the call dock. The header pill
 * animates a tint and chevron on hover or focus. BeginHeaderPillShift records the pill's position
 * before a layout change, ApplyHeaderPillShift offsets it back afterwards, and
 * StartHeaderPillSlide eases that offset to zero on rendering frames.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Text.Json;
using WinForms = System.Windows.Forms;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Update;
using EllaRa.Core.Ui;
using EllaRa.Platform.Windows;

namespace EllaRa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>用户菜单里「账户」这一段：用户名头部 + 用量。</summary>
    public static List<Control> UserMenuItems(
        IReadOnlyList<EllaRa.Core.App.UsageRow>? stats = null,
        bool toolsEnabled = false,
        string? userName = null,
        PendingUpdate? pendingUpdate = null,
        string? userDetail = null,
        bool autoPrompt = true,
        bool idleInstall = true,
        bool showsSpaces = false,
        int spaceInvites = 0,
        string? computerAuthStatus = null)
    {
        // The rule below is added only after the identity item, so without a user name the list
        // starts straight with the actions.
        var items = new List<Control>();
        if (!string.IsNullOrWhiteSpace(userName))
        {
            items.Add(AccountIdentityItem(userName, userDetail));
        }

        if (items.Count > 0)
        {
            items.Add(Rule());
        }

        // An explicit computerAuthStatus wins; otherwise toolsEnabled picks the label, e.g. null
        // status with toolsEnabled true shows "已开启".
        items.AddRange(UserMenuActions(
            computerAuthStatus ?? (toolsEnabled ? "已开启" : "已关闭"),
            pendingUpdate,
            stats,
            autoPrompt,
            idleInstall,
            showsSpaces,
            spaceInvites));
        return items;
    }

    /// <summary>
    /// The header is the user name plus an optional detail line. Its ChangePassword tag means
    /// clicking the identity routes to that action.
    /// </summary>
    private static MenuItem AccountIdentityItem(string userName, string? userDetail)
    {
        var identity = new StackPanel();
        identity.Children.Add(new TextBlock
        {
            Text = userName,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (!string.IsNullOrWhiteSpace(userDetail))
        {
            var detail = new TextBlock
            {
                Text = userDetail,
                FontSize = 11.5,
                Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // A resource reference, unlike a copied brush, follows later changes to the MutedText
            // resource.
            detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
            identity.Children.Add(detail);
        }
        var header = new MenuItem { Header = identity, Icon = AccountMonogram(userName), Tag = UserMenuAction.ChangePassword };
        // The null-conditional covers a missing Application. Without the AccountIdentityItem style
        // the header keeps the default MenuItem look.
        var style = System.Windows.Application.Current?.TryFindResource("AccountIdentityItem") as Style;
        if (style is not null)
        {
            header.Style = style;
        }
        return header;
    }

    /// <summary>
    /// A 28×28 disc with the monogram centred on it. The font size is derived from the same 28 so
    /// the letter fits the disc.
    /// </summary>
    private static Grid AccountMonogram(string name)
    {
        var avatar = new Grid { Width = 28, Height = 28 };
        var disc = new System.Windows.Shapes.Ellipse();
        disc.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "UserAvatarFill");
        var letter = new TextBlock
        {
            Text = UserAvatar.Monogram(name),
            FontSize = UserAvatar.FontSizeFor(28),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        letter.SetResourceReference(TextBlock.ForegroundProperty, "UserAvatarText");
        avatar.Children.Add(disc);
        avatar.Children.Add(letter);
        return avatar;
    }

    /// <summary>
    /// Accessors for the attached alert flag. This file sets it on the usage menu, each usage row
    /// and the spaces entry.
    /// </summary>
    public static bool GetMenuValueAlert(System.Windows.DependencyObject element) =>
        (bool)element.GetValue(MenuValueAlertProperty);

    public static void SetMenuValueAlert(System.Windows.DependencyObject element, bool value) =>
        element.SetValue(MenuValueAlertProperty, value);

    private static List<Control> UserMenuActions(
        string computerAuthStatus,
        PendingUpdate? pendingUpdate,
        IReadOnlyList<EllaRa.Core.App.UsageRow>? stats,
        bool autoPrompt,
        bool idleInstall,
        bool showsSpaces = false,
        int spaceInvites = 0)
    {
        var items = new List<Control>();
        // The update entry and its rule appear only for Available or Ready updates. Other kinds,
        // or no pending update, add nothing.
        if (pendingUpdate is not null
            && (pendingUpdate.Kind == PendingUpdateKind.Available
                || pendingUpdate.Kind == PendingUpdateKind.Ready))
        {
            items.Add(new MenuItem
            {
                Header = "发现新版本 " + pendingUpdate.Version,
                InputGestureText = "安装",
                Icon = MenuIcon(CloudDownGlyph),
                Tag = UserMenuAction.InstallUpdate,
            });
            items.Add(Rule());
        }

        items.Add(UsageMenu(stats));
        if (showsSpaces)
        {
            // The invite count shows only when positive, formatted with the invariant culture. The
            // alert flag follows the same condition.
            var spaces = new MenuItem
            {
                Header = "协作空间",
                InputGestureText = spaceInvites > 0
                    ? spaceInvites.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : null,
                Icon = MenuIcon(PeopleGlyph),
                Tag = UserMenuAction.SharedSpaces,
            };
            SetMenuValueAlert(spaces, spaceInvites > 0);
            items.Add(spaces);
        }
        items.AddRange(UserMenuBaseActions(computerAuthStatus));
        return items;
    }

    private static MenuItem UsageMenu(IReadOnlyList<EllaRa.Core.App.UsageRow>? stats)
    {
        // The header text and alert come from the trimmed, ordered rows, not the raw stats, so
        // skipped duplicates never raise an alert.
        var ordered = OrderUsage(stats);
        var menu = new MenuItem
        {
            Header = "用量",
            InputGestureText = EllaRa.Core.App.UsageSummary.MenuAlertText(ordered),
            Icon = MenuIcon(DriveGlyph),
        };
        SetMenuValueAlert(menu, EllaRa.Core.App.UsageSummary.MenuAlert(ordered));
        foreach (var row in ordered)
        {
            var item = new MenuItem
            {
                Header = EllaRa.Core.App.UsageSummary.ShortLabel(row),
                InputGestureText = row.Value,
                StaysOpenOnClick = true,
                Icon = MenuIcon(row.Icon switch
                {
                    EllaRa.Core.App.UsageIcon.People => PeopleGlyph,
                    EllaRa.Core.App.UsageIcon.Drive => DriveGlyph,
                    EllaRa.Core.App.UsageIcon.Dollar => DollarGlyph,
                    _ => InfinityGlyph,
                }),
            };
            SetMenuValueAlert(item, row.IsNearLimit || row.IsFull);
            menu.Items.Add(item);
        }
        // The details entry is always added. With null or empty stats the submenu holds only
        // "用量详情…" and no separator.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(new MenuItem { Header = "用量详情…", Tag = UserMenuAction.Usage });
        return menu;
    }

    // 每类只取第一行，按固定顺序排：席位、盘、其余。
    private static IReadOnlyList<EllaRa.Core.App.UsageRow> OrderUsage(IReadOnlyList<EllaRa.Core.App.UsageRow>? stats)
    {
        // Null and empty input both give an empty array, which UsageMenu then renders as the
        // details entry alone.
        if (stats is null || stats.Count == 0)
        {
            return Array.Empty<EllaRa.Core.App.UsageRow>();
        }
        EllaRa.Core.App.UsageRow? seat = null, drive = null, credits = null;
        foreach (var row in stats)
        {
            switch (row.Icon)
            {
                // The "is null" guards keep the first row of each kind; later rows of a taken kind
                // match no case and are dropped. Example: [Drive A, People B, Dollar C, People D,
                // other E] gives [B, A, C]. E is dropped because the third slot takes any
                // non-People, non-Drive icon and C filled it first.
                case EllaRa.Core.App.UsageIcon.People when seat is null: seat = row; break;
                case EllaRa.Core.App.UsageIcon.Drive when drive is null: drive = row; break;
                case not (EllaRa.Core.App.UsageIcon.People or EllaRa.Core.App.UsageIcon.Drive) when credits is null: credits = row; break;
            }
        }
        // The result is in fixed seat, drive, credits order, with empty slots removed, so it holds
        // zero to three rows.
        return new EllaRa.Core.App.UsageRow?[] { seat, drive, credits }.Where(row => row is not null).Cast<EllaRa.Core.App.UsageRow>().ToArray();
    }

    private static List<Control> UserMenuBaseActions(string computerAuthStatus)
    {
        // The support submenu has no tag of its own; only its three children carry actions.
        var support = new MenuItem { Header = "支持", Icon = MenuIcon(HelpGlyph) };
        support.Items.Add(new MenuItem { Header = "帮助中心", Tag = UserMenuAction.Help });
        support.Items.Add(new MenuItem { Header = "发送反馈", Tag = UserMenuAction.Feedback });
        support.Items.Add(new MenuItem { Header = "关于", Tag = UserMenuAction.About });

        // The base actions are the same for every user and state; only the computer-authorization
        // status text varies.
        return new List<Control>
        {
            new MenuItem
            {
                Header = "电脑授权",
                InputGestureText = computerAuthStatus,
                ToolTip = "打开设置的电脑页：开关和能改哪些位置都在那里",
                Icon = MenuIcon(LockOpenGlyph),
                Tag = UserMenuAction.LocalTools,
            },
            new MenuItem
            {
                Header = PlatformEntryTitle,
                ToolTip = "用浏览器打开用户中心，不用再登录",
                Icon = MenuIcon(GlobeGlyph),
                Tag = UserMenuAction.Platform,
            },
            Rule(),
            support,
            new MenuItem { Header = "设置", Icon = MenuIcon(GearGlyph), Tag = UserMenuAction.Settings },
            Rule(),
            new MenuItem { Header = "退出登录", Icon = MenuIcon(SignOutGlyph), Tag = UserMenuAction.SignOut },
        };
    }

    /// <summary>用浏览器打开用户中心；解析地址失败时退回默认入口。</summary>
    private async Task OpenPlatformAsync()
    {
        Uri url;
        try
        {
            // ResolvePlatformUrl is optional. When it is null, or when it throws, the dashboard
            // URL is used. Only the exception type name is logged.
            url = ResolvePlatformUrl is not null
                ? await ResolvePlatformUrl()
                : EllaRaApi.Dashboard;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("platform-entry", "resolve failed: " + ex.GetType().Name);
            url = EllaRaApi.Dashboard;
        }

        // 测试只换目标、不真开，直接消耗这次哨兵
        if (TestSkipBrowserOnce)
        {
            // The flag is cleared after URL resolution, so a test still runs the resolve path once
            // before the browser step is skipped.
            TestSkipBrowserOnce = false;
            return;
        }
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser. Start failures
            // are only logged and not shown to the user.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("platform-entry", "open failed: " + ex.GetType().Name);
        }
    }

    /// <summary>测试哨兵：为真时这一次 OpenPlatformAsync 只解析目标，随即清零。</summary>
    internal static bool TestSkipBrowserOnce { get; set; }

    /// <summary>
    /// Uses the theme's menu separator style so rules match the menu's own separators.
    /// </summary>
    private static Separator Rule() => new()
    { Style = System.Windows.Application.Current.TryFindResource(MenuItem.SeparatorStyleKey) as Style };

    /// <summary>
    /// The stroke brush is read from the MutedText resource once, when the icon is created, not
    /// kept as a live reference. Stretch.None draws the glyph at its own coordinates inside the
    /// 16×16 box.
    /// </summary>
    private static System.Windows.Shapes.Path MenuIcon(string data) => new()
    {
        Data = Geometry.Parse(data),
        Stroke = System.Windows.Application.Current.Resources["MutedText"] as Brush,
        StrokeThickness = 1.3,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Width = 16,
        Height = 16,
        Stretch = Stretch.None,
    };

    /// <summary>
    /// 按聊天区前两行的实际高度和通话托架的位置，调整对话列表的上边距、
    /// 滚动区的上内边距和列表内容的上边距。
    /// </summary>
    private void OnChatAreaLayoutUpdated(object? sender, EventArgs e)
    {
        // The combined height of the first two chat rows. Anything over half a pixel counts as
        // those rows taking space.
        var missing = ChatArea.RowDefinitions[0].ActualHeight
            + ChatArea.RowDefinitions[1].ActualHeight;
        var spaceLooksAlive = missing > 0.5;
        // When the call dock is visible, this is its bottom edge in chat-area coordinates, minus
        // the two rows, plus 8, rounded up. Example: dock bottom 120 and rows 100 give ceil(28) =
        // 28.
        var weldedWave = CallDock.Visibility == Visibility.Visible && CallDock.ActualHeight > 0.5
            ? Math.Ceiling(CallDock.TranslatePoint(
                new System.Windows.Point(0, CallDock.ActualHeight), ChatArea).Y - missing + 8)
            : 0;
        var hasWave = weldedWave > 0.5;
        // Lift applies only when neither the rows nor the dock take space. The list margin becomes
        // −52, and the presenter gap below adds 52 back on top of TranscriptTopPadding, so the net
        // offset is TranscriptTopPadding.
        var lift = spaceLooksAlive || hasWave ? 0 : 52d;
        var dockPad = hasWave ? weldedWave : -lift;
        // Differences under half a pixel are ignored so repeated layout passes don't keep
        // reassigning the margin.
        if (Math.Abs(TranscriptList.Margin.Top - dockPad) > 0.5)
        {
            // 改边距前已贴底的，改完再滚回尾部，免得最底下一行被推出视口。
            var docked = Transcript is { } dt
                && dt.VerticalOffset >= dt.ScrollableHeight - 2;
            TranscriptList.Margin = new Thickness(0, dockPad, 0, 0);
            if (docked)
            {
                // Loaded priority defers the scroll until after the new margin has been laid out,
                // so ScrollToEnd sees the final extent.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Transcript?.ScrollToEnd());
            }
        }

        // The margin above is updated even without a transcript; padding and presenter need it.
        if (Transcript is not { } transcript)
        {
            return;
        }
        var top = spaceLooksAlive ? TranscriptTopPadding : 0d;
        if (Math.Abs(transcript.Padding.Top - top) > 0.5)
        {
            transcript.Padding = new Thickness(
                transcript.Padding.Left,
                top,
                transcript.Padding.Right,
                transcript.Padding.Bottom);
        }
        // The presenter is found by template name. Before the template is applied the lookup fails
        // and its margin is left alone.
        if (TranscriptList.Template.FindName("TranscriptPresenter", TranscriptList) is ItemsPresenter presenter)
        {
            var gap = spaceLooksAlive || hasWave ? 0
                : TranscriptTopPadding + lift;
            if (Math.Abs(presenter.Margin.Top - gap) > 0.5)
            {
                presenter.Margin = new Thickness(0, gap, 0, 0);
            }
        }
    }

    /// <summary>头部窄于 600 时标题改用紧凑的最大高度。</summary>
    private void OnChatHeaderSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The compact state switches below a header width of 600. MaxHeight is recomputed only
        // when that state flips, but the title is refitted on every resize.
        var compact = e.NewSize.Width < 600;
        if (compact != _compactHeader)
        {
            _compactHeader = compact;
            HeaderTitle.MaxHeight = HeaderTitleLayout.MaxHeight(compact);
        }
        FitHeaderTitle();
    }

    private void OnHeaderPartSizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitHeaderTitle();
    }

    private void OnHeaderPillHoverChanged(object sender, System.Windows.Input.MouseEventArgs e)
    {
        UpdateHeaderPillReveal();
    }

    private void OnHeaderPillFocusChanged(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        UpdateHeaderPillReveal();
    }

    /// <summary>只在文字确实被截断时才显示提示。</summary>
    private void OnHeaderTextTipOpening(object? sender, ToolTipEventArgs e)
    {
        if (sender is TextBlock tb && !IsTextTrimmed(tb))
        {
            // Marking the event handled cancels the tooltip, so text that fits shows no tip.
            e.Handled = true;
        }
    }

    /// <summary>连同尾部空白的实际排版宽度超出可用宽度才算被截断。</summary>
    private static bool IsTextTrimmed(TextBlock text)
    {
        if (string.IsNullOrEmpty(text.Text) || text.ActualWidth <= 0)
        {
            return false;
        }
        // The text is measured with the block's own typeface, size, culture and DPI. Half a pixel
        // of slack absorbs rounding.
        var laid = new FormattedText(
            text.Text,
            CultureInfo.CurrentUICulture,
            text.FlowDirection,
            new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch),
            text.FontSize,
            text.Foreground,
            VisualTreeHelper.GetDpi(text).PixelsPerDip);
        return laid.WidthIncludingTrailingWhitespace > text.ActualWidth + 0.5;
    }

    /// <summary>键盘：Enter 或空格切换检查器。</summary>
    private void OnHeaderPillKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The key toggles the inspector only in an agent conversation whose command can run;
        // otherwise the event is left unhandled for other handlers.
        if (e.Key is Key.Enter or Key.Space
            && DataContext is MainViewModel vm
            && vm.IsAgentConversation
            && vm.ToggleInspectorCommand.CanExecute(null))
        {
            vm.ToggleInspectorCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>自动化回归：用程序覆盖悬停态，代替无法合成的鼠标悬停。</summary>
    public void PreviewHeaderPillHover(bool hovered)
    {
        // A null override means the real mouse-over and keyboard-focus state is used.
        _previewPillHover = hovered;
        UpdateHeaderPillReveal();
    }

    private void UpdateHeaderPillReveal()
    {
        var vm = DataContext as MainViewModel;
        var agent = vm is not null && vm.IsAgentConversation;
        var hovered = _previewPillHover ?? (HeaderPill.IsMouseOver || HeaderPill.IsKeyboardFocusWithin);
        // The chevron hides while the inspector is shown, but the tint still follows hover.
        var showChevron = agent && !vm!.ShowsInspector && hovered;
        var showTint = agent && hovered;
        // Each call starts To-only animations, so they run from the current animated value and a
        // quick hover change reverses smoothly.
        HeaderPillTint.BeginAnimation(OpacityProperty,
            new DoubleAnimation(showTint ? 1 : 0, HeaderTintDuration));
        HeaderPillChevron.BeginAnimation(WidthProperty,
            new DoubleAnimation(showChevron ? HeaderChevronOpenWidth : 0, HeaderChevronDuration)
            {
                EasingFunction = HeaderChevronEase,
            });
        HeaderPillChevron.BeginAnimation(OpacityProperty,
            new DoubleAnimation(showChevron ? 1 : 0, HeaderChevronDuration)
            {
                EasingFunction = HeaderChevronEase,
            });
        // The 4 px left gap opens together with the chevron so the closed pill has no empty space.
        HeaderPillChevron.BeginAnimation(MarginProperty,
            new ThicknessAnimation(new Thickness(showChevron ? 4 : 0, 0, 0, 0), HeaderChevronDuration)
            {
                EasingFunction = HeaderChevronEase,
            });
    }

    /// <summary>
    /// 换排版前记下头部的屏幕位置，排版后把 X 补偿回原处，再平移补间回零。
    /// </summary>
    private void BeginHeaderPillShift()
    {
        // 不可见时跳过，已经在记录中也跳过。
        if (!HeaderPill.IsVisible || _headerPillBeforeLayout.HasValue)
        {
            return;
        }
        // Unhooking the frame handler freezes HeaderPillShift.X where it is. The recorded point is
        // then the pill's current on-screen position, including that offset.
        if (_pillSliding)
        {
            _pillSliding = false;
            CompositionTarget.Rendering -= OnHeaderPillSlideFrame;
        }
        _headerPillBeforeLayout = HeaderPill.TranslatePoint(
            new System.Windows.Point(0, 0), this);
        // A LayoutUpdated hook catches the new layout. The Loaded-priority final call ends the
        // recording even if no layout change moves the pill.
        HeaderPill.LayoutUpdated += OnHeaderPillLaidOut;
        // 兜底收尾：即使没有发生排版，也要结束这次记录。
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ApplyHeaderPillShift(final: true));
    }

    private void OnHeaderPillLaidOut(object? sender, EventArgs e) => ApplyHeaderPillShift(final: false);

    private void ApplyHeaderPillShift(bool final)
    {
        if (_headerPillBeforeLayout is not { } before)
        {
            return;
        }
        // 头部不可见时，记下的位置当场作废。
        if (!HeaderPill.IsVisible)
        {
            final = true;
        }
        var shift = HeaderPillShift.X;
        // currentX is the laid-out position without the shift transform, and delta is how far
        // layout moved the pill. Example: before 300 and laid out at 260 give delta 40, so the
        // slide starts at X = 40 and the pill seems not to jump.
        var currentX = HeaderPill.TranslatePoint(new System.Windows.Point(0, 0), this).X - shift;
        var delta = before.X - currentX;
        // When delta equals the current offset, layout hasn't moved the pill yet, so it keeps
        // waiting unless this is the final call.
        if (Math.Abs(delta - shift) < 0.5 && !final)
        {
            return;
        }
        // Unhooking and clearing the record makes later layout passes and the fallback call return
        // early.
        HeaderPill.LayoutUpdated -= OnHeaderPillLaidOut;
        _headerPillBeforeLayout = null;
        // 不可见时不补偿，直接停在目标位置。
        if (!HeaderPill.IsVisible)
        {
            StartHeaderPillSlide(0);
            return;
        }
        StartHeaderPillSlide(Math.Abs(delta) < 0.5 ? 0 : delta);
    }

    /// <summary>从 from 开始把头部平移补间回零；不足半像素时直接归零。</summary>
    private void StartHeaderPillSlide(double from)
    {
        // Resetting elapsed time and the last-frame marker restarts the slide timing from this
        // offset.
        HeaderPillShift.X = from;
        _pillSlideFrom = from;
        _pillSlideElapsed = 0;
        _pillSlideLastFrame = null;
        if (Math.Abs(from) < 0.5)
        {
            HeaderPillShift.X = 0;
            if (_pillSliding)
            {
                _pillSliding = false;
                CompositionTarget.Rendering -= OnHeaderPillSlideFrame;
            }
            return;
        }
        // The _pillSliding flag keeps the rendering handler from being subscribed twice.
        if (!_pillSliding)
        {
            _pillSliding = true;
            CompositionTarget.Rendering += OnHeaderPillSlideFrame;
        }
    }

    private void OnInspectorVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the transition to visible animates; hiding is left alone here.
        if (e.NewValue is not true)
        {
            return;
        }
        // 检查器出现时先清掉残留的幽灵，再从右侧滑入并淡入。
        InspectorGhostHost.Children.Clear();
        // The panel slides 24 px in from the right over 260 ms. The 180 ms fade-in finishes before
        // the slide does.
        InspectorTranslate.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(24, 0, new Duration(TimeSpan.FromMilliseconds(260)))
            {
                EasingFunction = HeaderShiftEase,
            });
        InspectorPanel.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180))));
    }
}
