using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.Core.Chat;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;

namespace EllaRa.App.ViewModels;

/// <summary>
/// The main window's presentation state, kept between the gateway session and the WPF bindings. It reads the
/// agent list and connection state from <see cref="ClawSession"/>, and owns what is purely about the UI:
/// which agent or group is selected, the search results, and the jump-to-message state.
///
/// <para>INotifyPropertyChanged-only and WPF-bindable: collections are <see cref="ObservableCollection{T}"/>
/// rebuilt in place.</para></summary>
public sealed partial class MainViewModel : Observable, EllaRa.App.Views.ISelectionToolbarHost
{
    /// <summary>Recompute <see cref="TranscriptSearchHits"/> for the open conversation's search box.
    /// An empty / whitespace query yields no rows.</summary>
    private void RefreshTranscriptHits()
    {
        // A closed panel only clears its rows. The prompt and empty-state flags are not re-raised
        // here.
        if (!IsTranscriptSearchOpen)
        {
            if (TranscriptSearchHits.Count > 0) TranscriptSearchHits.Clear();
            return;
        }
        string query = TranscriptSearchTrimmed;
        List<ChatSearchHit> hits = new();
        if (query.Length > 0)
        {
            // Only message rows are searched. Other row kinds in Rows are skipped.
            List<ChatRow> rows = Rows.OfType<MessageItem>().Select(
                item => (ChatRow)new ChatRow.Message(item.Source, item.Id)).ToList();
            ConversationGroup? group = SelectedGroup;
            // An open group takes precedence over the selected agent. With neither selected, the
            // hit list stays empty.
            if (group is not null)
            {
                string conversationId = GroupChat.RowId(group.Id);
                hits = ChatSearch.Hits(query, rows, conversationId, group.Name,
                    conversationId: conversationId, conversationTitle: group.Name, speaker: SearchSpeakerOf,
                    limit: CallTaskTextLimit);
            }
            else if (SelectedAgent is { } agent)
            {
                string name = _profiles.VisibleName(agent);
                // Hits point at the archive being viewed, or at the agent's live conversation when
                // none is open.
                hits = ChatSearch.Hits(query, rows, agent.Id, name,
                    conversationId: _viewingArchiveId ?? ConversationItem.LiveId(agent.Id), conversationTitle: name,
                    speaker: SearchSpeakerOf, limit: CallTaskTextLimit);
            }
        }
        // The collection is cleared and refilled in place, so bindings keep the same instance.
        TranscriptSearchHits.Clear();
        foreach (ChatSearchHit hit in hits) TranscriptSearchHits.Add(ToPanelRow(hit));
        RaiseTranscriptSearchState();
    }

    private void RaiseTranscriptSearchState()
    {
        Raise(nameof(ShowsTranscriptSearchPrompt));
        Raise(nameof(ShowsTranscriptSearchEmpty));
        Raise(nameof(ShowsTranscriptSearchResults));
    }

    public bool HasMessageHits => MessageHits.Count > 0;

    /// <summary>The message-hit section only appears for a non-empty, non-no-match query;
    /// with no query it never shows.</summary>
    public bool ShowsMessageHitsSection => HasQuery && !ShowsNoMatch;

    /// <summary>The empty state tracks the debounce too: while hits are still pending it stays
    /// hidden even though the query is non-empty.</summary>
    public bool ShowsMessageHitsEmpty => ShowsMessageHitsSection && MessageHits.Count == 0 && !_searchPending;

    public string NoMatchTitle => ChatSearch.NoMatchTitle(Query);

    public bool ShowsNameHitsSection => HasQuery && Conversations.Count > 0;

    /// <summary>Drive the message search off the same <see cref="Query"/> as the name search:
    /// no query → clear and cancel any pending timer; a non-empty query restarts a
    /// <see cref="SearchDebounce"/> timer whose tick runs the actual scan.</summary>
    private void OnQueryChangedForSearch()
    {
        Raise(nameof(NoMatchTitle));
        // A whitespace-only query counts as empty.
        if (Query.Trim().Length == 0)
        {
            _searchDebounce?.Stop();
            _searchPending = false;
            MessageHits.Clear();
            RaiseMessageHitsState();
            return;
        }
        ScheduleSearchRefresh();
        RaiseMessageHitsState();
    }

    /// <summary>(Re)arm the debounce so a burst of keystrokes produces one scan
    /// ~<see cref="SearchDebounce"/> after the last one, rather than one per character.</summary>
    private void ScheduleSearchRefresh()
    {
        // The timer is created on the first non-empty query and reused after that.
        _searchDebounce ??= NewSearchTimer();
        _searchPending = true;
        // Stop then Start restarts the interval. For example, keystrokes at 0, 100 and 200 ms give
        // a single scan at 200 ms plus SearchDebounce.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private DispatcherTimer NewSearchTimer()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        { Interval = SearchDebounce };
        timer.Tick += (_, _) =>
        {
            // The timer is one-shot: each tick stops it until the next keystroke re-arms it.
            timer.Stop();
            // Pending is cleared before the refresh, so the empty state may show once the scan has
            // raised its flags.
            _searchPending = false;
            RefreshMessageHits();
            // The same tick also refreshes the open conversation's search panel.
            RefreshTranscriptHits();
        };
        return timer;
    }

    /// <summary>Run the scan now (debounce elapsed): every agent's messages and every cached group chat
    /// are searched with <see cref="ChatSearch.Messages"/>, each conversation contributing at most
    /// 20 hits, and all hits merge into one list.</summary>
    private void RefreshMessageHits()
    {
        string query = Query.Trim();
        List<ChatSearchHit> hits = new();
        if (query.Length > 0)
        {
            foreach (AgentSummary agent in Agents)
            {
                hits.AddRange(ChatSearch.Messages(
                    query, _session.MessagesOf(agent.Id), agent.Id, _profiles.VisibleName(agent),
                    conversationId: null, conversationTitle: null, speaker: null, limit: 20));
            }
            // The cached group chats are searched too.
            foreach ((ConversationGroup group, IReadOnlyList<ChatMessage> messages) in CachedGroupsForSearch())
            {
                string conversationId = GroupChat.RowId(group.Id);
                hits.AddRange(ChatSearch.Messages(
                    query, messages, conversationId, group.Name,
                    conversationId: conversationId, conversationTitle: group.Name,
                    speaker: SearchSpeakerOf, limit: 20));
            }
        }
        MessageHits.Clear();
        // Each conversation contributes at most 20 hits, and Merge then caps the combined list at
        // CallTaskTextLimit.
        foreach (ChatSearchHit hit in ChatSearch.Merge(hits, CallTaskTextLimit)) MessageHits.Add(ToSidebarRow(hit));
        RaiseMessageHitsState();
    }

    /// <summary>The group chats to search, paired with their messages. When the session takes groups
    /// they are the session's server groups with <c>ClawSession.GroupMessagesOf</c>; otherwise the
    /// local archive's group snapshots.</summary>
    private IEnumerable<(ConversationGroup Group, IReadOnlyList<ChatMessage> Messages)> CachedGroupsForSearch()
    {
        if (TakesGroups)
        {
            // Server groups are converted to ConversationGroup on every enumeration. Nothing is
            // cached here.
            foreach (ServerGroup serverGroup in _session.Groups)
                yield return (ToConversationGroup(serverGroup), _session.GroupMessagesOf(serverGroup.Id));
        }
        else
        {
            foreach (ConversationGroup group in _archive.Groups()) yield return (group, group.Messages);
        }
    }

    private void RaiseMessageHitsState()
    {
        Raise(nameof(HasMessageHits));
        Raise(nameof(ShowsNoMatch));
        Raise(nameof(ShowsNameHitsSection));
        Raise(nameof(ShowsMessageHitsSection));
        Raise(nameof(ShowsMessageHitsEmpty));
    }

    /// <summary>Open a message hit: arm the reveal, clear the query, then switch to the hit's
    /// conversation and locate + highlight the message.</summary>
    private void OpenMessageHit(ChatSearchHit hit)
    {
        // The target is armed before the query is cleared and the conversation is switched. Any
        // row change those steps cause then finds a pending reveal.
        BeginReveal(hit.ConversationId, hit.MessageId);
        Query = string.Empty;
        SwitchToAndReveal(hit.ConversationId);
    }

    /// <summary>Cross-conversation jump that lands on a specific message id: the same
    /// switch-and-reveal as <see cref="OpenMessageHit"/>.</summary>
    public void RevealMessageIn(string conversationId, string messageId)
    {
        BeginReveal(conversationId, messageId);
        SwitchToAndReveal(conversationId);
    }

    private void SwitchToAndReveal(string conversationId)
    {
        // Lookup order is an existing conversation row, then a group row id, then an agent's live
        // id. When nothing matches, no switch happens and ResolvePendingReveal drops the target.
        if (Conversations.FirstOrDefault(row => row.Id == conversationId) is { } direct)
        {
            // Reassigning the row already selected is skipped.
            if (!ReferenceEquals(direct, SelectedConversation)) SelectedConversation = direct;
        }
        else if (GroupChat.GroupIdOf(conversationId) is { } groupId)
        {
            SelectGroup(groupId);
            SyncConversations();
        }
        else if (Agents.FirstOrDefault(agent => ConversationItem.LiveId(agent.Id) == conversationId) is { } agentConversation)
        {
            LeaveGroup();
            SelectedAgent = agentConversation;
            ViewArchive(null, true);
            SyncConversations();
        }
        ResolvePendingReveal();
    }

    /// <summary>Called after a row change: if the pending reveal target has appeared in the rows,
    /// locate + highlight it; otherwise take the next paging step. A target in another conversation
    /// than the one on screen is dropped.</summary>
    private void ResolvePendingReveal()
    {
        if (_pendingReveal is not (string conversationId, string messageId) pending) return;
        // Ordinal comparison. A mismatch also clears the retry target, so no retry is offered.
        if (!string.Equals(_viewingKey, conversationId, StringComparison.Ordinal))
        {
            _pendingReveal = null;
            _revealRetry = null;
            ClearRevealStatus();
            return;
        }
        if (Rows.OfType<MessageItem>().FirstOrDefault(item => item.MessageId == messageId) is not { } target)
        {
            StepReveal();
            return;
        }
        // The pending state is cleared before scrolling, so later row changes don't reveal the
        // same message again.
        _pendingReveal = null;
        _revealRetry = null;
        ClearRevealStatus();
        RevealRow(target.Id, CrossConversationSettleDelays);
    }

    /// <summary>New jump target: resets the previous state and the attempt budgets, and clears
    /// any failure hint on screen.</summary>
    private void BeginReveal(string conversationId, string messageId)
    {
        // Page, idle-tick and deferral budgets all restart for each new target.
        _pendingReveal = (conversationId, messageId);
        _revealRetry = null;
        _revealPages = 0;
        _revealIdleTicks = 0;
        _revealDeferrals = 0;
        _revealPaging = false;
        ClearRevealStatus();
    }

    /// <summary>Next attempt at the same target: re-arm it, switch again.</summary>
    private void RetryReveal()
    {
        // Only a target recorded by FailReveal can be retried.
        if (_revealRetry is not (string conversationId, string messageId)) return;
        BeginReveal(conversationId, messageId);
        SwitchToAndReveal(conversationId);
    }

    /// <summary>Clear the reveal status; bumping the watch token retires the recheck timers of the
    /// previous attempt.</summary>
    private void ClearRevealStatus()
    {
        // Incrementing the token makes every recheck captured under the old value a no-op.
        _revealWatchToken++;
        RevealFailed = false;
        RevealStatus = string.Empty;
    }

    /// <summary>A switch or a history pull is still in flight, so the reveal waits instead of paging.
    /// Server groups follow their own group sync.</summary>
    private bool RevealHistoryBusy => _switching || _revealPaging || IsLoadingOlder
        || (IsServerGroup ? _session.IsGroupSyncing(_selectedGroupId)
                          : !IsGroupConversation && _session.IsHistoryInFlight(_session.CurrentAgentId));

    /// <summary>One locating pass: wait, page back once more, or give up. The decision lives in
    /// <see cref="RevealPaging"/>.</summary>
    private void StepReveal()
    {
        RevealPaging.Step step = RevealPaging.Next(Rows.Count > 0, RevealHistoryBusy, CanLoadOlder,
            _revealPages, _revealIdleTicks);
        switch (step)
        {
            case RevealPaging.Step.Wait:
                RevealStatus = RevealPaging.Locating(_revealPages);
                ArmRevealRecheck();
                return;
            case RevealPaging.Step.PageBack:
                // Idle ticks restart with each page, so the wait budget applies per page.
                _revealPages++;
                _revealIdleTicks = 0;
                RevealStatus = RevealPaging.Locating(_revealPages);
                ArmRevealRecheck();
                // Fire-and-forget. The method contains its own exceptions.
                _ = PageBackForRevealAsync();
                return;
            default:
                FailReveal(RevealPaging.FailureText(step));
                return;
        }
    }

    /// <summary>Pull the next older page for the reveal (group or own history). A page that could not be
    /// fetched while the connection is not open yet is deferred rather than counted as the end of history.</summary>
    private async Task PageBackForRevealAsync()
    {
        // While this flag is set, RevealHistoryBusy reports busy. The finally clears it even when
        // the fetch throws.
        _revealPaging = true;
        bool moved;
        try
        {
            // The null-forgiving id assumes IsServerGroup implies a selected group id.
            moved = IsServerGroup ? await _session.LoadOlderGroupAsync(_selectedGroupId!) : await _session.LoadOlderAsync();
        }
        catch (Exception ex)
        {
            // Contain errors rather than tear down the fire-and-forget task.
            DiagnosticLog.Fault("reveal", ex);
            moved = false;
        }
        finally { _revealPaging = false; }
        // Nothing happens if the reveal resolved or failed while the fetch ran.
        if (!moved && _pendingReveal is not null)
        {
            // A fetch that never started because the connection isn't open yet is the session still
            // starting up, not exhaustion: wait briefly before failing.
            if (RevealPaging.DeferNotStarted(_session.Phase == ConnectionPhase.Ready, _revealDeferrals))
            {
                _revealDeferrals++;
                // The page that never loaded is taken back from the count, with a floor of 0. For
                // example, 3 becomes 2 and 0 stays 0.
                _revealPages = Math.Max(0, _revealPages - 1);
                RevealStatus = RevealPaging.Locating(_revealPages);
                ArmRevealRecheck();
                return;
            }
            FailReveal("更早的记录暂时拉不了（连接没就绪）。稍后点「重试」。");
            return;
        }
        // A successful page restarts the deferral budget.
        _revealDeferrals = 0;
        RaiseHistoryState();
    }

    /// <summary>Show the failure hint; the target is kept for <see cref="RetryReveal"/>.</summary>
    private void FailReveal(string text)
    {
        // If nothing is pending, the previous retry target is kept.
        _revealRetry = _pendingReveal ?? _revealRetry;
        _pendingReveal = null;
        _revealWatchToken++;   // the failure stands: timers of this attempt say nothing more
        RevealStatus = text;
        RevealFailed = true;
    }

    /// <summary>Re-check the pending reveal one second later, since these waits produce no row change
    /// to wake <see cref="ResolvePendingReveal"/>. At most one timer per attempt is outstanding.</summary>
    private async void ArmRevealRecheck()
    {
        var token = _revealWatchToken;   // a bumped token retires the timers it spawned (see ClearRevealStatus)
        if (_revealArmedToken == token) return;   // one live timer per attempt is enough
        _revealArmedToken = token;
        await Task.Delay(TimeSpan.FromSeconds(1));
        await _dispatcher.InvokeAsync(() =>
        {
            if (_revealArmedToken == token) _revealArmedToken = 0;   // the live timer fired: re-armable now
            // A retired token or a finished reveal ends the tick without counting it.
            if (token != _revealWatchToken || _pendingReveal is null) return;
            // Each idle second is counted so RevealPaging.Next can give up after enough waiting.
            _revealIdleTicks++;
            ResolvePendingReveal();
        });
    }

    /// <summary>Scroll a row into view and highlight it for a while; the scroll request is repeated after
    /// each settle delay so the row stays in place while the rows around it finish measuring.</summary>
    private async void RevealRow(string rowId, int[] settleDelays, TimeSpan? highlight = null, bool center = false)
    {
        // Only the latest reveal owns the highlight and the scrolling.
        int token = ++_revealToken;
        // At most one row is highlighted at a time. A new reveal un-highlights the previous one.
        if (_highlighted is not null) _highlighted.IsHighlighted = false;
        _highlighted = Rows.OfType<MessageItem>().FirstOrDefault(item => item.Id == rowId);
        if (_highlighted is not null) _highlighted.IsHighlighted = true;
        // The scroll target is chosen once, so every repeat uses the same centre or scroll
        // behaviour.
        Action<string>? scroll = center ? CenterRowRequested : ScrollToRowRequested;
        scroll?.Invoke(rowId);
        int waited = 0;
        foreach (int delay in settleDelays)
        {
            // Settle delays are offsets from the start, not gaps. For example, {50, 200, 600}
            // waits 50, then 150, then 400 ms, and Max stops an out-of-order entry from going
            // negative.
            await Task.Delay(Math.Max(0, delay - waited));
            waited = delay;
            if (token != _revealToken) return;   // a newer reveal owns the scrolling now
            OnUi(() => scroll?.Invoke(rowId));
        }
        await Task.Delay(highlight ?? HighlightDuration);
        if (token != _revealToken) return;
        OnUi(() =>
        {
            // The highlight is removed only if this row still holds it.
            if (_highlighted is { Id: var id } itemNow && id == rowId)
            {
                itemNow.IsHighlighted = false;
                _highlighted = null;
            }
        });
    }

    /// <summary>The speaker label a search hit reports: the sending agent's visible name, or the
    /// message's own label. Non-agent rows have no speaker and return null.</summary>
    private string? SearchSpeakerOf(ChatMessage message)
    {
        if (message.Role != MessageRole.Assistant) return null;
        // A sender id missing from Agents falls back to the message's own label.
        if (message.SenderAgentId is { } senderId)
        {
            foreach (AgentSummary agent in Agents)
            {
                if (agent.Id == senderId) return _profiles.VisibleName(agent);
            }
        }
        string label = message.AgentLabel?.Trim() ?? string.Empty;
        return label.Length == 0 ? null : label;
    }

    /// <summary>Map a sidebar hit to a displayable row: a group hit gets the group's name and faces;
    /// otherwise the agent's avatar by its id.</summary>
    private SearchHitRow ToSidebarRow(ChatSearchHit hit)
    {
        string? groupId = GroupChat.GroupIdOf(hit.ConversationId);
        ConversationGroup? group = groupId is null ? null : GroupOf(groupId);
        // Group hits carry no agent id, so the avatar column gets an empty string.
        if (group is not null) return new SearchHitRow(hit, hit.TitleWithConversation, string.Empty, group.Name, null, FacesOf(group));
        AgentSummary? agent = Agents.FirstOrDefault(candidate => candidate.Id == hit.AgentId);
        return new SearchHitRow(hit, hit.TitleWithConversation, hit.AgentId, hit.ConversationTitle, agent?.AvatarUrl);
    }

    /// <summary>Map a message hit to a panel row, titled by its speaker. A group hit wears the face of
    /// the agent it names.</summary>
    private SearchHitRow ToPanelRow(ChatSearchHit hit)
    {
        if (GroupChat.IsRowId(hit.ConversationId))
        {
            (string glyph, Uri? avatarUrl) = FaceOf(hit.AgentName);
            return new SearchHitRow(hit, hit.Speaker, glyph, hit.AgentName, avatarUrl);
        }
        AgentSummary? agent = Agents.FirstOrDefault(candidate => candidate.Id == hit.AgentId);
        return new SearchHitRow(hit, hit.Speaker, hit.AgentId, hit.ConversationTitle, agent?.AvatarUrl);
    }

    /// <summary>Copy the selected text to the clipboard.</summary>
    public void CopySelection(string text) => MessageItem.CopyToClipboard(text);

    /// <summary>Quote the selected text in the next reply. A blank selection or a conversation that
    /// isn't live is a no-op.</summary>
    public void QuoteSelection(string text)
    {
        if (!IsLiveConversation) return;
        // Line breaks become spaces, so the quote stays on one line.
        string quotedText = text.ReplaceLineEndings(" ").Trim();
        if (quotedText.Length == 0) return;
        ReplyQuote = MessageQuote.ForSend(quotedText);
        QuoteRequested?.Invoke();
    }

    /// <summary>Why selection-to-ask is presently unavailable; <c>null</c>
    /// when asking goes through.</summary>
    public string? SelectionAskBlockedReason
    {
        get
        {
            bool isLive = IsLiveConversation;
            // A recipient is needed, and a conversation being started doesn't count as one.
            bool hasRecipient = (HasAgent || IsGroupConversation) && !IsStartingNewConversation;
            bool connected = IsConnected;
			// Sending covers streaming, a busy relay, the group send wait, or an in-flight send
			// for this composer key.
			bool sending = IsStreaming || IsRelayBusy || ShowsGroupSendWait
				|| (ComposerKey is { } key && _sendFlights.IsInFlight(key));
            return SelectionToolbarCopy.AskBlockedReason(isLive, hasRecipient, connected, sending);
        }
    }

    /// <summary>Ask about the selection: send the prompt as a turn to the agent or group, with the
    /// composer's send interlock; a blocker shows as a notice instead.</summary>
    public async void AskAboutSelection(string prompt)
    {
        if (SelectionAskBlockedReason is { } blocked)
        {
            ShowTransientNotice(blocked);
            return;
        }
        // Without a composer key there is no interlock to hold, so nothing is sent.
        if (ComposerKey is not { } sendKey) return;
        if (_notice.Sent(_viewingKey)) RaiseWarning();
        // Begin and End bracket the send, and the finally releases the interlock even if the send
        // throws.
        _sendFlights.Begin(sendKey);
        RefreshComposer();
        try
        {
            // The group id is read once, so a selection change during the await doesn't redirect
            // the send.
            string? selectedGroupId = _selectedGroupId;
            bool sent = selectedGroupId is null
                ? await _session.SendAsync(prompt)
                : IsServerGroupId(selectedGroupId)
                    ? await SendServerGroupAsync(selectedGroupId, prompt, Array.Empty<DraftAttachment>())
                    : await SendGroupAsync(selectedGroupId, prompt, Array.Empty<DraftAttachment>());
            // The failure notice depends on the selection at the time of the check, not the
            // captured group id.
            if (!sent && _selectedGroupId is null) ShowTransientNotice("没发出去，稍后再试");
        }
        finally
        {
            _sendFlights.End(sendKey);
            RefreshComposer();
        }
    }

    /// A group-join notice shows as a transient notice.
    private void InitShares()
    {
        // Joins are marshalled through OnUi before they touch the notice.
        _session.GroupJoinedReceived += joined => OnUi(() => ShowTransientNotice(joined.Sentence));
        PropertyChanged += OnSharePropertyChanged;
    }

    private void OnSharePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Share state depends on the selected agent and on the inspector's visibility.
        if (e.PropertyName is nameof(SelectedAgent) or nameof(ShowsAgentInspector)) RaiseShareState();
    }

    /// <summary>Whether the selected agent can be configured (rename/avatar/persona/routine);
    /// true when no agent is selected.</summary>
    public bool CanConfigureSelectedAgent => SelectedAgent?.CanConfigure ?? true;

    public bool IsAgentConfigLocked => !CanConfigureSelectedAgent;

    /// The workspace-tab button is offered only for a configurable agent.
    public bool ShowsWorkspaceTabButton => CanConfigureSelectedAgent;

    /// Kept for callers; always empty.
    public string SelectedAgentShareLine => string.Empty;

    public bool ShowsSelectedAgentShareLine => false;

    /// Agent sharing is off: every share affordance hides.
    public bool SupportsAgentShares => false;

    public bool ShowsShareSection => false;

    public bool ShowsLeaveShare => false;

    private void RaiseShareState()
    {
        Raise(nameof(CanConfigureSelectedAgent));
        Raise(nameof(IsAgentConfigLocked));
        Raise(nameof(ShowsWorkspaceTabButton));
        Raise(nameof(CanOpenModelMenu));
        Raise(nameof(ShowsRoutines));
        Raise(nameof(ShowsRoutinesInSettings));
        Raise(nameof(CanSavePersona));
        PickAvatarCommand?.Refresh();
        ResetAvatarCommand?.Refresh();
        SavePersonaCommand?.Refresh();
    }

    // ===== Multi-user groups: member list + create =====

    /// Whether the backend supports multi-user groups.
    public bool SupportsGroupMulti => _session.SupportsGroupMulti;

    /// The member rows follow the open server group when there is one; otherwise (local groups /
    /// no group open) they are built from the agent list.
    private bool UsesMultiGroupRows => SupportsGroupMulti && SelectedServerGroup is not null;

    public IReadOnlyList<GroupAgentRow> GroupAgentItems
    {
        get
        {
            if (UsesMultiGroupRows && SelectedServerGroup is { } multiGroup)
                return GroupAgentRows.Build(multiGroup, MyUserId, Agents);
            ConversationGroup? group = SelectedGroup;
            if (group is null) return Array.Empty<GroupAgentRow>();
            bool removable = CanRemoveGroupMember;
            // Rows follow Agents order, matched by ordinal id. Member ids with no known agent
            // produce no row.
            return Agents.Where(agent => group.MemberAgentIds.Contains(agent.Id, StringComparer.Ordinal))
                .Select(agent => new GroupAgentRow(agent, GroupAgentRows.MineLabel, true, removable)).ToList();
        }
    }

    /// Renaming a server group demands owner + writable.
    /// Local groups always allow it.
    public bool CanRenameGroup
    {
        get
        {
            ServerGroup? server = SelectedServerGroup;
            // No server group means a local group, which can always be renamed.
            return server is null || (server.IAmOwner && !server.ReadOnly);
        }
    }

    /// The create-group sheet's colleague picker: only against a backend that supports
    /// multi-user groups and takes groups.
    public bool ShowsGroupColleaguePicker => SupportsGroupMulti && TakesGroups;

    /// The invite directory's people for the create sheet, pre-shaped for display
    /// (<see cref="GroupColleaguePicker.FromDirectoryResponse"/>).
    public async Task<(IReadOnlyList<WebDirectoryPerson> People, string? Unavailable)> LoadGroupCreateColleaguesAsync()
    {
        // An unsupported backend still gets a shaped result instead of a request.
        if (!SupportsSpaceApi) return GroupColleaguePicker.FromDirectoryResponse(false, null, MyUserId);
        SpaceApiResponse response = await SpaceApiAsync("GET", "/api/admin/shared-workspaces/invite-directory");
        return GroupColleaguePicker.FromDirectoryResponse(true, response, MyUserId);
    }

    /// Create a server-backed multi-user group from the sheet. The input is checked against the
    /// group rules first so the warning is immediate. Returns the request id the UI correlates the
    /// reply against; null when the gate/validation fails.
    public string? CreateMultiGroup(string name, IReadOnlyList<string> agentIds, IReadOnlyList<string> userIds)
    {
        // Unknown agent ids are dropped and duplicates removed, keeping first-seen order.
        var members = agentIds.Where(id => Agents.Any(agent => agent.Id == id)).Distinct(StringComparer.Ordinal).ToList();
        if (!SupportsGroupMulti || !TakesGroups || !IsConnected)
        {
            // When disconnected, the reconnect hint takes precedence over the capability hint.
            Warning = IsConnected ? "当前网关还不支持多人群聊" : "连接恢复后再建群";
            return null;
        }
        if (members.Count == 0) { Warning = "至少选一个 AI 员工"; return null; }
        // The agent-count rule applies only when no people are invited.
        if (userIds.Count == 0 && ServerGroupRules.MemberCountIssue(members.Count) is { } issue)
        {
            Warning = issue;
            return null;
        }
        if (ServerGroupRules.NameIssue(name, allowEmpty: false) is { } nameIssue)
        {
            Warning = nameIssue;
            return null;
        }
        string requestId = "gc-" + Guid.NewGuid().ToString("N");
        string trimmed = name.Trim();
        // A blank name falls back to a default built from visible names, using the raw id for
        // unknown agents.
        string groupName = trimmed.Length > 0 ? trimmed : GroupChat.DefaultName(members.Select(id =>
            Agents.FirstOrDefault(agent => agent.Id == id) is { } agent ? _profiles.VisibleName(agent) : id));
        // The request id is recorded before the call starts, so a reply arriving quickly still
        // finds it.
        _pendingGroupCreateRequest = requestId;
        _ = CreateMultiGroupCoreAsync(groupName, members, userIds, requestId);
        return requestId;
    }

    private async Task CreateMultiGroupCoreAsync(
        string name,
        IReadOnlyList<string> members,
        IReadOnlyList<string> userIds,
        string requestId)
    {
        // A null result clears the pending request on the UI thread and shows the warning.
        if (await _session.CreateMultiGroupAsync(name, members, userIds, requestId) == null)
        {
            OnUi(() =>
            {
                _pendingGroupCreateRequest = null;
                Warning = "没连上服务器，群没建成";
            });
        }
    }

    // ===== Shared spaces =====

    /// Whether the connected server supports shared spaces.
    public bool ShowsSharedSpaces => _session.Supports("shared_space_v1") || _session.SupportsSpaceApi;

    /// <summary>Can the space APIs be called on this backend at all?</summary>
    public bool SupportsSpaceApi => _session.SupportsSpaceApi;

    /// The single entry point for the space API calls.
    public Task<SpaceApiResponse> SpaceApiAsync(string method, string path,
        IReadOnlyDictionary<string, string?>? query = null, System.Text.Json.Nodes.JsonNode? body = null)
        => _session.SpaceApiAsync(method, path, query, body);

    public event Action? SpacesWebRefreshHook;

    /// The pending-invite count as reported by the Web view; negative counts read as zero.
    public void SetSpaceInvitesPendingFromWeb(int pending) => SpaceInvitesPending = Math.Max(0, pending);

    private int _spaceInvitesPending;

    /// Pending shared-space invites, for the user-menu badge.
    public int SpaceInvitesPending
    {
        get => _spaceInvitesPending;
        // The badge flag is raised only when the count actually changes.
        private set { if (Set(ref _spaceInvitesPending, value)) Raise(nameof(ShowsSpaceInviteBadge)); }
    }

    public bool ShowsSpaceInviteBadge => SpaceInvitesPending > 0;
}
