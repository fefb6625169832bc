/*
 * Provides entrance and exit animations, loading placeholders and the share-detail actions for the
 * shared-spaces panel. Every animation helper checks the Motion gate, so with motion off elements
 * show in their final state and FadeOut removes them at once. Busy swaps a button's content for a
 * spinner and returns a restore delegate; the async revoke and leave calls use it to undo the swap
 * when a request fails. The Preview members set panel state fields such as _selectedId, _special
 * and _detailTab directly and then rerender. Member changes go to the invite endpoints for agents
 * IsOthers reports as someone else's; all other changes send a full editor payload that PATCHes
 * the whole workspace.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Text.Json.Nodes;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel : DialogPanel
{
    /// <summary>
    /// Both the panel's own s_motion switch and the Windows client-area animation setting must be
    /// on. Turning either off makes every helper here skip its transforms and animations.
    /// </summary>
    private static bool Motion => s_motion && SystemParameters.ClientAreaAnimation;

    // 卡片进门：又短又轻。
    private static void RiseIn(UIElement element, double distance = 8)
    {
        if (!Motion) return;
        // A new transform replaces any existing RenderTransform. For example, with distance 8 the
        // element starts 8 px lower and transparent, then reaches offset 0 and opacity 1 over
        // EnterTime.
        var lift = new TranslateTransform(0, distance);
        element.RenderTransform = lift;
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, EnterTime) { EasingFunction = EaseOut });
        lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(distance, 0, EnterTime) { EasingFunction = EaseOut });
    }

    // 弹层进场：侧板从右滑入，卡片 0.96→1 轻缩放。
    private static void PopIn(FrameworkElement card, bool fromRight = false)
    {
        if (!Motion) return;
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, EnterTime) { EasingFunction = EaseOut });
        // The slide moves 32 px from the right and returns early. Without the return, the scale
        // branch below would overwrite RenderTransform.
        if (fromRight)
        {
            var slide = new TranslateTransform(32, 0);
            card.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(32, 0, EnterTime) { EasingFunction = EaseOut });
            return;
        }
        var scale = new ScaleTransform(0.96, 0.96);
        // A centred origin makes the 0.96→1 scale grow from the middle rather than from the
        // top-left corner.
        card.RenderTransformOrigin = new Point(.5, .5);
        card.RenderTransform = scale;
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.96, 1, EnterTime) { EasingFunction = EaseOut });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.96, 1, EnterTime) { EasingFunction = EaseOut });
    }

    private static void FadeIn(UIElement element, Duration? time = null)
    {
        // When no duration is passed, EnterTime is used.
        if (Motion) element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, time ?? EnterTime) { EasingFunction = EaseOut });
    }

    // 动效退场：先动画透明到 0 再真正拆掉。reduce motion 当场收掉——
    // 不能"禁掉配置动画"之后忘了去收元素，那会遗留无法操作的幽灵层。
    private static void FadeOut(UIElement element, Action removed)
    {
        // Hit testing is turned off before anything else. The element then stops taking clicks
        // during the fade, and also in the no-motion path before removed runs.
        element.IsHitTestVisible = false;
        if (!Motion) { removed(); return; }
        // The animation has no From value, so it fades from the current opacity. removed runs only
        // from Completed, after the fade ends.
        var fade = new DoubleAnimation(0, ExitTime) { EasingFunction = EaseOut };
        fade.Completed += (_, _) => removed();
        element.BeginAnimation(OpacityProperty, fade);
    }

    // 骨架屏：数据没回来前铺的占位，浅色块轻微脉动。不用转圈——骨架屏回答的是「有什么会出来」。
    private Border Skeleton(double width, double height, double radius = 6)
    {
        var block = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(radius),
            Background = Tint("PrimaryText", .07),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        // Opacity pulses from 1 to .45 over 900 ms and back, forever. With motion off the block
        // stays static at full opacity.
        if (Motion)
            block.BeginAnimation(OpacityProperty, new DoubleAnimation(1, .45, new Duration(TimeSpan.FromMilliseconds(900)))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        return block;
    }

    // 转圈占位。传了 fill 就用它上色、轨道透明，不传则用默认配色。
    private static ProgressRing Spinner(double size, Brush? fill = null)
    {
        var ring = new ProgressRing { Width = size, Height = size, Thickness = 2, IsIndeterminate = true, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The track is made transparent only when a fill is given; otherwise both keep the ring's
        // defaults.
        if (fill != null)
        {
            ring.Fill = fill;
            ring.Track = Brushes.Transparent;
        }
        return ring;
    }

    // 按钮上的局部转圈：内容换成「转圈 + 文案」并禁点，返回 restore 还原。
    private Action Busy(Button button, string text)
    {
        // The original content and foreground are kept so the returned delegate can put them back.
        // When the content is a StackPanel ending in a TextBlock, that label's foreground is used
        // instead, so the spinner and text match the label colour.
        var content = button.Content;
        var foreground = button.Foreground;
        if (content is StackPanel panel && panel.Children is { Count: > 0 } children && children[^1] is TextBlock label)
            foreground = label.Foreground;
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(Spinner(13, foreground));
        row.Children.Add(Text(text, button.FontSize, foreground, margin: new Thickness(6, 0, 0, 0), wrap: false));
        button.Content = row;
        // Clicks are blocked through IsHitTestVisible rather than IsEnabled. The restore delegate
        // sets it back to true unconditionally.
        button.IsHitTestVisible = false;
        return () =>
        {
            button.Content = content;
            button.IsHitTestVisible = true;
        };
    }

    /// <summary>
    /// The Preview members drive panel state directly, without search, click or load handlers in
    /// between.
    /// </summary>
    internal void PreviewView(string view) => ChangeView(view);

    internal void PreviewSearch(string text) => _search.Text = text;

    internal void PreviewSelect(long shareId, string tab = "members")
    {
        _detailTab = tab;
        // Clearing _special makes the detail pane show the selected share rather than a special
        // view.
        _special = null;
        _selectedId = shareId;
        UpdateSelectionMarks();
        RenderDetail(false);
    }

    internal void PreviewSpecial(string what)
    {
        _special = what;
        UpdateSelectionMarks();
        RenderDetail(false);
    }

    internal void PreviewArchivedOpen()
    {
        _archivedOpen = true;
        RenderRows();
    }

    internal WebShare? PreviewShare(long shareId) => AllShares.FirstOrDefault(share => share.Id == shareId);

    internal void PreviewEdit(long shareId)
    {
        var share = PreviewShare(shareId);
        // An unknown id does nothing. Shares that have groups pass true as the flag PreviewCreate
        // passes as advancedOpen.
        if (share != null) OpenEditor(SharedWorkspaceEditor.Edit(share), share.Groups.Count > 0);
    }

    internal void PreviewCreate(string name, string purpose, int step, IReadOnlyList<string> members,
        string? leader, IReadOnlyList<string> observers, bool advancedOpen, bool roleHelpOpen)
    {
        var editor = SharedWorkspaceEditor.Create();
        editor.DisplayName = name;
        editor.Purpose = purpose;
        // All members and observers are added first, then roles are applied. An agent listed as
        // both member and observer ends up as observer because the observer roles are set last;
        // the leader role is overridden the same way if the leader is also an observer.
        foreach (var agent in members.Concat(observers)) editor.AddParticipant(agent);
        if (leader != null) editor.SetRole(leader, "leader");
        foreach (var agent in observers) editor.SetRole(agent, "observer");
        editor.Step = step;
        OpenEditor(editor, advancedOpen);
        // _roleHelpOpen is set after OpenEditor, and RefreshEditor then redraws the editor with
        // that flag.
        _roleHelpOpen = roleHelpOpen;
        RefreshEditor();
    }

    internal SharedWorkspaceEditor? PreviewEditor => _editor;

    internal void PreviewRefreshEditor() => RefreshEditor();

    internal void PreviewEditorScrollToEnd()
    {
        // The first layout pass makes the scroll extent current. The second renders the new
        // offset.
        UpdateLayout();
        _editorScroll?.ScrollToEnd();
        UpdateLayout();
    }

    private Task<SpaceApiResponse> MemberChangeCall(WebShare share, string agentId, string value)
    {
        // For agents that IsOthers reports as someone else's, only the invite is touched: DELETE
        // with agent_id as a query for "remove", otherwise PATCH with the new role. All other
        // agents are changed on a fresh editor built from the share, and the whole workspace
        // payload is PATCHed.
        if (IsOthers(share, agentId))
            return value == "remove"
                ? _api.Invoke("DELETE", $"/api/admin/shared-workspaces/{share.Id}/invites",
                    new Dictionary<string, string> { ["agent_id"] = agentId }, null)
                : _api.Invoke("PATCH", $"/api/admin/shared-workspaces/{share.Id}/invites",
                    null, new JsonObject { ["agent_id"] = agentId, ["role"] = value });
        var editor = SharedWorkspaceEditor.Edit(share);
        if (value == "remove") editor.RemoveParticipant(agentId);
        else editor.SetRole(agentId, value);
        return _api.Invoke("PATCH", $"/api/admin/shared-workspaces/{share.Id}", null,
            editor.BuildPayload(share.NodeId, NodeOf(share).Item1));
    }

    private void OpenPendingCard(WebShare share, WebShareInvite invite)
    {
        // The card title falls back to AgentId when there is no name. An empty Owner drops the
        // subtitle and uses a generic "对方" in the status row.
        var name = invite.AgentName ?? invite.AgentId;
        var (wrap, body, close) = SmallCard(name, invite.Owner.Length > 0 ? "来自 " + invite.Owner : null, others: true);
        InfoRow(body, "状态", "等 " + (invite.Owner.Length > 0 ? invite.Owner : "对方") + " 同意", AmberText);
        // Mode "r" shows the observer wording; any other mode shows the member wording.
        InfoRow(body, "进来后", invite.Mode == "r" ? "旁观：只看不改" : "成员：公共文件能看能改");
        if (invite.CreatedAt != null && invite.CreatedAt.Length > 0)
            InfoRow(body, "发出时间", SharedWorkspacePage.LocaleTime(invite.CreatedAt));
        body.Children.Add(Text("对方客户端右上角会弹一张邀请卡，点了同意它才会进来。", 12, Tint("PrimaryText", .45), margin: new Thickness(0, 2, 0, 0), wrap: true));
        if (share.CanManage && !share.IsArchived)
        {
            var actions = ButtonRow(new Thickness(0, 16, 0, 0));
            // revoke is declared before it is assigned so the click lambda can capture the button
            // itself and hand it to Busy.
            Button? revoke = null;
            revoke = Outline(null, "撤回邀请", () => _ = RevokeFromCardAsync(share, invite, close, revoke!));
            revoke.Content = Label(null, "撤回邀请", Token("Danger"));
            revoke.BorderBrush = Tint("Danger", .3);
            actions.Children.Add(revoke);
            body.Children.Add(actions);
        }
    }

    private async Task RevokeFromCardAsync(WebShare share, WebShareInvite invite, Action close, Button pressed)
    {
        var restore = Busy(pressed, "撤回中…");
        var result = await _api.Invoke("DELETE", $"/api/admin/shared-workspaces/{share.Id}/invites",
            new Dictionary<string, string> { ["agent_id"] = invite.AgentId }, null);
        // On failure the button is restored and the card stays open. On success the card closes,
        // and this share's cached invites and history are dropped before the share list refreshes.
        if (!result.Ok)
        {
            restore();
            ShowNotice(false, "没撤回：" + ErrorOf(result));
            return;
        }
        close();
        ShowNotice(true, "已撤回邀请");
        _shareInvites.Remove(share.Id);
        _histories.Remove(share.Id);
        RefreshShares();
    }

    private void JoinedActions(DockPanel bar, WebShare share)
    {
        // Collects the current user's agents in this share, tagged with a role label: members as
        // 成员 and one-way entries as 旁观. An agent is kept only when it is not someone else's and
        // _ownerInvites.Joined has a row for this share and agent. With no Distinct here, an agent
        // in both lists appears twice.
        var mine = share.Members.Select(agent => (agent, role: "成员（公共文件能看能改）"))
            .Concat(share.Oneway.Select(entry => (agent: entry.Agent, role: "旁观（只看不改）")))
            .Where(item => !IsOthers(share, item.agent) && _ownerInvites.Joined.Any(row => row.ShareId == share.Id && row.AgentId == item.agent))
            .ToList();
        var creator = SharedWorkspacePage.CreatorDisplay(share);
        // With no own agents only explanatory text is shown, worded differently for system-created
        // spaces.
        if (mine.Count == 0)
        {
            bar.Children.Add(Text(share.IsSystem
                ? "系统按团队自动建的空间，成员由系统维护。"
                : "这个空间由 " + creator + " 管理，成员和设置只有 TA 能改。",
                13, Tint("PrimaryText", .5), wrap: true));
            return;
        }
        var summary = string.Join("；", mine.Select(item => $"你的「{SharedWorkspacePage.DisplayName(DataOrEmpty, share, item.agent)}」在这里当{item.role}"));
        if (mine.Count == 1)
        {
            var leave = LeaveButton(share, mine[0].agent, SharedWorkspacePage.DisplayName(DataOrEmpty, share, mine[0].agent), null);
            // The leave button is docked right and added before the hint. Because LastChildFill is
            // set and the hint is added last, the hint takes the remaining width; the adding order
            // matters.
            DockPanel.SetDock(leave, System.Windows.Controls.Dock.Right);
            bar.Children.Add(leave);
        }
        else
        {
            // 多个 Agent 时撤一个得点成员卡，这里只留一个撤出全部的动作。
            var leave = Outline(null, "把我的 Agent 撤出", () => { });
            leave.Content = Label(null, "把我的 Agent 撤出", Token("Danger"));
            leave.BorderBrush = Tint("Danger", .3);
            leave.ToolTip = "点成员卡可以一只一只撤";
            leave.Click += (_, _) => OpenConfirm("把我的 Agent 都撤出？",
                $"撤出后你的 {mine.Count} 个 Agent 都看不到「{share.Title}」里的文件，对方也看不到它们放进去的文件。想回来要 {creator} 重新邀请。",
                "撤出", true, () => _ = LeaveAllAsync(share, mine.Select(item => item.agent).ToList(), leave));
            DockPanel.SetDock(leave, System.Windows.Controls.Dock.Right);
            bar.Children.Add(leave);
        }
        var hint = Text(summary + "。成员和设置由 " + creator + " 管理。", 13, Tint("PrimaryText", .55), margin: new Thickness(0, 0, 16, 0), wrap: true);
        hint.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        bar.LastChildFill = true;
        bar.Children.Add(hint);
    }

    private void CollaboratorActions(DockPanel bar, WebShare share, bool isBox)
    {
        var manage = Primary("空间设置", () =>
        {
            OpenEditor(SharedWorkspaceEditor.Edit(share), false);
        }, "\uE70F", true, new Thickness(14, 7, 14, 7));
        manage.Margin = new Thickness(0, 0, 8, 0);
        manage.ToolTip = "改名称、用途，加减你自己的 Agent";
        bar.Children.Add(manage);
        if (!isBox && _role == "user")
            bar.Children.Add(Outline("\uE8FA", "拉同事的 Agent", () => OpenInvite(share)));
        // Distinct merges an agent listed both as a member and as one-way, so the count reflects
        // distinct agents. With zero own agents no leave button is added.
        var mine = share.Members.Concat(share.Oneway.Select(entry => entry.Agent))
            .Distinct(StringComparer.Ordinal)
            .Where(agent => !IsOthers(share, agent))
            .ToList();
        if (mine.Count == 1)
        {
            var leave = LeaveButton(share, mine[0], SharedWorkspacePage.DisplayName(DataOrEmpty, share, mine[0]), null);
            DockPanel.SetDock(leave, System.Windows.Controls.Dock.Right);
            bar.Children.Add(leave);
            return;
        }
        if (mine.Count > 1)
        {
            var leave = Outline(null, "把我的 Agent 撤出", () => { });
            leave.Content = Label(null, "把我的 Agent 撤出", Token("Danger"));
            leave.BorderBrush = Tint("Danger", .3);
            leave.ToolTip = "点成员卡可以一只一只撤";
            leave.Click += (_, _) => OpenConfirm("把我的 Agent 都撤出？",
                $"撤出后你的 {mine.Count} 个 Agent 都看不到「{share.Title}」里的文件，对方也看不到它们放进去的文件。想回来要别的成员重新邀请。",
                "撤出", true, () => _ = LeaveAllAsync(share, mine, leave));
            DockPanel.SetDock(leave, System.Windows.Controls.Dock.Right);
            bar.Children.Add(leave);
        }
    }

    private Button LeaveButton(WebShare share, string agentId, string name, Action? close)
    {
        Button? leave = null;
        // On confirm, the optional close runs first, then the single agent is passed to
        // LeaveAllAsync as a one-item list.
        leave = Outline(null, "把我的 Agent 撤出", () => OpenConfirm("撤出这个空间？",
            $"撤出后「{name}」看不到「{share.Title}」里的文件，对方也看不到它放进去的文件。想回来要 {SharedWorkspacePage.CreatorDisplay(share)} 重新邀请。",
            "撤出", true, () =>
            {
                close?.Invoke();
                _ = LeaveAllAsync(share, [agentId], leave!);
            }));
        leave.Content = Label(null, "把我的 Agent 撤出", Token("Danger"));
        leave.BorderBrush = Tint("Danger", .3);
        leave.VerticalAlignment = System.Windows.VerticalAlignment.Top; // 描边按钮不撑满身份条高度
        return leave;
    }

    private async Task LeaveAllAsync(WebShare share, IReadOnlyList<string> agents, Button pressed)
    {
        var restore = Busy(pressed, "撤出中…");
        // Agents leave one at a time, in order. The first failure restores the button, shows the
        // error, reloads invites and refreshes, so earlier successful leaves show up and the
        // remaining agents are not tried. On full success restore is not called, and the selection
        // is cleared before reloading.
        foreach (var agent in agents)
        {
            var result = await _api.Invoke("POST", "/api/user/shared-workspace-invites/leave", null,
                new JsonObject { ["share_id"] = share.Id, ["agent_id"] = agent });
            if (!result.Ok)
            {
                restore();
                ShowNotice(false, "没撤出：" + ErrorOf(result));
                await LoadOwnerInvitesAsync();
                RefreshShares();
                return;
            }
        }
        ShowNotice(true, "已撤出「" + share.Title + "」");
        _selectedId = null;
        await LoadOwnerInvitesAsync();
        RefreshShares();
    }

    private void OpenFileCard(WebShare share, WebInspectFile file)
    {
        // Leading slashes are trimmed and the name is taken after the last slash. For example,
        // "/docs/a/b.txt" gives slash "docs/a/b.txt" and fileName "b.txt".
        var slash = file.Path.TrimStart('/');
        var fileName = slash.Contains('/') ? slash[(slash.LastIndexOf('/') + 1)..] : slash;
        var (wrap, body, close) = SmallCard(fileName, SharedWorkspacePage.FormatBytes(file.Size) + " · " + SharedWorkspacePage.RelativeTime(file.Mtime, _now()) + "更新", false);
        InfoRow(body, "位置", "「" + share.Title + "」/ " + slash);
        var note = Text("文件放在云端的协作区里，你电脑上没有副本。想看内容，让你在这个空间里的 Agent 发给你就行。",
            13, Tint("PrimaryText", .6), margin: new Thickness(0, 2, 0, 0), wrap: true);
        note.LineHeight = 20;
        body.Children.Add(note);
        var say = $"把协作空间「{share.Title}」里的「{slash}」发给我";
        var actions = ButtonRow(new Thickness(0, 18, 0, 0));
        actions.Children.Add(Outline(null, "复制路径", () =>
        {
            // SetText can throw COMException while another process holds the clipboard; that case
            // is caught and reported as a notice.
            try { System.Windows.Clipboard.SetText("协作空间「" + share.Title + "」里的 " + slash); ShowNotice(true, "已复制"); }
            catch (System.Runtime.InteropServices.COMException) { ShowNotice(false, "剪贴板被别的程序占着，再点一次试试"); }
        }));
        var agents = MyChatAgents(share);
        // Only the first agent from MyChatAgents gets an ask button. A null or empty list shows a
        // hint instead.
        if (agents is { Count: >= 1 })
        {
            var first = agents[0];
            var name = SharedWorkspacePage.DisplayName(DataOrEmpty, share, first);
            var ask = Primary("让「" + name + "」发给我", () =>
            {
                // The card closes first. If AskAgentInChat returns false, a notice is shown and
                // the panel stays open; otherwise the panel closes too.
                close();
                if (!_model.AskAgentInChat(first, say)) { ShowNotice(false, "侧栏里没有「" + name + "」，没法替你开对话"); return; }
                Close();
            });
            ask.Margin = new Thickness(8, 0, 0, 0);
            ask.ToolTip = $"会打开跟「{name}」的对话，输入框里写好「{say}」，回车就发";
            actions.Children.Add(ask);
        }
        else
            body.Children.Add(Text("你在这个空间里没有能直接聊的 Agent，可以复制路径，跟空间里任一成员 Agent 说。", 12, Tint("PrimaryText", .45), margin: new Thickness(0, 8, 0, 0), wrap: true));
        body.Children.Add(actions);
    }
}
