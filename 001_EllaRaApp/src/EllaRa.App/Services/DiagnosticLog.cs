/*
 * Appends timestamped one-line entries to a log file under the app data folder, and rolls the file
 * to a single .1 backup once it grows past the size cap. Fault formats an exception and passes it
 * to Write.
 */
using System.IO;
using System.Text;
using EllaRa.Core.Storage;

namespace EllaRa.App.Services;

// 诊断日志：按身份落在 AppPaths.Default/logs 下，一行一条“时间 [标签] 内容”。
// 超过上限就把当前文件滚成 .1（旧的 .1 丢掉），用户菜单“日志”打开的就是 Path。
// 写日志永远不能把调用方带崩：写不进去就算了。
public static class DiagnosticLog
{
    /// <summary>
    /// Size cap of 4 MiB. The check runs before each append, so the live file can pass the cap by
    /// one line before the next write rolls it.
    /// </summary>
    private const long MaxBytes = 4 * 1024 * 1024;
    private static readonly Lock Gate = new();

    /// <summary>当前日志文件。</summary>
    public static string Path => System.IO.Path.Combine(AppPaths.Default, "logs", "ellara.log");

    public static void Write(string tag, string text)
    {
        // Line breaks in the text become a visible marker, which keeps each entry on one physical
        // line of the file.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{tag}] {text.ReplaceLineEndings(" ⏎ ")}{Environment.NewLine}";
        try
        {
            // The lock keeps the size check, the roll and the append from interleaving between
            // threads of this process.
            lock (Gate)
            {
                var path = Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                var file = new FileInfo(path);
                if (file.Exists && file.Length > MaxBytes) File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 日志写不进去不影响程序本身。
        }
    }

    /// <summary>记一次异常：类型、消息和调用栈。</summary>
    public static void Fault(string tag, Exception exception) =>
        Write(tag, $"{exception.GetType().FullName}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
}
