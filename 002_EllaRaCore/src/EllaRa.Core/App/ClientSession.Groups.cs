/*
 * Client-side group chat: it sends group messages, queues them offline and retries them, and it
 * manages invites, kicks, leaving, deletion and the member list. Every operation here checks the
 * connection phase and server capability flags before it sends a frame through the shared socket.
 * Local state lives in collections that are read and written only under _gate, and events are
 * raised after the lock is released. A send either goes straight to the socket, which registers
 * its key in _pendingGroupSends, or goes through the group outbox with EnqueueGroupSend and
 * FlushGroupOutboxAsync. The outbox path keeps messages in order behind an existing backlog and
 * holds messages with attachments.
 */
using System.Linq;
using System.Text.Json;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App;

// 群聊的客户端部分：收发（含附件、离线排队、重试）、邀请、踢人、退群、删群。

public sealed partial class ClientSession
{
    public IReadOnlyList<GroupInvite> GroupInvites
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while pushes
            // replace the live list.
            lock (_gate)
            {
                return _groupInvites.ToList();
            }
        }
    }

    public event Action? GroupInvitesChanged;
    public event Action<GroupInvite>? GroupInviteReceived;
    public event Action<string?, string?, string?>? GroupRemoved;
    public event Action<string, string>? GroupHumansChanged;

    private void ApplyGroupInvites(IReadOnlyList<GroupInvite> incoming)
    {
        // When the server supports multi-group, invites are not kept in this list, so any incoming
        // list is replaced with an empty one.
        if (SupportsGroupMulti)
        {
            incoming = [];
        }

        lock (_gate)
        {
            _groupInvites.Clear();
            _groupInvites.AddRange(incoming);
        }

        // Raised even when the list did not change, so listeners always refresh after a full sync.
        Raise(GroupInvitesChanged);
    }

    private void HandleGroupInvitePush(ServerEvent serverEvent)
    {
        var invite = serverEvent.GroupInvite;
        if (invite is null)
        {
            return;
        }

        // 新版群面积重拉 pull；show 里的 agents 是字符串列表，反序列化出来的
        // 成员名会是 null。老群面积（未来客户端连到老 server 时）维持原行为。
        if (SupportsGroupMulti)
        {
            // Fire-and-forget: the refreshed group list stands in for the pushed invite, and no
            // invite events are raised on this path.
            _ = RefreshGroupsAsync();
            return;
        }

        // 新的邀请顶掉同一个群的旧邀请（服务器也是这个语义）。
        lock (_gate)
        {
            _groupInvites.RemoveAll(item => item.GroupId == invite.GroupId);
            _groupInvites.Add(invite);
        }

        Raise(GroupInvitesChanged);
        Raise(GroupInviteReceived, invite);
    }

    /// <summary>取群内助手主人的名片，让添加成员从真实名片着手（装配提词同一套账号名片 API，
    /// 不翻译对象、不重写图谱）。</summary>
    public async Task<IReadOnlyList<WebDirectoryPerson>?> RequestGroupColleaguesAsync(
        string groupId,
        TimeSpan wait,
        CancellationToken cancellationToken = default)
    {
        if (Phase != ConnectionPhase.Ready || !SupportsGroupHumans)
        {
            return null;
        }

        var waiter = new TaskCompletionSource<IReadOnlyList<WebDirectoryPerson>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one colleagues request can be outstanding: a second call overwrites this field, and
        // the earlier waiter can then only time out.
        _colleaguesWaiter = waiter;
        try
        {
            var outcome = await _socket.SendAsync(
                ClientFrame.GroupColleagues(groupId, "gcl-" + Guid.NewGuid().ToString("N")),
                cancellationToken);
            if (outcome != SendOutcome.Sent)
            {
                return null;
            }

            // If the timeout or the cancellation token wins the race, the result is null rather
            // than an exception, because WhenAny only reports which task finished first.
            return await Task.WhenAny(waiter.Task, Task.Delay(wait, cancellationToken)) == waiter.Task
                ? await waiter.Task
                : null;
        }
        finally
        {
            // Clears the field only if it still holds this call's waiter, so a slow earlier call
            // cannot remove a newer call's waiter.
            if (ReferenceEquals(_colleaguesWaiter, waiter))
            {
                _colleaguesWaiter = null;
            }
        }
    }

    /// <summary>回执只说邀请群没了、已认的群退出来了，不进这个群的会话；回执里的群号是要摘掉自己这条邀请的依据。</summary>
    private void HandleGroupInviteResult(ServerEvent serverEvent)
    {
        var groupId = serverEvent.GroupId;
        // A result without a group id leaves the invite list alone, but ControlChanged is still
        // raised for it.
        if (groupId is not null)
        {
            lock (_gate)
            {
                _groupInvites.RemoveAll(item => item.GroupId == groupId);
            }

            Raise(GroupInvitesChanged);
        }

        Raise(ControlChanged, serverEvent);
    }

    // ---- 操作：本身不带乐观更新。 ----

    private void HandleGroupRemoved(ServerEvent serverEvent)
    {
        var groupId = serverEvent.GroupId;
        if (groupId is null)
        {
            return;
        }

        // 服务器已经把这个群的 last_seen_stream_id 清零，下次重连是冷缓存：
        // 这里把它该有的本机状态一起清掉，不把一个死名字认下来。
        var groupName = GroupById(groupId)?.Name ?? string.Empty;
        RemoveGroupLocally(groupId);
        // Arguments are the group id, the reason ("removed" when the server gave none) and the
        // name read above.
        Raise(GroupRemoved, groupId, serverEvent.GroupReason ?? "removed", groupName);
    }

    /// <summary>要邀请别人，就先建一个「只有你自己」的群，人由别人接受邀请进来。返回 requestId。</summary>
    public async Task<string?> CreateHumanGroupAsync(string name, string agentId, string? requestId = null, CancellationToken cancellationToken = default)
    {
        // A blank agentId is refused before anything is sent.
        if (Phase != ConnectionPhase.Ready || !SupportsGroupHumans || string.IsNullOrWhiteSpace(agentId))
        {
            return null;
        }

        var id = requestId ?? "gc-" + Guid.NewGuid().ToString("N");
        // The trimmed name is cut to 60 characters; a 75-character name sends only its first 60.
        var trimmedName = name.Trim();
        var frame = ClientFrame.GroupCreateHuman(
            trimmedName.Length > 60 ? trimmedName[..60] : trimmedName,
            agentId,
            id);
        // The request id is returned only when the frame went out, so the caller can match the
        // server's reply to it.
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent ? id : null;
    }

    /// <summary>按邮箱/手机号邀请一个人；username 可空。返回是否当场发出去。</summary>
    public async Task<bool> InviteToGroupAsync(string groupId, string userId, string? username = null, CancellationToken cancellationToken = default)
    {
        // The && chain short-circuits, so nothing is sent unless the session is Ready and the
        // server supports human groups.
        var sent = Phase == ConnectionPhase.Ready && SupportsGroupHumans
            && await _socket.SendAsync(
                ClientFrame.GroupInvite(groupId, userId, username, "gi-" + Guid.NewGuid().ToString("N")),
                cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>接受或婉拒群邀请。返回是否当场发出去。</summary>
    public async Task<bool> RespondGroupInviteAsync(string groupId, bool accept, CancellationToken cancellationToken = default)
    {
        // Unlike invite, kick and leave, responding needs only the Ready phase and not the
        // human-group capability.
        var sent = Phase == ConnectionPhase.Ready
            && await _socket.SendAsync(
                ClientFrame.GroupInviteRespond(groupId, accept, "gr-" + Guid.NewGuid().ToString("N")),
                cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>把人赶出群。</summary>
    public async Task<bool> KickGroupHumanAsync(string groupId, string userId, CancellationToken cancellationToken = default)
    {
        var sent = Phase == ConnectionPhase.Ready && SupportsGroupHumans
            && await _socket.SendAsync(
                ClientFrame.GroupKick(groupId, userId, "gk-" + Guid.NewGuid().ToString("N")),
                cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>退群。返回是否当场发出去。</summary>
    public async Task<bool> LeaveGroupAsync(string groupId, CancellationToken cancellationToken = default)
    {
        var sent = Phase == ConnectionPhase.Ready && SupportsGroupHumans
            && await _socket.SendAsync(
                ClientFrame.GroupLeave(groupId, "gl-" + Guid.NewGuid().ToString("N")),
                cancellationToken) == SendOutcome.Sent;
        return sent;
    }

    /// <summary>本机就能判断、不必等服务器拒绝的发送门槛：只挡只读群。
    /// 其余拒绝原因走服务器的 error 帧。</summary>
    public string? GroupSendBlockedReason(string groupId)
    {
        // An unknown group yields null, so the UI allows the send and leaves any refusal to the
        // server.
        var group = GroupById(groupId);
        if (group is null)
        {
            return null;
        }

        if (group.ReadOnly)
        {
            return "这个群已转为只读（助手主人的账号已停用），可以查看历史，不能发送";
        }

        return null;
    }

    /// <summary>
    /// 群里成员的显示名：先认服务器 / 群作用域的显示名；是自己时退回账号名；
    /// 再退回群名册里的名字，最后退回稳定 id。
    /// </summary>
    private string HumanLabel(ServerGroup? group, string userId)
    {
        // A name the server gave for this group wins only if it is not blank; it is trimmed before
        // use.
        if (group is not null
            && group.HumanNames.TryGetValue(userId, out var serverName)
            && !string.IsNullOrWhiteSpace(serverName))
        {
            return serverName.Trim();
        }

        var me = _session?.User;
        if (me is not null && string.Equals(me.Id, userId, StringComparison.Ordinal))
        {
            // 投影还没给出显示名之前退回账号名。
            return me.DisplayName;
        }

        // Final fallbacks are the group's own roster lookup and then the raw user id.
        return group?.HumanName(userId) ?? userId;
    }

    /// <summary>
    /// 删群：发出删群请求，返回是否发出去。
    /// </summary>
    public async Task<bool> DeleteGroupAsync(string groupId, string? requestId = null, CancellationToken cancellationToken = default)
    {
        // No phase check is made here; whether the request left the client depends only on the
        // socket's outcome.
        var frame = ClientFrame.GroupDelete(
            groupId,
            string.IsNullOrEmpty(requestId) ? "gd-" + Guid.NewGuid().ToString("N") : requestId!);
        return await _socket.SendAsync(frame, cancellationToken) == SendOutcome.Sent;
    }

    /// <summary>向群里发一条话。离线时进本机 outbox（带 group_id）。</summary>
    public Task<string?> SendGroupAsync(
        string groupId,
        string text,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
        => SendGroupAsync(groupId, text, [], idempotencyKey, cancellationToken);

    /// <summary>群聊附件需要服务器在授权前已经支持投递；否则服务器会丢弃，不进 agent。</summary>
    public bool SupportsGroupAttachments => Supports("group_attachments_v1");

    public async Task<string?> SendGroupAsync(
        string groupId,
        string text,
        IReadOnlyList<DraftAttachment> attachments,
        string? idempotencyKey = null,
        CancellationToken cancellationToken = default)
    {
        // A null attachment list counts as empty, and text is trimmed, so whitespace alone with no
        // files counts as an empty message.
        var files = attachments ?? [];
        var body = (text ?? string.Empty).Trim();
        var offline = Phase != ConnectionPhase.Ready;
        // Returns null with nothing recorded when there is nothing to send, or when the client is
        // offline and the session cannot queue group messages offline.
        if ((body.Length == 0 && files.Count == 0) || (offline && !CanQueueGroupOffline))
        {
            return null;
        }

        if (files.Count > 0 && !SupportsGroupAttachments)
        {
            return null;
        }

        // The idempotency key is both the return value and, through UserMessageId, the local
        // bubble's id, so a retry with the same key maps onto the same bubble.
        var key = string.IsNullOrEmpty(idempotencyKey) ? Guid.NewGuid().ToString("N") : idempotencyKey!;
        // The bubble starts as Queued and is shown at once, before any network result.
        var local = new ChatMessage
        {
            Id = ServerGroupRules.UserMessageId(key),
            Role = MessageRole.User,
            Text = body,
            Timestamp = _clock(),
            Delivery = MessageDelivery.Queued,
            Attachments = CardsOf(files, null),
        };
        bool sendOverNetwork;
        bool queuedBehindBacklog;
        IReadOnlyList<string>? attachmentIds;
        lock (_gate)
        {
            var state = EnsureGroup(groupId);
            // 页面：自己一侧是真名片（头像 / 配色 / 名字），不是机器人本尊。
            var me = _serverGroups.FirstOrDefault(item => item.Id == groupId);
            // In a human group the bubble gets the current user's id and label, so it shows as
            // that person rather than as the assistant.
            if (me is not null && me.IsHumanGroup)
            {
                var self = _session?.User?.Id;
                if (!string.IsNullOrEmpty(self))
                {
                    local.FaceKey = self;
                    local.SelfFaceLabel = HumanLabel(me, self);
                }
            }

            // A repeated key does not add a second bubble.
            if (!state.Messages.Any(message => message.Id == local.Id))
            {
                state.Messages.Add(local);
            }

            TrimGroup(state);
            // Online sends still go through the outbox when the group already has a backlog, so a
            // new message cannot overtake earlier queued ones.
            queuedBehindBacklog = !offline && HasGroupBacklogLocked(groupId);
            // Online sends with attachments also use the outbox, so only text-only messages with
            // no backlog reach the direct path below.
            sendOverNetwork = queuedBehindBacklog || (!offline && files.Count > 0);
            if (!offline && !sendOverNetwork)
            {
                // Only the direct path is recorded as pending; outbox sends are not registered
                // here.
                _pendingGroupSends[key] = groupId;
            }
        }

        if (sendOverNetwork)
        {
            // Files are staged only when queued behind a backlog; online attachment sends pass the
            // original files to the outbox.
            var outboxFiles = queuedBehindBacklog ? OutboxStaging.Stage(key, files) : files;
            if (queuedBehindBacklog && files.Count > 0)
            {
                lock (_gate)
                {
                    // The bubble's cards are rebuilt from the staged files so they describe what
                    // will actually be sent.
                    local.Attachments = CardsOf(outboxFiles, null);
                }
            }

            EnqueueGroupSend(new QueuedGroupSend(key, groupId, body, outboxFiles, null));
            Raise(GroupMessagesChanged, groupId);
            PersistServerGroups();
            // The flush is awaited, so the caller gets the key only after the outbox has been
            // given a chance to drain.
            await FlushGroupOutboxAsync();
            return key;
        }

        if (offline)
        {
            // Offline sends always stage their files, which may be empty, before queueing.
            var staged = OutboxStaging.Stage(key, files);
            EnqueueGroupSend(new QueuedGroupSend(key, groupId, body, staged, null));
            if (files.Count > 0)
            {
                lock (_gate)
                {
                    local.Attachments = CardsOf(staged, null);
                }

                // The note appears only on queued messages with attachments; a text-only offline
                // message gets no note.
                SetGroupBubbleNote(groupId, key, "没连上网络，附件已保留，联网后自动发送");
            }

            Raise(GroupMessagesChanged, groupId);
            PersistServerGroups();
            return key;
        }

        Raise(GroupMessagesChanged, groupId);
        PersistServerGroups();
        attachmentIds = Array.Empty<string>();
        if (files.Count > 0)
        {
            attachmentIds = await UploadGroupAttachmentsAsync(groupId, key, files, cancellationToken, body);
            if (attachmentIds is null)
            {
                return key;
            }
        }

        var outcome = await _socket.SendAsync(
            ClientFrame.GroupSend(groupId, body, key, null, attachmentIds),
            cancellationToken);
        // A failed socket send marks the bubble failed and returns null, even though the bubble
        // stays in the group.
        if (outcome != SendOutcome.Sent)
        {
            SettleGroupSend(key, false, "没连上服务器，这条没发出去");
            return null;
        }

        return key;
    }

    /// <summary>群附件由群的上传助手传。传输中断（断网）且带正文时，连同文字一起转离线排队、
    /// 返回 null；其他失败把这条标成失败、返回 null。</summary>
    private async Task<IReadOnlyList<string>?> UploadGroupAttachmentsAsync(
        string groupId, string key, IReadOnlyList<DraftAttachment> files,
        CancellationToken cancellationToken, string? text = null)
    {
        var uploaderAgent = GroupUploaderAgent(groupId);
        var lostNetwork = false;
        // Clears any earlier note before uploading so a stale offline message does not linger
        // during a new attempt.
        SetGroupBubbleNote(groupId, key, null);
        // No uploader agent means ids stays null and lostNetwork stays false, which falls through
        // to the failure branch.
        var ids = uploaderAgent is null
            ? null
            : await TryUploadAsync(uploaderAgent, files, cancellationToken,
                null,
                text is null ? null : () => lostNetwork = true);
        if (ids is null && lostNetwork && text is not null)
        {
            // When the network is lost, the message and its files move to the offline queue
            // instead of being marked failed.
            QueueGroupOffline(groupId, key, text, files);
            return null;
        }

        if (ids is null)
        {
            // File names are joined with the Chinese enumeration comma; for files a.png and b.pdf
            // the note reads "a.png、b.pdf 没传上去，可点重试".
            var names = string.Join("、", files.Select(item => item.Name));
            SettleGroupSend(key, false, $"{names} 没传上去，可点重试");
            return null;
        }

        lock (_gate)
        {
            if (_groupStates.TryGetValue(groupId, out var state))
            {
                var pending = state.Messages.FirstOrDefault(
                    item => item.Id == ServerGroupRules.UserMessageId(key));
                if (pending is not null)
                {
                    // On success the cards are rebuilt with the server ids, which a later retry
                    // reads to skip upload.
                    pending.Attachments = CardsOf(files, ids);
                }
            }
        }

        Raise(GroupMessagesChanged, groupId);
        PersistServerGroups();
        return ids;
    }

    /// <summary>群成员里第一个在名册里的助手负责上传；都不在名册里时退回第一个成员。</summary>
    private string? GroupUploaderAgent(string groupId)
    {
        lock (_gate)
        {
            var group = _serverGroups.FirstOrDefault(item => item.Id == groupId);
            if (group is null || group.Members.Count == 0)
            {
                return null;
            }

            // Members are matched to the roster case-insensitively; with members [x, y] and only y
            // in the roster, y uploads, and with neither in it, x does.
            return group.Members.FirstOrDefault(
                member => _roster.Any(
                    agent => string.Equals(agent.Id, member, StringComparison.OrdinalIgnoreCase)))
                   ?? group.Members[0];
        }
    }

    /// <summary>失败的群消息重试：还没确认的正文、或者这次会话失活后整条丢了的同一个 key。</summary>
    public bool RetryGroupSend(string messageId)
    {
        // Only user bubble ids with the "gu-" prefix can be retried; the key is the rest, so
        // "gu-abc" gives key "abc".
        if (!messageId.StartsWith("gu-", StringComparison.Ordinal))
        {
            return false;
        }

        var key = messageId["gu-".Length..];
        var offline = Phase != ConnectionPhase.Ready;
        var queueOffline = offline && CanQueueGroupOffline;
        string? groupId = null;
        ChatMessage? message = null;
        lock (_gate)
        {
            // Only Failed bubbles qualify, and the search stops at the first group that holds one.
            foreach (var (groupKey, state) in _groupStates)
            {
                var candidate = state.Messages.FirstOrDefault(
                    item => item.Id == messageId && item.Delivery == MessageDelivery.Failed);
                if (candidate is null)
                {
                    continue;
                }

                groupId = groupKey;
                message = candidate;
                // When offline and unable to queue, the message is found but left Failed, so the
                // error event below still reports it.
                if (offline && !queueOffline)
                {
                    break;
                }

                candidate.Delivery = MessageDelivery.Queued;
                if (!offline)
                {
                    _pendingGroupSends[key] = groupKey;
                }

                // Removes the separate error row for this key so it does not stay next to the
                // re-queued bubble.
                state.Messages.RemoveAll(item => item.Id == "group-send-error-" + key);
                break;
            }
        }

        if (groupId is null || message is null)
        {
            return false;
        }

        // Offline still returns true, since the retry was either queued or reported through
        // GroupError.
        if (offline)
        {
            if (queueOffline)
            {
                QueueGroupRetry(groupId, key, message.Text, message.Attachments.ToList());
                Raise(GroupMessagesChanged, groupId);
            }

            Raise(
                GroupError,
                "offline",
                queueOffline ? "网络断开，连上后自动重试" : "网络断开，恢复后再重试",
                groupId,
                key);
            return true;
        }

        bool queuedBehindBacklog;
        lock (_gate)
        {
            // Even online, a retry goes behind any backlog; its pending entry is removed because
            // the outbox will carry it instead.
            queuedBehindBacklog = HasGroupBacklogLocked(groupId);
            if (queuedBehindBacklog)
            {
                _pendingGroupSends.Remove(key);
            }
        }

        if (queuedBehindBacklog)
        {
            QueueGroupRetry(groupId, key, message.Text, message.Attachments.ToList());
            Raise(GroupMessagesChanged, groupId);
            PersistServerGroups();
            _ = FlushGroupOutboxAsync();
            return true;
        }

        Raise(GroupMessagesChanged, groupId);
        // Fire-and-forget: any failure surfaces later through SettleGroupSend or Diagnostic, not
        // through this return value.
        _ = SendGroupRetryAsync(groupId, message.Text, key, message.Attachments.ToList());
        return true;
    }

    private void QueueGroupRetry(
        string groupId,
        string key,
        string text,
        IReadOnlyList<ChatAttachment> cards)
    {
        // Cards whose id starts with "att_" count as already uploaded.
        var uploaded = cards.Select(item => item.Id).Where(id => id.StartsWith("att_", StringComparison.Ordinal)).ToList();
        // With all cards uploaded, including the case of no cards, the message is re-queued with
        // those ids and no files to upload.
        if (uploaded.Count == cards.Count)
        {
            EnqueueGroupSend(new QueuedGroupSend(key, groupId, text, [], uploaded));
            return;
        }

        // Otherwise the cards are turned back into drafts from their local paths; cards without a
        // path are dropped before staging.
        var drafts = cards.Where(item => !string.IsNullOrWhiteSpace(item.Path)).Select(
            item => new DraftAttachment(item.Id, item.Path!, item.Name, item.ByteCount, item.ContentType)).ToList();
        EnqueueGroupSend(new QueuedGroupSend(key, groupId, text, OutboxStaging.Stage(key, drafts), null));
        PersistServerGroups();
    }

    private void QueueGroupOffline(
        string groupId,
        string key,
        string text,
        IReadOnlyList<DraftAttachment> files)
    {
        lock (_gate)
        {
            // Dropping the pending entry stops this key from being handled as a direct send now
            // that it moves to the outbox.
            _pendingGroupSends.Remove(key);
            if (_groupStates.TryGetValue(groupId, out var state))
            {
                var local = state.Messages.FirstOrDefault(
                    item => item.Id == ServerGroupRules.UserMessageId(key));
                if (local is not null)
                {
                    local.Delivery = MessageDelivery.Queued;
                    local.FailureReason = "没连上网络，附件已保留，联网后自动发送";
                }
            }
        }

        // Staging runs between the two locked sections, outside the lock; the bubble is looked up
        // again afterwards because the group may have changed.
        var staged = OutboxStaging.Stage(key, files);
        lock (_gate)
        {
            if (_groupStates.TryGetValue(groupId, out var state))
            {
                var local = state.Messages.FirstOrDefault(
                    item => item.Id == ServerGroupRules.UserMessageId(key));
                if (local is not null)
                {
                    local.Attachments = CardsOf(staged, null);
                }
            }
        }

        EnqueueGroupSend(new QueuedGroupSend(key, groupId, text, staged, null));
        Raise(GroupMessagesChanged, groupId);
        PersistServerGroups();
        // Schedules a delayed flush so the queued upload is retried if the connection comes back.
        _ = RetryGroupOutboxAfterOfflineAsync();
    }

    private async Task RetryGroupOutboxAfterOfflineAsync()
    {
        try
        {
            await Task.Delay(OfflineUploadRetryDelay);
            // After the delay, the flush runs only if the session is Ready and groups are online;
            // otherwise the outbox waits for a later flush.
            if (Phase == ConnectionPhase.Ready && _groupsOnline)
            {
                await FlushGroupOutboxAsync();
            }
        }
        catch (Exception ex)
        {
            // The task is not awaited, so failures are reported as diagnostics rather than thrown.
            Raise(Diagnostic, "断网群附件补传失败：" + ex.Message);
        }
    }

    private void SetGroupBubbleNote(string groupId, string key, string? note)
    {
        lock (_gate)
        {
            if (_groupStates.TryGetValue(groupId, out var state))
            {
                var local = state.Messages.FirstOrDefault(
                    item => item.Id == ServerGroupRules.UserMessageId(key));
                // Notes go only on Queued bubbles; passing null clears the note.
                if (local is not null && local.Delivery == MessageDelivery.Queued)
                {
                    local.FailureReason = note;
                }
            }
        }
    }

    private async Task SendGroupRetryAsync(
        string groupId,
        string text,
        string key,
        IReadOnlyList<ChatAttachment> cards)
    {
        try
        {
            IReadOnlyList<string>? ids = cards.Select(item => item.Id).Where(id => id.StartsWith("att_", StringComparison.Ordinal)).ToList();
            // If any card lacks an uploaded id, the whole set is uploaded again, not just the
            // missing ones.
            if (ids.Count != cards.Count)
            {
                // Every card, including those already uploaded, needs an existing local file; one
                // missing file fails the retry.
                var reusable = cards.All(item => !string.IsNullOrWhiteSpace(item.Path)
                    && File.Exists(item.Path!));
                if (!reusable)
                {
                    SettleGroupSend(key, false, "附件已不在本机，无法重试");
                    return;
                }

                var drafts = cards.Select(
                    item => new DraftAttachment(item.Id, item.Path!, item.Name, item.ByteCount, item.ContentType)).ToList();
                ids = await UploadGroupAttachmentsAsync(groupId, key, drafts, CancellationToken.None, text);
                // A null result means the upload step already marked the message failed or moved
                // it to the offline queue.
                if (ids is null)
                {
                    return;
                }
            }

            // Sent without a cancellation token, so the retry cannot be cancelled by the caller
            // once started.
            var outcome = await _socket.SendAsync(ClientFrame.GroupSend(groupId, text, key, null, ids));
            if (outcome != SendOutcome.Sent)
            {
                SettleGroupSend(key, false, "没连上服务器，这条没发出去");
            }
        }
        catch (Exception ex)
        {
            // Any exception is reported as a diagnostic and also marks the message failed, so the
            // bubble does not stay Queued.
            Raise(Diagnostic, "群消息重试失败：" + ex.Message);
            SettleGroupSend(key, false, "没连上服务器，这条没发出去");
        }
    }

}
