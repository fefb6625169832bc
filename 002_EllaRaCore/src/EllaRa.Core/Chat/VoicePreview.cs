/*
 * Plays a short voice sample on request. Play sends a preview request with a fresh id and starts a
 * response timeout. Frames from the transport that carry that id either fail it or deliver PCM,
 * which goes to a lazily created player, and a second timer stops playback after the sample's
 * length plus a tail. All state sits under _gate, and each async path compares request ids, so
 * late replies, timers and failures from an earlier request are ignored. Players are stopped and
 * disposed off the calling thread, and Changed gets snapshots taken under the lock.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public sealed class VoicePreview : IAsyncDisposable
{
    /// <summary>
    /// Limit for waiting on a sample; Tail is the wait after the sample's computed length before
    /// playback is stopped.
    /// </summary>
    public static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan Tail = TimeSpan.FromMilliseconds(600);

    private readonly IVoiceCallTransport _transport;
    private readonly Func<ICallAudioPlayer> _playerFactory;
    /// <summary>
    /// Delay used by both timers; it defaults to Task.Delay and can be replaced, for example to
    /// control timing.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private ICallAudioPlayer? _player;
    /// <summary>
    /// Id of the only live request; every callback compares its own id against it before acting.
    /// </summary>
    private string? _requestId;
    private string? _loadingVoice;
    private string? _playingVoice;
    private CancellationTokenSource? _timer;
    private bool _disposed;
    private readonly object _gate = new();

    public VoicePreview(
        IVoiceCallTransport transport,
        Func<ICallAudioPlayer> player,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _transport = transport;
        _playerFactory = player;
        _delay = delay ?? Task.Delay;
        transport.CallChanged += OnFrame;
        transport.CallConnectionLost += Stop;
    }

    public event Action<VoicePreviewSnapshot>? Changed;
    public event Action<string>? Notice;

    public bool Enabled => _transport.VoiceCallInfo is { PreviewEnabled: true };

    public VoicePreviewSnapshot Current
    {
        get
        {
            lock (_gate) return SnapshotLocked();
        }
    }

    public string? PendingRequestId
    {
        get
        {
            lock (_gate) return _requestId;
        }
    }

    public bool Toggle(string voice)
    {
        lock (_gate)
        {
            // Compares against the loading voice if any, otherwise the playing one, ignoring case.
            // The same voice stops the preview; any other voice falls through to Play, which
            // replaces the current one.
            if (string.Equals(_loadingVoice ?? _playingVoice, voice, StringComparison.OrdinalIgnoreCase))
            {
                StopLocked(out var old);
                ReleasePlayer(old);
                Publish();
                return true;
            }
        }
        return Play(voice);
    }

    public bool Play(string voice)
    {
        VoiceOption? option;
        // Returns false without touching state when previews are off or the voice is unknown.
        if (_transport.VoiceCallInfo is not { PreviewEnabled: true } info
            || (option = info.FindVoice(voice)) == null)
            return false;
        var requestId = ClientFrame.NewVoicePreviewId();
        CancellationToken token;
        lock (_gate)
        {
            if (_disposed) return false;
            CancelTimerLocked();
            // Only clears queued audio; the player is kept for the next sample.
            try { _player?.Clear(); } catch { /* 底层播放器已经挂了也不能挡住下一次试听 */ }
            _requestId = requestId;
            _loadingVoice = option.Id;
            _playingVoice = null;
            _timer = new CancellationTokenSource();
            token = _timer.Token;
        }
        Publish();
        _ = Task.Run(async () =>
        {
            bool ok;
            try { ok = await _transport.PreviewVoiceAsync(option.Id, requestId).ConfigureAwait(false); }
            catch { ok = false; }
            // Fail ignores this if a newer request has replaced this one in the meantime.
            if (!ok) Fail(requestId, "试听没发出去，请确认已连上服务");
        });
        _ = TimeoutAsync(requestId, token);
        return true;
    }

    public void Stop()
    {
        ICallAudioPlayer? player;
        lock (_gate)
        {
            // Nothing is pending or playing, so no Changed event is raised.
            if (_requestId == null && _player == null) return;
            StopLocked(out player);
        }
        ReleasePlayer(player);
        Publish();
    }

    private async Task TimeoutAsync(string requestId, CancellationToken token)
    {
        try { await _delay(ResponseTimeout, token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // Fires only if the same request is still loading; a sample that has already arrived
        // cancels this timer, and the check covers the race.
        lock (_gate) { if (_requestId != requestId || _loadingVoice == null) return; }
        Fail(requestId, "试听超时了，请稍后再试");
    }

    private void OnFrame(CallFrame frame)
    {
        var requestId = frame.RequestId;
        if (requestId == null) return;
        if (frame.Type == "call_error")
        {
            Fail(requestId, string.IsNullOrEmpty(frame.Message) ? VoiceCall.ErrorText(frame.Code) : frame.Message!);
            return;
        }
        if (frame.Type != "call_voice_sample") return;
        TimeSpan duration;
        CancellationToken token;
        if (frame.Audio is not { Length: > 0 } pcm) { Fail(requestId, "试听音频坏了"); return; }
        lock (_gate)
        {
            if (_disposed || _requestId != requestId) return;
            CancelTimerLocked();
            _playingVoice = frame.Voice ?? _loadingVoice;
            _loadingVoice = null;
            _timer = new CancellationTokenSource();
            token = _timer.Token;
            ICallAudioPlayer? created;
            try
            {
                if (_player == null)
                {
                    _player = _playerFactory();
                    created = _player;
                    // The handler captures this exact player, so OnPlayerFailed ignores failures
                    // from a player that has since been replaced.
                    created.Failed += message => OnPlayerFailed(created, message);
                    created.Start();
                }
                var player = _player;
                player.Clear();
                player.Enqueue(pcm);
            }
            catch (Exception ex)
            {
                StopLocked(out var old);
                ReleasePlayer(old);
                Publish();
                Notice?.Invoke($"没法播放试听：{ex.Message}");
                return;
            }
            // Treats every two bytes as one sample; 48000 bytes at the default 24000 Hz gives 1 s,
            // and with Tail the stop comes after 1.6 s.
            var rate = frame.Rate is > 0 ? frame.Rate.Value : 24000;
            duration = TimeSpan.FromSeconds((double)pcm.Length / 2 / rate);
        }
        Publish();
        _ = FinishAsync(requestId, duration + Tail, token);
    }

    private async Task FinishAsync(string requestId, TimeSpan after, CancellationToken token)
    {
        try { await _delay(after, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        ICallAudioPlayer? player;
        lock (_gate)
        {
            if (_requestId != requestId) return;
            StopLocked(out player);
        }
        ReleasePlayer(player);
        Publish();
    }

    private void Fail(string requestId, string message)
    {
        ICallAudioPlayer? player;
        lock (_gate)
        {
            if (_requestId != requestId) return;
            StopLocked(out player);
        }
        ReleasePlayer(player);
        Publish();
        Notice?.Invoke(message);
    }

    private void OnPlayerFailed(ICallAudioPlayer failed, string message)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_player, failed)) return;
            StopLocked(out _);
        }
        ReleasePlayer(failed);
        Publish();
        Notice?.Invoke(message);
    }

    /// <summary>
    /// Hands the player back to the caller, so it is released after the lock is left.
    /// </summary>
    private void StopLocked(out ICallAudioPlayer? player)
    {
        CancelTimerLocked();
        _requestId = null;
        _loadingVoice = null;
        _playingVoice = null;
        player = _player;
        _player = null;
    }

    private void CancelTimerLocked()
    {
        if (_timer == null) return;
        // A cancel on an already-disposed source is tolerated.
        try { _timer.Cancel(); } catch (ObjectDisposedException) { }
        _timer.Dispose();
        _timer = null;
    }

    private static void ReleasePlayer(ICallAudioPlayer? player)
    {
        if (player == null) return;
        // Stop and Dispose run on the thread pool, and their errors are swallowed, so callers
        // never block or throw here.
        _ = Task.Run(() =>
        {
            try { player.Stop(); } catch { }
            try { player.Dispose(); } catch { }
        });
    }

    private VoicePreviewSnapshot SnapshotLocked()
        => _loadingVoice != null || _playingVoice != null
            ? new VoicePreviewSnapshot(_loadingVoice, _playingVoice)
            : VoicePreviewSnapshot.Idle;

    private void Publish()
    {
        VoicePreviewSnapshot snapshot;
        lock (_gate) snapshot = SnapshotLocked();
        Changed?.Invoke(snapshot);
    }

    public ValueTask DisposeAsync()
    {
        ICallAudioPlayer? player;
        lock (_gate)
        {
            // A second call does nothing; once disposed, Play and OnFrame drop their work.
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            StopLocked(out player);
        }
        _transport.CallChanged -= OnFrame;
        _transport.CallConnectionLost -= Stop;
        // Unlike ReleasePlayer, the player is stopped and disposed on the calling thread.
        if (player != null)
        {
            try { player.Stop(); } catch { }
            try { player.Dispose(); } catch { }
        }
        return ValueTask.CompletedTask;
    }
}
