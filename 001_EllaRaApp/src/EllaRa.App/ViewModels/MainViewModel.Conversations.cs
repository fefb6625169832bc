/*
 * Handles conversation and group-chat flow in the main view model: switching the focused agent,
 * viewing and deleting archived threads, saving drafts, and creating, editing, sending to and
 * deleting groups. Groups come in two kinds. Server groups send their creation, edits, deletes and
 * messages through the session, and the caller does not wait for the server's reply. Local groups
 * live in the archive, are rewritten in place, and are followed by SyncConversations. Selection
 * changes keep a fixed order: the outgoing draft is persisted, the old conversation is left, the
 * new one is entered and its draft restored, and RaiseGroupState then refreshes every dependent
 * binding. Most failures set Warning and return null or false rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Services;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>
    /// A placeholder exists only while a group is selected, and is null otherwise. Group typing
    /// text takes priority, then the waiting text, then the default prompt naming the group.
    /// </summary>
    private string GroupPlaceholder => SelectedGroup is { } group
        ? GroupTypingText ?? (IsGroupWaiting ? "正在等待群聊成员回复" : $"给「{group.Name}」发消息，@ 可以只问其中一个")
        : null;

    /// <summary>
    /// The "file" kind opens the attachment picker, "plan" sets a fixed draft, and any other kind
    /// gets the default draft. QuoteRequested is raised in every case, after the draft has been
    /// set.
    /// </summary>
    private void UseStarter(string kind)
    {
        switch (kind)
        {
            case "file": PickAttachments(); break;
            case "plan": Draft = "制定行动计划"; break;
            default: Draft = "梳理一个问题"; break;
        }
        QuoteRequested?.Invoke();
    }

    /// <summary>
    /// A null or blank title does nothing, so an empty topic is never sent. Otherwise the title
    /// becomes a prefilled request that is sent at once through SendCommand, as long as
    /// CanStartConversation allows it.
    /// </summary>
    private void UseOnboarding(string title)
    {
        var topic = (title ?? string.Empty).Trim();
        if (topic.Length == 0 || !CanStartConversation()) return;
        Draft = $"我主要希望你帮助我处理{topic}。请继续问我必要的问题，并逐步建立适合这个用途的工作方式。";
        SendCommand.Execute(null);
    }

    /// <summary>
    /// True only on the live conversation, while connected, when no new conversation is being
    /// started and an agent is present.
    /// </summary>
    private bool CanStartConversation() => IsLiveConversation && IsConnected && !IsStartingNewConversation && HasAgent;

    /// <summary>
    /// The outgoing draft is persisted before the incoming one is restored. Rows are cleared before
    /// the await so the previous agent's transcript isn't shown while focus moves.
    /// </summary>
    private async Task SwitchAsync(string agentId)
    {
        PersistDraft();
        RestoreDraft(agentId);
        // Holds the latest requested agent. If another switch starts during FocusAsync, this value
        // changes, and the older call's check after the await skips syncing, so only the newest
        // switch fills Rows.
        _pendingAgentId = agentId;
        _switching = true;
        Rows.Clear();
        RaiseEmpty();
        Raise(nameof(IsSyncing)); Raise(nameof(ShowsHistoryStale));
        RaiseStarter();
        // _switching is reset in finally so a failing FocusAsync can't leave it set. The exception
        // still propagates, which skips the sync below.
        try { await _session.FocusAsync(agentId); }
        finally { _switching = false; }
        if (_pendingAgentId == agentId) { SyncMessages(); ScrollToLatestOrUnread(); }
        RaiseHistoryState();
    }

    /// <summary>
    /// A null threadId means the live conversation. An id the archive no longer holds is turned
    /// into null with a warning, so the view falls back to live instead of showing a missing
    /// thread.
    /// </summary>
    private void ViewArchive(string threadId, bool forceSync)
    {
        if (threadId != null && _archive.Thread(threadId) == null) { Warning = "这条历史对话已经不在了"; threadId = null; }
        // Leaving an exchange peer view counts as a change even when the archive id stays the
        // same.
        var changed = threadId != _viewingArchiveId || _exchangePeerId != null;
        ExchangePeerId = null;
        ViewingArchiveId = threadId;
        // Unseen counters are reset and the view scrolls only on a real change or when forced.
        // ReturnToLive and DeleteArchive both force it.
        if (changed || forceSync)
        {
            _newMessages.Reset();
            UnseenWhileScrolledAway = 0;
            SyncMessages();
            ScrollRequested?.Invoke(true);
        }
    }

    private void ReturnToLive()
    {
        ViewArchive(null, true);
        QuoteRequested?.Invoke();
    }

    private void DeleteArchive(string id)
    {
        // Stops when Delete reports false. If the deleted thread was on screen, the view returns
        // to live before the conversation list is refreshed.
        if (id == null || !_archive.Delete(id)) return;
        if (_viewingArchiveId == id) ViewArchive(null, true);
        SyncConversations();
    }

    /// <summary>
    /// Voice input is cancelled and the debounce timer stopped before the draft is written
    /// directly, so a pending timer tick can't trigger a second save afterwards.
    /// </summary>
    public void FlushDraft()
    {
        CancelVoiceInput(true);
        _draftSave.Stop();
        PersistDraft();
    }

    /// <summary>
    /// Restarting the timer on every edit means the save runs only once edits pause. Nothing is
    /// scheduled while a draft is being restored or voice input is active.
    /// </summary>
    private void ScheduleDraftSave()
    {
        if (_restoringDraft || IsVoiceActive) return;
        _draftSave.Stop();
        _draftSave.Start();
    }

    #region Group

    /// <summary>
    /// Selecting a missing group leaves the current group and warns, and reselecting the current
    /// group does nothing. Otherwise voice is cancelled, the outgoing draft persisted and the
    /// current conversation left before the new id is set and its row entered.
    /// </summary>
    private void SelectGroup(string groupId)
    {
        if (groupId == null || GroupOf(groupId) == null) { LeaveGroup(); Warning = "这个群聊已经不在了"; return; }
        if (_selectedGroupId == groupId) return;
        CancelVoiceInput();
        PersistDraft();
        LeaveConversation();
        _addingGroupMembers = false;
        _selectedGroupId = groupId;
        ExchangePeerId = null;
        _renderedExchangeKey = null;
        // The local unread entry is dropped only when the row doesn't use server-side reads.
        // Server-read rows keep theirs.
        if (!UsesServerReads(GroupChat.RowId(groupId))) _unread.Remove(GroupChat.RowId(groupId));
        // The session is told the group id only for server groups; local groups pass null.
        ViewingArchiveId = null; _session.SelectGroup(IsServerGroupId(groupId) ? groupId : null);
        EnterConversation(GroupChat.RowId(groupId));
        DowngradeNeeds(GroupChat.RowId(groupId));
        NoteConversationSelected(GroupChat.RowId(groupId));
        RestoreDraft(GroupChat.DraftKey(groupId));
        RaiseGroupState();
        // Rows and _renderedGroupKey are cleared together just before SyncMessages fills the view
        // for the newly selected group.
        Rows.Clear(); _renderedGroupKey = null;
        SyncMessages(); ScrollToLatestOrUnread();
    }

    /// <summary>
    /// Does nothing when no group is selected. Otherwise it reverses SelectGroup: persist the
    /// draft, leave the group, clear group state, then re-enter the selected agent's live row. That
    /// agent's draft is restored, or the empty key is used when no agent is selected.
    /// </summary>
    private void LeaveGroup()
    {
        if (_selectedGroupId == null) return;
        CancelVoiceInput();
        PersistDraft();
        LeaveConversation();
        _addingGroupMembers = false;
        if (SelectedTab is MainTab.Settings) SelectedTab = MainTab.Conversation;   // 群设置页跟着群一起关
        _selectedGroupId = null;
        _renderedGroupKey = null;
        _session.SelectGroup(null);
        if (SelectedAgent is { } agent) EnterConversation(ConversationItem.LiveId(agent.Id));
        _draftOwnerId = SelectedAgent?.Id; RestoreDraft(SelectedAgent?.Id ?? string.Empty);
        RaiseGroupState();
    }

    /// <summary>
    /// Call this after any change to the selected group or its stored record. It raises every
    /// group-dependent property and refreshes the related commands and composer, so a missed call
    /// leaves stale bindings.
    /// </summary>
    private void RaiseGroupState()
    {
        // The single group transcript is a local-only surface: an offline
        // snapshot of the other members would pass for the live one, and there
        // is no protocol to reload it.
        _session.SetHistoryPaused(IsGroupConversation);
        RaiseHistoryState();
        Raise(nameof(IsGroupConversation)); RaiseUsageLimit();
        Raise(nameof(ShowsStopButton)); AbortCommand.Refresh(); RaiseEmpty(); Raise(nameof(SelectedGroup));
        Raise(nameof(CanAddToGroup)); Raise(nameof(IsHumanGroupMemberView));
        Raise(nameof(ShowsAllAgentsInGroupHint));
        Raise(nameof(GroupMembers)); Raise(nameof(GroupAgentItems));
        Raise(nameof(CanRenameGroup)); Raise(nameof(GroupCandidates));
        Raise(nameof(GroupMembersLabel)); Raise(nameof(CanRemoveGroupMember));
        Raise(nameof(RemoveMemberHint));
        Raise(nameof(ShowsSingleMemberHint));
        Raise(nameof(IsAddingGroupMembers));
        Raise(nameof(AddMembersLabel)); Raise(nameof(GroupName));
        Raise(nameof(SelectedGroupConversationId)); RaiseGroupHumans();
        RemoveGroupMemberCommand.Refresh(); ToggleAddMembersCommand.Refresh(); CopySelectedGroupIdCommand.Refresh(); ToggleInspectorCommand.Refresh(); Raise(nameof(IsGroupWaiting));
        OpenGroupSettingsCommand.Refresh();
        Raise(nameof(GroupTypingText)); RaiseVisibleTitle(); Raise(nameof(AgentIdLabel));
        Raise(nameof(ShowsAgentId)); Raise(nameof(ShowsAgentIdText)); Raise(nameof(ShowsGroupMembers));
        Raise(nameof(GroupSubtitle)); Raise(nameof(HasModelOptions)); Raise(nameof(ShowsModelPill));
        Raise(nameof(HasAgent)); Raise(nameof(IsAgentConversation)); RaiseCallAvailability();
        Raise(nameof(HeaderModelText)); Raise(nameof(ShowsHeaderModel)); Raise(nameof(ShowsPersona));
        Raise(nameof(Placeholder)); Raise(nameof(ComposerHint)); RaiseStarter(); RaiseEmpty();
        RaiseInspectorState();
        NewConversationCommand.Refresh();
        RefreshComposer();
        RaiseWorkPhase();
    }

    public string CreateGroup(string name, IReadOnlyList<string> memberAgentIds)
    {
        // Keeps only ids of agents currently in Agents, each once, compared ordinally. The count
        // check runs on this filtered list, so unknown ids don't count toward the limit.
        var members = memberAgentIds.Where(id => Agents.Any(agent => agent.Id == id)).Distinct(StringComparer.Ordinal).ToList();
        if (ServerGroupRules.MemberCountIssue(members.Count) is { } memberIssue)
        {
            Warning = memberIssue;
            return null;
        }
        if (ServerGroupRules.NameIssue(name, allowEmpty: false) is { } issue) { Warning = issue; return null; }
        var now = DateTimeOffset.Now;
        var trimmedName = name.Trim();
        // The server path returns a "gc-" request id rather than a group id. The local path below
        // returns the new "grp-" group id.
        if (TakesGroups)
        {
            if (!IsConnected) { Warning = "连接恢复后再建群"; return null; }
            var requestId = "gc-" + Guid.NewGuid().ToString("N");
            // An empty trimmed name falls back to a default built from the members, using the
            // visible profile name for a known agent and the raw id otherwise.
            var serverName = trimmedName.Length > 0 ? trimmedName : GroupChat.DefaultName(members.Select(id =>
            {
                var agent = Agents.FirstOrDefault(agent => agent.Id == id);
                return agent == null ? id : _profiles.VisibleName(agent);
            }));
            // The pending request id is recorded before the task starts. The task is not awaited,
            // so the caller gets the id back immediately.
            _pendingGroupCreateRequest = requestId;
            _ = CreateServerGroupAsync(serverName, members, requestId);
            // Selection and creation metadata wait for GroupChanged so the
            // server still owns the identity and accepted membership.
            return requestId;
        }
        var group = new ConversationGroup(
            "grp-" + Guid.NewGuid().ToString("N"),
            trimmedName.Length > 0 ? trimmedName : GroupChat.DefaultName(members.Select(id =>
            {
                var agent = Agents.FirstOrDefault(agent => agent.Id == id);
                return agent == null ? id : _profiles.VisibleName(agent);
            })),
            members,
            [],
            now,
            now);
        _archive.SaveGroup(group);
        // SyncConversations is called on both sides of SelectGroup: once so the saved group is
        // listed before it is selected, and once so the list reflects the selection.
        SyncConversations(); SelectGroup(group.Id); SyncConversations();
        return group.Id;
    }

    // A group with someone's own agent in it is the one exception to "group =
    // this gateway's agents", so it takes its own creation path: you pick the
    // agent, and that agent's owner is who gets invited.
    public string CreateHumanGroup(string name, string agentId)
    {
        // Requires human-group support, server groups, a connection and a known agent. The warning
        // only distinguishes being disconnected from every other failure.
        if (!SupportsGroupHumans || !TakesGroups || !IsConnected || Agents.All(agent => agent.Id != agentId))
        {
            Warning = IsConnected ? "当前网关还不支持邀请同事的群聊" : "连接恢复后再建群";
            return null;
        }
        if (ServerGroupRules.NameIssue(name, allowEmpty: false) is { } issue) { Warning = issue; return null; }
        var requestId = "gc-" + Guid.NewGuid().ToString("N");
        var trimmedName = name.Trim();
        var serverName = trimmedName.Length > 0 ? trimmedName
            : GroupChat.DefaultName([Agents.First(agent => agent.Id == agentId) is { } found ? _profiles.VisibleName(found) : agentId]);
        _pendingGroupCreateRequest = requestId;
        _ = CreateHumanGroupCoreAsync(serverName, agentId, requestId);
        return requestId;
    }

    /// <summary>
    /// A null result clears the pending request, so no reply is expected for it, and warns that the
    /// group wasn't created.
    /// </summary>
    private async Task CreateHumanGroupCoreAsync(string name, string agentId, string requestId)
    {
        if (await _session.CreateHumanGroupAsync(name, agentId, requestId) == null)
        {
            _pendingGroupCreateRequest = null;
            Warning = "没连上服务器，群没建成";
        }
    }

    /// <summary>
    /// Follows the same failure contract as the human-group task: a null result clears the pending
    /// request and sets the same warning.
    /// </summary>
    private async Task CreateServerGroupAsync(string name, IReadOnlyList<string> members, string requestId)
    {
        if (await _session.CreateGroupAsync(name, members, requestId) == null)
        {
            _pendingGroupCreateRequest = null;
            Warning = "没连上服务器，群没建成";
        }
    }

    /// <summary>
    /// Unknown agent ids are dropped, except that a server group keeps ids it already holds, so
    /// members missing from the local agent list survive an edit. Returns false with a Warning on
    /// failure and true otherwise.
    /// </summary>
    public bool UpdateGroup(string groupId, string name, IReadOnlyList<string> memberAgentIds)
    {
        var group = GroupOf(groupId);
        if (group == null) { Warning = "这个群聊已经不在了"; return false; }
        var serverGroup = IsServerGroupId(groupId);
        var members = memberAgentIds.Where(id => Agents.Any(agent => agent.Id == id) || serverGroup && group.MemberAgentIds.Contains(id, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToList();
        if (ServerGroupRules.KeepCountIssue(members.Count) is { } memberIssue)
        {
            Warning = memberIssue;
            return false;
        }
        // The name is validated only when its trimmed form differs from the current name, and an
        // empty name is allowed here.
        if (!string.Equals(name.Trim(), group.Name, StringComparison.Ordinal)
            && ServerGroupRules.NameIssue(name, allowEmpty: true) is { } issue)
        {
            Warning = issue;
            return false;
        }
        var trimmedName = name.Trim();
        if (IsServerGroupId(groupId))
        {
            // Server edits are sent as a diff. For example, members [a, b] becoming [b, c] sends
            // add [c] and remove [a]. Empty lists are sent as null, and the name only when it is
            // non-empty and different.
            var add = members.Where(id => !group.MemberAgentIds.Contains(id, StringComparer.Ordinal)).ToList();
            var remove = group.MemberAgentIds.Where(id => !members.Contains(id, StringComparer.Ordinal)).ToList();
            var nextName = trimmedName.Length > 0 && !string.Equals(trimmedName, group.Name, StringComparison.Ordinal) ? trimmedName : null;
            // With nothing to change it returns true without needing a connection.
            if (nextName == null && add.Count == 0 && remove.Count == 0) return true;
            if (!IsConnected) { Warning = "连接恢复后再改群"; return false; }
            _ = _session.UpdateGroupAsync(groupId, nextName, add.Count > 0 ? add : null, remove.Count > 0 ? remove : null);
            return true;
        }
        // Local groups are rewritten in the archive. An empty name becomes the default built from
        // the new member list.
        _archive.SaveGroup(group with { Name = trimmedName.Length > 0 ? trimmedName : GroupChat.DefaultName(members.Select(id =>
        {
            var agent = Agents.FirstOrDefault(agent => agent.Id == id);
            return agent == null ? id : _profiles.VisibleName(agent);
        })), MemberAgentIds = members, UpdatedAt = DateTimeOffset.Now });
        RaiseGroupState(); SyncConversations();
        return true;
    }

    public bool CanAddToGroup
    {
        get
        {
            // A member of someone else's human group can post, but only the
            // owner can change who is in it.
            if (SelectedGroup is not { } group || IsHumanGroupMemberView) return false;
            return Agents.Any(agent => !group.MemberAgentIds.Contains(agent.Id, StringComparer.Ordinal));
        }
    }

    // Someone else's human group is the one group that isn't mine to edit, and
    // the wording has to say so, because "End this group" next to a red button
    // would be a promise the server breaks anyway.
    public bool IsHumanGroupMemberView => !_session.SupportsGroupMulti && ShowsHumanSection && SelectedServerGroup is { IsHumanGroup: true, IAmOwner: false };

    // A normal group is every agent in the programme, so naming someone here
    // would read as a roster the caller gets to curate; the member list stays
    // visible for the same reason a member of the old rosters could always
    // read theirs.
    public bool ShowsAllAgentsInGroupHint => SelectedGroup != null && !CanAddToGroup && !ShowsHumanSection;

    /// <summary>
    /// In multi-group mode, members come from GroupAgentItems. Otherwise they are the group's
    /// members in Agents order, and the list is empty when no group is selected.
    /// </summary>
    public IReadOnlyList<AgentSummary> GroupMembers => UsesMultiGroupRows
        ? GroupAgentItems.Select(row => row.Agent).ToList()
        : SelectedGroup is { } group
            ? Agents.Where(agent => group.MemberAgentIds.Contains(agent.Id, StringComparer.Ordinal)).ToList()
            : [];

    /// <summary>
    /// Agents not yet in the selected group, which is the pool offered for adding.
    /// </summary>
    public IReadOnlyList<AgentSummary> GroupCandidates => SelectedGroup is { } group
        ? Agents.Where(agent => !group.MemberAgentIds.Contains(agent.Id, StringComparer.Ordinal)).ToList()
        : [];

    // Agent members and human members are two different facts about a group, so
    // they get two different kinds of row: pushing a human through the agent
    // roster renders them as one, and lets a double-click open the same dialog
    // you use to edit an AI member — which then calls back as a human.
    public string GroupMembersLabel => $"{(UsesMultiGroupRows ? "AI 员工" : ShowsHumanSection ? "Agent 成员" : "成员")} · {GroupMembers.Count}";

    /// <summary>
    /// Requires at least two members, matching RemoveGroupMember's guard. With no group the lifted
    /// comparison yields false.
    /// </summary>
    public bool CanRemoveGroupMember => SelectedGroup?.MemberAgentIds.Count > 1;

    public string RemoveMemberHint => CanRemoveGroupMember ? "把它移出这个群聊" : "群里至少要留一个 Agent";

    // A group of one isn't a group; saying so is a prompt, never a block,
    // because the caller may know something this check doesn't.
    public bool ShowsSingleMemberHint => !ShowsHumanSection && SelectedGroup is { } group
        && ServerGroupRules.ShowsSingleMemberHint(group.MemberAgentIds.Count);

    public string SingleMemberHint => "只剩一个成员，建议改用单聊";

    /// <summary>
    /// Reads false whenever adding isn't possible, even if the flag is set. The setter raises the
    /// label only when the flag actually changes.
    /// </summary>
    public bool IsAddingGroupMembers
    {
        get => _addingGroupMembers && CanAddToGroup;
        set { if (Set(ref _addingGroupMembers, value)) Raise(nameof(AddMembersLabel)); }
    }

    public string AddMembersLabel => IsAddingGroupMembers ? "收起" : "添加成员";

    /// <summary>
    /// Renames only when allowed and the trimmed value differs. Raise runs either way, so a
    /// rejected edit snaps the bound text back to the stored name.
    /// </summary>
    public string GroupName
    {
        get => SelectedGroup?.Name ?? string.Empty;
        set
        {
            if (CanRenameGroup && SelectedGroup is { } group && !string.Equals(group.Name, value.Trim(), StringComparison.Ordinal))
                UpdateGroup(group.Id, value, group.MemberAgentIds);
            Raise(nameof(GroupName));
        }
    }

    /// <summary>
    /// Converts a bare group id into its row id, and returns an empty string when no group is
    /// selected or its id is blank.
    /// </summary>
    public string SelectedGroupConversationId => SelectedGroup is { } group && !string.IsNullOrWhiteSpace(group.Id)
        ? GroupChat.IsRowId(group.Id) ? group.Id : GroupChat.RowId(group.Id)
        : string.Empty;

    /// <summary>
    /// Adding an existing member is ignored. The new list is reordered by the roster before it is
    /// handed to UpdateGroup.
    /// </summary>
    private void AddGroupMember(AgentSummary agent)
    {
        if (agent == null || SelectedGroup is not { } group || group.MemberAgentIds.Contains(agent.Id, StringComparer.Ordinal)) return;
        UpdateGroup(group.Id, group.Name, GroupChat.OrderByRoster(group.MemberAgentIds.Append(agent.Id), Agents));
    }

    /// <summary>
    /// At least one member must remain. In multi-group mode only rows marked removable can go. The
    /// user must confirm in a dialog before UpdateGroup runs.
    /// </summary>
    private void RemoveGroupMember(AgentSummary agent)
    {
        if (agent == null || SelectedGroup is not { } group) return;
        if (group.MemberAgentIds.Count <= 1) { Warning = "群里至少要留一个 Agent"; return; }
        if (UsesMultiGroupRows
            && GroupAgentItems.FirstOrDefault(row => string.Equals(row.AgentId, agent.Id, StringComparison.Ordinal)) is { CanRemove: false })
        {
            Warning = "只能移出你自己拉进群的 AI 员工";
            return;
        }
        if (!MessageDialog.Confirm(System.Windows.Application.Current?.MainWindow, "移出群聊", $"把「{agent.Name}」移出群聊？", "移出", "取消", true)) return;
        var members = group.MemberAgentIds.Where(id => !string.Equals(id, agent.Id, StringComparison.Ordinal)).ToList();
        UpdateGroup(group.Id, group.Name, members);
    }

    /// <summary>
    /// Server groups need a connection and a confirmation, then the delete is sent without waiting.
    /// Local groups are deleted from the archive, and if the deleted group was on screen, the
    /// selection is cleared and the agent's draft restored.
    /// </summary>
    private void DeleteGroup(ConversationRow row)
    {
        var id = row?.GroupId;
        if (id == null) return;
        if (IsServerGroupId(id))
        {
            if (!IsConnected) { Warning = "连接恢复后再删群"; return; }
            if (!ConfirmDeleteGroup()) return;
            _ = _session.DeleteGroupAsync(id);
            return;
        }
        if (!ConfirmDeleteGroup()) return;
        if (!_archive.DeleteGroup(id)) return;
        if (_selectedGroupId == id)
        {
            _selectedGroupId = null;
            _renderedGroupKey = null;
            Rows.Clear();
            RestoreDraft(SelectedAgent?.Id ?? string.Empty);
            RaiseGroupState();
            SyncMessages();
        }
        SyncConversations();
    }

    /// <summary>
    /// Checks that the group exists, that attachments are supported if any are attached, and that
    /// interop is enabled. wasConnected is read before the await so the warning can tell a failed
    /// send while connected from one made offline.
    /// </summary>
    private async Task<bool> SendServerGroupAsync(string groupId, string text, IReadOnlyList<DraftAttachment> files)
    {
        if (_session.GroupById(groupId) == null) { Warning = "这个群聊已经不在了"; return false; }
        if (files.Count > 0 && !_session.SupportsGroupAttachments) { Warning = "群聊暂不支持附件，请先移除附件后发送"; return false; }
        if (!InteropEnabled) { Warning = "当前账号暂未开启 Agent 互通"; return false; }
        var wasConnected = IsConnected;
        var owner = GroupChat.RowId(groupId);
        if (await _session.SendGroupAsync(groupId, text, files) == null)
        {
            WarnFor(owner, wasConnected ? "没连上服务器，这条没发出去" : "连接恢复后再发送");
            return false;
        }
        // A send made while offline reports that it will go out once reconnected. The view scrolls
        // only if the composer belongs to this group.
        if (!wasConnected) WarnFor(owner, "正在重连，这条连上后自动发出");
        if (string.Equals(ComposerKey, owner, StringComparison.Ordinal)) ScrollRequested?.Invoke(true);
        return true;
    }

    // Returns whether the targeted agents received the relayed copies.
    private async Task<bool> SendGroupAsync(string groupId, string text, IReadOnlyList<DraftAttachment> files)
    {
        // Requires an existing group with at least one member, interop, and a gateway client.
        if (GroupOf(groupId) is not { MemberAgentIds.Count: > 0 }) { Warning = "这个群聊已经不在了"; return false; }
        if (!InteropEnabled) { Warning = "当前账号暂未开启 Agent 互通"; return false; }
        var client = _gateway.CurrentClient;
        if (client == null) { Warning = "还没连上网关"; return false; }
        // The mention is matched only against the group's own members, by visible name. With no
        // mention the target list stays empty.
        var mention = GroupChat.MentionTarget(text.Trim(), Agents.Where(agent => GroupOf(groupId)!.MemberAgentIds.Contains(agent.Id)).ToList(), _profiles.VisibleName);
        var targetIds = mention is { } picked ? new List<string> { picked.Target.Id } : new List<string>();
        return await TrySendGroupAsync(groupId, text, files, targetIds, client);
    }

    /// <summary>
    /// Ignores ids that are no longer pending, because Remove fails for them. The reply replaces
    /// its placeholder by id, or is appended if the placeholder is gone. Any error text wins over
    /// the reply and marks the message as an error, and a null reply without an error gets fixed
    /// text.
    /// </summary>
    private void FinishGroupRelay(string requestId, string reply, string error)
    {
        if (!_groupPending.Remove(requestId, out var pending)) return;
        var group = _archive.Group(pending.Group);
        if (group == null) return;
        var messages = group.Messages.ToList();
        var placeholder = new ChatMessage
        {
            Id = "group-reply-" + requestId,
            Role = MessageRole.Assistant,
            Text = string.IsNullOrWhiteSpace(error) ? reply ?? "这一条没有返回文字回复" : error,
            Timestamp = DateTimeOffset.Now,
            IsError = !string.IsNullOrWhiteSpace(error),
            AgentLabel = pending.Label
        };
        var index = messages.FindIndex(message => message.Id == pending.Placeholder);
        if (index >= 0) messages[index] = placeholder; else messages.Add(placeholder);
        _archive.SaveGroup(group with { Messages = messages, UpdatedAt = DateTimeOffset.Now });
        RaiseGroupState(); SyncMessages(); SyncConversations();
    }

    #endregion
}
