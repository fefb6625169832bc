/*
 * Builds the members tab of a shared-space detail panel as stacked WPF sections of clickable
 * person cards. MembersTab chooses a layout from NodeOf: a box node gets only a read-write list
 * and a read-only list, while other nodes get leader, group, ungrouped, observer and
 * pending-invite sections in that order. Section splits each list into the current user's agents
 * and colleagues' agents through IsOthers, and Person, PersonCard and Clickable turn each seat
 * into a card. Pending invites are cached per share in _shareInvites and loaded once in the
 * background, guarded by _shareInvitesLoading, after which the tab is rebuilt. InspectFor and
 * RetryInspect work the same way over the _inspects cache of file data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using EllaRa.App.Services;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel : DialogPanel
{
    private void MembersTab(StackPanel body, WebShare share)
    {
        var (isBox, _) = NodeOf(share);
        // The leader is left out here because it gets its own section, so it is not listed twice.
        var memberAgents = share.Members.Where(agent => agent != share.Leader).ToList();
        // Box members are split by their exact mode string, so a mode other than "rw" or "r" lands
        // in neither list.
        var rwMembers = share.BoxMembers.Where(member => member.Mode == "rw").ToList();
        var readMembers = share.BoxMembers.Where(member => member.Mode == "r").ToList();
        // The box layout returns early, so groups, box members and pending invites are never shown
        // for a box node.
        if (isBox)
        {
            Section(body, share, "成员", "可读写",
                share.Members.Select(agent => new Seat(agent, null, false, "box", null)).ToList(), "还没有成员");
            Section(body, share, "旁观", "只读",
                share.Oneway.Select(entry => new Seat(entry.Agent, null, true, "box", null)).ToList(), "没有旁观");
            return;
        }
        Section(body, share, "总负责人", "分工、验收，所有成员的文件都能看能改", share.Leader == null ? [] : [new Seat(share.Leader, "总负责人", false, "leader", null)], "没设总负责人，所有成员平等协作");
        // The set holds everyone in any group, compared ordinally, and keeps them out of the
        // ungrouped section. An agent in two groups still shows in both group sections.
        var grouped = share.Groups.SelectMany(group => group.Members).ToHashSet(StringComparer.Ordinal);
        foreach (var group in share.Groups)
        {
            Section(body, share, group.Name, "小组", group.Members.Select(agent => new Seat(agent, group.Leader == agent ? "组长" : null, false, "member", group.Name)).ToList(), "这个小组还没有人");
        }
        // The title and empty text depend on whether groups exist. Read-write box members are
        // added after the ungrouped agents and get a box badge.
        Section(body, share, share.Groups.Count > 0 ? "未分组成员" : "成员", "一起干活，公共文件能看能改",
            [.. memberAgents.Where(agent => !grouped.Contains(agent)).Select(agent => new Seat(agent, null, false, "member", null)),
             .. rwMembers.Select(member => new Seat(member.AgentId, "盒子", false, "box", null))], share.Groups.Count > 0 ? "都分进小组了" : "还没有成员");
        // Observers whose mode is "rw" get a legacy-config badge and a "legacy" kind. All other
        // observers get "observer". Both kinds are faded.
        Section(body, share, "旁观", "只能看，不能改",
            [.. share.Oneway.Select(entry => new Seat(entry.Agent, entry.Mode == "rw" ? "可改·旧配置" : null, true, entry.Mode == "rw" ? "legacy" : "observer", null)),
             .. readMembers.Select(member => new Seat(member.AgentId, "盒子", true, "box", null))], "没有旁观");
        // Pending invites come last and may add nothing on this pass while they are still loading.
        PendingSection(body, share);
    }

    /// <summary>
    /// With no signed-in user, 0 is passed as the user id.
    /// </summary>
    private bool IsOthers(WebShare share, string agentId) => SharedWorkspacePage.IsOthersAgent(share, agentId, _me?.Id ?? 0L);

    private void Section(StackPanel body, WebShare share, string title, string hint, IReadOnlyList<Seat> seats, string empty)
    {
        var titleText = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        titleText.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold, Foreground = Token("PrimaryText") });
        // The count is shown only for a non-empty list, so an empty section shows just its title,
        // hint and placeholder.
        if (seats.Count > 0) titleText.Inlines.Add(new Run($"  {seats.Count}") { Foreground = Tint("PrimaryText", 0.45) });
        titleText.Inlines.Add(new Run($"   {hint}") { FontSize = 12, Foreground = Tint("PrimaryText", 0.45) });
        body.Children.Add(titleText);
        if (seats.Count == 0) { body.Children.Add(Text(empty, 13, Tint("PrimaryText", 0.4), null, new Thickness(0, 0, 0, 20), true)); return; }
        // Own agents come first. Example: 2 mine and 3 others give a mine row with 4, then the
        // colleagues' subheading with 3, then an others row with 12. With no own agents, others
        // show without the subheading.
        var mine = seats.Where(seat => !IsOthers(share, seat.Agent)).ToList();
        var others = seats.Where(seat => IsOthers(share, seat.Agent)).ToList();
        if (mine.Count > 0)
        {
            Wrap(body, mine, others.Count > 0 ? 4 : 12, share);
        }
        if (others.Count > 0)
        {
            if (mine.Count > 0)
                body.Children.Add(Text($"同事的 Agent · {others.Count}", 12, AmberText, FontWeights.Medium, new Thickness(0, 2, 0, 6)));
            Wrap(body, others, 12, share);
        }
    }

    private void PendingSection(StackPanel body, WebShare share)
    {
        // Pending invites are hidden for shares the user cannot edit and for archived shares.
        if (!share.CanEdit || share.IsArchived)
        {
            return;
        }
        // On a cache miss the load starts once: HashSet.Add returns false while a load is in
        // flight, so repeated renders don't fire more requests. The section appears on the rebuild
        // after loading.
        if (!_shareInvites.TryGetValue(share.Id, out var invites))
        {
            if (_shareInvitesLoading.Add(share.Id))
            {
                _ = LoadShareInvitesAsync(share);
            }
            return;
        }
        // Several invites for one agent collapse to the first, so each agent has one card.
        var grouped = invites.GroupBy(invite => invite.AgentId).Select(group => group.First()).ToList();
        // An empty list renders nothing, not even the header.
        if (grouped.Count == 0)
        {
            return;
        }
        var titleText = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        titleText.Inlines.Add(new Run("等对方同意") { FontWeight = FontWeights.SemiBold, Foreground = Token("PrimaryText") });
        titleText.Inlines.Add(new Run($"  {grouped.Count}") { Foreground = Tint("PrimaryText", 0.45) });
        titleText.Inlines.Add(new Run("   对方点了同意才会进来") { FontSize = 12, Foreground = Tint("PrimaryText", 0.45) });
        body.Children.Add(titleText);
        var wrap = Wrap();
        wrap.Margin = new Thickness(0, 0, 0, 12);
        foreach (var invite in grouped)
        {
            Gap(wrap, PendingPerson(share, invite), 8, 8);
        }
        body.Children.Add(wrap);
    }

    private async Task LoadShareInvitesAsync(WebShare share)
    {
        // A failed request still stores an empty array, so the key exists and later renders
        // neither retry nor show a pending section.
        var result = await _api("GET", $"/api/admin/shared-workspaces/{share.Id}/invites", null, null);
        _shareInvitesLoading.Remove(share.Id);
        _shareInvites[share.Id] = result.Ok ? SharedWorkspaceWeb.ParseShareInvites(result.Data) : Array.Empty<WebShareInvite>();
        // The tab is rebuilt only if the user is still on this share's members tab with no special
        // view open. The share is looked up again by id from AllShares rather than reusing the
        // captured object.
        if (_special == null && _selectedId == share.Id && _detailTab == "members" && _tabBodyHost != null)
        {
            var latest = AllShares.FirstOrDefault(item => item.Id == share.Id);
            if (latest != null)
            {
                _tabBodyHost.Child = TabBody(latest);
            }
        }
    }

    private UIElement PendingPerson(WebShare share, WebShareInvite invite)
    {
        // The agent id stands in when the invite has no name.
        var raw = invite.AgentName ?? invite.AgentId;
        var card = PersonCard(raw,
            string.IsNullOrEmpty(invite.Owner) ? "" : "来自 " + invite.Owner,
            "待确认", true, true);
        // Mode "r" reads as observer. Any other mode reads as member.
        card.ToolTip = (invite.Mode == "r" ? "旁观" : "成员") + " · 等对方同意 · 点开可以撤回";
        Clickable(card, () => OpenPendingCard(share, invite));
        return card;
    }

    private (bool, string?) NodeOf(WebShare share)
    {
        // In aggregate mode the box flag comes from the matching node and is false when none
        // matches. Otherwise the page-level NodeIsBox is used. The name is null without a match.
        var node = DataOrEmpty.Nodes.FirstOrDefault(item => item.NodeId == share.NodeId);
        return (IsAggregate ? node?.IsBox == true : DataOrEmpty.NodeIsBox, node?.NodeName);
    }

    private UIElement Person(WebShare share, Seat seat)
    {
        var agent = seat.Agent;
        var name = SharedWorkspacePage.DisplayName(DataOrEmpty, share, agent);
        var others = IsOthers(share, agent);
        // A colleague's agent shows its owners. An own agent is labelled only when someone is
        // signed in and the share lists agent people.
        var sub = others ? SharedWorkspacePage.OwnersLabel(share, agent) : (_me == null || share.AgentPeople.Count == 0 ? "" : "我的 Agent");
        var card = PersonCard(name, sub, seat.Badge, seat.Faded, others);
        card.ToolTip = "点开看详情";
        Clickable(card, () => OpenMemberCard(share, seat));
        return card;
    }

    /// <summary>
    /// Opening needs both press and release on the card: leaving in between clears the flag.
    /// Marking press and release handled keeps the click from reaching parent elements.
    /// </summary>
    private static void Clickable(Border card, Action open)
    {
        card.Cursor = Hand;
        var pressed = false;
        card.MouseLeftButtonDown += (_, e) => { pressed = true; e.Handled = true; };
        card.MouseLeave += (_, _) => pressed = false;
        card.MouseLeftButtonUp += (_, e) =>
        {
            if (pressed) { pressed = false; e.Handled = true; open(); }
        };
    }

    private Border PersonCard(string name, string sub, string? badge, bool faded, bool others)
    {
        // There are three columns: the avatar, the texts that take the remaining width, and an
        // optional badge.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var accent = others ? AmberText : Token("SpBrand");
        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            VerticalAlignment = VerticalAlignment.Center,
            Background = faded ? Tint("PrimaryText", 0.07) : (others ? Tint("Warning", 0.16) : Tint("SpBrand", 0.12)),
            Child = new TextBlock { Text = Initial(name), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = faded ? Tint("PrimaryText", 0.45) : accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        body.Children.Add(avatar);
        var texts = new StackPanel { Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Text(name, 13.5, faded ? Tint("PrimaryText", 0.55) : Token("PrimaryText")));
        if (sub.Length > 0) texts.Children.Add(Text(sub, 11, others ? AmberText : Tint("PrimaryText", 0.45)));
        Grid.SetColumn(texts, 1);
        body.Children.Add(texts);
        if (badge != null)
        {
            var pill = Box(Text(badge, 11, faded ? Tint("PrimaryText", 0.55) : accent, FontWeights.Medium),
                new Thickness(5, 1, 5, 1), 4, faded ? Tint("PrimaryText", 0.07) : (others ? Tint("Warning", 0.14) : Tint("SpBrand", 0.1)), null, 1);
            pill.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(pill, 2);
            body.Children.Add(pill);
        }
        // Faded cards get no fill. Colleague cards use the amber fill.
        var fill = faded ? null : (others ? AmberFill : Tint("PrimaryText", 0.035));
        var card = Box(body, new Thickness(10, 8, 12, 8), 12, fill, null, 1);
        // Faded cards get a dashed outline laid over the body. The body is detached first because
        // a WPF element can have only one parent. The padding moves to the body margin so the dash
        // sits on the card edge, and the rectangle ignores hit tests so clicks still reach the
        // card.
        if (faded)
        {
            var dash = new Rectangle { RadiusX = 12, RadiusY = 12, Stroke = Tint("PrimaryText", 0.2), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
            var wrap = new Grid();
            card.Child = null;
            wrap.Children.Add(body);
            card.Child = wrap;
            card.Padding = new Thickness(0);
            body.Margin = new Thickness(10, 8, 12, 8);
            wrap.Children.Add(dash);
            card.Background = System.Windows.Media.Brushes.Transparent;
            card.MouseEnter += (_, _) => card.Background = Tint("PrimaryText", 0.04);
            card.MouseLeave += (_, _) => card.Background = System.Windows.Media.Brushes.Transparent;
        }
        else
        {
            // Leaving the card restores the same fill that was set at creation.
            var hover = others ? AmberEdge : Tint("PrimaryText", 0.07);
            card.MouseEnter += (_, _) => card.Background = hover;
            card.MouseLeave += (_, _) => card.Background = fill;
        }
        // A fixed width keeps cards aligned in the wrap rows.
        card.Width = 248;
        card.MinHeight = 52;
        return card;
    }

    /// <summary>
    /// The glyph is optional. Without it the pill holds only the text.
    /// </summary>
    private Border Badge(string? glyph, string text, Brush fill, Brush foreground)
    {
        var body = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (glyph != null) body.Children.Add(Icon(glyph, 10, foreground, new Thickness(0, 0, 4, 0)));
        body.Children.Add(Text(text, 11, foreground));
        var pill = Box(body, new Thickness(6, 2, 6, 2), 5, fill, null, 1);
        pill.Margin = new Thickness(10, 0, 0, 0);
        pill.VerticalAlignment = VerticalAlignment.Center;
        return pill;
    }

    /// <summary>
    /// A cached success is returned. A cached failure shows an error with a retry button and
    /// returns null. The caller draws file data only on a non-null result.
    /// </summary>
    private WebInspect? InspectFor(WebShare share, StackPanel body)
    {
        if (_inspects.TryGetValue(share.Id, out var data))
        {
            if (data.Ok) return data;
            body.Children.Add(Centered("\uE783", "读不到这个空间的文件", data.Error ?? "节点暂时无法访问", RetryInspect(share)));
            return null;
        }
        // When no load is running, one is started. If it has already completed and stored a
        // result, the method recurses to draw that result at once.
        if (!_inspecting.Contains(share.Id) && LoadInspectAsync(share).IsCompleted && _inspects.ContainsKey(share.Id))
        {
            return InspectFor(share, body);
        }
        body.Children.Add(Text("正在读取文件…", 12, Tint("PrimaryText", 0.45), null, new Thickness(0, 0, 0, 12), true));
        // Six placeholder rows alternate between widths of 260 and 200, each with an 80-wide bar
        // on the right.
        for (var i = 0; i < 6; i++)
        {
            var skeleton = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            skeleton.Children.Add(Skeleton(i % 2 == 0 ? 260 : 200, 12, 6));
            var time = Skeleton(80, 10, 6);
            time.HorizontalAlignment = HorizontalAlignment.Right;
            skeleton.Children.Add(time);
            body.Children.Add(skeleton);
        }
        return null;
    }

    private Button RetryInspect(WebShare share)
    {
        // The variable is declared before assignment so the click handler can reach its own
        // button. Removing the cached failure lets the next InspectFor show loading rather than
        // the error.
        Button? retry = null;
        retry = Outline("\uE72C", "重试", () =>
        {
            _inspects.Remove(share.Id);
            Busy(retry!, "读取中…");
            _ = LoadInspectAsync(share);
        }, true);
        return retry;
    }
}
