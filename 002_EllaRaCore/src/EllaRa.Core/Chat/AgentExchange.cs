namespace EllaRa.Core.Chat;

using EllaRa.Core.Protocol;

public static class AgentExchange
{
    /// <summary>
    /// Most entries Merge keeps, counted after sorting newest first.
    /// </summary>
    public const int Limit = 1000;
    public const int ExcerptLimit = 4000;
    // Longest discussion expected for one turn.
    public static readonly TimeSpan ResultDeadline = TimeSpan.FromMinutes(11);
    // A turn the peer is still running is talking on its own clock.
    public static readonly TimeSpan OverdueDeadline = TimeSpan.FromMinutes(20);
    // A persistent conversation may outlive the peer's connection by a day.
    public static readonly TimeSpan BackgroundDeadline = TimeSpan.FromHours(25);

    /// <summary>
    /// Background waits get a day and more; a turn with a live run gets the longer window; anything
    /// else gets the normal window.
    /// </summary>
    static TimeSpan Deadline(ExchangeEntry entry) =>
        !entry.BackgroundWait
            ? entry.RunInFlight ? OverdueDeadline : ResultDeadline
            : BackgroundDeadline;

    public static IReadOnlyList<ExchangeEntry> Expire(
        IReadOnlyList<ExchangeEntry> entries,
        DateTimeOffset now)
    {
        // Copy on first change only. When nothing expires, the same list instance comes back.
        List<ExchangeEntry>? updated = null;
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Entries with a wire state follow the server's state machine and never expire here.
            // At exactly the deadline the entry expires, matching the >= test in Working.
            if (entry.WireState is not null || entry.State != ExchangeState.Waiting || now - entry.StartedAt < Deadline(entry))
            {
                continue;
            }

            updated ??= entries.ToList();
            // A background wait that runs out is final: closed and raised as an incident under its
            // own id. An ordinary wait is failed but left open (ExecutionClosed false), so a later
            // reply can still turn it into Replied through ObserveRun or Merge.
            updated[index] = entry.BackgroundWait
                ? entry with
                {
                    State = ExchangeState.Failed,
                    Error = "对方超过 24 小时没有回复，已停止等待",
                    UpdatedAt = now, TimedOut = true,
                    ExecutionClosed = true, Incident = true, IncidentId = entry.Id,
                }
                : entry with
                {
                    State = ExchangeState.Failed,
                    Error = "超过等待时间，对方可能仍在处理；结果回来会自动更新",
                    UpdatedAt = now, TimedOut = true, Incident = false, IncidentId = string.Empty,
                };
        }
        return updated ?? entries;
    }

    // Group coordination posts to every member with the same request id, so
    // each member builds a private copy of the same dialogue. The member's
    // inbox remembers it; this machine must not show it once per member.
    public static bool IsGroupFanout(string? requestId) =>
        requestId is not null && requestId.StartsWith("grp-", StringComparison.Ordinal);

    public static ExchangeEntry? FromEvent(ServerEvent serverEvent, DateTimeOffset now)
    {
        var waiting = IsStillWaiting(serverEvent);
        // && binds tighter than ||, so this reads: a state frame, or a started/result/error frame
        // that carries a wire state, takes its state from RelayState alone; only frames without
        // one fall back to Type and Status. An unknown RelayState gives null, and the event is
        // dropped.
        var state = serverEvent.Type == "agent_relay_state"
            || serverEvent.Type is "agent_relay_started" or "agent_relay_result" or "agent_relay_error"
                && serverEvent.RelayState is not null
                ? serverEvent.RelayState switch
                {
                    "queued" or "delivered" => ExchangeState.Waiting,
                    "replied" => ExchangeState.Replied,
                    "failed" or "denied" or "timeout" or "busy_expired" => ExchangeState.Failed,
                    _ => (ExchangeState?)null,
                }
                : serverEvent.Type switch
                {
                    "agent_relay_started" => ExchangeState.Waiting,
                    "agent_relay_result" => waiting ? ExchangeState.Waiting
                        : string.Equals(serverEvent.Status, "ok", StringComparison.OrdinalIgnoreCase)
                            ? ExchangeState.Replied : ExchangeState.Failed,
                    "agent_relay_error" => waiting ? ExchangeState.Waiting : ExchangeState.Failed,
                    _ => null,
                };
        if (state is null) return null;
        // Checked after the state so that an unknown state is still rejected first. Fan-out copies
        // are never listed here.
        if (IsGroupFanout(serverEvent.RequestId)) return null;

        // RelayId takes precedence over RequestId. An event with neither, or with no agent on
        // either side, makes no entry.
        var id = serverEvent.RelayId ?? serverEvent.RequestId;
        if (string.IsNullOrEmpty(id)) return null;
        var from = serverEvent.RelayFromAgentId ?? string.Empty;
        var to = serverEvent.RelayToAgentId ?? string.Empty;
        if (from.Length == 0 && to.Length == 0) return null;

        // Zero or a missing timestamp falls back to now. A positive value is Unix milliseconds
        // shown in local time.
        var updated = serverEvent.RelayOccurredAt is > 0 and var ms
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
            : now;
        var incident = state == ExchangeState.Failed && IsIncident(serverEvent);
        var entry = new ExchangeEntry
        {
            Id = id,
            // A closed execution is not merely stale text. Keep the service's
            // reason, enough prior context, and resolution for a later newcomer.
            Incident = incident,
            IncidentId = incident ? serverEvent.IncidentId ?? serverEvent.RelayId ?? id : string.Empty,
            IncidentSummary = incident ? (serverEvent.IncidentSummary ?? string.Empty).Trim() : string.Empty,
            BackgroundWait = waiting,
            ExecutionClosed = serverEvent.RelayState is null
                ? IsExecutionClosed(serverEvent)
                : serverEvent.RelayState is "replied" or "failed" or "busy_expired" or "denied",
            EventSeq = serverEvent.EventSeq,
            FromAgentId = from,
            FromName = serverEvent.RelayFromName ?? string.Empty,
            ToAgentId = to,
            ToName = serverEvent.RelayToName ?? string.Empty,
            Text = Excerpt(serverEvent.RelayText),
            Reply = state == ExchangeState.Replied ? Excerpt(serverEvent.RelayReply) : string.Empty,
            Error = state == ExchangeState.Failed ? Excerpt(FailureText(serverEvent)) : string.Empty,
            State = state.Value,
            WireState = serverEvent.RelayState,
            Observing = serverEvent.RelayObserving && serverEvent.RelayState == "delivered",
            TurnId = serverEvent.RelayTurnId,
            Reason = serverEvent.RelayReason,
            Detail = serverEvent.RelayDetail,
            Retry = serverEvent.RelayRetry,
            RetryOf = serverEvent.RelayRetryOf,
            MergedInto = serverEvent.RelayMergedInto,
            TimedOut = serverEvent.RelayState == "timeout" || string.Equals(serverEvent.Status, "timeout", StringComparison.OrdinalIgnoreCase),
            Late = serverEvent.RelayLateResult,
            ByAgent = string.Equals(serverEvent.RelayOrigin, "agent", StringComparison.Ordinal),
            StartedAt = serverEvent.RelayCreatedMs is > 0 and var created
                ? DateTimeOffset.FromUnixTimeMilliseconds(created) : updated,
            FinishedAt = serverEvent.RelayFinishedMs is > 0 and var finished
                ? DateTimeOffset.FromUnixTimeMilliseconds(finished)
                : serverEvent.RelayState is "replied" or "failed" or "timeout" or "busy_expired" or "denied"
                    ? updated : null,
            LastActivityAt = updated, UpdatedAt = updated,
        };
        return entry;
    }

    // "timeout" is this machine's own estimate that time ran out. "waiting"
    // only means the receiver's process should be able to hold an unfinished
    // request briefly. Neither is delivery evidence; RelayObserving is.
    public static bool IsStillWaiting(ServerEvent serverEvent) =>
        serverEvent.Type is "agent_relay_error" or "agent_relay_result"
            ? serverEvent.ExecutionClosed is false
                || serverEvent.ExecutionClosed is null
                    && string.Equals(serverEvent.Status, "timeout", StringComparison.OrdinalIgnoreCase)
                    && serverEvent.Incident is false
            : false;

    /// <summary>
    /// The explicit flag wins. Without one, closed means neither still waiting nor reported as a
    /// timeout. So a timeout whose Incident flag is not false is neither waiting nor closed.
    /// </summary>
    public static bool IsExecutionClosed(ServerEvent serverEvent) =>
        serverEvent.Type is "agent_relay_error" or "agent_relay_result"
            ? serverEvent.ExecutionClosed == true
                || serverEvent.ExecutionClosed is null
                    && !IsStillWaiting(serverEvent)
                    && !string.Equals(serverEvent.Status, "timeout", StringComparison.OrdinalIgnoreCase)
            : false;

    /// <summary>
    /// An error frame with no relay id is shown as a warning by the composer instead.
    /// </summary>
    public static bool BelongsInComposerWarning(ServerEvent serverEvent) =>
        serverEvent.Type == "agent_relay_error" && string.IsNullOrEmpty(serverEvent.RelayId);

    /// <summary>
    /// The explicit Incident flag wins. Without one, an ok result is never an incident. Any other
    /// result or error is one only if it has a relay id and its status is not "timeout".
    /// </summary>
    public static bool IsIncident(ServerEvent serverEvent) =>
        serverEvent.Type is "agent_relay_error" or "agent_relay_result"
        && (serverEvent.Incident ?? (serverEvent.Type == "agent_relay_result"
            && string.Equals(serverEvent.Status, "ok", StringComparison.OrdinalIgnoreCase)
            ? false : !string.IsNullOrEmpty(serverEvent.RelayId)
            && !string.Equals(serverEvent.Status, "timeout", StringComparison.OrdinalIgnoreCase)));

    // A run is an observable processing activity. Its finish proves nothing
    // else; the business state comes only from the relay state machine.
    public static RelayRunObservation? ObservationOf(ServerEvent serverEvent)
    {
        const string marker = "relay-";
        var runId = serverEvent.RunId;
        // Run ids look like "relay-<id>", so "relay-abc" gives "abc". Summary runs and a bare
        // "relay-" are ignored.
        if (runId == null || !runId.StartsWith(marker, StringComparison.Ordinal)
            || runId.StartsWith("relay-summary-", StringComparison.Ordinal)) return null;
        var id = runId[marker.Length..];
        if (id.Length == 0) return null;
        return serverEvent.Type switch
        {
            "accepted" => new(id, RelayRunPhase.Started),
            "final" or "reply" or "assistant" or "message" => Excerpt(serverEvent.Text) is { Length: > 0 } text
                ? new(id, RelayRunPhase.Replied, text) : null,
            "error" or "aborted" => new(id, RelayRunPhase.Failed, Excerpt(serverEvent.ErrorText)),
            _ => null,
        };
    }

    public static IReadOnlyList<ExchangeEntry> ObserveRun(
        IReadOnlyList<ExchangeEntry> entries,
        RelayRunObservation observed,
        DateTimeOffset now)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Only the first entry with this id is touched.
            if (!string.Equals(entry.Id, observed.RelayId, StringComparison.Ordinal)) continue;
            if (entry.WireState is not null)
            {
                // Terminal server facts are immutable. A perfectly valid local run
                // reply does not replace a replied/failed relay state, and a late
                // old execution failure does not cancel a still-observing relay.
                if (observed.Phase != RelayRunPhase.Started || !RelayStates.Waiting(entry.WireState)) return entries;
                // Only a start, and only while the wire state is still waiting, may change the
                // entry. It records activity and the live run without touching the state.
                var observing = entries.ToList();
                observing[index] = entry with { LastActivityAt = now, RunInFlight = true };
                return observing;
            }
            var next = observed.Phase switch
            {
                RelayRunPhase.Started => entry.State == ExchangeState.Waiting && !entry.RunInFlight
                    ? entry with { RunInFlight = true } : null,
                RelayRunPhase.Replied => entry.State == ExchangeState.Waiting
                    || entry.State == ExchangeState.Failed && entry.TimedOut && !entry.ExecutionClosed
                    // A late textual reply after this client gave up locally
                    // fills the reply but reports the timeout as the fact.
                    ? entry with
                    {
                        State = ExchangeState.Replied,
                        Reply = observed.Text ?? string.Empty,
                        Error = string.Empty,
                        Late = entry.TimedOut && !entry.BackgroundWait,
                        RunInFlight = false,
                        BackgroundWait = false,
                        ExecutionClosed = true,
                        UpdatedAt = now,
                    } : null,
                RelayRunPhase.Failed => entry.State == ExchangeState.Waiting && entry.TimedOut
                    ? entry with
                    {
                        State = ExchangeState.Failed,
                        Error = string.IsNullOrEmpty(observed.Text) ? "对方那一轮没跑完就停了" : observed.Text,
                        RunInFlight = false,
                        BackgroundWait = false,
                        ExecutionClosed = true,
                        UpdatedAt = now,
                    }
                    : entry.RunInFlight
                        ? entry with { RunInFlight = false }
                        : null,
                _ => null,
            };
            if (next is null) return entries;
            var updated = entries.ToList();
            updated[index] = next;
            // UpdatedAt may have moved, so keep the list newest first.
            return updated.OrderByDescending(item => item.UpdatedAt).ToList();
        }
        return entries;
    }

    static ExchangeEntry MergeServerState(ExchangeEntry entry, ExchangeEntry incoming)
    {
        // Keep the stored entry when both sides have sequence numbers and the incoming one is not
        // newer (an equal number is a duplicate), or when the incoming frame has no number and is
        // older by UpdatedAt. An incoming number with no stored number is always taken.
        if (entry.EventSeq is { } known
            && incoming.EventSeq is { } current && current <= known
            || incoming.EventSeq is null && incoming.UpdatedAt < entry.UpdatedAt)
        {
            return entry;
        }

        var sameWire = entry.WireState == incoming.WireState;
        var repliedLocally = entry.State == ExchangeState.Replied;
        // A common failed error frame is another receipt view, not proof the
        // whole execution disappeared if a fresher dialogue/state overlaid it.
        var committedFailure = entry.ExecutionClosed || entry.State == ExchangeState.Failed && !entry.TimedOut;
        // Replies are authoritative; failures are only bounded waits. If both
        // arrive, a rejected result cannot make this entry disappear as though
        // it represented an inbound request that expired locally.
        if (repliedLocally && incoming.State != ExchangeState.Replied
            || committedFailure && !sameWire && !repliedLocally
            || entry.WireState == "timeout" && incoming.State == ExchangeState.Waiting)
        {
            return entry;
        }

        // The original start time is kept, and empty incoming fields never blank out known ones.
        // ExecutionClosed is recomputed from the wire state, so "timeout", "queued" and
        // "delivered" leave it open.
        var merged = incoming with
        {
            StartedAt = entry.StartedAt,
            FromAgentId = incoming.FromAgentId.Length > 0 ? incoming.FromAgentId : entry.FromAgentId,
            ToAgentId = incoming.ToAgentId.Length > 0 ? incoming.ToAgentId : entry.ToAgentId,
            FromName = incoming.FromName.Length > 0 ? incoming.FromName : entry.FromName,
            ToName = incoming.ToName.Length > 0 ? incoming.ToName : entry.ToName,
            Text = incoming.Text.Length > 0 ? incoming.Text : entry.Text,
            Reply = incoming.Reply.Length > 0 ? incoming.Reply : entry.Reply,
            ByAgent = incoming.ByAgent || entry.ByAgent,
            Retry = incoming.Retry ?? entry.Retry,
            RetryOf = incoming.RetryOf ?? entry.RetryOf,
            MergedInto = incoming.MergedInto ?? entry.MergedInto,
            TurnId = incoming.TurnId ?? entry.TurnId,
            Reason = incoming.Reason ?? entry.Reason,
            Detail = incoming.Detail ?? entry.Detail,
            FinishedAt = incoming.FinishedAt ?? entry.FinishedAt,
            RunInFlight = incoming.State == ExchangeState.Waiting && entry.RunInFlight,
            ExecutionClosed = incoming.WireState is "replied" or "failed" or "busy_expired" or "denied",
        };
        return merged;
    }

    static string FailureText(ServerEvent serverEvent)
    {
        // Whitespace-only error text falls back to the status text.
        if (!string.IsNullOrWhiteSpace(serverEvent.ErrorText)) return serverEvent.ErrorText;
        return serverEvent.Status switch
        {
            "timeout" => "对方 Agent 没有在时限内回应",
            "send_failed" => "消息没能投递到对方",
            _ => "协作没有完成",
        };
    }

    public static IReadOnlyList<ExchangeEntry> Merge(IReadOnlyList<ExchangeEntry> current, ExchangeEntry incoming)
    {
        var merged = new List<ExchangeEntry>(current.Count + 1);
        var matched = false;
        foreach (var entry in current)
        {
            // Only the first entry with this id is merged. Any later entry with the same id is
            // copied through unchanged.
            if (!matched && string.Equals(entry.Id, incoming.Id, StringComparison.Ordinal))
            {
                if (incoming.WireState is not null)
                {
                    merged.Add(MergeServerState(entry, incoming));
                    matched = true;
                    continue;
                }

                // A relayed message reaches the receiving agent twice as an
                // execution: an assistant turn often delivered, then again as a
                // directed prompt. Keep the enrichment and drop the copy that
                // carries nothing new, so one message is one entry.
                if (!entry.ExecutionClosed && entry.State != ExchangeState.Replied
                    && (entry.State != ExchangeState.Failed || entry.TimedOut)
                    && !(entry.EventSeq is { } known && incoming.EventSeq is { } seq && seq <= known)
                    && (incoming.EventSeq is not null || incoming.UpdatedAt >= entry.UpdatedAt))
                {
                    var next = incoming with
                    {
                        // An execution view is keyed by relay/request id, so its
                        // arrival refreshes the request instead of opening a new
                        // visit. The request keeps its original start, while the
                        // latest poll proves the linked execution is still live.
                        StartedAt = entry.StartedAt,
                        TurnId = incoming.TurnId ?? entry.TurnId,
                        MergedInto = incoming.MergedInto ?? entry.MergedInto,
                        Text = incoming.Text.Length > 0 ? incoming.Text : entry.Text,
                        FromName = incoming.FromName.Length > 0 ? incoming.FromName : entry.FromName,
                        ToName = incoming.ToName.Length > 0 ? incoming.ToName : entry.ToName,
                        // The bounded wait is this interface's fact, not the
                        // executor's. A late frame from that stale execution must
                        // not erase it and turn the waiter back into `working`.
                        TimedOut = incoming.TimedOut || entry.TimedOut,
                        BackgroundWait = incoming.BackgroundWait || entry.BackgroundWait && incoming.State == ExchangeState.Waiting,
                        Incident = incoming.Incident || entry.Incident && incoming.State == ExchangeState.Failed,
                        IncidentId = incoming.IncidentId.Length > 0 ? incoming.IncidentId
                            : incoming.State == ExchangeState.Failed ? entry.IncidentId : string.Empty,
                        IncidentSummary = incoming.IncidentSummary.Length > 0 ? incoming.IncidentSummary
                            : incoming.State == ExchangeState.Failed ? entry.IncidentSummary : string.Empty,
                        RunInFlight = incoming.State == ExchangeState.Waiting && entry.RunInFlight,
                    };
                    // A local watchdog says only that this client stopped
                    // observing its own waiter. A fresher non-dead relay/run
                    // state still keeps the discussion in motion and can yield
                    // the answer. A dead execution event remains failed.
                    if (incoming.State == ExchangeState.Failed && incoming.TimedOut
                        && !incoming.ExecutionClosed && entry.RunInFlight)
                    {
                        // These three overrides run in order, and a later one replaces an earlier
                        // one. A timeout from this client's own watchdog does not fail an entry
                        // whose run is known to be live; it stays waiting.
                        next = next with
                        {
                            State = ExchangeState.Waiting,
                            Error = string.Empty,
                            RunInFlight = true,
                        };
                    }
                    // A late timeout frame must not erase a reply that arrived
                    // afterwards - the agent's answer is the fact here.
                    if (incoming.State == ExchangeState.Failed && incoming.TimedOut
                        && entry.State == ExchangeState.Replied && entry.Late)
                    {
                        // The stored late reply is kept as it is, and everything the timeout frame
                        // carried is discarded.
                        next = entry;
                    }
                    // Another session's view of a still-pending background
                    // wait must not regress it to a plain waiting timer.
                    if (incoming.BackgroundWait && entry.State != ExchangeState.Waiting)
                    {
                        // This replaces the whole merge result with the stored entry and only
                        // marks it timed out.
                        next = entry with { TimedOut = true };
                    }
                    merged.Add(next);
                }
                else
                {
                    merged.Add(entry);
                }
                matched = true;
            }
            else
            {
                merged.Add(entry);
            }
        }
        // A new id goes in front. The stable sort below keeps it ahead of entries with the same
        // UpdatedAt.
        if (!matched) merged.Insert(0, incoming);

        var ordered = merged.OrderByDescending(entry => entry.UpdatedAt).ToList();
        // Past Limit the entries with the oldest UpdatedAt are dropped.
        return ordered.Count > Limit ? ordered.Take(Limit).ToList() : ordered;
    }

    public static bool Working(
        IReadOnlyList<ExchangeEntry> entries, string agentId, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(agentId)) return false;
        foreach (var entry in entries)
        {
            // A turn that is demonstrably still running is not treated as stalled.
            var deadline = entry.RunInFlight ? OverdueDeadline : ResultDeadline;
            // Background waits use the same windows here, so a background wait stops counting as
            // working after OverdueDeadline at most.
            if (entry.State != ExchangeState.Waiting || now - entry.StartedAt >= deadline) continue;
            if (string.Equals(entry.FromAgentId, agentId, StringComparison.Ordinal)
                || string.Equals(entry.ToAgentId, agentId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null or empty agent id gives back the same list, unfiltered.
    /// </summary>
    public static IReadOnlyList<ExchangeEntry> For(IReadOnlyList<ExchangeEntry> entries, string? agentId) =>
        string.IsNullOrEmpty(agentId)
            ? entries
            : entries.Where(entry =>
                    string.Equals(entry.FromAgentId, agentId, StringComparison.Ordinal)
                    || string.Equals(entry.ToAgentId, agentId, StringComparison.Ordinal))
                .ToList();

    public static string Headline(ExchangeEntry entry, string agentId)
    {
        // The recipient view is checked first, so an entry from an agent to itself reads as
        // received.
        var isRecipient = string.Equals(entry.ToAgentId, agentId, StringComparison.Ordinal);
        var isSender = string.Equals(entry.FromAgentId, agentId, StringComparison.Ordinal);
        if (!isRecipient && !isSender)
        {
            return entry.State switch
            {
                ExchangeState.Replied => $"{entry.DisplayFrom} → {entry.DisplayTo} · 已回复{LateTag(entry)}",
                ExchangeState.Failed when !entry.UnconfirmedTimeout => $"{entry.DisplayFrom} → {entry.DisplayTo} · 处理失败",
                _ => $"{entry.DisplayFrom} → {entry.DisplayTo} · {WaitingTag(entry)}",
            };
        }
        if (isRecipient)
        {
            return entry.State switch
            {
                ExchangeState.Replied => "我已回复 " + entry.DisplayFrom + LateTag(entry),
                ExchangeState.Failed when !entry.UnconfirmedTimeout => "处理失败 · 来自 " + entry.DisplayFrom,
                _ => entry.PastDeadline
                    ? entry.DisplayFrom + " 发来协作 · 超过时限，仍在处理"
                    : entry.DisplayFrom + " 发来协作",
            };
        }
        return entry.State switch
        {
            ExchangeState.Replied => entry.DisplayTo + " 已回复" + LateTag(entry),
            ExchangeState.Failed when !entry.UnconfirmedTimeout => "协作失败 · " + entry.DisplayTo,
            _ => entry.PastDeadline
                ? "已请 " + entry.DisplayTo + " 协作 · 超过时限，对方仍在处理"
                : "已请 " + entry.DisplayTo + " 协作",
        };
    }

    static string LateTag(ExchangeEntry entry) => entry.Late ? "（超时后送达）" : string.Empty;

    static string WaitingTag(ExchangeEntry entry) =>
        entry.PastDeadline ? "超过时限，仍在处理" : "等待回复";

    // A reply that lands after the waiting window: this machine gave up
    // locally while the peer kept working, and says so.
    public static string LateNote(ExchangeEntry entry) =>
        "这条回复在等待时限之后才到，" + entry.DisplayFrom + " 那边没有收到";

    public static string Detail(ExchangeEntry entry) =>
        entry.State switch
        {
            ExchangeState.Failed => entry.Error.Length > 0 ? entry.Error : "协作没有完成",
            _ => entry.Reply.Length > 0 ? entry.Reply : entry.Text.Length > 0 ? entry.Text : "（没有正文）",
        };

    // Flattens the text onto one line and caps its length.
    public static string Excerpt(string? value)
    {
        // Only "\r\n" is normalized, so a lone "\r" stays in the text.
        var cleaned = (value ?? string.Empty).Replace("\r\n", "\n").Trim();
        if (cleaned.Length == 0) return string.Empty;
        // Blank lines are dropped and each line is trimmed, so "a\r\n\r\n  b " becomes "a b".
        cleaned = string.Join(
            " ",
            cleaned.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim()));
        // The cut keeps ExcerptLimit characters and then adds the ellipsis, so the result is at
        // most 4001 characters long.
        return cleaned.Length > ExcerptLimit
            ? cleaned[..ExcerptLimit] + "…" : cleaned;
    }
}
