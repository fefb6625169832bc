/*
 * Defines the optional, out-of-process boundary for desktop voice input. Callers check
 * SupportsVoiceInput, then start, send PCM audio to, stop or cancel a session, each call reporting
 * success as a bool. VoiceChanged delivers server events, and VoiceConnectionLost reports a
 * dropped link. VoiceInputUpdate carries one voice UI state for a request.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>桌面可选语音输入能力的最小进程外边界。</summary>
public interface IVoiceInputTransport
{
    bool SupportsVoiceInput { get; }
    bool IsVoiceConnected { get; }
    event Action<ServerEvent>? VoiceChanged;
    event Action? VoiceConnectionLost;
    /// <summary>
    /// The same requestId is passed to start, audio, stop and cancel calls.
    /// </summary>
    Task<bool> StartVoiceAsync(string requestId, CancellationToken token = default);
    Task<bool> SendVoiceAudioAsync(string requestId, byte[] pcm, CancellationToken token = default);
    Task<bool> StopVoiceAsync(string requestId, CancellationToken token = default);
    Task<bool> CancelVoiceAsync(string requestId, CancellationToken token = default);

    /// <summary>润色能力（可选）：默认不支持。</summary>
    bool SupportsVoicePolish => false;
}

/// <summary>service 下发的一条语音 UI 状态。</summary>
/// <remarks>Terminal 适配器必须按 RequestId/State 丢弃过旧事件，并在收到 final 后写入预填文本框。</remarks>
public sealed record VoiceInputUpdate(
    string RequestId,
    VoiceInputState State,
    string? Text = null,
    bool Final = false,
    string? Error = null,
    string? Origin = null,
    bool Formatted = false);
