/*
 * Builds the left column of the shared-spaces panel and keeps its selection in step with the
 * detail pane. RenderBanner draws the collaboration-invite slot, and RenderRows rebuilds the space
 * list. The list can show an error, loading, empty or no-match state, group spaces by account in
 * the "users" view, and end with a collapsible archived section. AddRow fills _rowButtons and
 * _rowOrder, and UpdateSelectionMarks and MoveSelection read them. Highlighting is a button Tag of
 * "on" or "off", worked out from _special and _selectedId. SelectShare and SelectSpecial change
 * those two fields, refresh the Tags without a rebuild, and then call RenderDetail.
 */
namespace EllaRa.App.Views;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

/// <summary>
/// 工作空间协作 — 网页版共享空间，视觉与交互同客户端（工作台 → 工作空间协作）
/// </summary>
public partial class SharedSpacesWebPanel : DialogPanel
{
    private void RenderBanner()
    {
        // The slot is rebuilt from scratch each time, so the old button reference is dropped here
        // and stays null whenever the banner is hidden; UpdateSelectionMarks checks for that null.
        _inviteHost.Children.Clear();
        _inviteButton = null;
        PaintSegLabels();   // 邀请槽就在视图栏下方 —— 每次跟着重画
        var pending = _ownerInvites.Pending.Count;
        var joined = _ownerInvites.Joined.Count;
        // && binds tighter than ||, so the slot hides when there are no pending and no joined
        // invites, or when a "user" role is outside the "joined" view.
        if (pending == 0 && joined == 0 || (_role == "user" && View != "joined"))
        {
            _inviteHost.Visibility = Visibility.Collapsed;
            // If the invite detail was open when the slot disappears, the selection falls back to
            // a normal space so the detail pane does not keep showing an empty invite view.
            if (_special == "invites") { _special = null; RenderDetail(true); }   // 邀请清光了不挂死着看
            return;
        }
        _inviteHost.Visibility = Visibility.Visible;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new Border        // 与空间行头像同尺寸同位置，左栏就对齐了
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
            Background = pending > 0 ? Tint("Warning", 0.14) : Tint("PrimaryText", 0.06),
            Child = Icon("\uE715", 14,
                pending > 0 ? Token("Warning") : Tint("PrimaryText", 0.6)),
        };
        ((FrameworkElement)glyph.Child).HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(glyph);

        var body = new StackPanel { Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Text("协作邀请", 14, Token("PrimaryText"), FontWeights.Medium));
        // Pending invites take priority: with 2 pending and 3 joined, the line reads "2 条等你确认" in
        // the warning colour, and the joined count only shows once nothing is pending.
        body.Children.Add(Text(pending > 0 ? $"{pending} 条等你确认" : $"我的 Agent 加入了 {joined} 个别人的空间",
            12, pending > 0 ? Token("Warning") : Tint("PrimaryText", 0.5)));
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        if (pending > 0)
        {
            var badge = Box(Text(pending.ToString(CultureInfo.InvariantCulture), 11,
                Token("OnAccentText"), FontWeights.SemiBold), new Thickness(6, 1, 6, 1), 9, Token("Warning"));
            badge.MinWidth = 18;
            badge.VerticalAlignment = VerticalAlignment.Center;
            ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }
        _inviteButton = new Button { Style = (Style)FindResource("SpRow"), Content = grid,
            Tag = _special == "invites" ? "on" : "off" };
        AutomationProperties.SetName(_inviteButton, "协作邀请");
        _inviteButton.Click += (_, _) => SelectSpecial("invites");
        _inviteHost.Children.Add(_inviteButton);
        _inviteHost.Children.Add(Rule(new Thickness(8, 6, 8, 4)));

        // Re-renders the open invite detail with false, unlike the true passed when the selection
        // changes.
        if (_special == "invites") RenderDetail(false);
    }

    private void RenderRows()
    {
        // The two lookup collections are cleared together with the visuals, so keyboard navigation
        // and highlighting only ever see rows from the current build.
        _rowsHost.Children.Clear();
        _rowButtons.Clear();
        _rowOrder.Clear();
        // An error takes precedence over the loading and empty states; the retry button reloads
        // everything rather than redrawing.
        if (_loadError is { } error)
        {
            var retry = new StackPanel { Margin = new Thickness(8, 12, 8, 0) };
            retry.Children.Add(Text($"加载失败：{error}", 13, Token("Danger"), null, null, true));
            var again = Outline("\uE72C", "重试", () => ReloadFromScratch(), true);
            again.HorizontalAlignment = HorizontalAlignment.Left;
            again.Margin = new Thickness(0, 10, 0, 0);
            retry.Children.Add(again);
            _rowsHost.Children.Add(retry);
            return;
        }
        if (_loading || _role == null)
        {
            // Five placeholder rows stand in until loading ends and the role is known.
            for (var i = 0; i < 5; i++) _rowsHost.Children.Add(SkeletonRow());
            return;
        }
        var all = AllShares;
        var shown = SharedWorkspacePage.Filter(all, _search.Text, DataOrEmpty);

        var active = shown.Where(share => !share.IsArchived).ToList();
        // The joined view never lists archived spaces, so it has no archived section.
        var archived = View == "joined"
            ? new List<WebShare>()
            : shown.Where(share => share.IsArchived).ToList();   // 归档不是动作，挂在列表尾
        var searching = !string.IsNullOrWhiteSpace(_search.Text);

        // The empty-view message depends on the unfiltered list, so a search that matches nothing
        // still gets the no-match text below instead.
        if (all.Count == 0)
        {
            _rowsHost.Children.Add(Text(SharedWorkspacePage.EmptyTitle(View), 13,
                Tint("PrimaryText", 0.5), null, new Thickness(10, 10, 10, 0), true));
            return;
        }
        // While searching, the count covers every match, archived ones included; otherwise it
        // counts only active spaces.
        _rowsHost.Children.Add(Text(searching ? $"找到 {shown.Count} 个" : $"{active.Count} 个空间", 12,
            Tint("PrimaryText", 0.45), null, new Thickness(10, 4, 10, 6)));
        if (shown.Count == 0)
        {
            _rowsHost.Children.Add(Text($"没有名字或成员里带「{_search.Text.Trim()}」的空间", 13,
                Tint("PrimaryText", 0.55), null, new Thickness(10, 4, 10, 0), true));
            return;
        }
        if (View == "users")
            foreach (var (who, group) in UsersGroups(active))
            {
                _rowsHost.Children.Add(Text(who, 12, Tint("PrimaryText", 0.5),
                    FontWeights.Medium, new Thickness(10, 10, 10, 4)));
                foreach (var share in group) AddRow(share);
            }
        else
            foreach (var share in active) AddRow(share);

        if (archived.Count > 0)
        {
            // A search forces the archived section open so that archived matches are visible,
            // without changing the user's saved toggle.
            var open = _archivedOpen || searching;
            var head = new DockPanel();
            var disclosure = Icon("\uE76C", 10, Tint("PrimaryText", 0.5), new Thickness(0, 0, 8, 0));
            disclosure.RenderTransformOrigin = new Point(0.5, 0.5);
            // The chevron turns 90 degrees to point down when the section is open.
            disclosure.RenderTransform = new RotateTransform(open ? 90 : 0);
            head.Children.Add(disclosure);
            head.Children.Add(Text($"已归档 · {archived.Count}", 12, Tint("PrimaryText", 0.55), FontWeights.Medium));
            var toggle = new Button { Style = (Style)FindResource("SpRow"), Content = head,
                Tag = "off", Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 10, 0, 2) };
            // Toggling rebuilds the whole list, which also re-registers or drops the archived rows
            // in _rowOrder.
            toggle.Click += (_, _) => { _archivedOpen = !_archivedOpen; RenderRows(); };
            _rowsHost.Children.Add(toggle);
            if (open)
                foreach (var share in archived) AddArchivedRow(share);
        }
    }

    // 按建档人分组：自建的按创建账号，系统生成的按所属账号
    private IEnumerable<(string Who, IReadOnlyList<WebShare> Spaces)> UsersGroups(IReadOnlyList<WebShare> active)
    {
        // Self-created spaces come first, grouped by creator account, then system-generated ones
        // grouped by the account they were generated for; an empty key gets a fallback label.
        foreach (var (who, group) in SharedWorkspacePage.GroupBy(active.Where(share => !share.IsSystem),
            share => share.CreatorUsername))
            yield return (who.Length > 0 ? $"{who} 创建的" : "创建账号未记录", group);
        foreach (var (who, group) in SharedWorkspacePage.GroupBy(active.Where(share => share.IsSystem),
            share => share.SystemForUsername))
            yield return (who.Length > 0 ? $"系统生成 · {who}" : "系统生成", group);
    }

    /// <summary>
    /// Every row, archived ones included, goes through here, so every rendered row is both
    /// highlightable and reachable with the arrow keys.
    /// </summary>
    private void AddRow(WebShare share)
    {
        var row = ShareRow(share);
        row.Margin = new Thickness(0, 0, 0, 2);
        _rowButtons[share.Id] = row;
        _rowOrder.Add(share.Id);
        _rowsHost.Children.Add(row);
    }

    private void AddArchivedRow(WebShare share)
    {
        AddRow(share);
        // Only spaces the user can manage get a delete button; the plain row is taken back out and
        // re-added inside a Grid so the button can overlay its right edge.
        if (!share.CanManage || !_rowButtons.TryGetValue(share.Id, out var row)) return;
        _rowsHost.Children.Remove(row);
        // The extra 40 right padding keeps the title clear of the 28-wide button and its 8 right
        // margin.
        row.Padding = new Thickness(row.Padding.Left, row.Padding.Top, 40, row.Padding.Bottom);
        var destroy = new Button
        {
            Style = (Style)FindResource("SpRound"), Width = 28, Height = 28,
            Content = Icon("\uE74D", 13, Token("Danger")), ToolTip = "彻底删除",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 2),
        };
        AutomationProperties.SetName(destroy, $"彻底删除「{share.Title}」");
        destroy.Click += (_, _) => AskDestroy(share);
        var stack = new Grid();
        stack.Children.Add(row);
        stack.Children.Add(destroy);
        _rowsHost.Children.Add(stack);
    }

    /// <summary>
    /// A leading surrogate pair is kept whole so an emoji-led title stays intact; otherwise the
    /// first character is upper-cased, e.g. "alpha" gives "A".
    /// </summary>
    private static string Initial(string name) => name.Length switch
    {
        0 => "",
        _ when char.IsSurrogate(name[0]) && name.Length > 1 => name[..2],
        _ => name[..1].ToUpperInvariant(),
    };

    /// <summary>
    /// Box members already in Members are not counted twice: 3 members, 1 one-way and 2 box members
    /// (one of them also a member) give 3 + 1 + 1 = 5.
    /// </summary>
    private static int HeadCount(WebShare share)
        => share.Members.Count + share.Oneway.Count
           + share.BoxMembers.Count(member => !share.Members.Contains(member.AgentId));

    /// <summary>
    /// A space that has never synced has no LastSyncAt and is not treated as failed.
    /// </summary>
    private static bool SyncFailed(WebShare share) => share.LastSyncAt != null && share.LastSyncOk == 0;

    private Button ShareRow(WebShare share)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var archived = share.IsArchived;
        var glyph = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
            Background = archived ? Tint("PrimaryText", 0.06) : Tint("SpBrand", 0.12),
            Child = new TextBlock
            {
                Text = Initial(share.Title), FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = archived ? Tint("PrimaryText", 0.45) : Token("SpBrand"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        grid.Children.Add(glyph);
        var body = new StackPanel { Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Text(share.Title, 14, archived ? Tint("PrimaryText", 0.55) : Token("PrimaryText"),
            FontWeights.Medium));
        var meta = $"{HeadCount(share)} 人" + (string.IsNullOrEmpty(share.Purpose) ? "" : " · " + share.Purpose);
        body.Children.Add(Text(meta, 12, Tint("PrimaryText", 0.5)));
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        // Archived spaces never show the red sync-failure dot.
        UIElement? marker = !archived && SyncFailed(share)
            ? new Ellipse { Width = 7, Height = 7, Fill = Token("Danger"), ToolTip = "同步失败" }
            : null;
        if (marker is FrameworkElement mark)
        {
            mark.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(mark, 2);
            grid.Children.Add(mark);
        }
        var row = new Button
        {
            Style = (Style)FindResource("SpRow"), Content = grid,
            Tag = _special == null && _selectedId == share.Id ? "on" : "off",
        };
        // 读屏按空间名报出这一行
        AutomationProperties.SetName(row, share.Title);
        // The id is copied into a local so the click handler does not keep the whole share object
        // alive.
        var id = share.Id;
        row.Click += (_, _) => SelectShare(id);
        return row;
    }

    /// <summary>
    /// The placeholder mirrors a real row: a 32-square avatar and two text bars.
    /// </summary>
    private UIElement SkeletonRow()
    {
        var grid = new Grid { Margin = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Skeleton(32, 32, 8));
        var body = new StackPanel { Margin = new Thickness(10, 2, 0, 0) };
        body.Children.Add(Skeleton(120, 12, 6));
        var second = Skeleton(170, 10, 6);
        second.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(second);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    private void SelectShare(long id)
    {
        // Clicking the row that is already selected does nothing, so the detail pane is not
        // redrawn.
        if (_special == null && _selectedId == id) return;
        _selectedId = id;
        _special = null;
        UpdateSelectionMarks();
        RenderDetail(true);
    }

    private void SelectSpecial(string what)
    {
        if (_special == what) return;
        _special = what;
        UpdateSelectionMarks();
        RenderDetail(true);
    }

    /// <summary>只改高亮，不重画列表</summary>
    private void UpdateSelectionMarks()
    {
        // Must apply the same rule as ShareRow and RenderBanner: a space row is lit only when no
        // special view is open.
        foreach (var (id, button) in _rowButtons)
            button.Tag = _special == null && _selectedId == id ? "on" : "off";
        if (_inviteButton != null) _inviteButton.Tag = _special == "invites" ? "on" : "off";
    }

    /// <summary>保留仍可见的选中；全是系统空间时显示引导，否则选第一个非归档空间</summary>
    private void EnsureSelection()
    {
        // An existing selection is kept as long as the space is still in AllShares, even if the
        // current search hides it.
        if (_selectedId is { } current && AllShares.Any(share => share.Id == current)) return;
        // The `or` pattern only covers the View test. The guide appears only with no special view,
        // in "created" or "mine", with at least one space, every space system-generated, and an
        // empty search.
        if (_special == null && View is "created" or "mine"
            && AllShares.Count > 0 && AllShares.All(share => share.IsSystem)
            && string.IsNullOrWhiteSpace(_search.Text))
        {
            _selectedId = null;
            _special = "guide";
            return;
        }
        var shown = SharedWorkspacePage.Filter(AllShares, _search.Text, DataOrEmpty);
        // Otherwise the first active match is chosen, then any match, and null when nothing
        // matches.
        _selectedId = shown.FirstOrDefault(share => !share.IsArchived)?.Id ?? shown.FirstOrDefault()?.Id;
    }

    /// <summary>上下键挪选中：顺着当前列表里的顺序走（归档默认收在下面）</summary>
    private bool MoveSelection(int delta)
    {
        if (_rowOrder.Count == 0) return false;
        // With a special view open or no listed selection, at is -1, so any key press lands on the
        // first row.
        var at = _special == null && _selectedId is { } current ? _rowOrder.IndexOf(current) : -1;
        // Moves are clamped to the ends: with 4 rows at index 3, +1 gives 4 and clamps to 3.
        var target = Math.Clamp(at < 0 ? 0 : at + delta, 0, _rowOrder.Count - 1);
        // SelectShare runs before focus moves, so the highlight and detail pane are updated by the
        // time the row is focused.
        SelectShare(_rowOrder[target]);
        _rowButtons[_rowOrder[target]].Focus();
        _rowButtons[_rowOrder[target]].BringIntoView();
        return true;
    }
}
