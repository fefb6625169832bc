/*
 * Handles the call-voice picker: a dropdown that lists voices grouped by GroupName, chooses one
 * through _call, and plays voice samples through a VoicePreview backed by WasapiCallPlayer.
 * InitVoicePicker connects the preview and call events on the UI thread, where preview snapshots
 * rebuild VoiceRows and notices become toasts. The picker remembers whether it was opened inside
 * or outside a call, and RaiseVoicePickerState closes it when voices are disabled or that context
 * changes. PreviewVoice(VoiceInputState?) sets the voice-input fields directly for previews, while
 * DisposeVoiceAsync and DisposeVoicePreviewAsync tear everything down.
 */
using System.Windows;
using EllaRa.App.Views;
using EllaRa.Core.Chat;
using EllaRa.Platform.Windows;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    static readonly TimeSpan ComputerPollInterval = TimeSpan.FromSeconds(5);

    static readonly TimeSpan ComputerFastPollInterval = TimeSpan.FromSeconds(2);

    static readonly TimeSpan ComputerWakeTimeout = TimeSpan.FromSeconds(150);

    static readonly TimeSpan StepAttachWindow = TimeSpan.FromMinutes(2);

    internal static readonly TimeSpan PreparingFirstMessageWindow = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan TransientNoticeDuration = TimeSpan.FromSeconds(6);

    public static readonly TimeSpan ToastDuration = TimeSpan.FromMilliseconds(1600);

    static readonly TimeSpan PersonaStaleGuard = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Builds 48 labels from "00:00" to "23:30"; for example i = 3 gives 3 / 2 = 1 and 3 % 2 * 30 =
    /// 30, which formats as "01:30".
    /// </summary>
    static readonly string[] HalfHours = Enumerable.Range(0, 48)
        .Select(i => $"{i / 2:00}:{i % 2 * 30:00}")
        .ToArray();

    static readonly TimeSpan QuoteJumpTick = TimeSpan.FromMilliseconds(350);

    static readonly TimeSpan QuoteJumpTimeout = TimeSpan.FromSeconds(15);

    static readonly TimeSpan WorkspaceTimeout = TimeSpan.FromSeconds(20);

    static readonly TimeSpan PreviewTimeout = TimeSpan.FromSeconds(20);

    static readonly GridLength PreviewSideWidth = new GridLength(1.35, GridUnitType.Star);

    static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(140);

    static readonly TimeSpan HighlightDuration = TimeSpan.FromSeconds(2.2);

    static readonly int[] TranscriptSettleDelays = { 50, 160, 360 };

    /// <summary>
    /// Starts with the same three steps as TranscriptSettleDelays, then adds two longer ones.
    /// </summary>
    static readonly int[] CrossConversationSettleDelays = { 50, 160, 360, 800, 1700 };

    VoicePreview _voicePreview;

    public void PreviewVoice(VoiceInputState? state)
    {
        // Polish states skip the recording draft entirely. They clear the draft and the state,
        // build a polish draft from the current Draft text, map PolishHolding to Waiting and
        // Polishing to Polishing, and return without touching the voice tick.
        if (state is VoiceInputState.PolishHolding or VoiceInputState.Polishing)
        {
            _voiceDraft = null;
            _voiceState = null;
            _voicePolish = new VoiceDraft("preview-voice", _draftOwnerId ?? string.Empty, Draft);
            _voicePolishPhase = state is VoiceInputState.PolishHolding
                ? MainViewModel.VoicePolishPhase.Waiting
                : MainViewModel.VoicePolishPhase.Polishing;
            RaiseVoiceState();
            return;
        }

        // A null state resets every preview field to idle, including the polish phase.
        if (state is null)
        {
            _voiceDraft = null;
            _voiceState = null;
            _voicePolish = null;
            _voicePolishPhase = MainViewModel.VoicePolishPhase.None;
        }
        else
        {
            // Reuses an existing preview draft, so repeated state changes keep the same one. The
            // owner falls back to an empty string when there is no draft owner.
            _voiceDraft ??= new VoiceDraft("preview-voice", _draftOwnerId ?? string.Empty, Draft);
            // Reads the old state before it is overwritten, so the tick starts only on the
            // transition into Recording and not on every repeated Recording call.
            var wasRecording = _voiceState == VoiceInputState.Recording;
            _voiceState = state;
            if (state is VoiceInputState.Recording && !wasRecording)
            {
                StartVoiceTick();
            }

            if (state is not VoiceInputState.Recording)
            {
                StopVoiceTick();
            }
        }

        // The null path skips the else branch that stops the tick, so the tick is stopped here
        // instead.
        if (state is null)
        {
            StopVoiceTick();
        }

        RaiseVoiceState();
    }

    /// <summary>预览里也喂音量，让条带摆动得见。</summary>
    public void PreviewVoiceLevel(float[] levels)
    {
        ApplyVoiceLevel(levels);
    }

    // ---- 生命周期 -------------------------------------------------------------

    public async Task DisposeVoiceAsync()
    {
        // Marks disposal first. Any polish is then dropped and input is cancelled with restore
        // before the voice object itself is disposed.
        _voiceDisposed = true;
        DropVoicePolish();

        CancelVoiceInput(restore: true);

        if (_voice is { } voice)
        {
            // Disposal is awaited through ObserveVoiceCleanupAsync, so a failure shows up as a
            // notice and does not throw out of DisposeVoiceAsync.
            await ObserveVoiceCleanupAsync(voice.DisposeAsync().AsTask());
        }

        _voice = null;
    }

    async Task ObserveVoiceCleanupAsync(Task cleanup)
    {
        try
        {
            // With ConfigureAwait(false) the code after this may run off the UI thread, which is
            // why both the notice and RaiseVoiceState go through OnUi.
            await cleanup.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            OnUi(() =>
            {
                ShowTransientNotice(ex.Message);
            });
        }
        finally
        {
            OnUi(RaiseVoiceState);
        }
    }

    // ---- 听什么 ---------------------------------------------------------------

    void InitVoicePicker()
    {
        // Without a call, _voicePreview is never assigned. CanPreviewVoice then stays false and
        // PreviewVoice(string) returns early.
        if (_call is null)
        {
            return;
        }

        _voicePreview = new VoicePreview(_session, () => new WasapiCallPlayer());

        // The snapshot is stored before the rows are rebuilt, because RefreshVoiceRows reads
        // _previewSnapshot for the loading and playing flags.
        _voicePreview.Changed += snapshot =>
        {
            OnUi(() =>
            {
                _previewSnapshot = snapshot;
                RefreshVoiceRows();
            });
        };

        _voicePreview.Notice += message =>
        {
            OnUi(() =>
            {
                ShowToast(message);
            });
        };

        _call.Notice += message =>
        {
            OnUi(() =>
            {
                ShowToast(message);
            });
        };
    }

    /// <summary>
    /// 在呼叫里就是这通呼叫的对象，否则是选中的对话对象。本地助手或还没有对象时
    /// 是 null，走 <see cref="VoiceCall.VoiceFor"/> 的默认。
    /// </summary>
    string VoiceAgentId
    {
        get
        {
            if (IsInCall)
            {
                // Inside a call the agent comes from the call snapshot; if there is no snapshot
                // yet, the result is null.
                return _callSnapshot?.AgentId;
            }

            var agent = SelectedAgent;
            return agent is null || agent.IsLocal ? null : agent.Id;
        }
    }

    public bool CallVoicesEnabled => _call?.VoicesEnabled == true;

    /// <summary>
    /// Because of the IsInCall check, this button and ShowsCallVoiceButton are never shown
    /// together.
    /// </summary>
    public bool ShowsVoicePickerButton => CallVoicesEnabled && ShowsCallButton && !IsInCall;

    public bool ShowsCallVoiceButton => CallVoicesEnabled && IsInCall;

    public bool CanPreviewVoice => _voicePreview?.Enabled == true;

    // ---- 下拉的开合 -----------------------------------------------------------

    public bool IsVoicePickerOpen
    {
        get => _voicePickerOpen;
        set
        {
            // Setting the same value does nothing: there are no notifications, no row refresh and
            // no preview stop.
            if (_voicePickerOpen == value)
            {
                return;
            }

            _voicePickerOpen = value;
            if (value)
            {
                // 下拉要绑它打开那一刻的上下文。
                _voicePickerInCall = IsInCall;
                RefreshVoiceRows();
            }
            else
            {
                // The close time feeds the 250 ms guard in ToggleVoicePicker, and closing also
                // stops any sample that is playing.
                _voicePickerClosedAt = DateTime.UtcNow;
                _voicePreview?.Stop();
            }

            Raise();
            Raise(nameof(IsHeaderVoicePickerOpen));
            Raise(nameof(IsCallVoicePickerOpen));

            Raise(nameof(IsCallSettingsOpen));
            Raise(nameof(IsCallTrayOpen));
            Raise(nameof(CallSettingsHint));
        }
    }

    /// <summary>头部的下拉只在呼叫外打开时为真；呼叫里的按钮反过来。</summary>
    public bool IsHeaderVoicePickerOpen
    {
        get => _voicePickerOpen && !_voicePickerInCall;
        set
        {
            // Bindings can only close the picker through this property; setting it to true is
            // ignored.
            if (!value)
            {
                IsVoicePickerOpen = false;
            }
        }
    }

    public bool IsCallVoicePickerOpen
    {
        get => _voicePickerOpen && _voicePickerInCall;
        set
        {
            if (!value)
            {
                IsVoicePickerOpen = false;
            }
        }
    }

    /// <summary>图钉。下拉开着时第一次点击会点收它，不该再把它开回来。</summary>
    void ToggleVoicePicker()
    {
        // Example: if the picker closed at time t, a click at t+100 ms finds it closed with less
        // than 250 ms elapsed, so it returns and stays closed. A click at t+300 ms opens it.
        if (!_voicePickerOpen
            && DateTime.UtcNow - _voicePickerClosedAt < TimeSpan.FromMilliseconds(250))
        {
            return;
        }

        IsVoicePickerOpen = !_voicePickerOpen;
    }

    // ---- 两个面各自绑定的命令 --------------------------------------------------

    public RelayCommand ToggleVoicePickerCommand =>
        _toggleVoicePickerCommand ??= new RelayCommand(ToggleVoicePicker, () => CallVoicesEnabled);

    // ---- 标签与行 ------------------------------------------------------------

    string CurrentVoiceId
    {
        get
        {
            if (_call is null)
            {
                return null;
            }

            if (IsInCall && _callSnapshot is not null)
            {
                // Priority order is the pending voice, then the call's active voice, then the
                // default voice for the call's agent.
                return _callSnapshot.PendingVoice
                    ?? _callSnapshot.Voice
                    ?? _call.VoiceFor(_callSnapshot.AgentId);
            }

            return _call.VoiceFor(VoiceAgentId);
        }
    }

    string VoiceLabel(string id)
    {
        // A known id shows its option label, an unknown id shows the raw id, and a null id shows
        // "默认".
        return id is not null && _session.VoiceCallInfo?.FindVoice(id) is { } option ? option.Label : id ?? "默认";
    }

    public string CallVoiceText
    {
        get
        {
            if (IsInCall && _callSnapshot is { PendingVoice: { } pending })
            {
                // 已经点了还没换过去：按钮里显示"切换中"。
                return "音色: " + VoiceLabel(pending) + " · 切换中…";
            }

            // Pending voices are handled above, so inside a call this shows the active voice or
            // the agent's default. Outside a call it uses CurrentVoiceId.
            var id = IsInCall
                ? _callSnapshot?.Voice ?? _call?.VoiceFor(_callSnapshot?.AgentId)
                : CurrentVoiceId;

            return "音色: " + VoiceLabel(id);
        }
    }

    public string VoicePickerHint => "选择音色（当前 " + VoiceLabel(CurrentVoiceId) + "）";

    public RelayCommand<string> ChooseVoiceCommand =>
        _chooseVoiceCommand ??= new RelayCommand<string>(ChooseVoice);

    public RelayCommand<string> PreviewVoiceCommand =>
        _previewVoiceCommand ??= new RelayCommand<string>(PreviewVoice);

    void ChooseVoice(string voice)
    {
        // Needs a call, a non-blank voice and an agent id. A local assistant or no selected agent
        // gives a null id, so nothing happens.
        if (_call is null || string.IsNullOrWhiteSpace(voice) || VoiceAgentId is not { } agentId)
        {
            return;
        }

        // When ChooseVoice returns false, only a toast is shown and the rows and labels stay as
        // they are.
        if (!_call.ChooseVoice(agentId, voice))
        {
            ShowToast("没有这个音色");
            return;
        }

        RefreshVoiceRows();
        RaiseVoiceLabels();

        // 标题旁的音色下拉选完就收；呼叫里的下拉留着，方便来回换。
        if (!IsInCall)
        {
            IsVoicePickerOpen = false;
        }
    }

    void PreviewVoice(string voice)
    {
        if (_voicePreview is null || string.IsNullOrWhiteSpace(voice))
        {
            return;
        }

        // Toggle returning false means no preview could start, so the user gets a toast.
        if (!_voicePreview.Toggle(voice))
        {
            ShowToast("现在没法试听");
        }
    }

    void RefreshVoiceRows()
    {
        // Rows are cleared first, so when voices are disabled the list ends up empty.
        VoiceRows.Clear();

        var info = _session.VoiceCallInfo;
        if (info?.VoicesEnabled != true)
        {
            return;
        }

        var current = CurrentVoiceId;
        var preview = _previewSnapshot;

        // Each voice is paired with its original index, sorted by GroupOrder and then by index,
        // and grouped by GroupName in order of first appearance. Example: A(x, 1), B(y, 0), C(x,
        // 1) sorts to B, A, C and gives groups y:[B] then x:[A, C].
        foreach (var group in info.Voices
            .Select((v, i) => (Voice: v, Order: i))
            .OrderBy(x => x.Voice.GroupOrder)
            .ThenBy(x => x.Order)
            .GroupBy(x => x.Voice.GroupName))
        {
            // Group header row: an empty id, the group name as its label, no style, and the flag
            // set to true.
            VoiceRows.Add(new VoicePickerRow(string.Empty, group.Key, null, true));

            foreach (var item in group)
            {
                var voice = item.Voice;

                // Ids are matched case-insensitively against the current, loading and playing
                // voices.
                VoiceRows.Add(new VoicePickerRow(
                    voice.Id,
                    voice.Label,
                    voice.Style,
                    false,
                    string.Equals(voice.Id, current, StringComparison.OrdinalIgnoreCase),
                    string.Equals(voice.Id, preview.LoadingVoice, StringComparison.OrdinalIgnoreCase),
                    string.Equals(voice.Id, preview.PlayingVoice, StringComparison.OrdinalIgnoreCase)));
            }
        }
    }

    void RaiseVoiceLabels()
    {
        Raise(nameof(CallVoiceText));
        Raise(nameof(VoicePickerHint));
    }

    void RaiseVoicePickerState()
    {
        Raise(nameof(CallVoicesEnabled));
        Raise(nameof(ShowsVoicePickerButton));
        Raise(nameof(ShowsCallVoiceButton));
        Raise(nameof(CanPreviewVoice));
        RaiseVoiceLabels();
        // Refreshing the command makes its CanExecute read CallVoicesEnabled again.
        _toggleVoicePickerCommand?.Refresh();

        // 音色不可用了，或呼叫状态和打开时不一样了，就收起。
        if (_voicePickerOpen && (!CallVoicesEnabled || _voicePickerInCall != IsInCall))
        {
            IsVoicePickerOpen = false;
        }

        // A picker that is still open gets its rows rebuilt, because the current voice or
        // availability may have changed.
        if (_voicePickerOpen)
        {
            RefreshVoiceRows();
        }
    }

    // ---- 试听 -----------------------------------------------------------------

    async Task DisposeVoicePreviewAsync()
    {
        if (_voicePreview is { } preview)
        {
            // The field is cleared before awaiting, so PreviewVoice and CanPreviewVoice treat the
            // preview as gone while it is being disposed.
            _voicePreview = null;
            try
            {
                await preview.DisposeAsync();
            }
            catch (Exception)
            {
                // 关窗路径；试听出错不必上报。
            }
        }
    }
}
