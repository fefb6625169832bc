/*
 * Appends one JSON line per executed command to a size-capped log and rotates older logs by
 * numeric suffix. Record serializes the entry with a local timestamp. Under _gate it then creates
 * the directory and rotates if the new line would push the file past _maxBytes. A missing file is
 * created empty and passed to the restrict callback before anything is written, and the line is
 * then appended with read sharing. IO, access and invalid-operation errors are swallowed, so
 * auditing never interrupts execution.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EllaRa.Platform.Windows;

/// <summary>一次 exec 的审计记录。</summary>
public sealed record ExecAuditEntry
{
    public string Method { get; init; } = "";
    public string Command { get; init; } = "";
    public string WorkingDirectory { get; init; } = "";
    public string AgentId { get; init; } = "-";
    public int ExitCode { get; init; }
    public long DurationMs { get; init; }
    public bool TimedOut { get; init; }
    public bool OutputTruncated { get; init; }
}

/// <summary>只追加的 exec 审计日志（每行一条 JSON）。超过上限就滚动：log → log.1 → … → log.(n-1)，最旧的丢掉。
/// 新建日志文件先交给 <c>restrict</c> 收紧 ACL 再写入。写失败不影响执行。</summary>
public sealed class ExecAudit
{
    /// <summary>
    /// Relaxed escaping keeps non-ASCII command text readable in the log instead of escaping it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly object _gate = new();
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _maxFiles;
    private readonly Action<string>? _restrict;

    public ExecAudit(string path, long maxBytes, int maxFiles, Action<string>? restrict = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _path = path;
        // Limits are clamped: a size below 1024 bytes becomes 1024, and fewer than one file
        // becomes one.
        _maxBytes = Math.Max(1024, maxBytes);
        _maxFiles = Math.Max(1, maxFiles);
        _restrict = restrict;
    }

    public void Record(ExecAuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var line = JsonSerializer.Serialize(new
        {
            at = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz"),
            method = entry.Method,
            agent = entry.AgentId,
            cwd = entry.WorkingDirectory,
            command = entry.Command,
            exit = entry.ExitCode,
            ms = entry.DurationMs,
            timed_out = entry.TimedOut,
            truncated = entry.OutputTruncated
        }, Json) + "\n";
        var bytes = Utf8.GetBytes(line);
        lock (_gate)
        {
            try
            {
                if (Path.GetDirectoryName(_path) is { Length: > 0 } directory) Directory.CreateDirectory(directory);
                var info = new FileInfo(_path);
                // Rotation happens before the write, so a single line larger than the cap still
                // lands in a fresh file.
                if (info.Exists && info.Length + bytes.Length > _maxBytes) Rotate();
                if (!File.Exists(_path))
                {
                    // 先建空文件、收紧 ACL，再写内容
                    File.WriteAllBytes(_path, []);
                    _restrict?.Invoke(_path);
                }
                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        }
    }

    /// <summary>
    /// With _maxFiles 3, log.2 is deleted, log.1 moves to log.2, and log moves to log.1. With
    /// _maxFiles 1 the current log is simply deleted.
    /// </summary>
    private void Rotate()
    {
        File.Delete(Rolled(_maxFiles - 1));
        for (var i = _maxFiles - 2; i >= 1; i--)
            if (File.Exists(Rolled(i))) File.Move(Rolled(i), Rolled(i + 1), overwrite: true);
        if (_maxFiles > 1) File.Move(_path, Rolled(1), overwrite: true);
        else File.Delete(_path);
    }

    private string Rolled(int index) => index == 0 ? _path : _path + "." + index;
}
