/*
 * Builds the whole shared-space management console in code behind one dialog, switching between
 * stacked pages (list, detail, create, add, lookup, confirm) by toggling their Visibility rather
 * than opening new windows. Data comes from the MainViewModel: the space lists, invites and agents
 * are read to build cards and rows, and every change goes through its async methods, whose false
 * result makes the page show the model's Warning. The open space in _open, the list tab, the
 * search filter and the last looked-up account are shared across handlers, so detail, add, invite
 * and confirm actions act on whatever _open holds at the time. The model's refresh hook redraws
 * whichever page is showing when spaces change elsewhere.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace EllaRa.App.Views;

/// 协作空间不是设置项，也不该挤在通知页里。它是一个独立管理台：
/// 先让人看见「我和谁一起工作」，再用普通按钮完成创建、邀请和移出。
public partial class SharedSpacesWindow : DialogPanel
{
    /// <summary>
    /// Source of every list and the target of every create, update, invite, leave and delete call;
    /// also the DataContext for XAML bindings.
    /// </summary>
    private readonly MainViewModel _model;
    /// <summary>
    /// The space shown on the detail page and the target of detail-page actions; null means no
    /// space is open, and most detail handlers return early then.
    /// </summary>
    private SharedSpace? _open;
    /// <summary>
    /// Deferred action for the confirm page, set by dissolve or leave and taken exactly once by
    /// OnConfirmYes or dropped by OnConfirmNo.
    /// </summary>
    private Action? _confirm;
    /// <summary>
    /// Which list section is visible; FillList and ApplyListTab read it, so set it before calling
    /// them.
    /// </summary>
    private ListTab _listTab;
    /// <summary>
    /// Account id from the last successful lookup; while empty, both invite-send handlers return
    /// without sending.
    /// </summary>
    private string _lookupUserId = "";
    /// <summary>
    /// Display name used in the "invite sent" notice after a send succeeds.
    /// </summary>
    private string _lookupUserName = "";
    /// <summary>
    /// Trimmed search text; empty means FilterSpaces returns every space unchanged.
    /// </summary>
    private string _spaceFilter = "";

    // 头像色板：底色 RGB + 字色 RGB
    private static readonly (byte, byte, byte, byte, byte, byte)[] Marks =
    [
        (219, 234, 254, 29, 78, 216),
        (243, 230, 212, 154, 91, 42),
        (227, 240, 230, 31, 107, 58),
        (248, 228, 228, 155, 58, 58),
        (237, 228, 245, 91, 58, 140)
    ];

    /// <summary>
    /// Takes the shared view model rather than creating one, so counts and lists reflect the same
    /// state as the rest of the app.
    /// </summary>
    public SharedSpacesWindow(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        // 窗口关闭即注销，不然模型的事件会一直拽着这张整页。
        _model.SpacesChangedRefreshHook += OnSpaces;
        Closed += (_, _) => _model.SpacesChangedRefreshHook -= OnSpaces;
        // Always starts on the "mine" tab with the list page visible and every other page
        // collapsed.
        ShowList(ListTab.Mine);
    }

    // 另一端改了这间空间（邀请、成员变化），正开着看的页面跟着刷新。空间被解散
    // 了，就退回列表；还在就按新的名单重画。
    private void OnSpaces()
    {
        // Only the visible page is redrawn; if the create, add, lookup or confirm page is showing,
        // this refresh does nothing.
        if (ListPage.Visibility == Visibility.Visible)
        {
            FillList();
            return;
        }
        if (DetailPage.Visibility == Visibility.Visible && _open is not null)
        {
            // Re-resolves the open space by Id from the fresh lists, so the detail page shows the
            // updated object instead of the stale one; owned spaces are searched before joined
            // ones.
            _open = _model.OwnedSpaces.Concat(_model.JoinedSpaces).FirstOrDefault(space => space.Id == _open.Id);
            // ShowList() without an argument resets the tab to Mine when the open space has
            // disappeared.
            if (_open is null) { ShowList(); }
            else { FillDetail(); }
        }
    }

    // MARK: - 列表页：体量小就铺开。名下本来就没几个。

    private enum ListTab { Mine, Joined, Invites, Others }

    /// <summary>
    /// Resets the header and list chrome, hides all five other pages, then rebuilds the list; the
    /// default argument means callers that pass nothing land on the Mine tab.
    /// </summary>
    private void ShowList(ListTab tab = ListTab.Mine)
    {
        _listTab = tab;
        Heading.Text = "协作空间";
        Subheading.Text = "把你的 Agent 组织到共享工作区，一起查看和交付文件。";
        Back.Visibility = Visibility.Collapsed;
        SetListChrome(true);
        ListPage.Visibility = Visibility.Visible;
        DetailPage.Visibility = Visibility.Collapsed;
        CreatePage.Visibility = Visibility.Collapsed;
        AddPage.Visibility = Visibility.Collapsed;
        LookupPage.Visibility = Visibility.Collapsed;
        ConfirmPage.Visibility = Visibility.Collapsed;
        FillList();
    }

    /// <summary>
    /// Rebuilds every section (owned, joined, invites, invite-space picker, known accounts) on each
    /// call, then shows only the selected tab; tab switches therefore also refresh data.
    /// </summary>
    private void FillList()
    {
        // Cards use the filtered lists, so empty placeholders appear when the search matches
        // nothing even if spaces exist.
        var mine = FilterSpaces(_model.OwnedSpaces);
        var joined = FilterSpaces(_model.JoinedSpaces);
        FillCards(OwnedList, mine);
        OwnedEmpty.Visibility = mine.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FillCards(JoinedList, joined);
        JoinedEmpty.Visibility = joined.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FillInvites();
        FillInviteSpaces();
        FillKnownAccounts();

        // The summary counts deliberately use the unfiltered lists, so they do not change while
        // typing in the search box.
        var all = _model.OwnedSpaces.Concat(_model.JoinedSpaces).ToArray();
        SpaceCountText.Text = $"{all.Length} 个空间";
        // Members are counted by distinct AgentId with ordinal comparison: spaces with agents {a,
        // b} and {b, c} give "3 位成员", since b is counted once.
        MemberCountText.Text = $"{all.SelectMany(space => space.Members).Select(member => member.AgentId).Distinct(StringComparer.Ordinal).Count()} 位成员";
        InviteCountText.Text = $"{_model.SpaceInvites.Count} 条待处理";
        InviteTabBadgeText.Text = _model.SpaceInvites.Count.ToString();
        InviteTabBadge.Visibility = _model.SpaceInvites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyListTab();
    }

    /// 名下空间不多，按名称、用途和成员名过滤一下就够了。
    private IReadOnlyList<SharedSpace> FilterSpaces(IEnumerable<SharedSpace> spaces)
    {
        // Matches case-insensitively against name, purpose or any member name; a single hit on any
        // of them keeps the space.
        var value = _spaceFilter;
        // ToArray snapshots the sequence so callers can read Count without re-enumerating the
        // model's collection.
        if (value.Length == 0) { return spaces.ToArray(); }
        return spaces.Where(space => space.Name.Contains(value, StringComparison.OrdinalIgnoreCase)
            || space.Purpose.Contains(value, StringComparison.OrdinalIgnoreCase)
            || space.Members.Any(member => member.Name.Contains(value, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    // 只显示当前页签对应的一段，其余页签不拉进滚动区。
    private void ApplyListTab()
    {
        // Exactly one of the four sections is visible for any tab value; the tab buttons are
        // restyled in the same pass so the highlight always matches.
        OwnedSection.Visibility = _listTab == ListTab.Mine ? Visibility.Visible : Visibility.Collapsed;
        JoinedSection.Visibility = _listTab == ListTab.Joined ? Visibility.Visible : Visibility.Collapsed;
        InviteSection.Visibility = _listTab == ListTab.Invites ? Visibility.Visible : Visibility.Collapsed;
        OthersSection.Visibility = _listTab == ListTab.Others ? Visibility.Visible : Visibility.Collapsed;
        SetTabState(TabMine, _listTab == ListTab.Mine);
        SetTabState(TabJoined, _listTab == ListTab.Joined);
        SetTabState(TabInvites, _listTab == ListTab.Invites);
        SetTabState(TabOthers, _listTab == ListTab.Others);
    }

    /// <summary>
    /// The selected tab gets the panel background, primary text, semibold weight and a small
    /// shadow; the rest drop back to transparent and muted with no effect.
    /// </summary>
    private void SetTabState(Button tab, bool selected)
    {
        tab.Background = selected ? Brush("PanelBackground") : Brushes.Transparent;
        tab.BorderBrush = Brushes.Transparent;
        tab.Foreground = selected ? Brush("PrimaryText") : Brush("MutedText");
        tab.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium;
        tab.Effect = selected ? Lift(10, 1, 0.08) : null;
    }

    /// <summary>
    /// Each tab handler sets the tab and calls FillList, which both rebuilds the data and applies
    /// the tab.
    /// </summary>
    private void OnTabMine(object sender, RoutedEventArgs e) { _listTab = ListTab.Mine; FillList(); }
    private void OnTabJoined(object sender, RoutedEventArgs e) { _listTab = ListTab.Joined; FillList(); }
    private void OnTabInvites(object sender, RoutedEventArgs e) { _listTab = ListTab.Invites; FillList(); }
    private void OnTabOthers(object sender, RoutedEventArgs e) { _listTab = ListTab.Others; FillList(); }

    /// <summary>
    /// Stores the trimmed filter even when the list is hidden, so the next FillList still applies
    /// it.
    /// </summary>
    private void OnSpaceSearchChanged(object sender, TextChangedEventArgs e)
    {
        _spaceFilter = SpaceSearch.Text.Trim();
        // SearchHint is null-checked because this handler can run before that element has been
        // created, when the field is still unset.
        if (SearchHint is not null) { SearchHint.Visibility = _spaceFilter.Length == 0 ? Visibility.Visible : Visibility.Collapsed; }
        // Only redraws while the list page is showing; other pages are left untouched.
        if (ListPage.Visibility == Visibility.Visible) { FillList(); }
    }

    // 列表自己不滚：卡片放进页面的 ScrollViewer 里，和邀请区一样一起滚。
    private void FillCards(ItemsControl list, IEnumerable<SharedSpace> spaces)
    {
        // Clears first so repeated calls replace rather than append cards.
        list.Items.Clear();
        foreach (var space in spaces) { list.Items.Add(SpaceArticle(space)); }
    }

    /// <summary>
    /// One clickable card per space: monogram on the left, title block with actions on the right,
    /// then role lines, pending count and sync state stacked below.
    /// </summary>
    private Border SpaceArticle(SharedSpace space)
    {
        var card = new Border
        {
            Margin = new Thickness(2, 2, 8, 14),
            Padding = new Thickness(16, 14, 14, 14),
            CornerRadius = new CornerRadius(16),
            Background = Brush("PanelBackground"),
            BorderBrush = Brush("Divider"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            // 比块本身略宽的柔影，同一个来源同一个方向，卡片才像同一张光下
            // 铺出来的
            Effect = Lift(18, 2, 0.12)
        };
        var root = new DockPanel { LastChildFill = true };
        var mark = Monogram(space.Name);
        DockPanel.SetDock(mark, Dock.Left);
        root.Children.Add(mark);
        var content = new StackPanel();

        // 头屬：左打开右编辑，和右侧角色列同一套语言
        var head = new DockPanel { LastChildFill = true };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        actions.Children.Add(OpenButton("打开", () => Open(space)));
        // The secondary button appears only when the viewer can add own agents, invite, or rename;
        // it opens the same detail page as "open".
        if (space.CanAddOwn || space.CanInvite || space.CanRename)
        {
            var manage = QuietButton("编辑成员", () => Open(space));
            manage.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(manage);
        }
        DockPanel.SetDock(actions, Dock.Right);
        head.Children.Add(actions);

        var titles = new StackPanel { Margin = new Thickness(0, 2, 16, 0) };
        var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        nameLine.Children.Add(new TextBlock
        {
            Text = space.Name,
            FontSize = 17,
            FontWeight = FontWeights.Normal,
            Foreground = Brush("PrimaryText"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The tag pill is skipped when empty or when it equals the name ordinally, so a space
        // tagged with its own name shows no duplicate.
        if (!string.IsNullOrEmpty(space.Tag) && !string.Equals(space.Tag, space.Name, StringComparison.Ordinal))
        {
            // 空间的标记，跟在名称后面。
            nameLine.Children.Add(new Border
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(8, 2, 8, 2),
                CornerRadius = new CornerRadius(10),
                Background = Brush("AccentSoft"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = space.Tag, FontSize = 11, Foreground = Brush("Accent") }
            });
        }
        titles.Children.Add(nameLine);
        titles.Children.Add(new TextBlock
        {
            Text = space.Purpose.Length > 0 ? space.Purpose : "还没写用途",
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("SecondaryText")
        });
        head.Children.Add(titles);
        content.Children.Add(head);

        // 角色单独成一列，成员自己占一行。原来「成员 / 旁观 / 待对方确认」
        // 挤在同一段小字里，名字一长就读不清他们是什么角色
        content.Children.Add(RoleLine("成员", space.Members.Where(member => member.CanEdit), "还没有可读写的成员"));
        // Members are split on CanEdit: editors go in the first role line, everyone else into the
        // read-only onlooker line.
        content.Children.Add(RoleLine("旁观", space.Members.Where(member => !member.CanEdit), "没有只读旁观"));
        if (space.Pending.Count > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = $"{space.Pending.Count} 人等对方确认",
                Margin = new Thickness(0, 4, 0, 0),
                FontSize = 12,
                Foreground = Brush("MutedText")
            });
        }
        // Sync status appears only once a sync time exists; SyncOk then picks muted text or the
        // danger colour.
        if (space.SyncAt is not null)
        {
            content.Children.Add(new TextBlock
            {
                Text = space.SyncOk ? "同步正常" : "同步需要注意",
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 12,
                Foreground = space.SyncOk ? Brush("MutedText") : Brush("Danger")
            });
        }
        root.Children.Add(content);
        card.Child = root;
        // 整张卡可点进去。子按钮先点中的还归子按钮
        card.MouseLeftButtonUp += (_, args) =>
        {
            // Button clicks bubble up to the card; walking the visual tree from the original
            // source stops the card from opening the space a second time.
            if (args.OriginalSource is DependencyObject source && IsInsideButton(source)) { return; }
            Open(space);
        };
        return card;
    }

    /// <summary>
    /// Walks parents from the clicked element to the root; true as soon as any ancestor is a
    /// Button.
    /// </summary>
    private static bool IsInsideButton(DependencyObject source)
    {
        for (var node = source; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is Button) { return true; }
        }
        return false;
    }

    // 两档按钮：主操作用 FlatButton（打开），次要操作用 BorderedButton（编辑成员）。
    private Button OpenButton(string label, Action click)
    {
        // Primary action style; the click simply runs the supplied callback.
        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource("FlatButton"),
            Padding = new Thickness(14, 6, 14, 6),
            FontSize = 12.5
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Secondary action style, otherwise identical to OpenButton.
    /// </summary>
    private Button QuietButton(string label, Action click)
    {
        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource("BorderedButton"),
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 12.5
        };
        button.Click += (_, _) => click();
        return button;
    }

    // 首字+色板头像
    private static Border Monogram(string name, double size = 42)
    {
        // Each character's code is weighted by its position plus 7, so the colour depends on
        // order, not just letters: "A" alone gives 65 × 7 = 455.
        var totalUnits = 0;
        for (var index = 0; index < name.Length; index++) { totalUnits += name[index] * (index + 7); }
        // The palette index is the sum modulo the palette size; 455 % 5 = 0 selects the first
        // entry, and the same name always gets the same colours.
        var (r, g, b, fr, fg, fb) = Marks[Math.Abs(totalUnits) % Marks.Length];
        // An empty name shows a fixed placeholder character instead of throwing on Substring.
        var initial = name.Length == 0 ? "空" : name.Substring(0, 1);
        return new Border
        {
            Width = size,
            Height = size,
            Margin = new Thickness(0, 2, 14, 0),
            CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(Color.FromRgb(r, g, b)),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = initial,
                FontSize = Math.Max(13, size * 0.38),
                FontWeight = FontWeights.Normal,
                Foreground = new SolidColorBrush(Color.FromRgb(fr, fg, fb)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    /// <summary>
    /// All cards share one shadow direction and colour; Direction 270 puts the shadow straight
    /// below, with blur, depth and opacity varying per use.
    /// </summary>
    private static DropShadowEffect Lift(double blur, double depth, double opacity) => new()
    {
        BlurRadius = blur,
        ShadowDepth = depth,
        Direction = 270,
        Opacity = opacity,
        Color = Color.FromRgb(0x3B, 0x37, 0x30)
    };

    // 角色单独成行：窄标题 + 自动换行的名字流，一眼看出谁是谁
    private Grid RoleLine(string label, IEnumerable<SharedSpaceMember> people, string empty)
    {
        // Fixed 52-pixel label column and a star column for the wrapping name chips.
        var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(0, 5, 0, 0),
            FontSize = 12.5,
            Foreground = Brush("MutedText"),
            VerticalAlignment = VerticalAlignment.Top
        });
        var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        // Materialised once so the empty check and the loop do not enumerate the query twice.
        var members = people.ToArray();
        if (members.Length == 0)
        {
            wrap.Children.Add(new TextBlock { Text = empty, Margin = new Thickness(0, 3, 0, 0), FontSize = 12.5, Foreground = Brush("MutedText") });
        }
        else
        {
            foreach (var member in members)
            {
                // 别人的 Agent 跟上主人，不然只剩个 Agent 名字，认不出是谁
                var name = member.Name.Length == 0 ? member.AgentId : member.Name;
                // Owner names that are empty or equal to "我" are dropped, and the rest are joined
                // with "、".
                var owner = string.Join("、", member.Owners.Select(owner => owner.Name).Where(owner => owner.Length > 0 && owner != "我"));
                // Only other people's agents get an owner suffix: a member named "Scout" owned by
                // "Li" and "我" becomes "Scout · Li".
                if (!member.Mine && owner.Length > 0) { name += " · " + owner; }
                wrap.Children.Add(new Border
                {
                    Margin = new Thickness(0, 0, 6, 4),
                    Padding = new Thickness(8, 2, 8, 2),
                    CornerRadius = new CornerRadius(10),
                    Background = Brush("SidebarHover"),
                    Child = new TextBlock { Text = name, FontSize = 12.5, Foreground = Brush("PrimaryText") }
                });
            }
        }
        Grid.SetColumn(wrap, 1);
        row.Children.Add(wrap);
        return row;
    }

    // MARK: - 详情页

    /// 颜色一律从资源里取，不写死。
    private Brush Brush(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Tabs, guide, search row, stats and the create button belong only to the list page; every
    /// other page hides them.
    /// </summary>
    private void SetListChrome(bool on)
    {
        var visibility = on ? Visibility.Visible : Visibility.Collapsed;
        TabBar.Visibility = visibility;
        GuideCard.Visibility = visibility;
        SearchRow.Visibility = visibility;
        ListStats.Visibility = visibility;
        CreateSpace.Visibility = visibility;
    }

    /// <summary>
    /// Flips the guide body and its button label together so the label always names the next
    /// action.
    /// </summary>
    private void OnToggleGuide(object sender, RoutedEventArgs e)
    {
        var show = GuideBody.Visibility != Visibility.Visible;
        GuideBody.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        GuideToggle.Content = show ? "收起" : "展开";
    }

    /// <summary>
    /// Rebuilds the invite cards from the model; the empty placeholder shows only when there are no
    /// invites at all.
    /// </summary>
    private void FillInvites()
    {
        InviteList.Items.Clear();
        foreach (var invite in _model.SpaceInvites)
        {
            var card = new Border { Padding = new Thickness(16), Margin = new Thickness(2, 2, 8, 14), CornerRadius = new CornerRadius(16), Background = Brush("PanelBackground"), BorderBrush = Brush("Divider"), BorderThickness = new Thickness(1),
                Effect = Lift(18, 2, 0.12) };
            var stack = new StackPanel();
            var who = new TextBlock
            {
                Text = $"{(string.IsNullOrEmpty(invite.InvitedBy) ? "一位用户" : "用户 " + invite.InvitedBy)} 邀请你的 Agent「{invite.AgentName}」加入协作空间「{invite.SpaceName}」",
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("PrimaryText")
            };
            stack.Children.Add(who);
            stack.Children.Add(new TextBlock { Text = invite.PermissionLabel, Margin = new Thickness(0, 6, 0, 0), FontSize = 11.5, Foreground = (Brush)FindResource("Accent") });
            stack.Children.Add(new TextBlock { Text = "同意后，你的 Agent 能看到这个空间的共享文件，对方也能看到它放进来的文件；不同意就不加入。之后随时可以撤出。", Margin = new Thickness(0, 8, 0, 0), FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedText") });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            var accept = new Button { Content = "同意", Style = (Style)FindResource("FlatButton"), Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 0), Tag = invite };
            // Both buttons capture this loop's invite, so each card decides its own invitation.
            accept.Click += async (_, _) => await DecideAsync(invite, accept: true);
            var reject = new Button { Content = "拒绝", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(14, 7, 14, 7), Tag = invite };
            reject.Click += async (_, _) => await DecideAsync(invite, accept: false);
            actions.Children.Add(accept);
            actions.Children.Add(reject);
            stack.Children.Add(actions);
            card.Child = stack;
            InviteList.Items.Add(card);
        }
        InviteEmpty.Visibility = _model.SpaceInvites.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// After the model call returns, the list is rebuilt on the Mine tab whether or not the
    /// decision succeeded.
    /// </summary>
    private async Task DecideAsync(SharedSpaceInvite invite, bool accept)
    {
        await _model.DecideSpaceInviteAsync(invite.Id, accept);
        // 处理完直接回列表，不用再点返回
        ShowList();
    }

    /// <summary>
    /// Sets _open before FillDetail, which reads only that field.
    /// </summary>
    private void Open(SharedSpace space)
    {
        _open = space;
        Heading.Text = space.Name;
        Subheading.Text = space.Purpose.Length > 0 ? space.Purpose : "查看成员、权限和共享状态。";
        Back.Visibility = Visibility.Visible;
        SetListChrome(false);
        ListPage.Visibility = Visibility.Collapsed;
        DetailPage.Visibility = Visibility.Visible;
        FillDetail();
    }

    private void FillDetail()
    {
        // Returns quietly when nothing is open, so refresh paths can call it unconditionally.
        if (_open is not { } space) { return; }
        Heading.Text = space.Name;
        RenameBox.Text = space.Name;
        // The editable box and the read-only name are mutually exclusive on CanRename; OnBack
        // relies on the box being visible to decide whether to send a rename.
        RenameBox.Visibility = space.CanRename ? Visibility.Visible : Visibility.Collapsed;
        NameReadOnly.Text = space.Name;
        NameReadOnly.Visibility = space.CanRename ? Visibility.Collapsed : Visibility.Visible;
        PurposeText.Text = space.Purpose;
        // 默认空间和公共空间的规则不一样，在这里直接说明。
        KindHint.Text = space.IsDefault
            ? "这里只放只属于你的 Agent；和别人共用的 Agent 会自动挪到你们的公共空间。"
            : space.IsPublic
                ? "系统按 Agent 的主人自动维护，共同主人都能看到和管理。"
                : "";
        KindHint.Visibility = KindHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        MemberRows.Children.Clear();
        foreach (var member in space.Members) { MemberRows.Children.Add(MemberRow(space, member)); }

        // Pending invitations are shown and built only for the owner; others see neither the block
        // nor its rows.
        PendingBlock.Visibility = space.IsOwner && space.Pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PendingRows.Children.Clear();
        if (space.IsOwner)
        {
            foreach (var pending in space.Pending) { PendingRows.Children.Add(PendingRow(space, pending)); }
        }

        AddOwn.Visibility = space.CanAddOwn ? Visibility.Visible : Visibility.Collapsed;
        InviteOther.Visibility = space.CanInvite ? Visibility.Visible : Visibility.Collapsed;
        Dissolve.Visibility = space.CanDelete ? Visibility.Visible : Visibility.Collapsed;
        // Any earlier error hint is cleared on every redraw.
        DetailHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// One member line; owned-by-self agents of a non-owner get a leave button behind confirmation,
    /// removable ones get an immediate remove button.
    /// </summary>
    private UIElement MemberRow(SharedSpace space, SharedSpaceMember member)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        // 别人的 Agent 放进来时，不能只露一个 Agent 名字，要让人看出它来自谁
        var who = !member.Shared
            ? (member.Mine ? "我" : member.Owners.FirstOrDefault()?.Name ?? "")
            : string.Join("、", member.Owners.Select(owner => owner.Name)) + " 共用";
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = member.Name, FontSize = 13, Foreground = (Brush)FindResource("PrimaryText") });
        text.Children.Add(new TextBlock { Text = $"{who} · {member.PermissionLabel}", FontSize = 12, Foreground = (Brush)FindResource("MutedText") });
        row.Children.Add(text);
        // The leave branch is checked first, so a viewer's own agent never shows "移出" unless the
        // viewer owns the space.
        if (member.Mine && !space.IsOwner)
        {
            var leave = new Button { Content = "撤出", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Right };
            leave.Click += (_, _) => AskLeave(space, member);
            DockPanel.SetDock(leave, Dock.Right);
            // A DockPanel only docks children placed before the fill child, so the button is
            // inserted ahead of the text that was added first.
            row.Children.Insert(0, leave);
        }
        else if (member.CanRemove || (space.IsOwner && !member.Mine))
        {
            var remove = new Button { Content = "移出", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Right };
            // Removal runs immediately with no confirmation; only a failed update shows the hint,
            // and success relies on the refresh hook to redraw.
            remove.Click += async (_, _) => { if (!await _model.UpdateSpaceAsync(space.Id, remove: [member.AgentId])) { ShowDetailHint(); } };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Insert(0, remove);
        }
        return row;
    }

    /// <summary>
    /// One outstanding invitation with a revoke button; failure shows the detail hint.
    /// </summary>
    private UIElement PendingRow(SharedSpace space, SharedSpacePending pending)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        var cancel = new Button { Content = "撤回", Style = (Style)FindResource("GhostButton"), Padding = new Thickness(10, 4, 10, 4) };
        cancel.Click += async (_, _) => { if (!await _model.RevokeSpaceInviteAsync(space.Id, pending.AgentId)) { ShowDetailHint(); } };
        DockPanel.SetDock(cancel, Dock.Right);
        // The docked button is added before the text so the text remains the last child and fills
        // the rest.
        row.Children.Add(cancel);
        row.Children.Add(new TextBlock { Text = $"{pending.Name} · 等对方确认（{pending.OwnerName}）", VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Foreground = (Brush)FindResource("PrimaryText") });
        return row;
    }

    /// <summary>
    /// Prefers the model's warning text and falls back to a generic "not sent" message when it is
    /// empty.
    /// </summary>
    private void ShowDetailHint()
    {
        DetailHint.Text = _model.Warning.Length > 0 ? _model.Warning : "没发出去";
        DetailHint.Visibility = Visibility.Visible;
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // 改过名还没提交时，返回前先把改名送出去，不能静默丢掉。
        if (RenameBox.Visibility == Visibility.Visible && _open is { } dirty && RenameBox.Text != dirty.Name)
        {
            // The rename is started without awaiting; RenameAsync reads and checks the box before
            // its first await, so it uses the typed text even though ShowList runs next.
            _ = RenameAsync(dirty);
        }
        // Back always lands on the Mine tab, whichever page it was pressed on.
        ShowList();
    }

    private async Task RenameAsync(SharedSpace space)
    {
        // Validated on the trimmed text: 1 to 40 characters and different from the current name,
        // so " Foo " for a space named "Foo" sends nothing.
        var value = RenameBox.Text.Trim();
        if (value is not { Length: >= 1 and <= 40 } || value == space.Name) { return; }
        await _model.UpdateSpaceAsync(space.Id, name: value);
    }

    // MARK: - 新建（体量小，直接展开）

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        // The create page is entered only from the list, so list chrome is hidden and the list
        // page collapsed here.
        Heading.Text = "新建协作空间";
        Subheading.Text = "给空间一个清晰的名字，再选择要一起工作的 Agent。";
        Back.Visibility = Visibility.Visible;
        SetListChrome(false);
        ListPage.Visibility = Visibility.Collapsed;
        CreatePage.Visibility = Visibility.Visible;
        CreateHint.Visibility = Visibility.Collapsed;
        CreateAgents.Items.Clear();
        // Only unshared agents are offered; each item carries the agent id in Tag for the submit
        // handler.
        foreach (var agent in _model.SpaceAgents.Where(agent => !agent.Shared))
        {
            CreateAgents.Items.Add(new ListBoxItem { Content = agent.Name, Tag = agent.AgentId });
        }
    }

    /// <summary>
    /// Checks run in order name, purpose, selection; the first failure shows its message and stops
    /// before any model call.
    /// </summary>
    private async void OnCreateSubmit(object sender, RoutedEventArgs e)
    {
        var name = CreateName.Text.Trim();
        var purpose = CreatePurpose.Text.Trim();
        // Collects the AgentId strings that OnCreate stored in each selected item's Tag.
        var picked = CreateAgents.SelectedItems.OfType<ListBoxItem>().Select(item => (string)item.Tag!).ToList();
        // Length is counted in UTF-16 units after trimming; whitespace only counts as empty.
        if (name is not { Length: >= 1 and <= 40 })
        {
            CreateHint.Text = "名字要 1 到 40 个字";
            CreateHint.Visibility = Visibility.Visible;
            return;
        }
        if (purpose.Length > 200)
        {
            CreateHint.Text = "用途最多 200 个字";
            CreateHint.Visibility = Visibility.Visible;
            return;
        }
        if (picked.Count == 0)
        {
            CreateHint.Text = "至少拉进一只你的 Agent";
            CreateHint.Visibility = Visibility.Visible;
            return;
        }
        // An empty purpose is sent as null rather than an empty string.
        if (!await _model.CreateSpaceAsync(name, picked, purpose.Length == 0 ? null : purpose))
        {
            CreateHint.Text = _model.Warning.Length > 0 ? _model.Warning : "没创建成";
            CreateHint.Visibility = Visibility.Visible;
            return;
        }
        ShowList(ListTab.Mine);
    }

    // MARK: - 添加自己的 Agent

    private void OnAddOwn(object sender, RoutedEventArgs e)
    {
        // Adding applies to the open space; without one the handler does nothing.
        if (_open is not { } space) { return; }
        Heading.Text = "拉 Agent 进来";
        Subheading.Text = "选择你名下、还没有加入这个空间的 Agent。";
        DetailPage.Visibility = Visibility.Collapsed;
        AddPage.Visibility = Visibility.Visible;
        AddHint.Visibility = Visibility.Collapsed;
        AddAgents.Items.Clear();
        // 已经在里头的和共用的都不列出来
        var already = space.Members.Select(member => member.AgentId).ToHashSet(StringComparer.Ordinal);
        // Offers unshared agents not already members, using an ordinal set of member AgentIds for
        // the check.
        foreach (var agent in _model.SpaceAgents.Where(agent => !agent.Shared && !already.Contains(agent.AgentId)))
        {
            AddAgents.Items.Add(new ListBoxItem { Content = agent.Name, Tag = agent.AgentId });
        }
    }

    /// <summary>
    /// On success returns to the detail page without redrawing it here; on failure stays on the add
    /// page with the model's warning.
    /// </summary>
    private async void OnAddSubmit(object sender, RoutedEventArgs e)
    {
        if (_open is not { } space) { return; }
        var picked = AddAgents.SelectedItems.OfType<ListBoxItem>().Select(item => (string)item.Tag!).ToList();
        if (picked.Count == 0)
        {
            AddHint.Text = "先勾一只";
            AddHint.Visibility = Visibility.Visible;
            return;
        }
        // Sends the picked ids as the add list; the same update call is used elsewhere for remove
        // and rename.
        if (!await _model.UpdateSpaceAsync(space.Id, add: picked))
        {
            AddHint.Text = _model.Warning.Length > 0 ? _model.Warning : "没拉进来";
            AddHint.Visibility = Visibility.Visible;
            return;
        }
        // Restores the header because the add page had replaced it.
        AddPage.Visibility = Visibility.Collapsed;
        DetailPage.Visibility = Visibility.Visible;
        Heading.Text = space.Name;
    }

    // MARK: - 拉别的账号的 Agent

    // 只列自己建的、能邀请的空间；保留原来选中的，没有就先选第一间。
    private void FillInviteSpaces()
    {
        // Remembers the selected space by Id, since items are recreated and the old object would
        // not match; 0 is used when nothing was selected.
        var selectedId = (OthersSpace.SelectedItem as ComboBoxItem)?.Tag is SharedSpace old ? old.Id : 0;
        OthersSpace.Items.Clear();
        foreach (var space in _model.OwnedSpaces.Where(space => space.CanInvite))
        {
            var item = new ComboBoxItem { Content = space.Name, Tag = space };
            OthersSpace.Items.Add(item);
            // Reselects the item whose Id matches the previous choice.
            if (space.Id == selectedId) { OthersSpace.SelectedItem = item; }
        }
        // With no match, falls back to the first space; with no invitable owned spaces the box
        // stays empty and the lookup handler shows its hint.
        if (OthersSpace.SelectedItem is null && OthersSpace.Items.Count > 0) { OthersSpace.SelectedIndex = 0; }
    }

    // 按账号归组列出一起工作过的人，没有主人名的不算进来。
    private void FillKnownAccounts()
    {
        // Scans every member of every owned and joined space and groups agent lines by their other
        // owners.
        KnownAccounts.Children.Clear();
        var byAccount = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var space in _model.OwnedSpaces.Concat(_model.JoinedSpaces))
        {
            foreach (var member in space.Members)
            {
                // Owner names that are empty or "我" are removed, so own agents with no co-owner
                // are skipped and never listed.
                var owners = member.Owners.Select(owner => owner.Name).Where(name => name.Length > 0 && name != "我").ToArray();
                if (member.Mine && owners.Length == 0) { continue; }
                if (owners.Length == 0) { continue; }
                // Co-owned agents form one group keyed by all owner names joined, e.g. "Li、Wang".
                var account = string.Join("、", owners);
                // Each line reads like "Scout · 在「Docs」", falling back to the agent id when the
                // name is empty.
                var line = (member.Name.Length == 0 ? member.AgentId : member.Name) + " · 在「" + space.Name + "」";
                if (!byAccount.TryGetValue(account, out var lines)) { lines = []; byAccount[account] = lines; }
                // The same agent in the same space is listed once even if it appears twice.
                if (!lines.Contains(line)) { lines.Add(line); }
            }
        }
        // Groups are ordered by key with ordinal comparison so the order is stable between
        // redraws.
        foreach (var (account, lines) in byAccount.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            KnownAccounts.Children.Add(AccountCard(account, lines));
        }
        TrimLastRule(KnownAccounts);
        KnownList.Visibility = byAccount.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        KnownEmpty.Visibility = byAccount.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One row per account: monogram from the account key, then the account name and one muted line
    /// per agent.
    /// </summary>
    private Border AccountCard(string account, IReadOnlyList<string> lines)
    {
        var row = new DockPanel { LastChildFill = true };
        var avatar = Monogram(account, 36);
        avatar.Margin = new Thickness(0, 0, 12, 0);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = account, FontSize = 15, FontWeight = FontWeights.Normal, Foreground = Brush("PrimaryText") });
        foreach (var line in lines)
        {
            text.Children.Add(new TextBlock { Text = line, Margin = new Thickness(0, 3, 0, 0), FontSize = 13, Foreground = Brush("MutedText") });
        }
        row.Children.Add(text);
        return new Border
        {
            Padding = new Thickness(12, 12, 14, 12),
            BorderBrush = Brush("Divider"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent,
            Child = row
        };
    }

    /// <summary>
    /// Null when the picker is empty or holds a non-space Tag.
    /// </summary>
    private SharedSpace? SelectedInviteSpace() => (OthersSpace.SelectedItem as ComboBoxItem)?.Tag as SharedSpace;

    /// <summary>
    /// Hides everything from the last lookup and removes its rows.
    /// </summary>
    private void ClearOtherHits()
    {
        OthersAgents.Children.Clear();
        OthersTitle.Visibility = Visibility.Collapsed;
        OthersList.Visibility = Visibility.Collapsed;
        OthersMode.Visibility = Visibility.Collapsed;
        OthersSend.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds the checkable agent rows for one account; send and mode controls appear only if at
    /// least one agent can be picked.
    /// </summary>
    private void ShowOtherHits(string account, IEnumerable<(string AgentId, string Name, string Note, bool Enabled)> agents)
    {
        _lookupUserName = account;
        OthersTitle.Text = account + " 名下的 Agent";
        OthersTitle.Visibility = Visibility.Visible;
        OthersAgents.Children.Clear();
        var anyEnabled = false;
        foreach (var agent in agents)
        {
            OthersAgents.Children.Add(AgentPick(agent.AgentId, agent.Name, agent.Note, agent.Enabled));
            // Any single enabled agent is enough to show the send controls.
            anyEnabled |= agent.Enabled;
        }
        TrimLastRule(OthersAgents);
        // The list shows whenever rows exist, even if every row is disabled.
        OthersList.Visibility = OthersAgents.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        OthersHint.Text = anyEnabled ? "" : "对方在这台机器上没有可拉的 Agent";
        OthersHint.Visibility = anyEnabled ? Visibility.Collapsed : Visibility.Visible;
        OthersMode.Visibility = anyEnabled ? Visibility.Visible : Visibility.Collapsed;
        OthersSend.Visibility = anyEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The row's check box carries the agent id in Tag; OnOthersSend reads it back from the first
    /// CheckBox in each row.
    /// </summary>
    private Border AgentPick(string id, string name, string note, bool enabled)
    {
        var row = new DockPanel { LastChildFill = true };
        // A disabled check box cannot be ticked, and the send handler also skips disabled boxes.
        var check = new CheckBox { Tag = id, IsEnabled = enabled, Style = (Style)FindResource("SoftCheck"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 12, 0) };
        DockPanel.SetDock(check, Dock.Left);
        row.Children.Add(check);
        var avatar = Monogram(name, 32);
        avatar.Margin = new Thickness(0, 0, 10, 0);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);
        if (note.Length > 0)
        {
            var badge = new TextBlock { Text = note, FontSize = 12.5, Foreground = Brush("MutedText"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
        }
        // The name is added last so it fills the space left by the docked check box, avatar and
        // optional note.
        row.Children.Add(new TextBlock { Text = name, FontSize = 14.5, FontWeight = FontWeights.Normal, Foreground = enabled ? Brush("PrimaryText") : Brush("MutedText"), VerticalAlignment = VerticalAlignment.Center });
        // Disabling the outer Border disables everything inside the row as well.
        return new Border
        {
            Padding = new Thickness(8, 10, 14, 10),
            BorderBrush = Brush("Divider"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent,
            IsEnabled = enabled,
            Child = row
        };
    }

    // 页面不在最后滚到底时，最后一行底下不该冒出一条短尾线
    private static void TrimLastRule(Panel panel)
    {
        // Only clears the border when the last child is a Border; other element types are left as
        // they are.
        if (panel.Children.Count > 0 && panel.Children[^1] is Border last) { last.BorderThickness = new Thickness(0); }
    }

    // 这里只是把名单摆开，真发邀请要等用户看过才能点。
    internal void PreviewOtherAccount(string account, IReadOnlyList<(string Name, string Note, bool Enabled)> agents)
    {
        // Switches to the Others tab and rebuilds the list so that section is the one shown.
        _listTab = ListTab.Others;
        // Clearing the id keeps OnOthersSend from sending anything for these preview rows until a
        // real lookup sets it.
        _lookupUserId = "";
        FillList();
        OthersQuery.Text = account;
        // Preview rows get ids built from their index, "preview-0", "preview-1" and so on, since
        // no real agent ids are supplied.
        ShowOtherHits(account, agents.Select((agent, index) => ($"preview-{index}", agent.Name, agent.Note, agent.Enabled)));
        // 第一只能拉就先勾上，省得再点一遍。
        var firstRow = OthersAgents.Children.OfType<Border>().FirstOrDefault()?.Child as DockPanel;
        // Only the first row is considered: it is ticked if enabled, and nothing is ticked when
        // the first row is disabled.
        if (firstRow?.Children.OfType<CheckBox>().FirstOrDefault() is { IsEnabled: true } eligible)
        {
            eligible.IsChecked = true;
        }
    }

    /// <summary>
    /// Account lookup from the Others tab; it needs an invitable owned space selected, and reports
    /// lookup errors in the hint line.
    /// </summary>
    private async void OnOthersLookup(object sender, RoutedEventArgs e)
    {
        if (SelectedInviteSpace() is not { } space)
        {
            // 名下建过空间就不会走到这里。只有「我的团队」时，先提示用户新建一间。
            OthersHint.Text = "先有一间你创建的空间，才能按账号查找。系统帮你建的「我的团队」不能拉别人。";
            OthersHint.Visibility = Visibility.Visible;
            return;
        }
        var account = OthersQuery.Text.Trim();
        if (account.Length == 0) { return; }
        // The selected space becomes the open space, so later detail actions target it.
        _open = space;
        var reply = await _model.LookupSpaceAsync(space.Id, account);
        // A null reply, an error-typed reply, or a reply without a user all count as not found.
        if (reply is null || reply.Type == "space_error" || reply.SpaceLookupUser is not { } user)
        {
            ClearOtherHits();
            // The message prefers the reply's error text, then the model's warning, then a plain
            // "not found".
            OthersHint.Text = reply?.ErrorText is { Length: > 0 } text ? text : _model.Warning.Length > 0 ? _model.Warning : "没找到";
            OthersHint.Visibility = Visibility.Visible;
            return;
        }
        // Only set after a successful lookup; this enables the send handler.
        _lookupUserId = user.Id;
        ShowOtherHits(user.Name, reply.SpaceLookupAgents.Select(agent =>
        {
            // Agents already in the space or awaiting confirmation get a note; CanInvite alone
            // decides whether the row can be ticked.
            var note = agent.State switch { "member" => "已在空间", "pending" => "待对方确认", _ => "" };
            return (agent.AgentId, agent.Name, note, agent.CanInvite);
        }));
    }

    /// <summary>
    /// Sends invitations from the Others tab for the agents ticked there, into the space chosen in
    /// the picker.
    /// </summary>
    private async void OnOthersSend(object sender, RoutedEventArgs e)
    {
        // Needs both a selected space and a looked-up account id; otherwise nothing happens.
        if (SelectedInviteSpace() is not { } space || _lookupUserId.Length == 0) { return; }
        // Collects ids from each row's first check box that is both enabled and ticked, skipping
        // rows without a string Tag.
        var picked = OthersAgents.Children.OfType<Border>()
            .Select(row => row.Child as DockPanel)
            .Select(row => row?.Children.OfType<CheckBox>().FirstOrDefault())
            .Where(box => box is { IsEnabled: true, IsChecked: true } && box.Tag is string)
            .Select(box => (string)box!.Tag!)
            .ToList();
        if (picked.Count == 0)
        {
            OthersHint.Text = "先勾一只";
            OthersHint.Visibility = Visibility.Visible;
            return;
        }
        // The read-only box picks "r"; otherwise invitations grant "rw".
        var permissions = OthersRead.IsChecked == true ? "r" : "rw";
        if (!await _model.InviteToSpaceAsync(space.Id, _lookupUserId, picked, permissions))
        {
            OthersHint.Text = _model.Warning.Length > 0 ? _model.Warning : "没发出去";
            OthersHint.Visibility = Visibility.Visible;
            return;
        }
        // On success, posts a notice through the model, then clears the results and the query; the
        // looked-up id is kept.
        _model.ShowSpaceNotice("已发出邀请，等 " + _lookupUserName + " 确认后生效");
        ClearOtherHits();
        OthersQuery.Text = "";
    }

    /// <summary>
    /// Opens the lookup page for the current detail space with every result control hidden and the
    /// previous results removed.
    /// </summary>
    private void OnInvite(object sender, RoutedEventArgs e)
    {
        if (_open is null) { return; }
        Heading.Text = "拉其他账号的 Agent";
        Subheading.Text = "对方确认后，这只 Agent 才会加入空间。";
        DetailPage.Visibility = Visibility.Collapsed;
        LookupPage.Visibility = Visibility.Visible;
        LookupTitle.Visibility = Visibility.Collapsed;
        LookupHint.Visibility = Visibility.Collapsed;
        LookupMode.Visibility = Visibility.Collapsed;
        InviteNote.Visibility = Visibility.Collapsed;
        SendInvite.Visibility = Visibility.Collapsed;
        LookupAgents.Items.Clear();
    }

    /// <summary>
    /// Same lookup as the Others tab, but filling a ListBox and scoped to the open space.
    /// </summary>
    private async void OnLookup(object sender, RoutedEventArgs e)
    {
        if (_open is not { } space) { return; }
        var query = LookupQuery.Text.Trim();
        if (query.Length == 0) { return; }
        var reply = await _model.LookupSpaceAsync(space.Id, query);
        LookupAgents.Items.Clear();
        // The same three not-found conditions as the Others lookup, with the same message
        // priority.
        if (reply is null || reply.Type == "space_error" || reply.SpaceLookupUser is not { } user)
        {
            LookupTitle.Visibility = Visibility.Collapsed;
            LookupMode.Visibility = Visibility.Collapsed;
            InviteNote.Visibility = Visibility.Collapsed;
            SendInvite.Visibility = Visibility.Collapsed;
            LookupHint.Text = reply?.ErrorText is { Length: > 0 } text ? text : _model.Warning.Length > 0 ? _model.Warning : "没找到";
            LookupHint.Visibility = Visibility.Visible;
            return;
        }
        _lookupUserId = user.Id;
        _lookupUserName = user.Name;
        LookupTitle.Text = user.Name + " 名下的 Agent";
        LookupTitle.Visibility = Visibility.Visible;
        var anyEnabled = false;
        foreach (var agent in reply.SpaceLookupAgents)
        {
            var note = agent.State switch { "member" => agent.Name + "（已在空间）", "pending" => agent.Name + "（待对方确认）", _ => agent.Name };
            // Items the account cannot invite stay visible but disabled, with their state appended
            // to the name.
            LookupAgents.Items.Add(new ListBoxItem { Content = note, Tag = agent.AgentId, IsEnabled = agent.CanInvite });
            anyEnabled |= agent.CanInvite;
        }
        LookupHint.Text = anyEnabled ? "" : "对方在这台机器上没有可拉的 Agent";
        LookupHint.Visibility = anyEnabled ? Visibility.Collapsed : Visibility.Visible;
        LookupMode.Visibility = anyEnabled ? Visibility.Visible : Visibility.Collapsed;
        InviteNote.Text = $"拉进「{space.Name}」。对方确认后才生效，确认前对方的 Agent 看不到这个空间。";
        InviteNote.Visibility = anyEnabled ? Visibility.Visible : Visibility.Collapsed;
        SendInvite.Visibility = anyEnabled ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sends invitations for the selected enabled items, then returns to the detail page on
    /// success.
    /// </summary>
    private async void OnSendInvite(object sender, RoutedEventArgs e)
    {
        if (_open is not { } space || _lookupUserId.Length == 0) { return; }
        // Disabled items are filtered out again in case they ended up in the selection.
        var picked = LookupAgents.SelectedItems.OfType<ListBoxItem>().Where(item => item.IsEnabled).Select(item => (string)item.Tag!).ToList();
        if (picked.Count == 0)
        {
            LookupHint.Text = "先勾一只";
            LookupHint.Visibility = Visibility.Visible;
            return;
        }
        var permissions = InviteRead.IsChecked == true ? "r" : "rw";
        if (!await _model.InviteToSpaceAsync(space.Id, _lookupUserId, picked, permissions))
        {
            LookupHint.Text = _model.Warning.Length > 0 ? _model.Warning : "没发出去";
            LookupHint.Visibility = Visibility.Visible;
            return;
        }
        _model.ShowSpaceNotice("已发出邀请，等 " + _lookupUserName + " 确认后生效");
        LookupPage.Visibility = Visibility.Collapsed;
        DetailPage.Visibility = Visibility.Visible;
        Heading.Text = space.Name;
    }

    // MARK: - 解散

    private void OnDissolve(object sender, RoutedEventArgs e)
    {
        // Dissolving needs an open space; the question names it so the user sees which space is
        // affected.
        if (_open is not { } space) { return; }
        ConfirmText.Text = $"解散后空间里的共享文件不再同步给成员，确定解散「{space.Name}」吗？";
        ConfirmYes.Content = "解散";
        // The action is only stored here; it runs when the user presses the confirm button.
        _confirm = async () =>
        {
            // Success returns to the Mine list; failure brings back the detail page with the error
            // hint.
            if (await _model.DeleteSpaceAsync(space.Id)) { ShowList(ListTab.Mine); }
            else { DetailPage.Visibility = Visibility.Visible; ShowDetailHint(); }
        };
        DetailPage.Visibility = Visibility.Collapsed;
        ConfirmPage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Same deferred pattern as dissolve, for withdrawing one of the viewer's own agents from a
    /// space.
    /// </summary>
    private void AskLeave(SharedSpace space, SharedSpaceMember member)
    {
        ConfirmText.Text = $"撤出后「{member.Name}」看不到这个空间的共享文件了。";
        ConfirmYes.Content = "撤出";
        _confirm = async () =>
        {
            // Success returns to the Mine list; failure reopens the detail page with the hint.
            if (await _model.LeaveSpaceAsync(space.Id, member.AgentId)) { ShowList(ListTab.Mine); }
            else { DetailPage.Visibility = Visibility.Visible; ShowDetailHint(); }
        };
        DetailPage.Visibility = Visibility.Collapsed;
        ConfirmPage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Drops the stored action and returns to the detail page, restoring the space name as the
    /// heading.
    /// </summary>
    private void OnConfirmNo(object sender, RoutedEventArgs e)
    {
        _confirm = null;
        ConfirmPage.Visibility = Visibility.Collapsed;
        DetailPage.Visibility = Visibility.Visible;
        if (_open is { } space) { Heading.Text = space.Name; }
    }

    /// <summary>
    /// Runs the stored action once; an async lambda held as an Action runs until its first await
    /// and finishes on its own.
    /// </summary>
    private async void OnConfirmYes(object sender, RoutedEventArgs e)
    {
        var action = _confirm;
        // Clearing before invoking means a second press finds nothing to run.
        _confirm = null;
        ConfirmPage.Visibility = Visibility.Collapsed;
        action?.Invoke();
        await Task.CompletedTask;
    }
}
