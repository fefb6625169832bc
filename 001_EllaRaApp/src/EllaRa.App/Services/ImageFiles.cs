/*
 * Helpers for image files around screenshots and pasted images: clipboard copy with retries,
 * save-as through a dialog, decoding to a frozen bitmap, PNG writing, unique temp file names and
 * best-effort deletion. Temp images go under a per-profile folder in the system temp directory.
 * Failures are logged or returned as false or null instead of being thrown.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using EllaRa.App.Views;
using EllaRa.Core.Chat;
using EllaRa.Core.Services;
using EllaRa.Core.Storage;
using Microsoft.Win32;

namespace EllaRa.App.Services;

/// <summary>
/// 图片文件的几件小事：放进剪贴板、另存一份、读成位图、写 PNG、给截图起临时文件名、删临时文件。
/// 失败都不抛，只记日志或返回 false，调用方按结果提示。
/// </summary>
public static class ImageFiles
{
    /// <summary>截图和改过的图先落在这里，交出去之前都是临时文件。</summary>
    private const string ShotFolder = "EllaRa-shots";

    /// <summary>
    /// 把这张图放进剪贴板：位图本身、文件本身和路径文字一起放，贴进聊天软件、文档、资源管理器都认。
    /// </summary>
    public static void CopyFile(string path)
    {
        // When decoding fails, the data object still carries the file drop list, only without an
        // image.
        var image = Load(path);
        var data = new DataObject();
        if (image is not null) data.SetImage(image);
        var files = new StringCollection { path };
        data.SetFileDropList(files);
        // 剪贴板被别的程序占着时 WPF 不会自己重试：隔一下再试几次。
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // copy: true keeps the data on the clipboard after this process exits.
                Clipboard.SetDataObject(data, copy: true);
                return;
            }
            catch (Exception error) when (error is COMException or ExternalException or OutOfMemoryException)
            {
                Thread.Sleep(80);
            }
        }
        // Reached only after five failed attempts, about 400 ms of waiting in total.
        DiagnosticLog.Write("image", $"复制图片到剪贴板失败：{path}");
    }

    /// <summary>
    /// 弹「另存为」让用户挑位置，把 <paramref name="path"/> 复制过去。用户取消或写不进去返回 false（写不进去会提示）。
    /// </summary>
    public static bool SaveCopy(Window? owner, string path, string name)
    {
        var suggested = DownloadHandoff.SafeName(name, path);
        var dialog = new SaveFileDialog
        {
            Title = "保存图片",
            FileName = suggested,
            Filter = DownloadHandoff.SaveAsFilter(suggested),
            AddExtension = true,
            DefaultExt = Path.GetExtension(suggested),
            OverwritePrompt = true,
        };
        // Passing true starts the dialog where a direct save of a single file would land, if that
        // folder exists.
        if (DownloadsFolder.SaveDialogFolder(consumeNameChoice: true) is { } folder) dialog.InitialDirectory = folder;
        // The dialog gets the owner as its parent only while the owner is visible; otherwise it
        // opens without one.
        var shown = owner is not null && owner.IsVisible ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        if (shown != true) return false;
        try
        {
            // Saving onto the source's own path skips the copy and still reports success, because
            // File.Copy onto the same file would throw.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase))
                File.Copy(path, dialog.FileName, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            MessageDialog.Notify(owner, "保存失败", $"没能保存到这里：{error.Message}");
            return false;
        }
    }

    /// <summary>读成原尺寸的冻结位图，读完就放开文件；读不出来返回 null。</summary>
    public static BitmapSource? Load(string path)
    {
        try
        {
            // Sharing read, write and delete lets the file be opened even while another process
            // still has it open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // OnLoad decodes everything before the stream closes, so the file is released when
            // this method returns. Freeze then makes the frame usable from other threads.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;
            BitmapSource frame = decoder.Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
            or ArgumentException or FileFormatException or OutOfMemoryException or InvalidOperationException)
        {
            DiagnosticLog.Write("image", $"读不出图片 {path}：{error.GetType().Name}");
            return null;
        }
    }

    /// <summary>删掉一个临时文件；删不掉（被占着、已经没了）就算了。</summary>
    public static void TryDelete(string? path)
    {
        // A null or empty path and a file that is already gone are both ignored without logging.
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            DiagnosticLog.Write("image", $"删不掉临时图片 {path}：{error.Message}");
        }
    }

    /// <summary>
    /// 新截图 / 改过的图要写到的临时路径，文件名是「<paramref name="prefix"/> 年月日-时分秒.png」，
    /// 同一秒里的第二张往后加序号。
    /// </summary>
    public static string NewShotPath(string prefix)
    {
        var folder = AppPaths.Profile.TempRoot(Path.GetTempPath(), ShotFolder);
        Directory.CreateDirectory(folder);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var name = $"{prefix} {stamp}.png";
        // Collision suffixes start at (2). If "prefix stamp.png" exists, the next name is "prefix
        // stamp (2).png", then (3), and so on.
        for (var index = 2; File.Exists(Path.Combine(folder, name)); index++)
            name = $"{prefix} {stamp} ({index}).png";
        return Path.Combine(folder, name);
    }

    /// <summary>粘贴的图片落在截图目录的 Clipboard 下，按 ClipboardImageFile 起名（同一秒粘两次接 -2、-3）。</summary>
    public static string NewPastePath()
    {
        var folder = Path.Combine(AppPaths.Profile.TempRoot(Path.GetTempPath(), ShotFolder), ClipboardImageFile.Folder);
        Directory.CreateDirectory(folder);
        // File.Exists is passed in so the name generator can test candidate paths.
        return ClipboardImageFile.UniquePath(folder, DateTimeOffset.Now, File.Exists);
    }

    /// <summary>把位图写成 PNG；写不进去返回 false。</summary>
    public static bool WritePng(BitmapSource image, string path)
    {
        try
        {
            var folder = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so directory creation is skipped.
            if (folder is { Length: > 0 }) Directory.CreateDirectory(folder);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            // FileMode.Create truncates any existing file at the path.
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
            or ArgumentException or InvalidOperationException)
        {
            DiagnosticLog.Write("image", $"写不出 PNG {path}：{error.Message}");
            return false;
        }
    }
}
