/*
 * Backs the main window's shared spaces, pending-update pill, usage-limit card and embedded voice
 * input. Space actions pass straight through to the session and return its result. When the
 * session reports changes, RefreshSharedSpaces rebuilds the bound lists. The update pill and the
 * usage card are computed properties over a few fields; every setter and command re-raises the
 * whole group through one Raise helper. Voice input starts in ToggleVoiceInput, and VoiceInput
 * events are marshalled onto the dispatcher into ApplyVoiceUpdate. A terminal update writes the
 * final draft, then either sends it, queues an optional polish pass, or stops. RaiseVoiceState
 * refreshes every voice binding and the send command.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Update;
using EllaRa.Platform.Windows;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    // ---- 共享空间 (agent-owned shared workspaces) ----

    public event Action? SharedSpacesRequested;

    /// <summary>
    /// Raised at the end of every shared-space list refresh.
    /// </summary>
    public event Action? SpacesChangedRefreshHook;

    public ICommand OpenSharedSpacesCommand { get; }

    /// <summary>
    /// Only raises SharedSpacesRequested; with no subscriber, nothing happens.
    /// </summary>
    public void OpenSharedSpaces() => SharedSpacesRequested?.Invoke();
    /// <summary>
    /// Whether the agent is in the agent list.
    /// </summary>
    public bool CanChatWith(string agentId) => Agents.Any(agent => agent.Id == agentId);

    /// <summary>
    /// Open a chat with the agent and pre-fill the input; the user only
    /// presses Send. For an agent you can't chat with nothing happens.
    /// </summary>
    public bool AskAgentInChat(string agentId, string text)
    {
        // Returns false before opening anything, so the caller can tell an unknown agent apart
        // from success.
        if (!CanChatWith(agentId)) return false;
        OpenAgentById(agentId);
        // The text is written only after the agent's chat is opened, so it fills that chat's input
        // rather than the one open before.
        Draft = text;
        return true;
    }

    /// <summary>The session's shared-space agents.</summary>
    public IReadOnlyList<SharedSpaceAgent> SpaceAgents => _session.SpaceAgents;

    /// <summary>
    /// Full replace of the owned, joined and invite lists from the session's
    /// current state.
    /// </summary>
    public void RefreshSharedSpaces()
    {
        // IsOwner splits the session's spaces, so each space lands in exactly one of the owned or
        // joined lists.
        Replace(OwnedSpaces, _session.Spaces.Where(space => space.IsOwner));
        Replace(JoinedSpaces, _session.Spaces.Where(space => !space.IsOwner));
        Replace(SpaceInvites, _session.SpaceInvites);
        SpaceInvitesPending = _session.SpaceInvitesPending;
        // ShowsSharedSpaces is raised after the lists are replaced. The hook fires last, so its
        // subscribers see the new contents.
        Raise(nameof(ShowsSharedSpaces));
        SpacesChangedRefreshHook?.Invoke();
    }

    /// <summary>
    /// These mutations are thin pass-throughs returning the session's bool and never touch the
    /// bound lists. The lists change only through RefreshSharedSpaces.
    /// </summary>
    public Task<bool> CreateSpaceAsync(string name, IEnumerable<string> agentIds, string? purpose = null)
        => _session.CreateSpaceAsync(name, agentIds, purpose);

    public Task<bool> UpdateSpaceAsync(long spaceId, string? name = null, string? purpose = null,
        IEnumerable<string>? add = null, IEnumerable<string>? remove = null)
        => _session.UpdateSpaceAsync(spaceId, name, purpose, add, remove);

    public Task<bool> DeleteSpaceAsync(long spaceId) => _session.DeleteSpaceAsync(spaceId);

    public Task<bool> RevokeSpaceInviteAsync(long spaceId, string agentId)
        => _session.RevokeSpaceInviteAsync(spaceId, agentId);

    public Task<bool> DecideSpaceInviteAsync(long inviteId, bool accept)
        => _session.DecideSpaceInviteAsync(inviteId, accept);

    public Task<bool> LeaveSpaceAsync(long spaceId, string agentId)
        => _session.LeaveSpaceAsync(spaceId, agentId);

    public Task<bool> InviteToSpaceAsync(long spaceId, string userId,
        IEnumerable<string> agentIds, string mode)
        => _session.InviteToSpaceAsync(spaceId, userId, agentIds, mode);

    /// <summary>Sends a space lookup and waits up to 8 seconds for its result.</summary>
    public async Task<ServerEvent?> LookupSpaceAsync(long spaceId, string query)
    {
        // Correlates replies with this call, using the first 12 of the 32 hex digits of a
        // hyphen-free GUID, e.g. "lookup-3f2a9c0b1d4e".
        string requestId = "lookup-" + Guid.NewGuid().ToString("N")[..12];
        // RunContinuationsAsynchronously keeps TrySetResult, called inside the session's event,
        // from running this method's continuation inline on the raiser's stack.
        var done = new TaskCompletionSource<ServerEvent?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnLookup(ServerEvent evt)
        {
            // Results for other lookups are ignored. TrySetResult tolerates a duplicate reply
            // without throwing.
            if (string.Equals(evt.Type, "space_lookup_result", StringComparison.Ordinal)
                && string.Equals(evt.RequestId, requestId, StringComparison.Ordinal))
                done.TrySetResult(evt);
        }
        void OnFailed(string request, string message)
        {
            // A failure for this request completes the wait with null at once, instead of waiting
            // out the timeout.
            if (string.Equals(request, requestId, StringComparison.Ordinal))
                done.TrySetResult(null);
        }
        // Handlers are attached before the request is sent, so a reply that arrives immediately is
        // not missed.
        _session.SpaceLookupReceived += OnLookup;
        _session.SpaceFailed += OnFailed;
        try
        {
            // If the send itself fails, returns null without waiting; the finally block still
            // detaches the handlers.
            if (!await _session.LookupSpaceAsync(spaceId, query, requestId)) return null;
            // Races the reply against an 8-second delay; on timeout the result is null. The delay
            // task is not cancelled.
            var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(8)));
            // Reading Result cannot block here, because done.Task has already finished.
            return finished == done.Task ? done.Task.Result : null;
        }
        finally
        {
            // Detaching on every exit path stops handlers from piling up on the session across
            // lookups.
            _session.SpaceLookupReceived -= OnLookup;
            _session.SpaceFailed -= OnFailed;
        }
    }

    public void ShowSpaceNotice(string text) => ShowTransientNotice(text);

    public void OpenSharedSpacesRefresh()
    {
        SpacesWebRefreshHook?.Invoke();
        // Fire-and-forget: the request task is discarded, and the lists update later through the
        // session's change notification.
        _ = _session.RequestSpacesAsync();
    }

    void OnSpacesChanged() => RefreshSharedSpaces();

    /// <summary>
    /// A push only triggers the web hook; the bound lists are not rebuilt here.
    /// </summary>
    void OnSharedSpacesPushed() => SpacesWebRefreshHook?.Invoke();

    void OnSpaceInviteArrived(int pending)
    {
        RefreshSharedSpaces();
        // Set after the refresh, so the count carried by the event overrides the value
        // RefreshSharedSpaces copied from the session.
        SpaceInvitesPending = pending;
    }

    void OnSpaceFailed(string requestId, string message)
    {
        // The request id is not used; any space failure is surfaced as the warning text.
        Warning = message;
    }

    // Full replace, never a patch in place.
    static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        // Clear then Add raises one reset followed by one add per item. The source query is
        // enumerated only after the clear.
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    // ---- pending-update pill ----
    public Func<Task>? InstallPendingUpdate { get; set; }
    public Action? DismissPendingUpdate { get; set; }

    public PendingUpdate PendingUpdate
    {
        get => _pendingUpdate;
        set
        {
            // An equal value changes nothing. A new value clears the busy flag, so a stale
            // "preparing" label does not outlive the update it belonged to.
            if (Equals(_pendingUpdate, value)) return;
            _pendingUpdate = value;
            _updatePillBusy = false;
            RaiseUpdatePill();
        }
    }

    public string UpdatedNotice
    {
        get => _updatedNotice;
        set
        {
            // Null is stored as empty, so the Length checks below never meet null.
            var next = value ?? string.Empty;
            if (_updatedNotice == next) return;
            _updatedNotice = next;
            RaiseUpdatePill();
        }
    }

    public bool ShowsUpdatePill => UpdatePillText.Length > 0;
    /// <summary>
    /// A non-empty notice takes precedence over the pending-update copy, and it also hides the
    /// action and dismiss parts (see the two lines below).
    /// </summary>
    public string UpdatePillText => _updatedNotice.Length > 0
        ? _updatedNotice : UpdatePillCopy.Text(_pendingUpdate);
    /// <summary>
    /// While an install is running, the busy label replaces the action copy.
    /// </summary>
    public string UpdatePillAction => _updatePillBusy ? "正在准备…" : UpdatePillCopy.Action(_pendingUpdate);
    public bool ShowsUpdatePillAction => _updatedNotice.Length == 0 && UpdatePillAction.Length > 0;
    public bool ShowsUpdatePillDismiss => _updatedNotice.Length == 0 && ShowsUpdatePill;
    public bool IsUpdatedNotice => _updatedNotice.Length > 0;

    // ---- sidebar footer update entry ----
    public bool ShowsUpdateButton => _pendingUpdate.Kind is PendingUpdateKind.Ready or PendingUpdateKind.Available;

    /// <summary>
    /// The footer dot mirrors the update button exactly.
    /// </summary>
    public bool HasUpdateDot => ShowsUpdateButton;

    // Install waits for a quiet moment so we never kill a turn or eat a draft.
    public bool BlocksIdleInstall
        => IsStreaming || IsAgentOpBusy || !string.IsNullOrWhiteSpace(Draft) || HasAttachments
           || Conversations.Any(row => row.IsWorking);
    /// <summary>
    /// Constant false, so ShowsUpdateInFooter currently equals ShowsUpdateButton.
    /// </summary>
    public bool IsUpdateDownloading => false;
    public bool ShowsUpdateInFooter => ShowsUpdateButton || IsUpdateDownloading;

    public string UpdateButtonTooltip => _updatePillBusy
        ? "正在准备…"
        : FooterUpdateCopy.Tooltip(_pendingUpdate);

    /// <summary>
    /// Created once on first access. The delegate is read into a local so it is null-checked once,
    /// and nothing runs when there is no pending update.
    /// </summary>
    public ICommand InstallUpdateCommand => _installUpdateCommand ??= new AsyncCommand(async () =>
    {
        var install = InstallPendingUpdate;
        if (install is null || _pendingUpdate.Kind == PendingUpdateKind.None) return;
        _updatePillBusy = true;
        RaiseUpdatePill();
        // ConfigureAwait(true) resumes on the captured context, so the finally block raises
        // notifications on the UI thread. The busy flag is cleared even if install throws.
        try { await install().ConfigureAwait(true); }
        finally
        {
            _updatePillBusy = false;
            RaiseUpdatePill();
        }
    });

    public ICommand DismissUpdatePillCommand => _dismissUpdatePillCommand ??= new RelayCommand(() =>
    {
        // The first press clears only the updated notice. A later press dismisses the pending
        // update through the host, then resets PendingUpdate, whose setter raises the pill.
        if (_updatedNotice.Length > 0) { UpdatedNotice = string.Empty; return; }
        DismissPendingUpdate?.Invoke();
        PendingUpdate = PendingUpdate.None;
    });

    /// <summary>
    /// Every pill and footer property reads the same two fields and the busy flag, so all of them
    /// are raised together. A new derived property must be added here.
    /// </summary>
    void RaiseUpdatePill()
    {
        Raise(nameof(PendingUpdate));
        Raise(nameof(UpdatedNotice));
        Raise(nameof(ShowsUpdatePill));
        Raise(nameof(UpdatePillText));
        Raise(nameof(UpdatePillAction));
        Raise(nameof(ShowsUpdatePillAction));
        Raise(nameof(ShowsUpdatePillDismiss));
        Raise(nameof(IsUpdatedNotice));
        Raise(nameof(ShowsUpdateButton));
        Raise(nameof(HasUpdateDot));
        Raise(nameof(IsUpdateDownloading));
        Raise(nameof(ShowsUpdateInFooter));
        Raise(nameof(UpdateButtonTooltip));
        Raise(nameof(UpdateBannerVisible));
    }

    // ---- usage-limit card ----
    ServiceGate? CurrentUsageGate =>
        !IsGroupConversation && IsLiveConversation
            ? _session.UsageLimitGateFor(SelectedAgent?.Id)
            : null;

    /// <summary>
    /// CurrentUsageGate is null for group or non-live conversations. UsageLimitCard decides the
    /// final visibility from support, gate and group state.
    /// </summary>
    public bool ShowsUsageLimitCard => UsageLimitCard.ShowsCard(
        _session.SupportsUsageLimitCard, CurrentUsageGate, IsGroupConversation);

    /// <summary>
    /// With no gate, each text is empty and its matching Has flag is false.
    /// </summary>
    public string UsageLimitTitle => CurrentUsageGate?.Title ?? string.Empty;

    public string UsageLimitDetail => CurrentUsageGate?.Detail ?? string.Empty;

    public bool HasUsageLimitDetail => UsageLimitDetail.Length > 0;

    public string UsageLimitResetText =>
        UsageLimitCard.ResetLine(CurrentUsageGate) ?? string.Empty;

    public bool HasUsageLimitReset => UsageLimitResetText.Length > 0;

    public string UsageLimitUsedText =>
        UsageLimitCard.UsageLine(CurrentUsageGate) ?? string.Empty;

    public bool HasUsageLimitUsed => UsageLimitUsedText.Length > 0;

    /// <summary>
    /// True only when agentId is the selected agent (ordinal match) and the session holds a gate
    /// for it. It is false when no agent is selected.
    /// </summary>
    bool SelectedAgentUsageLimited(string agentId)
        => string.Equals(SelectedAgent?.Id, agentId, StringComparison.Ordinal)
           && _session.UsageLimitGateFor(agentId) is not null;

    void RaiseUsageLimit()
    {
        Raise(nameof(ShowsUsageLimitCard));
        Raise(nameof(UsageLimitTitle));
        Raise(nameof(UsageLimitDetail));
        Raise(nameof(HasUsageLimitDetail));
        Raise(nameof(UsageLimitResetText));
        Raise(nameof(HasUsageLimitReset));
        Raise(nameof(UsageLimitUsedText));
        Raise(nameof(HasUsageLimitUsed));
    }

    void RefreshUsageLimitOnActivate()
    {
        // Does nothing when the session has no usage-card support.
        if (!_session.SupportsUsageLimitCard) return;
        RaiseUsageLimit();
        // Shows current data first, then refreshes agents in the background so a newer gate can
        // arrive later.
        _ = RefreshAgentsForUsageLimitAsync();
    }

    async Task RefreshAgentsForUsageLimitAsync()
    {
        try
        {
            // Exceptions are swallowed, so this discarded task never faults unobserved.
            await _session.RefreshAgentsAsync(true);
        }
        catch (Exception)
        {
        }
    }

    public bool UsesEmbeddedVoice => _session.SupportsVoiceInput;
    public bool IsVoiceActive => _voiceDraft is not null;
    public bool IsVoiceRecording => IsVoiceActive && _voiceState == VoiceInputState.Recording;
    /// <summary>
    /// Without embedded voice, only the composer and disposal matter. With it, the mic is usable
    /// while Starting or Recording (a click cancels or stops), or when idle, connected and able to
    /// start. During Stopping it is unusable.
    /// </summary>
    public bool CanUseMicrophone =>
        !_voiceDisposed && ShowsComposer
        && (!UsesEmbeddedVoice
            || (IsVoiceActive && _voiceState is VoiceInputState.Starting or VoiceInputState.Recording)
            || (!IsVoiceActive && IsConnected && (_voice is null || _voice.CanStart)));
    /// <summary>
    /// Session states are checked before the disconnected fallback, so an active session always
    /// shows its own hint.
    /// </summary>
    public string MicrophoneHint =>
        !UsesEmbeddedVoice ? "用 Windows 自带的语音输入，字会填进输入框"
        : _voiceState switch
        {
            VoiceInputState.Starting => "正在连接语音服务，点击取消",
            VoiceInputState.Recording => "正在录音，点击停止（不会自动发送）",
            VoiceInputState.Stopping => "正在识别，Esc 取消",
            _ when !CanUseMicrophone => "还没连上服务，连上后才能用",
            _ => "点一下开始说话，再点一下停止；字会填进输入框，不会自动发出"
        };

    public string MicrophoneTipTitle => UsesEmbeddedVoice ? "语音输入" : "语音输入 (Win+H)";

    /// <summary>
    /// Polish status appears only once no voice session is active.
    /// </summary>
    public bool ShowsVoiceStatus => !IsVoiceActive && _voicePolishPhase is VoicePolishPhase.Polishing or VoicePolishPhase.Undoable;
    public bool IsVoicePolishing => !IsVoiceActive && _voicePolishPhase == VoicePolishPhase.Polishing;
    public string VoiceActionText => "使用原文";
    public string VoiceActionHint => "换回逐字识别的原文 (Ctrl+Z)";
    public string VoiceStatus =>
        !IsVoiceActive && _voicePolishPhase == VoicePolishPhase.Polishing ? "正在整理…"
        : !IsVoiceActive && _voicePolishPhase == VoicePolishPhase.Undoable ? "已整理 · Ctrl+Z 使用原文"
        : string.Empty;

    public bool ShowsVoiceChip => IsVoiceActive && _voiceState is VoiceInputState.Starting or VoiceInputState.Recording;
    public bool ShowsVoiceTranscribing => IsVoiceActive && _voiceState == VoiceInputState.Stopping;
    public bool ShowsComposerTools => !IsVoiceActive;
    public string VoiceChipHint => _voiceState == VoiceInputState.Starting ? "正在连接语音服务，点击取消" : "停止听写（Esc 取消）";
    public string VoiceElapsed
    {
        get
        {
            // Whole seconds since recording began, clamped at zero and shown as m:ss. For example,
            // 75 s gives "1:15"; outside Recording it reads "0:00".
            var seconds = _voiceState == VoiceInputState.Recording ? (int)Math.Max(0, (DateTime.UtcNow - _voiceRecordingSince).TotalSeconds) : 0;
            return $"{seconds / 60}:{seconds % 60:00}";
        }
    }
    public double[] VoiceBars => _voiceBars;
    public string? VoicePlaceholder =>
        IsVoiceActive ? _voiceState == VoiceInputState.Stopping ? "转写中…" : "正在识别…"
        : null;

    public bool CanSendAfterVoice => IsVoiceRecording && !_voiceSendPending;

    void InitVoice()
    {
        // The capture factory is passed in rather than an instance, so VoiceInput can create
        // capture objects itself.
        _voice = new VoiceInput(_session, static () => new WaveInVoiceCapture());
        // Both events are posted to the UI dispatcher at Background priority before touching bound
        // state.
        _voice.Changed += update => _dispatcher.InvokeAsync(() => ApplyVoiceUpdate(update), DispatcherPriority.Background);
        _voice.Level += levels => _dispatcher.InvokeAsync(() => ApplyVoiceLevel(levels), DispatcherPriority.Background);
    }

    public void ApplyVoiceLevel(float[] levels)
    {
        if (!IsVoiceRecording) return;
        // Rising levels are taken immediately; falling ones blend 60% old with 40% new. For
        // example, old 0.5 and new 0.1 gives 0.34. The shorter of the two arrays bounds the loop.
        for (var index = 0; index < _voiceLevels.Length && index < levels.Length; index++)
            _voiceLevels[index] = levels[index] >= _voiceLevels[index] ? levels[index] : _voiceLevels[index] * 0.6f + levels[index] * 0.4f;
        RaiseVoiceBars();
    }

    void RaiseVoiceBars()
    {
        for (var index = 0; index < _voiceBars.Length; index++)
            _voiceBars[index] = Math.Round(3 + 10 * Math.Clamp(_voiceLevels[index], 0f, 1f), 1);
        Raise(nameof(VoiceBars));
    }

    void ResetVoiceBars()
    {
        // Zeroed levels render every bar at the minimum height of 3.
        Array.Clear(_voiceLevels);
        RaiseVoiceBars();
    }

    void StartVoiceTick()
    {
        _voiceRecordingSince = DateTime.UtcNow;
        // The timer is created once and reused. Removing the handler before adding it keeps
        // repeated starts from subscribing twice.
        _voiceTick ??= new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        _voiceTick.Tick -= OnVoiceTick;
        _voiceTick.Tick += OnVoiceTick;
        _voiceTick.Start();
        Raise(nameof(VoiceElapsed));
    }

    void StopVoiceTick()
    {
        _voiceTick?.Stop();
        // Stopping also cancels any pending send-after-stop and flattens the bars.
        _voiceSendPending = false;
        ResetVoiceBars();
    }

    void OnVoiceTick(object? sender, EventArgs e)
    {
        // The timer stops itself once recording has ended.
        if (!IsVoiceRecording) { _voiceTick?.Stop(); return; }
        Raise(nameof(VoiceElapsed));
        var changed = false;
        for (var index = 0; index < _voiceLevels.Length; index++)
        {
            if (_voiceLevels[index] <= 0) continue;
            // Each 250 ms tick scales a level by 0.75 and snaps it to 0 below 0.03: 0.1, then
            // 0.075, then 0.056, then 0.042, then 0.032, then 0.024, which snaps to 0. Bars are
            // raised only if something decayed.
            _voiceLevels[index] = _voiceLevels[index] < 0.03f ? 0 : _voiceLevels[index] * 0.75f; // ease toward rest
            changed = true;
        }
        if (changed) RaiseVoiceBars();
    }

    public bool SendAfterVoiceInput()
    {
        if (!CanSendAfterVoice || _voice is null) return false;
        // Only marks the send and stops recording; the actual send happens in ApplyVoiceUpdate on
        // a Completed update that carries text.
        _voiceSendPending = true;
        _ = _voice.StopAsync();
        RaiseVoiceState();
        return true;
    }

    public bool ToggleVoiceInput()
    {
        // True means handled, even when nothing happens. False is returned only when embedded
        // voice is unsupported, so the caller can fall back.
        if (_voiceDisposed) return true;
        if (!UsesEmbeddedVoice) return false;
        if (IsVoiceActive)
        {
            // While Stopping, a click is ignored and the transcription continues.
            if (_voiceState == VoiceInputState.Starting) CancelVoiceInput();
            else if (_voiceState == VoiceInputState.Recording) _ = _voice!.StopAsync();
            return true;
        }
        if (!CanUseMicrophone || _voice is null) return true;
        // Before starting: any pending polish is dropped, the current draft is persisted, and the
        // debounced save is stopped.
        DropVoicePolish();
        PersistDraft();
        _draftSave.Stop();
        // A null request id means the start failed and the state is left untouched. Otherwise the
        // owner and text are snapshotted for later ownership checks and restore.
        if (_voice.Start() is { } requestId)
        {
            _voiceDraft = new VoiceDraft(requestId, _draftOwnerId ?? string.Empty, Draft);
            _voiceState = VoiceInputState.Starting;
            _voiceSendPending = false;
            ResetVoiceBars();
            RaiseVoiceState();
        }
        return true;
    }

    void SetVoiceDraft(string value)
    {
        _applyingVoice = true;
        try
        {
            // The flag is cleared in finally, even if a Draft change handler throws.
            Draft = value;
        }
        finally
        {
            _applyingVoice = false;
        }
    }

    public void CancelVoiceInput(bool restore = true)
    {
        if (_voiceDraft is { } voiceDraft)
        {
            // Cleared first, so later updates for this request fail the RequestId check in
            // ApplyVoiceUpdate.
            _voiceDraft = null;
            if (restore)
            {
                // The pre-voice text is restored only when VoiceDraft.Restore returns a value.
                if (voiceDraft.Restore(_draftOwnerId ?? string.Empty, Draft) is { } restored)
                {
                    SetVoiceDraft(restored);
                }
            }
        }

        _voiceState = null;
        StopVoiceTick();
        // The cancellation task is handed to ObserveVoiceCleanupAsync rather than awaited.
        var cleanup = _voice?.CancelAsync() ?? Task.CompletedTask;
        RaiseVoiceState();
        ObserveVoiceCleanupAsync(cleanup);
    }

    void StopVoiceForManualEdit()
    {
        // Passes restore: false so the user's own edit is kept.
        CancelVoiceInput(restore: false);
        ShowTransientNotice("你改了输入框，语音输入已停止，之后的识别结果不会再写入");
    }

    void ApplyVoiceUpdate(VoiceInputUpdate update)
    {
        // Polish updates are routed before the request check, because they are matched against
        // _voicePolish, not _voiceDraft.
        if (update.State is VoiceInputState.Polishing or VoiceInputState.Polished)
        {
            ApplyVoicePolish(update);
            return;
        }

        if (_voiceDraft is not { } draft || draft.RequestId != update.RequestId) return;
        var ownerId = _draftOwnerId ?? string.Empty;
        // If the composer is hidden, or the draft has changed owner or text, voice stops without
        // restoring.
        if (!ShowsComposer || !draft.Owns(ownerId, Draft))
        {
            CancelVoiceInput(restore: false);
            return;
        }
        bool terminal = update.State is VoiceInputState.Completed or VoiceInputState.Cancelled or VoiceInputState.Error;

        // A late update for a session no longer in flight is ignored.
        if (!terminal && _voice?.IsActive != true)
        {
            return;
        }

        if (terminal)
        {
            var send = false;
            // Only a Completed update with non-empty text counts as queued. It is sent if a send
            // was pending; otherwise it waits for polish when the session supports it.
            if (draft.ResolveTerminal(ownerId, Draft, update) is { } finalDraft)
            {
                SetVoiceDraft(finalDraft);
                // Polish only a real transcript that isn't being sent right away.
                var queued = update.State == VoiceInputState.Completed
                    && !string.IsNullOrEmpty(update.Text);
                send = queued && _voiceSendPending;
                if (queued && !send && _session.SupportsVoicePolish)
                {
                    _voicePolish = draft;
                    _voicePolishPhase = VoicePolishPhase.Waiting;
                }
            }
            // Session state is cleared before notices, the save and the send, so those all see
            // voice as inactive.
            _voiceDraft = null;
            _voiceState = null;
            StopVoiceTick();
            if (update.Error is { } voiceError)
            {
                ShowTransientNotice(voiceError);
            }
            // The voice session is cancelled even after a normal completion.
            ObserveVoiceCleanupAsync(_voice?.CancelAsync() ?? Task.CompletedTask);
            // A Cancelled result schedules no draft save.
            if (update.State is VoiceInputState.Completed or VoiceInputState.Error)
                ScheduleDraftSave();
            RaiseVoiceState();
            // Runs last, after RaiseVoiceState, so CanExecute reflects the cleared voice state.
            if (send && SendCommand.CanExecute(null))
                SendCommand.Execute(null);
            return;
        }

        var wasRecording = _voiceState == VoiceInputState.Recording;
        _voiceState = update.State;
        // The elapsed timer starts only on the transition into Recording, not on repeated
        // Recording updates.
        if (update.State == VoiceInputState.Recording && !wasRecording) StartVoiceTick();
        RaiseVoiceState();
    }

    void ApplyVoicePolish(VoiceInputUpdate update)
    {
        // Ignored unless it belongs to the draft currently awaiting polish.
        if (_voicePolish is not { } draft || draft.RequestId != update.RequestId) return;
        var ownerId = _draftOwnerId ?? string.Empty;
        if (!ShowsComposer || !draft.Owns(ownerId, Draft)) { DropVoicePolish(); return; }

        if (update.State == VoiceInputState.Polishing)
        {
            // Polishing only advances from Waiting; it never moves an Undoable result backwards.
            if (_voicePolishPhase == VoicePolishPhase.Waiting)
                _voicePolishPhase = VoicePolishPhase.Polishing;
        }
        else if (update.Formatted && update.Text is { } polished && draft.ApplyPolish(ownerId, Draft, polished) is { } before)
        {
            // Whatever ApplyPolish returns becomes the draft, and the phase becomes Undoable. Any
            // other outcome drops the polish.
            SetVoiceDraft(before);
            _voicePolishPhase = VoicePolishPhase.Undoable;
            ScheduleDraftSave();
        }
        else
        {
            DropVoicePolish();
            return;
        }
        RaiseVoiceState();
    }

    public bool TryUndoVoicePolish()
    {
        // Returns false when no polish is in progress.
        if (_voicePolish is not { } draft || _voicePolishPhase == VoicePolishPhase.None) return false;
        if (_voicePolishPhase == VoicePolishPhase.Undoable &&
            draft.UndoPolish(_draftOwnerId ?? string.Empty, Draft) is { } original)
        {
            SetVoiceDraft(original);
            ScheduleDraftSave();
            DropVoicePolish();
            return true;
        }
        // Cancelling a polish that has not been applied yet also counts as handled.
        if (_voicePolishPhase is VoicePolishPhase.Waiting or VoicePolishPhase.Polishing)
        {
            DropVoicePolish();
            return true;
        }
        // Undoable, but UndoPolish produced nothing: the polish is dropped and false is returned.
        DropVoicePolish();
        return false;
    }

    public bool DropVoicePolish()
    {
        if (_voicePolish is null && _voicePolishPhase == VoicePolishPhase.None) return false;
        // Only Polishing or Undoable report handled, so dropping from Waiting returns false.
        var handled = _voicePolishPhase is VoicePolishPhase.Polishing or VoicePolishPhase.Undoable;
        _voicePolish = null;
        _voicePolishPhase = VoicePolishPhase.None;
        _voice?.DismissPolish();
        RaiseVoiceState();
        return handled;
    }

    public void VoiceStatusAction()
    {
        // When idle with a polish pending, the status button undoes it; otherwise it cancels the
        // voice input.
        if (!IsVoiceActive && _voicePolishPhase != VoicePolishPhase.None) TryUndoVoicePolish();
        else CancelVoiceInput();
    }

    void RaiseVoiceState()
    {
        Raise(nameof(UsesEmbeddedVoice));
        Raise(nameof(IsVoiceActive));
        Raise(nameof(IsVoiceRecording));
        Raise(nameof(CanUseMicrophone));
        Raise(nameof(MicrophoneHint));
        Raise(nameof(MicrophoneTipTitle));
        Raise(nameof(VoiceStatus));
        Raise(nameof(ShowsVoiceStatus));
        Raise(nameof(IsVoicePolishing));
        Raise(nameof(VoiceActionText));
        Raise(nameof(VoiceActionHint));
        Raise(nameof(ShowsVoiceChip));
        Raise(nameof(ShowsVoiceTranscribing));
        Raise(nameof(ShowsComposerTools));
        Raise(nameof(VoiceChipHint));
        Raise(nameof(VoiceElapsed));
        Raise(nameof(VoicePlaceholder));
        Raise(nameof(Placeholder));
        Raise(nameof(CanSendAfterVoice));
        // Refreshing SendCommand keeps send availability in step with voice state.
        SendCommand.Refresh();
    }
}
