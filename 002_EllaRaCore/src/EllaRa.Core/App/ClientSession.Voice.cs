/*
 * Drives one voice-input request at a time over the session socket. Start, audio, stop and cancel
 * all go through SendVoiceAsync, which claims or checks the single active request id under _gate
 * before writing the frame. Server events come back through ApplyVoiceEvent, which marks the
 * request ready and ends it on a terminal event. Calls must run start, then audio after
 * voice_ready, then stop; cancel works at any point for the active id.
 */
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

public sealed partial class ClientSession
{
    public bool SupportsVoiceInput => Supports("voice_input_v1");
    public bool SupportsVoicePolish => Supports("voice_polish_v1");
    public bool IsVoiceConnected
    {
        get { return Phase == ConnectionPhase.Ready; }
    }
    public event Action<ServerEvent>? VoiceChanged;
    public event Action? VoiceConnectionLost;

    public Task<bool> StartVoiceAsync(
        string requestId, CancellationToken token = default)
        => SendVoiceAsync(requestId, ClientFrame.VoiceStart(requestId),
            "start", token);

    public Task<bool> SendVoiceAudioAsync(
        string requestId, byte[] pcm, CancellationToken token = default)
        => SendVoiceAsync(requestId, ClientFrame.VoiceAudio(requestId, pcm),
            "audio", token);

    public Task<bool> StopVoiceAsync(
        string requestId, CancellationToken token = default)
        => SendVoiceAsync(requestId, ClientFrame.VoiceStop(requestId),
            "stop", token);

    public Task<bool> CancelVoiceAsync(
        string requestId, CancellationToken token = default)
        => SendVoiceAsync(requestId, ClientFrame.VoiceCancel(requestId),
            "cancel", token);

    async Task<bool> SendVoiceAsync(
        string id, byte[] frame, string operation, CancellationToken token)
    {
        // acquired makes sure a cancelled WaitAsync never releases a slot it did not take; claimed
        // marks a start that took the request slot, so the finally block can undo it if the frame
        // never goes out.
        var acquired = false;
        var claimed = false;
        var sent = false;
        try
        {
            // Keep state changes and socket writes in one critical section.
            await _voiceSend.WaitAsync(token).ConfigureAwait(false);
            acquired = true;
            CancellationToken life;
            lock (_gate)
            {
                if (Phase != ConnectionPhase.Ready || !SupportsVoiceInput) return false;
                if (operation == "start")
                {
                    // A second start while a request is open fails rather than replacing it.
                    if (_voiceRequest != null) return false;
                    _voiceRequest = id;
                    _voiceReady = _voiceStopped = false;
                    _voiceLife = new CancellationTokenSource();
                    claimed = true;
                }
                else if (_voiceRequest != id || (operation is "audio" or "stop"
                    && (!_voiceReady || _voiceStopped)))
                {
                    return false;
                }
                if (operation == "stop") _voiceStopped = true;
                life = _voiceLife!.Token;
            }
            // Linking to the request's lifetime token lets ResetVoiceRequest abort this write when
            // the request ends on another path.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                token, life);
            sent = await _socket.SendAsync(frame, linked.Token).ConfigureAwait(false)
                == SendOutcome.Sent;
            return sent;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            // Cancel always clears the request, even when its frame failed to send. A start whose
            // frame was not sent frees the slot for a later start.
            if (operation == "cancel" || (claimed && !sent)) ResetVoiceRequest(id);
            if (acquired) _voiceSend.Release();
        }
    }

    void ApplyVoiceEvent(ServerEvent ev)
    {
        if (ev.Type is "voice_polishing" or "voice_polished")
        {
            // Polish companions skip the request-id fence; the UI routes them.
            Raise(VoiceChanged, ev);
            return;
        }
        lock (_gate)
        {
            if (_voiceRequest != ev.RequestId || _voiceRequest == null) return;
            // Only a ready event reporting 16000 Hz marks the request ready. Any other rate keeps
            // audio and stop returning false.
            if (ev.Type == "voice_ready" && !_voiceStopped)
                _voiceReady = ev.VoiceSampleRate == 16000;
        }
        Raise(VoiceChanged, ev);
        if (ev.Type is "voice_error" or "voice_cancelled"
            || (ev.Type == "voice_result" && ev.VoiceFinal))
        {
            ResetVoiceRequest(ev.RequestId);
        }
    }

    void ResetVoiceRequest(string id)
    {
        CancellationTokenSource? owner = null;
        lock (_gate)
        {
            if (_voiceRequest != id) return;
            _voiceRequest = null;
            owner = _voiceLife;
            _voiceLife = null;
            _voiceReady = _voiceStopped = false;
        }
        // Cancel and dispose run after the lock is released, so token callbacks never run while
        // _gate is held.
        owner?.Cancel();
        owner?.Dispose();
    }

    void ResetVoiceConnection()
    {
        string? id;
        lock (_gate) id = _voiceRequest;
        if (id == null) return;
        ResetVoiceRequest(id);
        // Raised only when a request was active at the time of the reset.
        VoiceConnectionLost?.Invoke();
    }
}
