/*
 * Plays call audio by feeding 24 kHz, 16-bit mono PCM chunks into an NAudio buffer that a
 * shared-mode WASAPI output on the default render device reads from. Start opens and plays the
 * device once. Enqueue, Clear, Pause and Resume work against that buffer and output afterwards.
 * Stop and Dispose end playback for good, because _stopped blocks any later Start, Pause or
 * Resume.
 */
using EllaRa.Core.Chat;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EllaRa.Platform.Windows;

public sealed class WasapiCallPlayer : ICallAudioPlayer
{
    private readonly object _gate = new();

    /// <summary>
    /// At 48,000 bytes per second, 120 seconds holds 5,760,000 bytes. Overflow is discarded instead
    /// of thrown, and ReadFully keeps reads returning silence when the buffer is empty, so playback
    /// keeps running between chunks.
    /// </summary>
    private readonly BufferedWaveProvider _buffer = new(
        new WaveFormat(24000, 16, 1))
    {
        BufferDuration = TimeSpan.FromSeconds(120),
        DiscardOnBufferOverflow = true,
        ReadFully = true
    };

    private MMDevice? _device;
    private WasapiOut? _output;
    private bool _stopped;

    public event Action<string>? Failed;

    public void Start()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("通话仅支持 Windows");
        lock (_gate)
        {
            if (_output is not null || _stopped) return;
            _device = CallAudioDevices.Default(DataFlow.Render);
            var output = new WasapiOut(
                _device,
                AudioClientShareMode.Shared,
                useEventSync: true,
                latency: 80);
            CallAudioDevices.TryMarkCommunications(output);
            output.PlaybackStopped += (_, e) =>
            {
                // Errors raised after Stop has set _stopped are treated as part of shutting down
                // and are not reported.
                if (e.Exception is not null && !_stopped) Failed?.Invoke("扬声器中断了：" + e.Exception.Message);
            };
            output.Init(_buffer);
            _output = output;
            output.Play();
        }
    }

    public void Enqueue(byte[] pcm)
    {
        if (pcm.Length < 2) return;
        // Clearing the low bit keeps whole 16-bit samples: a 5-byte chunk adds 4 bytes and drops
        // the last one.
        _buffer.AddSamples(pcm, 0, pcm.Length & ~1);
    }

    public void Clear()
    {
        _buffer.ClearBuffer();
        Resume();
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_stopped) return;
            try { _output?.Pause(); }
            catch (Exception) { }
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (_stopped || _output?.PlaybackState != PlaybackState.Paused) return;
            try { _output.Play(); }
            catch (Exception) { }
        }
    }

    public void Stop()
    {
        WasapiOut? output;
        lock (_gate) { _stopped = true; output = _output; }
        _buffer.ClearBuffer();
        try { output?.Stop(); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        Stop();
        WasapiOut? output; MMDevice? device;
        lock (_gate) { output = _output; device = _device; _output = null; _device = null; }
        try { output?.Dispose(); } catch (Exception) { }
        try { device?.Dispose(); } catch (Exception) { }
    }
}
