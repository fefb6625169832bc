using System.Runtime.InteropServices;
using System.Threading.Channels;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>One realtime voice call with the desktop. Speak and wait; the machine answers out loud.</summary>
/// <remarks>
/// This class is the whole of the call as far as the window is concerned. The gateway side speaks a different
/// language - PCM chunks, an upstream WebSocket, "barge in" as a field - and none of that leaks past here: the
/// window sees a <see cref="VoiceCallSnapshot"/>, a mic level, a notice, and two verbs, hang up and mute. So
/// replacing the engine, or the audio format, is an edit to this file rather than to the window.
///
/// The call also lives outside the window. Closing the panel must not hang up on someone mid-sentence, and
/// starting a chat or jumping agents must not either - a call is bound to the agent it began with, not to what is
/// on screen. That is why this object owns its own start/stop, its own send loop and its own state.
/// </remarks>
/// <remarks>
/// <para><b>Locking.</b> Every read and write of <see cref="_call"/> takes <see cref="_gate"/>. The send loop and
/// the player callbacks all re-check <see cref="_call"/> under the same lock and stop quietly when it is no longer
/// theirs, which is what lets a late frame or a late callback race teardown without error handling around it.</para>
/// <para><b>Send loop started once the call is live</b>, one per call, so there is no shared state to reset and no
/// window in which an old loop still writes to a dead socket. Microphone blocks the uplink cannot hold are dropped
/// oldest first rather than buffered: a voice call has no use for two seconds of the user's voice arriving late.</para>
/// </remarks>
public sealed class VoiceCall : IAsyncDisposable
{
    /// <summary>Transcript lines kept. The user can scroll, so "everything said" is the expectation; a cap only
    /// stops a connection that stays open for an hour from holding thousands of lines in memory.</summary>
    public const int TranscriptKeep = 200;

    /// <summary>Microphone blocks the uplink holds before the oldest is dropped.</summary>
    public const int SendQueueCapacity = 20;

    public const string MicDeniedTitle = "需要麦克风权限才能语音通话";
    public const string MicDeniedDetail = "在 Windows 设置里允许 DOU 使用麦克风，回来再点一次就能拨通";

    /// <summary>How long a call may sit on "正在接通" before it is given up.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    /// <param name="delay">How long the connect timeout waits. Injectable so a test can fire it immediately instead
    /// of parking a thread for twenty seconds.</param>
    /// <param name="now">Clock. Injectable so the level meters can be tested without sleeping between readings.</param>
    public VoiceCall(IVoiceCallTransport transport, Func<IVoiceCapture> capture, Func<ICallAudioPlayer> player,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTimeOffset>? now = null)
    {
        _transport = transport;
        _capture = capture;
        _player = player;
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTimeOffset.Now);
        transport.CallChanged += OnFrame;
        transport.CallConnectionLost += OnConnectionLost;
    }

    private readonly IVoiceCallTransport _transport;
    private readonly Func<IVoiceCapture> _capture;
    private readonly Func<ICallAudioPlayer> _player;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _chosenVoices = new(StringComparer.OrdinalIgnoreCase);
    private Call? _call;
    private bool _disposed;

    /// <summary>How long a meter reading stays believable once the audio that produced it has stopped. About eight
    /// frames of silence - a deliberate pause between sentences holds its level, and once the call is actually quiet
    /// the meter falls within a fraction of a second instead of sitting on the last number it saw.</summary>
    public static readonly TimeSpan LevelHold = TimeSpan.FromMilliseconds(160);

    // The two bars are driven by the audio itself rather than by a timer faking motion.
    // Written and read through Volatile/Interlocked so the window can poll them without taking the gate.
    private double _micLevel;
    private long _micLevelAt;
    private double _speakerLevel;
    private long _speakerLevelAt;

    /// <summary>The mic bar, 0..1. Zero once the last reading is older than <see cref="LevelHold"/> - which is also
    /// what keeps it from sitting still while the call is muted, since muting stops the feed that updates it.</summary>
    public double MicLevel => Level(Volatile.Read(in _micLevel), Interlocked.Read(in _micLevelAt));

    /// <summary>The speaker bar, 0..1. Driven by the machine's audio as it arrives - not by the player, which only
    /// knows its buffer.</summary>
    public double SpeakerLevel => Level(Volatile.Read(in _speakerLevel), Interlocked.Read(in _speakerLevelAt));

    private double Level(double value, long at) =>
        at != 0 && _now().UtcTicks - at <= LevelHold.Ticks ? value : 0;

    /// <summary>RMS loudness of a chunk of 16-bit little-endian PCM on a decibel scale, 0..1.</summary>
    /// <remarks>Public for the test - this is the number the UI renders.</remarks>
    public static double PcmLevel(ReadOnlySpan<byte> pcm)
    {
        var samples = pcm.Length / 2;
        if (samples == 0) return 0;
        double sum = 0;
        for (var i = 0; i < samples; i++)
        {
            var sample = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768.0;
            sum += sample * sample;
        }
        var rms = Math.Sqrt(sum / samples);

        if (rms <= 0) return 0;

        // Loudness on a decibel scale, because the eye is logarithmic: linear RMS puts a normal conversation at
        // ~0.07, which would leave the indicator visibly floor-bound on every actual call. -50 dB is treated as
        // silence, anything at or above 0 dB as full.
        const double Floor = -50, Ceiling = 0;
        var db = 20 * Math.Log10(rms);
        return Math.Clamp((db - Floor) / (Ceiling - Floor), 0, 1);
    }

    /// <summary>Record a chunk's level against the clock. Called for every microphone chunk appended to the uplink
    /// and for every chunk of the machine's audio that reaches a player.</summary>
    private void NoteLevel(ref double level, ref long at, byte[] pcm)
    {
        Volatile.Write(ref level, PcmLevel(pcm));
        Interlocked.Exchange(ref at, _now().UtcTicks);
    }

    /// <summary>Fires with a fresh snapshot on every state change: connected, live, muted, transcript line, task
    /// update and teardown. The window rebuilds itself from scratch on each one.</summary>
    public event Action<VoiceCallSnapshot>? Changed;

    /// <summary>A one-line reason a voice change did not happen - "换音色没发出去，请稍后再试". Not the transcript
    /// and not the call's failure line: the call is still live, you just asked for a voice that was not taken and
    /// the sentence is how that ends.</summary>
    public event Action<string>? Notice;

    /// <summary><c>false</c> when the gateway does not offer a choice of voices, so there is nothing to choose
    /// here.</summary>
    public bool VoicesEnabled => _transport.VoiceCallInfo is { VoicesEnabled: true };

    /// <summary>The voice for a call that would begin on <paramref name="agentId"/> now: this live call's, else the
    /// user's pick for that agent, else the gateway's own choice. The window renders from this when the panel
    /// opens, so "which voice is on the other end" is never a state of the widget that has to be remembered
    /// separately from the call it describes.</summary>
    public string? VoiceFor(string agentId)
    {
        if (_transport.VoiceCallInfo is not { VoicesEnabled: true } info) return null;
        lock (_gate)
        {
            if (_call is { } call && string.Equals(call.AgentId, agentId, StringComparison.OrdinalIgnoreCase) && call.Voice is { } live)
                return live;
            if (!string.IsNullOrWhiteSpace(agentId) && _chosenVoices.TryGetValue(agentId.Trim(), out var chosen)
                && info.FindVoice(chosen) is { } option)
                return option.Id;
        }
        return info.PreferredVoice(agentId);
    }

    /// <summary>Choose the voice for <paramref name="agentId"/> - right now, in the live call if this is its agent's
    /// call, always for the next one. Returns false for an id the machine didn't advertise or a blank agent, so a
    /// gateway that rolled the voice list back between the panel opening and a click closes the list instead of
    /// asking for a voice it would refuse.</summary>
    public bool ChooseVoice(string agentId, string voice)
    {
        var info = _transport.VoiceCallInfo;
        if (info is not { VoicesEnabled: true } || info.FindVoice(voice) is not { } option || string.IsNullOrWhiteSpace(agentId))
            return false;
        var key = agentId.Trim();
        Call? live;

        lock (_gate)
        {
            // Recorded even with no call up: the picker opens on an agent you are about to speak to, and that is
            // the ordinary case rather than an edge one.
            _chosenVoices[key] = option.Id;
            live = _call is { } call && string.Equals(call.AgentId, agentId, StringComparison.OrdinalIgnoreCase) ? call : null;
            if (live is null) return true;

            // Twice on the same id is a no-op.
            if (string.Equals(live.Voice, option.Id, StringComparison.OrdinalIgnoreCase) && live.PendingVoice is null)
                return true;
            live.PendingVoice = option.Id;
        }
        Publish(live);

        _ = Task.Run(async () =>
        {
            // A refusal arrives later as a `bad_voice` frame and is handled there; `false` here means the pick
            // never left this process, and only that is undone here.
            var sent = false;
            try { sent = await _transport.SendCallVoiceAsync(live.Id, option.Id, live.Life.Token).ConfigureAwait(false); }
            catch (Exception) { }
            if (sent) return;
            lock (_gate)
            {
                // Only this send's own copy. Not the user's pick: what they last chose is still what the next call
                // should open with.
                if (!ReferenceEquals(_call, live) || live.PendingVoice != option.Id) return;
                live.PendingVoice = null;
            }
            Publish(live);
            if (!live.Life.IsCancellationRequested) Notice?.Invoke("换音色没发出去，请稍后再试");
        });
        return true;
    }

    public bool IsActive { get { lock (_gate) return _call is not null; } }
    public VoiceCallSnapshot? Current { get { lock (_gate) return _call is null ? null : SnapshotLocked(_call); } }

    /// <summary>True when this object is not disposed, no call is up, and the transport can call
    /// <paramref name="agentId"/>.</summary>
    public bool CanStart(string agentId)
    {
        lock (_gate)
            return !_disposed && _call is null && _transport.CanCallAgent(agentId);
    }

    /// <summary>Dial <paramref name="agentId"/>. Returns the call id, or <c>null</c> when there is already a call (only
    /// one at a time) or the machine is not connected.</summary>
    /// <remarks>
    /// The snapshot is published with the mic and speaker still undecided - the window opens at once, says
    /// "正在接通" and lets you close it without having handed the OS a capture handle. The devices open on the
    /// thread pool after the gateway's <c>live</c>.
    /// </remarks>
    public string? Start(string agentId)
    {
        string? voice = VoiceFor(agentId);
        Call call;
        lock (_gate)
        {
            if (_disposed || _call is not null || !_transport.CanCallAgent(agentId)) return null;

            // Seeded with the opening selection, so `VoiceFor` answers correctly before the gateway's first
            // snapshot has been read.
            call = new Call(ClientFrame.NewCallId(), agentId) { Voice = voice };
            _call = call;
        }
        Publish(call);

        _ = Task.Run(() => DialAsync(call));

        // A call that never reaches the gateway would otherwise sit on "正在接通" forever.
        _ = ConnectTimeoutAsync(call);
        return call.Id;
    }

    private async Task DialAsync(Call call)
    {
        bool started;
        string? voice;
        lock (_gate) voice = call.Voice;
        try { started = await _transport.StartCallAsync(call.Id, call.AgentId, voice, call.Life.Token).ConfigureAwait(false); }
        catch (Exception) { started = false; }

        // `false` is the call never having left this process.
        if (!started)
            End(call, "没能发起通话，请检查网络后重试", isError: true, sendEnd: false);
    }

    private async Task ConnectTimeoutAsync(Call call)
    {
        try { await _delay(ConnectTimeout, call.Life.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        lock (_gate)
        {
            if (!ReferenceEquals(_call, call) || call.State != VoiceCallState.Connecting) return;
        }
        End(call, "语音服务连接超时，请重试", isError: true, sendEnd: true);
    }

    /// <summary>End the call. Teardown is local and immediate - the window and the device are released below in
    /// <see cref="End"/> whether or not the gateway answers, because waiting on a frame that may never come is how a
    /// close button ends up decorative.</summary>
    public Task HangUpAsync()
    {
        Call? call; lock (_gate) call = _call;
        if (call is null) return Task.CompletedTask;
        End(call, notice: null, isError: false, sendEnd: true);
        return call.Devices;
    }

    public void SetMuted(bool muted)
    {
        Call? call;
        lock (_gate)
        {
            call = _call;
            if (call is null || call.Muted == muted) return;
            call.Muted = muted;

            // Dropping what was buffered rather than sending it the instant the button opens: a half-second of the
            // user's own voice replayed as the machine re-listens for a turn would read as an echo of them.
            call.PendingBytes = 0;
        }
        Publish(call);
    }

    public void ToggleMute()
    {
        bool muted;
        lock (_gate) { if (_call is null) return; muted = !_call.Muted; }
        SetMuted(muted);
    }

    /// <summary>Write a sentence into the call without speaking it, and have the machine answer like any other turn.</summary>
    /// <remarks>
    /// The transcript line arrives through the same <c>call_transcript</c> path as spoken ones, so there is no second
    /// place the exchange is recorded. Returns false when the call is not live (still connecting, already over) or
    /// the text is empty.
    /// </remarks>
    public Task<bool> SendTextAsync(string text)
    {
        Call? call;
        lock (_gate) call = _call is { State: VoiceCallState.Live } active ? active : null;
        if (call is null || string.IsNullOrWhiteSpace(text)) return Task.FromResult(false);
        return _transport.SendCallTextAsync(call.Id, text, call.Life.Token);
    }

    /// <remarks>
    /// Matched on the call id: the transport is one connection and carries a chat at the same time, and a frame for
    /// some other call must not touch this one. Only a <c>call_error</c> may come without an id.
    /// </remarks>
    private void OnFrame(CallFrame frame)
    {
        Call? call; lock (_gate) call = _call;
        if (call is null) return;
        // A voice sample, and an error answering a request rather than the call, are not this call's business.
        if (frame.Type == "call_voice_sample" || frame.Type == "call_error" && frame.RequestId is not null) return;
        if (frame.CallId is not null && frame.CallId != call.Id) return;
        if (frame.CallId is null && frame.Type != "call_error") return;

        switch (frame.Type)
        {
            case "call_state":
                OnState(call, frame);
                break;

            case "call_audio":
            {
                if (frame.Audio is not { Length: > 0 } chunk) break;
                ICallAudioPlayer? player;
                lock (_gate) player = ReferenceEquals(_call, call) ? call.Player : null;
                if (player is not null)
                {
                    // Both updates before Enqueue, so the bookkeeping exists before the audio plays.
                    NoteLevel(ref _speakerLevel, ref _speakerLevelAt, chunk);
                    call.BargeIn.NotePlayback(chunk, NowMs());
                }
                try { player?.Enqueue(chunk); } catch (Exception) { }
                break;
            }

            case "call_clear":
            {
                ICallAudioPlayer? player;
                lock (_gate) player = ReferenceEquals(_call, call) ? call.Player : null;
                call.BargeIn.NoteCleared();
                try { player?.Clear(); } catch (Exception) { }
                break;
            }

            case "call_transcript" when frame.Text is { Length: > 0 } &&
                (frame.Role == "user" || frame.Role == "assistant"):
                lock (_gate)
                {
                    if (!ReferenceEquals(_call, call)) break;
                    call.Transcript.Add(new CallTranscriptLine(frame.Role, frame.Text));
                    if (call.Transcript.Count > TranscriptKeep)
                        call.Transcript.RemoveRange(0, call.Transcript.Count - TranscriptKeep);
                }
                Publish(call);
                break;

            case "call_task":
            {
                if (frame.TaskId is not { } taskId || ParseTaskState(frame.TaskState) is not { } state) break;
                lock (_gate)
                {
                    if (!ReferenceEquals(_call, call)) break;
                    var existing = call.Tasks.FindIndex(task => task.TaskId == taskId);
                    if (existing >= 0)
                    {
                        var task = call.Tasks[existing];
                        call.Tasks[existing] = task with { State = state, Request = frame.Request ?? task.Request };
                    }
                    else call.Tasks.Add(new CallTask(taskId, state, frame.Request ?? ""));
                }
                Publish(call);
                break;
            }

            case "call_voice" when frame.Voice is { Length: > 0 } voice:
                // An ack of what is open, not of what was clicked - so a late one from an earlier choice cannot
                // confirm the checkmark onto a voice the user has since moved past. Both slots: an ack for the
                // pick still in flight clears it, an unsolicited one only moves the live call.
                lock (_gate)
                {
                    if (!ReferenceEquals(_call, call)) break;
                    call.Voice = voice;
                    if (string.Equals(call.PendingVoice, voice, StringComparison.OrdinalIgnoreCase)) call.PendingVoice = null;
                    _chosenVoices[call.AgentId] = voice;
                }
                Publish(call);
                break;

            case "call_error" when frame.Code == "bad_voice":
            {
                // Refused, not broken: the call stays up on the voice it was on - so without this branch the
                // generic one below would end a call the gateway kept alive.
                lock (_gate)
                {
                    if (!ReferenceEquals(_call, call)) break;
                    call.PendingVoice = null;
                    if (call.Voice is { } current) _chosenVoices[call.AgentId] = current;
                    else _chosenVoices.Remove(call.AgentId);
                }
                Publish(call);
                if (Notice is { } notify)
                    notify(frame.Message is { Length: > 0 } message ? message : ErrorText(frame.Code));
                break;
            }

            case "call_error":
                End(call, frame.Message ?? ErrorText(frame.Code), isError: true, sendEnd: false, kind: IsClearErrorCode(frame.Code) ? VoiceCallEndKind.Clear : VoiceCallEndKind.Unexpected);
                break;
        }
    }

    private void OnState(Call call, CallFrame frame)
    {
        switch (frame.State)
        {
            case "connecting":
                lock (_gate)
                {
                    if (!ReferenceEquals(_call, call)) return;
                    call.MaxMs = frame.MaxMs ?? call.MaxMs;
                    // The gateway's pick, which answers an open that named none.
                    AdoptVoiceLocked(call, frame.Voice);
                }
                Publish(call);
                break;

            case "live":
                lock (_gate)
                {
                    if (!ReferenceEquals(_call, call) || call.State != VoiceCallState.Connecting) return;
                    call.State = VoiceCallState.Live;
                    call.LiveSince = _now();
                    call.MaxMs = frame.MaxMs ?? call.MaxMs;

                    // Before the snapshot below, so the window's very first draw of the live call already names
                    // the voice.
                    AdoptVoiceLocked(call, frame.Voice);
                }
                Publish(call);
                _ = Task.Run(() => OpenDevicesAsync(call));
                break;

            case "ended":
                End(call, EndedText(frame.Reason), isError: !IsNormalEnd(frame.Reason), sendEnd: false, durationMs: frame.DurationMs,
                    kind: frame.Reason == "time_limit" ? VoiceCallEndKind.Clear : VoiceCallEndKind.Unexpected);
                break;
        }
    }

    /// <summary>What this window treats as the call's voice. Never blanks a name the window already knows for want
    /// of one in a frame. Called with <see cref="_gate"/> held.</summary>
    private void AdoptVoiceLocked(Call call, string? voice)
    {
        if (string.IsNullOrWhiteSpace(voice)) return;
        call.Voice = voice;
        // But not over a pick still in flight: the ack that confirms an earlier choice can land after a newer
        // one is already on its way.
        if (call.PendingVoice is null) _chosenVoices[call.AgentId] = voice;
    }

    /// <summary>A hang-up, the machine's goodbye or no reason at all is an ordinary end; anything else, including
    /// the time limit, is shown as a failure.</summary>
    public static bool IsNormalEnd(string? reason) =>
        reason is null or "hangup" or "bye";

    // ---- Capture----

    /// <summary>Open the speaker and then the microphone, then start draining the uplink queue.</summary>
    /// <remarks>
    /// Off the UI thread, for two reasons: starting the devices can block for the length of the endpoint, and on a
    /// call that closed while this was running both devices have to be released rather than handed back - a
    /// microphone left open is a privacy failure, not a leak. The recheck after each assignment is what catches that
    /// case; everything else is ordinary teardown in <see cref="End"/>.
    /// </remarks>
    private async Task OpenDevicesAsync(Call call)
    {
        try
        {
            var player = _player();
            var capture = _capture();
            lock (_gate)
            {
                if (!ReferenceEquals(_call, call))
                {
                    player.Dispose();
                    capture.Dispose();
                    return;
                }
                call.Player = player;
                call.Capture = capture;
            }

            // A device dying mid-call is the call ending. Without this an unplugged headset just goes quiet while
            // the snapshot still says 正在通话.
            player.Failed += message => End(call, message, isError: true, sendEnd: true);
            capture.Failed += message => End(call, message, isError: true, sendEnd: true);

            capture.Data += pcm => OnMic(call, pcm);

            // Speakers first, then the microphone.
            player.Start();
            capture.Start();
            await SendLoopAsync(call).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Phrased by what the user has to do, not by the exception: the error code means nothing to anyone.
            if (IsMicAccessDenied(exception))
                End(call, MicDeniedTitle, isError: true, sendEnd: true, kind: VoiceCallEndKind.MicDenied);
            else
                End(call, $"无法打开麦克风或扬声器：{exception.Message}", isError: true, sendEnd: true);
        }
    }

    private long NowMs() => _now().ToUnixTimeMilliseconds();

    /// <summary>Microphone capture can write here any time after <see cref="IVoiceCapture.Start"/> returns.</summary>
    private void OnMic(Call call, byte[] pcm)
    {
        LocalBargeIn.Action action = LocalBargeIn.Action.None;
        ICallAudioPlayer? player;
        lock (_gate)
        {
            if (!ReferenceEquals(_call, call) || call.State != VoiceCallState.Live || call.Muted) return;
            player = call.Player;

            // Decided before the append and fed the same chunk, because the decision depends on what was playing at
            // that moment.
            action = call.BargeIn.FeedMic(pcm, NowMs());
            AppendMicLocked(call, pcm);
        }
        try
        {
            if (action == LocalBargeIn.Action.Pause)
                player?.Pause();
            else if (action == LocalBargeIn.Action.Resume)
                player?.Resume();
        }
        catch (Exception) { }
    }

    /// <summary>Cut captured audio into whole blocks and queue each full one for the send loop. Called with
    /// <see cref="_gate"/> held.</summary>
    private void AppendMicLocked(Call call, byte[] pcm)
    {
        NoteLevel(ref _micLevel, ref _micLevelAt, pcm);
        var offset = 0;
        while (offset < pcm.Length)
        {
            var count = Math.Min(pcm.Length - offset, call.Pending.Length - call.PendingBytes);
            Buffer.BlockCopy(pcm, offset, call.Pending, call.PendingBytes, count);
            call.PendingBytes += count;
            offset += count;
            if (call.PendingBytes == call.Pending.Length)
            {
                call.Uplink.Writer.TryWrite(call.Pending);
                call.Pending = new byte[4800];
                call.PendingBytes = 0;
            }
        }
    }

    // ---- Send loop ----

    /// <summary>One per call, reading from the time it is live until the uplink is completed or the call is
    /// cancelled.</summary>
    private async Task SendLoopAsync(Call call)
    {
        try
        {
            await foreach (var block in call.Uplink.Reader.ReadAllAsync(call.Life.Token).ConfigureAwait(false))
            {
                lock (_gate)
                {
                    // Re-checked rather than trusted from the append: a mute toggled after the block was queued
                    // still must not reach the wire.
                    if (call.Muted) continue;
                }
                await _transport.SendCallAudioAsync(call.Id, block, call.Life.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (ChannelClosedException) { }
    }

    // ---- Ending ----

    private void OnConnectionLost()
    {
        Call? call; lock (_gate) call = _call;
        if (call is not null) End(call, "连接断开了，通话已结束", isError: true, sendEnd: false);
    }

    /// <param name="durationMs">The machine's account of how long the call ran. <c>null</c> when teardown happened
    /// here.</param>
    /// <param name="kind">Which ending copy the window shows.</param>
    private void End(Call call, string? notice, bool isError, bool sendEnd, long? durationMs = null, VoiceCallEndKind kind = VoiceCallEndKind.Unexpected)
    {
        IVoiceCapture? capture;
        ICallAudioPlayer? player;
        VoiceCallSnapshot ended;
        lock (_gate)
        {
            // Exactly once, under the same lock Start publishes under.
            if (!ReferenceEquals(_call, call)) return;

            // Detached before anything else, so it is impossible to observe a call that is both gone and capturing.
            _call = null;
            call.State = VoiceCallState.Ended;
            capture = call.Capture; call.Capture = null;
            player = call.Player; call.Player = null;
            call.Uplink.Writer.TryComplete();

            // Captured under the same lock, so the ending describes exactly this call.
            ended = SnapshotLocked(call) with
            {
                Notice = notice,
                IsError = isError,
                DurationMs = durationMs,
                EndKind = kind,
            };
        }
        call.Life.Cancel();

        // The device stops and disposes can block, so they run on the thread pool after the call has been detached.
        // `call.Devices` is what `HangUpAsync` and `DisposeAsync` await for the whole ending.
        call.Devices = Task.Run(() =>
        {
            try { capture?.Stop(); } catch { }
            try { capture?.Dispose(); } catch { }
            try { player?.Stop(); } catch { }
            try { player?.Dispose(); } catch { }
        });
        if (sendEnd)
        {
            _ = Task.Run(async () =>
            {
                try { await _transport.EndCallAsync(call.Id, default).ConfigureAwait(false); }
                catch (Exception) { }
            });
        }

        if (Changed is { } changed) changed(ended);
    }

    /// <summary>Publish the call's current snapshot, unless it has been detached meanwhile.</summary>
    private void Publish(Call call)
    {
        VoiceCallSnapshot snapshot;
        lock (_gate)
        {
            // Under the lock Start and End take: a publish read after End's detach would put a torn-down snapshot
            // on top of the call that replaced it.
            if (!ReferenceEquals(_call, call)) return;
            snapshot = SnapshotLocked(call);
        }
        if (Changed is { } changed) changed(snapshot);
    }

    private static VoiceCallSnapshot SnapshotLocked(Call call) => new(
        call.Id, call.AgentId, call.State, call.Muted, call.LiveSince, call.MaxMs,
        call.Transcript.ToArray(),
        call.Tasks.ToArray(),
        Voice: call.Voice, PendingVoice: call.PendingVoice);

    private static CallTaskState? ParseTaskState(string? state) => state switch
    {
        "working" => CallTaskState.Working,
        "done" => CallTaskState.Done,
        "error" => CallTaskState.Error,
        _ => null,
    };

    /// <summary>The line shown for the gateway's end reason; <c>null</c> for an ordinary end.</summary>
    public static string? EndedText(string? reason) => reason switch
    {
        null or "hangup" or "bye" => null,
        "time_limit" => "已达单次通话时长上限",
        "client_gone" => "连接断开了，通话已结束",
        _ when reason.StartsWith("upstream", StringComparison.Ordinal) => "语音服务断开了",
        _ => "通话已结束",
    };

    public static string ErrorText(string? code) => code switch
    {
        "not_enabled" => "这个助手还没开通语音通话",
        "busy" => "已经在通话中了",
        "quota" => "额度不足，无法通话",
        "upstream" => "语音服务暂时不可用，请稍后再试",
        "bad_request" => "通话请求无效",
        "bad_voice" => "没有这个音色",
        _ => "通话失败",
    };

    /// <summary>Errors whose own message says everything the user needs, rather than a generic failure.</summary>
    public static bool IsClearErrorCode(string? code) =>
        code is "not_enabled" or "busy" or "quota" or "bad_voice";

    /// <summary>True when the exception, or one it wraps, is the OS refusing microphone access.</summary>
    public static bool IsMicAccessDenied(Exception ex)
    {
        // 0x80070005 is E_ACCESSDENIED.
        if (ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005)) return true;
        return ex.InnerException is { } inner && IsMicAccessDenied(inner);
    }

    /// <summary>Title and detail the window shows once a call has ended.</summary>
    public static (string, string) EndCopy(string? notice, bool isError, VoiceCallEndKind kind)
    {
        if (kind == VoiceCallEndKind.MicDenied) return (MicDeniedTitle, MicDeniedDetail);
        if (kind == VoiceCallEndKind.Clear && !string.IsNullOrWhiteSpace(notice)) return (notice, string.Empty);
        return isError ? ("通话意外结束", "请稍后重试") : ("通话已结束", notice ?? string.Empty);
    }

    /// <summary>Call time as mm:ss, or h:mm:ss from the first hour on.</summary>
    public static string FormatElapsed(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        var ending = HangUpAsync();
        _transport.CallChanged -= OnFrame;
        _transport.CallConnectionLost -= OnConnectionLost;
        try { await ending.ConfigureAwait(false); }
        catch (Exception) { }
    }

    private sealed class Call
    {
        public Call(string id, string agentId) { Id = id; AgentId = agentId; }

        public readonly string Id;
        public readonly string AgentId;
        public readonly CancellationTokenSource Life = new();

        /// <summary>Bounded, dropping the oldest block when the send loop falls behind.</summary>
        public readonly Channel<byte[]> Uplink =
            Channel.CreateBounded<byte[]>(new BoundedChannelOptions(capacity: SendQueueCapacity)
                { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.DropOldest });
        public readonly List<CallTranscriptLine> Transcript = [];
        public readonly List<CallTask> Tasks = [];

        public VoiceCallState State = VoiceCallState.Connecting;
        public bool Muted;
        public DateTimeOffset? LiveSince;
        public long? MaxMs;
        /// <summary>The voice in use, as the gateway advertised it (its bare id). <c>null</c> until a seeded open or
        /// a gateway <c>call_state</c> names one - the control then reads "默认".</summary>
        public string? Voice;
        /// <summary>Set from the instant a pick is sent until the gateway acknowledges it or refuses it, or the send
        /// fails: the window marks that option "待确认" meanwhile.</summary>
        public string? PendingVoice;
        public IVoiceCapture? Capture;
        public ICallAudioPlayer? Player;

        /// <summary>The microphone block in progress. Filled whole before it is handed to the uplink and then
        /// replaced, so the send loop never observes a buffer capture is still writing to.</summary>
        public byte[] Pending = new byte[4800];
        public int PendingBytes;

        /// <summary>The barge-in decision. Touched only under the call's <c>_gate</c>, so it is where the bookkeeping
        /// and the decision agree on what was playing at the instant a chunk arrived.</summary>
        public readonly LocalBargeIn BargeIn = new(24000);

        public Task Devices = Task.CompletedTask;
    }
}
