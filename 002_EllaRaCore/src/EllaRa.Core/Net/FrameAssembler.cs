/*
 * Collects the chunks of one message in a reusable MemoryStream and decodes them as UTF-8. Append
 * grows the buffer; Take and Reset empty it for the next message.
 */
using System.Text;

namespace EllaRa.Core.Net;

/// <summary>
/// 把一条 WebSocket 消息的几段数据拼成一整条，并限制单条消息的字节数。
///
/// 这属于协议状态的一部分，单独拿出来是为了能测试这条上限确实生效。
/// </summary>
public sealed class FrameAssembler(int maxBytes)
{
    private readonly MemoryStream _buffer = new();

    /// <summary>单条消息的字节上限。</summary>
    public int MaxBytes { get; } = maxBytes;

    /// <summary>正在拼接的这条消息目前有几字节。</summary>
    public int Length => (int)_buffer.Length;

    /// <summary>接上收到的一段。超出上限时丢掉已攒下的数据并返回 <see langword="false"/>，以免一条畸形消息耗尽内存。</summary>
    public bool Append(ReadOnlySpan<byte> chunk)
    {
        // A total equal to the cap is allowed. With MaxBytes 10 and 8 bytes held, a 3-byte chunk
        // makes 11, which empties the buffer and returns false.
        if (_buffer.Length + chunk.Length > MaxBytes)
        {
            Reset();
            return false;
        }

        _buffer.Write(chunk);
        return true;
    }

    /// <summary>交出拼好的这条消息，并清空缓冲。</summary>
    public string Take()
    {
        var text = Encoding.UTF8.GetString(_buffer.GetBuffer(), 0, (int)_buffer.Length);
        Reset();
        return text;
    }

    /// <summary>清空已攒下的数据，准备接收下一条。</summary>
    public void Reset() => _buffer.SetLength(0);
}
