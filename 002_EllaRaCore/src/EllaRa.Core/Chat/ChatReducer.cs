using System.Collections.Concurrent;
using EllaRa.Core.Protocol;
using System.Runtime.InteropServices;

namespace EllaRa.Core.Chat;

public static class ChatReducer
{
    /// <summary>
    /// Past this age, a pending user row earns no waiting hint.
    /// </summary>
    public static readonly TimeSpan WorkingHintAfter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A page row older than the newest local row by more than this gets re-clocked.
    /// </summary>
    public static readonly TimeSpan IncrementalBackdateTolerance = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A sent optimistic row counts as recent for this long after acceptance.
    /// </summary>
    public static readonly TimeSpan AcceptedGuard = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Two user rows with the same text are treated as one within this window.
    /// </summary>
    public static readonly TimeSpan EchoWindow = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Optimistic user rows within this span either side of now still await their ack.
    /// </summary>
    public static readonly TimeSpan LocalUserGuard = TimeSpan.FromMinutes(10);

    /// <summary>
    /// This is the default cap for stored transcripts and for the visible page limit.
    /// </summary>
    public const int StoredTranscriptLimit = 2000;
    public const int DiskTranscriptLimit = 400;
    public const string SessionStartText = "✅ 开始新对话";

    /// <summary>
    /// Apply mutates messages in place. Only unauthorized and forbidden-agent frames, whether
    /// arriving as a type or as an error code, return anything other than None. A null forgotten
    /// set acts as an empty one.
    /// </summary>
    public static SessionEffect Apply(
        ServerEvent serverEvent,
        string? agentId,
        List<ChatMessage> messages,
        IReadOnlySet<string>? forgotten = null,
        bool preferIncomingHistory = false,
        RunLedger? settled = null)
    {
        var forbidden = forgotten ?? new HashSet<string>(StringComparer.Ordinal);
        switch (serverEvent.Type)
        {
            case "unauthorized": return SessionEffect.ForceSignOut;
            case "forbidden_agent": return SessionEffect.ForbiddenAgent;
            case "local.request":
            case "local.caps_ok":
            case "local.caps":
                return SessionEffect.None;

            case "history":
                // A page scoped to another agent is ignored. A page with no agent id, or a reducer
                // call with none, always applies.
                if (serverEvent.AgentId is { } scoped && agentId is not null && scoped != agentId)
                    return SessionEffect.None;
                // Transient error rows are dropped before merging, so each history sync either
                // rebuilds them or leaves them out.
                messages.RemoveAll(message => message.IsTransientError);
                // Forgotten rows leave the page before any merge step, so nothing later can
                // reclaim them.
                var history = OmittingForgotten(ParsedHistory(serverEvent.Messages!), forbidden);
                // Pagination may skip every row whose canonical clock came from
                // the sender instead of the PC acceptance path; those rows must
                // not sit just inside the reusable delivered-row grace window.
                if (serverEvent.HistoryIncremental)
                    ClampBackdatedIncremental(history, messages, DateTimeOffset.UtcNow);
                // On a stale page every current row is snapshotted now, before the merge can
                // replace or drop it. The snapshot is laid back over the merged list below.
                var locals = serverEvent.HistoryStale ? messages.ToList() : [];
                // Stale pages skip this pruning entirely, since their rows lag behind the live
                // transcript.
                if (serverEvent.HistoryReset && !serverEvent.HistoryStale)
                {
                    // A divider swallows every incoming user row right after
                    // it. A retained process or stale ring page can echo one
                    // of THOSE rows back without bringing its own divider; it
                    // must not survive into (or be echoed by) the fresh
                    // session either. Request-keyed optimistic rows are
                    // exempt: their frames may still arrive. A genuine peer
                    // message the reset omitted is shown by its live frame;
                    // on a cold start the next history sync restores it.
                    if (!history.Any(message => message.Style == ChatMessageStyle.SessionStart))
                    {
                        var incomingKeys = history
                            .SelectMany(Fingerprints).ToHashSet(StringComparer.Ordinal);
                        // Three kinds of row are kept: unconfirmed user rows, dividers, and rows
                        // sharing any fingerprint with the page. Everything else is removed before
                        // the merge, so the merge cannot carry it forward as an extra.
                        messages.RemoveAll(message =>
                            !IsUnconfirmedLocal(message) &&
                            message.Style != ChatMessageStyle.SessionStart &&
                            !Fingerprints(message).Any(incomingKeys.Contains));
                    }
                }
                var merged = MergeTranscript(
                    messages,
                    history,
                    preferIncoming: preferIncomingHistory,
                    incremental: serverEvent.HistoryIncremental);
                if (locals.Count > 0)
                {
                    // Rows the server ordered AFTER the start of this fetch
                    // stay visible until a later sync confirms them; time
                    // cannot make an unconfirmed user message safe to hide.
                    foreach (var live in locals)
                    {
                        // A snapshot row takes the place of a merged row with the same role and
                        // either the same id, or the same non-empty run id with no assistant
                        // identity conflict. If none matches, the snapshot row is appended. The
                        // snapshot objects themselves go back into the list.
                        var liveIndex = merged.FindIndex(candidate =>
                            candidate.Role == live.Role &&
                            (candidate.Id == live.Id ||
                             (!string.IsNullOrEmpty(live.RunId) &&
                              candidate.RunId == live.RunId &&
                              !AssistantMessageIdentity.Conflicts(live, candidate))));
                        if (liveIndex >= 0) merged[liveIndex] = live;
                        else merged.Add(live);
                    }
                }
                if (serverEvent.HistoryReset)
                {
                    if (history.Any(message => message.Style == ChatMessageStyle.SessionStart))
                    {
                        // Only a server divider is repositioned. An optimistic local divider stays
                        // where the merge put it.
                        var marker = merged.FindLastIndex(message =>
                            message.Style == ChatMessageStyle.SessionStart &&
                            message.IsServerSessionStart);
                        if (marker >= 0)
                        {
                            var divider = merged[marker];
                            merged.RemoveAt(marker);
                            // This search runs after the divider has been removed, so the index
                            // refers to the list without it.
                            var oldLocal = merged.FindIndex(message =>
                                message.Role == MessageRole.User &&
                                IsRecentOptimisticUser(message));
                            if (oldLocal >= 0)
                            {
                                // Keep an old, still-unconfirmed command in
                                // its old conversation by giving the reset
                                // row its clock rather than appending it to
                                // the end of the session list.
                                divider.Timestamp = merged[oldLocal].Timestamp;
                                // For example, an unconfirmed local command at index 4 stamped
                                // 11:58 puts the divider at index 4 with clock 11:58, just ahead
                                // of that command. Without this the divider would go at the end
                                // with its server clock.
                                merged.Insert(oldLocal, divider);
                            }
                            else merged.Add(divider);
                        }
                    }
                }
                // Duplicates are collapsed before the run-order repair, so the repair never moves
                // two copies of one row.
                CollapseDuplicateIds(merged);
                RepairRunOrder(merged);
                // The caller's list is rewritten only when the merged sequence differs from it.
                if (!merged.SequenceEqual(messages))
                {
                    messages.Clear();
                    messages.AddRange(merged);
                }
                // Nothing below reads storage again; drain the wake buffer
                // only after success so a throwing sync cannot consume an
                // answer the next fetch would find empty, and so the scans
                // above never saw answers already in hand.
                TurnFailure.WithdrawIfAnswered(messages);
                // A timed-out turn can still land its run's success sequence
                // on the canonical disk head through a fetch that carried no
                // staleness sentinel; the archive head is allowed to advance
                // there, so the reply is delivered without any continuation
                // marker and leaves no streaming delta for the echo rescue
                // above to find. A verbatim assistant copy that arrived
                // under its own id is the only remaining trace of the same
                // answer, and it named no run of its own — never pairable,
                // even across the timeout's request-key alias. Run-tagged
                // peer copies, user rows, and this device's own outgoing
                // replies stay.
                TurnFailure.DropEchoes(messages);
                // This runs last, after echoes and withdrawn failures are gone, so the hint sees
                // the final transcript.
                HintWorkingFromPendingUser(messages, DateTimeOffset.UtcNow);
                break;

            case "inbound":
            case "user":
                // Remote-origin frames skip the forgotten check, so a message arriving from
                // another channel is shown even if its text was forgotten here.
                if (!Matches(serverEvent, agentId)) return SessionEffect.None;
                // A kind-tagged frame is fully handled as a system row. It never becomes a user or
                // assistant bubble, even when its kind builds no row.
                if (AppendKindRow(serverEvent, messages)) return SessionEffect.None;
                if (!IsRemoteOrigin(serverEvent.Via) &&
                    IsForgotten(serverEvent, MessageRole.User, forbidden)) return SessionEffect.None;
                // The working hint is offered only when a new user row was appended, not when an
                // echo merged into an existing row.
                if (AppendInboundUser(serverEvent, messages))
                    HintWorkingFromPendingUser(messages, DateTimeOffset.UtcNow);
                break;

            case "assistant":
            case "reply":
                if (!Matches(serverEvent, agentId)) return SessionEffect.None;
                if (AppendKindRow(serverEvent, messages)) return SessionEffect.None;
                if (!IsRemoteOrigin(serverEvent.Via) &&
                    IsForgotten(serverEvent, MessageRole.Assistant, forbidden)) return SessionEffect.None;
                // An assistant frame with empty text changes nothing. On this path, attachments
                // alone never create a row.
                if (!string.IsNullOrEmpty(serverEvent.Text))
                    UpsertAssistant(serverEvent, streaming: false, messages);
                break;

            case "message":
                // Kind-tagged system messages are handled by `AppendKindRow` before anything else.
                if (!Matches(serverEvent, agentId)) return SessionEffect.None;
                if (AppendKindRow(serverEvent, messages)) return SessionEffect.None;
                if (serverEvent.Role == MessageRole.User)
                {
                    if (!IsRemoteOrigin(serverEvent.Via) &&
                        IsForgotten(serverEvent, MessageRole.User, forbidden)) return SessionEffect.None;
                    if (AppendInboundUser(serverEvent, messages))
                        HintWorkingFromPendingUser(messages, DateTimeOffset.UtcNow);
                    return SessionEffect.None;
                }
                if (!IsRemoteOrigin(serverEvent.Via) &&
                    IsForgotten(serverEvent, MessageRole.Assistant, forbidden)) return SessionEffect.None;
                // Progress frames carry their wording in the bubble below
                // whenever there is anything to show. A payload that arrived
                // without its text (inline-only) stays invisible: it has no
                // turn to tie a waiting indicator to anyway.
                if (serverEvent.IsProgress && serverEvent.Attachments.Count == 0) return SessionEffect.None;
                if (!string.IsNullOrEmpty(serverEvent.Text))
                    UpsertAssistant(serverEvent, streaming: false, messages);
                break;

            case "accepted":
                if (!Matches(serverEvent, agentId) || IsForgottenRun(serverEvent, forbidden))
                    return SessionEffect.None;
                if (serverEvent.StopCommand)
                {
                    SettleStopCommand(serverEvent, messages);
                    return SessionEffect.None;
                }
                if (IsStatus(serverEvent, "merged"))
                {
                    MarkMerged(serverEvent, messages);
                    return SessionEffect.None;
                }
                if (IsStatus(serverEvent, "queued"))
                {
                    var queued = UserIndexForRequest(serverEvent.RequestId, messages);
                    // A cancelled row stays cancelled. On a live row, a queued ack puts it back in
                    // the queue: the run id and queue-exit stamp are cleared, and delivery reads
                    // sent with a pending state.
                    if (queued >= 0 && !messages[queued].IsCancelled)
                    {
                        messages[queued].DeliveryState = "pending";
                        messages[queued].Delivery = MessageDelivery.Sent;
                        messages[queued].RunId = null;
                        messages[queued].LeftQueueAt = null;
                        // The larger sequence is kept, and a missing one counts as absent, so a
                        // queued ack never lowers a sequence.
                        messages[queued].Sequence = MaxSequence(
                            messages[queued].Sequence, serverEvent.Sequence);
                    }
                    return SessionEffect.None;
                }

                // The user row is marked started before any replay check below. Even a settled
                // replay therefore confirms delivery.
                MarkStarted(serverEvent, messages);
                if (serverEvent.Sequence is { } acceptedSequence)
                {
                    var request = UserIndexForRequest(serverEvent.RequestId, messages);
                    if (request >= 0)
                        messages[request].Sequence = Math.Max(
                            messages[request].Sequence ?? long.MinValue,
                            acceptedSequence);
                }
                // The message id is cleared so the lookups below go by run id, not by a server
                // message key the frame may carry.
                var acceptedNoId = serverEvent with { MessageId = null };
                // Late overlay rows after this run's terminal: another device's
                // authoritative turn still places its ring reply after us. If
                // a reply is already visible for this epoch, a product-written
                // accepted frame must not reopen the settled run and cancel it.
                if (settled?.IsLateTail(serverEvent.RunId) == true &&
                    AssistantIndex(acceptedNoId, messages) >= 0)
                    return SessionEffect.None;
                if (IsSettledReplay(acceptedNoId, messages))
                    return SessionEffect.None;
                settled?.Reopen(serverEvent.RunId);
                var acceptedAssistant = AssistantIndex(acceptedNoId, messages);
                if (acceptedAssistant >= 0)
                {
                    // A bubble found through a run-less fallback adopts this run id. An existing
                    // run id is never overwritten.
                    if (messages[acceptedAssistant].RunId is null) messages[acceptedAssistant].RunId = serverEvent.RunId;
                    AbsorbReplyLink(messages[acceptedAssistant], serverEvent);
                    messages[acceptedAssistant].IsStreaming = true;
                }
                else
                {
                    // Another tool run is still live. Relay text deltas have
                    // no run id of their own; appending a second empty bubble
                    // here shows the waiting dots twice.
                    if (messages.FindLastIndex(message =>
                            message.Role == MessageRole.Assistant &&
                            message.IsStreaming &&
                            ChatNoise.Sanitized(message.Text).Length == 0) >= 0)
                        return SessionEffect.None;
                    if (messages.Exists(message => message.Role == MessageRole.Assistant && message.IsStreaming))
                        return SessionEffect.None;
                    // The new placeholder takes "a-" plus the run id, unless another row already
                    // holds that id.
                    messages.Add(new ChatMessage
                    {
                        Id = NewAssistantId(serverEvent.RunId, messages),
                        ReplyToMessageId = serverEvent.ReplyToMessageId,
                        IsBackgroundInjected = serverEvent.IsBackgroundInjected,
                        Role = MessageRole.Assistant,
                        Text = string.Empty,
                        Timestamp = serverEvent.MessageTimestamp ?? DateTimeOffset.UtcNow,
                        IsStreaming = true,
                        RunId = serverEvent.RunId
                    });
                }
                break;

            case "heartbeat": return SessionEffect.None;

            case "delta":
            {
                if (!Matches(serverEvent, agentId) ||
                    IsForgottenRun(serverEvent, forbidden)) return SessionEffect.None;
                // A late tail after this run's terminal may only add a bubble
                // the transcript does not hold yet.
                if (settled?.IsLateTail(serverEvent.RunId) == true)
                {
                    // During a late tail, a frame for a bubble already present, or one with
                    // nothing visible, is dropped. Only a new visible bubble may be added.
                    if (AssistantIndex(serverEvent, messages) >= 0 || !HasVisiblePayload(serverEvent))
                        return SessionEffect.None;
                }
                // The flag only grants authority granted by a terminal frame.
                // If no terminal landed FOR THIS EPOCH (turn loss), a later
                // visible delta must not pass as a known echo and clear the
                // local tail.
                var resumed = settled?.IsResumed(serverEvent.RunId) ?? false;
                settled?.Reopen(serverEvent.RunId);

                // A visible delta reopens the turn for the same reasons a
                // resumed success reopens it: another tool run's ring copy,
                // or a still-live turn the TCP half-open then hid from the
                // recovery pass.
                if (HasVisiblePayload(serverEvent))
                    TurnFailure.Withdraw(messages, serverEvent.RunId, reopened: resumed);

                var incomingDelta = serverEvent.Text ?? string.Empty;
                // An empty frame with no media only matters if a bubble already exists for it to
                // mark as streaming. Without one it would add an empty row, so it stops here.
                if (incomingDelta.Length == 0 && serverEvent.Attachments.Count == 0 &&
                    AssistantIndex(serverEvent, messages) < 0)
                    return SessionEffect.None;
                var deltaIndex = AssistantIndex(serverEvent, messages);
                // This runs before the offset arithmetic. Once the bubble is judged to belong to
                // an earlier round, deltaIndex is -1, and the frame's offset is never measured
                // against that old bubble's length.
                if (deltaIndex >= 0 &&
                    StartsNewRoundAfterFinal(serverEvent, messages[deltaIndex], resumed))
                    deltaIndex = -1;
                // Offset is where this frame's text starts in the full reply. For example, if the
                // bubble holds 8 characters and a frame at offset 5 carries 6, then 5 + 6 = 11
                // exceeds 8, so only the characters from index 8 - 5 = 3 onward (the last 3) are
                // appended. A frame at offset 2 carrying 4 characters ends at 6 ≤ 8 and is dropped
                // whole as already seen. A frame at offset 10 starts past the end and only flags
                // the gap.
                if (deltaIndex >= 0 && serverEvent.Offset is { } oldOffset)
                {
                    var currentLength = messages[deltaIndex].Text.Length;
                    if (oldOffset > currentLength)
                    {
                        // A skipped epoch has no ring replay under the old
                        // epoch; never manufacture an empty gap or poll for it.
                        messages[deltaIndex].HasDeltaGap = true;
                        // This leaves the switch without touching text, attachments or placement.
                        // Nothing more is appended until a frame arrives that starts at or before
                        // the current length.
                        break;
                    }
                    if (oldOffset + incomingDelta.Length <= currentLength)
                        return SessionEffect.None;
                    incomingDelta = incomingDelta[(currentLength - oldOffset)..];
                }
                if (deltaIndex >= 0)
                {
                    // The sanitizers above are idempotent no-ops at the only
                    // remaining call sites; re-running them per delta was
                    // quadratic churn over a still-spinning live answer.
                    var reset = serverEvent.Replace || (resumed &&
                        ChatNoise.IsRunFailedPlaceholder(messages[deltaIndex].Text));
                    var existing = reset ? string.Empty : messages[deltaIndex].Text;
                    var combined = ChatNoise.AppendingStoredDelta(incomingDelta, existing);
                    // Sanitizing runs only when the text is rebuilt from scratch: a reset, the
                    // first text of the bubble, or a local-host prefix. An ordinary append keeps
                    // the combined text as it is.
                    messages[deltaIndex].Text = reset || existing.Length == 0 ||
                        existing.StartsWith("<ixtetor_local_host>", StringComparison.Ordinal)
                        ? ChatNoise.Stored(ChatNoise.Sanitized(combined)) : combined;
                    // A follow-up round's tool-result media must join the
                    // accumulating bubble; dropping it left the replayed
                    // text rendering without its image.
                    messages[deltaIndex].Attachments =
                        ChatMedia.Merge(messages[deltaIndex].Attachments, serverEvent.Attachments);
                    messages[deltaIndex].IsStreaming = true;
                    // Run id and server id are filled only when missing, so a bubble keeps the
                    // first identity it was given.
                    if (messages[deltaIndex].RunId is null) messages[deltaIndex].RunId = serverEvent.RunId;
                    if (messages[deltaIndex].ServerId is null) messages[deltaIndex].ServerId = serverEvent.MessageId;
                    AbsorbReplyLink(messages[deltaIndex], serverEvent);
                }
                else
                {
                    var incoming = ChatNoise.AppendingStoredDelta(incomingDelta, string.Empty);
                    messages.Add(new ChatMessage
                    {
                        Id = NewAssistantId(serverEvent.RunId, messages),
                        ServerId = serverEvent.MessageId,
                        ReplyToMessageId = serverEvent.ReplyToMessageId,
                        IsBackgroundInjected = serverEvent.IsBackgroundInjected,
                        Role = MessageRole.Assistant,
                        Text = ChatNoise.Stored(ChatNoise.Sanitized(incoming)),
                        Timestamp = serverEvent.MessageTimestamp ?? DateTimeOffset.UtcNow,
                        IsStreaming = true,
                        RunId = serverEvent.RunId,
                        Attachments = serverEvent.Attachments
                    });
                }
                // This runs after every upsert, so the reply always sits after every user row
                // merged into its run.
                PlaceAfterMergedUsers(serverEvent.RunId, messages);
                break;
            }

            case "final":
            {
                if (!Matches(serverEvent, agentId) || IsForgottenRun(serverEvent, forbidden))
                    return SessionEffect.None;
                if (AppendKindRow(serverEvent, messages)) return SessionEffect.None;
                var finalIndex = AssistantIndex(serverEvent, messages);
                var finalReason = NormalizeTerminalReason(serverEvent.TerminalReason, serverEvent.Text);
                // A frame with a request id but no run id still confirms its user row, because the
                // run-based settlement below needs a run id.
                if (serverEvent.RunId is null &&
                    serverEvent.RequestId is { Length: > 0 } legacyRequest)
                {
                    var legacyUser = UserIndexForRequest(legacyRequest, messages);
                    if (legacyUser >= 0)
                    {
                        messages[legacyUser].DeliveryState = null;
                        messages[legacyUser].Delivery = MessageDelivery.Sent;
                    }
                }
                // A queued ack settles nothing. It only confirms delivery of a queued row whose
                // retry state is none or resend. It returns before the ledger or any bubble is
                // touched.
                if (finalReason == "queued_ack")
                {
                    var queued = UserIndexForRequest(serverEvent.RequestId, messages);
                    if (queued >= 0 && !messages[queued].IsCancelled &&
                        messages[queued].TurnRetry is TurnRetryState.None or TurnRetryState.Resend)
                    {
                        messages[queued].DeliveryState = "pending";
                        messages[queued].Delivery = MessageDelivery.Sent;
                    }
                    return SessionEffect.None;
                }
                // The reply (or its media, which the empty-text branch below
                // still upserts) has landed for this epoch; the row's tool
                // announcements loaded before it and must not keep projecting
                // the stall over the finished bubble.
                if (finalReason != "failed" && HasVisiblePayload(serverEvent))
                    TurnFailure.Withdraw(messages, serverEvent.RunId, reopened: true);
                // A final with no bubble, nothing visible and no recognized reason is a no-op. It
                // does not mark the run settled either.
                if (finalIndex < 0 && !HasVisiblePayload(serverEvent) && finalReason is null) return SessionEffect.None;
                // Only a final that upserts a row closes its slot; offering an
                // empty token stream no upsert would ever clear is unrecoverable.
                settled?.Add(serverEvent.RunId);
                SettleRunUsers(serverEvent.RunId, messages, serverEvent.RequestId);
                if (finalIndex >= 0)
                {
                    var message = messages[finalIndex];
                    if (message.RunId is null) message.RunId = serverEvent.RunId;
                    if (message.ServerId is null) message.ServerId = serverEvent.MessageId;
                    AbsorbReplyLink(message, serverEvent);
                    // A frame without a clock leaves the bubble's clock as it was.
                    message.Timestamp = serverEvent.MessageTimestamp ?? message.Timestamp;
                    message.Attachments = ChatMedia.Merge(message.Attachments, serverEvent.Attachments);
                    message.Sequence = MaxSequence(message.Sequence, serverEvent.StoredSequence);
                    message.TerminalReason = finalReason;
                    message.FailureCode = serverEvent.FailureCode;
                    // Only "failed" makes a bubble an error here. The other recognized reasons
                    // clear the error flag. A completed or missing reason is cleared further
                    // below.
                    if (finalReason is not null and not "completed")
                        message.IsError = finalReason == "failed";
                    // A usage-limit failure is never shown as an error. If neither the frame nor
                    // the row has text or media, the bubble is removed rather than finalized.
                    if (UsageLimitCard.IsUsageLimit(serverEvent.FailureCode))
                    {
                        message.IsError = false;
                        message.IsStreaming = false;
                        if (string.IsNullOrWhiteSpace(serverEvent.Text) &&
                            message.Text.Trim().Length == 0 && message.Attachments.Count == 0)
                        {
                            messages.RemoveAt(finalIndex);
                            PlaceAfterMergedUsers(serverEvent.RunId, messages);
                            break;
                        }
                    }
                    // Frame text replaces the accumulated text outright. Without frame text, the
                    // accumulated text is sanitized and kept.
                    if (!string.IsNullOrEmpty(serverEvent.Text))
                    {
                        message.Text = ChatNoise.Stored(ChatNoise.Sanitized(serverEvent.Text));
                        AttachMedia(serverEvent.Text, message);
                    }
                    else
                    {
                        message.Text = ChatNoise.Stored(ChatNoise.Sanitized(message.Text));
                        AttachMedia(message.Text, message);
                        if (message.Text.Length == 0 && message.Attachments.Count == 0)
                        {
                            // `no_reply` means the assistant genuinely staged
                            // nothing; finalize the LOCAL optimistic row away.
                            // For every other reason the empty final leaves
                            // the turn's visible row untouched — the shared
                            // agent transcript may legitimately save an empty
                            // response while the local mirror keeps a row the
                            // user already saw through deltas.
                            if (finalReason == "no_reply")
                            {
                                messages.RemoveAt(finalIndex);
                                PlaceAfterMergedUsers(serverEvent.RunId, messages);
                                break;
                            }
                        }
                    }

                    // A text that is internal only and has no media removes the bubble, even
                    // though the run was already recorded as settled above.
                    if (ChatNoise.IsInternal(message.Text, MessageRole.Assistant) &&
                        message.Attachments.Count == 0)
                    {
                        messages.RemoveAt(finalIndex);
                        // Internal finals still count as losing this run's
                        // provider autoswitch chance; the run-level recoveries
                        // (error frame, aborted, reconnects) are covered by
                        // retention alone, since none of them knows whether
                        // a card answer already exists.
                        // Legacy peer wake ticks share no run id and remain
                        // fail-open until their producer emits run-scoped
                        // terminal identity; they were never switch requests.
                        break;
                    }

                    message.IsStreaming = false;
                    // The producer names failures canonically, and its frames
                    // include signed aborts, permission stalls and rate/usage/
                    // capacity waits. The missing-reason guess below is only
                    // for logs recorded before the server probe existed.
                    if (finalReason is null or "completed")
                        message.IsError = false;
                }
                else if (!UsageLimitCard.IsUsageLimit(serverEvent.FailureCode) ||
                    !string.IsNullOrEmpty(serverEvent.Text) ||
                    serverEvent.Attachments.Count > 0)
                {
                    // No upserted bubble to finalize, yet the turn may have
                    // left a visible result: staged media without reply text
                    // (typically an empty staging error message followed by
                    // image attachments), or a terminal content reason. The
                    // turn also conveys its result through agent persistence,
                    // so even splitting this terminal metadata off the
                    // assistant frame for mesh fan-in is harmless: a
                    // page-restored transcript isn't edited back to empty.
                    // A usage-limit settlement with no text and no media is
                    // pure failure state with nothing to project — synthesizing
                    // an empty terminal bubble here put an "empty reply" label
                    // over one for the same run (and over whatever later rows
                    // the identity model folded onto it).
                    if (!string.IsNullOrEmpty(serverEvent.Text) ||
                        finalReason is not null and not "no_reply" ||
                        serverEvent.Attachments.Count > 0)
                    {
                        // A row is synthesized when there is text, media, or any recognized reason
                        // other than no_reply. A bare no_reply with neither leaves nothing.
                        var synthesized = new ChatMessage
                        {
                            Id = NewAssistantId(serverEvent.RunId, messages),
                            ServerId = serverEvent.MessageId,
                            ReplyToMessageId = serverEvent.ReplyToMessageId,
                            IsBackgroundInjected = serverEvent.IsBackgroundInjected,
                            Role = MessageRole.Assistant,
                            Text = ChatNoise.Stored(ChatNoise.Sanitized(serverEvent.Text ?? string.Empty)),
                            Timestamp = serverEvent.MessageTimestamp ?? DateTimeOffset.UtcNow,
                            RunId = serverEvent.RunId,
                            Sequence = serverEvent.StoredSequence,
                            TerminalReason = finalReason,
                            FailureCode = serverEvent.FailureCode,
                            IsError = finalReason == "failed",
                            Attachments = serverEvent.Attachments
                        };
                        AttachMedia(serverEvent.Text, synthesized);
                        // A synthesized row whose text is internal and which has no media is never
                        // added.
                        if (!ChatNoise.IsInternal(synthesized.Text, MessageRole.Assistant) ||
                            synthesized.Attachments.Count > 0)
                            messages.Add(synthesized);
                    }
                }
                // Placement runs on every branch that reaches this point, including ones that
                // added nothing.
                PlaceAfterMergedUsers(serverEvent.RunId, messages);
                break;
            }

            case "aborted":
            {
                if (!Matches(serverEvent, agentId) || IsForgottenRun(serverEvent, forbidden))
                    return SessionEffect.None;
                // The run is recorded as settled even when no bubble for it exists.
                settled?.Add(serverEvent.RunId);
                SettleAbort(messages, serverEvent.RunId);
                // A request id cancels only that request's queued row. A stop without a request id
                // cancels every pending user row. Any other abort leaves queued rows alone.
                if (serverEvent.RequestId is { Length: > 0 } abortRequest)
                    CancelQueuedUsers(messages, null, abortRequest);
                else if (NormalizeTerminalReason(
                             serverEvent.TerminalReason, null) == "stopped")
                    CancelQueuedUsers(messages);
                break;
            }

            case "error":
                switch (serverEvent.Code)
                {
                    case "unauthorized": return SessionEffect.ForceSignOut;
                    case "forbidden_agent": return SessionEffect.ForbiddenAgent;
                    case "hello_timeout": return SessionEffect.None;
                    case "usage_limit":
                        if (!Matches(serverEvent, agentId) || IsForgottenRun(serverEvent, forbidden))
                            return SessionEffect.None;
                        settled?.Add(serverEvent.RunId);
                        CloseUsageLimitedRun(serverEvent, messages);
                        return SessionEffect.None;
                }
                var outboxSoft = OutboxPolicy.IsSoftError(serverEvent.Code);
                // A soft frame is always ignored. An outbox-soft code is ignored only when it
                // names neither a request nor a run.
                if (serverEvent.Soft || (outboxSoft &&
                    string.IsNullOrEmpty(serverEvent.RequestId) &&
                    string.IsNullOrEmpty(serverEvent.RunId)))
                    return SessionEffect.None;
                if (!Matches(serverEvent, agentId) || IsForgottenRun(serverEvent, forbidden))
                    return SessionEffect.None;
                if (outboxSoft && string.IsNullOrEmpty(serverEvent.RunId))
                {
                    // A frame without its request id is an unmatched outbox
                    // echo that nothing can act on; keep the notice line but
                    // print the actionable guidance, not the raw wire string.
                    var softText = string.IsNullOrEmpty(serverEvent.ErrorText)
                        ? "助手可能还在处理这条，稍等片刻；一直没回复再重发"
                        : serverEvent.ErrorText;
                    // Only a repeat of the very last row is suppressed. The same notice further up
                    // does not stop a new one.
                    if (messages.Count == 0 || messages[^1].Role != MessageRole.System ||
                        messages[^1].Text != softText)
                        messages.Add(new ChatMessage
                        {
                            Id = $"e-{Guid.NewGuid():D}",
                            Role = MessageRole.System, Text = softText,
                            Timestamp = DateTimeOffset.UtcNow, IsError = false
                        });
                    return SessionEffect.None;
                }
                settled?.Add(serverEvent.RunId);
                // A run-bound error IS the run's settlement: bubbles must not
                // keep pulsing behind it, and the marker's dwindling needs an
                // anchored slot it can stamp when the terminal history sync
                // has not landed the user's row yet.
                if (!string.IsNullOrEmpty(serverEvent.RunId))
                {
                    var failedText = TurnFailure.Describe(
                        serverEvent.Code, serverEvent.FailureCode,
                        serverEvent.StopReason, serverEvent.RelayDetail,
                        serverEvent.ErrorText);
                    var ownBubble = AssistantIndex(serverEvent, messages);
                    if (ownBubble >= 0)
                    {
                        messages[ownBubble].IsStreaming = false;
                        // The bubble that streamed under this run's id now
                        // carries the specific cause and the row settles
                        // through it: a placeholder (or nothing) sanitizes to
                        // empty and would finalize to the generic no-reply
                        // label, stranding the specific cause as an orphan
                        // row above it.
                        var ownText = messages[ownBubble].Text.Trim();
                        // The bubble is removed when it has no media and holds nothing, generic
                        // failure text, or exactly the failure text about to be posted. Any other
                        // bubble is kept and flagged as an error.
                        if (ownText.Length == 0 ||
                            TurnFailure.IsGenericText(ownText) || ownText == failedText)
                        {
                            if (messages[ownBubble].Attachments.Count == 0)
                                messages.RemoveAt(ownBubble);
                            else messages[ownBubble].IsError = true;
                        }
                        else messages[ownBubble].IsError = true;
                    }
                    // The run's user rows are settled before the failure row is placed.
                    SettleRunUsers(serverEvent.RunId, messages);
                    TurnFailure.MarkFailed(messages, serverEvent.RunId, failedText, DateTimeOffset.UtcNow);
                    break;
                }
                var errorText = string.IsNullOrEmpty(serverEvent.ErrorText)
                    ? "助手回复失败，请稍后重试"
                    : serverEvent.ErrorText;
                // Turns addressed to no conversation at all (run-less sends:
                // group mode, relays, admin wakes) keep the pre-retry
                // contract, total order included: one info row per distinct
                // cause, FOLLOWING the cards it arrived with. A second error
                // never errors an existing row; one whose cause yielded only
                // to a richer concurrent error is withdrawn when that error
                // lands (`TurnFailure.MarkFailed` promotes the cited row).
                if (TurnFailure.IsGenericText(errorText) &&
                    messages.Any(m => m.Role == MessageRole.System &&
                        m.TurnRetry == TurnRetryState.Failed))
                    break;
                var index = AssistantIndex(serverEvent, messages);
                // A run-less error falls back to the newest streaming assistant bubble. Any text
                // it already has is kept; only an empty bubble takes the error text.
                if (index >= 0)
                {
                    messages[index].IsStreaming = false;
                    messages[index].IsError = true;
                    if (messages[index].Text.Trim().Length == 0)
                        messages[index].Text = errorText;
                }
                else
                {
                    messages.Add(new ChatMessage
                    {
                        Id = $"e-{Guid.NewGuid():D}",
                        Role = MessageRole.System,
                        Text = errorText,
                        Timestamp = DateTimeOffset.UtcNow,
                        IsError = true,
                        RunId = serverEvent.RunId
                    });
                }
                break;
            case "question_resolved":
                QuestionCards.Settle(messages, serverEvent.QuestionId, serverEvent.Status);
                break;
        }

        return SessionEffect.None;
    }

    /// <summary>
    /// A usage or quota wait yields the device to the next model, so the
    /// turn ends here and the next event may open a new assistant bubble.
    /// </summary>
    private static void CloseUsageLimitedRun(
        ServerEvent serverEvent, List<ChatMessage> messages)
    {
        if (serverEvent.RunId is null) return;
        var index = AssistantIndex(serverEvent, messages);
        if (index < 0) return;
        var message = messages[index];
        message.IsStreaming = false;
        message.IsError = false;
        message.FailureCode = "usage_limit";
        if (message.Text.Trim().Length == 0 && message.Attachments.Count == 0)
            messages.RemoveAt(index);
    }

    /// <summary>
    /// History lists already supersede the previous list. A live probe that
    /// returned no rows must not erase messages still streaming from TCP or EB.
    /// </summary>
    public static bool ShouldReplaceWithHistory(
        IReadOnlyList<ChatMessage> current,
        IReadOnlyList<ChatMessage> incoming)
        => !current.Any(message => message.IsStreaming);

    public static bool IsRemoteOrigin(string? via)
    {
        var origin = via?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(origin)) return false;
        // Local names are matched exactly and checked first. Remote names match exactly, or by
        // containing feishu or lark. Anything else, including null or blank, is local.
        if (origin is "desktop" or "client" or "local" or "macos" or "windows") return false;
        return origin is "remote" or "feishu" or "lark" or "client_sync" ||
            origin.Contains("feishu", StringComparison.Ordinal) ||
            origin.Contains("lark", StringComparison.Ordinal);
    }

    public static bool HintWorkingFromPendingUser(
        List<ChatMessage> messages,
        DateTimeOffset now)
    {
        // Any streaming assistant row already shows the waiting state.
        if (messages.Exists(message =>
                message.Role == MessageRole.Assistant && message.IsStreaming))
            return false;

        // A duplicated `history` frame each re-runs this hint, so its own
        // earlier card would otherwise read as the pending turn.
        ChatMessage? last = null;
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var candidate = messages[i];
            // Dividers, and internal rows without media, are skipped when finding the last visible
            // row.
            if (candidate.Style != ChatMessageStyle.SessionStart
                && (!ChatNoise.IsInternal(candidate.Text, candidate.Role)
                    || candidate.Attachments.Count > 0))
            {
                last = candidate;
                break;
            }
        }
        if (last is null || last.Role != MessageRole.User) return false;
        // The pending marker and elapsed-time estimate belong to an actual
        // model turn. A session command is retained as a local receipt and
        // resolves deterministically through its session-start ack.
        if (ChatNoise.IsNewSessionCommand(last.Text)) return false;
        // Optimistic failures own their local error copy; uploads own their
        // progress bar. A stale probe must not add two typing affordances.
        if (last.Delivery == MessageDelivery.Failed ||
            last.UploadPercent is not null) return false;
        // No hint is added for a user row whose run id differs from its own id and already has a
        // settled reply.
        if (!string.IsNullOrEmpty(last.RunId) &&
            last.RunId != last.Id &&
            messages.Exists(message =>
                message.Role == MessageRole.Assistant &&
                !message.IsStreaming &&
                message.RunId == last.RunId))
            return false;

        // For example, a user row at 12:00 gets a hint at 12:09 but none at 12:11. Duration makes
        // a row stamped 11 minutes in the future count as too far as well.
        if ((now - last.Timestamp).Duration() > WorkingHintAfter) return false;

        messages.Add(new ChatMessage
        {
            Id = $"a-{Guid.NewGuid():D}",
            Role = MessageRole.Assistant,
            Text = string.Empty,
            Timestamp = now,
            IsStreaming = true
        });
        return true;
    }

    /// <summary>
    /// A failed direct send has already supplied its visible error. If this
    /// device also added a synthetic streaming row, it must not survive to
    /// hide and then reappear around a later history sync; real placeholder
    /// deltas, being run-bound, are deliberately left untouched.
    /// </summary>
    public static bool DropHintAfterFailedSend(
        List<ChatMessage> messages,
        string failedId)
    {
        var index = messages.FindIndex(message =>
            string.Equals(message.Id, failedId, StringComparison.Ordinal));
        if (index < 0) return false;

        var removed = false;
        // Only rows after the failed send are scanned, newest first, so a removal never shifts an
        // index still to be visited. Only empty run-less streaming assistant rows are removed.
        for (var i = messages.Count - 1; i > index; i--)
        {
            var message = messages[i];
            if (message.Role != MessageRole.Assistant || !message.IsStreaming ||
                !string.IsNullOrEmpty(message.RunId) ||
                !string.IsNullOrEmpty(message.Text))
                continue;
            messages.RemoveAt(i);
            removed = true;
        }
        return removed;
    }

    /// <summary>
    /// Fingerprint the pre-reset rows themselves. A row can have a fresh
    /// request key while its durable run id represents an older execution;
    /// tombstoning only the wire key leaves that historical row available to
    /// reconnect restoration or a later reset-history echo.
    /// </summary>
    public static HashSet<string> ForgetKeys(IReadOnlyList<ChatMessage> messages)
        => messages.SelectMany(message => Fingerprints(message)
                .Append(Fingerprint("id", message.Id)))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Forget only the rows preserved by the previous cache. A divider or
    /// current user prompt may carry a run id from the session being closed;
    /// that durable id is what prevents live-backup resurrection, but must
    /// not tombstone the fresh prompt itself.
    /// </summary>
    public static HashSet<string> ForgetKeysFromCache(
        IReadOnlyList<ChatMessage> messages)
    {
        // Only rows before the newest divider are forgotten. With no divider, or a divider at the
        // front, the result is empty.
        var dividerIndex = -1;
        for (var index = messages.Count - 1; index >= 0; index--)
        {
            if (messages[index].Style == ChatMessageStyle.SessionStart)
            {
                dividerIndex = index;
                break;
            }
        }
        var keys = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < dividerIndex; index++)
        {
            var message = messages[index];
            if (message.Style == ChatMessageStyle.SessionStart) continue;
            var runKey = string.IsNullOrEmpty(message.RunId)
                ? null
                : Fingerprint("run", MessageRoles.Wire(message.Role), message.RunId);
            foreach (var key in Fingerprints(message))
            {
                // The role-scoped run key is left out, so a run id shared with the fresh session
                // does not tombstone its rows. Every other fingerprint, plus the plain id key, is
                // kept.
                if (key != runKey) keys.Add(key);
            }
            keys.Add(Fingerprint("id", message.Id));
        }
        return keys;
    }

    /// <summary>
    /// With an empty set the page is copied unchanged. Dividers are never omitted. Any other row is
    /// dropped when any of its fingerprints, or the role-less fingerprint of its run id, is
    /// forgotten.
    /// </summary>
    public static List<ChatMessage> OmittingForgotten(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlySet<string> forgotten)
        => forgotten.Count == 0
            ? messages.ToList()
            : messages.Where(message =>
                message.Style == ChatMessageStyle.SessionStart ||
                (!Fingerprints(message).Any(forgotten.Contains) &&
                 (string.IsNullOrEmpty(message.RunId) ||
                  !forgotten.Contains(RunFingerprint(message.RunId))))).ToList();

    public static bool IsForgotten(
        ServerEvent serverEvent,
        MessageRole role,
        IReadOnlySet<string> forgotten)
    {
        // The role-less run key and the role-scoped run key are both checked first. Sanitized text
        // under the given role is the fallback, and empty text never matches.
        if (forgotten.Count == 0) return false;
        if (!string.IsNullOrEmpty(serverEvent.RunId) &&
            (forgotten.Contains(RunFingerprint(serverEvent.RunId)) ||
             forgotten.Contains(Fingerprint("run", MessageRoles.Wire(role), serverEvent.RunId))))
            return true;
        var text = ChatNoise.Sanitized(serverEvent.Text ?? string.Empty);
        return text.Length > 0 && forgotten.Contains(
            Fingerprint("text", MessageRoles.Wire(role), text));
    }

    public static bool IsSessionResetEvent(ServerEvent serverEvent)
    {
        // User and inbound frames reset on a new-session command. Assistant, final and message
        // frames reset on a started notice. Any other type never resets.
        var text = serverEvent.Text ?? string.Empty;
        return serverEvent.Type switch
        {
            "user" or "inbound" =>
                ChatNoise.IsNewSessionCommand(text),
            "assistant" or "final" or "message" =>
                ChatNoise.IsSessionStartedNotice(text),
            _ => false
        };
    }

    public static bool IsRemoteSessionReset(ServerEvent serverEvent)
        => IsRemoteOrigin(serverEvent.Via) && IsSessionResetEvent(serverEvent);

    public static List<ChatMessage> MergeTranscript(
        IReadOnlyList<ChatMessage> current,
        IReadOnlyList<ChatMessage> incoming,
        bool preferIncoming = false,
        bool incremental = false)
    {
        // An empty page changes nothing. The result is still a new list, so a caller can mutate it
        // without touching current.
        if (incoming.Count == 0) return [.. current];
        var claimed = new HashSet<int>();
        var merged = new List<ChatMessage>();
        foreach (var candidate in incoming)
        {
            var existing = PreservingIdentity(candidate, current, claimed, incremental);
            // An incoming row with no local twin is still dropped if it continues a streaming
            // local bubble, or repeats a user sentence already merged or already present locally.
            if (existing is not null) merged.Add(existing);
            else if (!IsInFlightDuplicate(candidate, current) &&
                     !IsDuplicateUser(candidate, merged) && !IsDuplicateUser(candidate, current))
                merged.Add(candidate);
        }

        var extras = new List<ChatMessage>();
        var pendingTail = new List<ChatMessage>();
        for (var i = 0; i < current.Count; i++)
        {
            var local = current[i];
            // A claimed local row is already represented by its merged form. A pending bubble that
            // the page shows answered is dropped rather than kept as an extra.
            if (claimed.Contains(i) || ShouldDropEmptyPending(local, incoming, current)) continue;
            if (local.Role == MessageRole.Assistant && local.IsStreaming &&
                ChatNoise.Sanitized(local.Text).Length == 0)
            {
                // Empty streaming bubbles render only a loading dot, which
                // is about to be superseded by the terminal upsert below.
                // While the same run is mid-stream they must stay silent, or
                // the interim `accepted` placeholder flickers the dot away
                // one frame and back the next.
                pendingTail.Add(local);
            }
            else if (local.Style == ChatMessageStyle.SessionStart)
            {
                // Only one divider in a row is carried over. A local divider is skipped when the
                // last extra or the last merged row is already a divider.
                if (extras.LastOrDefault()?.Style != ChatMessageStyle.SessionStart &&
                    merged.LastOrDefault()?.Style != ChatMessageStyle.SessionStart)
                    extras.Add(local);
            }
            else if (preferIncoming)
            {
                // Cursor reads the canonical ring first. Keep only delivery
                // that the canonical page cannot yet prove. Ordinary local
                // rows may belong to this visible page but below its cursor
                // (for example, after a thin preview followed by an older
                // page). Leaving them out makes a duplicated history frame
                // remove them until a later frame merges them back.
                var containsDividers = current.Any(item =>
                    item.Style == ChatMessageStyle.SessionStart) ||
                    incoming.Any(item => item.Style == ChatMessageStyle.SessionStart);
                // With preferIncoming, a local row the page did not match survives only in these
                // cases: a divider is in play on either side, the row is still streaming, or it is
                // a recent optimistic user row.
                if (containsDividers || local.IsStreaming || IsRecentOptimisticUser(local))
                    extras.Add(local);
            }
            else
            {
                extras.Add(local);
            }
        }
        foreach (var extra in extras)
        {
            // A history page can be marked incomplete. Its overlay user row
            // may then need to be appended after the page; never let that one
            // duplicate a row already returned by the canonical ring.
            if (IsDuplicateUser(extra, merged)) continue;
            // Extras are placed by clock. A row no older than the last merged row is appended. A
            // row older than the first is put at the front. Otherwise it goes before the first
            // strictly later row, so a tie lands after rows with the same clock.
            if (merged.Count == 0 || extra.Timestamp >= merged[^1].Timestamp)
                merged.Add(extra);
            else if (extra.Timestamp < merged[0].Timestamp)
                merged.Insert(0, extra);
            else
            {
                var index = merged.FindIndex(item => item.Timestamp > extra.Timestamp);
                if (index < 0) merged.Add(extra);
                else merged.Insert(index, extra);
            }
        }
        // Empty streaming bubbles go last here, but LegacyMergeOrder then re-sorts delivered rows
        // by clock. Their tail position therefore only decides ties.
        return CollapseSessionDividers(
            LegacyMergeOrder([.. merged, .. pendingTail]));
    }

    /// <summary>
    /// Delivered rows are ordered by clock (ties keep their position); user
    /// rows still waiting for delivery stay at the tail in send order.
    /// </summary>
    private static List<ChatMessage> LegacyMergeOrder(IReadOnlyList<ChatMessage> rows)
    {
        // For example, delivered rows at 10:02 and 10:01 plus an undelivered user row come out as
        // 10:01, 10:02, then the undelivered row. Rows with the same clock keep their input order.
        var indexed = rows.Select((message, index) => (message, index));
        var ordered = indexed
            .Where(pair => !IsUndeliveredUser(pair.message))
            .OrderBy(pair => pair.message.Timestamp)
            .ThenBy(pair => pair.index)
            .Select(pair => pair.message);
        var undelivered = indexed
            .Where(pair => IsUndeliveredUser(pair.message))
            .OrderBy(pair => pair.index)
            .Select(pair => pair.message);
        var result = new List<ChatMessage>();
        result.AddRange(ordered);
        result.AddRange(undelivered);
        return result;
    }

    /// <summary>
    /// Failed rows count as delivered here, so they sort by clock instead of riding the tail.
    /// </summary>
    private static bool IsUndeliveredUser(ChatMessage message)
        => message.Role == MessageRole.User &&
           message.Delivery is not (MessageDelivery.Sent or MessageDelivery.Failed);

    /// <summary>
    /// Claim the local row an incoming history row stands for, and merge the
    /// two into one. Returns null when no unclaimed local row matches.
    /// </summary>
    private static ChatMessage? PreservingIdentity(
        ChatMessage candidate,
        IReadOnlyList<ChatMessage> current,
        HashSet<int> claimed,
        bool incremental)
    {
        var keys = Fingerprints(candidate).ToHashSet(StringComparer.Ordinal);
        var match = -1;
        if (candidate.Role == MessageRole.User)
        {
            // A user row's run id is shared by merged prompts; it is no
            // identity of the row itself.
            if (!string.IsNullOrEmpty(candidate.RunId))
                keys.Remove(Fingerprint("run", MessageRoles.Wire(MessageRole.User), candidate.RunId));
            for (var i = 0; i < current.Count; i++)
            {
                var local = current[i];
                if (claimed.Contains(i) || local.Role != MessageRole.User) continue;
                // A user row matches its local twin by the same id. Failing that, it matches by
                // the same request key (idempotency key, otherwise a "u-" id). A row with neither
                // key falls through to the fingerprint passes.
                if (local.Id != candidate.Id)
                {
                    var requestKey = UserRequestKey(local);
                    if (requestKey is null || requestKey != UserRequestKey(candidate)) continue;
                }
                match = i;
                break;
            }
        }
        if (candidate.Role == MessageRole.Assistant)
        {
            var serverKey = AssistantMessageIdentity.ServerKey(candidate);
            if (serverKey is not null)
            {
                for (var i = 0; i < current.Count; i++)
                {
                    if (!claimed.Contains(i) && current[i].Role == MessageRole.Assistant &&
                        AssistantMessageIdentity.ServerKey(current[i]) == serverKey)
                    {
                        match = i;
                        break;
                    }
                }
            }
        }

        // Identity keys first, then content keys.
        var identity = IdentityFingerprints(candidate)
            .Where(keys.Contains).ToHashSet(StringComparer.Ordinal);
        // Pass 0 matches only on identity keys (run, stable id, request key). Pass 1 widens to
        // content keys such as sanitized text. Because identity goes first, a row holding the
        // exact identity is preferred before a repeated sentence can claim a local row. Each local
        // row is claimed at most once across the whole merge.
        for (var pass = 0; match < 0 && pass < 2; pass++)
        {
            var wanted = pass == 0 ? identity : keys;
            for (var i = 0; match < 0 && wanted.Count > 0 && i < current.Count; i++)
            {
                var local = current[i];
                if (claimed.Contains(i) ||
                    (local.Role == MessageRole.User) != (candidate.Role == MessageRole.User)) continue;
                if (candidate.Role == MessageRole.User && DifferentUserRequests(local, candidate)) continue;
                if (AssistantMessageIdentity.Conflicts(local, candidate)) continue;
                if ((pass == 0 ? IdentityFingerprints(local) : Fingerprints(local)).Any(wanted.Contains))
                    match = i;
            }
        }
        if (match < 0) match = StreamingPrefixMatch(candidate, current, claimed);
        if (match < 0) return null;

        claimed.Add(match);
        var existing = current[match];
        var preserved = PreservingIdentity(existing, candidate);
        // On an incremental page the local clock wins, so a row already placed does not move. A
        // full page takes the server clock unless the guard below applies.
        if (incremental) preserved.Timestamp = existing.Timestamp;
        // A user row must not jump past the reply already streaming after it.
        var next = match + 1;
        // For example, take a local user row at 12:00:00 followed by a streaming reply at
        // 12:00:02, where the server stamps the user row 12:00:05. Keeping 12:00:00 stops the
        // later clock sort from putting the user row after its own reply.
        if (existing.Role == MessageRole.User && next < current.Count &&
            current[next].Role == MessageRole.Assistant && current[next].IsStreaming &&
            existing.Timestamp <= current[next].Timestamp &&
            candidate.Timestamp > current[next].Timestamp)
            preserved.Timestamp = existing.Timestamp;
        return preserved;
    }

    /// <summary>
    /// A completed reply whose text continues a still-streaming local bubble
    /// is that bubble.
    /// </summary>
    private static int StreamingPrefixMatch(
        ChatMessage candidate,
        IReadOnlyList<ChatMessage> current,
        HashSet<int> claimed)
    {
        if (candidate.Role != MessageRole.Assistant) return -1;
        var text = ChatNoise.Sanitized(candidate.Text);
        if (text.Length == 0) return -1;
        for (var i = 0; i < current.Count; i++)
        {
            if (claimed.Contains(i)) continue;
            var local = current[i];
            if (local.Role != MessageRole.Assistant || !local.IsStreaming ||
                AssistantMessageIdentity.Conflicts(local, candidate)) continue;
            var localText = ChatNoise.Sanitized(local.Text);
            // Only a page text that extends the local text matches; a local text longer than the
            // page does not. For example, a local "The answer" matches a page "The answer is 4".
            if (localText.Length > 0 && text.StartsWith(localText, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Adopt a persisted cache and recover only the post-snapshot shadow
    /// through the one reducer transaction. The snapshot remains an
    /// immutable prefix; deliberately removed stale rows do not reappear
    /// merely because the cache was overwritten by a reset.
    /// </summary>
    public static List<ChatMessage> AdoptCached(
        IReadOnlyList<ChatMessage> cached,
        IReadOnlyList<ChatMessage> live)
    {
        // Cached rows are cloned, so merging live rows never mutates the caller's cache objects.
        var adopted = cached.Select(message => message.Clone()).ToList();
        var merged = live.Count == 0 ? adopted : MergeTranscript(adopted, live);
        // At most one row per turn/reply key, whatever remains of the shadow.
        // Rehydrating with two rows under one id lets the clone-backed cache
        // (and direct row references) settle one copy while the other keeps
        // streaming its full backlog.
        CollapseDuplicateIds(merged);
        return merged;
    }

    /// <summary>
    /// Collapse rows sharing one (role, id) into a single transcript slot.
    /// Identity must already be unique per (role, id) per account; a second
    /// row under an id (a peer re-opening a settled run, a rehydrated cache
    /// overlapping its live cursor) renders as a doubled bubble paired with
    /// one placeholder dot. The empty streaming copy — the invalid one — is
    /// the loser; otherwise the copy that is not still streaming wins, so a
    /// settled answer is never shown doubled for the rest of its life.
    /// </summary>
    public static bool CollapseDuplicateIds(List<ChatMessage> messages)
    {
        if (messages.Count < 2) return false;
        var slots = new Dictionary<(MessageRole Role, string Id), int>();
        var collapsed = new List<ChatMessage>(messages.Count);
        foreach (var message in messages)
        {
            // The key is role plus id, so a user row and an assistant row may share an id. The
            // first occurrence keeps its position; a later copy can only take over that slot,
            // never add one.
            var key = (message.Role, message.Id);
            if (!slots.TryGetValue(key, out var index))
            {
                slots[key] = collapsed.Count;
                collapsed.Add(message);
                continue;
            }
            var kept = collapsed[index];
            var keptEmpty = ChatNoise.Sanitized(kept.Text).Length == 0 &&
                kept.Attachments.Count == 0;
            var candidateEmpty = ChatNoise.Sanitized(message.Text).Length == 0 &&
                message.Attachments.Count == 0;
            // For example, an empty streaming placeholder is replaced by a copy with text. A
            // streaming copy with text is replaced by a settled copy with text. An empty candidate
            // never replaces anything.
            if ((keptEmpty && !candidateEmpty) ||
                (!candidateEmpty && kept.IsStreaming && !message.IsStreaming))
                collapsed[index] = message;
        }
        // When no two rows share a key, this returns false and the list is left untouched.
        if (collapsed.Count == messages.Count) return false;
        messages.Clear();
        messages.AddRange(collapsed);
        return true;
    }

    /// <summary>
    /// Keep exactly one divider at a run boundary. An optimistic local divider
    /// appended after reattaching to a server that already has the visible
    /// divider is a pair whose clocks are both "now"; preserve the original
    /// divider so later (partially stale) pages cannot regress relative order.
    /// Hidden rows between two dividers do not break the run boundary.
    /// </summary>
    public static List<ChatMessage> CollapseSessionDividers(List<ChatMessage> ordered)
    {
        // This walks backward from the end. When the earlier of two dividers is removed, the
        // survivor shifts down into the index the loop visits next. A run of three dividers
        // therefore collapses to one.
        for (var index = ordered.Count - 1; index >= 1; index--)
        {
            var divider = ordered[index];
            if (divider.Style != ChatMessageStyle.SessionStart) continue;
            var previous = index - 1;
            while (previous >= 0 && ChatTranscript.IsHiddenRow(ordered[previous]))
                previous--;
            if (previous >= 0 && ordered[previous].Style == ChatMessageStyle.SessionStart)
            {
                // The server divider (sequenced, canonical) always survives;
                // an unsequenced optimistic local divider collapses into it.
                if (divider.IsServerSessionStart) ordered.RemoveAt(previous);
                else ordered.RemoveAt(index);
            }
        }
        return ordered;
    }

    /// <summary>
    /// Put stale "<c>now</c>" clocks back before their persisted neighbours
    /// when a canonical ring adopts a recent backup. Do this only after
    /// sequence and shadow anchoring have matched what the server actually
    /// sent; unrelated peer messages are not continuity evidence.
    /// </summary>
    public static void ClampBackdatedIncremental(
        List<ChatMessage> incoming,
        IReadOnlyList<ChatMessage> current,
        DateTimeOffset now)
    {
        // For example, if the newest local user or assistant row is at 12:00, the threshold is
        // 11:50. An incoming row stamped 11:30 that has no newer sequence and shares no
        // fingerprint with the local transcript is moved to now. A second such row gets now + 1
        // ms, so their relative order survives. A row stamped 11:55 keeps its clock.
        if (incoming.Count == 0) return;
        DateTimeOffset? newestAnchor = null;
        foreach (var message in current)
        {
            if ((message.Role is MessageRole.User or MessageRole.Assistant) &&
                (newestAnchor is null || message.Timestamp > newestAnchor))
                newestAnchor = message.Timestamp;
        }
        // With no local user or assistant row there is nothing to measure against, so the page is
        // left unchanged.
        if (newestAnchor is null) return;
        long? newestSequence = null;
        foreach (var message in current)
            if (message.Sequence is { } sequenceValue &&
                (newestSequence is null || sequenceValue > newestSequence))
                newestSequence = sequenceValue;
        var localFingerprints = current
            .SelectMany(Fingerprints).ToHashSet(StringComparer.Ordinal);
        var threshold = newestAnchor.Value - IncrementalBackdateTolerance;
        var corrections = 0;
        foreach (var message in incoming)
        {
            // A persisted server sequence is stronger evidence than its
            // clock; never reorder a sequenced row by adoption time.
            if (newestSequence is { } newest && message.Sequence is { } sequence && sequence <= newest) continue;
            // A row already known locally by any fingerprint is never moved.
            if (Fingerprints(message).Any(localFingerprints.Contains)) continue;
            // Successful, older rows are the peer bug. A sentence the user
            // typed moments ago without a durable delivery key is still a
            // legitimate clock-skew message and must remain visible where
            // its server timestamp says it belongs.
            if (message.Timestamp >= threshold) continue;
            message.Timestamp = now + TimeSpan.FromMilliseconds(corrections++);
        }
    }

    /// <summary>
    /// Move an assistant row after its user when legacy rows landed out of
    /// order. This repair is deliberately not part of the ordinary restart
    /// adopter, which turns its ordinal onto the clone's equal clock.
    /// </summary>
    public static bool RepairRunOrder(List<ChatMessage> messages)
    {
        var changed = false;
        for (var i = 0; i < messages.Count; i++)
        {
            var assistant = messages[i];
            if (assistant.Role != MessageRole.Assistant ||
                string.IsNullOrEmpty(assistant.RunId)) continue;
            var runId = assistant.RunId!;
            ChatMessage? user = null;
            foreach (var message in messages)
            {
                if (message.Role != MessageRole.User) continue;
                // A run's user row is found by an id equal to the run id, by its run id, or by a
                // "u-" id built from the run id. The first such row in list order is used.
                if (message.Id == runId || message.RunId == runId ||
                    message.Id == "u-" + runId)
                {
                    user = message;
                    break;
                }
            }
            if (user is null ||
                assistant.Timestamp > user.Timestamp) continue;
            // For example, a user row at 12:00:00.000 with its reply at 11:59:58 moves the reply
            // to 12:00:00.001. A reply already later than its user row is left alone.
            assistant.Timestamp = user.Timestamp + TimeSpan.FromMilliseconds(1);
            changed = true;
        }
        if (changed)
        {
            // The list is re-sorted only if some clock moved.
            var ordered = ChatTranscript.Chronological(messages);
            messages.Clear();
            messages.AddRange(ordered);
        }
        return changed;
    }

    private static bool IsRecentOptimisticUser(ChatMessage message)
    {
        if (message.Role != MessageRole.User ||
            !message.Id.StartsWith("u-", StringComparison.Ordinal)) return false;
        // Failed and queued delivery remain projections owned only by this
        // device until a server identity/sequence exists.
        if (message.Delivery != MessageDelivery.Sent)
            return true;
        // For example, a sent "u-" row accepted 45 s ago still counts as recent; at 60 s it no
        // longer does. Without an acceptance stamp, the row's own clock is used.
        return DateTimeOffset.UtcNow - (message.AcceptedAt ?? message.Timestamp)
            < AcceptedGuard;
    }

    /// <summary>
    /// Newest local user turns that still need their wire-keyed ack.
    /// </summary>
    public static List<ChatMessage> RecentLocalUsers(
        IReadOnlyList<ChatMessage> messages,
        DateTimeOffset now)
        => messages.Where(message =>
                message.Role == MessageRole.User &&
                message.Id.StartsWith("u-", StringComparison.Ordinal) &&
                now - message.Timestamp < LocalUserGuard &&
                now - message.Timestamp > -LocalUserGuard)
            .Select(message => message.Clone()).ToList();

    /// <summary>
    /// Re-append optimistic user bubbles a history poll did not include.
    /// Text must match another user row within a few minutes so a fresh
    /// wire id (post acceptance normalize) still dedups against a second
    /// history frame.
    /// </summary>
    public static List<ChatMessage> RestoreMissing(
        List<ChatMessage> messages,
        IReadOnlyList<ChatMessage> guarded)
    {
        var restored = new List<ChatMessage>();
        foreach (var message in guarded)
        {
            // A guarded row whose id is already present is skipped.
            if (messages.Any(existing => existing.Id == message.Id)) continue;
            var text = ChatNoise.Sanitized(message.Text);
            // Another round in flight: stacking identical optimistic
            // bubbles above its pending gap makes them disappear on the
            // next poll (same timestamps lose the stable placement).
            var existsOnServer = string.IsNullOrEmpty(text) ? false : messages.Any(existing =>
                existing.Role == MessageRole.User &&
                ChatNoise.Sanitized(existing.Text) == text &&
                (existing.Timestamp - message.Timestamp).Duration() < EchoWindow);
            if (existsOnServer) continue;
            // The row is inserted before the first strictly later row, so on a tie it goes after
            // the existing rows.
            var insertAt = messages.FindIndex(existing => existing.Timestamp > message.Timestamp);
            if (insertAt < 0) messages.Add(message);
            else messages.Insert(insertAt, message);
            restored.Add(message);
        }
        return restored;
    }

    private static bool IsUnconfirmedLocal(ChatMessage message)
        => message.Role == MessageRole.User && message.Delivery != MessageDelivery.Sent;

    /// <summary>
    /// The idempotency key takes precedence. An optimistic "u-" id serves as the key only when none
    /// is set, and any other id yields null.
    /// </summary>
    private static string? UserRequestKey(ChatMessage message)
    {
        if (!string.IsNullOrEmpty(message.IdempotencyKey)) return message.IdempotencyKey;
        return message.Id.StartsWith("u-", StringComparison.Ordinal) ? message.Id : null;
    }

    private static bool DifferentUserRequests(ChatMessage first, ChatMessage second)
    {
        var firstKey = UserRequestKey(first);
        var secondKey = UserRequestKey(second);
        // Rows count as different requests only when both have a key and the keys differ. A
        // missing key on either side never separates two rows.
        return firstKey is not null && secondKey is not null && firstKey != secondKey;
    }

    public static bool IsDuplicateUser(ChatMessage incoming, IReadOnlyList<ChatMessage> messages, int lookback = 12)
    {
        if (incoming.Role != MessageRole.User) return false;
        var text = ChatNoise.Sanitized(incoming.Text);
        if (text.Length == 0) return false;
        // Only the last lookback rows (12 by default) are searched. A match needs the same
        // sanitized text, a different id, no conflicting request keys, and clocks less than 3
        // minutes apart.
        return messages.Skip(Math.Max(0, messages.Count - lookback)).Any(existing =>
            existing.Role == MessageRole.User && existing.Id != incoming.Id &&
            !DifferentUserRequests(existing, incoming) &&
            ChatNoise.Sanitized(existing.Text) == text &&
            (existing.Timestamp - incoming.Timestamp).Duration() < EchoWindow);
    }

    public static string HistoryStamp(IReadOnlyList<HistoryMessage> items)
    {
        if (items.Count == 0) return "empty";
        var tail = string.Join(',', items.TakeLast(3).Select(item =>
            $"{item.Id}:{MessageRoles.Wire(item.Role)}:{item.Text.Length}:{item.Attachments.Count}" ));
        // For example, five rows with ids r1 to r5 give "5|r1|r5|" followed by id, role, text
        // length and attachment count for r3, r4 and r5. The text content itself is not part of
        // the stamp.
        return $"{items.Count}|{items[0].Id}|{items[^1].Id}|{tail}";
    }

    /// <summary>
    /// Page growth is deliberately arithmetic, not doubling. Cap resident
    /// rows at the same retention ceiling enforced by
    /// <see cref="CompactTranscript"/>.
    /// </summary>
    public static int VisibleLimit(int olderPagesLoaded)
        => (int)Math.Min(StoredTranscriptLimit,
            100L + (long)Math.Max(0, olderPagesLoaded) * 100);

    public static List<ChatMessage> VisibleWindow(IReadOnlyList<ChatMessage> messages, int limit = 100)
    {
        var chronological = ChatTranscript.Chronological(messages);
        // Chronological order is applied before the cut, so the window is always the newest rows
        // by clock.
        return chronological.Count <= limit ? chronological
            : chronological.TakeLast(limit).ToList();
    }

    public static List<ChatMessage> CompactTranscript(
        IReadOnlyList<ChatMessage> messages,
        int limit = StoredTranscriptLimit)
    {
        // Settled rows are capped and cut to the newest limit by clock. Only the last streaming
        // row is then added back, replacing its settled copy by id or being appended. The result
        // can therefore hold limit + 1 rows.
        var compact = VisibleWindow([.. messages.Where(message => !message.IsStreaming).Select(Capped)], limit);
        // Any earlier streaming rows are left out of the stored copy.
        var tail = messages.LastOrDefault(message => message.IsStreaming);
        if (tail is not null)
        {
            var capped = Capped(tail);
            var index = compact.FindIndex(candidate => candidate.Id == capped.Id);
            if (index >= 0) compact[index] = capped;
            else compact.Add(capped);
        }
        return compact;
    }

    public static ChatMessage Capped(ChatMessage message)
    {
        var copy = message.Clone();
        copy.Text = ChatNoise.Stored(message.Text);
        // Only the 16 newest attachments survive. The row is cloned first, so the live row keeps
        // all of them.
        if (copy.Attachments.Count > 16) copy.Attachments = [.. copy.Attachments.TakeLast(16)];
        return copy;
    }

    public static string IdentityKey(ChatMessage message) => message.Id;

    /// <summary>
    /// A trailing divider still counts when empty streaming placeholders, or internal rows without
    /// media, follow it.
    /// </summary>
    public static bool HasTrailingSessionDivider(IReadOnlyList<ChatMessage> messages)
        => messages.LastOrDefault(message =>
                message.Style == ChatMessageStyle.SessionStart ||
                ((!message.IsStreaming
                    || ChatNoise.Sanitized(message.Text).Length > 0
                    || message.Attachments.Count > 0)
                && (!ChatNoise.IsInternal(message.Text, message.Role)
                    || message.Attachments.Count > 0)))
            ?.Style == ChatMessageStyle.SessionStart;

    /// <summary>
    /// A local row that has left the queue (its cancel already terminated,
    /// or its wire frame shipped) must not be put back by an echo or a
    /// history re-read it cleared BEFORE: the other side of the card will
    /// never clear it again, so the send icon would shimmer forever over a
    /// message that is already at its peer. (The inverse case — a fresh
    /// queue cycle clearing a terminal echo — stays allowed.)
    /// </summary>
    private static bool StaysOutOfQueue(ChatMessage existing, ChatMessage incoming)
        => existing.Role == MessageRole.User && existing.LeftQueueAt is not null &&
            !existing.IsPendingUpstream && incoming.IsPendingUpstream;

    public static ChatMessage PreservingIdentity(ChatMessage existing, ChatMessage incoming)
    {
        var existingText = ChatNoise.Sanitized(existing.Text);
        var incomingText = ChatNoise.Sanitized(incoming.Text);
        // For example, a streaming local bubble with 120 sanitized characters beats a page copy
        // with 80, so the local text is kept. Once the page text is longer, or the local row has
        // settled, the page text wins unless it sanitizes to empty.
        var text = existing.IsStreaming && existingText.Length > incomingText.Length
            ? existing.Text
            : incomingText.Length == 0 ? existing.Text : incoming.Text;
        // The merged row keeps the local id. Its role is user if either side is a user row. It
        // streams only while both sides stream. Acceptance, queue-exit, cancel and retry stamps
        // always come from the existing row.
        return new ChatMessage
        {
            Id = existing.Id,
            // Existing message leases and relay ids are wire addresses. A
            // display echo or a corrected canonical row must not burrow a
            // second relay id (or lease) into the visible bubble. The
            // address is immutable once any of them has claimed it; the
            // first server-visible id wins, otherwise a local id becomes
            // operable and silently collapses a retry into one side-effect.
            ServerId = existing.ServerId ?? incoming.ServerId ??
                (!string.Equals(incoming.Id, existing.Id, StringComparison.Ordinal) &&
                 !MessageDeletion.IsLocalId(incoming.Id) ? incoming.Id : null),
            Role = existing.Role == MessageRole.User || incoming.Role == MessageRole.User
                ? MessageRole.User : incoming.Role,
            Text = text,
            Timestamp = incoming.Timestamp,
            Sequence = incoming.Sequence ?? existing.Sequence,
            IsStreaming = existing.IsStreaming && incoming.IsStreaming,
            IsError = incoming.IsError,
            RunId = StaysOutOfQueue(existing, incoming)
                ? existing.RunId ?? incoming.RunId
                : incoming.RunId ?? existing.RunId,
            Style = incoming.Style,
            AgentLabel = incoming.AgentLabel ?? existing.AgentLabel,
            SenderAgentId = incoming.SenderAgentId ?? existing.SenderAgentId,
            Quote = incoming.Quote ?? existing.Quote,
            Attachments = ChatMedia.Merge(existing.Attachments, incoming.Attachments),
            Kind = incoming.Kind ?? existing.Kind,
            DeliveryState = StaysOutOfQueue(existing, incoming) || existing.IsCancelled
                ? null
                : incoming.DeliveryState,
            SessionId = incoming.SessionId ?? existing.SessionId,
            IdempotencyKey = incoming.IdempotencyKey ?? existing.IdempotencyKey,
            AcceptedAt = existing.AcceptedAt,
            LeftQueueAt = existing.LeftQueueAt,
            CancelledAt = existing.CancelledAt,
            // History carries no retry state (the server never saw it);
            // the live instance outranks a reset poll of the same message.
            TurnRetry = existing.TurnRetry,
            // Same rationale as `StaysOutOfQueue`: local display identity and
            // queue retirement outrank a later echo without that metadata.
            ReplyToMessageId = incoming.ReplyToMessageId ?? existing.ReplyToMessageId,
            IsBackgroundInjected = incoming.IsBackgroundInjected || existing.IsBackgroundInjected
        };
    }

    public static List<string> Fingerprints(ChatMessage message)
        => Fingerprints(message, includeContent: true);
    private static List<string> IdentityFingerprints(ChatMessage message)
        => Fingerprints(message, includeContent: false);

    private static List<string> Fingerprints(ChatMessage message, bool includeContent)
    {
        // The keys are built in this order:
        List<string> keys = [];
        if (!string.IsNullOrEmpty(message.RunId))
            keys.Add(Fingerprint("run", MessageRoles.Wire(message.Role), message.RunId));

        // Failure notices share this reserved id suffix; rows come in
        // (user, assistant, indicator) triples, which `IsRunTerminalRow`
        // cannot match beyond its first member.
        var terminal = IsRunTerminalRow(message);
        // Server ids are stable per row (`a-<run>`, `s-*`, `e-<millis>`).
        // Optimistic client ids must NOT fingerprint only by id — a user
        // who re-sends the same sentence within the ack→wire gap would
        // otherwise reclaim (and pin) the earlier in-flight pair and
        // collapse two turns into one.
        if (terminal || IsStableServerId(message.Id))
            keys.Add(Fingerprint("id", message.Id));
        var text = ChatNoise.Sanitized(message.Text);
        // No text key is added for dividers or terminal rows. The attachment key is used only when
        // no text key was added. Attachment ids starting with "att_" are used as they are; others
        // fall back to remote url, path or name.
        if (includeContent && text.Length > 0 && message.Style != ChatMessageStyle.SessionStart
            && !terminal)
            keys.Add(Fingerprint("text", MessageRoles.Wire(message.Role), text));
        else if (includeContent && message.Attachments.Count > 0)
        {
            var attachments = string.Join(
                ',', message.Attachments.Select(item => item.Id.StartsWith("att_", StringComparison.Ordinal) ? item.Id
                    : item.RemoteUrl?.AbsoluteUri ?? item.Path ?? item.Name));
            keys.Add(Fingerprint("attachments", MessageRoles.Wire(message.Role), attachments));
        }
        if (message.Style == ChatMessageStyle.SessionStart)
            keys.Add(Fingerprint("session-start", message.Id));

        // The durable client request key identifies a send long before the
        // server has assigned any row id. Keep this stronger identity beside
        // the legacy `u-<key>` fallback: an acceptance or terminal can change
        // the canonical row id while leaving the request key unchanged.
        if (!string.IsNullOrEmpty(message.IdempotencyKey))
            keys.Add(Fingerprint("idem", MessageRoles.Wire(message.Role),
                message.IdempotencyKey!));
        else if (message.Role == MessageRole.User &&
            message.Id.StartsWith("u-", StringComparison.Ordinal))
            keys.Add(Fingerprint("idem", MessageRoles.Wire(message.Role), message.Id));

        // Failure notices settle through their run's terminal row, so the
        // inherited notice text is not an identity of its own.
        if (includeContent && message.Style == ChatMessageStyle.Notice && text.Length > 0 && !terminal)
            keys.Add(Fingerprint("text", MessageRoles.Wire(MessageRole.Local), text));
        if (includeContent && keys.Count == 0) keys.Add(Fingerprint("id", message.Id));
        return keys;
    }

    private static string Fingerprint(params string[] components)
        => ChatNoise.StableDigest(components);

    public static string RunFingerprint(string runId) => Fingerprint("run", runId);
    public static string TextFingerprint(MessageRole role, string text)
    {
        var normalized = ChatNoise.Sanitized(text);
        return normalized.Length == 0
            ? string.Empty
            : Fingerprint("text", MessageRoles.Wire(role), normalized);
    }

    private static bool IsForgottenRun(ServerEvent serverEvent, IReadOnlySet<string> forgotten)
        => forgotten.Count > 0 &&
            serverEvent.RunId is { Length: > 0 } runId &&
            forgotten.Contains(RunFingerprint(runId));

    /// <summary>
    /// The ":terminal" suffix alone, with nothing before it, is not a terminal row.
    /// </summary>
    private static bool IsRunTerminalRow(ChatMessage message)
        => message.Role == MessageRole.System &&
           message.Id.EndsWith(":terminal", StringComparison.Ordinal) &&
           message.Id.Length > ":terminal".Length;

    /// <summary>
    /// An id with any of these prefixes is never used as an id key. Any other id counts as stable.
    /// </summary>
    private static bool IsStableServerId(string id)
        => !(new[] { "u-", "a-", "s-", "l-", "e-", "i-" })
            .Any(prefix => id.StartsWith(prefix, StringComparison.Ordinal));

    private static bool IsInFlightDuplicate(ChatMessage incoming, IReadOnlyList<ChatMessage> current)
    {
        if (incoming.Role != MessageRole.Assistant) return false;
        var incomingText = ChatNoise.Sanitized(incoming.Text);
        return current.Any(existing =>
        {
            if (existing.Role != MessageRole.Assistant ||
                !existing.IsStreaming ||
                AssistantMessageIdentity.Conflicts(existing, incoming)) return false;
            // A shared run id is the identity.
            if (existing.RunId is not null && existing.RunId == incoming.RunId) return true;
            // Otherwise one text must continue the other.
            var existingText = ChatNoise.Sanitized(existing.Text);
            // For example, a streaming "Hello wor" and an incoming "Hello world" continue each
            // other, so they count as the same bubble. An empty text on either side never matches
            // by text.
            if (incomingText.Length == 0 || existingText.Length == 0) return false;
            return existingText == incomingText ||
                existingText.StartsWith(incomingText, StringComparison.Ordinal) ||
                incomingText.StartsWith(existingText, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Drop an empty pending assistant bubble once the incoming page shows
    /// that its turn has been answered.
    /// </summary>
    private static bool ShouldDropEmptyPending(ChatMessage message, IReadOnlyList<ChatMessage> incoming, IReadOnlyList<ChatMessage> current)
    {
        // Only empty streaming assistant rows are candidates for dropping.
        if (message.Role != MessageRole.Assistant || !message.IsStreaming ||
            ChatNoise.Sanitized(message.Text).Length > 0) return false;
        var lastUser = current.LastOrDefault(item => item.Role == MessageRole.User);
        if (lastUser is null)
        {
            // No user row to pair the bubble with: any answer settles it.
            return incoming.Any(HasAnswerText);
        }
        var userText = ChatNoise.Sanitized(lastUser.Text);
        var latestIncomingUser = incoming.ToList().FindLastIndex(item =>
            item.Role == MessageRole.User &&
            ChatNoise.Sanitized(item.Text) == userText);
        if (latestIncomingUser >= 0)
        {
            // The local user's own row arrived in this page; an answer after
            // it settles the bubble.
            return incoming.Skip(latestIncomingUser)
                .Any(HasAnswerText);
        }
        // A different latest user row in the page belongs to another turn.
        var lastIncomingUser = incoming.LastOrDefault(item => item.Role == MessageRole.User);
        if (lastIncomingUser is not null &&
            ChatNoise.Sanitized(lastIncomingUser.Text) != userText)
            return false;
        // An answer whose text already exists locally does not settle the bubble; only a new
        // answer does.
        var known = current.Where(item => item.Role == MessageRole.Assistant)
            .Select(item => ChatNoise.Sanitized(item.Text))
            .Where(text => text.Length > 0).ToHashSet(StringComparer.Ordinal);
        return incoming.Any(item => HasAnswerText(item) &&
            !known.Contains(ChatNoise.Sanitized(item.Text)));
    }

    private static bool HasAnswerText(ChatMessage item)
        => item.Role == MessageRole.Assistant && ChatNoise.Sanitized(item.Text).Length > 0;

    public static List<ChatMessage> ParsedHistory(IReadOnlyList<HistoryMessage> items)
    {
        var messages = new List<ChatMessage>();
        var checkedDispatch = false;
        var containsSessionStart = items.Any(item =>
            string.Equals(item.Kind, "session_start",
                StringComparison.OrdinalIgnoreCase));
        foreach (var item in items)
        {
            if (item.Role == MessageRole.User)
            {
                // A recorded relay user row is dropped. Every assistant row after it is dropped
                // too, until the next ordinary user row.
                if (GroupChat.IsRecordedRelay(item.Text))
                {
                    checkedDispatch = true;
                    continue;
                }
                checkedDispatch = false;
            }
            else if (item.Role == MessageRole.Assistant && checkedDispatch) continue;

            if (item.Kind is { } kind)
            {
                // Every kind (re)builds through the one transcript helper.
                var kindRow = KindRow(
                    kind, item.Id, item.Text, item.Timestamp,
                    item.SessionId, senderAgentId: item.SenderAgentId, deliveryState: item.DeliveryState,
                    sequence: item.Sequence);
                if (kindRow is not null) messages.Add(kindRow);
            }
            else if (item.Role == MessageRole.Assistant && ChatNoise.IsSessionStartedNotice(item.Text) &&
                     !containsSessionStart)
            {
                // A started notice becomes a divider only when the page has no explicit
                // session_start row. It is stamped 1 ms before its own clock.
                messages.Add(new ChatMessage
                {
                    Id = item.Id,
                    Role = MessageRole.Assistant,
                    Text = item.Text,
                    // Settle before the paired `new` inbound row, regardless
                    // of the sender's clock within that send's own pair.
                    Timestamp = item.Timestamp.AddMilliseconds(-1),
                    Sequence = item.Sequence,
                    Style = ChatMessageStyle.SessionStart,
                    Kind = "session_start",
                    SessionId = item.SessionId
                });
            }
            else
            {
                var file = FileAttach.Unpack(item.Text);
                var envelope = ChannelEnvelope.Unwrap(file.Text);
                var text = ChatNoise.Stored(ChatNoise.Sanitized(file.Text));
                var attachments = ChatMedia.Discover(file.Text, ChatMedia.Merge(
                    ChatMedia.Merge(file.Attachments, envelope.Attachments), item.Attachments));
                // A row that sanitizes to an internal marker and carries no
                // media is an identity-only anchor, not a bubble.
                if (ChatNoise.IsInternal(text, item.Role) && attachments.Count == 0) continue;
                // Progress rows without media are dropped.
                if (item.IsProgress && attachments.Count == 0) continue;
                // The envelope's message id takes precedence as the row id. It also serves as the
                // run id when the item has none.
                messages.Add(new ChatMessage
                {
                    Id = envelope.MessageId ?? item.Id,
                    Role = item.Role,
                    Text = text,
                    Timestamp = item.Timestamp,
                    Sequence = item.Sequence,
                    RunId = item.RunId ?? envelope.MessageId,
                    RelayId = item.RelayId,
                    RelayLeg = item.RelayLeg,
                    Quote = ChatNoise.QuotedLine(file.Text),
                    Attachments = attachments,
                    DeliveryState = item.DeliveryState,
                    SessionId = item.SessionId,
                    IdempotencyKey = item.IdempotencyKey,
                    ReplyToMessageId = item.ReplyToMessageId,
                    IsBackgroundInjected = item.IsBackgroundInjected
                });
            }
        }
        return messages;
    }

    /// <summary>
    /// The row a canonical system event contributes, or null for kinds that
    /// are not rows (the card family and the computer-use lane). Pure over
    /// the event: it draws no clock and reads no collection, so the
    /// single-round reducer, the replayed transcript, and the answered-card
    /// repair cannot disagree on what a kind IS — the silent fork this
    /// family halves used to be.
    /// </summary>
    public static ChatMessage? KindRow(
        string kind, string id, string text, DateTimeOffset timestamp,
        string? sessionId, string? senderAgentId = null, string? deliveryState = null,
        long? sequence = null)
        => MessageKinds.Normalize(kind) switch
        {
            // Computer-use status has its own progress-line lane. Keeping the
            // transcript row prefix-recognizable makes that lane immune to
            // fallback tint, queue/edit projection, and retry classification.
            // Staging a duplicate transcript card would recreate the noise
            // that its own replay explicitly excludes; a future durable
            // control action must name a new row kind with its payload.
            "computer_takeover" => null,
            "question" => QuestionCard.Parse(text) is null ? null : new ChatMessage
            {
                Id = id,
                Role = MessageRole.System,
                Text = text.Trim(),
                Timestamp = timestamp,
                Sequence = sequence,
                Style = ChatMessageStyle.Question,
                Kind = "question",
                SessionId = sessionId,
                SenderAgentId = senderAgentId
            },
            // Pass the canonical row through whole: its envelope carries the
            // request id and expiry, and rebuilding from (service, type,
            // ref) alone composed a capability bound to no record, cleared
            // the prefix the card gate keys on, and took an operator fix
            // below the input field.
            "credential" => CredentialCard.Parse(text) is null ? null : new ChatMessage
            {
                Id = id,
                Role = MessageRole.System,
                Text = text.Trim(),
                Timestamp = timestamp,
                Sequence = sequence,
                Style = ChatMessageStyle.Credential,
                Kind = "credential",
                SessionId = sessionId,
                SenderAgentId = senderAgentId
            },
            // Same pass-through contract as the question/credential branch
            // above: the canonical row IS the portable bot identity. Rebuilding
            // from a missing field would display an operation that no device can
            // later bind unambiguously.
            "bot_template_share" => BotTemplateShareCard.Parse(text) is null
                ? null
                : new ChatMessage
                {
                    Id = id,
                    Role = MessageRole.System,
                    Text = text.Trim(),
                    Timestamp = timestamp,
                    Sequence = sequence,
                    Style = ChatMessageStyle.BotTemplateShare,
                    Kind = "bot_template_share",
                    SessionId = sessionId,
                    SenderAgentId = senderAgentId
                },
            // The durable group-link row carries its conversation address in
            // the sanitized body itself (derived `@peer` lines stripped), the
            // same pass-through contract as the question/credential branches
            // above: rebuilding from a lossy projection would leave a row
            // nothing can later attribute.
            "group_link" => GroupLinkRow.Parse(text) is null ? null : new ChatMessage
            {
                Id = id,
                Role = MessageRole.System,
                Text = text.Trim(),
                Timestamp = timestamp,
                Sequence = sequence,
                Style = ChatMessageStyle.GroupLink,
                Kind = "group_link",
                SessionId = sessionId,
                SenderAgentId = senderAgentId
            },
            { } normalized =>
                BuildKindRow(normalized, id, text, timestamp, sessionId,
                    senderAgentId, deliveryState, sequence),
            _ => null
        };

    /// <summary>
    /// Divider and status rows. The two diverged concretely (stored text
    /// fallback, notice group, style choice); they now differ only in their
    /// settled message family, which the prefix follows exactly.
    /// </summary>
    private static ChatMessage? BuildKindRow(
        string kind, string id, string text, DateTimeOffset timestamp,
        string? sessionId, string? senderAgentId, string? deliveryState, long? sequence)
    {
        var storedText = ChatNoise.Stored(ChatNoise.Sanitized(text));
        if (kind == "session_start")
            return new ChatMessage
            {
                Id = id,
                Role = MessageRole.Assistant,
                Text = storedText.Length == 0 ? SessionStartText : storedText,
                Timestamp = timestamp,
                Sequence = sequence,
                Style = ChatMessageStyle.SessionStart,
                Kind = kind,
                SessionId = sessionId
            };
        // A non-divider kind whose text sanitizes to empty builds no row. A divider falls back to
        // SessionStartText.
        if (storedText.Length == 0) return null;

        // Status rows are one immutable notice family. A request row starts
        // as optimistic `u-*`, but the eventual server echo still says
        // `queued`/`hello`. If the two names were allowed to stay distinct,
        // whichever event merged last decided the visible tint forever.
        return new ChatMessage
        {
            Id = id,
            Role = MessageRole.System,
            Text = storedText,
            Timestamp = timestamp,
            Sequence = sequence,
            Style = ChatMessageStyle.Notice,
            Kind = kind,
            DeliveryState = MessageDeliveryStates.Normalize(deliveryState),
            SessionId = sessionId,
            SenderAgentId = senderAgentId
        };
    }

    private static bool AppendKindRow(ServerEvent serverEvent, List<ChatMessage> messages)
    {
        // This returns true for any kind-tagged frame, including one whose kind builds no row, so
        // the caller never handles it as an ordinary message.
        if (serverEvent.Kind is null) return false;

        // The request id doubles as the row id, so a repeat of the same frame finds its row.
        // Without one, each frame gets a fresh id and never matches by id.
        var id = serverEvent.RequestId ?? $"{serverEvent.Kind}-{Guid.NewGuid():D}";
        var row = KindRow(
            serverEvent.Kind, id, serverEvent.Text ?? string.Empty,
            DateTimeOffset.UtcNow, serverEvent.SessionId, serverEvent.AgentId,
            serverEvent.DeliveryState, serverEvent.Sequence);
        if (row is null) return true;

        var existingIndex = messages.FindIndex(message => message.Id == row.Id);
        if (existingIndex >= 0)
        {
            // The sequence is only filled when missing.
            messages[existingIndex].Sequence ??= row.Sequence;
            // Interactive card families REBUILD from their owning event in
            // both directions: the live emitter speaks sender-clock ISO
            // while the replayed ring normalizes to +08:00, and either
            // blind spot welded a duplicate strip when the clocks straddled
            // midnight. Dedup is card identity (request id), not id-string
            // equality. Retry notices keep first-seen merge exactly, by
            // design: the user may have tapped the finished strip and the
            // identity MUST survive its own replay.
            if (row.Style is ChatMessageStyle.Question
                || row.Style is ChatMessageStyle.GroupLink
                || row.Kind == "confirm_link")
            {
                // Cleared-card detection diffs the (id, timestamp) pair; an
                // answer that only rebuilds the body must not look like a
                // fresh card to the pass that repairs exactly that.
                row.Timestamp = messages[existingIndex].Timestamp;
                messages[existingIndex] = row;
            }
            // Other kinds keep the existing row as it was, apart from the filled-in sequence.
            return true;
        }

        // An interactive CARD is a distinct event, not a noise line: two
        // different questions that happen to share words must both survive
        // (the identity-equal reshape above already rebuilds, this is the
        // fresh-id twin). The guard exists for retry NOTICES byte-identical
        // block pairs re-emit — and a group link re-rendered per delegated
        // round must not string up as many pairs — so divider kinds and
        // notices always take the replacement slot.
        if (row.Style == ChatMessageStyle.SessionStart && messages.Count > 0 &&
            messages[^1].Style == ChatMessageStyle.SessionStart)
        {
            // Two adjacent dividers never stack; the newer one replaces the older in place.
            messages[^1] = row;
            return true;
        }

        if (row.Style == ChatMessageStyle.Notice)
        {
            var text = ChatNoise.Sanitized(row.Text);
            var previous = messages.FindLastIndex(message =>
                message.Role == MessageRole.Local &&
                ChatNoise.Sanitized(message.Text) == text);
            // A notice replaces a local-role row with the same text only if that row is among the
            // last 12. Further back, the notice is appended instead.
            if (previous >= 0 && messages.Count - previous <= 12)
            {
                messages[previous] = row;
                return true;
            }
        }

        messages.Add(row);
        return true;
    }

    /// <summary>
    /// A null agent id on either side matches everything.
    /// </summary>
    private static bool Matches(ServerEvent serverEvent, string? agentId)
        => agentId is null || serverEvent.AgentId is null || agentId == serverEvent.AgentId;

    /// <summary>
    /// Settle a local abort conclusively. When <paramref name="runId"/>
    /// names the run, only that run's reply may be closed; otherwise the
    /// broad fallback is reserved for status-only losses with no run id.
    /// </summary>
    public static bool SettleAbort(List<ChatMessage> messages, string? runId)
    {
        var settled = false;
        if (!string.IsNullOrEmpty(runId))
        {
            // When no row carries the run, the newest run-less streaming bubble is used.
            var index = AssistantIndex(runId, messages);
            if (index >= 0)
            {
                CloseStreaming(messages[index]);
                settled = true;
            }
            return settled;
        }
        foreach (var message in messages)
        {
            if (!message.IsStreaming) continue;
            CloseStreaming(message);
            settled = true;
        }
        return settled;
    }

    private static void CloseStreaming(ChatMessage message)
    {
        message.IsStreaming = false;
        // Only an empty bubble gets the stopped label and a fresh clock. Text that already
        // streamed stays.
        if (message.Text.Trim().Length == 0)
        {
            message.Text = "已停止回复";
            message.Timestamp = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// This returns true only when a new row was appended. Merging into an existing row returns
    /// false.
    /// </summary>
    private static bool AppendInboundUser(ServerEvent serverEvent, List<ChatMessage> messages)
    {
        // Same recorded-line rule as the history path: the user's own
        // dispatch echo (live or replayed) must not become a bubble either.
        var file = FileAttach.Unpack(serverEvent.Text ?? string.Empty);
        if (GroupChat.IsRecordedRelay(file.Text) || GroupChat.IsRecordedRelay(serverEvent.Text))
            return false;
        var envelope = ChannelEnvelope.Unwrap(file.Text);
        var text = ChatNoise.Stored(ChatNoise.Sanitized(file.Text));
        var quote = ChatNoise.QuotedLine(file.Text);
        var attachments = ChatMedia.Discover(file.Text, ChatMedia.Merge(
            ChatMedia.Merge(file.Attachments, envelope.Attachments),
            serverEvent.Attachments));
        // A frame with no text, no media and no identity of any kind is dropped.
        if (text.Length == 0 && attachments.Count == 0 &&
            serverEvent.IdempotencyKey is null && serverEvent.RequestId is null &&
            envelope.MessageId is null)
            return false;
        if (ChatNoise.IsInternal(text, MessageRole.User) && attachments.Count == 0) return false;

        // Scan the ENTIRE transcript for the echo, not a suffix window. App
        // reconnect can replace the array after unrelated progress, cards
        // and replies; a tail-only scan missed the optimistic row and
        // appended the inbound echo under a second id ("user message
        // duplicated on mobile app reconnect", reported on-device).
        var identityKey = serverEvent.IdempotencyKey ?? serverEvent.RequestId ?? envelope.MessageId;
        var index = identityKey is null ? -1 : messages.FindLastIndex(message =>
            message.Role == MessageRole.User &&
            (message.Id == identityKey || message.IdempotencyKey == identityKey ||
             message.ServerId == identityKey));
        // A local optimistic row may lack a stable identity (older builds,
        // imported transcripts); treat it as the same logical prompt only
        // inside a short window and when no newer distinct prompt exists.
        // This branch is intrinsically bounded by its fixed echo window;
        // transcript length is not a correctness boundary for an arbitrary
        // identity-less prompt.
        if (index < 0 && identityKey is null && text.Length > 0)
        {
            index = messages.FindLastIndex(message =>
                message.Role == MessageRole.User &&
                ChatNoise.Sanitized(message.Text) == text &&
                // A peer message (relay/group/persona) is never this
                // device's optimistic echo, however similar its words.
                (serverEvent.RelayId is null || (message.RelayId is not null &&
                    CollaborationTimeline.NormalizeRelayId(message.RelayId)
                        == CollaborationTimeline.NormalizeRelayId(serverEvent.RelayId))));
            // A text match is accepted only among the last 12 rows, and only if it is less than 3
            // minutes old.
            if (index >= 0 &&
                (messages.Count - index > 12 ||
                 DateTimeOffset.UtcNow - messages[index].Timestamp >= EchoWindow))
                index = -1;
        }
        if (index >= 0)
        {
            if (attachments.Count > 0)
                messages[index].Attachments = ChatMedia.Merge(messages[index].Attachments, attachments);
            messages[index].Quote ??= quote;
            messages[index].IdempotencyKey ??= serverEvent.IdempotencyKey;
            messages[index].ServerId ??= envelope.MessageId;
            messages[index].SessionId ??= serverEvent.SessionId;
            messages[index].RelayId ??= serverEvent.RelayId;
            messages[index].RelayLeg ??= serverEvent.RelayLeg;
            if (serverEvent.DeliveryState is not null) messages[index].DeliveryState = serverEvent.DeliveryState;
            // Any match confirms delivery. The sequence changes only when the frame carries one.
            messages[index].Delivery = MessageDelivery.Sent;
            messages[index].Sequence = serverEvent.StoredSequence ?? messages[index].Sequence;
            return false;
        }

        // Only the WIRE request id is a real identity. An unset RequestId
        // previously governed this fallback too: a byte-identical prompt
        // then matched across DISTINCT requests and the newer user row was
        // silently dropped — sequence, attachments, and level included.
        var frameId = string.IsNullOrWhiteSpace(serverEvent.RequestId) ? null : serverEvent.RequestId;
        if (frameId is not null)
        {
            var echoed = messages.FindLastIndex(message =>
                message.Role == MessageRole.User &&
                (message.Id == frameId || message.IdempotencyKey == frameId));
            if (echoed >= 0)
            {
                messages[echoed].Attachments =
                    ChatMedia.Merge(messages[echoed].Attachments, attachments);
                if (ChatNoise.Sanitized(messages[echoed].Text).Length == 0 && text.Length > 0)
                    messages[echoed].Text = text;
                return false;
            }
        }

        // History repair can split one user message into newly-added
        // fragments. A later fragment carries the full body inside
        // `warmup_ref`; never create another visible copy of that body
        // once the canonical transcript has already reconnected. Attach
        // the fragment's metadata to the existing row and keep the canonical text
        // consistent with the one-copy invariant.
        if (envelope.MessageId is { } message_id)
        {
            var messageIndex = messages.FindLastIndex(message =>
                message.Role == MessageRole.User &&
                (message.Id == message_id || message.RunId == message_id));
            if (messageIndex >= 0)
            {
                messages[messageIndex].Attachments =
                    ChatMedia.Merge(messages[messageIndex].Attachments, attachments);
                if (ChatNoise.Sanitized(messages[messageIndex].Text).Length == 0 &&
                    text.Length > 0)
                {
                    messages[messageIndex].Text = text;
                }
                return false;
            }
        }

        // The id is the envelope id, else the request id, else "i-" plus the run id, else a random
        // "i-" id. The row is stamped with the local clock, not the sender's.
        messages.Add(new ChatMessage
        {
            Id = envelope.MessageId ?? frameId
                 ?? (serverEvent.RunId is not null ? "i-" + serverEvent.RunId : $"i-{Guid.NewGuid():D}"),
            Role = MessageRole.User,
            Text = text,
            Timestamp = DateTimeOffset.UtcNow,
            RunId = serverEvent.RunId ?? envelope.MessageId,
            RelayId = serverEvent.RelayId,
            RelayLeg = serverEvent.RelayLeg,
            Sequence = serverEvent.StoredSequence,
            Quote = quote,
            Attachments = attachments,
            DeliveryState = serverEvent.DeliveryState,
            SessionId = serverEvent.SessionId,
            IdempotencyKey = serverEvent.IdempotencyKey
        });
        return true;
    }

    private static void UpsertAssistant(ServerEvent serverEvent, bool streaming, List<ChatMessage> messages)
    {
        var runId = serverEvent.RunId;
        var file = FileAttach.Unpack(serverEvent.Text);
        var envelope = ChannelEnvelope.Unwrap(file.Text);
        var text = ChatNoise.Stored(ChatNoise.Sanitized(file.Text));
        var attachments = ChatMedia.Discover(
            file.Text, ChatMedia.Merge(file.Attachments, envelope.Attachments));
        // Internal text with no media is ignored entirely, even when a bubble for it exists.
        if (ChatNoise.IsInternal(text, MessageRole.Assistant) && attachments.Count == 0) return;
        var index = AssistantIndex(serverEvent, messages);
        if (index >= 0)
        {
            // The text is replaced whole, not appended. Attachments are merged.
            messages[index].Text = text;
            messages[index].IsStreaming = streaming;
            messages[index].Attachments = ChatMedia.Merge(messages[index].Attachments, attachments);
            messages[index].RunId ??= runId;
            messages[index].ServerId ??= serverEvent.MessageId;
            AbsorbReplyLink(messages[index], serverEvent);
        }
        else
        {
            messages.Add(new ChatMessage
            {
                Id = NewAssistantId(runId, messages),
                ServerId = serverEvent.MessageId,
                ReplyToMessageId = serverEvent.ReplyToMessageId,
                IsBackgroundInjected = serverEvent.IsBackgroundInjected,
                Role = MessageRole.Assistant,
                Text = text,
                Timestamp = serverEvent.MessageTimestamp ?? DateTimeOffset.UtcNow,
                IsStreaming = streaming,
                RunId = runId,
                Attachments = attachments
            });
        }
    }

    private static void AttachMedia(string? text, ChatMessage message)
    {
        var file = FileAttach.Unpack(text);
        // Plain replies should cost one reducer pass, not a substring/regex
        // probe per visible row on every retained token. A rich media row
        // already on the message must still be refreshed exactly.
        if (file.Attachments.Count == 0 && message.Attachments.Count == 0 &&
            !ChatMedia.MayContainMedia(file.Text) && !ChatMedia.MayContainMedia(message.Text))
            return;

        // Discovery scans both texts joined by a newline.
        message.Attachments = ChatMedia.Discover(
            file.Text + "\n" + message.Text, ChatMedia.Merge(message.Attachments, file.Attachments));
    }

    private static long? MaxSequence(long? current, long? incoming)
    {
        if (current is not null && incoming is not null)
            return Math.Max(current.Value, incoming.Value);
        return current ?? incoming;
    }

    /// <summary>
    /// Only the values the runtime actually writes are rows; every other
    /// reason (provider waits, transport drops, lint kinds) is styling noise
    /// on a run the human driver is already told about out-of-band.
    /// </summary>
    private static string? NormalizeTerminalReason(string? raw, string? text)
    {
        // Case and surrounding whitespace are ignored. Any value outside the six listed comes back
        // null, and so does null input.
        var normalized = raw?.Trim().ToLowerInvariant();
        return normalized is "completed"
            or "no_reply"
            or "queued_ack"
            or "stopped"
            or "superseded"
                or "failed"
            ? normalized
            : null;
    }

    /// <summary>
    /// ANY payload, not just text: attachment-only replies are legal and
    /// must count, or a media-only terminal lands as an empty bubble over
    /// the delivery the user already has.
    /// </summary>
    private static bool HasVisiblePayload(ServerEvent serverEvent)
        => !string.IsNullOrEmpty(serverEvent.Text) || serverEvent.Attachments.Count > 0;

    /// <summary>
    /// A durable accepted/delta/final frame is only a *catch-up* when its
    /// assistant bubble has already settled (final upserted, streaming
    /// cleared). Re-opening such a bubble on reconnect replay used to put
    /// the loading dots back next to finished prose forever, because the
    /// bridge simply replays the durable ring from the attachment cursor.
    ///
    /// Two live-identity carve-outs keep genuine extra rounds on the path:
    /// a `message_id` the local transcript has never seen is a NEW round
    /// (a foreign turn such as a group-task relay slipping into this
    /// agent's ring mid-flight — answered remotely it never showed in any
    /// window the balanced history sync had, and that round's deltas and
    /// final were both swallowed here), and a `message_id` whose
    /// differently-hydrated twin is still streaming reopens it in place
    /// until the terminal settles it.
    /// </summary>
    public static bool IsSettledReplay(
        ServerEvent serverEvent, IReadOnlyList<ChatMessage> messages)
    {
        if (serverEvent.Type != "accepted" ||
            string.IsNullOrEmpty(serverEvent.RunId) || IsStatus(serverEvent, "queued") ||
            IsStatus(serverEvent, "merged")) return false;
        var index = AssistantIndex(serverEvent, messages);
        var message = index >= 0 ? messages[index] : null;
        // A failed-run placeholder does not count as settled, so a resumed accepted frame can
        // reopen it.
        return message is not null && !message.IsStreaming &&
            ChatNoise.Sanitized(message.Text).Length + message.Attachments.Count > 0 &&
            !ChatNoise.IsRunFailedPlaceholder(message.Text);
    }

    private static bool IsStatus(ServerEvent serverEvent, string state)
        => string.Equals(serverEvent.Status?.Trim(), state, StringComparison.OrdinalIgnoreCase);

    private static int UserIndexForRequest(string? requestId, IReadOnlyList<ChatMessage> messages)
    {
        // A null or empty request id never matches. Otherwise the newest user row whose id or
        // idempotency key equals it wins.
        if (string.IsNullOrEmpty(requestId)) return -1;
        // A non-List input is copied so FindLastIndex is available.
        var list = messages as List<ChatMessage> ?? [.. messages];
        return list.FindLastIndex(message => message.Role == MessageRole.User &&
            (string.Equals(message.Id, requestId, StringComparison.Ordinal) ||
             string.Equals(message.IdempotencyKey, requestId, StringComparison.Ordinal)));
    }

    private static void MarkMerged(ServerEvent serverEvent, List<ChatMessage> messages)
    {
        var index = UserIndexForRequest(serverEvent.RequestId, messages);
        if (index < 0) return;
        var message = messages[index];
        // A merged prompt is uncancelled and stamped accepted and out of queue. Earlier stamps are
        // kept.
        message.DeliveryState = null;
        message.CancelledAt = null;
        // A merged prompt is accepted but not draft-editable or wire-queued.
        message.AcceptedAt ??= DateTimeOffset.UtcNow;
        message.LeftQueueAt ??= DateTimeOffset.UtcNow;
        if (serverEvent.RunId is { Length: > 0 } mergedRunId)
        {
            message.RunId = mergedRunId;
            PlaceAfterMergedUsers(mergedRunId, messages);
        }
    }

    private static void MarkStarted(ServerEvent serverEvent, List<ChatMessage> messages)
    {
        var index = UserIndexForRequest(serverEvent.RequestId, messages);
        if (index < 0) return;
        var message = messages[index];
        message.AcceptedAt ??= DateTimeOffset.UtcNow;
        // The run id is adopted in two cases: the row already has this run id, or it has none and
        // has not yet left the queue.
        if (serverEvent.RunId is { Length: > 0 } startedRunId &&
            (string.IsNullOrEmpty(message.RunId) || message.RunId == startedRunId) &&
            (message.LeftQueueAt is null || message.RunId == startedRunId))
            message.RunId = startedRunId;
        // `null` rather than `""`: the run id is what admits this user row to
        // the indexable run batch, and an empty-but-present state is dead on
        // the wire (nothing renders an unset delivery state as anything).
        // Leaving it empty kept a fresh send outside the batch — and out of
        // the client transcript replica — through its whole first high phase.
        message.DeliveryState = null;
        message.CancelledAt = null;
        message.Delivery = MessageDelivery.Sent;
        message.LeftQueueAt ??= DateTimeOffset.UtcNow;
    }

    private static void SettleStopCommand(
        ServerEvent serverEvent, List<ChatMessage> messages)
    {
        var index = UserIndexForRequest(serverEvent.RequestId, messages);
        if (index < 0) return;
        var message = messages[index];
        message.DeliveryState = null;
        message.CancelledAt = null;
        message.Delivery = MessageDelivery.Sent;
        message.AcceptedAt ??= DateTimeOffset.UtcNow;
        message.LeftQueueAt ??= DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Settle every still-editable local user turn. `unsentIds` retires a
    /// turn that never reached the wire; `requestId` retires either that
    /// same queued row or the observed upstream row identified by its
    /// idempotency key. Synthetic progress has no queued turn behind it,
    /// so status-only learning deliberately passes neither identity.
    /// </summary>
    public static bool CancelQueuedUsers(
        List<ChatMessage> messages,
        IReadOnlyCollection<string>? unsentIds = null,
        string? requestId = null)
    {
        var changed = false;
        // Store the cancellation instant for the tombstone below. The
        // optimistic wire append merges its own server id onto this same
        // bubble moments later under ANY id; with no timestamp to fence
        // the pair, that merged notice re-armed a dwindling that then
        // collapsed the running turn's progress lane.
        var cancelledAt = DateTimeOffset.UtcNow;
        foreach (var message in messages)
        {
            // Rows that are already cancelled are never stamped again.
            if (message.Role != MessageRole.User || message.IsCancelled) continue;
            // With a request id, only rows whose id or idempotency key equals it are considered.
            if (requestId is { Length: > 0 } &&
                !string.Equals(message.Id, requestId, StringComparison.Ordinal) &&
                !string.Equals(message.IdempotencyKey, requestId, StringComparison.Ordinal))
                continue;
            var unsent = unsentIds?.Contains(message.Id) == true;
            // Queued delivery counts as pending only when a request id scoped the call.
            var pending = message.IsPendingUpstream ||
                (requestId is { Length: > 0 } && message.Delivery == MessageDelivery.Queued);
            // A connected user may relay one stop to queued bubbles across
            // several agents. An already-settled bubble's 404 ack must not
            // turn GREEN (cancel-then-send) and linger past its terminal.
            if (!unsent && !pending) continue;
            message.CancelledAt = cancelledAt;
            message.DeliveryState = null;
            // Failed rows are unreachable by the retry path and do not
            // inherit this local cancellation. A confirmed retirement is
            // plain transcript content; the decision is already observed.
            message.Delivery = MessageDelivery.Sent;
            message.UploadPercent = null;
            changed = true;
        }
        return changed;
    }

    private static void SettleRunUsers(
        string? runId, List<ChatMessage> messages, string? requestId = null)
    {
        if (string.IsNullOrEmpty(runId)) return;
        foreach (var message in messages)
        {
            if (message.Role != MessageRole.User) continue;
            // A row with its own run id is claimed only by that run. A row without one is claimed
            // when its id or idempotency key equals the run id or the request id.
            var claimed = message.RunId is { Length: > 0 } claimedRunId
                ? claimedRunId == runId
                : message.Id == runId || message.IdempotencyKey == runId ||
                  (!string.IsNullOrEmpty(requestId) &&
                   (message.Id == requestId || message.IdempotencyKey == requestId));
            if (!claimed) continue;
            message.RunId ??= runId;
            message.DeliveryState = null;
            message.CancelledAt = null;
            message.Delivery = MessageDelivery.Sent;
            message.LeftQueueAt ??= DateTimeOffset.UtcNow;
        }
    }

    private static void PlaceAfterMergedUsers(string? runId, List<ChatMessage> messages)
    {
        if (string.IsNullOrEmpty(runId)) return;
        var assistantIndex = messages.FindLastIndex(message =>
            message.Role == MessageRole.Assistant && message.RunId == runId);
        if (assistantIndex < 0) return;
        var assistant = messages[assistantIndex];
        // For example, take merged user rows at 12:00:01 and 12:00:05 with the reply at 12:00:03.
        // The reply becomes 12:00:05.001 and is moved to just after the last merged user row. The
        // run's originating row, whose id equals the run id, is not counted as merged.
        var latestMerged = messages
            .Where(message => message.Role == MessageRole.User &&
                message.RunId == runId && message.Id != runId &&
                message.IdempotencyKey != runId)
            .Select(message => (DateTimeOffset?)message.Timestamp).Max();
        if (latestMerged is null) return;
        var lastMergedIndex = messages.FindLastIndex(message =>
            message.Role == MessageRole.User && message.RunId == runId &&
            message.Id != runId);
        // A reply already later than the merged rows in both clock and position is left as is.
        if (assistant.Timestamp > latestMerged.Value && assistantIndex > lastMergedIndex) return;
        if (assistant.Timestamp <= latestMerged.Value)
            assistant.Timestamp =
                latestMerged.Value + TimeSpan.FromMilliseconds(1);

        messages.RemoveAt(assistantIndex);
        // This is computed after the removal, so the index points just past the last merged user
        // row in the shortened list.
        var insertIndex = messages.FindLastIndex(message =>
            message.Role == MessageRole.User && message.RunId == runId &&
            message.Id != runId) + 1;
        messages.Insert(insertIndex, assistant);
    }

    // Another round's answer never resumes the turn it follows. A
    // completed message keeps its id while its wrapper streams under a
    // NEW run id, but the same id also streams a genuine resume after a
    // dropped terminal ("resend" and app relaunch). Replacement is about
    // FRAME-local evidence: the frame must carry its own, different id
    // beside a visibly settled same-run message. Another device may
    // reselect the same stable on-disk round, including its historical
    // run id when the already-settled provenance sidecar is missing; only
    // the delta that would restart from offset zero is a new candidate.
    // A `resumed` turn reopens its own placeholder in either case: the
    // failure paths leave a localized placeholder on the SAME id whose
    // text sanitizes away, and a late success terminal must be able to
    // replace it outright rather than append (observed live as an empty
    // frame followed by a second, identical full-text frame).
    private static bool StartsNewRoundAfterFinal(
        ServerEvent frame, ChatMessage local, bool resumed)
    {
        // Only a settled, non-empty bubble can be left behind for a new one, and the frame must
        // carry a message id.
        if (local.IsStreaming || ChatNoise.Sanitized(local.Text).Length == 0 ||
            frame.MessageId is not { Length: > 0 } frameMessageId) return false;
        if (string.Equals(AssistantMessageIdentity.ServerKey(local), frameMessageId,
            StringComparison.Ordinal)) return false;
        if (resumed && ChatNoise.IsRunFailedPlaceholder(local.Text)) return false;
        // A frame with a positive offset continues existing text, so it never starts a new round.
        if (frame.Offset is > 0) return false;
        var incoming = ChatNoise.Sanitized(frame.Text ?? string.Empty);
        // Equal content under a different id is a transport rewrap of the
        // SAME answer, never a second one. Replacement here reset the
        // bubble just because its epoch id differed from the client's
        // (the turn's pre-start fallback versus the manager's real run
        // id), and the ring-replayed rewrap then cost one hydrate per
        // device open — halving the streaming tail's loaded fraction.
        return incoming.Length > 0 &&
            !ChatNoise.Sanitized(local.Text).StartsWith(incoming, StringComparison.Ordinal);
    }

    private static void AbsorbReplyLink(ChatMessage message, ServerEvent frame)
    {
        message.ReplyToMessageId ??= frame.ReplyToMessageId;
        message.IsBackgroundInjected |= frame.IsBackgroundInjected;
    }

    /// <summary>The fallback id derives from the run id; a later, distinct run
    /// that reuses the same derivation must not overwrite the earlier bubble
    /// (an abort can close its placeholder without adopting a server id).</summary>
    private static string NewAssistantId(string? runId, IReadOnlyList<ChatMessage> messages)
    {
        // For example, run "r7" gives "a-r7". If a row already holds that id, a random "a-" id is
        // used.
        var preferred = runId is null ? $"a-{Guid.NewGuid():D}" : "a-" + runId;
        return messages.Any(message => message.Id == preferred) ? $"a-{Guid.NewGuid():D}" : preferred;
    }

    private static int AssistantIndex(
        ServerEvent frame,
        IReadOnlyList<ChatMessage> messages)
    {
        // The search order is:
        if (frame.MessageId is { Length: > 0 } messageId)
        {
            // Replay may order conversation rows differently from the frame's
            // original completion. The canonical logical id is the stronger
            // identity; never let a neighbouring file's placeholder or run id
            // advertise the same message while assistant/local hydration
            // finishes its round trip.
            for (var index = messages.Count - 1; index >= 0; index--)
            {
                if (messages[index].Role == MessageRole.Assistant &&
                    AssistantMessageIdentity.ServerKey(messages[index]) == messageId)
                    return index;
            }
        }
        for (var index = messages.Count - 1; index >= 0; index--)
        {
            var message = messages[index];
            if (message.Role != MessageRole.Assistant ||
                (string.IsNullOrEmpty(frame.RunId)
                    ? !message.IsStreaming
                    : message.RunId != frame.RunId)) continue;
            // The single settling width judge, shared with the desktop
            // opener and every merge path below. A plain id-prefix split
            // leaned on producer exit order — swap it and the RUNNING bubble
            // adopted a revealed final whose seal starts at a later boundary,
            // which it then left streaming behind the envelope.
            if (AssistantMessageIdentity.Conflicts(message, new()
            {
                Id = "a-frame", ServerId = frame.MessageId, Role = MessageRole.Assistant,
                Text = string.Empty, RunId = frame.RunId,
                Timestamp = frame.MessageTimestamp ?? message.Timestamp
            })) continue;
            return index;
        }

        // An assistant bubble and its live deltas are not always recorded by
        // the same component. A completed run may already live in a reload-cache
        // bubble; a newly-attached connection for the same run must continue
        // that bubble, and the terminal frame must finalize it, rather than
        // duplicating its tokens as a new assistant message. This fallback is
        // only for legacy frames that omit a run id.
        for (var index = messages.Count - 1; index >= 0; index--)
        {
            var message = messages[index];
            if (messages[index].Role == MessageRole.Assistant && messages[index].IsStreaming &&
                string.IsNullOrEmpty(message.RunId) && string.IsNullOrEmpty(messages[index].Text))
            {
                // Persona and relay-summary runs only take a placeholder of their own kind.
                if ((frame.RunId?.StartsWith("persona-", StringComparison.Ordinal) ?? false) &&
                    !message.Id.StartsWith("persona-", StringComparison.Ordinal)) continue;
                if ((frame.RunId?.StartsWith("relay-summary-", StringComparison.Ordinal) ?? false) &&
                    message.Style != ChatMessageStyle.RelaySummary) continue;
                return index;
            }
        }

        // A second turn can start before the previous assistant final arrives.
        // A frame whose request or run names a known user turn continues the
        // currently visible run-less streaming bubble.
        if (UserIndexForRequest(frame.RequestId, messages) >= 0 ||
            !string.IsNullOrEmpty(frame.RunId) &&
            messages.Any(message => message.Role == MessageRole.User &&
                (message.RunId is { Length: > 0 } userRunId
                    ? userRunId == frame.RunId
                    : message.Id == frame.RunId || message.IdempotencyKey == frame.RunId)))
            for (var index = messages.Count - 1; index >= 0; index--)
                if (messages[index].Role == MessageRole.Assistant &&
                    messages[index].IsStreaming &&
                    string.IsNullOrEmpty(messages[index].RunId) &&
                    string.IsNullOrEmpty(messages[index].ServerId)) return index;
        return -1;
    }

    private static int AssistantIndex(string? runId, IReadOnlyList<ChatMessage> messages)
    {
        var list = messages as List<ChatMessage> ?? [.. messages];
        if (!string.IsNullOrEmpty(runId))
        {
            // This returns the newest assistant row with the run, else the newest run-less
            // streaming one. Without a run id, it returns the newest streaming assistant row.
            var exact = list.FindLastIndex(m => m.Role == MessageRole.Assistant && m.RunId == runId);
            return exact >= 0
                ? exact
                : list.FindLastIndex(m => m.Role == MessageRole.Assistant && m.IsStreaming && string.IsNullOrEmpty(m.RunId));
        }
        return list.FindLastIndex(m => m.Role == MessageRole.Assistant && m.IsStreaming);
    }
}
