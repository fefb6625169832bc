/*
 * Settles, retries and saves the per-agent outbox of the client session, and holds the shared
 * event and disposal helpers. When the server acknowledges a send, Settle takes the request out of
 * the owning agent's Pending queue and its in-flight and reservation sets, records the delivery
 * state and starts the next outbox flush. RetrySend puts a failed user message back in the queue,
 * either straight away when every attachment already has a server id or after uploading its local
 * files again. All per-agent state lives in _agents and is changed under _gate, while Persist
 * writes a copy to disk outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.App
{
    // Outbox settlement, retry, and persistence helpers.
    public sealed partial class ClientSession
    {
        // Yields the owning agent, or null when the request is unknown.
        private string? Settle(string requestId, string? agentId, MessageDelivery delivery)
        {
            string owner = null;
            lock (_gate)
            {
                // When agentId names a known agent, only that agent is searched; otherwise every
                // agent is scanned, so a null or stale agent id still finds the request.
                var pool = agentId is { Length: > 0 } && _agents.ContainsKey(agentId)
                    ? new[] { agentId } : _agents.Keys.ToArray();
                foreach (var id in pool)
                {
                    var queue = _agents[id].Pending;
                    var index = queue.FindIndex(
                        item => string.Equals(item.Id, requestId, StringComparison.Ordinal));
                    if (index >= 0)
                    {
                        // The queue entry, the in-flight id and the reservation token are removed
                        // together so the outbox never sees a settled request as still in flight.
                        queue.RemoveAt(index);
                        _agents[id].InFlightIds.Remove(requestId);
                        _agents[id].ReservationTokens.Remove(requestId);
                        owner = id;
                        break;
                    }
                }
            }
            // An unknown request changes nothing: no delivery mark, no save and no flush.
            if (owner is null) return null;
            MarkDelivery(owner, requestId, delivery);
            // The flush is started without being awaited, so the next queued item can go out while
            // Settle returns the owner.
            FlushOutboxAsync(owner);
            return owner;
        }

        /// <summary>
        /// Handles an acknowledgment that arrives after a send was already marked Failed. It
        /// matches a user message that is still Failed by either its Id or its IdempotencyKey, and
        /// only the first match is changed back to Sent with its failure fields cleared.
        /// </summary>
        private void ReviveTimedOutSend(string requestId, string? agentId)
        {
            string owner = null;
            lock (_gate)
            {
                var pool = agentId is { Length: > 0 } && _agents.ContainsKey(agentId)
                    ? new[] { agentId } : _agents.Keys.ToArray();
                foreach (var id in pool)
                {
                    var message = _agents[id].Messages.FirstOrDefault(item =>
                        item.Role == MessageRole.User
                        && item.Delivery == MessageDelivery.Failed
                        && (string.Equals(item.Id, requestId, StringComparison.Ordinal)
                            || string.Equals(item.IdempotencyKey, requestId, StringComparison.Ordinal)));
                    if (message is not null)
                    {
                        message.Delivery = MessageDelivery.Sent;
                        message.FailureReason = null;
                        message.FailureFinal = false;
                        owner = id;
                        break;
                    }
                }
            }
            if (owner is null) return;
            Raise(Diagnostic, "发件箱：" + requestId + " 超时后确认迟到，改回已发送（B6）");
            // The message is saved before the change is announced, so a listener that reloads sees
            // the Sent state.
            Persist(owner);
            Raise(MessagesChanged, owner);
        }

        /// <summary>
        /// Ensure creates an empty state for an unknown agent, so this returns null rather than
        /// throwing.
        /// </summary>
        private ChatMessage? LocalMessage(string agentId, string messageId)
        {
            lock (_gate)
                return Ensure(agentId).Messages.FirstOrDefault(item => string.Equals(item.Id, messageId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Saves the agent even when the state is unchanged, but raises MessagesChanged only when
        /// the message's delivery state changed or a hint was dropped. Only a Failed delivery lets
        /// ChatReducer drop the hint that follows the message, and that case marks the state dirty.
        /// </summary>
        private void MarkDelivery(string agentId, string messageId, MessageDelivery delivery)
        {
            var changed = false;
            lock (_gate)
            {
                var state = Ensure(agentId);
                var message = state.Messages.FirstOrDefault(item => string.Equals(item.Id, messageId, StringComparison.Ordinal));
                if (message is not null && message.Delivery != delivery)
                {
                    message.Delivery = delivery;
                    changed = true;
                }
                if (message is not null
                    && delivery == MessageDelivery.Failed
                    && ChatReducer.DropHintAfterFailedSend(state.Messages, messageId))
                {
                    state.Dirty = true;
                    changed = true;
                }
            }
            Persist(agentId);
            if (changed) Raise(MessagesChanged, agentId);
        }

        /// <summary>
        /// Group and failed-turn retries are tried first. A direct retry then needs some agent
        /// holding this id in the Failed state, and it returns false only when no path claims the
        /// message.
        /// </summary>
        public bool RetrySend(string messageId)
        {
            if (TryRetryFailedTurn(messageId)) return true;
            if (RetryGroupSend(messageId)) return true;
            string? agentId;
            lock (_gate)
                agentId = _agents.FirstOrDefault(pair => pair.Value.Messages.Any(item =>
                    string.Equals(item.Id, messageId, StringComparison.Ordinal)
                    && item.Delivery == MessageDelivery.Failed)).Key;
            if (agentId is null) return false;

            ChatMessage message;
            lock (_gate)
                message = Ensure(agentId).Messages.First(item =>
                    string.Equals(item.Id, messageId, StringComparison.Ordinal));
            // The outbound text is built before the timestamp and state change, from the message
            // as it was stored.
            var outbound = RetryOutbound(message);
            // Ids with the att_ prefix are treated as already uploaded to the server.
            var serverAttachments = message.Attachments
                .Select(item => item.Id)
                .Where(id => id.StartsWith("att_", StringComparison.Ordinal))
                .ToList();
            lock (_gate)
                message.Timestamp = _clock();
            // The row is set to Queued before it is enqueued or uploaded, so the UI stops showing
            // it as failed at once.
            MarkDelivery(agentId, messageId, MessageDelivery.Queued);
            // For example, two attachments att_1 and att_2 give 2 == 2, so the message is enqueued
            // with no upload.
            if (serverAttachments.Count == message.Attachments.Count)
            {
                Enqueue(agentId, messageId, outbound, deliver: true,
                    attachmentIds: serverAttachments);
                return true;
            }
            // Only attachments that still have a local path can be uploaded again.
            var drafts = message.Attachments
                .Where(item => !string.IsNullOrWhiteSpace(item.Path))
                .Select(item => new DraftAttachment(item.Id, item.Path!, item.Name, item.ByteCount, item.ContentType))
                .ToList();
            // With no local files left, the message is sent with its server ids alone, and
            // attachments that have neither a server id nor a path are left out.
            if (drafts.Count == 0)
            {
                Enqueue(agentId, messageId, outbound, deliver: true,
                    attachmentIds: serverAttachments);
                return true;
            }
            // The upload runs in the background, and the message stays Queued until it finishes.
            _ = RetryUploadThenEnqueueAsync(agentId, messageId, outbound, drafts);
            return true;
        }

        /// <summary>
        /// Rebuilds the wire text from the body, the attachment names and any quote, the same way
        /// for every retry path.
        /// </summary>
        private static string RetryOutbound(ChatMessage message) =>
            MessageQuote.Compose(
                message.Quote,
                SendRefill.RetryBody(
                    message.Text, message.Attachments.Select(item => item.Name).ToList()));

        private async Task RetryUploadThenEnqueueAsync(
            string agentId,
            string messageId,
            string outbound,
            IReadOnlyList<DraftAttachment> drafts)
        {
            try
            {
                var lostNetwork = false;
                // No upload is tried unless the connection is Ready; the callback records a
                // network loss that happens partway through the upload.
                var uploaded = Phase == ConnectionPhase.Ready
                    ? await TryUploadAsync(
                        agentId,
                        drafts,
                        CancellationToken.None,
                        LocalMessage(agentId, messageId),
                        () => lostNetwork = true)
                    : null;
                // When offline, the drafts are kept with a non-final failure note and queued with
                // no ids, so the outbox can upload them once the connection returns.
                if (uploaded is null && (lostNetwork || Phase != ConnectionPhase.Ready))
                {
                    NoteUploadFailure(LocalMessage(agentId, messageId),
                        "没连上网络，附件已保留，联网后自动发送", final: false);
                    Enqueue(agentId, messageId, outbound, deliver: true, Array.Empty<string>(), drafts);
                    return;
                }
                // An upload that failed while online marks the message Failed again.
                if (uploaded is null)
                {
                    MarkDelivery(agentId, messageId, MessageDelivery.Failed);
                    return;
                }
                var ids = AdoptRetryUploads(agentId, messageId, drafts, uploaded);
                Raise(MessagesChanged, agentId);
                Enqueue(agentId, messageId, outbound, deliver: true, attachmentIds: ids);
            }
            catch (Exception exception)
            {
                Raise(Diagnostic, "重试上传失败：" + exception.Message);
                MarkDelivery(agentId, messageId, MessageDelivery.Failed);
            }
        }

        /// <summary>
        /// Pairs drafts with upload results by position, up to the shorter list, and skips blank
        /// results. Each matched attachment takes the server id, with a RemoteUrl when the id has
        /// the att_ prefix. The returned ids keep attachment order. For example, attachments
        /// [att_1, A] with A uploaded as att_9 give [att_1, att_9]. If the message has been deleted
        /// in the meantime, the raw upload list is returned.
        /// </summary>
        private IReadOnlyList<string> AdoptRetryUploads(
            string agentId,
            string messageId,
            IReadOnlyList<DraftAttachment> drafts,
            IReadOnlyList<string> uploaded)
        {
            var ids = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var index = 0; index < drafts.Count && index < uploaded.Count; index++)
                if (!string.IsNullOrWhiteSpace(uploaded[index])) ids[drafts[index].Id] = uploaded[index]!;
            lock (_gate)
            {
                var message = Ensure(agentId).Messages.FirstOrDefault(item => string.Equals(item.Id, messageId, StringComparison.Ordinal));
                if (message is null) return uploaded;
                var attachments = message.Attachments.ToList();
                var resend = new List<string>(attachments.Count);
                for (var index = 0; index < attachments.Count; index++)
                {
                    var attachment = attachments[index];
                    if (ids.TryGetValue(attachment.Id, out var uploadedId))
                    {
                        attachments[index] = attachment with
                        {
                            Id = uploadedId,
                            RemoteUrl = uploadedId.StartsWith("att_", StringComparison.Ordinal)
                                ? EllaRaApi.ClientAttachment(uploadedId)
                                : attachment.RemoteUrl,
                        };
                        resend.Add(uploadedId);
                    }
                    else if (attachment.Id.StartsWith("att_", StringComparison.Ordinal))
                        resend.Add(attachment.Id);
                }
                message.Attachments = attachments;
                Ensure(agentId).Dirty = true;
                return resend;
            }
        }

        /// <summary>
        /// Returns 0 for an agent the session has never seen.
        /// </summary>
        public int PendingCount(string agentId)
        {
            lock (_gate)
            {
                return _agents.TryGetValue(agentId, out var state) ? state.Pending.Count : 0;
            }
        }

        // Snapshot the ledger under the lock, write the file outside it so disk
        // latency never stalls the UI, and tolerate a full disk: the live ledger
        // stays truthful.
        private void Persist(string agentId)
        {
            // Loads the cached ledger from disk if it has not been loaded yet; create: false means
            // no new agent is set up here.
            EnsureCacheHydrated(agentId, create: false);
            AgentSnapshot? snapshot = null;
            lock (_gate)
            {
                if (_droppedAgents.Contains(agentId) || !_agents.TryGetValue(agentId, out var state)) return;
                state.Dirty = false; // any new mutation re-marks it
                // Messages are cloned so that the disk write cannot observe changes made after the
                // lock is released.
                snapshot = new AgentSnapshot(
                    agentId,
                    state.Messages.Select(m => m.Clone()).ToList(),
                    state.HistorySessionId, state.HistorySyncCursor,
                    _clock()) { Pending = state.Pending.ToList() };
            }
            try { _store.SaveAgent(snapshot); } catch (Exception) { /* keep the live ledger */ }
            // A timer tick still carrying the dropped id may win the disk race;
            // erase whatever it wrote so the next launch cannot resurrect the
            // agent.
            lock (_gate)
            {
                if (_droppedAgents.Contains(agentId))
                    try { _store.DeleteAgent(agentId); } catch (Exception) { /* best effort */ }
            }
        }

        /// <summary>
        /// Keeps transcripts at 2000 messages at most; ChatReducer.CompactTranscript chooses which
        /// ones remain.
        /// </summary>
        private static void Trim(AgentState state)
        {
            if (state.Messages.Count <= 2000) return;
            var kept = ChatReducer.CompactTranscript(state.Messages, 2000);
            state.Messages.Clear();
            state.Messages.AddRange(kept);
        }

        /// <summary>
        /// Looks up the roster entry ignoring case and returns its Sync value, or null when the id
        /// is empty or not in the roster.
        /// </summary>
        private string? SyncOf(string? agentId)
        {
            if (string.IsNullOrEmpty(agentId)) return null;
            lock (_gate)
                return _roster.FirstOrDefault(agent => agent.Id.Equals(agentId, StringComparison.OrdinalIgnoreCase))?.Sync;
        }

        /// <summary>
        /// Creates the agent's state on first use, with a RunLedger on the session clock. Every
        /// shown caller holds _gate, because this changes _agents.
        /// </summary>
        private AgentState Ensure(string agentId)
        {
            if (!_agents.TryGetValue(agentId, out var state))
            {
                state = new AgentState { Settled = new RunLedger(_clock) };
                _agents[agentId] = state;
            }
            return state;
        }

        // A throwing subscriber must never knock out the reader loop feeding
        // every other subscriber.
        private static void Raise(Action? handler)
        {
            try { handler?.Invoke(); }
            catch (Exception) { /* isolate a faulty UI handler */ }
        }

        private static void Raise<T>(Action<T>? handler, T payload)
        {
            try { handler?.Invoke(payload); }
            catch (Exception) { /* isolate a faulty UI handler */ }
        }

        private static void Raise<T1, T2>(Action<T1, T2>? handler, T1 first, T2 second)
        {
            try { handler?.Invoke(first, second); }
            catch (Exception) { /* isolate a faulty UI handler */ }
        }

        /// <summary>
        /// Tears down in order: the voice and call connections, then the poll loop, the outbox
        /// retry, a final Flush and last the socket.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            ResetVoiceConnection();
            ResetCallConnection();
            CancellationTokenSource? poll;
            lock (_gate)
            {
                // The poll source is taken and cleared under the lock so that only this path
                // cancels and disposes it.
                poll = _poll;
                _poll = null;
            }
            if (poll is not null)
            {
                await poll.CancelAsync();
                poll.Dispose();
            }
            CancelOutboxRetry();
            Flush();
            await _socket.DisposeAsync();
        }
    }
}
