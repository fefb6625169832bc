using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>The whole chat screen's state, bound from XAML.</summary>
public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>
    /// Where a step belongs when it is recorded: the CURRENT agent's message,
    /// else parked for it. This never consults <see cref="AgentId(MessageItem)"/>
    /// — a reply still streaming has had its binding switched to the new peer,
    /// so a banner landing after such a switch would attach to the wrong one.
    /// </summary>
    private void RecordStep(string? agentId, LocalStep step)
    {
        var id = agentId ?? _session.CurrentAgentId;
        // With neither an explicit id nor a current agent, the step is dropped, not parked.
        if (string.IsNullOrEmpty(id)) return;
        if (!_pendingSteps.TryGetValue(id, out var parked))
            _pendingSteps[id] = parked = new List<LocalStep>();
        parked.Add(step);
        // Steps for a non-current agent only stay parked; they are attached by a later AttachSteps
        // once that agent is current.
        if (id == _session.CurrentAgentId)
        {
            AttachSteps();
            // A banner landing outside any turn is not a conversation change,
            // but it still reshapes what the sidebar shows.
            SyncConversations();
        }
    }

    /// <summary>
    /// Attach parked banners ONLY to a message whose reply is still open, or
    /// to the one that just closed. Earlier code fell back to "the newest
    /// assistant message", which bolted a late banner onto an UNRELATED old
    /// reply. A message past <see cref="StepAttachWindow"/> is never one: it
    /// is unreachable now and would only grow the list.
    /// </summary>
    private void AttachSteps()
    {
        var id = _session.CurrentAgentId;
        if (string.IsNullOrEmpty(id) || !_pendingSteps.TryGetValue(id, out var parked)
            || parked.Count == 0) return;
        // A still-streaming reply always wins. Otherwise it is the newest non-error assistant
        // message younger than StepAttachWindow, never an older one.
        var target = Rows.OfType<MessageItem>().LastOrDefault(m => m.IsAssistant && m.IsStreaming)
                  ?? Rows.OfType<MessageItem>().LastOrDefault(m =>
                         m.IsAssistant && !m.IsError
                      && DateTimeOffset.UtcNow - m.Timestamp < StepAttachWindow);
        if (target is null)
        { parked.RemoveAll(step => DateTimeOffset.UtcNow - step.At > StepAttachWindow); return; }
        foreach (var step in parked) target.AddStep(step);
        // Cleared only after every step is attached, so each parked step lands on exactly one
        // message.
        parked.Clear();
    }

    // ---- conversation list (authoritative ORDERING lives in Session.Conversations
    //      since Slice 8, Task 4: pinned ascending first, then the peer's
    //      last_message_at desc. These views merely PARTITION that order for
    //      XAML's two `xfd:StickyRowList` groups; the grid below pins through
    //      this same discriminator.) ----
    /// <summary>
    /// Server-owned, ARBITRARY order (pinned ascending first, then grid slot).
    /// Drag reposts the whole list with the explicit order.
    /// </summary>
    public ICollectionView PinnedConversations { get; }
    /// <summary>Sorted by server order (last_message_at DESC today).</summary>
    public ICollectionView UnpinnedConversations { get; }
    /// <summary>True when at least one in-grid row exists — drives whether
    /// the pinned <see cref="StickyRowList"/> renders at all.</summary>
    public bool HasPinned => Conversations.Any(row => row.IsInGrid);

    public RelayCommand SendCommand { get; }
    public AsyncCommand AbortCommand { get; }
    public AsyncCommand LoadOlderCommand { get; }
    public RelayCommand<string?> SettingsCommand { get; }
    public RelayCommand UsageCommand { get; }
    public RelayCommand AttachCommand { get; }
    public RelayCommand DismissWarningCommand { get; }
    public RelayCommand ScrollToBottomCommand { get; }
    public RelayCommand<string> StarterCommand { get; }
    public RelayCommand<string> OnboardingCommand { get; }
    public AsyncCommand NewConversationCommand { get; }
    public RelayCommand ToggleInspectorCommand { get; }
    public RelayCommand CloseInspectorCommand { get; }
    public RelayCommand PickAvatarCommand { get; }
    public RelayCommand ResetAvatarCommand { get; }
    public RelayCommand<ConversationRow?> TogglePinCommand { get; }
    public RelayCommand<ConversationRow?> ToggleUnreadCommand { get; }

    // ---- Context menu (NASTR-20) ----
    public RelayCommand<ConversationRow?> CopyAgentIdCommand { get; }
    public RelayCommand<ConversationRow?> CopyBotIdCommand { get; }
    public RelayCommand CopySelectedBotIdCommand { get; }
    public RelayCommand CopySelectedGroupIdCommand { get; }
    public RelayCommand<ConversationRow?> HideRowCommand { get; }
    public RelayCommand<ConversationRow?> RenameBotCommand { get; }
    public RelayCommand<ConversationRow?> NewConversationForRowCommand { get; }
    public RelayCommand<ConversationRow?> DeleteBotCommand { get; }
    public event System.Action<AgentSummary>? DeleteAgentRequested;
    public RelayCommand<ConversationRow?> MoveToNewGroupCommand { get; }
    public RelayCommand<SidebarGroupChoice?> MoveToGroupCommand { get; }
    public RelayCommand<ConversationRow?> RemoveFromGroupCommand { get; }
    public RelayCommand<ConversationRow?> RenameSidebarGroupCommand { get; }
    public RelayCommand<ConversationRow?> DeleteSidebarGroupCommand { get; }
    public event Action<ConversationRow>? NewSidebarGroupRequested;
    public event Action<string>? RenameSidebarGroupRequested;
    public event Action<string>? DeleteSidebarGroupRequested;
    public RelayCommand<ConversationRow?> ToggleMainBotCommand { get; }

    // Inline expand of the 「已隐藏 N」 row (MockSurface 300-330).
    public RelayCommand<HiddenBotRow?> UnhideOneCommand { get; }
    public RelayCommand<HiddenBotRow?> OpenHiddenCommand { get; }
    public RelayCommand ToggleHiddenExpandedCommand { get; }
    // Group headers: row-shaped, carry their own unread/menu/collapse.
    public RelayCommand<ConversationRow?> ToggleGroupCollapseCommand { get; }
    public RelayCommand<ConversationRow?> PickAvatarForCommand { get; }
    public RelayCommand<ConversationRow?> ResetAvatarForCommand { get; }
    public RelayCommand UnhideAllCommand { get; }
    public RelayCommand ReturnToLiveCommand { get; }
    public RelayCommand<string?> DeleteArchiveCommand { get; }

    public RelayCommand ManageAgentsCommand { get; }
    public RelayCommand CreateGroupCommand { get; }
    public RelayCommand CapabilityMarketCommand { get; }
    public RelayCommand ExchangeLogCommand { get; }
    public RelayCommand<AgentSummary?> EditPersonaCommand { get; }
    public RelayCommand SavePersonaCommand { get; }
    public RelayCommand<ConversationRow?> DeleteGroupCommand { get; }
    public RelayCommand<AgentSummary?> AddGroupMemberCommand { get; }
    public RelayCommand<AgentSummary?> RemoveGroupMemberCommand { get; }
    public RelayCommand ToggleAddMembersCommand { get; }
    public RelayCommand ToggleSidebarCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand DismissBannerCommand { get; }
    public RelayCommand UpdateNowCommand { get; }
    public event System.Action? UpdateCheckRequested;
    public void RequestUpdateCheck() => UpdateCheckRequested?.Invoke();
    public RelayCommand CancelReplyCommand { get; }

    /// <summary>Reads the window's current width; a narrow window folds the
    /// sidebar to its rail while a drawer is open.</summary>
    public Func<double>? WindowWidth { get; set; }

    public void ToggleInspector()
    {
        // Opens when hidden, or when showing another page (it switches to Settings). It closes
        // only when Settings is already the visible page.
        var open = !ShowsInspector || InspectorPage != InspectorPage.Settings;
        InspectorPage = InspectorPage.Settings;
        // The sidebar folds before ShowsInspector flips, so a narrow window does not lay out the
        // drawer beside a full sidebar.
        if (open) CollapseSidebarForDrawer();
        ShowsInspector = open;
    }

    private void CollapseSidebarForDrawer()
    {
        // Without a width reader, 1200 is assumed, which is at or above 1050, so it never folds.
        // An already-railed sidebar also returns early, leaving the restore flag false so a rail
        // the user chose is never undone.
        if (IsSidebarRail || (WindowWidth?.Invoke() ?? 1200d) >= 1050d) return;
        IsSidebarRail = true;
        _restoreSidebarWhenDrawerCloses = true;
        SidebarSettled?.Invoke();
    }

    /// <summary>Reopens the sidebar only when the drawer itself folded it.</summary>
    private void RestoreSidebarAfterDrawer()
    {
        // The flag is consumed before the rail check, so one drawer fold grants at most one
        // restore.
        if (!_restoreSidebarWhenDrawerCloses) return;
        _restoreSidebarWhenDrawerCloses = false;
        // The user already reopened the sidebar while the drawer was open, so there is nothing to
        // restore.
        if (!IsSidebarRail) return;
        IsSidebarRail = false;
        SidebarSettled?.Invoke();
    }

    public Func<bool>? ToolsEnabledReader { get; set; }
    public Func<bool, Task>? ToolsEnabledWriter { get; set; }
    public Func<string?>? ComputerAuthStatusReader { get; set; }

    public string ComputerAuthStatus
        => ComputerAuthStatusReader?.Invoke() ?? (ToolsEnabled ? "已开启" : "已关闭");

    public bool ToolsEnabled
    {
        // With no reader wired, tools read as off, which also drives ComputerAuthStatus's
        // fallback.
        get => ToolsEnabledReader?.Invoke() ?? false;
        set
        {
            var writer = ToolsEnabledWriter;
            // The writer only runs when the value differs, and it is not awaited. Both properties
            // are raised regardless so bindings re-read through ToolsEnabledReader.
            if (writer is not null && value != ToolsEnabled) _ = writer(value);
            Raise(nameof(ToolsEnabled));
            Raise(nameof(StatusText));
        }
    }

    public void RaiseToolsState()
    {
        Raise(nameof(ToolsEnabled));
        Raise(nameof(StatusText));
    }

    /// <summary>
    /// Shown when there is no session or user, which includes a signed-out client.
    /// </summary>
    public string UserName => _session.Session?.User?.DisplayName ?? "未登录";

    /// <summary>The identity SOURCE under the name (e.g. the login account
    /// code — the SAME code the header shows), null when absent, so a
    /// blank header and a logged-out client are distinguishable.</summary>
    public string? UserIdentityDetail => _session.Session?.User?.IdentityDetail;
    public event System.Action<string>? SettingsRequested;
    public event System.Action? AgentManagementRequested;
    public event System.Action? GroupCreationRequested;
    public event System.Action? CapabilityMarketRequested;
    public event System.Action? ExchangeLogRequested;
    public event System.Action<AgentSummary>? PersonaRequested;
    public event System.Action<string>? SignOutRequested;

    public AgentSummary? SelectedAgent
    {
        get => _selectedAgent;
        set
        {
            var previousAgent = _selectedAgent;
            // Compared by Id, before Set, so a new instance of the same agent keeps voice input
            // running.
            if (previousAgent?.Id != value?.Id) CancelVoiceInput(true);
        // When Set reports no change, none of the refreshes below run.
        if (!Set(ref _selectedAgent, value)) return;
            // A DIFFERENT conversation replaces whatever was on screen
            // (PHYCLAW-15). Never reached for the same agent: pin/unpin and
            // reorder re-enter through the same setter.
            if (!string.Equals(previousAgent?.Id, value?.Id, StringComparison.Ordinal)
                && _selectedGroupId == null)
            {
                // The old conversation is left before the new one is entered, and also when the
                // selection becomes null.
                LeaveConversation();
                if (value is not null)
                {
                    // Fetch FIRST so the cached rows land on screen underneath
                    // the readiness gate below, not after it.
                    EnterConversation(ConversationItem.LiveId(value.Id));
                    // Selecting IS the read: persist the clear outright, not the
                    // monotonic marker channel the backend rejects.
                    DowngradeNeeds(ConversationItem.LiveId(value.Id));
                    DowngradeNeeds(value.Id);
                    NoteConversationSelected(value.Id);
                }
            }

            ExchangePeerId = null;   // PHYCLAW-24: the effective agent re-derives
            _renderedExchangeKey = null;
            Raise(nameof(Title));
            RaiseVisibleTitle();
            Raise(nameof(AgentIdLabel));
            Raise(nameof(ShowsAgentId));
            Raise(nameof(HasAgent));
            Raise(nameof(HasModelOptions));
            Raise(nameof(Placeholder));
            Raise(nameof(SelectedAgentWorking));
            RaiseWorkPhase();
            RaiseStarter();
            RaiseUsageLimit();
            Raise(nameof(RelayTargets));
            RaiseProfileState();
            RefreshRoutinesIfVisible(false);
            RefreshLibraryIfVisible();
            // The guard covers the Clear: a bound combo losing its items may push null or another
            // value into SelectedModel, and that must not reach the switch RPC.
            _syncingModel = true;
            ModelOptions.Clear();
            _selectedModel = null;
            _modelListArrived = false;
            _syncingModel = false;
            _rosterModel = value?.Model;   // PHYCLAW-17: AFTER the combo's own Clear
            Raise(nameof(SelectedModel));
            RaiseModelState();
            NewConversationCommand.Refresh();
            ToggleInspectorCommand.Refresh();
            PickAvatarCommand.Refresh();
            EditPersonaCommand.Refresh();
            Raise(nameof(PersonaSummary));
            Raise(nameof(PersonaLabel));
            Raise(nameof(ShowsPersona));
            Raise(nameof(ShowsTemplateMenu));
            Raise(nameof(TemplateMenuHint));
            SyncPersonaDraft(true);
            ResetWorkspaceForAgent();
            // Availability depends on the agent, so it is refreshed only when the Id changes, not
            // on every re-entry through this setter.
            if (!string.Equals(previousAgent?.Id, value?.Id, StringComparison.Ordinal))
            {
                RefreshComputerAvailability();
                RaiseCallAvailability();
            }
            SyncExchange();
            SyncProgress();
            RefreshComposer();
            if (value is not null)
            {
                // Opening a chat reads it — but only on the legacy read state.
                // The server owns read once server unread shipped; the cleanup
                // below would otherwise send a read the server rejects and the
                // client reverts.
                if (!UsesServerReads(value.Id)) _unread.Remove(value.Id);
                SwitchAsync(value.Id);
                RefreshModelOptionsAsync(value.Id);
            }
            else
            {
                _draftSave.Stop();
                _pendingAgentId = null;
                ViewingArchiveId = null;
                // While a group conversation is open, the draft, attachments and rows belong to
                // the group and are kept.
                if (!IsGroupConversation)
                {
                    _restoringDraft = true;
                    // The flag is held only while the draft fields are emptied; finally resets it
                    // even if a setter throws.
                    try { Draft = string.Empty; ReplyQuote = null; Attachments.Clear(); Raise(nameof(HasAttachments)); _draftOwnerId = null; }
                    finally { _restoringDraft = false; }
                    Rows.Clear();
                    IsStreaming = false;
                    QueuedCount = 0;
                    RaiseEmpty();
                    Raise(nameof(IsSyncing));
                    Raise(nameof(ShowsHistoryStale));
                    RaiseStarter();
                    RefreshComposer();
                }
                _session.Unfocus();
                NewConversationCommand.Refresh();
                ToggleInspectorCommand.Refresh();
                PickAvatarCommand.Refresh();
                EditPersonaCommand.Refresh();
            }
        }
    }

    public ModelOption? SelectedModel
    {
        get => _selectedModel;
        set
        {
            // Order matters: the field is updated first, then the RPC is skipped for an unchanged
            // value, a catalog sync, a null or no agent. A skipped value is still stored for
            // display.
            if (!Set(ref _selectedModel, value) || _syncingModel || value is null || SelectedAgent is not { } agent) return;
            ChangeModelAsync(agent.Id, value.Ref);
        }
    }

    /// <summary>
    /// Never shown for groups. Otherwise the pill appears once there are options, model control, or
    /// a title other than the placeholder.
    /// </summary>
    public bool ShowsModelPill => HasAgent && !IsGroupConversation && (ModelOptions.Count > 0 || TakesModelControl || ModelTitle != "选择模型");

    /// <summary>Whether this connection's server switches models — capability
    /// first, the seeded protocol rule only until its first answer. Exactly
    /// one signal rules this broker.</summary>
    public bool TakesModelControl => _session.Supports("model_control_v1");
    /// <summary>
    /// Both are false while a switch is pending, so a second switch cannot start before the first
    /// resolves.
    /// </summary>
    public bool CanPickModel => TakesModelControl && !IsSwitchingModel;
    public bool CanOpenModelMenu => !IsSwitchingModel && CanConfigureSelectedAgent;
    /// <summary>The empty-state line under the current-model summary — one
    /// sentence instead of a placeholder row (NASTR-04 §5.5).</summary>
    public string ModelMenuNotice => ModelPillPolicy.MenuNotice(IsConnected, StatusText, TakesModelControl, _modelListArrived, ModelOptions.Count, IsSwitchingModel);

    /// <summary>Connected but the handshake answer has not arrived: the
    /// menu's second branch, which renders no rows at all and so would
    /// otherwise show nothing.</summary>
    public bool IsModelListLoading => IsConnected && TakesModelControl && !_modelListArrived && ModelOptions.Count == 0;

    /// <summary>The switch is underway: set before the RPC is sent, cleared
    /// ONLY when the control resolves (ack, error or timeout).</summary>
    public bool IsSwitchingModel
    {
        get => _switchingModel;
        private set { if (Set(ref _switchingModel, value)) { Raise(nameof(CanPickModel)); Raise(nameof(CanOpenModelMenu)); Raise(nameof(ModelHint)); } }
    }

    /// <summary>"磁鼠（当前模型）" — the title is the name, the catalog label, or
    /// for a new agent version-appropriate copy (NASTR-04 §8.2).</summary>
    public string ModelTitle => ModelPillPolicy.Title(SelectedAgent, _selectedModel);

    /// <summary>Single-chat header model caption (NASTR-15): full model name,
    /// never the row preview snippet.</summary>
    public string? HeaderModelText => ModelPillPolicy.HeaderSubtitle(SelectedAgent, _selectedModel, IsGroupConversation);
    public bool ShowsHeaderModel => IsAgentConversation && HeaderModelText is not null;

    /// <summary>Caption is ALWAYS present (§2.2): "当前模型：磁鼠（当前模型）"
    /// while switching, the assistant-aware line otherwise.</summary>
    public string ModelHint => IsSwitchingModel ? "正在切换模型…"
        : (IsConnected && TakesModelControl ? "当前模型：" + ModelTitle + "，点击切换"
        : "当前模型：" + ModelTitle + "。" + ModelMenuNotice);

    /// <summary>The model menu's provider-grouped choices (NASTR-04 §5.5),
    /// rebuilt from the flat catalog on every read — the list is small and
    /// the consumer binds it like any preview collection.</summary>
    public IReadOnlyList<ModelGroup> ModelGroups
    {
        get
        {
            var order = new List<string>();
            var buckets = new Dictionary<string, List<ModelOption>>(StringComparer.Ordinal);
            foreach (var option in ModelOptions)
            {
                // Providers are trimmed, so " A" and "A" share a bucket; blank ones fall under
                // "其他". Groups keep first-appearance order: providers A, B, A give A(2), B(1).
                var key = option.Provider.Trim().Length == 0 ? "其他" : option.Provider.Trim();
                if (!buckets.TryGetValue(key, out var bucket))
                {
                    bucket = new List<ModelOption>();
                    buckets[key] = bucket;
                    order.Add(key);
                }
                bucket.Add(option);
            }
            return order.Select(key => new ModelGroup(key, buckets[key])).ToList();
        }
    }

    /// <summary>A menu click is a USER SWITCH — the single door the switch
    /// flow uses, distinct from the `SelectedModel` setter that
    /// <see cref="ApplyModelOptions"/> assigns from the catalog (that
    /// assignment must never re-send the RPC).</summary>
    public void SelectModel(ModelOption option)
    {
        // Option.Current means the choice is already active, so no switch is started. The timeout
        // is restarted before the RPC so the switching state always has a deadline.
        if (!CanPickModel || !IsConnected || option.Current || SelectedAgent is not { } agent) return;
        IsSwitchingModel = true;
        _modelSwitchTimeout.Stop();
        _modelSwitchTimeout.Start();
        ChangeModelAsync(agent.Id, option.Ref);
    }

    /// <summary>Applies a DISPLAY snapshot of the catalog. Never calls
    /// ChangeModelAsync: this is the `SelectedModel` setter's side-effect-free
    /// twin (§2.2).</summary>
    public void ApplyModelOptions(IReadOnlyList<ModelOption> options, string? current, bool switching = false)
    {
        _syncingModel = true;
        ModelOptions.Clear();
        foreach (var option in options) ModelOptions.Add(option);
        // Prefers the option matching the reported current ref, else the one flagged Current. It
        // stays null when neither exists, which leaves the pill on ModelTitle's fallback.
        _selectedModel = ModelOptions.FirstOrDefault(option => option.Ref == current)
            ?? ModelOptions.FirstOrDefault(option => option.Current);
        _modelListArrived = true;
        // Raised while _syncingModel is still true, so a combo that writes SelectedModel back
        // during this notification hits the setter's guard and never sends ChangeModelAsync.
        Raise(nameof(SelectedModel));
        _syncingModel = false;
        // Set after the sync flag drops. switching defaults to false, so a fresh catalog ends a
        // pending switch unless the caller says it is still underway.
        IsSwitchingModel = switching;
        RaiseModelState();
    }

    private void RaiseModelState()
    {
        Raise(nameof(ShowsModelPill));
        Raise(nameof(TakesModelControl));
        Raise(nameof(CanPickModel));
        Raise(nameof(ModelTitle));
        Raise(nameof(HeaderModelText));
        Raise(nameof(ShowsHeaderModel));
        Raise(nameof(ModelHint));
        Raise(nameof(ModelGroups));
        Raise(nameof(HasModelOptions));
        Raise(nameof(ModelMenuNotice));
        Raise(nameof(IsModelListLoading));
        RaiseCreateModelState();
    }

    /// <summary>
    /// This excludes the selected agent, so you cannot relay to the peer you are in. With nothing
    /// selected, every agent is listed.
    /// </summary>
    public IReadOnlyList<AgentSummary> RelayTargets => Agents.Where(agent => agent.Id != SelectedAgent?.Id).ToList();
    public event Action? ExchangeEntering;
    public event Action? ExchangeReturned;
    public event Action? ExchangeReturning;
    public event Action<string>? ScrollToRowRequested;
    public event Action<string>? CenterRowRequested;
    public event Action<int>? OlderLoaded;

    /// <summary>True while THIS agent's @ menu is open: its candidates hold a
    /// choice the Enter key is currently expected to make (NASTR-20).</summary>
    public bool IsMentionOpen => _mention is not null && MentionCandidates.Count > 0;

    /// <summary>Where the capsule overlay starts: the candidate list shares it,
    /// so the two can never disagree about which `@` is being typed.</summary>
    public int MentionAnchorIndex => _mention?.Start ?? -1;

    public MentionChoice? SelectedMention
    {
        get => _selectedMention;
        set => Set(ref _selectedMention, value);
    }

    /// <summary>Test seam: overrides the draft-derived spans so the capsule
    /// overlay can be exercised without injecting keystrokes into the view.</summary>
    public void AssumeMentionSpansForPreview(IReadOnlyList<MentionSpan> spans) => _previewSpans = spans;
    /// <summary>Test seam.</summary>
    public void AssumeSentCapsulesForPreview(string text, IReadOnlyList<CapsuleChip> chips) => _sentCapsules[text] = chips.ToList();

    /// <summary>Every COMPLETE mention of the draft that the user actually
    /// chose: a human, an agent or a capability — but never one that was
    /// typed by hand to look like one (NASTR-20).</summary>
    public IReadOnlyList<MentionSpan> DraftMentionSpans
    {
        get
        {
            if (_previewSpans is not null) return _previewSpans;
            var current = IsGroupConversation ? null : SelectedAgent?.Id;
            var roster = GroupChat.MentionRoster(IsGroupConversation, GroupMembers, RelayTargets);
            // GroupHumanRow carries the human name AND the remark together
            // (Task 3.1): a group mention is its remark, else the name in @xxx.
            var humans = IsGroupConversation ? HumanRows : null;
            return OnlyPicked(MentionChoices.Spans(_draft,
                current is null ? Array.Empty<AgentRoutine>() : _session.RoutinesOf(current),
                _session.Catalog, roster, humans));
        }
    }

    /// <summary>Highlights only what the user really CHOSE — the same
    /// committed set the capsule draft carries — so typing
    /// `@Codex-分析师-37e81` by hand gets no capsule (the 2026-06-22 finding).
    /// Both forms of one name count as ONE choice: `@Codex-分析师` and
    /// `@Codex-分析师-37e81` are the same agent, and the picker is now told to
    /// commit the suffixed name, which the typed form does not carry.</summary>
    private IReadOnlyList<MentionSpan> OnlyPicked(IReadOnlyList<MentionSpan> spans)
    {
        // Without a composer key or any recorded pick, nothing is highlighted. A hand-typed
        // mention therefore never gets a capsule.
        if (spans.Count == 0 || ComposerKey is not { } key || !_pickedMentions.TryGetValue(key, out var picked))
            return Array.Empty<MentionSpan>();
        // A span counts if either its recent key or its entity key was picked, so both name forms
        // of one agent match.
        return spans.Where(span => picked.Contains(span.RecentKey) || picked.Contains(span.Key)).ToList();
    }

    /// <summary>HOW the peer is directed (handoff §6.4 / line 422): the bare
    /// `@` marker colored, the name plain. A plain `@name` on the sent
    /// bubble was a defect — the marker was uncolored.</summary>
    private void RememberSentCapsules(string text)
    {
        // Spans ending past the draft are skipped; Substring would throw on them. Chips are kept
        // only if their name occurs in the sent text, case-insensitively and once per name.
        var names = DraftMentionSpans.Where(span => span.Start + span.Length <= _draft.Length)
            .Select(span => new CapsuleChip(_draft.Substring(span.Start, span.Length), span.Kind, span.Icon, span.Key, span.Label))
            .Where(chip => text.Contains(chip.Name, StringComparison.OrdinalIgnoreCase))
            .DistinctBy(chip => chip.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Nothing is stored without chips, so lookup falls back to an empty list.
        if (names.Count > 0) _sentCapsules[text] = names;
    }

    /// <summary>The recorded CHOICES (kind/key/icon), not the best-first name
    /// re-match — that is what let a plural word paint its capsule (NASTR-29).</summary>
    private IReadOnlyList<CapsuleChip> SentCapsuleNames(string text)
        => _sentCapsules.TryGetValue(text, out var chips) || _sentCapsules.TryGetValue(text.TrimEnd(), out chips) ? chips
            : new List<CapsuleChip>();

    /// <summary>
    /// Recomputes the candidate menu after any edit or caret move.
    /// Guarded by <c>_committingMention</c>: committing rewrites the draft and
    /// WPF then re-fires CaretIndexChanged with the post-insert caret, which
    /// would re-open the menu at the trailing space and steal focus back from
    /// the composer — the visible bug behind "选中后只剩 @".
    /// </summary>
    public void SyncMention(int caret)
    {
        // Forwarded outside the commit guard: `trimmed()` re-measures the
        // trailing whitespace when a message goes out, and WPF re-fires the
        // caret event mid-commit (PHYCLAW-26).
        _lastMentionCaret = caret;
        // The caret is recorded even while committing; only recomputing the menu is suppressed.
        if (_committingMention) return;
        // With interop off, no mention is ever detected, so the menu always closes.
        var query = InteropEnabled ? Mentions.Detect(_draft, caret) : null;
        if (query is null) { CloseMention(); return; }
        // The roster loaded BEFORE this chat's agent answer (the open-switch
        // race, PHYCLAW-04) is the bug: retrying a fetch whose response WAS
        // consumed can never find routines, because the catalog entries just
        // rewrote that answer's downgrade timestamps. Fetch only on genuine
        // ABSENCE — the agent's transport is up but its list never landed —
        // never for an agent that simply has none. SWITCH-gated.
        var agentId = IsGroupConversation ? null : SelectedAgent?.Id;
        // Only when the menu is not already open, so routines are requested once per opening, not
        // per keystroke. The request is not awaited.
        if (agentId is not null && _mention is null
            && _session.SupportsRoutines
            && _session.RoutinesOf(agentId).Count == 0)
            _ = _session.RequestRoutinesAsync(agentId);
        var roster = GroupChat.MentionRoster(IsGroupConversation, GroupMembers, RelayTargets);
        var choices = MentionChoices.Build(roster,
            agentId is null ? Array.Empty<AgentRoutine>() : _session.RoutinesOf(agentId),
            _session.Catalog, query.Filter,
            IsGroupConversation ? HumanRows : null,
            _mentionRecents,
            IsGroupConversation);
        // A query with no matches closes the menu instead of showing an empty one.
        if (choices.Count == 0) { CloseMention(); return; }
        _mention = query;
        // The list is rebuilt only when it changes, so an unchanged list keeps the user's
        // highlight. A changed list resets it to the first row.
        if (!MentionCandidates.SequenceEqual(choices))
        {
            MentionCandidates.Clear();
            foreach (var choice in choices) MentionCandidates.Add(choice);
            SelectedMention = choices[0];
        }
        else if (SelectedMention is null) SelectedMention = choices[0];
        Raise(nameof(IsMentionOpen));
        Raise(nameof(MentionAnchorIndex));
    }

    public void CloseMention()
    {
        // Already closed: returning early avoids raising change notifications on every caret move.
        if (_mention is null && MentionCandidates.Count == 0) return;
        _mention = null;
        MentionCandidates.Clear();
        SelectedMention = null;
        Raise(nameof(IsMentionOpen));
        Raise(nameof(MentionAnchorIndex));
    }

    /// <summary>WeChat-style: ↑/↓ move the highlight; Enter commits the
    /// highlighted row, which is <see cref="SelectedMention"/>.</summary>
    public void MoveMentionSelection(int delta)
    {
        if (MentionCandidates.Count == 0) return;
        // With nothing highlighted, the first row is picked and delta is ignored.
        if (SelectedMention is null) { SelectedMention = MentionCandidates[0]; return; }
        var index = MentionCandidates.IndexOf(SelectedMention);
        var count = MentionCandidates.Count;
        // C#'s % keeps the sign of the left operand, so the extra "+ count, % count" wraps
        // negatives. With count 5: index 0 and delta -1 gives (-1 % 5 + 5) % 5 = 4, the last row.
        // An IndexOf of -1 (the highlight is no longer in the list) with delta +1 lands on row 0.
        SelectedMention = MentionCandidates[((index + delta) % count + count) % count];
    }

    /// <summary>Commits the highlighted choice with the mouse or Tab/Enter.
    /// A capability that needs setup first asks the host to run that setup
    /// instead of inserting a name that means nothing yet (NASTR-20).</summary>
    public int? CommitMention(MentionChoice? choice = null)
    {
        if (choice is null) choice = SelectedMention;
        // No open query or nothing to commit: null tells the caller to leave the caret where it
        // is.
        if (_mention is null || choice is null) return null;
        var (text, caret) = Mentions.Commit(_draft, _mention, choice.InsertText);
        // A choice of an entity the roster knows is CANDIDATE evidence for
        // that entity, not capsule evidence by name alone — an
        // accepted-then-edited mention must not revive as a capsule.
        if (ComposerKey is { } pickedKey)
        {
            // Picks are kept per composer key with ordinal comparison, so one chat's choices never
            // mark another chat's mentions.
            if (!_pickedMentions.TryGetValue(pickedKey, out var pickedSet))
                _pickedMentions[pickedKey] = pickedSet = new(StringComparer.Ordinal);
            pickedSet.Add(choice.RecentKey);
        }
        // Most-recent-first list, without duplicates and capped at 8. Committing an existing key
        // moves it to the front; a ninth distinct key drops the oldest.
        _mentionRecents.Remove(choice.RecentKey);
        _mentionRecents.Insert(0, choice.RecentKey);
        if (_mentionRecents.Count > 8)
            _mentionRecents.RemoveRange(8, _mentionRecents.Count - 8);
        // This guard makes SyncMention ignore the caret events fired by this Draft write.
        _committingMention = true;
        try { Draft = text; }
        finally { _committingMention = false; }
        // The menu closes after the draft is rewritten, so the re-fired caret event cannot reopen
        // it.
        CloseMention();
        // Setup is requested after the name is inserted, with the choice's key.
        if (choice.NeedsSetup) CapabilitySetupRequested?.Invoke(choice.Key);
        // Returns the post-insert caret for the view to place.
        return caret;
    }

    /// <summary>Install a permitted capability for the selected agent (NASTR-38).</summary>
    public event Action<string>? CapabilitySetupRequested;

    public event Action<bool>? ScrollRequested;

    /// <summary>This connection's signed entitlement answer — the one
    /// source the menu's agent line and quota bar read from.</summary>
    public ClientEntitlement? Entitlement => _session.Entitlement;

    /// <summary>是否超额（只读态：不允许上传新附件）。非超额时恒为
    /// <c>false</c>，任何附件交互的行为都和引入本属性之前逐位一致。</summary>
    public bool IsStorageOver => Entitlement?.StorageState == "over";
    public string AgentUsage => Entitlement?.AgentSummary
        ?? $"{Agents.Count} 个 Agent";
    public string StorageUsage => Entitlement?.StorageSummary
        ?? "存储统计中";
    public string AgentStorageHeadline => Entitlement?.AgentStorageHeadline
        ?? $"Agent {Agents.Count} · 存储统计中";

    /// <summary>The single usage menu's rows.</summary>
    public IReadOnlyList<UsageRow> UsageMenuRows
        => EllaRa.Core.App.UsageSummary.MenuRows(Entitlement, Agents.Count);
    public bool CanCreateAgent => Entitlement?.CanCreateAgent ?? false;

    /// <summary>The management page's <b>创建</b> model picker names the SAME
    /// models the new-conversation picker (<c>_+</c>) offers (NASTR-04 §2.4)
    /// — never the unrelated account default rows. Account defaults are a
    /// fallback only until the subscriber's connection catalog is known.</summary>
    public IReadOnlyList<ModelOption> CreateModelOptions
        => AgentCreateModelCopy.Ready(AgentCreateModelCopy.Source(_session.AccountModelOptions, ModelOptions), _session.Placements);
}
