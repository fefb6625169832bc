/*
 * Keeps the view model's visible transcript, `Rows`, in step with session state. `SyncMessages`
 * chooses one source for the transcript: an agent-to-agent exchange, a group, an archived thread,
 * or the live conversation. It turns that source into `ChatRow` lists, and `ApplyRows` merges them
 * into the existing rows, inserting older rows at the top, updating kept rows in place and
 * creating the rest through `NewRow`. Exchange views also keep a receipt list whose resend flow is
 * tracked through `_resendInFlight` and `_receiptResend`. Credential and bot template card rows
 * are cached by message id so a card keeps its row object across re-renders, and a dispatcher
 * timer ticks credential cards while any of them is waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.App.Views;
using System.Threading.Tasks;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>
    /// Lists humans first, then agents. A human group contributes its human rows that have no state
    /// label; otherwise only the signed-in user is added. Humans get an empty Id and only the
    /// current user gets `UserPhoto`. Each member agent id follows, and if nothing was collected
    /// the group itself becomes the single entry.
    /// </summary>
    private List<(string Id, string LabelOrName, Uri? Avatar, string UserId, string? UserAvatar)> GroupFaceMembersOf(ConversationGroup group)
    {
        var server = _session.GroupById(group.Id);
        var values = new List<(string Id, string LabelOrName, Uri? Avatar, string UserId, string? UserAvatar)>();
        if (server is { IsHumanGroup: true })
        {
            foreach (var human in GroupHumanRows.Build(server, MyUserId, MyName).Where(item => item.StateLabel == null))
            {
                values.Add((string.Empty, human.Name, null, human.UserId, human.IsMe ? UserPhoto : null));
            }
        }
        else if (_session.Session?.User is { } me)
        {
            values.Add((string.Empty, me.DisplayName, null, me.Id, UserPhoto));
        }

        foreach (var id in group.MemberAgentIds)
        {
            var agent = Agents.FirstOrDefault(agent => agent.Id == id);
            if (agent != null)
            {
                values.Add((agent.Id, _profiles.VisibleName(agent), agent.AvatarUrl, agent.Id, null));
            }
            else
            {
                // An agent id not found in `Agents` falls back to the server's member name, then
                // to the raw id.
                values.Add((id, server?.MemberName(id) ?? id, null, id, null));
            }
        }
        if (values.Count == 0)
        {
            values.Add((group.Id, group.Name, null, group.Id, null));
        }
        return values;
    }

    /// <summary>
    /// The sources are checked in a fixed order: an exchange peer with a selected agent, then a
    /// group when `SyncGroupMessages` reports it handled the sync, then an archived thread, then
    /// the live conversation. Each branch resets the render keys of the other views so switching
    /// back forces a rebuild.
    /// </summary>
    private void SyncMessages()
    {
        if (_exchangePeerId is { } peerId && SelectedAgent is { } agent)
        {
            SyncExchangeTranscript(agent.Id, peerId);
            return;
        }

        // Clearing the exchange key makes the next exchange sync rebuild even if its entries did
        // not change.
        _renderedExchangeKey = null;
        if (_selectedGroupId is { } groupId && SyncGroupMessages(groupId))
        {
            return;
        }
        if (_viewingArchiveId is { } id)
        {
            // An archived thread is rendered once per id; later syncs for the same id do nothing.
            if (_renderedArchiveId == id)
            {
                return;
            }
            var thread = _archive.Thread(id);
            // An unknown thread id renders an empty transcript. Archive rows are rebuilt
            // wholesale, with no alignment, unread divider or new-message tracking.
            var frozen = thread == null ? new List<ChatRow>() : ChatTranscript.Rows(thread.Messages, $"arch:{id}", false);
            _renderedArchiveId = id;
            Rows.Clear();
            foreach (var r in frozen)
            {
                Rows.Add(NewRow(r));
            }
            IsStreaming = false;
            RaiseEmpty();
            Raise(nameof(ShowsJumpToLatest));
            return;
        }
        _renderedArchiveId = null;
        _renderedGroupKey = null;

        // Only the session's visible window of messages is rendered and scanned below.
        var all = ChatReducer.VisibleWindow(_session.Messages, _session.VisibleMessageLimit);
        if (_session.Supports("agent_exchange_history_v1"))
        {
            // Relay ids are normalized on both sides, so the two forms of the same relay match as
            // one id.
            var known = _exchange.Entries
                .Select(entry => CollaborationTimeline.NormalizeRelayId(entry.Id))
                .ToHashSet(StringComparer.Ordinal);
            // The request is fire-and-forget. It asks only for relay ids referenced by messages
            // that have no local exchange entry yet.
            _ = _session.RequestMissingExchangesAsync(all
                .Where(message => message.RelayId != null)
                .Select(message => message.RelayId!)
                .Where(relayId => !known.Contains(CollaborationTimeline.NormalizeRelayId(relayId))));
        }
        // The `relay_rows_v1` capability selects the grouped display; without it the plain
        // exchange display is used.
        var grok = _session.Supports("relay_rows_v1")
            ? AgentExchangeTimeline.GrokDisplayed(all, _session.CurrentAgentId, _exchange.Entries)
            : AgentExchangeTimeline.Displayed(all, _session.CurrentAgentId, _exchange.Entries);
        // Rows are built from the timeline first, the unread divider is inserted into them, and a
        // pending row is added while a new conversation is being started.
        var incoming = ChatTranscript.WithPendingNewConversation(WithUnreadDivider(
            ChatTranscript.Rows(grok, _session.CurrentAgentId, true)),
            IsStartingNewConversation);
        // Queued ids and the streaming flag come from the whole window, not only from the rendered
        // rows.
        ApplyRows(incoming, ChatTranscript.QueuedUserIds(all), all.Any(m => m.IsStreaming));

        FlushUnreadScroll();
    }

    /// <summary>
    /// Only message rows are observed under the given scope. The added count grows
    /// `UnseenWhileScrolledAway` only while the view is not at the bottom.
    /// </summary>
    private void TrackNewMessages(string scope, IEnumerable<ChatRow> rows)
    {
        var added = _newMessages.Observe(scope, rows.OfType<ChatRow.Message>().Select(row => row.Value));
        if (!_isAtBottom)
        {
            UnseenWhileScrolledAway += added;
        }
    }

    private void ApplyRows(List<ChatRow> incoming, HashSet<string> queued, bool streaming)
    {
        UpdateReadTarget(incoming);
        TrackNewMessages(_viewingKey ?? $"live:{_session.CurrentAgentId}", incoming);
        var shifted = false;
        // This detects older rows loaded above the current top. For example, with 5 current rows
        // whose first id is "a" and 8 incoming rows with "a" at index 3, the loop checks indexes 1
        // to 3 and finds anchor 3. The first three incoming rows are inserted at the top and
        // `OlderLoaded` receives 3. The search starts at 1 because an anchor at 0 means nothing
        // was prepended.
        if (Rows.Count > 0 && incoming.Count > Rows.Count)
        {
            var anchor = -1;
            for (var i = 1; i < incoming.Count && i <= incoming.Count - Rows.Count; i++)
            {
                if (incoming[i].Id == Rows[0].Id)
                {
                    anchor = i;
                    break;
                }
            }
            if (anchor > 0)
            {
                for (var i = 0; i < anchor; i++)
                {
                    Rows.Insert(i, NewRow(incoming[i]));
                }
                RaiseEmpty();
                OlderLoaded?.Invoke(anchor);
                ContinueQuoteJump();
            }
        }
        // The first callback updates a kept row from its incoming counterpart and reports whether
        // it changed; the second builds a row for an incoming entry with no counterpart.
        shifted |= TranscriptAlign.Apply(Rows, incoming,
            (row, next) =>
            {
                if (row is MessageItem item && next is ChatRow.Message m)
                {
                    var changed = item.Absorb(m.Value);
                    item.IsQueued = queued.Contains(m.Value.Id);
                    // A per-message exchange setting wins; otherwise the sender name shows only
                    // when the message does not continue the previous sender.
                    item.ShowsSenderName = m.Value.ExchangeShowsName ?? !m.ContinuesSender;
                    return changed;
                }
                if (row is CapabilityCardRow card && next is ChatRow.Credential credential)
                {
                    // 同一个 requestId 应用相同的行（视图被保留）。
                    return card.Absorb(credential.Value);
                }
                if (row is BotTemplateCardRow template && next is ChatRow.BotTemplateShare share)
                {
                    return template.Absorb(share.Value);
                }
                // Day, unread and pending rows have nothing to absorb and report no change.
                return false;
            },
            next =>
            {
                var created = NewRow(next);
                if (created is MessageItem item && next is ChatRow.Message m)
                {
                    item.IsQueued = queued.Contains(m.Value.Id);
                }
                return created;
            });
        IsStreaming = streaming;
        QueuedCount = queued.Count;
        // Steps and reply links are rebuilt on every apply, so they always reflect the merged row
        // set.
        AttachSteps();
        LinkReplies();
        // The row notifications and the scroll request only happen when alignment reported a
        // change.
        if (shifted)
        {
            RaiseEmpty();
            Raise(nameof(ShowsJumpToLatest));
            ScrollRequested?.Invoke(false);
        }
        ResolvePendingReveal();
    }

    // 重建每一行回复目标
    private void LinkReplies()
    {
        // `landings` is read with the same index as `items`, so `ReplyBackLinks.Select` is
        // expected to return one entry per message item, in order.
        var items = Rows.OfType<MessageItem>().ToArray();
        var landings = ReplyBackLinks.Select(items.Select(item => item.Source).ToArray());
        for (var index = 0; index < items.Length; index++)
        {
            items[index].ReplyTo = landings[index];
        }
    }

    private void SyncExchangeTranscript(string agentId, string peerId)
    {
        var entries = AgentExchangeTimeline.Between(_exchange.Entries, agentId, peerId);
        // When a divider is active, it is replaced by the collaboration with the same Id from the
        // current displayed messages. That keeps the page built from fresh data; if none matches,
        // the old divider is kept.
        var gestureAnchor = _exchangeDivider;
        if (gestureAnchor is not null)
        {
            _exchangeDivider = AgentExchangeTimeline.GrokDisplayed(_session.Messages, agentId, _exchange.Entries)
                .Select(m => m.Collaboration).FirstOrDefault(d => d?.Id == gestureAnchor.Id) ?? gestureAnchor;
        }
        // Receipts are synced before the key check, so receipt changes show up even when the
        // transcript itself is unchanged.
        SyncExchangeReceipts(agentId, peerId);
        // The key serializes the pair's page or entries to JSON, for example "a1>p2#[...]".
        // Identical content skips re-rendering, and any content change rebuilds.
        var appliedKey = _exchangeDivider is { } gesture
            ? $"{agentId}>{peerId}#{JsonSerializer.Serialize(AgentExchangeTimeline.GrokPage(_exchange.Entries, agentId, peerId, gesture))}"
            : $"{agentId}>{peerId}#{JsonSerializer.Serialize(entries)}";
        if (string.Equals(_renderedExchangeKey, appliedKey, StringComparison.Ordinal))
        {
            return;
        }
        _renderedExchangeKey = appliedKey;
        _renderedArchiveId = null;
        _renderedGroupKey = null;
        var grok = _exchangeDivider is { } divider
            ? AgentExchangeTimeline.GrokRows(_exchange.Entries, agentId, peerId, divider)
            : ChatTranscript.Rows(
                AgentExchangeTimeline.Transcript(_exchange.Entries, agentId, peerId), $"xchg:{agentId}:{peerId}", true);
        // Exchange rows are never queued or streaming, so an empty queue set and false are passed.
        ApplyRows(grok, new HashSet<string>(), false);
    }
    public bool HasExchangeReceipts => ExchangeReceipts.Count > 0;
    /// <summary>
    /// Without a divider there are no receipts. An unchanged receipt sequence skips the rebuild
    /// unless `force` is set, which callers use when only resend text or detail state changed.
    /// </summary>
    private void SyncExchangeReceipts(string agentId, string peerId, bool force = false) {
        var next = _exchangeDivider is { } divider
            ? AgentExchangeTimeline.GrokReceipts(_exchange.Entries, agentId, peerId, divider)
            : Array.Empty<GrokReceipt>();
        if (!force && next.SequenceEqual(_renderedReceipts)) {
            return;
        }
        _renderedReceipts = next;
        ExchangeReceipts.Clear();
        foreach (var receipt in next) {
            // A "sending" marker is dropped once the receipt can no longer be resent and no resend
            // for that relay is in flight. Failure texts are kept.
            if (!receipt.CanResend && _receiptResend.TryGetValue(receipt.RelayId, out var sending)
                    && sending == "\u0001sending" && _resendInFlight != receipt.RelayId) {
                _receiptResend.Remove(receipt.RelayId);
            }
            // Resend text and detail state are looked up by relay id, so they carry across
            // rebuilds.
            ExchangeReceipts.Add(new ExchangeReceiptItem(receipt, _receiptResend.GetValueOrDefault(receipt.RelayId),
                ResendReceipt, _openReceiptDetails.Contains(receipt.RelayId),
                ToggleReceiptDetail));
        }
        Raise(nameof(HasExchangeReceipts));
    }
    /// <summary>
    /// All receipt state is reset. The notification is raised only if the list actually had items.
    /// </summary>
    private void ClearExchangeReceipts() {
        _renderedReceipts = Array.Empty<GrokReceipt>();
        _receiptResend.Clear();
        _openReceiptDetails.Clear();
        _resendInFlight = null;
        if (ExchangeReceipts.Count == 0) {
            return;
        }
        ExchangeReceipts.Clear();
        Raise(nameof(HasExchangeReceipts));
    }
    private void RefreshExchangeReceipts() {
        if (SelectedAgent?.Id is { } agentId && _exchangePeerId is { } peerId) {
            SyncExchangeReceipts(agentId, peerId, force: true);
        }
    }
    /// <summary>
    /// The item's current detail state is recorded by relay id so `SyncExchangeReceipts` can
    /// restore it when rebuilding items.
    /// </summary>
    private void ToggleReceiptDetail(ExchangeReceiptItem item) {
        if (item.IsDetailOpen) {
            _openReceiptDetails.Add(item.RelayId);
        } else {
            _openReceiptDetails.Remove(item.RelayId);
        }
    }
    /// <summary>
    /// Only one resend runs at a time. The item shows "sending" before the await. On acceptance the
    /// in-flight state stays until `OnResendReply` clears it. A rejection or exception clears it at
    /// once and shows a message chosen by connection state.
    /// </summary>
    private async void ResendReceipt(ExchangeReceiptItem item) {
        if (!item.ShowsResend || _resendInFlight != null) {
            return;
        }
        var entry = _exchange.Entries.FirstOrDefault(e => string.Equals(e.Id, item.Receipt.EntryId, StringComparison.Ordinal));
        if (entry == null) {
            return;
        }
        _resendInFlight = item.RelayId;
        _receiptResend[item.RelayId] = "\u0001sending";
        RefreshExchangeReceipts();
        bool accepted;
        try {
            accepted = await _session.ResendExchangeAsync(entry);
        } catch (Exception) {
            accepted = false;
        }
        if (!accepted) {
            _resendInFlight = null;
            _receiptResend[item.RelayId] = IsConnected ? "这条现在不能重新发送" : "没连上，连上后再试";
            RefreshExchangeReceipts();
        }
    }
    /// <summary>
    /// The reply is applied to whichever relay is in flight: a failure text replaces the marker,
    /// and success removes it.
    /// </summary>
    private void OnResendReply(ServerEvent serverEvent) {
        if (_resendInFlight is not { } relayId) {
            return;
        }
        _resendInFlight = null;
        var failure = AgentExchangeTimeline.ResendFailure(serverEvent);
        if (failure is not null) {
            _receiptResend[relayId] = failure;
        } else {
            _receiptResend.Remove(relayId);
        }
        RefreshExchangeReceipts();
    }

    /// <summary>
    /// Credential and template rows go through their caches so a card keeps its row object; an
    /// unknown row type throws.
    /// </summary>
    private TranscriptRow NewRow(ChatRow row) => row switch
    {
        ChatRow.Day d => new DayRow(d),
        ChatRow.Unread u => new UnreadRow(u),
        ChatRow.Message m => new MessageItem(m, Quote, RetrySend, FaceOf, OpenExchange, _hooks, OpenExchange),
        ChatRow.Pending p => new PendingRow(p),
        ChatRow.Credential c => CredentialRowFor(c.Value, c.RowId),
        ChatRow.BotTemplateShare share => BotTemplateRowFor(share.Value, share.RowId),
        _ => throw new InvalidOperationException($"未知的会话行类型 {row.GetType().Name}"),
    };

    public event Action<BotTemplateShareCard, BotTemplateDraft?>? BotCardConfirmRequested;
    public event Action<BotTemplateCardRow>? BotCardDetailsRequested;
    public bool SupportsBotTemplatePreview => _session.SupportsBotTemplatePreview;
    /// <summary>
    /// `_publishingCardId` is kept after an accepted publish and cleared when rejected.
    /// </summary>
    private async Task<bool> PublishTemplateCardAsync(BotTemplateShareCard card)
    {
        _publishingCardId = card.Id;
        var accepted = await _session.PublishBotTemplateFromCardAsync(card.Id);
        if (!accepted) _publishingCardId = null;
        return accepted;
    }
    public Func<string, bool>? CopyTemplateLink { get; set; }

    /// <summary>
    /// A cached row is reused and updated only when both the message id and the row id match.
    /// Otherwise a new row with fresh hooks replaces the cache entry.
    /// </summary>
    private BotTemplateCardRow BotTemplateRowFor(ChatMessage message, string rowId)
    {
        if (_botTemplateRows.TryGetValue(message.Id, out var row) && row.Id == rowId)
        {
            row.Absorb(message);
            return row;
        }
        var hooks = new BotTemplateCardHooks(
            card =>
            {
                // When no assistant draft exists for the card, the request carries a null draft.
                _assistantDrafts.TryGetValue(card.Id, out var draft);
                BotCardConfirmRequested?.Invoke(card, draft);
            },
            url => CopyTemplateLink?.Invoke(url) ?? false,
            card => _session.RequestBotTemplateDraftByAssistantAsync(card.AgentId, card.TemplateId),
            card => card.TemplateId is { } templateId
                ? _session.DeleteBotTemplateAsync(templateId, card.AgentId, card.Id)
                : Task.FromResult(false),
            PublishTemplateCardAsync, row => BotCardDetailsRequested?.Invoke(row),
            id => Agents.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase))?.AvatarUrl
        );
        var created = new BotTemplateCardRow(message, hooks, rowId);
        _botTemplateRows[message.Id] = created;
        return created;
    }

    public bool SupportsBotTemplateAssistantDraft => _session.SupportsBotTemplateAssistantDraft;
    public bool ShowsTemplateMenu => IsAgentConversation && SelectedAgent?.CanShareAsTemplate == true && _session.SupportsBotTemplateShare;
    public string TemplateMenuHint => SharedTemplateOf(SelectedAgent?.Id) == null ? "创建模板：把这只 Bot 分享给其他人" : "模板操作：查看 / 更新 / 删除分享";
    /// <summary>
    /// Only the user's own templates count, matched on source agent id ignoring case; a null or
    /// empty id yields null.
    /// </summary>
    public BotTemplate? SharedTemplateOf(string? agentId) => string.IsNullOrEmpty(agentId) ? null : BotTemplates.FirstOrDefault(t => t.Mine && string.Equals(t.SourceAgentId, agentId, StringComparison.OrdinalIgnoreCase));
    public Task<bool> RequestBotTemplateDraftByAssistantAsync(string agentId, string? templateId = null) => _session.RequestBotTemplateDraftByAssistantAsync(agentId, templateId);
    public Task<bool> PublishBotTemplateAsync(string name, string summary, string category, string visibility, System.Text.Json.Nodes.JsonObject recipe, string sourceAgentId, string? templateId, string? cardId) => _session.PublishBotTemplateAsync(name, summary, category, visibility, recipe, sourceAgentId, templateId, cardId);
    public Task<bool> DeleteBotTemplateAsync(string templateId, string agentId, string? cardId = null) => _session.DeleteBotTemplateAsync(templateId, agentId, cardId);

    /// <summary>
    /// Reuse follows the same message id plus row id rule as template cards. A replaced cached row
    /// is detached before being overwritten, and every newly created card (re)starts the ticker.
    /// </summary>
    private CapabilityCardRow CredentialRowFor(ChatMessage message, string rowId)
    {
        if (_credentialRows.TryGetValue(message.Id, out var row) && row.Id == rowId)
        {
            row.Absorb(message);
            return row;
        }
        var hooks = new CapabilityCardHooks(
            url => OpenBrowser(url),
            requestId => _session.OpenedCredentialAsync(requestId),
            (requestId, values) => _session.SubmitCredentialAsync(requestId, values),
            requestId => _ = _session.CancelCredentialAsync(requestId)
	        );
        var created = new CapabilityCardRow(message, hooks, rowId);
        if (_credentialRows.TryGetValue(message.Id, out var replaced))
        {
            replaced.Detach();
        }
        _credentialRows[message.Id] = created;
        EnsureCredentialTick();
        return created;
    }
    /// <summary>
    /// One timer is created lazily on the view model's dispatcher and ticks every 3 seconds at
    /// background priority. Each tick passes the current UTC ticks to every cached card and stops
    /// the timer once no card is waiting; `Start` runs on every call.
    /// </summary>
    private void EnsureCredentialTick()
    {
        if (_credentialTick == null)
        {
            _credentialTick = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            _credentialTick.Tick += (_, _) =>
            {
                var now = DateTime.UtcNow.Ticks;
                foreach (var card in _credentialRows.Values)
                {
                    card.Tick(now);
                }
                if (!_credentialRows.Values.Any(card => card.IsWaiting))
                {
                    _credentialTick.Stop();
                }
            };
        }
        _credentialTick.Start();
    }
    /// <summary>
    /// A preview row gets no-op hooks and a row id from the current agent. It is stored in the
    /// cache, so `NewRow` reuses it for the same message and row id.
    /// </summary>
    public CapabilityCardRow AssumeCapabilityCardForPreview(ChatMessage message, CapabilityCardPhase phase = CapabilityCardPhase.Idle)
    {
        var row = new CapabilityCardRow(message, CapabilityCardHooks.None, ChatTranscript.RowId(_session.CurrentAgentId, message));
        row.AssumePhaseForPreview(phase);
        _credentialRows[message.Id] = row;
        return row;
    }
    /// <summary>
    /// Like the credential preview, the row is cached under the message id so a matching `NewRow`
    /// reuses it.
    /// </summary>
    public BotTemplateCardRow AssumeBotTemplateCardForPreview(ChatMessage message)
    {
        var row = new BotTemplateCardRow(message, BotTemplateCardHooks.None, ChatTranscript.RowId(_session.CurrentAgentId, message));
        _botTemplateRows[message.Id] = row;
        return row;
    }
    public RelayCommand OpenGroupSettingsCommand { get; }
}
