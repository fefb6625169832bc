/*
 * Builds the detail pane of the shared-spaces panel as WPF elements in code. RenderDetail clears
 * the tab bookkeeping, lets BuildDetail pick one view from the panel's state, and mounts that view
 * in DetailPane. For a selected share, ShareDetail lays out a header, a tab strip and a scrollable
 * body host. It records the tab buttons in _tabButtons and the host in _tabBodyHost, so SwitchTab
 * and PaintTabs can later swap the body and restyle the strip without rebuilding the header.
 * ActionBar and SyncBanner choose the header controls from the share's role, archive and sync
 * flags.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel
{
    private void RenderDetail(bool animate)
    {
        // Both fields are reset before building because only ShareDetail refills them. Every other
        // view leaves them empty, so SwitchTab returns early and PaintTabs has nothing to restyle
        // from a share that is no longer shown.
        _tabBodyHost = null;
        _tabButtons.Clear();
        var view = BuildDetail();
        DetailPane.Child = view;
        if (animate)
        {
            RiseIn(view, 8);
        }
    }

    private UIElement BuildDetail()
    {
        // The checks run in priority order: the special pages win over a load error, and a load
        // error wins over loading. A selected id that no longer matches any share falls through to
        // the empty or prompt state.
        if (_special == "invites")
        {
            return InvitesView();
        }

        if (_special == "guide")
        {
            return GuideView();
        }

        if (_loadError is { } failure)
        {
            return Centered("\uE783", "协作空间没加载出来", failure,
                Outline("\uE72C", "重试", ReloadFromScratch, true));
        }

        // A null _role is treated the same as loading, so a share's detail, whose action bar reads
        // _role, is not built until the role is known.
        if (_loading || _role == null)
        {
            return DetailSkeleton();
        }

        if (_selectedId is { } id
            && AllShares.FirstOrDefault(share => share.Id == id) is { } share)
        {
            return ShareDetail(share);
        }

        return AllShares.Count == 0
            ? EmptyState()
            : Centered("\uE8B7", "选一个空间看看", "左边点一个空间，这里会显示成员、文件和最近动态。", null);
    }

    /// <summary>
    /// The icon, heading and body are stacked and centred, with a width capped at 420. The optional
    /// action button is re-aligned to the centre and given an 18-unit top gap before it is added.
    /// </summary>
    private UIElement Centered(string glyph, string title, string body, Button? action = null)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 420,
            Margin = new Thickness(32),
        };
        var icon = Icon(glyph, 28, Tint("PrimaryText", 0.3));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        var heading = Text(title, 16, Token("PrimaryText"),
            FontWeights.SemiBold, new Thickness(0, 14, 0, 0), wrap: true);
        heading.TextAlignment = TextAlignment.Center;
        stack.Children.Add(heading);
        var description = Text(body, 13, Tint("PrimaryText", 0.55),
            margin: new Thickness(0, 6, 0, 0), wrap: true);
        description.TextAlignment = TextAlignment.Center;
        description.LineHeight = 20;
        stack.Children.Add(description);
        if (action != null)
        {
            action.HorizontalAlignment = HorizontalAlignment.Center;
            action.Margin = new Thickness(0, 18, 0, 0);
            stack.Children.Add(action);
        }

        return stack;
    }

    private UIElement DetailSkeleton()
    {
        // The placeholder follows the share header's outline: a title bar, a meta line and a
        // purpose line, then six card blocks in a wrap panel.
        var stack = new StackPanel { Margin = new Thickness(28, 28, 56, 0) };
        stack.Children.Add(Skeleton(220, 22, 6));
        var meta = Skeleton(360, 12, 6);
        meta.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(meta);
        var purpose = Skeleton(260, 10, 6);
        purpose.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(purpose);

        var cards = new WrapPanel { Margin = new Thickness(0, 36, 0, 0) };
        for (var index = 0; index < 6; index++)
        {
            Gap(cards, Skeleton(180, 40, 8), 10, 10);
        }

        stack.Children.Add(cards);
        return stack;
    }

    private UIElement ShareDetail(WebShare share)
    {
        // The first element of NodeOf's result marks a box-backed share. It decides the extra
        // badge, which tabs exist, the invite button and which sync banner is shown.
        var (fromBox, _) = NodeOf(share);
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel { Margin = new Thickness(28, 24, 56, 0) };
        var title = new WrapPanel();
        title.Children.Add(Text(share.Title, 24, Token("PrimaryText"), FontWeights.Bold));
        if (share.IsArchived)
        {
            title.Children.Add(Badge("\uE7B8", "已归档", Tint("PrimaryText", 0.07), Tint("PrimaryText", 0.6)));
        }

        if (share.IsSystem)
        {
            title.Children.Add(Badge(null, "系统生成", Tint("PrimaryText", 0.07), Tint("PrimaryText", 0.6)));
        }

        if (fromBox)
        {
            title.Children.Add(Badge(null, "盒内盘", Tint("SpBrand", 0.1), Token("SpBrand")));
        }

        // The collaborator badge takes precedence. The "managed by" badge appears only for shares
        // that are neither collaborator, manageable nor system-generated.
        if (share.IsCollaborator)
        {
            var owner = SharedWorkspacePage.CreatorDisplay(share);
            var tag = Badge(null, "一起管理", Tint("SpBrand", 0.1), Token("SpBrand"));
            tag.ToolTip = $"空间是 {owner} 建的，你的 Agent 是这里的成员，所以你也能改名称用途、加自己的 Agent、拉同事；归档、删除和移出别人只有 {owner} 能做。";
            title.Children.Add(tag);
        }
        else if (!share.CanManage && !share.IsSystem)
        {
            var readOnly = Badge(null, "由 " + SharedWorkspacePage.CreatorDisplay(share) + " 管理",
                Tint("PrimaryText", 0.07), Tint("PrimaryText", 0.6));
            readOnly.ToolTip = "空间是对方建的，成员和设置由对方管理；你的 Agent 在里面照常干活，随时可以撤出。";
            title.Children.Add(readOnly);
        }

        header.Children.Add(title);

        header.Children.Add(Text(
            string.IsNullOrEmpty(share.Purpose) ? "还没写用途" : share.Purpose,
            14,
            string.IsNullOrEmpty(share.Purpose) ? Tint("PrimaryText", 0.4) : Token("SecondaryText"),
            margin: new Thickness(0, 6, 0, 0),
            wrap: true));

        // The creator line and the creation time are joined with a dot separator. If both are
        // absent, an empty text line is still added.
        var facts = new List<string>();
        var creator = SharedWorkspacePage.CreatorLine(share, _me?.Username);
        if (!string.IsNullOrEmpty(creator))
        {
            facts.Add(creator);
        }

        if (!string.IsNullOrEmpty(share.CreatedAt))
        {
            facts.Add("创建于 " + SharedWorkspacePage.LocaleTime(share.CreatedAt));
        }

        header.Children.Add(Text(string.Join("  ·  ", facts), 12, Tint("PrimaryText", 0.45),
            margin: new Thickness(0, 6, 0, 0), wrap: true));

        header.Children.Add(ActionBar(share, fromBox));
        if (SyncBanner(share, fromBox) is { } banner)
        {
            header.Children.Add(banner);
        }

        layout.Children.Add(header);

        // The members tab is always first, and its label carries the head count. Box-backed shares
        // get only members and permissions; for example, the files and activity tabs are omitted.
        var tabs = new List<(string Key, string Label)>
        {
            ("members", $"成员 {HeadCount(share)}"),
        };
        if (!fromBox)
        {
            tabs.Add(("files", "文件"));
            tabs.Add(("activity", "最近动态"));
        }

        tabs.Add(("permissions", "权限"));
        // If the remembered _detailTab is not offered for this share, for example "files" after
        // selecting a box-backed share, it falls back to members. This keeps PaintTabs and TabBody
        // in agreement.
        if (tabs.All(tab => tab.Key != _detailTab))
        {
            _detailTab = "members";
        }

        var tabRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(28, 18, 28, 0) };
        foreach (var (key, label) in tabs)
        {
            const int GlyphSize = 14;
            var shownLabel = label;

            var text = Text(shownLabel, GlyphSize, Token("PrimaryText"), null);
            var line = new Border
            {
                Height = 2,
                CornerRadius = new CornerRadius(1),
                Background = Token("SpBrand"),
                VerticalAlignment = VerticalAlignment.Bottom,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            var cell = new Grid();
            var button = new Button
            {
                Style = (Style)FindResource("SpSeg"),
                Content = text,
                Padding = new Thickness(2, 8, 2, 10),
            };
            cell.Children.Add(button);
            cell.Children.Add(line);
            cell.Margin = new Thickness(0, 0, 24, 0);

            var tabKey = key;
            button.Click += (_, _) => SwitchTab(share, tabKey);
            tabRow.Children.Add(cell);

            // The key, button, label and underline are kept together so that PaintTabs can restyle
            // every tab without searching the visual tree.
            _tabButtons.Add((key, button, text, line));
        }

        var divider = new Border { Child = tabRow, BorderBrush = Token("Divider"), BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(divider, 1);
        layout.Children.Add(divider);

        _tabBodyHost = new Border();
        var scroller = new ScrollViewer
        {
            Content = _tabBodyHost,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        Grid.SetRow(scroller, 2);
        layout.Children.Add(scroller);

        // The initial selection is styled without the underline animation, and the body is built
        // only after _tabBodyHost exists.
        PaintTabs(false);
        _tabBodyHost.Child = TabBody(share);
        return layout;
    }

    private void SwitchTab(WebShare share, string key)
    {
        // Clicking the active tab does nothing. A null host means the pane no longer shows a
        // share, so there is nowhere to put a body.
        if (_detailTab == key || _tabBodyHost == null)
        {
            return;
        }

        _detailTab = key;
        PaintTabs(animateLine: true);
        var body = TabBody(share);
        _tabBodyHost.Child = body;
        RiseIn(body, 6);
    }

    private void PaintTabs(bool animateLine)
    {
        foreach (var (key, button, label, line) in _tabButtons)
        {
            var on = key == _detailTab;
            button.Tag = on ? "on" : "off";
            label.Foreground = on ? Token("PrimaryText") : Tint("PrimaryText", 0.55);
            label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            // The underline is set to Hidden rather than Collapsed so it keeps its space, and the
            // tab row does not shift when the selection changes.
            line.Visibility = on ? Visibility.Visible : Visibility.Hidden;

            // Only the newly selected tab animates, and only when the caller asks for it and
            // Motion is on. Its underline grows from 20% to full width around the centre origin
            // set in ShareDetail.
            if (on && animateLine && Motion)
            {
                var scale = new ScaleTransform(0.2, 1);
                line.RenderTransform = scale;
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.2, 1, SlideTime) { EasingFunction = EaseOut });
            }
        }
    }

    private UIElement TabBody(WebShare share)
    {
        var stack = new StackPanel { Margin = new Thickness(28, 20, 28, 28) };
        // Any key that is not listed, including "members", renders the members tab.
        switch (_detailTab)
        {
            case "files":
                FilesTab(stack, share);
                break;
            case "activity":
                ActivityTab(stack, share);
                break;
            case "permissions":
                PermissionsTab(stack, share);
                break;
            default:
                MembersTab(stack, share);
                break;
        }

        return stack;
    }

    private UIElement ActionBar(WebShare share, bool isBox)
    {
        // LastChildFill is off so that the archive button docked to the right stays at the right
        // edge instead of stretching across the bar.
        var bar = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        // The branches are tried in order: collaborator, then non-manager, then archived
        // manageable share, then active manageable share. Each branch returns its own set of
        // buttons.
        if (share.IsCollaborator)
        {
            CollaboratorActions(bar, share, isBox);
            return bar;
        }

        if (!share.CanManage)
        {
            JoinedActions(bar, share);
            return bar;
        }

        if (share.IsArchived)
        {
            // A no-op callback is passed to Outline and the real handler is attached afterwards.
            // This lets the handler receive the button it belongs to, which does not exist yet
            // while Outline's arguments are being built.
            var restore = Outline("\uE72C", "恢复", () => { }, true);
            restore.Click += (_, _) => AskArchiveToggle(share, restore);
            restore.Margin = new Thickness(0, 0, 8, 0);
            bar.Children.Add(restore);
            var destroy = Outline("\uE74D", "彻底删除", () => { }, true);
            destroy.Content = Label("\uE74D", "彻底删除", Token("Danger"), 14, 13);
            destroy.BorderBrush = Tint("Danger", 0.3);
            destroy.Click += (_, _) => AskDestroy(share, destroy);
            bar.Children.Add(destroy);
            return bar;
        }

        var manage = Primary("空间设置",
            () => OpenEditor(SharedWorkspaceEditor.Edit(share), share.Groups.Count > 0),
            glyph: "\uE70F",
            enabled: true,
            padding: new Thickness(14, 7, 14, 7));
        manage.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(manage);
        // The invite button is shown only for shares that are not box-backed, and only when the
        // current role is "user" or "admin".
        if (!isBox && _role is "user" or "admin")
        {
            var invite = Outline("\uE8FA", "拉同事的 Agent", () => OpenInvite(share), true);
            bar.Children.Add(invite);
        }

        var archive = Outline("\uE7B8", "归档", () => { }, true);
        archive.Foreground = Token("SecondaryText");
        archive.Content = Label("\uE7B8", "归档", Token("SecondaryText"), 14, 13);
        archive.BorderBrush = System.Windows.Media.Brushes.Transparent;
        archive.ToolTip = "归档后成员看不到这个空间，文件全部保留，随时可以恢复";
        archive.Click += (_, _) => AskArchiveToggle(share, archive);
        DockPanel.SetDock(archive, Dock.Right);
        bar.Children.Add(archive);
        return bar;
    }

    private UIElement? SyncBanner(WebShare share, bool isBox)
    {
        if (isBox)
        {
            // A box-backed share always gets a status line. It shows the time since the box last
            // pulled, measured against _now(), or a waiting message if no pull time is recorded.
            var pulled = share.BoxLastPullAt is { } boxPull
                ? "盒子上次拉取：" + SharedWorkspacePage.RelativeTime(
                    SharedWorkspaceWeb.ParseTime(boxPull), _now())
                : "等待盒子拉取（盒子每分钟自动同步）";
            return Text(pulled, 12, Tint("PrimaryText", 0.45), margin: new Thickness(0, 12, 0, 0), wrap: true);
        }

        // For other shares the banner appears only when the share is not archived and SyncFailed
        // reports a failure; in every other case nothing is added.
        if (share.IsArchived || !SyncFailed(share))
        {
            return null;
        }

        var row = new DockPanel();
        // Only managers get the retry button. It is docked right and added before the icon and
        // text, so the last child, the text stack, fills the remaining width.
        if (share.CanManage)
        {
            var retry = Outline("\uE72C", "重试同步", () => { }, true);
            retry.Padding = new Thickness(10, 4, 10, 4);
            retry.Background = Token("PanelBackground");
            retry.Click += (_, _) => RetrySyncAsync(share.NodeId, retry);
            retry.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(retry, Dock.Right);
            row.Children.Add(retry);
        }

        var error = Icon("\uE783", 14, Token("Danger"), new Thickness(0, 0, 8, 0));
        DockPanel.SetDock(error, Dock.Left);
        row.Children.Add(error);
        // A null or empty LastSyncError is shown with a fallback reason instead of a blank
        // message.
        var reason = share.LastSyncError is { Length: > 0 } raw ? raw : "原因未知";
        var detail = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        detail.Children.Add(Text("同步失败：" + reason, 13, Token("Danger"), FontWeights.Medium, wrap: true));
        detail.Children.Add(Text(
            SharedWorkspacePage.LocaleTime(share.LastSyncAt) + " · 成员暂时看不到最新的改动",
            12, Tint("Danger", 0.75), wrap: true));
        row.Children.Add(detail);

        var container = Box(row, new Thickness(14, 10, 10, 10), 12, Blend("Danger", 0.06));
        container.Margin = new Thickness(0, 14, 0, 0);
        return container;
    }
}
