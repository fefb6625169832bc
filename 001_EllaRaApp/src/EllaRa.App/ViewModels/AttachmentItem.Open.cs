/*
 * Opens an attachment when it is clicked. A video with no local copy is first tried as a stream.
 * Otherwise the file is fetched to a local path and then shown in the image viewer or the video
 * player, or handed to the shell. Windows are created on the dispatcher, while copying into the
 * downloads folder runs in a thread-pool task.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.Views;

namespace EllaRa.App.ViewModels;

/// <summary>点开附件：图片进看图窗，视频能在线放就在线放、否则下好再放，其他文件交到保存文件夹后用系统默认程序打开。</summary>
public sealed partial class AttachmentItem
{
    private async Task FetchAndOpenAsync(Dispatcher? dispatcher)
    {
        // A stub has nothing to open.
        if (_item.IsStub) return;
        dispatcher ??= Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // Streaming is tried only for a video with no existing local file and an available play
        // session. If streaming does not succeed, control falls through to downloading.
        if (IsVideo && !HasLocalFile() && AttachmentFetcher.PlaySessionFor(_item) is { } play
            && await TryStreamAsync(play, dispatcher).ConfigureAwait(false))
        {
            return;
        }

        // A null path means fetching failed, and nothing is opened.
        if (await EnsureLocalAsync().ConfigureAwait(false) is not { } path) return;

        if (IsImage)
        {
            await dispatcher.InvokeAsync(() => OpenViewer(path));
            return;
        }

        if (IsVideo)
        {
            await dispatcher.InvokeAsync(() =>
            {
                OpenToolTips.Close();
                var player = new VideoPlayerWindow(path, Name);
                if (Application.Current?.MainWindow is { IsVisible: true } owner) player.Owner = owner;
                player.Show();
                player.Activate();
            });
            return;
        }

        // 普通文件：先交到保存文件夹（缓存里的文件名是服务端 id，不是给人看的），再用默认程序打开。
        var handed = await Task.Run(() => DownloadsFolder.Handoff(path, Name)).ConfigureAwait(false);
        await dispatcher.InvokeAsync(() => OpenWithShell(handed));
    }

    private bool HasLocalFile() => LocalPath is { Length: > 0 } local && File.Exists(local);

    /// <summary>看图窗：同一条消息里的图片都放进去，从点的这张开始。</summary>
    private void OpenViewer(string path)
    {
        // Sibling images exclude stubs. If this item is not among them, for example when no
        // sibling provider is set, the viewer shows only this image.
        var images = (Siblings?.Invoke() ?? []).Where(item => item.IsImage && !item._item.IsStub).ToList();
        var index = images.IndexOf(this);
        if (index < 0)
        {
            images = [this];
            index = 0;
        }
        OpenToolTips.Close();
        // Each viewer entry resolves its file lazily and yields an empty string when resolving
        // returns null. The clicked image also passes in its already-fetched path.
        var viewer = new ImageViewerWindow(
            [.. images.Select(item => new ViewerImage(item.Name, async () => await item.ResolveQuietlyAsync().ConfigureAwait(true) ?? string.Empty))],
            index, path);
        if (Application.Current?.MainWindow is { IsVisible: true } owner) viewer.Owner = owner;
        viewer.Show();
        viewer.Activate();
    }

    private void OpenWithShell(string path)
    {
        try
        {
            // The using disposes only the Process object; the launched program keeps running.
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            DiagnosticLog.Write("attach", $"打不开 {Name}：{error.Message}");
            MessageDialog.Notify(Application.Current?.MainWindow, "无法打开",
                $"「{Name}」没有能打开它的程序。文件已经在这里：{path}");
        }
    }
}
