/*
 * Passes one deep link from a second process to the running one through a single fixed-name file
 * in the data directory. Write is called before signalling the existing process, and Take in the
 * existing process consumes the file. A newer Write replaces an untaken link.
 */
using System.IO;
using System.Text;
using EllaRa.App.Views;

namespace EllaRa.App.Services;

/// <summary>
/// 第二个进程把它收到的深链接交给已经在跑的那个：先写进数据目录里的一个小文件，
/// 再由 <see cref="SingleInstanceGuard.SignalExisting"/> 叫醒第一个进程，第一个进程 <see cref="Take"/> 取走并删掉。
/// 放得太久的链接（第一个进程没来得及取）不再打开。
/// </summary>
public static class DeepLinkHandoff
{
    private const string FileName = "deeplink.pending";
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(2);

    /// <summary>把链接写进 <paramref name="dataDirectory"/>（先写临时文件再换名，读的一方不会读到半截）。失败抛 IO 异常，由调用方记日志。</summary>
    public static void Write(string dataDirectory, string link)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        // Strings that are not links are ignored silently, and no file is written.
        if (!DeepLink.IsLink(link)) return;
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, FileName);
        // The process id in the temporary name keeps two writing processes from sharing a
        // temporary file; whichever move runs last wins.
        var temp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, link, Encoding.UTF8);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>取走转交过来的链接并删掉文件；没有、过期或读不了都返回 null（从不抛异常）。</summary>
    public static string? Take(string dataDirectory)
    {
        if (string.IsNullOrEmpty(dataDirectory)) return null;
        var path = Path.Combine(dataDirectory, FileName);
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return null;
            // Age is judged by the file's last write time. A file older than two minutes is
            // deleted without being read.
            var fresh = DateTime.UtcNow - file.LastWriteTimeUtc <= MaxAge;
            var link = fresh ? File.ReadAllText(path, Encoding.UTF8).Trim() : null;
            // Deleted whether fresh or stale, so each written link can be taken at most once.
            File.Delete(path);
            if (link is null)
            {
                DiagnosticLog.Write("deeplink", "转交的链接放太久了，丢掉");
                return null;
            }
            // The content is checked again, so a fresh file with non-link text also yields null.
            return DeepLink.IsLink(link) ? link : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("deeplink", "读取转交的链接失败：" + ex.Message);
            return null;
        }
    }
}
