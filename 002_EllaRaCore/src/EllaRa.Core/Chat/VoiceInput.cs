/*
 * Runs one dictation session at a time. Start creates a Run, and a background sender streams a
 * start message, the queued microphone PCM chunks and a stop message over the transport. Transport
 * events move the run from Starting to Recording to Stopping and then to a terminal state through
 * End. Shared fields are guarded by _gate, while each run's semaphore serializes opening, stopping
 * and releasing its capture device. End detaches the run and schedules cleanup, and the next Start
 * waits until that cleanup has succeeded. VoiceLevelMeter turns chunks into band levels, and
 * VoiceDraft keeps a conversation draft in step with dictated and polished text.
 */
using System.Threading.Channels;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public sealed class VoiceInput : IAsyncDisposable
{
    /// <summary>
    /// After this long in Recording, AutoStopAsync stops the run the same way a user stop would.
    /// </summary>
    public static readonly TimeSpan RecordingLimit = TimeSpan.FromSeconds(120);
    /// <summary>
    /// How long a polishing request may stay silent before it is given up and reported as Polished
    /// with no text.
    /// </summary>
    public static readonly TimeSpan PolishWait = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Bound of each run's audio channel. OnAudio never waits for space, so a ninth unsent chunk
    /// ends the run with an upload error.
    /// </summary>
    public const int QueueCapacity = 8;
    /// <summary>
    /// 120 seconds of 16 kHz, 2-byte mono audio, which is 3,840,000 bytes. OnAudio trims the last
    /// chunk to fit exactly.
    /// </summary>
    public const int RecordingByteLimit = 16000 * 2 * 120;
    private readonly IVoiceInputTransport _transport;
    private readonly Func<IVoiceCapture> _capture;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _sendTimeout;
    private readonly object _gate = new();
    /// <summary>
    /// The live run, or null. End clears it before cleanup, so Current(run) turning false is how
    /// stale callbacks recognise that their run is over.
    /// </summary>
    private Run? _run;
    /// <summary>
    /// Last scheduled cleanup. CanStart needs it to have completed successfully, so a cleanup that
    /// throws after a failed microphone release blocks every later Start.
    /// </summary>
    private Task _cleanup = Task.CompletedTask;
    private bool _disposed;
    /// <summary>
    /// Request id of a completed result that may still receive polishing events. It is set only by
    /// End and cleared by Start, DismissPolish, the final polished event or the timeout.
    /// </summary>
    private string? _polishId;
    private CancellationTokenSource? _polishLife;

    public VoiceInput(IVoiceInputTransport transport, Func<IVoiceCapture> capture,
        Func<TimeSpan, CancellationToken, Task>? delay = null, TimeSpan? sendTimeout = null)
    {
        _transport = transport;
        _capture = capture;
        _delay = delay ?? Task.Delay;
        _sendTimeout = sendTimeout ?? TimeSpan.FromSeconds(5);
        // Both handlers stay subscribed until DisposeAsync removes them. Events for other request
        // ids are filtered in OnEvent.
        transport.VoiceChanged += OnEvent;
        transport.VoiceConnectionLost += OnDisconnect;
    }

    public event Action<VoiceInputUpdate>? Changed;
    /// 当前录音的实时电平频段。五个值依次是低频、低中频、中频、中高频和高频能量，
    /// 每个值都标准化到 0.0 到 1.0；该事件不是单一的响度值。
    public event Action<float[]>? Level;

    public bool IsActive { get { lock (_gate) return _run is not null; } }
    public bool CanStart { get { lock (_gate) return !_disposed && _run is null && _cleanup.IsCompletedSuccessfully; } }

    public string? Start()
    {
        Run run;
        lock (_gate)
        {
            // Returns null instead of throwing when a run is active, cleanup is pending or failed,
            // the object is disposed, or the transport cannot take voice input.
            if (!CanStart || !_transport.IsVoiceConnected || !_transport.SupportsVoiceInput) return null;
            DropPolishLocked();
            run = _run = new Run("voice-" + Guid.NewGuid().ToString("N"));
            // The sender is created under the lock, so CleanupAsync can always await a real task.
            // Until the transport answers with voice_ready, it is already sending the start
            // message.
            run.Sender = Task.Run(() => SendAsync(run));
        }
        Publish(run, VoiceInputState.Starting);
        // If voice_ready does not arrive within 15 seconds, the run ends with an error. Any
        // earlier End cancels Life and silences this timer.
        _ = ReadyTimeoutAsync(run);
        return run.Id;
    }

    public Task StopAsync()
    {
        Run? run;
        lock (_gate) run = _run;
        // Stopping runs off the caller's thread because it waits on the run's semaphore and stops
        // the capture device.
        return run is null ? Task.CompletedTask : Task.Run(() => StopAsync(run));
    }
    public Task CancelAsync() => End(VoiceInputState.Cancelled);
    /// <summary>
    /// Skips sending a cancel message, because the connection it would use is already gone.
    /// </summary>
    private void OnDisconnect() => _ = End(VoiceInputState.Error, "连接已断开，语音输入已取消", sendCancel: false);

    private bool Current(Run run)
    {
        lock (_gate) return ReferenceEquals(_run, run);
    }

    private void Publish(Run run, VoiceInputState state, string? text = null, bool final = false, string? error = null)
        => Changed?.Invoke(new VoiceInputUpdate(run.Id, state, text, final, error));

    private async Task ReadyTimeoutAsync(Run run)
    {
        try
        {
            await _delay(TimeSpan.FromSeconds(15), run.Life.Token).ConfigureAwait(false);
            // The run may have ended or started recording during the wait. Only a run still in
            // Starting times out.
            lock (_gate) { if (!Current(run) || run.State != VoiceInputState.Starting) return; }
            await End(VoiceInputState.Error, "语音服务准备超时，请重试", expected: run).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private async Task AutoStopAsync(Run run)
    {
        try { await _delay(RecordingLimit, run.Life.Token).ConfigureAwait(false); await StopAsync(run).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public void DismissPolish() { lock (_gate) DropPolishLocked(); }
    private void DropPolishLocked()
    {
        _polishId = null;
        _polishLife?.Cancel();
        _polishLife = null;
    }

    private void OnPolishEvent(ServerEvent ev)
    {
        lock (_gate)
        {
            // Polishing events for any id other than the one recorded at completion are ignored,
            // including late events after a dismissal.
            if (_polishId is null || ev.RequestId != _polishId) return;
            if (ev.Type == "voice_polished") DropPolishLocked(); // 终态：整生命周期就此结束
            else
            {
                // A progress event replaces the previous timer, so the 12-second wait restarts
                // from the most recent event.
                _polishLife?.Cancel();
                _polishLife = new CancellationTokenSource();
                _ = PolishTimeoutAsync(_polishId, _polishLife.Token);
            }
        }
        // Polished text is passed on only when the server marks it as formatted. Formatted is true
        // only when there is also non-empty text.
        Changed?.Invoke(ev.Type == "voice_polished"
            ? new VoiceInputUpdate(ev.RequestId!, VoiceInputState.Polished,
                ev.VoiceFormatted ? ev.Text : null, Origin: ev.VoiceOrigin,
                Formatted: ev.VoiceFormatted && !string.IsNullOrEmpty(ev.Text))
            : new VoiceInputUpdate(ev.RequestId!, VoiceInputState.Polishing));
    }

    /// 每收到一次润色进度就重新计时；超过 PolishWait 仍无回应就不再等下去。
    private async Task PolishTimeoutAsync(string id, CancellationToken token)
    {
        try { await _delay(PolishWait, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // The id check drops timers from a request that has since been replaced. The token check
        // drops a timer whose replacement raced with the delay finishing.
        lock (_gate) { if (_polishId != id || token.IsCancellationRequested) return; DropPolishLocked(); }
        Changed?.Invoke(new VoiceInputUpdate(id, VoiceInputState.Polished));
    }

    private void OnEvent(ServerEvent ev)
    {
        // Polishing events are handled before the run lookup because they arrive after End has
        // already cleared _run.
        if (ev.Type is "voice_polishing" or "voice_polished") { OnPolishEvent(ev); return; }
        Run? run; lock (_gate) run = _run;
        if (run is null || ev.RequestId != run.Id) return;
        switch (ev.Type)
        {
            case "voice_ready":
                lock (_gate)
                {
                    if (!Current(run) || run.State != VoiceInputState.Starting) return;
                }
                // Capture only produces 16 kHz audio, so any other announced rate ends the run
                // before the microphone is opened.
                if (ev.VoiceSampleRate != 16000)
                {
                    _ = End(VoiceInputState.Error, "语音服务返回了不支持的音频格式，未打开麦克风", expected: run);
                    break;
                }
                _ = Task.Run(() => BeginCaptureAsync(run));
                break;
            case "voice_result":
                string text;
                VoiceInputState state;
                lock (_gate)
                {
                    if (!Current(run) || run.State is not (VoiceInputState.Recording or VoiceInputState.Stopping)) return;
                    // A final result with empty text falls back to the last non-empty partial. For
                    // example, partials "hel" and "hello" followed by an empty final complete with
                    // "hello".
                    text = ev.VoiceFinal && string.IsNullOrEmpty(ev.Text) ? run.LastText : ev.Text ?? "";
                    if (text.Length > 0) run.LastText = text;
                    state = run.State;
                }
                // A final result ends the run as Completed. The server has already closed its
                // session, so no cancel message is sent.
                if (ev.VoiceFinal) { _ = End(VoiceInputState.Completed, text: text, final: true, sendCancel: false, expected: run); break; }
                Publish(run, state, text);
                break;
            case "voice_error":
                _ = End(VoiceInputState.Error, (ev.ErrorText ?? "语音识别失败") + " (" + (ev.Code ?? "voice_error") + ")", expected: run);
                break;
            case "voice_cancelled":
                _ = End(VoiceInputState.Cancelled, sendCancel: false, expected: run);
                break;
        }
    }

    private async Task BeginCaptureAsync(Run run)
    {
        // Holding the run's semaphore keeps StopAsync and CleanupAsync from touching Capture while
        // it is being created and started.
        await run.Lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                if (!Current(run) || run.State != VoiceInputState.Starting) return;
                run.Capture = _capture();
                run.Capture.Data += pcm => OnAudio(run, pcm);
                run.Capture.Failed += message => _ = End(VoiceInputState.Error, message, expected: run);
                // From here OnAudio queues chunks, even before Start returns. Chunks that arrive
                // while the state is still Starting are queued but draw no levels.
                run.AcceptAudio = true;
            }
            run.Capture!.Start();
            // A run that ended during device start keeps its state, and CleanupAsync, waiting on
            // the same semaphore, releases the device afterwards.
            lock (_gate) { if (!Current(run)) return; run.State = VoiceInputState.Recording; }
            Publish(run, VoiceInputState.Recording);
            _ = AutoStopAsync(run);
        }
        catch (Exception ex) { _ = End(VoiceInputState.Error, "无法打开麦克风：" + ex.Message, expected: run); }
        finally { run.Lifecycle.Release(); }
    }

    private void OnAudio(Run run, byte[] pcm)
    {
        bool limit = false, dispatch = false, measure = false;
        lock (_gate)
        {
            if (!Current(run) || !run.AcceptAudio) return;
            // Accepts only non-empty, even-length chunks of at most 6,400 bytes (200 ms). Any
            // other chunk, or a full queue, skips both flags and ends the run below with the
            // upload error.
            if (pcm.Length is > 0 and <= 16000 * 2 / 5 && pcm.Length % 2 == 0)
            {
                // The subtraction binds before the mask, so the remaining budget is rounded down
                // to whole samples. For example, 3,840,000 minus 3,839,001 gives 999, and the mask
                // makes it 998.
                int remaining = RecordingByteLimit - run.AudioBytes & ~1;
                if (pcm.Length > remaining) pcm = pcm[..remaining];
                if (pcm.Length > 0 && run.Queue.Writer.TryWrite(pcm))
                {
                    run.AudioBytes += pcm.Length;
                    dispatch = run.State == VoiceInputState.Recording;
                    // Reaching the exact byte limit stops further audio and triggers StopAsync, so
                    // the recording closes normally instead of erroring.
                    if (run.AudioBytes < RecordingByteLimit) measure = true;
                    else { run.AcceptAudio = false; limit = true; }
                }
            }
        }
        if (measure)
        {
            // 只在录音中确实要呈现时才测量；停止后不再计算，避免"点停止却有动静"的滞后。
            if (dispatch && Level is { } level)
                try { level(VoiceLevelMeter.Measure(pcm)); } catch { }
            return;
        }
        if (limit) { _ = Task.Run(() => StopAsync(run)); return; }
        _ = End(VoiceInputState.Error, "语音上传跟不上录音，已停止以避免丢失音频，请重试", expected: run);
    }

    private async Task StopAsync(Run run)
    {
        // Shares the semaphore with BeginCaptureAsync, so a stop requested while the device is
        // opening waits until it is open.
        await run.Lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                // A second stop is ignored because the run is already draining.
                if (!Current(run) || run.State == VoiceInputState.Stopping) return;
                // Nothing has been recorded yet, so stopping during Starting becomes a
                // cancellation and tells the server to cancel.
                if (run.State == VoiceInputState.Starting) { _ = End(VoiceInputState.Cancelled, expected: run); return; }
                run.State = VoiceInputState.Stopping;
            }
            Publish(run, VoiceInputState.Stopping);
            run.Capture?.Stop();
            run.Capture?.Dispose();
            run.Capture = null;
            lock (_gate) run.AcceptAudio = false;
            // Completing the writer lets SendAsync's read loop finish after the queued chunks,
            // which then sends the stop message.
            run.Queue.Writer.TryComplete();
        }
        catch (Exception ex) { _ = End(VoiceInputState.Error, "麦克风停止失败：" + ex.Message, expected: run); }
        finally { run.Lifecycle.Release(); }
    }

    private async Task<bool> SendWithTimeoutAsync(Run run, Func<CancellationToken, Task<bool>> send)
    {
        // Each send gets its own timeout linked to the run, so ending the run also aborts a send
        // in progress.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(run.Life.Token);
        timeout.CancelAfter(_sendTimeout);
        return await send(timeout.Token).ConfigureAwait(false);
    }

    private async Task SendAsync(Run run)
    {
        try
        {
            if (!await SendWithTimeoutAsync(run, t => _transport.StartVoiceAsync(run.Id, t)).ConfigureAwait(false)) throw new IOException("语音启动未发送");
            // Chunks go out one at a time in queue order. A send that reports false or times out
            // ends the run.
            await foreach (var pcm in run.Queue.Reader.ReadAllAsync(run.Life.Token).ConfigureAwait(false))
                if (!await SendWithTimeoutAsync(run, t => _transport.SendVoiceAudioAsync(run.Id, pcm, t)).ConfigureAwait(false)) throw new IOException("语音音频未发送");
            if (!await SendWithTimeoutAsync(run, t => _transport.StopVoiceAsync(run.Id, t)).ConfigureAwait(false)) throw new IOException("语音停止未发送");
            // 服务正常会在截止时间前返回 final 或 error；客户端这个截止时间只限制等待结果。
            await _delay(TimeSpan.FromSeconds(15), run.Life.Token).ConfigureAwait(false);
            _ = End(VoiceInputState.Error, "语音结果等待超时，请重试", expected: run);
        }
        catch (OperationCanceledException)
        {
            // Once End has cancelled Life the run is no longer current, so only a per-send timeout
            // reaches End here.
            if (Current(run)) _ = End(VoiceInputState.Error, "语音上传超时，请重试", expected: run);
        }
        catch (Exception ex) { _ = End(VoiceInputState.Error, ex.Message, expected: run); }
    }

    private Task End(VoiceInputState state, string? error = null, string? text = null, bool final = false, bool sendCancel = true, Run? expected = null)
    {
        Run run;
        Task cleanup;
        lock (_gate)
        {
            // Returns the pending cleanup when the caller's run is no longer live, which makes
            // repeated or late End calls harmless.
            if (_run is null || expected is not null && !ReferenceEquals(expected, _run)) return _cleanup;
            run = _run;
            // An error still carries the last recognized text, so VoiceDraft.ResolveTerminal can
            // keep what was heard.
            if (state == VoiceInputState.Error && run.LastText.Length > 0) text = run.LastText;
            // Polishing events are awaited only for a completed run with text, and only when the
            // transport supports polishing.
            if (state == VoiceInputState.Completed && _transport.SupportsVoicePolish && !string.IsNullOrEmpty(text)) _polishId = run.Id;
            // Cancelling Life stops the ready, auto-stop and result timers and the sender.
            // Completing the queue ends its read loop.
            _run = null; run.AcceptAudio = false; run.Life.Cancel(); run.Queue.Writer.TryComplete();
            cleanup = _cleanup = Task.Run(() => CleanupAsync(run, sendCancel));
        }
        Publish(run, state, text, final, error);
        return cleanup;
    }

    private async Task CleanupAsync(Run run, bool sendCancel)
    {
        Exception? releaseFailure = null;
        await run.Lifecycle.WaitAsync().ConfigureAwait(false);
        // A failed Stop is ignored, but a failed Dispose is kept and rethrown after the cancel
        // message, which leaves the cleanup faulted.
        try { try { run.Capture?.Stop(); } catch { } try { run.Capture?.Dispose(); run.Capture = null; } catch (Exception ex) { releaseFailure = ex; } }
        finally { run.Lifecycle.Release(); }
        // Waiting for the sender keeps the cancel message from going out before the sender has
        // finished its own sends.
        await run.Sender.ConfigureAwait(false);
        if (sendCancel && _transport.IsVoiceConnected)
        {
            using var timeout = new CancellationTokenSource(_sendTimeout);
            try { await _transport.CancelVoiceAsync(run.Id, timeout.Token).ConfigureAwait(false); } catch { }
        }
        if (releaseFailure is not null)
            throw new IOException("麦克风释放失败，语音输入已禁用，请退出客户端后重试", releaseFailure);
    }

    public async ValueTask DisposeAsync()
    {
        // Set before unsubscribing, so CanStart refuses new runs during the final cancellation.
        lock (_gate) _disposed = true;
        _transport.VoiceChanged -= OnEvent;
        _transport.VoiceConnectionLost -= OnDisconnect;
        await CancelAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// State for a single dictation attempt. It is discarded by End and never reused, so a fresh id
    /// marks every Start.
    /// </summary>
    private sealed class Run
    {
        public readonly string Id;
        public readonly CancellationTokenSource Life = new();
        public readonly SemaphoreSlim Lifecycle = new(1, 1);
        /// <summary>
        /// Single reader (the sender) but several writers, because capture callbacks may arrive on
        /// different threads.
        /// </summary>
        public readonly Channel<byte[]> Queue = System.Threading.Channels.Channel.CreateBounded<byte[]>(new BoundedChannelOptions(QueueCapacity)
        { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
        public VoiceInputState State = VoiceInputState.Starting;
        public IVoiceCapture? Capture;
        public Task Sender = Task.CompletedTask;
        public bool AcceptAudio;
        public int AudioBytes;
        public string LastText = "";
        public Run(string id) => Id = id;
    }
}

/// <summary>把 16 kHz 单声道 PCM 换算成五个频段的归一化电平。</summary>
public static class VoiceLevelMeter
{
    public const int Bands = 5;
    public static readonly int[] Frequencies = [160, 320, 640, 1300, 2600];
    public const int SampleRate = 16000;
    public const int Window = 1024;
    private const double FloorDb = -48, CeilDb = -6;

    /// 取最近至多 Window 个样本（16 kHz 下约 64 毫秒），加汉宁窗后用 Goertzel 只计算五个中心频点，
    /// 再把 -48 到 -6 dBFS 映射到 0 到 1。
    public static float[] Measure(ReadOnlySpan<byte> pcm16le)
    {
        var result = new float[Bands];
        int samples = pcm16le.Length / 2;
        if (samples == 0) return result;
        // 只取末尾最多 Window 个样本。
        int count = Math.Min(samples, Window);
        // Byte offset of the first sample kept. For 3,200 samples it starts at sample 2,176, which
        // is byte 4,352.
        int first = (samples - count) * 2;
        Span<double> window = count <= 2048 ? stackalloc double[count] : new double[count];
        for (int i = 0; i < count; i++)
        {
            int at = first + i * 2;
            // Reads little-endian signed 16-bit samples and scales them into the range -1 to just
            // under 1.
            window[i] = (short)(pcm16le[at] | pcm16le[at + 1] << 8) / 32768.0;
        }
        for (int i = 0; i < count; i++)
            window[i] *= 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (count - 1));
        // Half the sample count is the Goertzel amplitude of a full-scale sine, and the Hann
        // window halves it again, so such a tone measures about 1.0, or 0 dBFS.
        double magnitudeScale = count / 2.0 * 0.5;
        for (int i = 0; i < Bands; i++)
        {
            // Nearest DFT bin to the band frequency. With 1,024 samples, 160 Hz is 10.24 and
            // rounds to bin 10, and 2,600 Hz is 166.4 and rounds to bin 166.
            double bin = Math.Round(count * Frequencies[i] / (double)SampleRate);
            double omega = 2 * Math.PI * bin / count, coefficient = 2 * Math.Cos(omega);
            double previous = 0, beforePrevious = 0;
            for (int n = 0; n < count; n++)
            {
                double current = window[n] + coefficient * previous - beforePrevious;
                beforePrevious = previous; previous = current;
            }
            // Squared magnitude from the final two Goertzel states. It is clamped at zero so that
            // rounding cannot make the square root negative.
            double magnitude = Math.Sqrt(Math.Max(previous * previous + beforePrevious * beforePrevious
                - coefficient * previous * beforePrevious, 0)) / magnitudeScale;
            double db = 20 * Math.Log10(Math.Max(magnitude, 1e-9));
            // Linear map from -48..-6 dB. For example, -27 dB gives (−27 + 48) / 42 = 0.5, and
            // anything below -48 dB is 0.
            result[i] = (float)Math.Clamp((db - FloorDb) / (CeilDb - FloorDb), 0, 1);
        }
        return result;
    }
}

public sealed record VoicePreviewSnapshot(string? LoadingVoice, string? PlayingVoice)
{
    public static readonly VoicePreviewSnapshot Idle = new(null, null);
    /// <summary>
    /// A voice that is playing takes precedence over one that is still loading.
    /// </summary>
    public string? ActiveVoice => PlayingVoice ?? LoadingVoice;
}

/// <summary>
/// Tracks the draft text of one conversation around a dictation: _original is the text before
/// dictation, and _expected is what the draft should read while the dictation still owns it.
/// </summary>
public sealed class VoiceDraft
{
    public VoiceDraft(string requestId, string conversation, string original)
        => (RequestId, Conversation, _original, _expected) = (requestId, conversation, original, original);

    public string RequestId { get; }
    public string Conversation { get; }
    private readonly string _original;
    private string _expected;
    private string? _undo;

    /// 持久化时用已收录的原文覆盖，而不是听写中的内容。
    public string ForPersistence(string key, string draft) => Owns(key, draft) ? _original : draft;
    /// <summary>
    /// Once the user edits the draft or switches conversation, it no longer matches, and every
    /// method leaves it alone.
    /// </summary>
    public bool Owns(string key, string draft) => key == Conversation && draft == _expected;

    public string? Replace(string key, string draft, string text)
    {
        if (!Owns(key, draft)) return null;
        // Recognized text is always appended to the original, not to the previous result. With "Hi
        // " and "there" the draft becomes "Hi there".
        return _expected = _original + text;
    }

    public string? Restore(string key, string draft) => Owns(key, draft) ? _original : null;

    // 润色是有意的替换，和听写同一条规则：原文先保住，才敢改草稿。
    public bool CanUndoPolish => _undo is not null;
    public string? ApplyPolish(string key, string draft, string polished)
    {
        if (!Owns(key, draft)) return null;
        // Saves the unpolished draft, so UndoPolish returns to exactly what the user saw before
        // polishing.
        _undo = _expected;
        return _expected = _original + polished;
    }
    public string? UndoPolish(string key, string draft)
    {
        if (_undo is null || !Owns(key, draft)) return null;
        _expected = _undo; _undo = null;
        return _expected;
    }

    /// 语音会话结束时收尾草稿：取消恢复到原文；完成或出错时若带有识别文字则写入，否则不动；
    /// 其他状态返回 null。
    public string? ResolveTerminal(string key, string draft, VoiceInputUpdate update)
    {
        // Updates from another request, or for a draft the user has already changed, return null.
        if (update.RequestId != RequestId || !Owns(key, draft)) return null;
        return update.State switch
        {
            VoiceInputState.Cancelled => _original,
            VoiceInputState.Completed or VoiceInputState.Error => update.Text is { } text ? Replace(key, draft, text) : draft,
            _ => null,
        };
    }
}
