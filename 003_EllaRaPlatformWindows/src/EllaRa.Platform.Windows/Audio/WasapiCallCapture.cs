/*
 * Captures microphone audio for a voice call and hands it on as byte chunks. Start opens the
 * default capture device from CallAudioDevices and asks WASAPI for 24 kHz, 16-bit mono in shared
 * mode. It forwards each non-empty buffer through Data, and a recording stop that carries an
 * exception is reported through Failed. Stop sets the _stopped flag, and both handlers check that
 * flag, so callbacks that arrive afterwards are dropped. Dispose calls Stop, then releases the
 * capture and the device, swapping the fields out under _gate.
 */
using System.Runtime.Versioning;
using EllaRa.Core.Chat;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EllaRa.Platform.Windows;

/// <summary>语音通话的麦克风：WASAPI 共享模式采集通信设备，系统转换成通话用的 24 kHz 16 位单声道 PCM。</summary>
[SupportedOSPlatform("windows")]
public sealed class WasapiCallCapture : IVoiceCapture
{
    private readonly object _gate = new();
    private MMDevice? _device;
    private WasapiCapture? _capture;
    /// <summary>
    /// Volatile because the capture callbacks read it without taking the lock while Stop sets it
    /// under the lock. Once it is true, Start refuses to start again.
    /// </summary>
    private volatile bool _stopped;

    public event Action<byte[]>? Data;
    public event Action<string>? Failed;

    public void Start()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("通话仅支持 Windows");
        lock (_gate)
        {
            if (_capture is not null || _stopped) return;
            _device = CallAudioDevices.Default(DataFlow.Capture);
            // NAudio 共享模式带 AUTOCONVERTPCM：由系统重采样、混成单声道
            var capture = new WasapiCapture(_device, useEventSync: true, audioBufferMillisecondsLength: 40)
            {
                ShareMode = AudioClientShareMode.Shared,
                WaveFormat = new WaveFormat(24000, 16, 1)
            };
            CallAudioDevices.TryMarkCommunications(capture);
            capture.DataAvailable += (_, e) =>
            {
                // Clearing the low bit keeps only whole 16-bit samples: 641 recorded bytes become
                // 640.
                var length = e.BytesRecorded & ~1;
                if (length == 0 || _stopped) return;
                var chunk = new byte[length];
                Buffer.BlockCopy(e.Buffer, 0, chunk, 0, length);
                Data?.Invoke(chunk);
            };
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null && !_stopped) Failed?.Invoke("麦克风中断了：" + e.Exception.Message);
            };
            _capture = capture;
            capture.StartRecording();
        }
    }

    public void Stop()
    {
        WasapiCapture? capture;
        lock (_gate) { _stopped = true; capture = _capture; }
        try { capture?.StopRecording(); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        Stop();
        WasapiCapture? capture; MMDevice? device;
        lock (_gate) { capture = _capture; device = _device; _capture = null; _device = null; }
        try { capture?.Dispose(); } catch (Exception) { }
        try { device?.Dispose(); } catch (Exception) { }
    }
}
