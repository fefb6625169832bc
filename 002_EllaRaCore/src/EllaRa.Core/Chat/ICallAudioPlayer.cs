namespace EllaRa.Core.Chat;

/// <summary>
/// 通话/试听的扬声器出口（平台实现，如 Windows 的 WASAPI）。
/// 收 24 kHz、16 位、单声道的 PCM 块，按到达顺序播放。
/// </summary>
public interface ICallAudioPlayer : IDisposable
{
    /// <summary>播放设备出错（被拔出、被占用等）时报告一句原因。</summary>
    event Action<string>? Failed;

    /// <summary>打开输出设备开始播放；已开始时为空操作。</summary>
    void Start();

    /// <summary>把一块 PCM 排到播放队列末尾。</summary>
    void Enqueue(byte[] pcm);

    /// <summary>丢掉还没播的音频（打断时用），设备保持打开。</summary>
    void Clear();

    /// <summary>暂停输出，队列保留。</summary>
    void Pause();

    /// <summary>从暂停处接着播。</summary>
    void Resume();

    /// <summary>停止并关掉输出设备；之后不再播放。</summary>
    void Stop();
}
