using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// The voice call is in one of four phases at any moment.
/// </summary>
public enum VoiceCallState
{
    /// <summary>
    /// Idle is the default value and is separate from Ended, so a call that never started can be
    /// told from one that finished.
    /// </summary>
    Idle,
    Connecting,
    Live,
    Ended,
}

/// <summary>
/// How a call ended.
/// </summary>
public enum VoiceCallEndKind
{
    /// <summary>
    /// Unexpected is the default value, so an end with no kind set reads as unexpected.
    /// </summary>
    Unexpected,
    Clear,
    MicDenied,
}

/// <summary>Connection through which voice calls are started, fed and ended.</summary>
public interface IVoiceCallTransport
{
    bool CanCallAgent(string agentId);

    bool IsCallConnected { get; }

    event Action<CallFrame>? CallChanged;

    event Action? CallConnectionLost;

    VoiceCallInfo VoiceCallInfo { get; }

    Task<bool> StartCallAsync(string callId, string agentId, string voice, CancellationToken token = default);

    Task<bool> SendCallVoiceAsync(string callId, string voice, CancellationToken token = default);

    Task<bool> PreviewVoiceAsync(string voice, string requestId, CancellationToken token = default);

    Task<bool> SendCallAudioAsync(string callId, byte[] pcm, CancellationToken token = default);

    Task<bool> SendCallTextAsync(string callId, string text, CancellationToken token = default);

    Task<bool> EndCallAsync(string callId, CancellationToken token = default);
}
