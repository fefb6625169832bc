/*
 * Decides where received files go. A user-chosen folder is used if it still exists; otherwise the
 * system Downloads folder, found through the shell known-folder API with a profile\Downloads
 * fallback. SaveDialogFolder and Handoff both try CustomIfUsable first and then Path(), and
 * Handoff leaves the actual placing of the file to DownloadHandoff.Prepare.
 */
using System.IO;
using System.Runtime.InteropServices;
using EllaRa.Core.Services;

namespace EllaRa.App.Services;

/// <summary>
/// 收到的文件存到哪：用户在设置里挑过的文件夹（<see cref="Custom"/>）能用就用它，
/// 否则是系统「下载」文件夹下的 DOU 子文件夹（<see cref="DownloadHandoff.FolderName"/>）。
/// </summary>
public static class DownloadsFolder
{
    // FOLDERID_Downloads
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);

    /// <summary>设置里挑的保存文件夹；null 表示用默认的「下载\DOU」。</summary>
    public static string? Custom { get; set; }

    /// <summary>自定义文件夹还在时返回它；没设或已经找不到了返回 null。</summary>
    public static string? CustomIfUsable()
    {
        var custom = Custom;
        // A blank or whitespace setting counts as unset. A path that Directory.Exists rejects or
        // throws on also yields null.
        if (string.IsNullOrWhiteSpace(custom)) return null;
        try { return Directory.Exists(custom) ? custom : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>系统「下载」文件夹（用户挪过位置也认）；取不到返回 null。</summary>
    public static string? Path()
    {
        try
        {
            // A zero result means success. The returned string is allocated by the shell and must
            // be freed with FreeCoTaskMem, which the finally below does even when the folder no
            // longer exists.
            if (SHGetKnownFolderPath(DownloadsId, 0, 0, out var raw) == 0 && raw != 0)
            {
                try
                {
                    var known = Marshal.PtrToStringUni(raw);
                    if (!string.IsNullOrEmpty(known) && Directory.Exists(known)) return known;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(raw);
                }
            }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }

        // This fallback applies when the shell call fails, is unavailable or names a missing
        // folder: the profile's Downloads directory, but only if it exists.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(profile)) return null;
        var fallback = System.IO.Path.Combine(profile, "Downloads");
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// 保存对话框从哪个文件夹开始：自定义文件夹优先；否则是「下载」。
    /// <paramref name="consumeNameChoice"/> 为真表示对话框里还要定文件名（存一个文件），
    /// 这时「下载\DOU」已经存在就从那里开始，和直接保存落到同一处；挑文件夹时从「下载」本身开始。
    /// </summary>
    public static string? SaveDialogFolder(bool consumeNameChoice)
    {
        if (CustomIfUsable() is { } custom) return custom;
        if (Path() is not { } downloads) return null;
        if (!consumeNameChoice) return downloads;
        var inbox = System.IO.Path.Combine(downloads, DownloadHandoff.FolderName);
        // When saving a single file, the dialog starts in the handoff subfolder only if that
        // subfolder already exists, so it never points at a missing directory.
        return Directory.Exists(inbox) ? inbox : downloads;
    }

    /// <summary>
    /// 把下好的 <paramref name="source"/> 以 <paramref name="name"/> 交到保存文件夹里，返回交出去的那份路径。
    /// 放不进去时原样返回 <paramref name="source"/>。
    /// </summary>
    public static string Handoff(string source, string name)
    {
        if (CustomIfUsable() is { } custom)
        {
            var placed = DownloadHandoff.Prepare(source, custom, name, useSubfolder: false);
            // Prepare returns the source path unchanged when it could not place the file. An equal
            // path (compared case-insensitively) therefore means falling through to the Downloads
            // folder.
            if (!string.Equals(placed, source, StringComparison.OrdinalIgnoreCase)) return placed;
        }
        return Path() is { } downloads ? DownloadHandoff.Prepare(source, downloads, name) : source;
    }
}
