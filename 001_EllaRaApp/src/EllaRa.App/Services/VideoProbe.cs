/*
 * Probes a video file for a preview frame and its duration. ProbeAsync first moves itself onto the
 * WPF dispatcher thread, then runs PlayerProbeAsync: a muted MediaPlayer is opened with a timeout,
 * and its frame is captured through Snapshot up to six times until IsBlank rejects none. Whatever
 * the player leaves missing is filled independently, the frame from ShellThumbnail and the
 * duration from ShellDuration. LastFailure is shared static state that each failing stage
 * overwrites; nothing in the class clears it after a later success.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EllaRa.App.Services;

// 视频首帧和时长的探测：先用 WPF 播放器截帧，截不到画面或时长时，
// 再退回 Shell 的缩略图和 Shell 属性里的时长。
static class VideoProbe
{
    /// <summary>
    /// Frame and Duration may each be null on their own; (null, null) means nothing could be found.
    /// </summary>
    public sealed record Result(ImageSource? Frame, TimeSpan? Duration);

    /// <summary>
    /// Bounds the wait for MediaOpened or MediaFailed; once it passes, the player stage gives up
    /// and the Shell fallbacks run.
    /// </summary>
    static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Creates a shell item for a full path and asks directly for the image-factory interface; a
    /// nonzero HRESULT means failure.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(
        string path, nint bindContext, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? item);

    /// <summary>
    /// Frees the GDI bitmap handle that GetImage hands to the caller.
    /// </summary>
    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(nint handle);

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so callers test for nonzero.
        /// </summary>
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out nint bitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeSize { public int Width; public int Height; }

    // 记住最近一次失败的原因，只写诊断日志等于没有（AI-LOG-99）。
    public static string? LastFailure { get; private set; }

    /// <summary>
    /// width is the target pixel width; frames are scaled down to it but never up.
    /// </summary>
    public static async Task<Result> ProbeAsync(string path, int width)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return new Result(null, null);

        // 依赖全是 WPF 的——播放器、RenderTargetBitmap 都是 DispatcherObject。
        // 不在界面线程上就转到 Dispatcher 上再跑。
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return new Result(null, null);
        // The re-entered call passes this check on the dispatcher; Unwrap flattens the
        // Task<Task<Result>> that InvokeAsync produces.
        if (!dispatcher.CheckAccess() || SynchronizationContext.Current is not DispatcherSynchronizationContext)
            return await dispatcher.InvokeAsync(() => ProbeAsync(path, width)).Task.Unwrap();

        Result result;
        try { result = await PlayerProbeAsync(path, width); }
        catch (Exception ex)
        {
            LastFailure = $"player: {ex.GetType().Name}: {ex.Message}";
            DiagnosticLog.Write("video", $"首帧探测失败（播放器）：{LastFailure}");
            result = new Result(null, null);
        }
        // A partial player result keeps what it found. Example: a frame was captured but
        // NaturalDuration had no TimeSpan, so the frame is kept and only ShellDuration runs.
        if (result.Frame != null && result.Duration.HasValue) return result;

        var frame = result.Frame ?? ShellThumbnail(path, width);
        return new Result(frame, result.Duration ?? ShellDuration(path));
    }

    static async Task<Result> PlayerProbeAsync(string path, int width)
    {
        // Zero volume keeps opening silent; ScrubbingEnabled lets a paused player render the frame
        // at the position it is set to.
        var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true, Volume = 0 };
        try
        {
            // RunContinuationsAsynchronously stops the awaiting code from running inside the media
            // event handler; TrySetResult tolerates both events firing.
            var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            player.MediaOpened += (_, _) => opened.TrySetResult(true);
            player.MediaFailed += (_, _) => opened.TrySetResult(false);
            player.Open(new Uri(Path.GetFullPath(path)));

            // If the delay wins, the result is a timeout; if the open completes with false, the
            // media failed. Both return an empty result, so the Shell fallbacks decide.
            if (await Task.WhenAny(opened.Task, Task.Delay(OpenTimeout)) != opened.Task || !opened.Task.Result)
            {
                LastFailure = opened.Task.IsCompleted ? "player: media failed" : "player: open timeout";
                return new Result(null, null);
            }
            // Media with no known length give no TimeSpan, which leaves duration null for
            // ShellDuration.
            TimeSpan? duration = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : null;

            // Pausing and then seeking to zero makes the capture show the first frame.
            player.Pause();
            player.Position = TimeSpan.Zero;

            // MediaOpened 发生在解出任何一帧之前，那时画下去的是黑的：隔一会儿再截，
            // 截到的还是黑帧就再等，实在等不到才拿黑帧凑数。
            BitmapSource? frame = null, dark = null;
            // There are at most six attempts, with delays of 150 + 5×250 = 1400 ms in all; the
            // loop stops as soon as one capture is not blank.
            for (int attempt = 0; attempt < 6 && frame == null; attempt++)
            {
                await Task.Delay(attempt == 0 ? 150 : 250);
                var snap = Snapshot(player, width);
                // Snapshot returns null while the video size is still unknown, and that still uses
                // up an attempt.
                if (snap == null) continue;
                if (IsBlank(snap))
                {
                    dark = snap;
                }
                else
                {
                    frame = snap;
                }
            }
            // A dark capture is used only when no brighter one arrived; it may still be null if
            // every attempt failed.
            frame ??= dark;
            // Freezing keeps the bitmap usable after the player is closed and from other threads.
            frame?.Freeze();
            return new Result(frame, duration);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UriFormatException
            or NotSupportedException or COMException)
        { return new Result(null, null); }
        finally { player.Close(); }
    }

    static BitmapSource? Snapshot(MediaPlayer player, int width)
    {
        var vw = player.NaturalVideoWidth;
        var vh = player.NaturalVideoHeight;
        if (vw <= 0 || vh <= 0) return null;
        // Example: a 1920-wide video with width 480 gives scale 0.25, so 480×270 for 1080 high; a
        // 320-wide video keeps scale 1.
        var scale = Math.Min(1.0, width / (double)vw);
        var w = Math.Max(1, (int)Math.Round(vw * scale));
        var h = Math.Max(1, (int)Math.Round(vh * scale));
        var visual = new DrawingVisual();
        // DrawVideo paints the player's current frame; rendering at 96 DPI keeps the bitmap's
        // pixel size equal to w×h.
        using (var dc = visual.RenderOpen()) dc.DrawVideo(player, new Rect(0, 0, w, h));
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    // 每边抽 8 个点左右就够：这不是内容判断，是"还在不在黑帧期"。
    // 抽样时跳过透明像素。
    static bool IsBlank(BitmapSource bitmap)
    {
        // This assumes the 4-bytes-per-pixel layout that Snapshot produces, so a row has no
        // padding.
        var stride = bitmap.PixelWidth * 4;
        var px = new byte[stride * bitmap.PixelHeight];
        bitmap.CopyPixels(px, stride, 0);
        // Example: 480×270 gives a step of 60 across and 33 down, about 8×9 sample points; images
        // under 8 pixels step by 1.
        int sx = Math.Max(1, bitmap.PixelWidth / 8), sy = Math.Max(1, bitmap.PixelHeight / 8);
        for (int y = 0; y < bitmap.PixelHeight; y += sy)
            for (int x = 0; x < bitmap.PixelWidth; x += sx)
            {
                int i = y * stride + x * 4;
                // The bytes are B, G, R, A. One visible pixel with any channel above 12 ends the
                // scan as not blank.
                if (px[i + 3] > 0 && (px[i] > 12 || px[i + 1] > 12 || px[i + 2] > 12)) return false;
            }
        return true;
    }

    // 播放器截不到画面时，退回 Shell 给的缩略图（只要缩略图，允许比要求的大）。
    static BitmapSource? ShellThumbnail(string path, int width)
    {
        try
        {
            // The IID comes from the Guid attribute on the interface declaration.
            var iid = typeof(IShellItemImageFactory).GUID;
            if (SHCreateItemFromParsingName(Path.GetFullPath(path), nint.Zero, ref iid, out var item) != 0 || item == null)
                return null;
            // ReleaseComObject in finally drops the item on every path, including the early
            // return.
            try
            {
                // The size is requested as a width×width square; the flags value is passed through
                // unchanged.
                if (item.GetImage(new NativeSize { Width = width, Height = width }, 0x9, out var hBitmap) != 0
                    || hBitmap == nint.Zero)
                    return null;
                try
                {
                    // The HBITMAP is copied into a frozen WPF bitmap, and the native handle is
                    // deleted in finally either way.
                    var bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap, nint.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bitmap.Freeze();
                    return bitmap;
                }
                finally { DeleteObject(hBitmap); }
            }
            finally { Marshal.ReleaseComObject(item); }
        }
        catch (Exception ex)
        {
            LastFailure = $"shell thumbnail: {ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    // 播放器给不出时长时，走 Shell.Application 的命名空间
    // （Folder.ParseName + ExtendedProperty）：跟 Explorer 详细信息里看到的是同一个值。
    static TimeSpan? ShellDuration(string path)
    {
        try
        {
            // Late-bound COM through the ProgID; null when it is not registered.
            var type = Type.GetTypeFromProgID("Shell.Application");
            if (type == null) return null;
            dynamic shell = Activator.CreateInstance(type)!;
            dynamic? folder = shell.NameSpace(Path.GetDirectoryName(Path.GetFullPath(path)));
            dynamic? item = folder?.ParseName(Path.GetFileName(path));
            object? raw = item?.ExtendedProperty("System.Media.Duration");
            // The value is read as 100-nanosecond ticks, so 50,000,000 becomes 5 seconds.
            return raw is null ? null : TimeSpan.FromTicks(Convert.ToInt64(raw, CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            LastFailure = $"shell duration: {ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }
}
