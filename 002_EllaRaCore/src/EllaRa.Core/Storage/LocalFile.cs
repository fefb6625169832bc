/*
 * Opens files for reading while other programs may still write, rename or delete them, reads whole
 * files even when their length is unknown or changes, and turns read failures into user-facing
 * Chinese messages. ReadAllBytes opens through OpenRead and sizes its buffer from SafeLength.
 * FailureMessage uses IsLocked to pick the locked-file text.
 */
namespace EllaRa.Core.Storage;

public static class LocalFile
{
    /// <summary>
    /// Read, write and delete sharing lets this open succeed while another process keeps the file
    /// open for writing, such as a live log.
    /// </summary>
    const FileShare Share = FileShare.Read | FileShare.Write | FileShare.Delete;

    /// <summary>
    /// The 65536 argument is the FileStream buffer size in bytes.
    /// </summary>
    public static FileStream OpenRead(string path, bool asynchronous = false) => new(
        path, FileMode.Open, FileAccess.Read, Share, 65536,
        asynchronous ? FileOptions.Asynchronous : FileOptions.None);

    public static byte[] ReadAllBytes(string path)
    {
        using var stream = OpenRead(path);
        var length = SafeLength(stream);
        // A length of 0 (an empty file, or an unknown length from SafeLength) or one above
        // int.MaxValue skips the presized buffer and falls through to copying the whole stream.
        if (length is > 0 and <= int.MaxValue)
        {
            var buffer = new byte[length];
            var count = 0;
            while (count < buffer.Length)
            {
                var read = stream.Read(buffer, count, buffer.Length - count);
                if (read == 0)
                {
                    // The file shrank after Length was read, so only the bytes actually read are
                    // returned. For example, a reported length of 100 with 60 bytes read gives a
                    // 60-byte array.
                    return buffer[..count];
                }
                count += read;
            }
            // Live logs/databases can grow after stat(), so preserve bytes beyond this snapshot.
            var extra = stream.ReadByte();
            // The probe byte has already been consumed, so it is written back between the buffer
            // and the remaining stream to keep the order.
            if (extra >= 0)
            {
                using var growth = new MemoryStream();
                growth.Write(buffer);
                growth.WriteByte((byte)extra);
                stream.CopyTo(growth);
                return growth.ToArray();
            }
            return buffer;
        }
        using var unknown = new MemoryStream();
        stream.CopyTo(unknown);
        return unknown.ToArray();
    }

    /// <summary>
    /// The missing-file arms come before the IOException arm because both of those exceptions
    /// derive from IOException. Only IOExceptions are checked for locking, and anything else gets
    /// the generic "can't read, add it again" text.
    /// </summary>
    public static string FailureMessage(string name, Exception exception) => exception switch
    {
        FileNotFoundException or DirectoryNotFoundException => $"找不到「{name}」，请重新添加",
        UnauthorizedAccessException => $"没有权限读取「{name}」",
        IOException io when IsLocked(io) => $"「{name}」正被其他程序锁定，请关闭后再发",
        _ => $"读不了「{name}」，请重新添加",
    };

    public static bool IsMissing(Exception exception)
        => exception is FileNotFoundException or DirectoryNotFoundException;

    public static bool IsLocked(IOException exception)
    {
        // The low 16 bits of an HRESULT built from a Win32 error hold that error code.
        var code = exception.HResult & 0xFFFF;
        return code == 32 || code == 33; // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
    }

    /// <summary>
    /// A failure to get the length returns 0, which ReadAllBytes treats as unknown and answers by
    /// copying the stream.
    /// </summary>
    static long SafeLength(FileStream stream)
    {
        try
        {
            return stream.Length;
        }
        catch (Exception error) when (error is IOException or NotSupportedException)
        {
            return 0;
        }
    }
}
