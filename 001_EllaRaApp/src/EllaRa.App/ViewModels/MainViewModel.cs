/*
 * Holds the main window's view-model state and wires it to the client session. The constructor
 * stores the injected services and builds complementary pinned and unpinned views over one
 * conversation list. It then creates every bound command, sets up dispatcher timers for batching,
 * debouncing and timeouts, and subscribes to session, archive, exchange, profile and avatar
 * events. Most session handlers queue their work onto the UI dispatcher with BeginInvoke, so the
 * raising thread never waits. Events that carry several handlers run them in the order they are
 * attached below. An initial SyncAgents, InitVoice and InitCall come last, after every
 * subscription is in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Diagnostics;

using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using EllaRa.Core.App;

using EllaRa.Core.Chat;

using EllaRa.Core.Media;

using EllaRa.Core.Protocol;

using EllaRa.Core.Storage;

using EllaRa.Core.Update;
using EllaRa.Core.Workspace;

using EllaRa.Core.LocalHost;
using System.Linq;
using EllaRa.App.Views;



namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>The name a new agent-to-agent call video is attributed to (the relayed direction's
    /// from), whatever bot's conversation is viewed — folded from every live run's relay order.</summary>
    private string _callAgentName = string.Empty;

    public ObservableCollection<CallCaptionRow> CallCaptions { get; } = new ObservableCollection<CallCaptionRow>();
    public ObservableCollection<CallTaskRow> CallTasks { get; } = new ObservableCollection<CallTaskRow>();

    /// <summary>
    /// Starts as the day key for the moment the view-model is built, so the first day compared
    /// against comes from construction time.
    /// </summary>
    private string _shownDay = ChatTime.DayKey(ChatTime.Now());
    /// <summary>
    /// Keyed with case-sensitive ordinal comparison. The asset maps further down ignore case, so
    /// two ids that differ only in case are separate entries here but one entry there.
    /// </summary>
    private readonly Dictionary<string, int> _unread = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly HashSet<string> _settledRelays = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _lastFinishedReply = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Assumes the window starts active until an activation change says otherwise.
    /// </summary>
    private bool _windowActive = true;
    private string _query = string.Empty;
    private string _draft = string.Empty;
    private readonly ComposerNotice _notice = new ComposerNotice();
    /// <summary>
    /// Starts as Connecting; LoadOlderCommand stays disabled until this becomes Ready.
    /// </summary>
    private ConnectionPhase _phase = ConnectionPhase.Connecting;
    private readonly PendingPinChanges _pendingPins = new PendingPinChanges();
    private bool _isAtBottom = true;
    /// <summary>
    /// Default sidebar width in WPF device-independent units.
    /// </summary>
    private double _sidebarWidth = 318d;
    /// <summary>
    /// NaN stands for a width not yet measured. Any == comparison with NaN is false, so checks
    /// against these two fields have to use double.IsNaN.
    /// </summary>
    private double _transcriptWidth = double.NaN;
    private double _transcriptRowWidth = double.NaN;
    private readonly ComposerSendFlights _sendFlights = new ComposerSendFlights();
    /// <summary>
    /// Per key, the group, placeholder and label of work still awaiting a group result.
    /// </summary>
    private readonly Dictionary<string, (string Group, string Placeholder, string Label)> _groupPending = new Dictionary<string, (string Group, string Placeholder, string Label)>(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _groupWorking = new Dictionary<string, bool>(StringComparer.Ordinal);
    private readonly NewMessageCounter _newMessages = new NewMessageCounter();
    /// <summary>
    /// No comparer is passed, so keys use default string equality, which is ordinal and
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string, List<LocalStep>> _pendingSteps = new Dictionary<string, List<LocalStep>>();

    public ObservableCollection<AgentSummary> Agents { get; } = new ObservableCollection<AgentSummary>();
    public ObservableCollection<ModelOption> ModelOptions { get; } = new ObservableCollection<ModelOption>();
    public ObservableCollection<ConversationRow> Conversations { get; } = new ObservableCollection<ConversationRow>();
    public ObservableCollection<TranscriptRow> Rows { get; } = new ObservableCollection<TranscriptRow>();
    public ObservableCollection<DraftItem> Attachments { get; } = new ObservableCollection<DraftItem>();
    public ObservableCollection<MentionChoice> MentionCandidates { get; } = new ObservableCollection<MentionChoice>();

    private readonly List<string> _mentionRecents = new List<string>();
    private readonly Dictionary<string, HashSet<string>> _pickedMentions = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<CapsuleChip>> _sentCapsules = new Dictionary<string, List<CapsuleChip>>(StringComparer.Ordinal);
    private string _toast = string.Empty;
    private bool _toastShowsCheck = true;
    private IReadOnlyList<string> _workingShown = Array.Empty<string>();
    private string _agentOpError = string.Empty;
    /// <summary>
    /// Asset inventories and their load errors are keyed case-insensitively. An id in any casing
    /// finds the same entry.
    /// </summary>
    private readonly Dictionary<string, AgentAssetInventory> _agentAssets = new Dictionary<string, AgentAssetInventory>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _agentAssetsErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private string _personaNameDraft = string.Empty;
    private string _personaTagsDraft = string.Empty;
    private string _personaDescriptionDraft = string.Empty;
    /// <summary>
    /// Starts as a single U+0000 character rather than empty, so it differs from string.Empty, the
    /// initial value of all three persona draft fields.
    /// </summary>
    private string _personaBaseline = "\0";
    private string _personaError = string.Empty;
    private string _personaHint = string.Empty;
    private string _personaSavingFromName = string.Empty;

    public ObservableCollection<ExchangeItem> ExchangeItems { get; } = new ObservableCollection<ExchangeItem>();

    private readonly HashSet<string> _incidentsReadInMemory = new HashSet<string>(StringComparer.Ordinal);

    public ObservableCollection<ProgressRow> ProgressRows { get; } = new ObservableCollection<ProgressRow>();

    private string _progressHeadline = string.Empty;
    private string _progressDetail = string.Empty;
    private bool _progressExpanded = true;
    private readonly HashSet<string> _pendingBoxRings = new HashSet<string>(StringComparer.Ordinal);
    private IReadOnlyList<SidebarGroup> _sidebarGroups = Array.Empty<SidebarGroup>();
    private readonly Dictionary<string, string> _sidebarGroupOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _collapsedSidebarGroups = new HashSet<string>(StringComparer.Ordinal);

    public ObservableCollection<ExchangeReceiptItem> ExchangeReceipts { get; } = new ObservableCollection<ExchangeReceiptItem>();

    private readonly Dictionary<string, string> _receiptResend = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly HashSet<string> _openReceiptDetails = new HashSet<string>(StringComparer.Ordinal);
    private IReadOnlyList<GrokReceipt> _renderedReceipts = Array.Empty<GrokReceipt>();
    private readonly Dictionary<string, BotTemplateCardRow> _botTemplateRows = new Dictionary<string, BotTemplateCardRow>(StringComparer.Ordinal);
    private readonly Dictionary<string, BotTemplateDraft> _assistantDrafts = new Dictionary<string, BotTemplateDraft>(StringComparer.Ordinal);
    private readonly Dictionary<string, CapabilityCardRow> _credentialRows = new Dictionary<string, CapabilityCardRow>(StringComparer.Ordinal);

    /// <summary>
    /// A replaceable delegate that opens a URL and reports success instead of throwing.
    /// UsageCommand and CapabilityMarketCommand both go through it.
    /// </summary>
    public Func<string, bool> OpenBrowser { get; set; } = url =>
    {
        try
        {
            // UseShellExecute hands the URL to the operating system's registered handler. On .NET
            // Core it defaults to false, and Process.Start with a bare URL then fails.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            // Any exception from the launch becomes false, so the caller decides how to report it.
            return false;
        }
    };

    private readonly Dictionary<string, string> _lastSeen = new Dictionary<string, string>(StringComparer.Ordinal);

    public IReadOnlyList<AgentSummary> TestExtraAgents { get; set; } = Array.Empty<AgentSummary>();

    private string _deviceShareError = string.Empty;

    public ObservableCollection<LibraryRow> LibrarySites { get; } = new ObservableCollection<LibraryRow>();
    public ObservableCollection<LibraryRow> LibraryRepos { get; } = new ObservableCollection<LibraryRow>();
    public ObservableCollection<LibraryRow> LibraryApps { get; } = new ObservableCollection<LibraryRow>();

    private readonly HashSet<string> _downgradedNeeds = new HashSet<string>(StringComparer.Ordinal);
    private string _mainBotSettingsError = string.Empty;

    public ObservableCollection<HiddenBotRow> HiddenBots { get; } = new ObservableCollection<HiddenBotRow>();

    private readonly ReadVisibility _readVisibility = new ReadVisibility();

    public ObservableCollection<RoutineRow> Routines { get; } = new ObservableCollection<RoutineRow>();

    private string _workspacePath = string.Empty;
    private string _workspaceError = string.Empty;

    public ObservableCollection<WorkspaceEntry> WorkspaceEntries { get; } = new ObservableCollection<WorkspaceEntry>();
    public ObservableCollection<WorkspaceCrumb> WorkspaceCrumbs { get; } = new ObservableCollection<WorkspaceCrumb>();
    public ObservableCollection<WorkspaceDevice> ScreenDevices { get; } = new ObservableCollection<WorkspaceDevice>();
    public ObservableCollection<WorkspaceDevice> AccountDevices { get; } = new ObservableCollection<WorkspaceDevice>();
    public ObservableCollection<AccountDeviceItem> AccountOnlineDevices { get; } = new ObservableCollection<AccountDeviceItem>();
    public ObservableCollection<AccountDeviceItem> AccountOfflineDevices { get; } = new ObservableCollection<AccountDeviceItem>();

    private string _previewPath = string.Empty;
    private string _previewError = string.Empty;
    private readonly WorkspaceNode _workspaceRoot = new WorkspaceNode(string.Empty);
    private readonly List<string> _screenBack = new List<string>();
    private readonly List<string> _screenForward = new List<string>();
    private bool _screenGrid = true;
    private string _transcriptSearchQuery = string.Empty;
    /// <summary>
    /// Starts at 1 rather than 0.
    /// </summary>
    private int _revealWatchToken = 1;

    public ObservableCollection<SearchHitRow> MessageHits { get; } = new ObservableCollection<SearchHitRow>();
    public ObservableCollection<SearchHitRow> TranscriptSearchHits { get; } = new ObservableCollection<SearchHitRow>();
    public ObservableCollection<SharedSpace> OwnedSpaces { get; } = new ObservableCollection<SharedSpace>();
    public ObservableCollection<SharedSpace> JoinedSpaces { get; } = new ObservableCollection<SharedSpace>();
    public ObservableCollection<SharedSpaceInvite> SpaceInvites { get; } = new ObservableCollection<SharedSpaceInvite>();

    private PendingUpdate _pendingUpdate = PendingUpdate.None;
    private string _updatedNotice = string.Empty;
    /// <summary>
    /// Five bar heights, each starting at 3, paired one-to-one with the five voice levels below.
    /// Both arrays must stay the same length.
    /// </summary>
    private readonly double[] _voiceBars = Enumerable.Repeat(3d, 5).ToArray();
    private readonly float[] _voiceLevels = new float[5];
    private VoicePreviewSnapshot _previewSnapshot = VoicePreviewSnapshot.Idle;

    public ObservableCollection<VoicePickerRow> VoiceRows { get; } = new ObservableCollection<VoicePickerRow>();

    /// <summary>
    /// archive falls back to the session's own store and exchange to a fresh AgentExchangeStore.
    /// Callers can still inject either one.
    /// </summary>
    public MainViewModel(ClientSession session, Dispatcher dispatcher, AgentProfileStore profiles, AvatarCache avatars, ArchiveStore? archive = null, AgentExchangeStore? exchange = null)
    {
        _session = session;
        _dispatcher = dispatcher;
        _profiles = profiles;
        _avatars = avatars;
        _archive = archive ?? session.Archive;
        _exchange = exchange ?? new AgentExchangeStore();

        // Both views wrap the same Conversations collection with opposite Pinned filters, so each
        // row appears in exactly one of them. A view re-applies its filter on collection changes
        // or a Refresh, not when Pinned flips on a row already in it.
        var pinned = new ListCollectionView(Conversations) { Filter = o => ((ConversationRow)o).Pinned };
        PinnedConversations = pinned;
        var rest = new ListCollectionView(Conversations) { Filter = o => !((ConversationRow)o).Pinned };
        UnpinnedConversations = rest;
        OpenSharedSpacesCommand = new RelayCommand(OpenSharedSpaces);

        SendCommand = new RelayCommand(SendFromComposer, CanSend);
        // Stays enabled while a run is working, and also while the session still holds queued
        // sends for RequestTarget, so a send can be stopped before any reply begins.
        AbortCommand = new AsyncCommand(
            StopAsync,
            () => IsWorking || (RequestTarget is { } target && _session.PendingCount(target) > 0));   // still armed while sending
        // Older history loads only when no load is in progress, the connection is Ready, and the
        // session is not local.
        LoadOlderCommand = new AsyncCommand(LoadOlderAsync, () => !IsLoadingOlder && _phase == ConnectionPhase.Ready && !IsLocalSession);
        SettingsCommand = new RelayCommand<string?>(Open);
        // Opens the usage page through OpenBrowser. The bool it returns is ignored here.
        UsageCommand = new RelayCommand(() => OpenBrowser("https://portal.example/app/cost"));
        AttachCommand = new RelayCommand(PickAttachments, () => CanAttach);
        // The two screenshot commands share one CanExecute and differ only in the flag passed to
        // TakeScreenshot.
        ScreenshotCommand = new RelayCommand(() => TakeScreenshot(false), CanAttachScreenshot);
        ScreenshotHiddenCommand = new RelayCommand(() => TakeScreenshot(true), CanAttachScreenshot);
        DismissWarningCommand = new RelayCommand(() => IsWarningDismissed = true);
        ToggleProgressCommand = new RelayCommand(() => ProgressExpanded = !ProgressExpanded);
        // With no subscriber, the null-conditional call does nothing.
        ScrollToBottomCommand = new RelayCommand(() => ScrollRequested?.Invoke(true));
        DismissUnseenCommand = new RelayCommand(() => MarkUnseenDone(SelectedAgentId));
        StarterCommand = new RelayCommand<string?>(UseStarter);
        OnboardingCommand = new RelayCommand<string?>(UseOnboarding);
        NewConversationCommand = new AsyncCommand(NewConversationAsync, () => SelectedRow is not null);
        ToggleInspectorCommand = new RelayCommand(ToggleInspector, () => SelectedTab is MainTab.Conversation or MainTab.Bootstrap);
        // Enabled only while _retryable is set.
        RetryCommand = new RelayCommand(() => _session.RetryNow(), () => _retryable);
        UpdateNowCommand = new RelayCommand(() => InstallUpdateCommand.Execute(null));
        // Clears both the pending update and the updated notice, then raises UpdateBannerVisible
        // once for both.
        DismissBannerCommand = new RelayCommand(() => { _pendingUpdate = PendingUpdate.None; _updatedNotice = string.Empty; Raise(nameof(UpdateBannerVisible)); });
        CancelReplyCommand = new RelayCommand(() => ReplyTarget = null, () => ReplyTarget is not null);
        CloseInspectorCommand = new RelayCommand(() => IsInspectorOpen = false);
        // Both avatar commands need a server profile and no avatar operation in flight.
        PickAvatarCommand = new RelayCommand(PickAvatar, () => _hasServerProfile && !_avatarBusy);
        ResetAvatarCommand = new RelayCommand(ResetAvatar, () => _hasServerProfile && !_avatarBusy);
        TogglePinCommand = new RelayCommand<ConversationRow?>(TogglePin);
        ToggleUnreadCommand = new RelayCommand<ConversationRow?>(ToggleUnread);
        CopyAgentIdCommand = new RelayCommand<ConversationRow?>(CopyAgentId);
        CopyBotIdCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null && IsBotRow(row)) Clipboard.SetText(row.Id); });
        // Copies ActiveId only when IsMainBotMessage holds; otherwise it does nothing.
        CopySelectedBotIdCommand = new RelayCommand(() => { if (IsMainBotMessage) Clipboard.SetText(ActiveId); });
        CopySelectedGroupIdCommand = new RelayCommand(CopySelectedGroupId, () => IsGroupSettings);
        HideRowCommand = new RelayCommand<ConversationRow?>(HideRow);
        NewConversationForRowCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null) _ = NewConversationForRowAsync(row); });
        RenameBotCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null) BeginRenameRow(row); });
        DeleteBotCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null) ConfirmDeleteRow(row); });
        MoveToNewGroupCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null) MoveToNewGroup(row); });
        // The parameter is the target group, but the bot moved is the current SelectedRow, and
        // only if that row is a bot.
        MoveToGroupCommand = new RelayCommand<SidebarGroupChoice?>(choice => { if (choice is not null && SelectedRow is { } row && IsBotRow(row)) MoveBotToGroup(row.Id, choice.Id); });
        RemoveFromGroupCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null && IsBotRow(row)) RemoveBotFromGroup(row.Id); });
        ToggleMainBotCommand = new RelayCommand<ConversationRow?>(ToggleMainBot);
        RenameSidebarGroupCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null) BeginRenameGroup(row); });
        // A sidebar group header with an id only raises DeleteSidebarGroupRequested and leaves the
        // actual deletion to its handler. Any other non-null row goes straight to DeleteGroup.
        DeleteSidebarGroupCommand = new RelayCommand<ConversationRow?>(row => { if (row is { IsSidebarGroupHeader: true, SidebarGroupId: { } groupId }) DeleteSidebarGroupRequested?.Invoke(groupId); else if (row is not null) DeleteGroup(row); });
        UnhideOneCommand = new RelayCommand<HiddenBotRow?>(UnhideOne);
        OpenHiddenCommand = new RelayCommand<HiddenBotRow?>(OpenHidden);
        // Can expand only when hidden bots are visible and there are more of them than
        // HiddenBotRow.MaxVisibleRows. With exactly MaxVisibleRows there is nothing to expand.
        ToggleHiddenExpandedCommand = new RelayCommand(() => IsHiddenExpanded = !IsHiddenExpanded,
            () => HiddenBotsVisible && HiddenBots.Count > HiddenBotRow.MaxVisibleRows);
        ToggleGroupCollapseCommand = new RelayCommand<ConversationRow?>(ToggleGroupCollapse);
        PickAvatarForCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null) _ = PickAvatarForAsync(row); });
        ResetAvatarForCommand = new RelayCommand<ConversationRow?>(row => { if (row is not null) _ = ResetAvatarForAsync(row); });
        UnhideAllCommand = new RelayCommand(UnhideAll, () => HiddenBots.Count > 0);
        ReturnToLiveCommand = new RelayCommand(ReturnToLive, () => IsHistorical);
        DeleteArchiveCommand = new RelayCommand<string?>(DeleteArchive);
        ManageAgentsCommand = new RelayCommand(OpenAgentManager);
        // Disabled while a create is in flight. The agent-op timeout tick resets _groupBusy so the
        // command can come back.
        CreateGroupCommand = new RelayCommand(OpenCreateGroup, () => _groupBusy != GroupBusyAction.Create);
        // Opens the capabilities page, then reloads the catalog right away, whether or not the
        // browser opened.
        CapabilityMarketCommand = new RelayCommand(() => { OpenBrowser("https://portal.example/app/capabilities"); CapabilityCatalog.Reload(); });
        ExchangeLogCommand = new RelayCommand(() => { ExchangeView.Refresh(); OpenTab(MainTab.Exchange); });
        CloseExchangeCommand = new RelayCommand(CloseExchange, () => SelectedTab is MainTab.Exchange);
        // Executes only when the target contains one of two path fragments, matched without regard
        // to case. A null target is refused.
        OpenExchangeCommand = new RelayCommand<string?>(OpenExchange,
            target => target is not null && (target.Contains("/app/capabilities", StringComparison.OrdinalIgnoreCase) || target.Contains("/app/cost", StringComparison.OrdinalIgnoreCase)));
        OpenGroupSettingsCommand = new RelayCommand(() => OpenTab(MainTab.Settings), () => IsGroupSettings);
        // Bundles the callbacks that message rows use for names, questions, navigation, mentions,
        // links, deletes and capsules. Cancelling a question discards its task.
        _hooks = new MessageHooks(NameOf, AnswerQuestion, questionId => _ = _session.CancelQuestionAsync(questionId),
            OpenGroupById, OpenAgentById,
            MentionNames,
            OpenConfirmLink, CanDeleteMessage, AskDeleteMessage, SentCapsuleNames);
        // Both persona commands stay disabled while a save is running. The save timeout below
        // clears that flag.
        EditPersonaCommand = new RelayCommand<AgentSummary?>(a => { if (a?.Id is { } id) BeginPersonaEdit(id); }, a => a?.Id is not null && !_personaSaving);
        SavePersonaCommand = new RelayCommand(SavePersona, () => IsPersonaDirty && !_personaSaving);
        DeleteGroupCommand = new RelayCommand<ConversationRow?>(DeleteGroup);
        AddGroupMemberCommand = new RelayCommand<AgentSummary?>(AddGroupMember);
        // Disabled once only one member remains, so a group is never left empty through this
        // command.
        RemoveGroupMemberCommand = new RelayCommand<AgentSummary?>(RemoveGroupMember, a => a?.Id is not null && _groupMembers.Count > 1);
        ToggleAddMembersCommand = new RelayCommand(() => IsAddingMembers = !IsAddingMembers, () => IsGroupSettings);
        ToggleSidebarCommand = new RelayCommand(() => IsSidebarOpen = !IsSidebarOpen);

        _avatars.Changed += OnAvatarChanged;
        // Batches message refreshes. At 60 ms a tick fires at most about 16 times a second. The
        // timer is only created here; its Tick flushes buffered messages.
        _coalesce = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(60) };   // VM-10: bound wakeups/second
        _coalesce.Tick += (_, _) => FlushMessages();
        // Started immediately and left running. Every 15 seconds it prunes expired entries, then
        // flushes messages so the pruning shows.
        _waiting = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(15) };          // ST-02
        _waiting.Tick += (_, _) => { PruneExpired(true); FlushMessages(); };
        _waiting.Start();
        // Ticks each second while a collaboration attribution is pending, rebuilding the call
        // video frames. On the first tick with nothing pending it stops itself.
        _collaborationRecheck = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _collaborationRecheck.Tick += (_, _) =>
        {
            if (!_collaborationAttributionPending)
                StopCollaborationRecheck();
            else
                RebuildCallVideoFrames();
        };
        _collaborationRecheck.Start();
        InitSearch();
        // Debounces preference saves. The tick stops the timer before saving, so one arming gives
        // exactly one write.
        _draftSave = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(400) };
        _draftSave.Tick += (_, _) =>
        {
            _draftSave.Stop();
            DevicePrefsStore.Save(_prefs);   // prefs live in their own file now — never a whole-settings rewrite
        };
        // BM-34 (H2): never trust a fire-and-forget. Arm only in SendModelRequest after a successful
        // dispatch; any terminal Models event ends it; no response within the window → retryable error.
        _modelSwitchTimeout = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(20) };
        _modelSwitchTimeout.Tick += (_, _) => EndModelSwitch(null);
        // AC-11 (H2): the same contract for agent add/remove — a request that vanishes must not leave
        // the busy state on, and the stale connect timer is disarmed when the busy flag drops.
        _agentOpTimeout = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = AgentOpCopy.CreateTimeout };
        // The tick reads AgentListBusy before clearing it. Reordering these lines would always
        // pick NoChange, because the flag would already be false.
        _agentOpTimeout.Tick += (_, _) =>
        {
            string message = AgentListBusy ? AgentOpCopy.TimedOut : AgentOpCopy.NoChange;
            _groupBusy = GroupBusyAction.None;   // a stuck create must not leave Create disabled
            AgentListBusy = false;   // the banner announces it; refresh so the list un-freezes either way
            // The forced refresh runs unawaited, so the tick never blocks the dispatcher.
            _ = _session.RefreshAgentsAsync(force: true);
            _agentOpError = message;
            Raise(nameof(AgentOpError));
            Raise(nameof(GroupSettingsError));
        };
        // A 350 ms delay before MaybeRevealBlocking decides whether the blocking view should show.
        _blockingReveal = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(350) };
        _blockingReveal.Tick += (_, _) => MaybeRevealBlocking();
        _personaSaveTimeout = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(20) };
        // On timeout it clears the saving state, sets the error and forces an agent refresh.
        // InvalidateRequerySuggested then makes WPF re-check CanExecute, so the persona commands
        // re-enable.
        _personaSaveTimeout.Tick += (_, _) => { _personaSaveTimeout.Stop(); _personaSaving = false; _personaSavingFromName = string.Empty; _personaError = "Timed out — try again"; _personaHint = string.Empty; _ = _session.RefreshAgentsAsync(force: true); Raise(nameof(IsPersonaSaving)); Raise(nameof(PersonaError)); Raise(nameof(PersonaHint)); CommandManager.InvalidateRequerySuggested(); };
        // Archive changes are queued onto the dispatcher. A local session reloads images;
        // otherwise the history for the current selection is refreshed.
        _archive.Changed += () => _dispatcher.BeginInvoke(() => { if (IsLocalSession) LoadImages(); else RefreshHistoryForSelection(); });
        _session.GroupRelayFinished += GroupRelayFinished;
        _session.GroupsChanged += () => _ = RefreshGroupHumansAsync();
        InitGroupHumans();
        InitShares();
        _session.SpacesChanged += () => _dispatcher.BeginInvoke(SpacesChangedHandler);
        _session.SharedSpacesPushed += () => { _ = RefreshSharedSpacesAsync(); if (IsLocalSession) _ = ReloadLocalThreadAsync(); };
        _session.SpaceInviteArrived += id => _dispatcher.BeginInvoke(() => SpaceInviteArrived(id));
        _session.SpaceFailed += (id, error) => _dispatcher.BeginInvoke(() => SpaceFailed(id, error));
        _session.GroupMessagesChanged += id => _ = LoadSelectedGroupHumansAsync(id);
        _session.GroupMessageReceived += (groupId, message) => _dispatcher.BeginInvoke(() => GroupHumanReceived(groupId, message));
        _session.GroupCreated += (operationId, group) => _dispatcher.BeginInvoke(() => GroupCreated(operationId, group));
        // The error code is dropped, and the remaining arguments are reordered into GroupFailed's
        // operation id, group id and message order.
        _session.GroupError += (_, message, groupId, operationId) => _dispatcher.BeginInvoke(() => GroupFailed(operationId, groupId, message));   // 核心按 (code, text, groupId, requestId) 发
        _session.ExchangeRecorded += OnSessionExchangeChanged;
        // The authoritative "who is this turn addressed to" — applied BEFORE the timeline handlers below
        // (RunsChanged, ActivityChanged, ...) so any footer those raise is already built against the real
        // pair instead of the viewed pair the local agent stream first echoes back (BM-42).
        _session.RelayRunObserved += OnSessionRunObserved;
        // CM-1: the phase strip rides the live display always; Timeline stays the live-card's off-switch
        // (which is what the .waiting stance is still migrating behind).
        _session.ProgressChanged += _ => _dispatcher.BeginInvoke(RebuildForkChips);
        // A second ProgressChanged handler, run after the queued fork-chip rebuild is scheduled.
        _session.ProgressChanged += OnSessionProgressPatched;
        _exchange.Changed += OnExchangeChanged;
        // Runs once at construction with the current local time, before any exchange change
        // arrives from the session.
        _exchange.Expire(DateTimeOffset.Now);
        // Rows is always the same instance, so this handler does its work only while _chatItems
        // refers to it. It then raises HasMessages, prunes history images and refreshes two
        // commands.
        Rows.CollectionChanged += (_, _) => { if (ReferenceEquals(Rows, _chatItems)) { Raise(nameof(HasMessages)); PruneHistoryImages(); UpForkCommand.Refresh(); SelectAllCommand.Refresh(); } };
        Rows.CollectionChanged += OnMessagesChanged;
        Conversations.CollectionChanged += (_, _) => RebuildForkChips();   // group task text resolves member ids
        Conversations.CollectionChanged += OnRowsChanged;
        // AG-23: the dropdown reflects the roster's order — refresh on either events.
        Agents.CollectionChanged += (_, _) => { if (_historyFilter is null) ApplyConversationOrder(); Raise(nameof(AgentMenuItems)); Raise(nameof(CurrentAgentInitial)); Raise(nameof(HasAgentFilters)); };
        Agents.CollectionChanged += OnAgentsChanging;
        _session.AgentsChanged += () => _dispatcher.BeginInvoke(() =>
        {
            // Exchange entries are narrowed to the current agent ids first, then the roster is
            // synced from the session.
            _exchange.RetainAgentIds(_session.Agents.Select(a => a.Id));
            SyncAgents();
            if (IsLocalSession) _ = ReloadLocalThreadAsync();
            else if (_matchListOnAgents)
            {
                // The flag is cleared before re-applying, so one arming triggers exactly one
                // re-run of the message search or row order.
                _matchListOnAgents = false;
                if (_messageFilter is not null) ApplyMessageSearch();
                else if (_agentFilter is not null) ApplyRowOrder();
            }
        });
        // Only the selected conversation is re-read and rebuilt. Changes to other ids fall through
        // to the unread handler added next.
        _session.MessagesChanged += id => _dispatcher.BeginInvoke(() => { if (id == SelectedAgentId) { _messages = _session.MessagesOf(id); Rebuild(); } });
        _session.MessagesChanged += OnUnread;   // 别的会话来了新回复：记未读、交给提醒
        _session.SendRejected += OnDelivery;
        _session.MessageDeleteFailed += id => _dispatcher.BeginInvoke(UpdateTimeline);   // DE-22: row stays; refusal surfaces in Activity
        _session.AgentForbidden += id => _dispatcher.BeginInvoke(() => OnAgentForbidden(id));   // AP-13: revert Access speculation
        _session.AgentForbidden += OnAssignmentRejected;
        _session.PhaseChanged += OnConnection;
        _session.ControlChanged += OnControl;
        _session.CatalogChanged += () => _dispatcher.BeginInvoke(() => UpdateTimeline());
        _session.CatalogChanged += OnCatalog;
        _session.CapabilityFailed += OnCapabilityFailed;
        _session.CredentialFailed += (operationId, message) => _dispatcher.BeginInvoke(() => CredentialFailed(operationId, message));
        _session.PublicCatalogChanged += OnPublicEvent;
        _session.PublicSearchResults += OnPublicSearchResult;
        _session.BotTemplatesChanged += OnBotEvent;
        _session.BotImported += OnBotImported;
        _session.BotFailed += OnBotError;
        _session.BotFailedWithCode += OnBotErrorCode;  // GG-05 coded refusal
        _session.BotDraftReady += OnBotDraftReady;   // AL-10 Build-with-Assistant arrived
        _session.BotPublished += OnBotPublishResult;   // AN-25 Publish succeeded
        _session.BotTemplateDeleted += OnBotTemplateUnpublished;   // AN-30 Delete succeeded
        _session.BotRoutinesToggled += OnBotRoutinesResult;   // YH-17 Run-now / Pause / Resume
        WireRoutines();
        _session.BotTemplateFetched += OnBotTemplateGet;   // AL-09/10 open a Library row / banner opens Bot Creation to Edit
        _session.SessionStatusChanged += OnSessionPresenceChanged;   // BM-36a: the Working dot
        _session.ActivityChanged += aid => _dispatcher.BeginInvoke(() =>
        {
            var activity = _session.ActivityOf(aid);
            if (activity is not null) UpdateActivity(aid, activity);
            // For the selected agent this refreshes assets, the working label and the busy text.
            // Any other agent's change marks an unseen Done instead.
            if (aid == SelectedAgentId) { RefreshAgentAssetsIfActivity(aid, activity); Raise(nameof(WorkingLabel)); UpdateBusyText(); }   // AS-08
            else MarkUnseenDone(aid);   // OH-25: a run finished off-screen → unseen Done
        });
        _session.ActivityChanged += OnSessionActivityChanged;   // Bloub 情绪跟着活动重算
        _session.ConversationWorkChanged += aid => _dispatcher.BeginInvoke(() =>
        {
            // PM-19: hold the spinner down through an active relayed video too, which is how long the
            // visible chat sits waiting on the far agent — the same arrangement the idle pause has.
            if (aid == SelectedAgentId) { if (ShowsWaiting) _workingHeldUntil = DateTimeOffset.UtcNow.Add(PauseHold); Raise(nameof(WorkingLabel)); UpdateBusyText(); }
        });
        _session.ConversationWorkChanged += OnSessionNeedsChanged;
        _session.ConversationPrefsChanged += OnSessionConversationPreferencesChanged;
        _session.ConversationReadsChanged += () => _dispatcher.BeginInvoke(ApplyReadSummaries);
        // Not queued on the dispatcher; the gate task is discarded.
        _session.ConversationReadsChanged += () => _ = _readVisibility.GateAsync(BlockingSummario, () => IsSummarioBlockedFocus);   // YH-07: same gate for the blocking alert's Read row
        _session.LocalStepPerformed += (_, step) => _dispatcher.BeginInvoke(() => RecordRoutinePerformed(step));   // YH-16: the Routines list's Performed-by line; also gates a bot's "has sent" out of the footer
        _session.LocalStepPerformed += OnLocalStep;
        // AG-05/06: a queued create is shown until its conversation arrives or cancel+25s+bare proof
        // clears it. The stuck timer is disarmed when the form drops. The search name ride-along learns
        // its id from the ack. CM-17: a recovered create replaces its temporary row with the exact one.
        _session.NewConversationPendingChanged += id => _dispatcher.BeginInvoke(() => { if (id is not null) { _pendingAgentId = id; ApplyConversationPrefs(id.ToLowerInvariant()); } });
        _session.NewConversationPendingChanged += OnConversationOpenAcceptedReceived;
        // The toast shows only when the timed-out id matches the pending id without regard to case
        // and the stuck state is showing.
        _session.NewConversationTimedOut += id => _dispatcher.BeginInvoke(() => { if (_pendingAgentId is not null && string.Equals(_pendingAgentId, id, StringComparison.OrdinalIgnoreCase) && ShowsNewConversationStuck) { Toast("New bot isn't ready yet — try again"); Raise(nameof(NewConversationStuck)); } });
        _session.NewConversationTimedOut += OnConversationOpenFailureShown;
        // The temporary row is replaced under its remembered local name, or an empty name if none
        // was kept, and the recovered agent is selected.
        _session.NewConversationRecovered += id => _dispatcher.BeginInvoke(() => { ReplaceLocalRowWithAgent(id, _localNames.TryGetValue(id, out var name) ? name : string.Empty); SelectRow(id); });
        _session.NewConversationRecovered += OnConversationOpenFailureDismissed;
        _profiles.Changed += OnProfilesChanged;
        _profiles.HiddenChanged += OnHiddenChanged;
        // Runs after every subscription above, so the first roster sync and any changes raised
        // during it reach the handlers already wired.
        SyncAgents();
        InitVoice();
        InitCall();
    }
}
