namespace EllaRa.Core.Chat;

/// <summary>
/// Live microphone input for one voice call. Data arrives on a capture thread
/// as PCM buffers.
/// </summary>
public interface IVoiceCapture : IDisposable
{
    /// <summary>
    /// PCM audio. May be raised on a capture thread, so the handler marshals to
    /// its own context before touching UI.
    /// </summary>
    event Action<byte[]>? Data;

    /// <summary>Raised if the device stops producing audio unexpectedly.</summary>
    event Action<string>? Failed;

    void Start();
    void Stop();
}

/// <summary>Lifecycle of one voice input.</summary>
public enum VoiceInputState
{
    Starting,
    Recording,
    Stopping,
    Completed,
    Cancelled,
    Error,
    Polishing,
    Polished,
    /// <summary>Transcribed, polish not started yet: the raw text is held while the polish is awaited.</summary>
    PolishHolding,
}
