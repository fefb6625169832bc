/*
 * Builds the invite footer of the shared-space panel, sends and revokes invites through the
 * shared-workspace admin API, and works out which agents the create/edit overlay may offer. The
 * footer button either hands a draft pick back through a callback or starts SendInviteAsync.
 * SendInviteAsync posts one request per invited user and removes each successful batch from
 * Picked. After any success, send and revoke drop the share's cached invites and refresh the share
 * list, and both always reload the directory. EditedShare, SelectedCloudNodeId, HostNodeId and
 * HostNodeName read the current _editor in a chain that AvailableAgents then uses to narrow its
 * pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>
/// 共享空间面板：列表、详情、创建/编辑浮层与邀请。
/// </summary>
public partial class SharedSpacesWebPanel : DialogPanel
{
    // ── 邀请区底栏 ───────
    private void RenderInviteFooter(InviteState state)
    {
        // With LastChildFill off, the result message added last docks left after the mode picker
        // instead of stretching over the remaining width.
        var row = new DockPanel { LastChildFill = false };

        // 按钮靠右；草稿态只收下挑选并离开，否则发出邀请
        var send = state.IsDraft
            ? Primary(state.Picked.Count > 0 ? $"选好了（{state.Picked.Count}）" : "选好了",
                () => { }, "\uE930", true)
            : Primary(state.Picked.Count > 0 ? $"发出邀请（{state.Picked.Count}）" : "发出邀请",
                () => { }, "\uE8FA", !state.Busy && state.Picked.Count > 0);
        send.Click += (_, _) =>
        {
            // A draft sends nothing: the pick goes to OnDraftDone and the invite view is left.
            if (state.IsDraft) { state.OnDraftDone?.Invoke(state); _inviteContext?.Leave(); return; }
            // Fire-and-forget; the pressed button is passed so it can show the busy caption while
            // requests run.
            _ = SendInviteAsync(state, send);
        };
        DockPanel.SetDock(send, Dock.Right);
        row.Children.Add(send);

        // 进来后的身份：成员或旁观
        var modeGroup = "invite-mode-" + state.GetHashCode();
        // The group name includes the state's hash code, so radio pairs of different invite states
        // don't uncheck each other.
        var asMember = new RadioButton { Style = (Style)FindResource("SpRadio"), GroupName = modeGroup,
            Content = "成员（能看能改）", IsChecked = state.Mode == "rw", Margin = new Thickness(0, 0, 14, 0) };
        var asWatcher = new RadioButton { Style = (Style)FindResource("SpRadio"), GroupName = modeGroup,
            Content = "旁观（只能看）", IsChecked = state.Mode == "r" };
        // The "rw"/"r" value is sent as the request's mode field.
        asMember.Checked  += (_, _) => state.Mode = "rw";   // 只影响下批邀请
        asWatcher.Checked += (_, _) => state.Mode = "r";
        var modePicker = new StackPanel { Orientation = Orientation.Horizontal };
        modePicker.VerticalAlignment = VerticalAlignment.Center;
        modePicker.Children.Add(Text("进来后", 14, Tint("PrimaryText", 0.55), null, new Thickness(0, 0, 12, 0)));
        modePicker.Children.Add(asMember);
        modePicker.Children.Add(asWatcher);
        DockPanel.SetDock(modePicker, Dock.Left);
        row.Children.Add(modePicker);

        // 上次操作的结果
        if (state.Message is { } message)
        {
            // The message is an (isOk, text) pair; success uses the SuccessDot token and failure
            // uses Danger.
            var (isOk, text) = message;
            var msg = Text(text, 13, isOk ? Token("SuccessDot") : Token("Danger"));
            msg.VerticalAlignment = VerticalAlignment.Center;
            msg.Margin = new Thickness(16, 0, 12, 0);
            msg.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip shows the full text when the line is trimmed with an ellipsis.
            msg.ToolTip = text;
            row.Children.Add(msg);
        }

        // Each render replaces the footer's content with a freshly built row.
        state.FooterHost.Child = row;
        return;
    }

    private async Task SendInviteAsync(InviteState state, Button pressed)
    {
        // Ignores presses while a send is running or when nothing is picked.
        if (state.Busy || state.Picked.Count == 0) return;
        state.Busy = true;
        state.Message = null;
        Busy(pressed, "发送中…");
        // 按 user_id 拆批，每人一次请求；没发成的留在 Picked 里，重发能补上。
        var batches = state.Picked.GroupBy(p => p.Value).ToList();
        var sent = new List<string>();
        string? failure = null;
        foreach (var batch in batches)
        {
            // Picked maps agent id to user id, so {a1:u1, a2:u1, a3:u2} gives two POSTs: u1 with
            // [a1, a2] and u2 with [a3].
            var body = new JsonObject
            {
                ["user_id"] = batch.Key,
                ["agent_ids"] = new JsonArray(batch.Select(p => (JsonNode)JsonValue.Create(p.Key)!).ToArray()),
                ["mode"] = state.Mode,
            };
            var r = await _api.Invoke("POST", $"/api/admin/shared-workspaces/{state.Share.Id}/invites", null, body);
            if (r.Ok)
            {
                // Falls back to "对方" when the user is not in People.
                sent.Add(state.People.FirstOrDefault(person => person.Id == batch.Key)?.Name ?? "对方");
                foreach (var p in batch.ToList()) state.Picked.Remove(p.Key);
            }
            else failure = ErrorOf(r);
        }
        // failure holds the error of the last failing batch, because each failure overwrites it.
        state.Busy = false;
        var sentText = string.Join("、", sent);
        // The message is either full success or, when something failed, the sent names (if any)
        // followed by the error.
        state.Message = failure is null
            ? (true, $"已发给 {sentText}，对方点了同意就会进来")
            : (false, (sent.Count > 0 ? $"发给 {sentText} 的已发出；其余没发成：" : "没发成：") + failure);
        if (sent.Count > 0)
        {
            ShowNotice(true, $"邀请已发出，等 {string.Join("、", sent)} 同意");
            // Removes this share's cached invite entry before the share list is refreshed.
            _shareInvites.Remove(state.Share.Id);
            RefreshShares();
        }
        // The directory reloads whether or not any batch succeeded.
        await LoadDirectoryAsync(state);
    }

    /// <summary>撤回 = DELETE …/invites；结果就地报。</summary>
    private async Task RevokeInviteAsync(InviteState state, string agentId)
    {
        // Busy is set and the page re-rendered before the request, so controls show the busy state
        // while it runs.
        state.Busy = true;
        RenderInviteAll(state);
        // agent_id goes in the parameter dictionary and no body is sent.
        var r = await _api.Invoke("DELETE", $"/api/admin/shared-workspaces/{state.Share.Id}/invites",
            new Dictionary<string, string> { ["agent_id"] = agentId });
        state.Busy = false;
        state.Message = r.Ok ? (true, "已撤回") : (false, ErrorOf(r));
        if (r.Ok)
        {
            _shareInvites.Remove(state.Share.Id);
            RefreshShares();
        }
        await LoadDirectoryAsync(state);
    }

    /// <summary>重新拉打开中的邀请页目录；在忙时跳过。</summary>
    private void RefreshOpenDirectory()
    {
        // Only the state from the context is used; a busy state is skipped because a running send
        // or revoke reloads on its own.
        if (_inviteContext is (var s, var detail, var leave) && !s.Busy)
            _ = LoadDirectoryAsync(s);
    }

    /// <summary>
    /// Draft invites are allowed only while creating, for the user or admin role, and when the host
    /// is not a box.
    /// </summary>
    private bool CanDraftInvite => _editor is { IsCreate: true } && _role is "user" or "admin" && !HostIsBox;

    // ── 编辑与创建：按生成者过滤可选 agent ──────────

    private WebShare? EditedShare =>
        _editor is { IsCreate: false, ShareId: { } id }
            ? AllShares.FirstOrDefault(share => share.Id == id)
            : null;

    /// <summary>
    /// Derived from DataOrEmpty on every read.
    /// </summary>
    private IReadOnlyList<WebAgent> CompanyAgents => SharedWorkspacePage.CompanyAgents(DataOrEmpty);

    /// <summary>创建时参与者里第一个非盒子集团 agent 的节点；其余为空。</summary>
    private long? SelectedCloudNodeId =>
        _editor is not { IsCreate: true } editor ? null
        : editor.Participants
            .Select(id => CompanyAgents.FirstOrDefault(agent => agent.AgentId == id))
            .FirstOrDefault(agent => agent is { IsBox: false })?.NodeId;

    /// <summary>生成者 node_id：编辑=数据库里那台；创建=已选的云节点，admin 还没挑=0；其余为空。</summary>
    private long? HostNodeId
    {
        get
        {
            // Precedence: an edited share's stored node, then the first chosen cloud node, then 0
            // for admin, otherwise null.
            var editedShare = EditedShare;
            if (editedShare is not null) return editedShare.NodeId;
            var cloud = SelectedCloudNodeId;
            if (cloud is not null) return cloud;
            return _role == "admin" ? 0L : null;
        }
    }

    /// <summary>生成者是不是盒子：编辑时看数据库里那台的节点，创建时一律否。</summary>
    private bool HostIsBox
    {
        get
        {
            var edited = EditedShare;
            if (edited is not null)
                return DataOrEmpty.Nodes.FirstOrDefault(node => node.NodeId == edited.NodeId)?.IsBox == true;
            return false;
        }
    }

    /// <summary>生成者名：0=「中心」；否则按节点或盒子 agent 查，查不到为空。</summary>
    private string HostNodeName =>
        HostNodeId is { } id and 0 ? "中心"
        : DataOrEmpty.Nodes.FirstOrDefault(node => node.NodeId == HostNodeId)?.NodeName
            ?? DataOrEmpty.BoxAgents.FirstOrDefault(agent => agent.NodeId == HostNodeId)?.NodeName
        ?? "";

    /// <summary>本组、集团与盒子里全部 agent 的 id 集。</summary>
    private HashSet<string> PickerAgentIds =>
        [.. DataOrEmpty.Agents.Concat(CompanyAgents).Concat(DataOrEmpty.BoxAgents).Select(agent => agent.AgentId)];

    /// <summary>user 角色下，不在可选集里的 agent 视为锁定。</summary>
    private bool IsLocked(string agentId) => _role == "user" && !PickerAgentIds.Contains(agentId);

    private IReadOnlyList<WebAgent> AvailableAgents()
    {
        // The editor is read once so every filter below sees the same instance.
        var editor = _editor;
        if (editor is null) return Array.Empty<WebAgent>();
        var query = editor.AddQuery.Trim().ToLowerInvariant();
        // Cloud and host nodes are computed once rather than per agent.
        var cloud = SelectedCloudNodeId;
        var host = HostNodeId;
        // 聚合页：非盒子集团 agent（选了云节点只留那台；编辑时只留生成者节点）+ 全部盒子 agent；
        // 否则用本组 agent。
        IReadOnlyList<WebAgent> pool = IsAggregate
            ? CompanyAgents.Where(agent => !agent.IsBox
                    && (cloud is null || agent.NodeId == cloud)
                    && (!editor.IsCreate ? agent.NodeId == host : true))
                .Concat(DataOrEmpty.BoxAgents.Select(agent => agent with { Status = "active", IsBox = true }))
                .ToList()
            : DataOrEmpty.Agents;
        // Drops agents the editor already has and box agents already in BoxMembers, matched by
        // both node and agent id; the query is trimmed and lowercased, so " Ops " matches "ops" in
        // a name or id.
        return
        [
            .. pool.Where(agent => !editor.Has(agent.AgentId)
                && !(agent.IsBox && editor.BoxMembers.Any(member =>
                    member.NodeId == agent.NodeId && member.AgentId == agent.AgentId))
                && (query.Length == 0 || agent.Name?.ToLowerInvariant().Contains(query) == true
                    || agent.AgentId.ToLowerInvariant().Contains(query))),
        ];
    }

    /// <summary>打开编辑浮层并重建。<paramref name="advancedOpen"/> 为 true 时
    /// 高级设置保持展开，不把用户弹回基础区。</summary>
    internal void OpenEditor(SharedWorkspaceEditor editor, bool advancedOpen = false)
    {
        // The old layer is closed first, because that also nulls _editor, and only then is the new
        // editor set.
        CloseEditorLayer();
        _editor = editor;
        _advancedOpen = advancedOpen;
        _roleHelpOpen = false;
        _groupName = "";
        _groupNameError = null;
        _extraEditorAgent = null;
        // Draft invites, their mode (reset to "rw") and the draft directory start empty for each
        // opened editor.
        _draftInvites.Clear();
        _draftInviteMode = "rw";
        _draftPeople = Array.Empty<WebDirectoryPerson>();
        BuildEditor();
    }

    // 移除编辑浮层并清掉编辑器。
    private void CloseEditorLayer()
    {
        // The layer is removed before its field is cleared, so the same layer is never removed
        // twice.
        RemoveLayer(_editorLayer);
        _editorLayer = null;
        _editor = null;
    }
}
