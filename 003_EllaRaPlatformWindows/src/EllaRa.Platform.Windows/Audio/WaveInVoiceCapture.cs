/*
 * Records 16 kHz, 16-bit mono microphone audio through the winmm waveIn API and raises each filled
 * chunk on Data. Start opens the device with an event callback, queues four 6400-byte buffers and
 * starts a long-running reader. winmm signals _signal as buffers fill, and ReadLoop copies
 * finished buffers in queue order and hands them back to the device. Stop sets _stopping, resets
 * the device, waits for the reader to exit, then unprepares, closes and frees everything.
 * _stopGate serializes Start, Stop and Dispose, and _nativeGate guards the handle and queue shared
 * with the reader.
 */
using System.IO;
using System.Runtime.InteropServices;
using EllaRa.Core.Chat;

namespace EllaRa.Platform.Windows;

/// <summary>
/// 直接由 waveIn 事件回收录音缓冲并投递 PCM，不使用 NAudio.WaveIn。
/// </summary>
public sealed class WaveInVoiceCapture : IVoiceCapture
{
    private const uint CallbackEvent = 0x00050000;
    private const uint WaveMapper = 0xffffffff;
    private const uint HeaderDone = 0x00000001;
    private static readonly uint HeaderSize = (uint)Marshal.SizeOf<WaveHeader>();

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSecond;
        public uint AverageBytesPerSecond;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort ExtraSize;
    }

    /// <summary>
    /// Mirrors the native wave header. ReadLoop reads Flags and BytesRecorded back from unmanaged
    /// memory and rewrites BytesRecorded through its field offset, so the field order has to match
    /// the native layout.
    /// </summary>
    private struct WaveHeader
    {
        public nint Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public nuint User;
        public uint Flags;
        public uint Loops;
        public nint Next;
        public nuint Reserved;
    }

    /// <summary>
    /// Pairs an unmanaged sample block with its header. Prepared records whether Stop still has to
    /// unprepare the header.
    /// </summary>
    private sealed class Buffer
    {
        public nint Data;
        public nint Header;
        public bool Prepared;
    }

    [DllImport("winmm.dll")]
    private static extern uint waveInOpen(out nint handle, uint deviceId, ref WaveFormat format, nint callback, nuint instance, uint flags);

    [DllImport("winmm.dll")]
    private static extern uint waveInPrepareHeader(nint handle, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveInUnprepareHeader(nint handle, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveInAddBuffer(nint handle, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern uint waveInStart(nint handle);

    [DllImport("winmm.dll")]
    private static extern uint waveInReset(nint handle);

    [DllImport("winmm.dll")]
    private static extern uint waveInClose(nint handle);

    private readonly object _nativeGate = new();
    private readonly AutoResetEvent _signal = new(false);
    private readonly List<Buffer> _buffers = [];
    private readonly Queue<Buffer> _pending = [];
    private readonly object _stopGate = new();
    private nint _device;
    private Task? _reader;
    private bool _stopping;
    /// <summary>
    /// Set by Stop after the reset. The reader finishes the pass in which it sees this flag and
    /// then exits.
    /// </summary>
    private bool _resetCompleted;
    private bool _disposed;
    private int _readerThreadId;

    internal (bool Open, bool ReaderAlive, int Buffers, int Pending) Resources
    {
        // Takes both locks in the same order Stop does, so this snapshot can't deadlock against
        // it.
        get { lock (_stopGate) lock (_nativeGate) return (_device != nint.Zero, _reader is not null && !_reader.IsCompleted, _buffers.Count, _pending.Count); }
    }

    /// <summary>
    /// 16,000 samples per second times a 2-byte block gives the 32,000 average bytes per second.
    /// </summary>
    private static WaveFormat PcmFormat() => new()
    {
        FormatTag = 1,
        Channels = 1,
        SamplesPerSecond = 16000,
        AverageBytesPerSecond = 32000,
        BlockAlign = 2,
        BitsPerSample = 16
    };

    /// <summary>只验证设备格式，不实际打开录音流，不会触发 Windows 麦克风隐私指示灯。</summary>
    internal static void QueryFormat()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("麦克风录音仅支持 Windows");
        var format = PcmFormat();
        Check(waveInOpen(out _, WaveMapper, ref format, nint.Zero, 0, 1), "waveInOpen(format query)");
    }

    public event Action<byte[]>? Data;
    public event Action<string>? Failed;

    public void Start()
    {
        RejectReaderLifecycleCall();
        lock (_stopGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("麦克风录音仅支持 Windows");
            if (_device != nint.Zero || _reader is not null) throw new InvalidOperationException("录音已启动");

            _stopping = _resetCompleted = false;
            var format = PcmFormat();
            try
            {
                Check(waveInOpen(out _device, WaveMapper, ref format, _signal.SafeWaitHandle.DangerousGetHandle(), 0, CallbackEvent), "waveInOpen");
                // Each buffer joins _buffers before its memory is allocated, so a failure part way
                // through still lets Stop free whatever was allocated. 6400 bytes at 32,000 bytes
                // per second is 200 ms of audio, so four buffers hold 800 ms.
                for (int i = 0; i < 4; i++)
                {
                    var buffer = new Buffer();
                    _buffers.Add(buffer);
                    buffer.Data = Marshal.AllocHGlobal(6400);
                    buffer.Header = Marshal.AllocHGlobal((int)HeaderSize);
                    Marshal.StructureToPtr(new WaveHeader { Data = buffer.Data, BufferLength = 6400 }, buffer.Header, false);
                    Check(waveInPrepareHeader(_device, buffer.Header, HeaderSize), "waveInPrepareHeader");
                    buffer.Prepared = true;
                    Check(waveInAddBuffer(_device, buffer.Header, HeaderSize), "waveInAddBuffer");
                    _pending.Enqueue(buffer);
                }
                Check(waveInStart(_device), "waveInStart");
                _reader = Task.Factory.StartNew(ReadLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch
            {
                // Stop re-enters _stopGate, which this thread already holds. If waveInOpen itself
                // failed, _device is still zero and Stop returns at once.
                Stop();
                throw;
            }
        }
    }

    private void ReadLoop()
    {
        Volatile.Write(ref _readerThreadId, Environment.CurrentManagedThreadId);
        try
        {
            bool completed;
            do
            {
                // One signal may cover several finished buffers, so the inner loop drains every
                // done buffer at the front of the queue.
                _signal.WaitOne();
                var chunks = new List<byte[]>();
                lock (_nativeGate)
                {
                    while (_pending.TryPeek(out var buffer))
                    {
                        var header = Marshal.PtrToStructure<WaveHeader>(buffer.Header);
                        // Stops at the first buffer the device has not finished, which keeps
                        // chunks in the order they were queued.
                        if ((header.Flags & HeaderDone) == 0) break;
                        _pending.Dequeue();
                        // A count above the buffer size, or an odd count, can't be whole 16-bit
                        // samples, so the loop ends through the catch and raises Failed.
                        if (header.BytesRecorded > 6400 || header.BytesRecorded % 2 != 0) throw new IOException("麦克风返回了无效的 PCM 数据");
                        if (header.BytesRecorded > 0)
                        {
                            var chunk = new byte[(int)header.BytesRecorded];
                            Marshal.Copy(buffer.Data, chunk, 0, chunk.Length);
                            chunks.Add(chunk);
                        }
                        // Zeroes BytesRecorded in place before requeueing, without rewriting the
                        // rest of the header.
                        Marshal.WriteInt32(buffer.Header, (int)Marshal.OffsetOf<WaveHeader>(nameof(WaveHeader.BytesRecorded)), 0);
                        // After Stop sets _stopping, finished buffers are not handed back, so the
                        // pending queue empties as the reset returns them.
                        if (!_stopping)
                        {
                            Check(waveInAddBuffer(_device, buffer.Header, HeaderSize), "waveInAddBuffer");
                            _pending.Enqueue(buffer);
                        }
                    }
                    completed = _resetCompleted;
                }
                // Handlers run outside _nativeGate, so Stop can take that lock while a handler is
                // still running.
                foreach (var chunk in chunks) Data?.Invoke(chunk);
            } while (!completed);
        }
        catch (Exception exception)
        {
            // A throwing Failed handler is swallowed, so the reader task completes without a fault
            // and Stop's GetResult does not rethrow.
            try { Failed?.Invoke("麦克风录音失败：" + exception.Message); } catch (Exception) { }
        }
        finally
        {
            Volatile.Write(ref _readerThreadId, 0);
        }
    }

    public void Stop()
    {
        RejectReaderLifecycleCall();
        lock (_stopGate)
        {
            if (_device == nint.Zero) return;
            // 先在锁内发起 reset 并记录返回码，等 reader 退出后再检查并关闭句柄。
            uint resetResult;
            // Setting _stopping and resetting in one critical section means the reader can't
            // requeue a buffer after the reset has returned them.
            lock (_nativeGate) { _stopping = true; resetResult = waveInReset(_device); _resetCompleted = true; }
            // Wakes the reader even if winmm raises no further signal, so it sees _resetCompleted
            // and leaves the loop.
            _signal.Set();
            // Buffers and the handle stay untouched until the reader has exited, since it still
            // reads their headers.
            _reader?.GetAwaiter().GetResult();
            _reader = null;
            Check(resetResult, "waveInReset");
            foreach (var buffer in _buffers)
                if (buffer.Prepared)
                {
                    Check(waveInUnprepareHeader(_device, buffer.Header, HeaderSize), "waveInUnprepareHeader");
                    buffer.Prepared = false;
                }
            Check(waveInClose(_device), "waveInClose");
            _device = nint.Zero;
            foreach (var buffer in _buffers)
            {
                if (buffer.Header != nint.Zero) Marshal.FreeHGlobal(buffer.Header);
                if (buffer.Data != nint.Zero) Marshal.FreeHGlobal(buffer.Data);
            }
            _buffers.Clear();
            _pending.Clear();
        }
    }

    public void Dispose()
    {
        RejectReaderLifecycleCall();
        lock (_stopGate)
        {
            if (_disposed) return;
            Stop();
            _disposed = true;
            _signal.Dispose();
        }
    }

    /// <summary>Stop/Dispose 会等待读取线程退出；从 Data 回调同步调用会永久自锁。保持原生资源不动并提供确定诊断。</summary>
    private void RejectReaderLifecycleCall()
    {
        // Comparing managed thread ids catches a Stop or Dispose called from inside a Data or
        // Failed handler, because those handlers run on the reader thread.
        if (Volatile.Read(ref _readerThreadId) == Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("请在麦克风回调之外停止或释放录音");
    }

    private static void Check(uint result, string operation)
    {
        if (result != 0) throw new WaveInCaptureException(operation, result);
    }
}

public sealed class WaveInCaptureException(string operation, uint result) : IOException($"{operation} 失败：0x{result:x8}")
{
    public string Operation { get; } = operation;
    public uint Result { get; } = result;
}
