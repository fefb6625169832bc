/*
 * Builds the local view of server group chats and of per-conversation read state. Member "typing"
 * placeholders get a timestamp kept after the latest user message, and a delayed timer removes
 * them unless they are refreshed first. History items become chat messages whose role and face key
 * decide which side each bubble sits on. Group lists and recent messages are saved to the archive
 * and read back once per sign-in, which rebuilds the outbox from queued user bubbles. Read
 * positions are merged locally and stay pending until a server event confirms them; most shared
 * state is changed under _gate, and events are raised after it is released.
 */
using System.Collections;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App;

/// <summary>
/// 便携客户端的本地核心：持久化会话、本地消息缓存、不会丢用户消息的发送队列。
/// GUI 只绑定这里的事件和状态，本类只依赖 EllaRa.Core，便于无 UI 场景测试。
/// </summary>
public sealed partial class ClientSession : IAsyncDisposable, IVoiceInputTransport, IVoiceCallTransport {
   /// <summary>
   /// Returns true only when a new placeholder was added; a repeat call for the same member reuses
   /// the existing one and returns false.
   /// </summary>
   bool AddPlaceholder(GroupState state, ServerGroup? group, string groupId,
      string agentId, string? runId) {
      var id = ServerGroupRules.PlaceholderId(groupId, agentId);
      var existing = state.Messages.FirstOrDefault(message => message.Id == id);
      var createdAt = PlaceholderStamp(state);
      if (existing != null) {
         existing.RunId ??= runId;
         // 服务端把成员排在用户消息之后：用户纠正后发送时，旧挂起嵌在另一条
         // request 里。迟到的状态帧不能改 request 顺序，但必须刷新本地过期计时。
         if (existing.Timestamp < createdAt) {
            existing.Timestamp = createdAt;
            _ = ExpirePlaceholderAsync(groupId, agentId, createdAt);
         }
         return false;
      }
      state.Messages.Add(new ChatMessage {
         Id = id,
         Role = MessageRole.Assistant,
         Text = "",
         Timestamp = createdAt,
         IsStreaming = true,
         RunId = runId,
         AgentLabel = GroupMemberLabel(group, agentId),
         SenderAgentId = agentId
      });
      _ = ExpirePlaceholderAsync(groupId, agentId, createdAt);
      return true;
   }

   /// <summary>
   /// Keeps the placeholder after the last user message even if the clock lags. Example: last user
   /// message at 10:00:00.000 and clock at 09:59:59.990 gives 10:00:00.001.
   /// </summary>
   DateTimeOffset PlaceholderStamp(GroupState state) {
      var now = _clock();
      var lastUser = state.Messages.LastOrDefault(message => message.Role == MessageRole.User);
      if (lastUser == null) return now;
      var minimum = lastUser.Timestamp.AddMilliseconds(1);
      return now > minimum ? now : minimum;
   }

   /// <summary>
   /// Runs fire-and-forget. A cancelled delay simply ends, and no token is passed, so only a delay
   /// that throws that exception ends it.
   /// </summary>
   async Task ExpirePlaceholderAsync(string groupId, string agentId, DateTimeOffset createdAt) {
      try {
         await _delay(GroupWorkingTimeout, CancellationToken.None);
      } catch (OperationCanceledException) {
         return;
      }
      var expired = false;
      using (_gate.EnterScope()) {
         if (_groupStates.TryGetValue(groupId, out var state)) {
            var id = ServerGroupRules.PlaceholderId(groupId, agentId);
            var placeholder = state.Messages.FirstOrDefault(message => message.Id == id);
            // The placeholder is removed only if it is still streaming and still carries this
            // timer's stamp. A refreshed placeholder or one that has received real content
            // survives.
            if (placeholder != null && placeholder.IsStreaming && placeholder.Timestamp == createdAt) {
               state.Messages.Remove(placeholder);
               state.Working.Remove(agentId);
               expired = true;
            }
         }
      }
      // Both events are raised after the lock is released.
      if (expired) {
         Raise(Diagnostic,
            $"群 {groupId} 里 {agentId} 的「正在输入」挂满 {GroupWorkingTimeout.TotalMinutes:0} 分钟没有下文，收掉");
         Raise(GroupMessagesChanged, groupId);
      }
   }

   /// <summary>
   /// Order of lookup: roster display name, then the name cached on the group, then the raw agent
   /// id.
   /// </summary>
   string GroupMemberLabel(ServerGroup? group, string agentId) {
      // 成员的当前显示名以中枢名录为准；群聊快照里缓存的是当时那份名字。
      var current = _roster.FirstOrDefault(agent => agent.Id.Equals(agentId, StringComparison.Ordinal))
         ?.DisplayName;
      if (!string.IsNullOrWhiteSpace(current)) return current!;
      return group?.MemberName(agentId) ?? agentId;
   }

   /// <summary>
   /// False when the local user id is unknown, so messages without a known sender are treated as
   /// the user's own.
   /// </summary>
   bool IsOtherHuman(HistoryMessage item) =>
      item.Role == MessageRole.User && item.SenderUserId is { Length: > 0 } sender
      && _session?.User?.Id is { Length: > 0 } mine
      && !string.Equals(sender, mine, StringComparison.Ordinal);

   ChatMessage GroupChatMessage(HistoryMessage item, ServerGroup? group) {
      // Another person's message is turned into an assistant-side bubble showing their name and
      // avatar, keyed by their user id.
      if (IsOtherHuman(item)) {
         return new ChatMessage {
            Id = item.Id,
            Role = MessageRole.Assistant,
            Text = item.Text,
            Timestamp = item.Timestamp,
            RunId = item.RunId,
            Sequence = item.Sequence is { } other ? (long) other : null,
            AgentLabel = HumanLabel(group, item.SenderUserId),
            FaceKey = item.SenderUserId,
            Attachments = item.Attachments,
            Delivery = MessageDelivery.Sent,
            Kind = item.Kind,
            DeliveryState = item.DeliveryState,
            SessionId = item.SessionId,
            IdempotencyKey = item.IdempotencyKey,
            ExchangeShowsName = true,
            ExchangeShowsAvatar = true,
            Style = ChatMessageStyle.Normal
         };
      }
      return WithSelfFace(GroupChatMessageCore(item, group), item, group);
   }

   ChatMessage WithSelfFace(ChatMessage message, HistoryMessage item, ServerGroup? group) {
      // 两个真人的气泡只能按成员判左右，本机也要认这张脸。
      if (item.Role == MessageRole.User && message.Role == MessageRole.User
         && group is { IsHumanGroup: true } && _session?.User?.Id is { Length: > 0 } me) {
         message.FaceKey = me;
         message.SelfFaceLabel = HumanLabel(group, me);
      }
      return message;
   }

   ChatMessage GroupChatMessageCore(HistoryMessage item, ServerGroup? group) {
      // A "notice" kind always becomes a System message with Notice style, whatever its role. User
      // messages never carry a sender agent or label.
      var message = new ChatMessage {
         Id = item.Id,
         Role = item.Kind == "notice" ? MessageRole.System
            : item.Role == MessageRole.User ? MessageRole.User : MessageRole.Assistant,
         Text = item.Text,
         Timestamp = item.Timestamp,
         RunId = item.RunId,
         Sequence = item.Sequence is { } sequence ? (long) sequence : null,
         SenderAgentId = item.Role == MessageRole.User ? null : item.SenderAgentId,
         AgentLabel = item.Role == MessageRole.User || item.SenderAgentId == null ? null
            : GroupMemberLabel(group, item.SenderAgentId),
         Attachments = item.Attachments,
         Delivery = MessageDelivery.Sent,
         Kind = item.Kind,
         DeliveryState = item.DeliveryState,
         SessionId = item.SessionId,
         IdempotencyKey = item.IdempotencyKey,
         Style = item.Kind == "notice" ? ChatMessageStyle.Notice : ChatMessageStyle.Normal
      };
      return message;
   }

   // 旧快照没有服务器序号时只能按时间锚点交织；已有序号的条目按自己的序号排，
   // 序号相同再按时间，时间相同则保持汇入顺序。
   static IEnumerable<ChatMessage> OrderGroupMessages(IEnumerable<ChatMessage> messages,
      IReadOnlyDictionary<string, long> anchors) =>
      messages.Select((message, index) => (message, index))
         .OrderBy(pair => pair.message.Sequence ?? (anchors.TryGetValue(pair.message.Id, out var anchor)
            ? anchor : long.MaxValue))
         .ThenBy(pair => pair.message.Sequence.HasValue ? 0 : 1)
         .ThenBy(pair => pair.message.Timestamp)
         .ThenBy(pair => pair.index)
         .Select(pair => pair.message);

   /// <summary>
   /// Drops from the front of the list, so the newest 2000 remain only if Messages is kept
   /// oldest-first.
   /// </summary>
   static void TrimGroup(GroupState state) {
      const int limit = 2000;
      var excess = state.Messages.Count - limit;
      if (excess > 0) state.Messages.RemoveRange(0, excess);
   }

   void PersistServerGroups() {
      List<CachedServerGroup> snapshot;
      using (_gate.EnterScope()) {
         // Streaming placeholders, transient errors and queued items are excluded, except queued
         // "gu-" user bubbles, which are kept so the outbox can be rebuilt. Each group keeps at
         // most its last 400 messages, as clones; a group with no state is saved with an empty
         // list.
         snapshot = _serverGroups.Select(group => new CachedServerGroup(
            group,
            _groupStates.TryGetValue(group.Id, out var state)
               ? state.Messages
                  .Where(message => !message.IsStreaming && !message.IsTransientError
                     && (message.Delivery != MessageDelivery.Queued || IsQueuedGroupUserBubble(message)))
                  .TakeLast(400).Select(message => message.Clone()).ToList()
               : []))
            .ToList();
      }
      // The archive is written outside the lock, and a failed save is ignored.
      try { _archive.SaveServerGroups(snapshot); } catch (Exception) { }
   }

   void HydrateServerGroups() {
      using (_gate.EnterScope()) {
         // The flag is set before the archive is read, so it is read at most once until
         // ResetGroupsForSignOut clears the flag, even when the archive turns out to be empty.
         if (_serverGroupsHydrated) return;
         _serverGroupsHydrated = true;
      }
      var snapshots = _archive.ServerGroups();
      if (snapshots.Count == 0) return;
      using (_gate.EnterScope()) {
         foreach (var item in snapshots) {
            // A group already listed in memory wins over its archived copy, and the archived
            // messages for it are not merged.
            if (_serverGroups.Any(group => group.Id == item.Group.Id)) continue;
            _serverGroups.Add(item.Group);
            var state = EnsureGroup(item.Group.Id);
            state.Messages.AddRange(item.Messages.Select(message => message.Clone()));
            RestoreGroupOutboxLocked(item.Group.Id, state.Messages);
         }
      }
      Raise(GroupsChanged);
   }

   static bool IsQueuedGroupUserBubble(ChatMessage message) =>
      message.Role == MessageRole.User && message.Delivery == MessageDelivery.Queued
      && message.Id.StartsWith("gu-", StringComparison.Ordinal);

   void RestoreGroupOutboxLocked(string groupId, List<ChatMessage> messages) {
      // ToList is needed because the loop can append error messages to the same list.
      foreach (var bubble in messages.Where(IsQueuedGroupUserBubble).ToList()) {
         var key = bubble.Id["gu-".Length..];
         // A key already in the outbox is skipped, so restoring twice does not queue a duplicate
         // send.
         if (_groupOutbox.Any(existing => existing.Key == key)) continue;
         var cards = bubble.Attachments.ToList();
         var archived = cards.Select(card => card.Id).Where(id => id.StartsWith("att_", StringComparison.Ordinal)).ToList();
         var localMissing = cards.Any(card => !card.Id.StartsWith("att_", StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(card.Path) || !File.Exists(card.Path)));
         // A bubble that is too old, or has a local attachment whose file is gone, is marked
         // Failed and gets a system error line instead of being queued.
         if (_clock() - bubble.Timestamp >= OutboxPolicy.MaxAge || localMissing) {
            bubble.Delivery = MessageDelivery.Failed;
            bubble.FailureReason = null;
            messages.Add(new ChatMessage {
               Id = $"group-send-error-{key}", Role = MessageRole.System,
               Text = localMissing ? "附件已不在本机，无法自动发送" : "这条太久没发出去，可点重试",
               Timestamp = _clock(), IsError = true
            });
         } else if (archived.Count == cards.Count) {
            _groupOutbox.Add(new QueuedGroupSend(key, groupId, bubble.Text, [], archived));
         } else {
            // Any attachment without an att_ id sends the whole set as drafts built from local
            // paths, and the bubble shows a waiting notice.
            var drafts = cards.Select(card => new DraftAttachment(card.Id, card.Path, card.Name,
               card.ByteCount, card.ContentType)).ToList();
            bubble.FailureReason = "没连上网络，附件已保留，联网后自动发送";
            _groupOutbox.Add(new QueuedGroupSend(key, groupId, bubble.Text, drafts, null));
         }
      }
   }

   /// <summary>
   /// Takes no lock itself. It clears the hydrated flag, so the next HydrateServerGroups reads the
   /// archive again.
   /// </summary>
   void ResetGroupsForSignOut() {
      _serverGroups.Clear();
      _groupInvites.Clear();
      _groupStates.Clear();
      _pendingGroupSends.Clear();
      _groupOutbox.Clear();
      _selectedGroupId = null;
      _serverGroupsHydrated = false;
      _groupsOnline = false;
      ServerGroupsListed = false;
   }

   void ResetGroupHistoryFlags() {
      using (_gate.EnterScope()) {
         _groupsOnline = false;
         foreach (var state in _groupStates.Values) {
            // Clears in-flight history flags for every group, so no group stays stuck in a loading
            // state after the connection drops.
            state.HistoryInFlight = false;
            state.LoadingOlder = false;
         }
      }
   }

   /// <summary>
   /// Exceptions thrown by subscribers are swallowed, so a faulty handler cannot break session
   /// state updates.
   /// </summary>
   static void Raise<T1, T2, T3>(Action<T1, T2, T3>? handler, T1 first, T2 second, T3 third) {
      try { handler?.Invoke(first, second, third); } catch (Exception) { }
   }

   static void Raise<T1, T2, T3, T4>(Action<T1, T2, T3, T4>? handler, T1 first, T2 second, T3 third, T4 fourth) {
      try { handler?.Invoke(first, second, third, fourth); } catch (Exception) { }
   }

   static void Raise<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5>? handler, T1 first, T2 second, T3 third,
      T4 fourth, T5 fifth) {
      try { handler?.Invoke(first, second, third, fourth, fifth); } catch (Exception) { }
   }

   public event Action? ConversationReadsChanged;

   public ConversationRead? ReadOf(string key) {
      using var _ = _gate.EnterScope();
      // Keys are normalized on every read and write, so callers may pass an unnormalized key.
      return _reads.GetValueOrDefault(ReadVisibility.NormalizeKey(key));
   }

   void ResetReadConnection() {
      using (_gate.EnterScope()) {
         // Clears only per-connection bookkeeping. _reads and _pendingReads are left as they are.
         _readGeneration++;
         _readsInitialized = false;
         _sentReads.Clear();
         _serverReadMs.Clear();
      }
   }

   void RestoreReads(SessionSnapshot snapshot) {
      ResetReadConnection();
      _reads.Clear();
      _pendingReads.Clear();
      _readEventSeq.Clear();
      // If the snapshot holds duplicate keys after normalization, the later entry wins.
      foreach (var read in snapshot.ConversationReads)
         _reads[ReadVisibility.NormalizeKey(read.ConversationKey)] = read;
      foreach (var read in snapshot.PendingConversationReads)
         _pendingReads[ReadVisibility.NormalizeKey(read.ConversationKey)] = read;
   }

   void ClearReads() {
      ResetReadConnection();
      _reads.Clear();
      _pendingReads.Clear();
      _readEventSeq.Clear();
   }

   void PersistCurrentSession() {
      using (_gate.EnterScope()) {
         if (_session != null) _store.SaveSession(_session);
      }
   }

   void PersistReads() {
      var session = _session;
      if (session == null) return;
      // The session record is replaced with a copy that carries the current read maps, and then
      // saved.
      _session = session with {
         ConversationReads = _reads.Values.ToArray(),
         PendingConversationReads = _pendingReads.Values.ToArray()
      };
      PersistCurrentSession();
   }

   /// <summary>
   /// 用户已处理至某条消息：与本地阅读态合并，记为待确认并上报。
   /// </summary>
   public async Task<bool> SetConversationReadAsync(ConversationRead read,
      CancellationToken cancellationToken = default) {
      // A blank key, a negative ReadMs or no active session returns false without changing
      // anything.
      if (string.IsNullOrWhiteSpace(read.ConversationKey) || read.ReadMs < 0) return false;
      var key = ReadVisibility.NormalizeKey(read.ConversationKey);
      using (_gate.EnterScope()) {
         if (_session == null) return false;
         var current = _reads.GetValueOrDefault(key);
         // 阅读达标一定压掉任何旧的待确认「标未读」，否则架构等随后落库的消息会被
         // 残留的未读标记反向顶掉（现身即未读）；显式的「标未读」写入仍会胜出。
         read = read with {
            ConversationKey = key,
            ReadMs = Math.Max(read.ReadMs, current?.ReadMs ?? 0),
            MessageId = current != null && current.ReadMs > read.ReadMs ? current.MessageId : read.MessageId,
            UpdatedMs = current?.UpdatedMs ?? 0
         };
         // An unchanged read with nothing pending returns true without a flush. If something is
         // still pending, the call goes on and triggers a flush.
         if (current != null && read.ReadMs == current.ReadMs && read.MarkedUnread == current.MarkedUnread
            && read.MessageId == current.MessageId
            && !_pendingReads.ContainsKey(key)) return true;
         _reads[key] = read;
         _pendingReads[key] = read;
         PersistReads();
      }
      Raise(ConversationReadsChanged);
      return await FlushReadsAsync(cancellationToken);
   }

   void ApplyConversationReads(ServerEvent ev) {
      // Events are ignored entirely unless the server advertises read_state_v1.
      if (!Supports("read_state_v1")) return;
      using (_gate.EnterScope()) {
         var server = ev.ConversationReads.Select(r => r.ConversationKey)
            .ToHashSet(StringComparer.Ordinal);
         foreach (var entry in ev.ConversationReads.GroupBy(r => r.ConversationKey, StringComparer.Ordinal)
            .Select(group => group.Last())) {
            var key = entry.ConversationKey;
            // An entry is skipped if its event sequence is not newer than the last one applied for
            // the key, or if it is older than the local entry by UpdatedMs.
            if (ev.EventSeq is { } seq && _readEventSeq.TryGetValue(key, out var previous)
               && seq <= previous) continue;
            var current = _reads.GetValueOrDefault(key);
            if (current != null && entry.UpdatedMs < current.UpdatedMs) continue;
            if (ev.EventSeq is { } newSeq) _readEventSeq[key] = newSeq;
            _serverReadMs[key] = Math.Max(entry.ReadMs, _serverReadMs.GetValueOrDefault(key));
            var effective = entry with { ReadMs = Math.Max(entry.ReadMs, current?.ReadMs ?? 0) };
            if (current != null && current.ReadMs > entry.ReadMs)
               effective = effective with { MessageId = current.MessageId };
            if (_pendingReads.TryGetValue(key, out var pending)) {
               // 全量快照是唯一权威来源。正在发送的那一条读过闸门取响应值；
               // 报告写入时已经达标的旧未读则属于该 key 的随后新 revision（只压平已发送的那一条）。
               if ((ev.ConversationReadsFull || (_sentReads.TryGetValue(key, out var sent)
                  && sent == pending)) && entry.ReadMs >= pending.ReadMs
                  && entry.MarkedUnread == pending.MarkedUnread) {
                  _pendingReads.Remove(key);
                  _sentReads.Remove(key);
               } else
                  effective = effective with { MarkedUnread = pending.MarkedUnread };
            }
            _reads[key] = effective;
         }
         if (ev.ConversationReadsFull) {
            _readsInitialized = true;
            // 全量快照里没有的本地阅读态回传作为未确认意图，确认前保留，避免新游标覆盖旧进度。
            foreach (var (key, value) in _reads)
               if (!server.Contains(key) && !_pendingReads.ContainsKey(key)) _pendingReads[key] = value;
         }
         PersistReads();
      }
      Raise(ConversationReadsChanged);
      if (ev.ConversationReadsFull) _ = FlushReadsAsync();
   }
}
