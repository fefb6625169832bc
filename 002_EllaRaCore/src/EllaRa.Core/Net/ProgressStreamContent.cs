/*
 * Streams a request body from a caller-supplied Stream to the HTTP target in fixed-size chunks,
 * reporting the running byte count after each write. The length is captured once in the
 * constructor and exposed through TryComputeLength. Disposing the content also disposes the source
 * stream.
 */
namespace EllaRa.Core.Net;

/// <summary>
/// 一边发送一边报告进度的流式 HTTP 正文。
///
/// 不先把整份正文读进内存，而是直接复制流，同时按块报告已发送的字节数。
/// <b>长度如实</b>：只有正文流自己能给出长度（<c>CanSeek</c>）时才写 Content-Length；
/// 给不出时就退回分块传输。
/// </summary>
public sealed class ProgressStreamContent : HttpContent
{
    private readonly long _length;
    private readonly Stream stream;
    private readonly IProgress<long> sent;
    private readonly int bufferSize;

    /// <summary>用源字节流和进度回调构造。</summary>
    public ProgressStreamContent(Stream stream, IProgress<long> sent, int bufferSize = 64 * 1024)
    {
        this.stream = stream;
        this.sent = sent;
        this.bufferSize = bufferSize;
        // Only the bytes from the current position are counted. A seekable 1000-byte stream at
        // position 200 gives 800; a non-seekable stream gives -1.
        _length = this.stream.CanSeek ? this.stream.Length - this.stream.Position : -1;
    }

    protected override async Task SerializeToStreamAsync(Stream target, System.Net.TransportContext? context)
    {
        await SerializeToStreamAsync(target, context, CancellationToken.None).ConfigureAwait(false);
    }

    protected override async Task SerializeToStreamAsync(Stream target, System.Net.TransportContext? context,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[bufferSize];
        long total = 0;
        for (int read; (read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
            .ConfigureAwait(false)) > 0;)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            // Reports the cumulative total, not the chunk size: three full 64 KiB reads report
            // 65536, 131072 and 196608.
            sent.Report(total);
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // Returning false when the length is unknown leaves Content-Length unset; the out value is
        // then 0.
        length = Math.Max(0, _length);
        return _length >= 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) stream.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// 把回调直接包装成 <see cref="IProgress{T}"/> 的小类。它不使用 SynchronizationContext，
/// 回调就在调用 <see cref="Report"/> 的那条线程上执行。
/// </summary>
public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
