/*
 * Builds what a chat view shows for one agent's cross-agent exchanges, along two paths. The first
 * path (Displayed, Transcript, Preview) works directly on ExchangeEntry records. It sorts the
 * agent's messages by time, groups exchanges into runs that are split by intervening messages, and
 * splices one summary card per run into the list. The Grok* path projects each entry through
 * Projection and WireState, passes the projections to CollaborationTimeline, and maps the rows,
 * pages and receipts it returns back into ChatMessage, ChatRow and GrokReceipt values. Agent ids
 * are compared ordinally, entries are ordered by StartedAt then Id, and no state is kept between
 * calls.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public static class AgentExchangeTimeline
{
    /// <summary>
    /// Maximum number of characters Preview keeps from AgentExchange.Excerpt before it appends an
    /// ellipsis.
    /// </summary>
    private const int PreviewExcerpt = 60;
    public const string EmptyReplyNotice = "本轮已结束，未返回文字回复。";
    /// <summary>
    /// When RunId is empty, NoticeRun strips this suffix from a message Id to get the run key.
    /// </summary>
    private const string TerminalSuffix = ":terminal";

    /// The conversation as displayed: messages + exchange cards, chronological.
    public static List<ChatMessage> Displayed(IReadOnlyList<ChatMessage> baseMessages, string agentId, IReadOnlyList<ExchangeEntry> entries)
    {
        var ordered = ChatTranscript.Chronological(baseMessages);
        // With no agent or no entries, the ordered messages come back unchanged.
        if (string.IsNullOrEmpty(agentId) || entries.Count == 0) return ordered;
        // Ordering by Id after StartedAt fixes the order of ties, so run grouping, card ids and
        // splice positions stay the same from call to call.
        var relevant = entries.Where(entry => Involves(entry, agentId))
            .OrderBy(entry => entry.StartedAt).ThenBy(entry => entry.Id, StringComparer.Ordinal).ToList();
        if (relevant.Count == 0) return ordered;
        var output = new List<ChatMessage>(ordered.Count + relevant.Count);
        var cursor = 0;
        // Splicing by time keeps a round with no agent traffic byte-for-byte unchanged.
        foreach (var run in Runs(ordered, relevant))
        {
            // Copies every not-yet-emitted message stamped at or before the run's last UpdatedAt
            // ahead of the card. Example: messages at 10 and 30 and a run updated at 20 give
            // message 10, then the card, then message 30.
            for (; cursor < ordered.Count && ordered[cursor].Timestamp <= run[^1].UpdatedAt; cursor++)
                output.Add(ordered[cursor]);
            output.AddRange(Card(run, agentId));
        }
        // Messages newer than every run follow the last card.
        for (; cursor < ordered.Count; cursor++) output.Add(ordered[cursor]);
        return output;
    }

    /// Exchanges with no message landing between them belong to one conversation and share one card.
    private static List<List<ExchangeEntry>> Runs(IReadOnlyList<ChatMessage> ordered, IReadOnlyList<ExchangeEntry> relevant)
    {
        // The cursor moves forward only, so each message is checked once. Any message at or before
        // an entry's StartedAt that has not been passed yet closes the current run. Example:
        // entries starting at 5 and 8 share a run, but a message at 7 puts them in separate runs.
        var runs = new List<List<ExchangeEntry>>();
        var current = new List<ExchangeEntry>();
        var cursor = 0;
        foreach (var entry in relevant)
        {
            var humanMessageBetween = false;
            for (; cursor < ordered.Count && ordered[cursor].Timestamp <= entry.StartedAt; cursor++)
                humanMessageBetween = true;
            // The Count check stops messages that come before the first entry from adding an empty
            // run.
            if (humanMessageBetween && current.Count > 0) { runs.Add(current); current = new List<ExchangeEntry>(); }
            current.Add(entry);
        }
        if (current.Count > 0) runs.Add(current);
        return runs;
    }

    /// <summary>
    /// Collapses a run into a single RelayCard message stamped at the run's first StartedAt, with
    /// CoversUntil set to its latest UpdatedAt.
    /// </summary>
    private static List<ChatMessage> Card(IReadOnlyList<ExchangeEntry> run, string agentId)
    {
        var peers = Peers(run, agentId);
        var anchor = run[0].StartedAt;
        var legCount = run.Sum(MessageCount);
        // The card is pending if any entry is still waiting or timed out without confirmation.
        var waiting = run.Any(entry => entry.State == ExchangeState.Waiting || entry.UnconfirmedTimeout);
        // The card is flagged only when every entry failed outright. One replied, waiting or
        // unconfirmed entry keeps the error mark off.
        var unread = run.All(entry => entry.State == ExchangeState.Failed && !entry.UnconfirmedTimeout);
        var headline = Headline(run, agentId, peers);
        return [new ChatMessage
        {
            // The id depends only on the run's first entry.
            Id = "exchange-card-" + run[0].Id,
            Role = MessageRole.Assistant,
            Text = unread ? headline + " · 未完成" : headline,
            Timestamp = anchor,
            Style = ChatMessageStyle.RelayCard,
            IsError = unread,
            AgentLabel = peers.Count == 1 ? peers[0].Display : null,
            RelatedAgentId = peers.Count == 1 ? peers[0].Id : null,
            RelayPeers = peers,
            RelayPending = waiting,
            RelayLegCount = legCount,
            CoversUntil = run.Max(entry => entry.UpdatedAt)
        }];
    }

    /// <summary>
    /// Uses the sent or received wording only when every entry goes the same way and none has a
    /// reply. Otherwise it shows a message count. Example: two outgoing entries, one with a reply,
    /// count 1 + 2 = 3.
    /// </summary>
    public static string Headline(IReadOnlyList<ExchangeEntry> run, string agentId, IReadOnlyList<RelayPeer> peers)
    {
        var names = peers.Count == 1 ? peers[0].Display : $"{peers.Count} 个助手";
        if (run.All(entry => Outgoing(entry, agentId)) && run.All(entry => MessageCount(entry) == 1)) return "已发消息给 " + names;
        if (run.All(entry => !Outgoing(entry, agentId)) && run.All(entry => MessageCount(entry) == 1)) return "消息来自 " + names;
        return $"{run.Sum(MessageCount)} 条消息往来 {names}";
    }

    /// <summary>
    /// An entry counts as its ask, plus its reply when the reply has non-whitespace text.
    /// </summary>
    private static int MessageCount(ExchangeEntry entry) => entry.Reply.Trim().Length > 0 ? 2 : 1;

    /// Every hypothetical leg of the log as message data - the deterministic fixture the
    /// renderer cannot be: it needs no server, and which legs a `State` reaches is a pure
    /// function of the log, so the assertions run against the real transcript.
    public static List<ChatMessage> Transcript(IReadOnlyList<ExchangeEntry> entries, string agentId, string peerId)
    {
        // Each entry between the pair adds its ask, then whatever its state adds.
        var messages = new List<ChatMessage>();
        foreach (var entry in Between(entries, agentId, peerId))
        {
            messages.Add(new ChatMessage
            {
                Id = "exchange-" + entry.Id + "-ask",
                Role = MessageRole.Assistant,
                Text = entry.Text.Length > 0 ? entry.Text : "（没有正文）",
                Timestamp = entry.StartedAt,
                AgentLabel = entry.DisplayFrom,
                RelatedAgentId = entry.FromAgentId
            });
            // A state not listed here adds nothing beyond the ask.
            switch (entry.State)
            {
                case ExchangeState.Waiting:
                    messages.Add(new ChatMessage
                    {
                        Id = "exchange-" + entry.Id + "-waiting",
                        Role = MessageRole.Assistant,
                        Text = "正在工作",
                        Timestamp = entry.StartedAt.AddTicks(1),
                        Style = ChatMessageStyle.RelayWaiting,
                        AgentLabel = entry.DisplayTo,
                        RelatedAgentId = entry.ToAgentId,
                        RelayPeers = [new RelayPeer(entry.ToAgentId, entry.DisplayTo)]
                    });
                    break;
                case ExchangeState.Replied:
                    // A replied entry with a blank reply contributes only its ask.
                    if (entry.Reply.Trim().Length > 0)
                    {
                        messages.Add(new ChatMessage
                        {
                            Id = "exchange-" + entry.Id + "-reply",
                            Role = MessageRole.Assistant,
                            Text = entry.Reply,
                            Timestamp = entry.UpdatedAt,
                            AgentLabel = entry.DisplayTo,
                            RelatedAgentId = entry.ToAgentId
                        });
                        // The late note sits one tick after the reply so it sorts below it.
                        if (entry.Late)
                            messages.Add(new ChatMessage
                            {
                                Id = "exchange-" + entry.Id + "-late",
                                Role = MessageRole.System,
                                Text = AgentExchange.LateNote(entry),
                                Timestamp = entry.UpdatedAt.AddTicks(1)
                            });
                    }
                    break;
                case ExchangeState.Failed:
                    // An unconfirmed timeout names the target as still working. Any other failure
                    // shows Error, or a fallback when Error is empty.
                    messages.Add(new ChatMessage
                    {
                        Id = "exchange-" + entry.Id + "-failed",
                        Role = MessageRole.System,
                        Text = entry.UnconfirmedTimeout
                            ? "超过等待时间，" + entry.DisplayTo + " 仍在处理中"
                            : "未完成：" + (entry.Error.Length > 0 ? entry.Error : "协作没有完成"),
                        Timestamp = entry.UpdatedAt
                    });
                    break;
            }
        }
        return messages;
    }

    /// <summary>
    /// Matches the pair in either direction. Same rejects empty ids, so an empty agentId or peerId
    /// matches nothing.
    /// </summary>
    public static IReadOnlyList<ExchangeEntry> Between(IReadOnlyList<ExchangeEntry> entries, string agentId, string peerId) =>
        entries.Where(entry =>
            Same(entry.FromAgentId, agentId) && Same(entry.ToAgentId, peerId)
            || Same(entry.FromAgentId, peerId) && Same(entry.ToAgentId, agentId))
            .OrderBy(entry => entry.StartedAt).ThenBy(entry => entry.Id, StringComparer.Ordinal).ToList();

    /// The relationship's recent row shows the conversation, not the bind that created it:
    /// the latest cross-agent exchange involving this agent stands in for a baseline that
    /// predates it - but never one that is newer, or one already at least as new.
    public static ChatMessage Preview(ChatMessage? baseline, string agentId, IReadOnlyList<ExchangeEntry> entries)
    {
        // Without an agent or any entries, the baseline is returned as is, which may be null.
        if (string.IsNullOrEmpty(agentId) || entries.Count == 0) return baseline;
        ExchangeEntry? latest = null;
        foreach (var entry in entries)
            if (Involves(entry, agentId) && (latest is null || entry.UpdatedAt > latest.UpdatedAt)) latest = entry;
        // A baseline at least as new as the latest exchange wins.
        if (latest is null || baseline is not null && baseline.Timestamp >= latest.UpdatedAt) return baseline;
        var peer = Peer(latest, agentId);
        // Unlike MessageCount, this test does not trim, so a whitespace-only reply still counts as
        // delivered.
        var delivered = latest.State == ExchangeState.Replied && latest.Reply.Length > 0;
        // A delivered reply uses the sent wording even when the entry came in from the peer, and
        // the excerpt then shows the reply text.
        var prefix = Outgoing(latest, agentId) || delivered ? "已发消息给 " + peer.Display : "消息来自 " + peer.Display;
        var text = Excerpt(delivered ? latest.Reply : latest.Text);
        return new ChatMessage
        {
            Id = "exchange-preview-" + latest.Id,
            Role = MessageRole.Assistant,
            Text = text.Length > 0 ? prefix + "：" + text : prefix,
            Timestamp = latest.UpdatedAt,
            Style = ChatMessageStyle.RelayCard,
            AgentLabel = peer.Display,
            RelatedAgentId = peer.Id
        };
    }

    /// <summary>
    /// One peer per distinct id, in order of first appearance in the run.
    /// </summary>
    private static IReadOnlyList<RelayPeer> Peers(IReadOnlyList<ExchangeEntry> run, string agentId)
        => run.Select(entry => Peer(entry, agentId)).DistinctBy(peer => peer.Id).ToList();
    /// <summary>
    /// Returns the other party relative to agentId: the target when the agent sent the entry,
    /// otherwise the sender.
    /// </summary>
    private static RelayPeer Peer(ExchangeEntry entry, string agentId)
        => Outgoing(entry, agentId) ? new RelayPeer(entry.ToAgentId, entry.DisplayTo) : new RelayPeer(entry.FromAgentId, entry.DisplayFrom);
    private static bool Outgoing(ExchangeEntry entry, string agentId) => Same(entry.FromAgentId, agentId);
    private static bool Involves(ExchangeEntry entry, string agentId) =>
        Same(entry.FromAgentId, agentId) || Same(entry.ToAgentId, agentId);
    /// <summary>
    /// An empty or null left side never matches, so two empty ids do not count as the same agent.
    /// </summary>
    private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.Ordinal) && !string.IsNullOrEmpty(left);
    private static string Excerpt(string value)
    {
        var excerpt = AgentExchange.Excerpt(value);
        // Example: a 75-character excerpt becomes its first 60 characters plus an ellipsis.
        return excerpt.Length > PreviewExcerpt ? excerpt[..PreviewExcerpt] + "…" : excerpt;
    }
    public static CollaborationExchange Projection(ExchangeEntry entry) => new(
        entry.Id,
        entry.FromAgentId,
        entry.DisplayFrom,
        entry.ToAgentId,
        entry.DisplayTo,
        WireState(entry),
        entry.StartedAt.ToUnixTimeMilliseconds(),
        entry.FinishedAt?.ToUnixTimeMilliseconds() ?? (entry.State == ExchangeState.Replied ? entry.UpdatedAt.ToUnixTimeMilliseconds() : null),
        entry.Text,
        entry.Reply,
        entry.IncidentSummary,
        entry.Reason ?? entry.Error,
        entry.Detail,
        entry.LastActivityAt?.ToUnixTimeMilliseconds(),
        entry.State == ExchangeState.Failed && !entry.UnconfirmedTimeout && entry.Retry?.Resendable == true,
        entry.TurnId,
        entry.RetryOf,
        entry.MergedInto);

    /// <summary>
    /// The first matching arm wins. A waiting entry past its deadline with no wire state, or with
    /// "delivered", reports "observing" before any explicit wire state is used. Example: a Failed,
    /// TimedOut entry with no wire state and no unconfirmed timeout gives "timeout".
    /// </summary>
    public static string WireState(ExchangeEntry entry) => entry switch
    {
        { PastDeadline: true, State: ExchangeState.Waiting, WireState: null or "delivered" } => "observing",
        { WireState: { } wire } => wire,
        _ when entry.UnconfirmedTimeout => "observing",
        { State: ExchangeState.Replied } => "replied",
        { State: ExchangeState.Failed } => entry.TimedOut ? "timeout" : "failed",
        _ => "delivered"
    };

    /// <summary>
    /// Maps a chat message to the body shape CollaborationTimeline takes, with the time in Unix
    /// milliseconds.
    /// </summary>
    public static CollaborationBody Body(ChatMessage message) => new(
        message.Id,
        MessageRoles.Wire(message.Role),
        message.Timestamp.ToUnixTimeMilliseconds(),
        message.Text,
        message.RunId,
        message.RelayId,
        message.RelayLeg);

    /// v90 display corresponds to the Server stream: exhausted attempts become observing
    /// before timeout. The local transcript remains causal and keeps receipt/fact messages.
    public static List<ChatMessage> GrokDisplayed(
        IReadOnlyList<ChatMessage> baseMessages,
        string agentId,
        IReadOnlyList<ExchangeEntry> entries)
    {
        var messages = ChatTranscript.Chronological(baseMessages);
        // Unlike Displayed, an empty entry list still goes through Build.
        if (string.IsNullOrEmpty(agentId)) return messages;
        var exchanges = entries.OrderBy(e => e.StartedAt)
            .ThenBy(e => e.Id, StringComparer.Ordinal).Select(Projection).ToArray();
        var bodies = messages.Select(Body).ToArray();
        // Keeps the first message for each id, so duplicate ids do not throw while the dictionary
        // is built.
        var byId = messages.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
        return CollaborationTimeline.Build(agentId, bodies, exchanges,
            ChatTime.Now().ToUnixTimeMilliseconds()).Select(row =>
        {
            // Body rows are resolved by BodyId. The indexer throws on an id that did not come from
            // the bodies passed in.
            if (row.Divider is not { } divider) return byId[row.BodyId];
            // Peers and PeerNames are paired by index.
            var peers = divider.Peers.Select((id, index) => new RelayPeer(id, divider.PeerNames[index])).ToArray();
            return new ChatMessage
            {
                Id = divider.Id,
                Role = MessageRole.Assistant,
                Text = divider.Text,
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(divider.At),
                CoversUntil = DateTimeOffset.FromUnixTimeMilliseconds(divider.Until),
                Style = ChatMessageStyle.RelayCard,
                RelayPeers = peers,
                RelayPending = divider.Pending,
                RelayLegCount = divider.Count,
                RelatedAgentId = peers.Length == 1 ? peers[0].Id : null,
                AgentLabel = peers.Length == 1 ? peers[0].Display : null,
                Collaboration = divider
            };
        }).ToList();
    }

    /// <summary>
    /// Stricter than IsEmptyReplyNotice: it also requires Notice style, no error flag and a
    /// delivery state that is not a failed terminal one.
    /// </summary>
    public static bool IsQuietRoundNotice(ChatMessage message)
    {
        return IsEmptyReplyNotice(message)
            && message.Style == ChatMessageStyle.Notice
            && !message.IsError
            && !MessageDeliveryStates.IsFailedTerminal(message.DeliveryState);
    }

    public static bool IsEmptyReplyNotice(ChatMessage message)
    {
        // User messages and messages with no run key never count as the notice.
        if (message.Role == MessageRole.User || NoticeRun(message) is null) return false;
        // The comparison is an exact ordinal match after trimming.
        return message.Text.Trim() == EmptyReplyNotice;
    }

    private static string? NoticeRun(ChatMessage message)
    {
        if (message.RunId is { Length: > 0 } runId) return runId;
        // The length check rejects an Id that is only the suffix, which would give an empty key.
        // Example: "abc:terminal" gives "abc".
        return message.Id.EndsWith(TerminalSuffix, StringComparison.Ordinal) && message.Id.Length > TerminalSuffix.Length
            ? message.Id[..^TerminalSuffix.Length]
            : null;
    }

    /// <summary>
    /// Every entry is projected unfiltered and passed with the peer id and the current time in Unix
    /// milliseconds.
    /// </summary>
    public static CollaborationPage GrokPage(
        IReadOnlyList<ExchangeEntry> entries,
        string agentId,
        string peerId,
        CollaborationDivider divider)
        => CollaborationTimeline.ReadonlyPage(
            agentId, divider, entries.Select(Projection).ToArray(),
            ChatTime.Now().ToUnixTimeMilliseconds(), peerId, null, true);

    /// Renderer receipt summary. Client owns the body; Server owns normalized facts. Old bodies
    /// without facts keep their historical sentence and can never gain a local Resend button.
    public static IReadOnlyList<GrokReceipt> GrokReceipts(
        IReadOnlyList<ExchangeEntry> entries,
        string agentId,
        string peerId,
        CollaborationDivider divider)
    {
        var page = GrokPage(entries, agentId, peerId, divider).Receipts;
        if (page.Count == 0) return [];
        return page
            .Select((receipt, index) =>
            {
                // For each receipt, finds the local entry with the same normalized relay id. A
                // replied entry is preferred, then the most recent FinishedAt or StartedAt.
                var latest = entries.Where(e => CollaborationTimeline.NormalizeRelayId(e.Id) == receipt.RelayId)
                    .OrderByDescending(e => e.State == ExchangeState.Replied)
                    .ThenByDescending(e => e.FinishedAt ?? e.StartedAt)
                    .FirstOrDefault();
                var parts = SplitReceipt(receipt.Text);
                return new
                {
                    Receipt = new GrokReceipt(
                        receipt.RelayId,
                        latest?.Id ?? receipt.RelayId,
                        receipt.Text,
                        parts.Status,
                        parts.Fact,
                        receipt.Tone,
                        receipt.Detail,
                        receipt.Resend && CanResend(latest)),
                    PeerId = latest?.ToAgentId,
                    Last = latest?.StartedAt,
                    index
                };
            })
            .GroupBy(m => string.IsNullOrEmpty(m.PeerId) ? "relay:" + m.Receipt.RelayId : m.PeerId.ToLowerInvariant())
            .Select(group => group
                .OrderByDescending(m => m.Last ?? DateTimeOffset.MinValue)
                .ThenByDescending(m => m.index)
                .First())
            .OrderBy(m => m.index)
            .Select(m => m.Receipt)
            .ToArray();
    }

    /// <summary>
    /// All four conditions must hold. A replied entry is never resendable, whatever its wire state.
    /// </summary>
    public static bool CanResend(ExchangeEntry? entry)
        => entry is { ByAgent: true } && RelayStates.Failed(entry.WireState)
           && entry.Retry?.Resendable == true
           && entry.State != ExchangeState.Replied;

    /// <summary>
    /// An explicit Ok of false is a failure. A null Ok counts as one only when error text is
    /// present. The result is the trimmed error text or a fallback, and null means no failure.
    /// </summary>
    public static string? ResendFailure(ServerEvent serverEvent) =>
        serverEvent.Ok == false || serverEvent.Ok is null && !string.IsNullOrWhiteSpace(serverEvent.ErrorText)
            ? string.IsNullOrWhiteSpace(serverEvent.ErrorText) ? "重新发送没有成功" : serverEvent.ErrorText.Trim()
            : null;

    private static (string Status, string Fact) SplitReceipt(string text)
    {
        // Splits at the first " — ". Adding 3 skips the separator's three characters. Example: "A
        // — B" gives ("A", "B"), and text without the separator gives the whole text as the status
        // and an empty fact.
        var separator = text.IndexOf(" — ", StringComparison.Ordinal);
        return separator < 0
            ? (text, "")
            : (text[..separator], text[(separator + 3)..]);
    }

    public static List<ChatMessage> GrokTranscript(
        IReadOnlyList<ExchangeEntry> entries,
        string agentId,
        string peerId,
        CollaborationDivider divider)
    {
        // Indexes legs by id so items can borrow a leg's time. For duplicate ids, the first leg
        // wins.
        var legs = entries.Select(Projection).SelectMany(CollaborationTimeline.Legs)
            .GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());
        var result = new List<ChatMessage>();
        // Timestamps start from the divider's time and only move forward.
        var latest = DateTimeOffset.FromUnixTimeMilliseconds(divider.At);
        foreach (var item in GrokPage(entries, agentId, peerId, divider).Items)
        {
            // Time items produce no message. GrokRows depends on this to pair the remaining items
            // with messages in order.
            if (item.Type == "time") continue;
            // An item that matches a leg takes the leg's time. Any other item gets one tick after
            // the previous one, so display order is kept.
            latest = item.Id is { } itemId && legs.TryGetValue(itemId, out var leg)
                ? DateTimeOffset.FromUnixTimeMilliseconds(leg.At)
                : latest.AddTicks(1);
            result.Add(new ChatMessage
            {
                Id = item.Id ?? $"exchange-{divider.Id}-{item.RelayId}-{item.Type}-{result.Count}",
                Role = item.Type == "msg" ? MessageRole.Assistant : MessageRole.System,
                Text = item.Text,
                Timestamp = latest,
                AgentLabel = item.SenderName,
                RelatedAgentId = item.Sender,
                Quote = item.Quote,
                ExchangeShowsName = item.ShowName,
                ExchangeShowsAvatar = item.ShowAvatar
            });
        }
        return result;
    }

    public static List<ChatRow> GrokRows(
        IReadOnlyList<ExchangeEntry> entries,
        string agentId,
        string peerId,
        CollaborationDivider divider)
    {
        var page = GrokPage(entries, agentId, peerId, divider);
        // Each non-time item takes the next transcript message. This holds because GrokTranscript
        // emits exactly one message per non-time item, in page order.
        var messages = new Queue<ChatMessage>(GrokTranscript(entries, agentId, peerId, divider));
        var rows = new List<ChatRow>();
        // Row keys are scoped by agent, peer and divider.
        var key = $"xchg:{agentId}:{peerId}:{divider.Id}";
        foreach (var item in page.Items)
        {
            if (item.Type == "time") rows.Add(new ChatRow.Day(item.Text, $"{key}:time:{rows.Count}"));
            else
            {
                var message = messages.Dequeue();
                rows.Add(new ChatRow.Message(message, key + ":" + message.Id));
            }
        }
        return rows;
    }

    public static ChatMessage? GrokPreview(
        ChatMessage? baseline,
        string agentId,
        IReadOnlyList<ExchangeEntry> entries,
        IReadOnlyList<ChatMessage>? history = null)
    {
        if (string.IsNullOrEmpty(agentId)) return baseline;
        // History is limited to messages no newer than the baseline, plus the baseline itself.
        // OfType drops a null baseline and DistinctBy drops repeated ids.
        var preview = CollaborationTimeline.ListPreview(
            agentId, (history ?? []).Where(m => baseline is null || m.Timestamp <= baseline.Timestamp)
                .Append(baseline).OfType<ChatMessage>().DistinctBy(m => m.Id).Select(Body).ToArray(),
            entries.Select(Projection).ToArray());
        // With no icon, the result is the baseline when the preview has a time and null otherwise.
        // With an icon, a card is built from the preview text and time, and At is read as set.
        return preview.Icon is null
            ? preview.At is null ? null : baseline
            : new ChatMessage
            {
                Id = "collab-preview-" + agentId, Role = MessageRole.Assistant, Text = preview.Text,
                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(preview.At.Value),
                Style = ChatMessageStyle.RelayCard
            };
    }
}
