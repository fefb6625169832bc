using System.Diagnostics;
using System.IO;
using System.Windows;
using EllaRa.App.Views;
using EllaRa.Core.Services;
using EllaRa.Core.Storage;
using Microsoft.Win32;

namespace EllaRa.App.Services;

// 收到的视频（和照片编辑器里的文件）的保存动作：存进下载目录、另存为、在文件夹中显示。
static class VideoSave
{
    public static async Task<string?> ToDownloadsAsync(string path, string name)
    {
        // ConfigureAwait(true)：续体回到调用方的线程。
        var target = await Task.Run(() => DownloadsFolder.Handoff(path, name)).ConfigureAwait(true);
        // 失败时 Handoff 会原样返回 source —— 那不是保存成功。
        if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase))
        {
            DiagnosticLog.Write("video", $"保存 {name} 到下载目录失败");
            return null;
        }
        DiagnosticLog.Write("video", $"保存 {name} → {target}");
        return target;
    }

    // "另存为"：初始目录优先用可用的自定义下载目录。
    // file：照片编辑器用——过滤器按真实字节判型（DownloadHandoff.SaveAsFilter）。
    public static async Task<string?> SaveAsAsync(Window owner, string path, string name,
        string title = "另存视频", bool file = false)
    {
        // 文件名取友好名（DownloadHandoff.SafeName）。
        var suggested = DownloadHandoff.SafeName(name, path);
        // DefaultExt comes from the suggested name, so AddExtension restores the extension if the
        // user types a name without one.
        var dialog = new SaveFileDialog
        {
            Title = title,
            FileName = suggested,
            Filter = file ? DownloadHandoff.SaveAsFilter(suggested) : "所有文件|*.*",
            AddExtension = true,
            DefaultExt = Path.GetExtension(suggested),
            OverwritePrompt = true,
        };
        if (DownloadsFolder.CustomIfUsable() is { } custom) dialog.InitialDirectory = custom;
        else if (DownloadsFolder.Path() is { } downloads)
        {
            var inbox = Path.Combine(downloads, DownloadHandoff.FolderName);
            // Video saves start in the inbox subfolder when it exists; file-mode saves always
            // start in the downloads folder itself.
            dialog.InitialDirectory = !file && Directory.Exists(inbox) ? inbox : downloads;
        }
        // Cancelling or closing the dialog returns null without copying.
        if (dialog.ShowDialog(owner) != true) return null;
        string target = dialog.FileName;
        try
        {
            // Overwriting is allowed because OverwritePrompt already made the user confirm.
            await Task.Run(() => File.Copy(path, target, true)).ConfigureAwait(true);
            DiagnosticLog.Write("video", $"另存 {name} → {target}");
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            MessageDialog.Notify(owner, "保存失败", $"没能保存到这里：{ex.Message}");
            return null;
        }
    }

    public static void Reveal(string path)
    {
        // explorer 起不来时只记日志。
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        { DiagnosticLog.Write("video", $"在文件夹中显示 {path} 失败：{ex.Message}"); }
    }

    // 提示文案用磁盘上真正的目录名。
    public static string SavedHint(string target)
    {
        // Example: D:\Downloads\Inbox\a.mp4 gives "Inbox"; only the last directory name is shown
        // after 下载.
        var folder = Path.GetFileName(Path.GetDirectoryName(target));
        return $"已保存到 下载\\{folder}";
    }
}
