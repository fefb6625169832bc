/*
 * Detects the user talking over local playback. NotePlayback extends a playing-until clock and
 * smooths playback loudness. FeedMic scans 16-bit mono mic audio in 20 ms frames against a gate
 * above that loudness. After 300 ms of loud speech it returns Pause, and once 1200 ms have passed
 * it returns Resume. NoteCleared resets everything, and one lock guards all shared state.
 */
namespace EllaRa.Core.Chat;

public sealed class LocalBargeIn
{
    public const int FrameMs = 20;
    public const int HoldMs = 300;
    public const int GapMs = 60;
    public const long ConfirmMs = 1200;
    public const long TailMs = 250;
    public const double FloorDb = -42;
    public const double EchoMarginDb = 12;

    private readonly object _gate = new();
    private readonly int _rate;
    private readonly int _frameBytes;

    private long _playingUntil;
    private double _playDb = -120;
    private int _speechMs, _gapMs;
    private bool _fired;
    private long? _pausedAt;

    public LocalBargeIn(int sampleRate = 24000)
    {
        _rate = sampleRate;
        // At 24000 Hz, a frame is 480 samples, which is 960 bytes.
        _frameBytes = _rate * FrameMs / 1000 * 2;
    }

    public enum Action { None, Pause, Resume }

    public static double RmsDb(byte[] pcm, int offset = 0, int length = -1)
    {
        if (length < 0) length = pcm.Length - offset;
        var n = length / 2;
        if (n <= 0) return -120;
        double sum = 0;
        for (var i = 0; i < n; i++)
        {
            // Two little-endian bytes form one signed 16-bit sample.
            double s = (short)(pcm[offset + i * 2] | pcm[offset + i * 2 + 1] << 8);
            sum += s * s;
        }
        var rms = Math.Sqrt(sum / n) / 32768.0;
        // Silence returns -120 instead of taking the log of zero, and a full-scale signal gives 0
        // dB.
        return rms <= 0 ? -120 : 20 * Math.Log10(rms);
    }

    public void NotePlayback(byte[] pcm, long nowMs)
    {
        if (pcm.Length < 2) return;
        lock (_gate)
        {
            // For example, 4800 bytes at 24000 Hz is 2400 samples, which is 100 ms.
            var durMs = pcm.Length / 2 * 1000L / _rate;
            // Playback that starts after the tail has elapsed begins a fresh turn, so the one-shot
            // flag resets.
            if (_pausedAt is null && nowMs >= _playingUntil + TailMs)
            { _fired = false; _speechMs = 0; _gapMs = 0; }
            _playingUntil = Math.Max(_playingUntil, nowMs) + durMs;
            var db = RmsDb(pcm);
            // The first chunk after a reset seeds the average directly.
            _playDb = _playDb <= -119 ? db : _playDb * 0.7 + db * 0.3;
        }
    }

    public void NoteCleared()
    {
        lock (_gate) { _playingUntil = 0; _speechMs = 0; _gapMs = 0; _playDb = -120; _pausedAt = null; _fired = false; }
    }

    public bool IsPlaying(long nowMs) { lock (_gate) return IsPlayingLocked(nowMs); }
    private bool IsPlayingLocked(long nowMs) => _pausedAt is not null || nowMs < _playingUntil + TailMs;

    public Action FeedMic(byte[] pcm, long nowMs, int length = -1)
    {
        if (length < 0) length = pcm.Length;
        lock (_gate)
        {
            if (_pausedAt is { } since)
            {
                if (nowMs - since < ConfirmMs) return Action.None;
                _pausedAt = null;
                // The playback end moves forward by the time spent paused.
                _playingUntil = Math.Max(_playingUntil, since) + (nowMs - since);
                return Action.Resume;
            }
            // FeedMic pauses at most once per turn and ignores mic input when nothing is playing.
            if (_fired || !IsPlayingLocked(nowMs)) { _speechMs = 0; _gapMs = 0; return Action.None; }

            // If playback is at -20 dB, the gate is -32 dB; if it is at -40 dB, the gate is -42
            // dB.
            var gate = Math.Max(FloorDb, _playDb - EchoMarginDb);
            // Trailing bytes shorter than a full frame are skipped.
            for (var off = 0; off + _frameBytes <= length; off += _frameBytes)
            {
                if (RmsDb(pcm, off, _frameBytes) > gate)
                { _speechMs += FrameMs; _gapMs = 0; }
                else if (_speechMs > 0)
                {
                    _gapMs += FrameMs;
                    // Up to three quiet frames are bridged, but a fourth discards the speech.
                    if (_gapMs > GapMs) { _speechMs = 0; _gapMs = 0; }
                }
                if (_speechMs >= HoldMs)
                {
                    _fired = true; _speechMs = 0; _gapMs = 0; _pausedAt = nowMs;
                    return Action.Pause;
                }
            }
            return Action.None;
        }
    }
}
