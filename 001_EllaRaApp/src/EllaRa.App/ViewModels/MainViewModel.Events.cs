/*
 * Event handlers for `MainViewModel` that take callbacks from the session, connection, catalog,
 * bot-template and local-host services. Most hand their work to `OnUi` and then resync view state,
 * raise derived properties or re-raise the matching public event. The three collection-change
 * handlers raise property notifications directly, without `OnUi`. Several handlers share
 * pending-request fields, such as `_pendingGroupCreateRequest` and `_publishingCardId`, which they
 * clear once the matching reply arrives.
 */
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, Views.ISelectionToolbarHost
{
    private void OnGroupCreated(string requestId, ServerGroup group)
    {
        OnUi(() =>
        {
            // A null id never matches, and clearing the pending id means a second reply with the
            // same id is ignored, so only the group creation this view model asked for gets
            // selected.
            if (requestId is null || requestId != _pendingGroupCreateRequest) return;
            _pendingGroupCreateRequest = null;
            // The conversation list is rebuilt both before and after `SelectGroup`.
            SyncConversations();
            SelectGroup(group.Id);
            SyncConversations();
        });
    }

    private void OnGroupError(string? requestId, string message, string? code, string? detail)
    {
        // Any group error replaces `Warning` with the server message, whatever its request id.
        OnUi(() => { Warning = message; });
    }

    private void OnSessionExchangeChanged(ExchangeEntry entry) => OnUi(() =>
    {
        // The entry is recorded first, so the settle check and the collaboration-run check after
        // it see the updated exchange.
        _exchange.Record(entry);
        NoteRelaySettled(entry);
        NoteCollaborationRuns();
    });

    private void OnSessionRunObserved(RelayRunObservation observed) => OnUi(() =>
    {
        // The run is stamped with the local time. The relay entry is looked up only after
        // observing, and settling is noted only when an entry with that relay id exists.
        _exchange.ObserveRun(observed, DateTimeOffset.Now);
        NoteCollaborationRuns();
        if (_exchange.Entries.FirstOrDefault(entry => entry.Id == observed.RelayId) is { } entry) NoteRelaySettled(entry);
    });

    private void OnSessionProgressPatched(string agentId) => OnUi(() =>
    {
        // Ordinal comparison. When no agent is selected, the other side is null and never equals a
        // non-null id, so nothing is resynced.
        if (string.Equals(agentId, SelectedAgent?.Id, StringComparison.Ordinal))
            SyncProgress();
    });

    private void OnExchangeChanged() => OnUi(() =>
    {
        SyncExchange();
        SyncMessages();
        SyncConversations();
        RefreshComposer();
    });

    private void OnMessagesChanged(object? o, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Collection-change handler that recomputes the flags derived from the message list,
        // running directly on the calling thread.
        RaiseEmpty();
        Raise(nameof(IsSyncing));
        Raise(nameof(ShowsHistoryStale));
        RaiseStarter();
        Raise(nameof(ShowsJumpToLatest));
    }

    private void OnRowsChanged(object? o, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Raise(nameof(ShowsNoMatch));
        Raise(nameof(ShowsNameHitsSection));
        Raise(nameof(ShowsSidebarEmpty));
    }

    private void OnAgentsChanging(object? o, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RaiseNoAgents();
        RaiseStarter();
    }

    private void OnAgents() => OnUi(SyncAgents);

    private void OnUnread(string agentId) => OnUi(() =>
    {
        // `Stop` followed by `Start` restarts `_coalesce`, so each new unread notice pushes back
        // its pending run.
        CountFinishedReplies(agentId);
        _coalesce.Stop();
        _coalesce.Start();
    });

    private void OnDelivery(string agentId, string messageId) => OnUi(() =>
        RefillAfterRejection(agentId, messageId));

    private void OnToast(string text) => OnUi(() => ShowTransientNotice(text));

    private void OnAssignmentRejected(string agentId) => OnUi(() =>
        ShowTransientNotice("没有权限使用这个 Bot"));

    private void OnConnection(ConnectionPhase phase, string detail) => OnUi(() => ApplyPhase(phase, detail));

    private void OnControl(ServerEvent serverEvent) => OnUi(() => SyncControl(serverEvent));

    private void OnCatalog() => OnUi(() => CatalogChanged?.Invoke());

    private void OnCapabilityFailed(string op, string key, string message) => OnUi(() =>
        CapabilityFailed?.Invoke(op, key, message));

    private void OnCredentialsList(string requestId, string message)
    {
        OnUi(() =>
        {
            // Only a credential row still tracked under this request id is failed. Unknown ids are
            // dropped.
            if (_credentialRows.TryGetValue(requestId, out var row)) row.Fail(message);
        });
    }

    private void OnPublicEvent()
        => OnUi(() => { PublicCatalogChanged?.Invoke(); Raise(nameof(FooterLogoUrls)); Raise(nameof(IsPublicCatalogLoading)); });

    private void OnPublicSearchResult(string query, IReadOnlyList<PublicCapabilityItem> items, int total)
        => OnUi(() => PublicSearchResults?.Invoke(query, items, total));

    private void OnBotEvent()
        => OnUi(() => { BotTemplatesChanged?.Invoke(); Raise(nameof(TemplateMenuHint)); });

    private void OnBotImported(BotImportResult result)
        => OnUi(() => { NoteBotImported(result); BotImported?.Invoke(result); });

    private void OnBotError(string op, string message) => OnUi(() => BotFailed?.Invoke(op, message));

    private void OnBotErrorCode(string op, string code, string message) => OnUi(() =>
    {
        if (op == "publish")
        {
            // The card id is copied and the field cleared before the matching template row is
            // failed. Errors for other operations are only forwarded.
            var failedCard = _publishingCardId;
            if (failedCard is not null)
            {
                _publishingCardId = null;
                _botTemplateRows.Values.FirstOrDefault(r => r.CardId == failedCard)?.Fail(message);
            }
        }
        BotFailedWithCode?.Invoke(op, code, message);
    });

    private void OnBotDraftReady(BotTemplateDraft draft) => OnUi(() =>
    {
        if (draft.Assistant)
        {
            // The cached assistant draft for the card is stored with `Refine` turned off in a
            // record copy. Subscribers still receive the draft as it arrived.
            if (draft.CardId is { } cardId)
                _assistantDrafts[cardId] = draft.Refine ? draft with { Refine = false } : draft;
        }
        BotDraftReady?.Invoke(draft);
    });

    private void OnBotPublishResult(BotPublishResult result) => OnUi(() =>
    {
        // The template list is refreshed only when a publish was pending. The result event is
        // raised either way.
        if (_publishingCardId is not null)
        {
            _publishingCardId = null;
            RefreshBotTemplatesAsync();
        }
        BotPublished?.Invoke(result);
    });

    private void OnBotTemplateUnpublished(string id) => OnUi(() => BotTemplateDeleted?.Invoke(id));

    private void OnBotRoutinesResult(BotRoutinesResult result) => OnUi(() => BotRoutinesToggled?.Invoke(result));

    private void OnBotTemplateGet(BotTemplate template) => OnUi(() => BotTemplateFetched?.Invoke(template));

    private void OnSessionPresenceChanged(string a) => OnUi(() =>
    {
        // Caches a snapshot of the working agents for later reads, before the list and work-phase
        // properties are refreshed.
        _workingShown = _session.WorkingAgents();
        SyncConversations();
        Raise(nameof(SelectedAgentWorking));
        RaiseWorkPhase();
    });

    private void OnSessionActivityChanged(string id)
    {
        // Logs the activity kind, or "-" when the session has none, before the mood sync is
        // queued.
        DiagnosticLog.Write("bloub", "activity " + id + " kind=" + (_session.ActivityOf(id)?.Kind ?? "-"));
        OnUi(SyncBloubMoods);
    }

    private void OnSessionNeedsChanged(string rowId) => OnUi(() =>
    {
        // Unhiding runs before the list rebuild, so a row that now needs attention is included.
        AutoUnhideForNeeds(rowId);
        SyncConversations();
        RaiseWorkPhase();
    });

    private void OnSessionConversationPreferencesChanged(ServerEvent ev) => OnUi(() =>
    {
        // Sidebar, conversation and main-bot preferences are all applied from the same server
        // event, in this order.
        ApplySidebarPrefsV2(ev);
        ApplyServerPrefs(ev.ConversationPrefs);
        ApplyMainBotPrefs(ev);
    });

    private void OnProfilesChanged() => OnUi(SyncConversations);

    private void OnHiddenChanged() => OnUi(SyncHiddenBots);

    private void OnLocalStep(string agentId, LocalStep step) => OnUi(() => RecordStep(agentId, step));

    private void OnConversationOpenAcceptedReceived(string a) => OnUi(() =>
    {
        // Once the open is accepted, the starting flag, new-conversation command, composer and
        // messages are all refreshed.
        Raise(nameof(IsStartingNewConversation));
        NewConversationCommand.Refresh();
        RefreshComposer();
        SyncMessages();
    });

    private void OnConversationOpenFailureShown(string a) => OnUi(() =>
    {
        Warning = "新对话没能开始，请重试";
    });

    private void OnConversationOpenFailureDismissed(string a) => OnUi(() =>
    {
        // Clears the warning only while it still shows this exact failure text, so a different
        // warning that replaced it stays.
        if (Warning == "新对话没能开始，请重试")
            Warning = string.Empty;
    });

    private AgentSummary? Agent(string id)
        => Agents.FirstOrDefault(agent => agent.Id == id);

    /// <summary>
    /// Holds a quote-jump target: conversation key, row id, quote text and start time, fixed at
    /// construction. Only `Pages` can change afterwards.
    /// </summary>
    private sealed class QuoteJumpState
    {
        public QuoteJumpState(string conversationKey, string rowId, string quote, DateTime startedAt)
        {
            ConversationKey = conversationKey;
            RowId = rowId;
            Quote = quote;
            StartedAt = startedAt;
        }

        public string ConversationKey { get; }
        public string RowId { get; }
        public string Quote { get; }
        public DateTime StartedAt { get; }
        public int Pages { get; set; }
    }
}
