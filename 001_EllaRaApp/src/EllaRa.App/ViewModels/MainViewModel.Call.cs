/*
 * Drives the voice-call part of the main window and lets a user pick an avatar preset for an
 * agent. InitCall builds one VoiceCall with WASAPI capture and playback factories and marshals
 * each Changed snapshot onto the dispatcher. ApplyCallSnapshot stores that snapshot, rebuilds the
 * caption and task lists from it, and starts or stops two timers: a 33 ms meter tick and a 1 s
 * clock tick. Every call flag the view binds to is derived from the stored snapshot plus a few
 * local fields (tray open, failure card copy). Commands are created lazily and check the same
 * flags in their can-execute predicates, so StartCall and friends do nothing until InitCall has
 * set _call.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Media;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Ui;
using EllaRa.Core.Workspace;
using EllaRa.App.Views;
using EllaRa.Platform.Windows;
using Microsoft.Win32;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>
    /// Maximum length of a task row's text, ellipsis included; Truncate cuts longer requests to 59
    /// characters plus "…".
    /// </summary>
    public const int CallTaskTextLimit = 60;

    /// <summary>
    /// Created once by InitCall; when it is null, StartCall and HangUpCall return without acting.
    /// </summary>
    private EllaRa.Core.Chat.VoiceCall? _call;
    /// <summary>
    /// Last snapshot accepted by ApplyCallSnapshot; null before the first call, and the source of
    /// IsInCall, mute, state and elapsed time.
    /// </summary>
    private EllaRa.Core.Chat.VoiceCallSnapshot? _callSnapshot;
    /// <summary>
    /// Name-independent copy of the agent's avatar taken at call start, so the island and capsule
    /// keep showing it even after the selection changes.
    /// </summary>
    private Uri? _callAgentAvatar;
    private bool _callTranscriptOpen;
    /// <summary>
    /// Title and detail of the end/failure card; a non-null title while not in a call is what makes
    /// the card visible.
    /// </summary>
    private string? _callFailureTitle;
    private string? _callFailureDetail;
    /// <summary>
    /// Chooses between the card's microphone-settings button and its plain close button.
    /// </summary>
    private bool _callNeedsMicSettings;
    private DispatcherTimer? _callLevelTick;
    /// <summary>
    /// Smoothed meter values updated by OnLevelTick, not the raw levels read from the call.
    /// </summary>
    private double _callMicLevel;
    private double _callSpeakerLevel;
    /// <summary>
    /// When true the call button is hidden regardless of agent or connection.
    /// </summary>
    private bool _callDisposed;
    private DispatcherTimer? _callTick;
    private RelayCommand? _startCallCommand;
    private RelayCommand? _hangUpCallCommand;
    private RelayCommand? _toggleCallMuteCommand;
    private RelayCommand? _toggleCallTranscriptCommand;
    private RelayCommand? _toggleCallSettingsCommand;
    private RelayCommand? _returnToCallCommand;
    private RelayCommand? _dismissCallFailureCommand;
    private RelayCommand? _openMicSettingsCommand;
    private ComputerView _computerView;
    private DispatcherTimer? _computerPoll;
    private string? _computerPageAgent;
    private int _computerPageGen;
    private bool _computerPollBusy;
    private ComputerStatus _computerPageStatus;
    private ImageSource? _computerScreen;
    private DateTimeOffset? _computerWakingSince;
    private bool _computerWakeEnables;
    private RelayCommand? _showComputerPage;
    private AsyncCommand? _computerCardCommand;
    private AsyncCommand? _openComputerScreenCommand;
    private string? _computerScreenNote;
    private readonly ClientSession _session;
    private readonly Dispatcher _dispatcher;
    private readonly AgentProfileStore _profiles;
    private readonly AvatarCache _avatars;
    private readonly ArchiveStore _archive;
    private readonly AgentExchangeStore _exchange;
    private readonly DispatcherTimer _coalesce;
    private readonly DispatcherTimer _waiting;
    private readonly DispatcherTimer _collaborationRecheck;
    private readonly DispatcherTimer _draftSave;
    private int _badgeCount;
    private AgentSummary? _selectedAgent;
    private ConversationRow _selectedConversation;
    private MentionQuery _mention;
    private MentionChoice _selectedMention;
    private bool _committingMention;
    private string? _replyQuote;
    private string? _phaseDetail;
    private bool _bannerDismissed;
    private bool _isConnected;
    private bool _switching;
    private bool _isDropTargeted;
    private int _queuedCount;
    private bool _isStreaming;
    private bool _showsInspector;
    private bool _isSidebarRail;
    private bool _restoreSidebarWhenDrawerCloses;
    private bool _sidebarDragging;
    private bool _sidebarDragStartedAsRail;
    private double _sidebarDragStartWidth;
    private double _sidebarDragTotal;
    private double? _transcriptWidthPending;
    private string? _pendingAgentId;
    private string? _viewingArchiveId;
    private string? _renderedArchiveId;
    private string? _exchangePeerId;
    private CollaborationDivider _exchangeDivider;
    private string? _renderedExchangeKey;
    private string? _draftOwnerId;
    private bool _restoringDraft;
    private string? _lastSendFingerprint;
    private SendRefill.Refilled _refilledFailure;
    private DateTimeOffset _lastSendAt;
    private bool _syncingConversations;
    private bool _conversationSyncPending;
    private string? _selectedGroupId;
    private string? _renderedGroupKey;
    private string? _pendingGroupCreateRequest;
    private ModelOption _selectedModel;
    private bool _modelListArrived;
    private ModelOption _selectedCreateModel;
    private string? _newAgentDefaultModel;
    private ICollectionView? _createModelView;
    private string? _rosterModel;
    private bool _syncingModel;
    private bool _switchingModel;
    private readonly DispatcherTimer _modelSwitchTimeout;
    private string? _modelWarning;
    private readonly DispatcherTimer _blockingReveal;
    private readonly DispatcherTimer _personaSaveTimeout;
    private readonly DispatcherTimer _agentOpTimeout;
    private int _unseenWhileScrolledAway;
    private int _lastMentionCaret;
    private IReadOnlyList<MentionSpan>? _previewSpans;
    private PlacementOption _selectedPlacement;
    private bool _isSidebarSearchOpen;
    private int? _previewUnreadIncidents;
    private DispatcherTimer? _bannerTimer;
    private string? _preparingFirstMessageAgentId;
    private DateTime _preparingFirstMessageSince;
    public const string OfflineQueuedWarning = "没连上服务器，这条连上后自动发出";
    private DispatcherTimer? _toastTimer;
    private bool _screenshotKeyTaken;
    private bool _addingGroupMembers;
    private AgentOp _agentOp;
    private bool _selectCreatedAgent;
    private string? _lastAssetsRequest;
    private bool _personaSaving;
    private bool _blockingOverlayVisible;
    private string? _personaSavingAgentId;
    private string? _personaSavedBaseline;
    private DateTimeOffset? _personaSavedAt;
    private bool _exchangeShowsAll;
    private UiPreferences _incidentReads;
    private ExchangeItem _incidentDetail;
    private bool _exchangeShowsIncidents;
    private DispatcherTimer? _bloubMoodTimer;
    private string? _lastBloubDiag;
    private string? _primaryKey;
    internal const double SidebarRowFaceBox = 38d;
    private string? _resendInFlight;
    private string? _publishingCardId;
    private DispatcherTimer? _credentialTick;
    private readonly MessageHooks _hooks;
    private IReadOnlyList<MentionName>? _mentionNames;
    private string? _pendingOpenGroupId;
    private string? _viewingKey;
    private string? _unreadAnchorId;
    private string? _unreadRowId;
    private bool _scrollToUnread;
    public const string TestAgentPrefix = "qa-pin-";
    private string? _shareExpandedDeviceId;
    private RelayCommand? _showLibraryPage;
    private RelayCommand? _inviteFriends;
    private RelayCommand<string>? _openFilePath;
    private RelayCommand<string>? _openLibraryUrl;
    private RelayCommand<string>? _openSender;
    private string? _libraryAgentId;
    private bool _libraryHooked;
    private bool _primaryKnown;
    private bool _introShownThisRun;
    private bool _introMarkSent;
    private bool _startupPrimaryPending;
    private string? _startupLastPending;
    private bool _startupBeforePrefs;
    private bool _autoSelecting;
    private bool? _pendingDailyReport;
    private string? _pendingDailyTime;
    private bool _hiddenExpanded;
    private QuoteJumpState _quoteJump;
    private DispatcherTimer? _quoteJumpTimer;
    private RelayCommand<MessageItem>? _jumpToQuoteCommand;
    private string? _readSuppressedKey;
    private ReadTarget _readTarget;
    private string? _readTargetKey;
    private string? _routinesAgentId;
    private DateTimeOffset _routinesFetchedAt;
    private bool _routinesLoading;
    private bool _routinesLoaded;
    private string? _routinesError;
    private const string TestRoutinePrefix = "qa-rt-";
    private RelayCommand? _toggleRoutinesExpanded;
    private bool? _routinesExpandedChoice;
    private string _libraryNote = string.Empty;
    private InspectorPage _inspectorPage;
    private bool _workspaceLoading;
    private bool _showsHiddenFiles;
    private WorkspaceEntry _selectedEntry;
    private bool _devicesExpanded;
    private bool _offlineDevicesExpanded;
    private WorkspaceDevice _currentDevice;
    private RelayCommand? _toggleDevices;
    private RelayCommand? _toggleOfflineDevices;
    private RelayCommand? _refreshAccountDevices;
    private DateTimeOffset _workspaceAskedAt;
    private DispatcherTimer? _workspaceTick;
    private RelayCommand? _toggleScreen;
    private RelayCommand? _showSettingsPage;
    private RelayCommand? _showScreenPage;
    private RelayCommand? _workspaceUp;
    private RelayCommand? _workspaceRefresh;
    private RelayCommand<WorkspaceEntry>? _openEntry;
    private RelayCommand<WorkspaceCrumb>? _openCrumb;
    private WorkspaceFile _previewFile;
    private ImageSource? _previewImage;
    private bool _previewLoading;
    private DateTimeOffset _previewAskedAt;
    private DispatcherTimer? _previewTick;
    private RelayCommand? _closePreview;
    private RelayCommand? _retryPreview;
    private ObservableCollection<WorkspaceNode>? _workspaceTree;
    private bool _screenExpanded;
    private bool _screenReplaying;
    private RelayCommand? _expandScreen;
    private RelayCommand? _collapseScreen;
    private RelayCommand? _screenGridView;
    private RelayCommand? _toggleHidden;
    private RelayCommand? _screenListView;
    private RelayCommand? _workspaceBack;
    private RelayCommand? _workspaceForward;
    private RelayCommand<WorkspaceNode>? _openNode;
    private DispatcherTimer? _searchDebounce;
    private bool _searchPending;
    private bool _transcriptSearchOpen;
    private MessageItem _highlighted;
    private int _revealToken;
    private (string, string)? _pendingReveal;
    private (string, string)? _revealRetry;
    private int _revealPages;
    private int _revealIdleTicks;
    private int _revealDeferrals;
    private int _revealArmedToken;
    private bool _revealPaging;
    private bool _updatePillBusy;
    private ICommand? _installUpdateCommand;
    private ICommand? _dismissUpdatePillCommand;
    private VoiceInput _voice;
    private VoiceDraft _voiceDraft;
    private VoiceInputState? _voiceState;
    private bool _applyingVoice;
    private bool _voiceDisposed;
    private VoiceDraft _voicePolish;
    private VoicePolishPhase _voicePolishPhase;
    private DispatcherTimer? _voiceTick;
    private DateTime _voiceRecordingSince;
    private bool _voiceSendPending;
    public const int VoiceBarCount = 5;
    public const double VoiceBarMin = 3d;
    public const double VoiceBarMax = 13d;
    private bool _voicePickerOpen;
    private bool _voicePickerInCall;
    private DateTime _voicePickerClosedAt;
    private RelayCommand? _toggleVoicePickerCommand;
    private RelayCommand<string>? _chooseVoiceCommand;
    private RelayCommand<string>? _previewVoiceCommand;

    /// <summary>
    /// Avatar preset for <paramref name="agentId"/>.
    /// </summary>
    public DouIdentity AvatarLookFor(string? agentId)
        => DouPresetBook.Shared.Resolve(agentId);

    /// <summary>
    /// Mirrors the session's capability flag; RaiseAvatarPreset re-announces it when that changes.
    /// </summary>
    public bool SupportsAvatarPreset => _session.SupportsAvatarPreset;

    /// <summary>
    /// Returns false without any local change when agentId is empty or presets are unsupported. A
    /// non-null preset first drops the cached custom avatar so the preset can show. The preset is
    /// then applied locally before the server round trip, so the UI updates at once. If the save
    /// fails, only a warning is set and false is returned. A null preset skips the DropCustom step.
    /// </summary>
    public async Task<bool> SetAvatarPresetAsync(string agentId, DouPreset? preset)
    {
        if (string.IsNullOrEmpty(agentId) || !SupportsAvatarPreset)
        {
            return false;
        }
        if (preset is not null)
        {
            _avatars.DropCustom(agentId);
            RaiseAvatarState();
        }
        DouPresetBook.Shared.SetLocal(agentId, preset);
        // ConfigureAwait(true) resumes on the captured UI context, which the Warning assignment
        // relies on.
        var saved = await _session.SetAgentAvatarPresetAsync(
            agentId, preset, default).ConfigureAwait(true);
        if (!saved)
        {
            Warning = "没连上，头像没换成，稍后再试";
        }
        return saved;
    }

    private void RaiseAvatarPreset() => Raise(nameof(SupportsAvatarPreset));

    private void InitCall()
    {
        // Capture and playback are passed as factories rather than instances; the static lambdas
        // capture nothing from this view model.
        _call = new VoiceCall(
            _session,
            static () => new WasapiCallCapture(),
            static () => new WasapiCallPlayer());
        // InvokeAsync puts every snapshot through ApplyCallSnapshot on the dispatcher, whatever
        // thread raises Changed.
        _call.Changed += snapshot => _dispatcher.InvokeAsync(
            () => ApplyCallSnapshot(snapshot), DispatcherPriority.Normal);
        _session.VoiceCallAvailabilityChanged += () => OnUi(RaiseCallAvailability);
        InitVoicePicker();
    }

    /// <summary>
    /// True for Connecting and Live; false when there is no snapshot yet or the last one is Ended.
    /// </summary>
    public bool IsInCall
        => _callSnapshot is { State: not VoiceCallState.Ended };

    /// <summary>
    /// Requires an agent conversation with a non-local agent that the session says can be called.
    /// </summary>
    public bool ShowsCallButton
        => !_callDisposed
            && IsAgentConversation
            && SelectedAgent is { IsLocal: false } agent
            && _session.CanCallAgent(agent.Id);

    public bool CanStartCall
        => ShowsCallButton && !IsInCall;

    public string CallButtonHint => IsInCall ? "已经在通话中了" : "发起语音聊天";

    /// <summary>
    /// Agent ids are compared case-insensitively, so the same agent with differently cased ids
    /// still counts as the call's agent.
    /// </summary>
    public bool IsViewingCallAgent
        => IsInCall && IsAgentConversation
            && string.Equals(SelectedAgent?.Id, _callSnapshot?.AgentId,
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Capsule and island both need IsInCall and split on IsViewingCallAgent, so during a call
    /// exactly one of them is visible.
    /// </summary>
    public bool IsCallCapsuleVisible => IsInCall && IsViewingCallAgent;
    public bool IsCallIslandVisible => IsInCall && !IsViewingCallAgent;
    public string CallIslandText => "返回与" + _callAgentName + "的语音聊天";
    /// <summary>
    /// Gated on the capsule, so leaving the call's conversation hides the tray without clearing
    /// _callTranscriptOpen; returning shows it again.
    /// </summary>
    public bool IsCallTranscriptOpen => IsCallCapsuleVisible && _callTranscriptOpen;
    public bool IsCallSettingsOpen => IsCallCapsuleVisible && IsCallVoicePickerOpen;
    public bool IsCallTrayOpen => IsCallTranscriptOpen || IsCallSettingsOpen;
    public string CallTranscriptHint
        => _callTranscriptOpen ? "隐藏文字记录" : "显示文字记录";
    public string CallSettingsHint
        => IsCallVoicePickerOpen ? "隐藏设置" : "显示设置";
    public bool HasNoCallCaptions => !HasCallCaptions;

    /// <summary>
    /// Hidden while a call is in progress even if failure copy is still set.
    /// </summary>
    public bool IsCallFailureVisible => !IsInCall && _callFailureTitle is not null;
    public string CallFailureTitle => _callFailureTitle ?? string.Empty;
    public string CallFailureDetail => _callFailureDetail ?? string.Empty;
    public bool HasCallFailureDetail => !string.IsNullOrEmpty(_callFailureDetail);
    /// <summary>
    /// When the card is visible, exactly one of these two is true: the mic-settings button or the
    /// close button.
    /// </summary>
    public bool CallNeedsMicSettings => IsCallFailureVisible && _callNeedsMicSettings;
    public bool ShowsCallFailureClose => IsCallFailureVisible && !_callNeedsMicSettings;

    public double CallSpeakerLevel => _callSpeakerLevel;
    /// <summary>
    /// Muting forces the shown mic level to 0, while the smoothed value behind it keeps updating.
    /// </summary>
    public double CallMicLevel => IsCallMuted ? 0d : _callMicLevel;

    public bool IsCallConnecting
        => _callSnapshot is { State: VoiceCallState.Connecting };

    public bool IsCallLive
        => _callSnapshot is { State: VoiceCallState.Live };

    public bool IsCallMuted => _callSnapshot?.Muted ?? false;
    public string CallAgentId => _callSnapshot?.AgentId ?? string.Empty;
    public string CallAgentName => _callAgentName;
    public Uri? CallAgentAvatar => _callAgentAvatar;
    public bool HasCallCaptions => CallCaptions.Count > 0;
    public bool HasCallTasks => CallTasks.Count > 0;
    public string CallMuteText => IsCallMuted ? "取消静音" : "静音";

    /// <summary>
    /// "00:00" unless the call is Live and has a LiveSince time; otherwise the time since LiveSince
    /// is formatted by VoiceCall.FormatElapsed.
    /// </summary>
    public string CallElapsed
    {
        get
        {
            if (_callSnapshot is not { State: VoiceCallState.Live, LiveSince: { } since })
            {
                return "00:00";
            }
            return VoiceCall.FormatElapsed(DateTimeOffset.Now - since);
        }
    }

    public string CallStatusText => _callSnapshot?.State switch
    {
        VoiceCallState.Connecting => "连接中…",
        VoiceCallState.Live => IsCallMuted
            ? "通话中 " + CallElapsed + " · 已静音"
            : "通话中 " + CallElapsed,
        _ => string.Empty,
    };

    /// <summary>
    /// Shows a countdown only in the last minute before MaxMs. Example: MaxMs 600000 (10 min) with
    /// 9 min 29.8 s elapsed leaves 30.2 s, which Math.Ceiling shows as 31. The hint is empty when
    /// the call is not Live, MaxMs is missing or ≤ 0, more than a minute remains, or time is
    /// already up.
    /// </summary>
    public string CallLimitHint
    {
        get
        {
            if (_callSnapshot is not
                { State: VoiceCallState.Live, LiveSince: { } since, MaxMs: { } max }
                || max <= 0)
            {
                return string.Empty;
            }

            var remaining = TimeSpan.FromMilliseconds(max) - (DateTimeOffset.Now - since);
            return remaining > TimeSpan.Zero && remaining <= TimeSpan.FromMinutes(1)
                ? $"还剩 {Math.Ceiling(remaining.TotalSeconds):0} 秒到单次通话上限"
                : string.Empty;
        }
    }

    /// <summary>
    /// Each command is built on first access; RaiseCallAvailability refreshes the start and return
    /// commands when their predicates may have changed.
    /// </summary>
    public RelayCommand StartCallCommand => _startCallCommand ??= new RelayCommand(
        StartCall, () => CanStartCall);

    public RelayCommand HangUpCallCommand => _hangUpCallCommand ??= new RelayCommand(
        HangUpCall, () => IsInCall);

    public RelayCommand ToggleCallMuteCommand => _toggleCallMuteCommand ??= new RelayCommand(
        () => _call?.ToggleMute(), () => IsInCall);

    public RelayCommand ToggleCallTranscriptCommand => _toggleCallTranscriptCommand ??= new RelayCommand(
        ToggleCallTranscript, () => IsInCall);

    public RelayCommand ToggleCallSettingsCommand => _toggleCallSettingsCommand ??= new RelayCommand(
        ToggleCallSettings, () => IsInCall && CallVoicesEnabled);

    public RelayCommand ReturnToCallCommand => _returnToCallCommand ??= new RelayCommand(
        ReturnToCall, () => IsCallIslandVisible);

    public RelayCommand DismissCallFailureCommand => _dismissCallFailureCommand ??= new RelayCommand(
        DismissCallFailure);

    public RelayCommand OpenMicSettingsCommand => _openMicSettingsCommand ??= new RelayCommand(
        OpenMicSettings);

    /// <summary>
    /// The guard repeats CanStartCall so a direct invocation cannot start a second call.
    /// </summary>
    private void StartCall()
    {
        if (!CanStartCall || _call is null || SelectedAgent is not { } agent)
        {
            return;
        }

        // Per-call display state is reset before any early return, so a mic-denied card never
        // shows the previous call's transcript or failure text.
        _callAgentName = _profiles.VisibleName(agent);
        _callAgentAvatar = agent.AvatarUrl;
        _callTranscriptOpen = false;
        _callFailureTitle = _callFailureDetail = null;
        _callNeedsMicSettings = false;

        // A denied microphone is checked before contacting the call, producing the mic-settings
        // end card instead of a call attempt.
        if (MicrophonePrivacy.IsDenied())
        {
            ShowCallEndCard(VoiceCall.EndCopy(null, true, VoiceCallEndKind.MicDenied), true);
            return;
        }

        // A null result means no call was started; the toast reports it and RaiseCallState
        // re-announces the unchanged state.
        if (_call.Start(agent.Id) is null)
        {
            ShowToast("现在打不了电话，请确认已连上服务后再试", true);
            RaiseCallState();
        }
    }

    private void HangUpCall()
    {
        if (_call is null)
        {
            return;
        }

        // The hang-up task is handed to ObserveCallCleanupAsync rather than awaited, so the
        // command returns immediately.
        ObserveCallCleanupAsync(_call.HangUpAsync());
    }

    private void ToggleCallTranscript()
    {
        if (!IsInCall)
        {
            return;
        }

        // Transcript and voice picker share one tray, so opening the transcript closes the picker
        // (ToggleCallSettings does the reverse).
        _callTranscriptOpen = !_callTranscriptOpen;
        if (_callTranscriptOpen && IsVoicePickerOpen)
        {
            IsVoicePickerOpen = false;
        }

        RaiseCallState();
    }

    private void ToggleCallSettings()
    {
        if (!IsInCall || !CallVoicesEnabled)
        {
            return;
        }

        var open = !IsVoicePickerOpen;
        if (open)
        {
            _callTranscriptOpen = false;
        }

        IsVoicePickerOpen = open;
        RaiseCallState();
    }

    private void ReturnToCall()
    {
        if (_callSnapshot?.AgentId is not { } agentId)
        {
            return;
        }

        // Opening the call's agent makes IsViewingCallAgent true, which swaps the island for the
        // capsule.
        OpenAgentById(agentId);
        RaiseCallState();
    }

    private void DismissCallFailure()
    {
        _callFailureTitle = _callFailureDetail = null;
        _callNeedsMicSettings = false;
        RaiseCallState();
    }

    private void ShowCallEndCard(
        (string Title, string Detail) copy, bool micSettings)
    {
        _callFailureTitle = copy.Title;
        _callFailureDetail = copy.Detail;
        _callNeedsMicSettings = micSettings;
        RaiseCallState();
    }

    private void OpenMicSettings()
    {
        try
        {
            // The ms-settings URI needs UseShellExecute so the shell resolves it to the Windows
            // Settings microphone page.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "ms-settings:privacy-microphone") { UseShellExecute = true });
        }
        catch (Exception)
        {
            ShowToast("没能打开 Windows 设置，请手动到「隐私和安全性 → 麦克风」里打开", true);
        }

        // The card is dismissed whether or not Settings opened, so the failure path's toast
        // replaces it.
        DismissCallFailure();
    }

    /// <summary>
    /// Escape closes things in order: first the tray (transcript and picker together), then the
    /// failure card. Returning false tells the caller this method handled nothing.
    /// </summary>
    public bool TryMinimizeCallForEscape()
    {
        if (IsCallTrayOpen)
        {
            _callTranscriptOpen = false;
            if (IsVoicePickerOpen)
            {
                IsVoicePickerOpen = false;
            }

            RaiseCallState();
            return true;
        }

        if (IsCallFailureVisible)
        {
            DismissCallFailure();
            return true;
        }

        return false;
    }

    private void ApplyCallSnapshot(EllaRa.Core.Chat.VoiceCallSnapshot snapshot)
    {
        // An Ended snapshot whose CallId differs from the current one is dropped, so the late end
        // of an earlier call cannot clear a call that has since started.
        if (_callSnapshot is { } previous
            && previous.CallId != snapshot.CallId
            && snapshot.State == VoiceCallState.Ended)
        {
            return;
        }

        _callSnapshot = snapshot;
        // Captions and tasks are rebuilt from scratch on every snapshot rather than diffed.
        CallCaptions.Clear();
        foreach (var line in snapshot.Transcript)
        {
            CallCaptions.Add(new CallCaptionRow(line.Text, line.IsUser));
        }

        CallTasks.Clear();
        foreach (var task in snapshot.Tasks)
        {
            // Exactly one flag is true for Working, Done or Error; any other task state gives a
            // row with all three false.
            CallTasks.Add(new CallTaskRow(
                task.TaskId,
                Truncate(task.Request, CallTaskTextLimit),
                task.State == CallTaskState.Working,
                task.State == CallTaskState.Done,
                task.State == CallTaskState.Error));
        }

        if (snapshot.State == VoiceCallState.Live)
        {
            StartCallTick();
        }
        // The meter runs while connecting and live; the clock runs only once live. Both starters
        // are safe to repeat on every snapshot.
        if (snapshot.State is VoiceCallState.Connecting or VoiceCallState.Live)
        {
            StartLevelTick();
        }

        if (snapshot.State == VoiceCallState.Ended)
        {
            StopCallTick();
            StopLevelTick();
            _callTranscriptOpen = false;
            // The end card is built only when the snapshot carries a notice; otherwise any card
            // state left from StartCall stays as it was.
            if (!string.IsNullOrEmpty(snapshot.Notice))
            {
                (string Title, string Detail) copy = VoiceCall.EndCopy(
                    snapshot.Notice, snapshot.IsError, snapshot.EndKind);
                _callFailureTitle = copy.Title;
                _callFailureDetail = copy.Detail;
                _callNeedsMicSettings = snapshot.EndKind == VoiceCallEndKind.MicDenied;
            }

            // Lists are emptied after the end so a later call starts with no stale captions or
            // tasks.
            CallCaptions.Clear();
            CallTasks.Clear();
        }

        RaiseCallState();
    }

    private void StartLevelTick()
    {
        // About 30 updates a second at Render priority, reused across calls once created.
        _callLevelTick ??= new DispatcherTimer(DispatcherPriority.Render, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(33),
        };
        // Removing before adding keeps a single handler even though this runs for each Connecting
        // or Live snapshot.
        _callLevelTick.Tick -= OnLevelTick;
        _callLevelTick.Tick += OnLevelTick;
        if (!_callLevelTick.IsEnabled)
        {
            _callLevelTick.Start();
        }
    }

    private void StopLevelTick()
    {
        _callLevelTick?.Stop();
        _callMicLevel = _callSpeakerLevel = 0;
    }

    private void OnLevelTick(object? sender, EventArgs e)
    {
        // The tick stops itself once the call is gone or ended, in case it outlives the Ended
        // snapshot.
        if (_call is null || !IsInCall)
        {
            StopLevelTick();
            return;
        }
        // Fast attack, slow release.
        _callMicLevel = Smooth(_callMicLevel, _call.MicLevel);
        _callSpeakerLevel = Smooth(_callSpeakerLevel, _call.SpeakerLevel);
        Raise(nameof(CallMicLevel));
        Raise(nameof(CallSpeakerLevel));
    }

    /// <summary>
    /// Rising moves 60% of the gap per tick (0 toward 1: 0.6, 0.84, 0.936). Falling ignores the
    /// target and multiplies by 0.85, so a full meter drops to about 0.0076 after 30 ticks (~1 s).
    /// If that overshoots below the target, the next tick rises again.
    /// </summary>
    private static double Smooth(double shown, double target)
        => target > shown ? shown + (target - shown) * 0.6 : shown * 0.85;

    /// <summary>
    /// Line breaks become spaces and the text is trimmed before measuring. Longer text keeps
    /// limit-1 characters plus "…", so a 75-character request becomes 59 + "…" = 60. Requires limit
    /// ≥ 1.
    /// </summary>
    private static string Truncate(string text, int limit)
    {
        var single = text.ReplaceLineEndings(" ").Trim();
        return single.Length <= limit ? single : single[..(limit - 1)] + "…";
    }

    private void StartCallTick()
    {
        // One-second tick used only to refresh the elapsed and limit strings.
        _callTick ??= new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _callTick.Tick -= OnCallTick;
        _callTick.Tick += OnCallTick;
        if (!_callTick.IsEnabled)
        {
            _callTick.Start();
        }
    }

    private void StopCallTick()
        => _callTick?.Stop();

    private void OnCallTick(object? sender, EventArgs e)
    {
        // Stops itself when the call leaves Live, so no ticks run between calls.
        if (!IsCallLive)
        {
            StopCallTick();
            return;
        }

        // Only the strings: no row rebuild, no animation restart, no scroll.
        Raise(nameof(CallElapsed));
        Raise(nameof(CallStatusText));
        Raise(nameof(CallLimitHint));
    }

    /// <summary>
    /// Runs on the UI thread from the session's availability event and re-announces every flag that
    /// depends on whether calling is possible or which agent is selected.
    /// </summary>
    private void RaiseCallAvailability()
    {
        Raise(nameof(ShowsCallButton));
        Raise(nameof(CanStartCall));
        Raise(nameof(CallButtonHint));
        Raise(nameof(ShowsComposerCall));
        Raise(nameof(IsViewingCallAgent));
        Raise(nameof(IsCallCapsuleVisible));
        Raise(nameof(IsCallIslandVisible));
        Raise(nameof(IsCallTranscriptOpen));
        Raise(nameof(IsCallSettingsOpen));
        Raise(nameof(IsCallTrayOpen));
        // Command can-execute states are cached by the commands, so they are refreshed explicitly
        // alongside the property notifications.
        _returnToCallCommand?.Refresh();
        _startCallCommand?.Refresh();
        RaiseVoicePickerState();
    }
}
