/*
 * Renders the creation summary, saves shared-workspace edits through the `_api` callback, and
 * builds the member detail cards of the shared-spaces panel. Saving validates the editor first.
 * When an existing share is edited by a non-collaborator, removals and role changes for locked
 * agents are applied one call at a time before the main POST or PATCH payload, and a new share
 * then receives the draft invites. Member cards are pushed as overlay layers, and role changes or
 * removals from them go through ApplyMemberChangeAsync, which drops the cached invite history and
 * reloads shares. Invite history loads lazily into `_histories`, and `_historyLoading` keeps at
 * most one load per share in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel : DialogPanel
{
    /// <summary>
    /// Rebuilds the summary area from scratch on every call, so nothing from an earlier render
    /// survives.
    /// </summary>
    private void RefreshSummary()
    {
        var editor = _editor;
        if (editor is null || _summaryHost is null) return;
        _summaryHost.Children.Clear();
        // The host is cleared before this check, so an edit-mode editor leaves the area empty
        // rather than showing a stale create summary.
        if (!editor.IsCreate) return;
        // The box-local note appears only when a host node is chosen and that host is a box, and
        // it sits above the summary card.
        if (HostNodeId is not null && HostIsBox)
        {
            _summaryHost.Children.Add(Text("盒内协作盘：文件保存在盒子本地、不经过中心，数据不出盒子；成员可读写，旁观只读。",
                12, Tint("PrimaryText", 0.6), margin: new Thickness(0, 16, 0, 0), wrap: true));
        }
        // Summary yields text runs with bold flags plus a footer tip; NameFor turns agent ids into
        // display names inside the runs.
        var (runs, tip) = editor.Summary(NameFor, HostIsBox);
        var block = new StackPanel();
        block.Children.Add(Rich(runs.Select(run => (run.Text, run.Bold)), 12, Token("PrimaryText"), 24));
        var foot = Text(tip, 12, Tint("PrimaryText", 0.55), wrap: true);
        foot.LineHeight = 24;
        block.Children.Add(foot);
        var box = Box(block, new Thickness(12, 8, 12, 8), 12, Token("SidebarBackground"), null, 1);
        box.Margin = new Thickness(0, 20, 0, 0);
        _summaryHost.Children.Add(box);
    }

    /// <summary>
    /// Goes through every distinct agent in Members and Oneway that IsLocked selects and compares
    /// the editor's view with the stored role. Agents the editor no longer has get a DELETE on the
    /// invites endpoint, and agents whose role changed get a PATCH. It stops at the first failed
    /// call and returns the agent's name with the error; null means every call succeeded or none
    /// was needed. Calls already made before a failure are not undone.
    /// </summary>
    private async Task<string?> ApplyLockedChangesAsync(WebShare share, SharedWorkspaceEditor editor)
    {
        var ids = share.Members.Concat(share.Oneway.Select(entry => entry.Agent))
            .Distinct(StringComparer.Ordinal).Where(IsLocked).ToList();
        foreach (var agentId in ids)
        {
            // Leader outranks member, and an agent found only in Oneway counts as observer; an
            // agent that is both Leader and in Members is "leader".
            var original = share.Leader == agentId ? "leader" : share.Members.Contains(agentId) ? "member" : "observer";
            SpaceApiResponse? response = null;
            if (!editor.Has(agentId))
            {
                response = await _api("DELETE", $"/api/admin/shared-workspaces/{share.Id}/invites",
                    new Dictionary<string, string> { ["agent_id"] = agentId });
            }
            else
            {
                var current = editor.RoleValue(agentId);
                // Only the three plain roles are ever sent, so a role such as "legacy" or "box"
                // leaves the agent untouched. Example: original "observer", current "legacy" gives
                // no call.
                if (current != original && current is "leader" or "member" or "observer")
                {
                    response = await _api("PATCH", $"/api/admin/shared-workspaces/{share.Id}/invites",
                        body: new JsonObject { ["agent_id"] = agentId, ["role"] = current });
                }
            }
            // A null response means no call was made for this agent, which is not an error.
            if (response is not null && !BodyOk(response))
                return $"「{NameFor(agentId)}」：{ErrorOf(response)}";
        }
        return null;
    }

    /// <summary>
    /// A failed validation shows a notice and returns before `_saving` is set, so the editor stays
    /// usable.
    /// </summary>
    private async Task SaveAsync()
    {
        var editor = _editor;
        if (editor is null || _saving) return;
        var problem = editor.Validate(HostNodeId);
        if (problem is not null)
        {
            ShowNotice(false, problem);
            return;
        }
        // Set before the first await so that a second save click returns at the guard above
        // instead of sending a duplicate request.
        _saving = true;
        RefreshEditorChrome();
        string? lockedProblem = null;
        try
        {
            // Locked changes run before the main payload; if one fails the payload is never sent,
            // but earlier locked calls stay applied.
            if (!editor.IsCreate && !editor.Collaborator && EditedShare is { } lockedShare)
            {
                lockedProblem = await ApplyLockedChangesAsync(lockedShare, editor);
                if (lockedProblem is not null)
                {
                    ShowNotice(false, "保存失败：" + lockedProblem);
                    return;
                }
            }
            var payload = editor.BuildPayload(HostNodeId, HostIsBox);
            var response = editor.IsCreate
                ? await _api("POST", "/api/admin/shared-workspaces", body: payload)
                : await _api("PATCH", $"/api/admin/shared-workspaces/{editor.ShareId}", body: payload);
            if (!BodyOk(response))
            {
                ShowNotice(false, "保存失败：" + ErrorOf(response));
                return;
            }
            // The create title trims the display name and the update title does not.
            var title = editor.IsCreate ? $"协作空间「{editor.DisplayName.Trim()}」已创建" : $"协作空间「{editor.DisplayName}」已更新";
            // A save that the server accepted but could not sync still closes the editor; the
            // notice then reports the sync error.
            var synced = SyncOk(response.Data);
            string invitePart = "";
            var inviteFailed = false;
            // Draft invites are sent only when creating and when the response carries share.id as
            // a number; otherwise they are skipped without a message.
            if (editor.IsCreate && _draftInvites.Count > 0
                && Json.Long(((response.Data as JsonObject)?["share"] as JsonObject)?["id"]) is { } idOfNew)
            {
                var sent = await SendDraftInvitesAsync(idOfNew);
                // Item1 lists the names whose invites went out and Item2 holds the refusal text or
                // null, which gives three message shapes: all sent, some sent, or none sent.
                var refused = sent.Item2;
                inviteFailed = refused is not null;
                invitePart = refused is null ? "；已邀请 " + string.Join("、", sent.Item1) + "，等对方同意"
                    : sent.Item1.Count > 0
                        ? "；已邀请 " + string.Join("、", sent.Item1) + "，其余没发成：" + refused
                        : "；同事的邀请没发成：" + refused + "，可以在空间页再拉一次";
            }
            // The notice counts as a success only when sync succeeded and no invite failed.
            ShowNotice(synced && !inviteFailed, synced
                ? $"{title}，相关 Agent 已收到通知{invitePart}"
                : $"{title}，但同步失败：{SyncError(response.Data)}{invitePart}");
            _saving = false;
            CloseEditorLayer();
            RefreshShares();
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, and refreshes the chrome
            // only if an editor is still open.
            _saving = false;
            if (_editor is not null) RefreshEditorChrome();
        }
    }

    /// <summary>
    /// Any code not listed here, "member" included, falls back to the member label.
    /// </summary>
    private static string RoleLabel(string role) => role switch
    {
        "leader" => "总负责人",
        "observer" => "旁观",
        "legacy" => "旁观（可改·旧配置）",
        "box" => "盒子成员",
        _ => "成员",
    };

    /// <summary>
    /// Looks up the description by the translated label in RoleLines; when no line matches, "box"
    /// gets its own sentence and every other role gets the read-only sentence.
    /// </summary>
    private static string RoleLine(string role) =>
        SharedWorkspacePage.RoleLines.FirstOrDefault(line => line.Item1 == RoleLabel(role)).Item2
        ?? (role == "box" ? "在自己的盒子上拉取协作区文件参与。" : "只看不改。");

    /// <summary>
    /// The first miss starts a background load without awaiting it and returns an empty list; later
    /// calls return the cached rows. Non-manageable or archived shares never trigger a load.
    /// </summary>
    private IReadOnlyList<WebShareInvite> HistoryFor(WebShare share)
    {
        if (!share.CanManage || share.IsArchived) return Array.Empty<WebShareInvite>();
        if (_histories.TryGetValue(share.Id, out var rows)) return rows;
        if (_historyLoading.Add(share.Id)) _ = LoadHistoryAsync(share);
        return Array.Empty<WebShareInvite>();
    }

    private async Task LoadHistoryAsync(WebShare share)
    {
        var response = await _api("GET", $"/api/admin/shared-workspaces/{share.Id}/invites",
            new Dictionary<string, string> { ["history"] = "1" });
        // The in-flight flag is cleared before the result is stored. A failed load caches an empty
        // list, so no retry happens until the entry is removed, for example by
        // ApplyMemberChangeAsync.
        _historyLoading.Remove(share.Id);
        _histories[share.Id] = response.Ok
            ? SharedWorkspaceWeb.ParseShareInvites(response.Data)
            : Array.Empty<WebShareInvite>();
        // Re-renders only when the activity tab of this same share is still open and no special
        // view is showing, using the share's current object from AllShares.
        if (_special is null && _selectedId == share.Id && _detailTab == "activity" && _tabBodyHost is not null)
        {
            var fresh = AllShares.FirstOrDefault(item => item.Id == share.Id);
            if (fresh is not null) _tabBodyHost.Child = TabBody(fresh);
        }
    }

    /// <summary>
    /// Picks the first explanation that applies, in this order: the newest accepted invite (highest
    /// Id), an invite the user accepted, system membership, a colleague's agent, and finally the
    /// creator line.
    /// </summary>
    private string JoinLine(WebShare share, string agentId)
    {
        var accepted = HistoryFor(share)
            .Where(row => row.AgentId == agentId && row.Status == "accepted")
            .OrderByDescending(row => row.Id)
            .FirstOrDefault();
        if (accepted is not null)
        {
            var when = SharedWorkspaceWeb.ParseTime(accepted.DecidedAt).HasValue
                ? " · " + SharedWorkspacePage.LocaleTime(accepted.DecidedAt) : "";
            return (accepted.Owner.Length > 0 ? accepted.Owner : "对方") + " 同意了邀请后进来的" + when;
        }
        var joined = _ownerInvites.Joined.FirstOrDefault(row => row.ShareId == share.Id && row.AgentId == agentId);
        if (joined is not null) return "你同意了 " + joined.Inviter + " 的邀请后进来的";
        if (share.IsSystem) return "系统按团队自动加进来的";
        if (IsOthers(share, agentId))
        {
            var owners = SharedWorkspacePage.OwnersLabel(share, agentId);
            // Drops the first three characters of the owners label; a label of three or fewer
            // characters falls back to the generic sentence.
            return owners.Length <= 3 ? "对方同意邀请后进来的" : owners.Substring(3) + " 同意邀请后进来的";
        }
        var creator = SharedWorkspacePage.CreatorLine(share, _me?.Username);
        if (creator == "你建的") return "你加进来的";
        // Replaces the three-character trailing suffix, so "X 建的" becomes "X 加进来的".
        if (creator.EndsWith(" 建的", StringComparison.Ordinal))
            return creator.Substring(0, creator.Length - 3) + " 加进来的";
        return "早先直接加进来的";
    }

    /// <summary>
    /// Keeps the user's own agents that the model can chat with; with no model loaded the list is
    /// empty.
    /// </summary>
    private IReadOnlyList<string> MyChatAgents(WebShare share) =>
        share.Members.Concat(share.Oneway.Select(entry => entry.Agent))
            .Distinct(StringComparer.Ordinal)
            .Where(agent => !IsOthers(share, agent) && (_model?.CanChatWith(agent) ?? false))
            .ToList();

    /// <summary>
    /// Close calls through `dismiss`, which is reassigned once the layer exists. This lets the
    /// close button and the layer's own close action, both created first, pop the right layer
    /// later.
    /// </summary>
    private (Border Card, StackPanel Body, Action Close) SmallCard(string title, string sub, bool others, double width = 460)
    {
        Action dismiss = () => { };
        void Close() => dismiss();

        var body = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var closeButton = CloseX(Close);
        closeButton.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(closeButton, Dock.Right);
        head.Children.Add(closeButton);
        var avatar = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(22),
            Background = others ? Tint("Warning", 0.16) : Tint("SpBrand", 0.12),
            Child = new TextBlock
            {
                Text = Initial(title),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = others ? AmberText : Token("SpBrand"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        DockPanel.SetDock(avatar, Dock.Left);
        head.Children.Add(avatar);
        var titles = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Text(title, 18, Token("PrimaryText"), FontWeights.SemiBold, wrap: true));
        if (!string.IsNullOrEmpty(sub))
            titles.Children.Add(Text(sub, 12, others ? AmberText : Tint("PrimaryText", 0.5),
                margin: new Thickness(0, 2, 0, 0), wrap: true));
        head.Children.Add(titles);
        body.Children.Add(head);
        var card = Box(body, new Thickness(24, 20, 24, 22), 18, Token("PanelBackground"), null, 1);
        card.Width = width;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        StopClicks(card);
        var layer = Layer(card, 77, Close);
        dismiss = () => PopLayer(layer);
        PushLayer(layer);
        return (card, body, Close);
    }

    /// <summary>
    /// The label sits in a fixed 84-unit column and the value fills the remaining width, wrapping
    /// as needed.
    /// </summary>
    private void InfoRow(StackPanel body, string label, string value, Brush? ink = null)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(Text(label, 13, Tint("PrimaryText", 0.5), wrap: true));
        var text = Text(value, 13, ink ?? Token("PrimaryText"), wrap: true);
        text.LineHeight = 20;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        body.Children.Add(row);
    }

    private static StackPanel ButtonRow(Thickness margin) => new()
    {
        Orientation = Orientation.Horizontal,
        Margin = margin,
        HorizontalAlignment = HorizontalAlignment.Right,
    };

    private void OpenMemberCard(WebShare share, Seat seat)
    {
        var name = SharedWorkspacePage.DisplayName(DataOrEmpty, share, seat.Agent);
        var others = IsOthers(share, seat.Agent);
        var isUnowned = SharedWorkspacePage.IsUnownedAgent(share, seat.Agent);
        // The subtitle is "deleted agent", the owners label for a colleague's agent, or "my agent"
        // only when signed in and the share lists agent owners; otherwise it is empty and
        // SmallCard omits it.
        var tag = isUnowned ? "已删除的 Agent"
            : others ? SharedWorkspacePage.OwnersLabel(share, seat.Agent)
            : (_me is null || share.AgentPeople.Count == 0 ? "" : "我的 Agent");
        var (_, body, close) = SmallCard(name, tag, others);
        var role = seat.Role;
        var roleText = RoleLabel(role);
        if (seat.Group is not null)
            roleText += " · 在「" + seat.Group + "」组" + (seat.Badge == "组长" ? "，是组长" : "");
        InfoRow(body, "角色", roleText);
        InfoRow(body, "能做什么", seat.Badge == "组长"
            ? SharedWorkspacePage.RoleLines.First(line => line.Item1 == "组长").Item2
            : RoleLine(role), Tint("PrimaryText", 0.7));
        InfoRow(body, "怎么进来的", JoinLine(share, seat.Agent), Tint("PrimaryText", 0.7));
        var buttons = ButtonRow(new Thickness(0, 10, 0, 0));
        // Role changes need a manageable, unarchived share, an agent that still has an owner, and
        // one of the three plain roles; legacy and box seats only get the read-only rows.
        var canChange = share.CanManage && !share.IsArchived && role is "leader" or "member" or "observer"
            && !isUnowned;
        if (isUnowned && share.CanManage && !share.IsArchived)
            body.Children.Add(Text("这只 Agent 已不在任何人名下（可能已删除），平台还没把它从空间里清掉，暂时改不了角色、也移不出。",
                12, Tint("PrimaryText", 0.45), margin: new Thickness(0, 4, 0, 0), wrap: true));
        if (canChange)
        {
            body.Children.Add(Rule(new Thickness(0, 6, 0, 14)));
            var changing = new DockPanel();
            changing.Children.Add(Text("改角色", 13, Tint("PrimaryText", 0.5), margin: new Thickness(0, 0, 12, 0), wrap: true));
            DockPanel.SetDock(changing.Children[0], Dock.Left);
            ((FrameworkElement)changing.Children[0]).VerticalAlignment = VerticalAlignment.Center;
            ComboBox? picker = null;
            // `picker` is declared first so the callback can refer to it. The label is switched to
            // the new role at once and restored to the old role by the failure callback.
            picker = Select(RoleOptions, role, value =>
            {
                if (value == role) return;
                if (picker is not null) SetSelectLabel(picker, RoleLabel(value));
                _ = ApplyMemberChangeAsync(share, seat.Agent, name, value, close, null,
                    () => { if (picker is not null) SetSelectLabel(picker, RoleLabel(role)); });
            }, 140);
            picker.HorizontalAlignment = HorizontalAlignment.Left;
            changing.Children.Add(picker);
            body.Children.Add(changing);
            if (role == "leader" || others)
                body.Children.Add(Text(others
                    ? "这是同事的 Agent，改角色不用再问对方；移出以后对方要重新同意才能回来。"
                    : "换掉总负责人后它变成普通成员。", 12, Tint("PrimaryText", 0.45), margin: new Thickness(0, 8, 0, 0), wrap: true));
            Button? remove = null;
            // Passing `remove` as the pressed button lets it show a busy label while the call runs
            // and be restored on failure.
            remove = Outline(null, "移出空间", () => _ = ApplyMemberChangeAsync(share, seat.Agent, name, "remove", close, remove));
            remove.Content = Label(null, "移出空间", Token("Danger"));
            remove.BorderBrush = Tint("Danger", 0.3);
            buttons.Children.Add(remove);
        }
        else if (!share.CanManage && !others && !share.IsSystem &&
                 (share.IsCollaborator || _ownerInvites.Joined.Any(row => row.ShareId == share.Id && row.AgentId == seat.Agent)))
        {
            var leave = LeaveButton(share, seat.Agent, name, close);
            buttons.Children.Add(leave);
        }
        if (!others && _model?.CanChatWith(seat.Agent) == true)
        {
            var chat = Outline(null, "去跟它聊", () =>
            {
                close();
                _detailChange = null;
                SelectAgent(seat.Agent);
            });
            chat.Margin = new Thickness(8, 0, 0, 0);
            buttons.Children.Add(chat);
        }
        if (buttons.Children.Count > 0) body.Children.Add(buttons);
    }

    /// <summary>
    /// On failure the pressed button is restored, the caller's rollback runs and the card stays
    /// open. On success the card closes, the share's cached history is dropped so the next
    /// HistoryFor call fetches it again, and the shares are reloaded.
    /// </summary>
    private async Task ApplyMemberChangeAsync(WebShare share, string agentId, string name, string value,
        Action close, Button? pressed = null, Action? failed = null)
    {
        var restore = pressed is null ? null : Busy(pressed, "处理中…");
        var response = await MemberChangeCall(share, agentId, value);
        if (!BodyOk(response))
        {
            restore?.Invoke();
            failed?.Invoke();
            ShowNotice(false, (value == "remove" ? "没移出去：" : "角色没改成：") + ErrorOf(response));
            return;
        }
        close();
        ShowNotice(true, value == "remove" ? $"已把「{name}」移出空间" : $"「{name}」现在是{RoleLabel(value)}");
        _histories.Remove(share.Id);
        RefreshShares();
    }
}
