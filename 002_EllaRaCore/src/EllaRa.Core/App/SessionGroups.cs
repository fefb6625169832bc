/*
 * Deletes chat messages locally and on the server. DeleteMessage removes the rows at once. A send
 * that has not been acknowledged yet is also dropped from the agent's Pending queue and never
 * reaches the server. For an acknowledged message, its server id goes into the deleted ledger
 * under the agent or group conversation key, and a PendingDelete keyed by a new request id keeps
 * the removed rows for restoring. The server's reply either makes the deletion final through
 * ApplyDeletedMessageIds or restores the rows and raises MessageDeleteFailed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App;

public sealed partial class ClientSession
{
    /// <summary>
    /// Carries a user-facing error text when the server rejects a deletion.
    /// </summary>
    public event Action<string>? MessageDeleteFailed;

    public bool SupportsMessageDelete => Supports("message_delete_v1");

    public bool CanDeleteMessage(ChatMessage message) =>
        SupportsMessageDelete && MessageDeletion.IsDeletable(message);

    /// <summary>
    /// A group id takes precedence over the agent id; a null agent id gives an empty key.
    /// </summary>
    private static string DeleteConversationKey(string? agentId, string? groupId) =>
        string.IsNullOrEmpty(groupId)
            ? agentId ?? string.Empty
            : DeletedMessageLedger.GroupKey(groupId);

    /// <summary>
    /// Does nothing unless an agent or a group is given.
    /// </summary>
    public void DeleteMessage(string? agentId, string? groupId, ChatMessage message)
    {
        if (string.IsNullOrEmpty(groupId) && string.IsNullOrEmpty(agentId)) return;
        var serverId = MessageDeletion.ServerId(message);
        // Both the local id and the server id are targeted, because a row may be stored under
        // either one.
        var targetIds = new HashSet<string>(StringComparer.Ordinal) { message.Id };
        if (serverId is not null) targetIds.Add(serverId);
        var removed = RemoveMessages(targetIds, agentId, groupId);
        if (serverId is null)
        {
            // A send that has not been acknowledged yet has no server identity.
            // Removing the local row must also dequeue the exact send attempt,
            // otherwise the message could reappear or deliver after deletion.
            if (agentId is not null)
            {
                lock (_gate)
                {
                    if (_agents.TryGetValue(agentId, out var state))
                        state.Pending.RemoveAll(pending =>
                            string.Equals(pending.Id, message.Id, StringComparison.Ordinal));
                }
                Persist(agentId);
            }
            return;
        }

        // A new request id lets the server's reply be matched to this exact deletion.
        var requestId = $"del-{Guid.NewGuid():D}";
        lock (_gate)
        {
            // The ledger is saved only when the insert changed it. When no row was found locally,
            // the message itself is kept so a rejection can still restore it.
            if (_deletedLedger.Insert([serverId], DeleteConversationKey(agentId, groupId)))
                PersistDeletes();
            _pendingDeletes[requestId] = new PendingDelete(
                agentId, groupId, serverId, removed.Count > 0 ? removed : [message]);
        }
        // The send is not awaited; if it is skipped now, the entry stays pending for
        // FlushMessageDeletesAsync.
        _ = SendMessageDeleteAsync(requestId);
    }

    /// <summary>
    /// Returns without sending when the connection is not Ready, the server lacks the capability,
    /// or the request has already been resolved. The entry is read under the lock, but the frame is
    /// sent outside it.
    /// </summary>
    private async Task SendMessageDeleteAsync(string requestId)
    {
        PendingDelete? pending;
        lock (_gate)
        {
            if (Phase != ConnectionPhase.Ready
                || !Supports("message_delete_v1")
                || !_pendingDeletes.TryGetValue(requestId, out pending)) return;
        }
        await _socket.SendAsync(ClientFrame.MessageDelete(
            pending.AgentId, pending.GroupId, pending.MessageId, requestId)).ConfigureAwait(false);
    }

    /// <summary>
    /// Resends every pending deletion one after another, in ordinal order of request id.
    /// </summary>
    private async Task FlushMessageDeletesAsync()
    {
        List<string> identifiers;
        lock (_gate)
            identifiers = _pendingDeletes.Keys.OrderBy(key => key, StringComparer.Ordinal).ToList();
        foreach (var requestId in identifiers) await SendMessageDeleteAsync(requestId).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches the reply by request id first, then by target. The group id wins over the agent id,
    /// and every pending entry with the same target is removed so that duplicate requests do not
    /// linger.
    /// </summary>
    private void HandleMessageDeleted(ServerEvent serverEvent)
    {
        string? messageId;
        PendingDelete? pending = null;
        string? groupId, agentId;
        lock (_gate)
        {
            if (serverEvent.RequestId is not null && _pendingDeletes.Remove(serverEvent.RequestId, out var exact))
                pending = exact;
            messageId = serverEvent.MessageId ?? pending?.MessageId;
            if (string.IsNullOrEmpty(messageId)) return;
            var fallback = pending ?? _pendingDeletes.Values.FirstOrDefault(
                candidate => SamePendingTarget(candidate, messageId, serverEvent));
            groupId = serverEvent.GroupId ?? fallback?.GroupId;
            agentId = groupId is null ? serverEvent.AgentId ?? fallback?.AgentId : null;
            foreach (var candidate in _pendingDeletes
                .Where(pair => SamePendingTarget(pair.Value, messageId, serverEvent))
                .Select(pair => pair.Key).ToList()) _pendingDeletes.Remove(candidate);
        }
        ApplyDeletedMessageIds([messageId], agentId, groupId);
    }

    /// <summary>
    /// A null group or agent id on the event acts as a wildcard; agent ids are compared ignoring
    /// case, message and group ids exactly.
    /// </summary>
    private static bool SamePendingTarget(PendingDelete pending, string messageId, ServerEvent serverEvent) =>
        string.Equals(pending.MessageId, messageId, StringComparison.Ordinal)
        && (serverEvent.GroupId is null || string.Equals(
            pending.GroupId, serverEvent.GroupId, StringComparison.Ordinal))
        && (serverEvent.AgentId is null || string.Equals(
            pending.AgentId, serverEvent.AgentId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Takes the error code from Code, falling back to Status. A not_found reply means the message
    /// is already gone, so it is deleted locally for good. Any other error restores the removed
    /// rows and raises a message, with its own text for a reply that is still in_progress.
    /// </summary>
    private void HandleMessageDeleteError(ServerEvent serverEvent)
    {
        string? messageId;
        PendingDelete? pending = null;
        lock (_gate)
        {
            if (serverEvent.RequestId is not null && _pendingDeletes.Remove(serverEvent.RequestId, out var exact))
                pending = exact;
            messageId = serverEvent.MessageId ?? pending?.MessageId;
            // Older servers omitted the requester id on an immediate denial.
            // The fresh message_id still identifies the just-sent tombstone
            // unambiguously enough to avoid leaving an active row behind.
            if (pending is null && messageId is not null)
            {
                var key = _pendingDeletes.FirstOrDefault(pair => SamePendingTarget(pair.Value, messageId, serverEvent)).Key;
                if (key is not null)
                {
                    pending = _pendingDeletes[key];
                    _pendingDeletes.Remove(key);
                }
            }
        }
        var code = serverEvent.Code ?? serverEvent.Status;
        if (string.Equals(code, "not_found", StringComparison.Ordinal))
        {
            if (messageId is not null)
            {
                var groupId = serverEvent.GroupId ?? pending?.GroupId;
                ApplyDeletedMessageIds([messageId],
                    groupId is null ? serverEvent.AgentId ?? pending?.AgentId : null,
                    groupId);
            }
            return;
        }
        if (pending is not null) RestoreDeletedMessages(pending);
        Raise(MessageDeleteFailed,
            string.Equals(code, "in_progress", StringComparison.Ordinal)
                ? "这条回复还在生成，等它结束后再删"
                : string.IsNullOrEmpty(serverEvent.ErrorText) ? "删除失败，请稍后再试" : serverEvent.ErrorText!);
    }

    /// <summary>
    /// Removes the id from the deleted ledger and merges the saved rows back through
    /// MessageDeletion.Restoring. If the conversation state no longer exists, it returns inside the
    /// lock with nothing raised or saved. Group rows are saved with PersistServerGroups, agent rows
    /// through Persist.
    /// </summary>
    private void RestoreDeletedMessages(PendingDelete pending)
    {
        lock (_gate)
        {
            if (_deletedLedger.Remove(pending.MessageId, DeleteConversationKey(pending.AgentId, pending.GroupId)))
                PersistDeletes();
            if (pending.GroupId is not null)
            {
                if (!_groupStates.TryGetValue(pending.GroupId, out var groupState)) return;
                var restored = MessageDeletion.Restoring(pending.Removed, groupState.Messages);
                groupState.Messages.Clear();
                groupState.Messages.AddRange(restored);
            }
            else if (pending.AgentId is not null)
            {
                if (!_agents.TryGetValue(pending.AgentId, out var agentState)) return;
                var restored = MessageDeletion.Restoring(pending.Removed, agentState.Messages);
                agentState.Messages.Clear();
                agentState.Messages.AddRange(restored);
                agentState.Dirty = true;
            }
        }
        if (pending.GroupId is not null)
        {
            Raise(GroupMessagesChanged, pending.GroupId);
            PersistServerGroups();
        }
        else if (pending.AgentId is not null)
        {
            Raise(MessagesChanged, pending.AgentId);
            Persist(pending.AgentId);
        }
    }

    /// <summary>
    /// Skips empty ids and needs an agent or a group. The ledger is updated under the lock, and the
    /// rows are removed after it is released.
    /// </summary>
    private void ApplyDeletedMessageIds(
        IReadOnlyList<string> ids,
        string? agentId,
        string? groupId)
    {
        var unique = ids.Where(id => !string.IsNullOrEmpty(id)).ToList();
        if (unique.Count == 0 || (string.IsNullOrEmpty(groupId) && string.IsNullOrEmpty(agentId))) return;
        lock (_gate)
            if (_deletedLedger.Insert(unique, DeleteConversationKey(agentId, groupId)))
                PersistDeletes();
        RemoveMessages(unique.ToHashSet(StringComparer.Ordinal), agentId, groupId);
    }
}
