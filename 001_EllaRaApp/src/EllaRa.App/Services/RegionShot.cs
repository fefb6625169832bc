/*
 * Captures the whole virtual desktop as a frozen WPF image and passes it, with a list of clickable
 * rectangles, to a modal region picker, returning the picker's result path or null. Capture runs
 * the sequence: it closes floating tooltips and menus, optionally cloaks or hides the owner
 * window, waits for the compositor, grabs the screen, lists visible windows and monitors, then
 * shows the picker. A finally block undoes exactly the hiding method that was used. Every
 * rectangle handed to the picker is shifted so the screenshot's top-left is the origin. A separate
 * probe reports whether Ctrl+Shift+C is already registered by another process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EllaRa.App.Views;
using EllaRa.Core.Media;

namespace EllaRa.App.Services;

/// <summary>
/// 截屏：把窗口先藏起来再截整块屏幕，交给框选窗口，把结果路径给调用方。
/// </summary>
internal static class RegionShot
{
    private const int DwmwaExtendedFrameBounds = 9;
    /// <summary>
    /// Read-only query of whether a window is cloaked, used to skip windows; DwmwaCloak is the
    /// settable attribute used to cloak our own window.
    /// </summary>
    private const int DwmwaCloaked = 14;
    // 关掉窗口的过渡动画。
    private const int DwmwaTransitionsForceDisabled = 3;
    // Win8+：写 TRUE 把窗口壳从 DWM 里"藏走"——壳在但图不合成，桌面透出来。比 Hide() 快。
    private const int DwmwaCloak = 13;
    /// <summary>
    /// Passed to ShowWindow to hide popup windows natively, without going through WPF.
    /// </summary>
    private const int SwHide = 0;
    /// <summary>ctrl + shift，且不要自动连击——按一下只触发一次，按住不放不会一直触发。</summary>
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;
    /// <summary>探测用的快捷键 id。</summary>
    private const int ProbeHotKeyId = 0x5EA1;

    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
    /// <summary>
    /// Two overloads of one export, so the out value can be a rectangle or an int; the size
    /// argument must match the type passed.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeRect value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>等合成器真的把桌面画上一帧。没它光靠 sleep 不一定赶得上消隐，截到的还是残影。</summary>
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    /// <summary>
    /// Returning true keeps enumeration going; every branch in VisibleWindows returns true, so all
    /// top-level windows are visited.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// Must match the Win32 RECT layout of four ints in this order; width is Right minus Left.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// 用户框选时：先截整块屏幕，再弹覆盖窗。返回结果路径；取消返回 null。
    /// 框选不能在截图前就动手——窗口一藏，用户连选什么都没得选。
    /// <paramref name="hideOwner"/> 表示截图时主窗口要不要让开——调用方决定，这里只管藏起和还原。
    /// </summary>
    public static string? Capture(Window? owner, bool hideOwner)
    {
        // hidden and cloaked record which mechanism was used, so finally undoes only that one;
        // both false leaves the owner untouched.
        var hidden = false;
        var cloaked = false;
        // A null owner gives a zero handle, which the DWM helpers treat as a no-op.
        var handle = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
        try
        {
            CloseToolTips();
            // Only a visible owner is hidden; otherwise finally would show a window that was
            // hidden before the capture.
            if (hideOwner && owner != null && owner.IsVisible)
            {
                // 先关动画再隐藏，免得截到淡出中的窗口
                SetTransitionsDisabled(handle, true);
                cloaked = SetCloaked(handle, true);
                if (!cloaked)
                {
                    // Cloak 不支持（Win7/老系统）退回老办法。
                    owner.Hide();
                    hidden = true;
                }
            }

            // Runs even when the owner was not hidden, so tooltips closed above also get a frame
            // to disappear.
            WaitForCompositor();

            var shot = GrabScreen();
            // Needs the shot's origin to translate screen coordinates into image coordinates.
            var regions = VisibleWindows(shot);
            var win = new RegionPickWindow(shot.Image, shot.X, shot.Y, shot.Width, shot.Height, regions);
            // ShowDialog blocks, so the owner stays hidden while the user picks; any result other
            // than true, such as cancel, yields null.
            return win.ShowDialog() == true ? win.ResultPath : null;
        }
        finally
        {
            if (cloaked && owner != null)
            {
                // Transitions are re-enabled only after uncloaking, so the reappearance is not
                // animated.
                SetCloaked(handle, false);
                owner.Activate();
                SetTransitionsDisabled(handle, false);
            }
            else if (hidden && owner != null)
            {
                owner.Show();
                owner.Activate();
                SetTransitionsDisabled(handle, false);
            }
        }
    }

    /// <summary>
    /// 截屏前把悬浮的 ToolTip 关掉、弹出菜单收起，免得它们盖在要截的东西上。
    ///
    /// ToolTip 是 PopupRoot（裸窗口），自己那棵树上摸不到，得扫所有展示源挨个找。
    /// </summary>
    private static void CloseToolTips()
    {
        // Used only to decide whether to log.
        var closed = false;
        // 已 Dispose 的 HwndSource 取 Handle/RootVisual 会抛 ObjectDisposedException，先跳过
        foreach (var source in PresentationSource.CurrentSources.OfType<HwndSource>().ToList())
        {
            if (source.IsDisposed) continue;
            // A source is skipped unless its root is a FrameworkElement whose type is named
            // PopupRoot and its window is visible.
            if (source.RootVisual is not FrameworkElement root
                || root.GetType().Name != "PopupRoot"        // 内部类，只比类名
                || !IsWindowVisible(source.Handle))
            {
                continue;
            }

            // 先关动画再收窗口
            SetTransitionsDisabled(source.Handle, true);

            // 先把浮层内容的 IsOpen 置 false，让 WPF 记住已关闭，再把窗口直接藏掉。
            var content = FindPopupContent(root, 0);
            // If neither type is found, only the native window is hidden below.
            if (content is ToolTip tip) tip.IsOpen = false;
            else if (content is ContextMenu menu) menu.IsOpen = false;
            ShowWindow(source.Handle, SwHide);
            closed = true;
        }

        if (closed)
        {
            DiagnosticLog.Write("shot", "截前收起了提示/菜单");
        }
    }

    /// <summary>在浮层窗口（PopupRoot）里找实际内容——ToolTip 或 ContextMenu。</summary>
    private static DependencyObject? FindPopupContent(DependencyObject node, int depth)
    {
        // Depth-first search that returns the first ToolTip or ContextMenu in child order; a match
        // at depth 13 is still returned, but its children are not searched.
        if (node is ToolTip or ContextMenu) return node;
        if (node is not Visual || depth > 12) return null;   // 浮层内容很浅，别扫穿

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            var found = FindPopupContent(VisualTreeHelper.GetChild(node, i), depth + 1);
            if (found != null) return found;
        }

        return null;
    }

    /// <summary>
    /// 开关窗口的 DWM 过渡动画——截屏时关掉，免得淡入淡出被截进去。
    /// </summary>
    private static void SetTransitionsDisabled(IntPtr hwnd, bool disabled)
    {
        if (hwnd == IntPtr.Zero) return;
        try
        {
            var value = disabled ? 1 : 0;
            // The HRESULT is ignored; on failure animations simply stay as they were.
            DwmSetWindowAttribute(hwnd, DwmwaTransitionsForceDisabled, ref value, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // dwmapi 不在——没有过渡动画可关
        }
    }

    /// <summary>
    /// 把窗口壳从 DWM 里"藏走"——壳在但图不合成，桌面透出来。失败返回 false，
    /// 调用方退回 Hide()。
    /// </summary>
    private static bool SetCloaked(IntPtr hwnd, bool cloak)
    {
        if (hwnd == IntPtr.Zero) return false;
        try
        {
            var value = cloak ? 1 : 0;
            // True only for S_OK; any other HRESULT makes Capture fall back to Hide.
            return DwmSetWindowAttribute(hwnd, DwmwaCloak, ref value, sizeof(int)) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// 消隐（Cloak/Hide）执行后等一下，免得截到半透明残影。
    /// DwmFlush 等合成器真的画上一帧，之后再 sleep 一小会儿兜底。
    /// </summary>
    private static void WaitForCompositor()
    {
        try
        {
            // Each call blocks until the next composition pass, so two calls wait across two
            // passes.
            DwmFlush();
            DwmFlush();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // dwmapi 不在——没有合成器，sleep 顶上
        }
        // The 40 ms sleep runs in every case, including when dwmapi is unavailable.
        Thread.Sleep(40);
    }

    /// <summary>
    /// 截下来的屏幕 + 它在原生坐标里的位置。
    /// </summary>
    internal readonly record struct Grabbed(BitmapSource Image, int X, int Y, int Width, int Height);

    private static Grabbed GrabScreen()
    {
        // The virtual screen spans all monitors and can have a negative origin, for example X =
        // -1920 when a monitor sits left of the primary.
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        try
        {
            // 截整块虚拟桌面——副屏上的东西也截得到。
            if (bounds.Width >= 8 && bounds.Height >= 8)
            {
                return Grab(bounds);
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            // 整块虚拟桌面截不下来时，掉回光标所在的那块屏。
            DiagnosticLog.Write("shot", $"整屏截不下来，改截光标所在的那块：{ex.Message}");
        }

        // Outside the try, so a failure here propagates out of Capture after its finally restores
        // the owner.
        return Grab(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds);
    }

    private static Grabbed Grab(Rectangle bounds)
    {
        // Same 8-pixel minimum; GrabScreen catches this exception on the virtual-screen attempt.
        if (bounds.Width < 8 || bounds.Height < 8)
        {
            throw new InvalidOperationException("没能截下屏幕");
        }

        // bmp is disposed when Grab returns; ToSource has already copied its pixels into a managed
        // buffer, so the returned image does not depend on it.
        using var bmp = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            // Copies the screen area starting at bounds.X, bounds.Y into the bitmap at 0, 0, so
            // image pixel (0,0) is screen point (X,Y).
            g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
        }
        return new Grabbed(ToSource(bmp), bounds.X, bounds.Y, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// 把 GDI+ 位图变成 WPF 图源。走 Bgra32 原始像素、不经 PNG。步长是正的（自顶向下），直接喂进去。
    /// </summary>
    private static BitmapSource ToSource(Bitmap bitmap)
    {
        // 32bppArgb is stored in memory as B, G, R, A, which matches WPF's Bgra32 without
        // conversion.
        var data = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // A negative stride means bottom-up rows; such images are rejected rather than
            // flipped.
            if (data.Stride < 0)
            {
                throw new InvalidOperationException("这张屏幕图的行序是倒的，裁不了");
            }

            // For example, 1920 pixels at 4 bytes give a stride of 7680, and 1080 rows make
            // 8,294,400 bytes.
            var buffer = new byte[data.Stride * bitmap.Height];
            Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
            var source = BitmapSource.Create(
                bitmap.Width, bitmap.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null,
                buffer, data.Stride);
            // Freezing makes the image immutable so it can be shared across threads.
            source.Freeze();
            return source;
        }
        finally
        {
            // Runs even when the negative-stride check throws.
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// 从截图里按区域裁出一块，复制成独立的冻结位图。
    /// </summary>
    internal static BitmapSource Crop(BitmapSource shot, PixelRect rect)
    {
        // rect is in image pixel coordinates and must lie inside shot.
        var cropped = new CroppedBitmap(shot, new Int32Rect(rect.X, rect.Y, rect.Width, rect.Height));
        var bitsPerPixel = cropped.Format.BitsPerPixel;
        // Rounds bits up to whole bytes: width 100 at 32 bpp gives (3200 + 7) / 8 = 400; width 5
        // at 24 bpp gives (120 + 7) / 8 = 15.
        var stride = (rect.Width * bitsPerPixel + 7) / 8;
        var buffer = new byte[stride * rect.Height];
        // Copying the pixels out detaches the result from the full screenshot that CroppedBitmap
        // refers to.
        cropped.CopyPixels(buffer, stride, 0);
        var source = BitmapSource.Create(
            rect.Width, rect.Height, 96, 96,
            cropped.Format, null,
            buffer, stride);
        source.Freeze();
        return source;
    }

    /// <summary>
    /// 屏幕上可见的窗口和各块显示器，作为可直接点选的区域。列不出来用户只能手动框。
    /// </summary>
    private static List<PixelRect> VisibleWindows(Grabbed shot)
    {
        // Windows are added first, then every monitor is appended.
        var found = new List<PixelRect>();
        try
        {
            EnumWindows((hwnd, _) =>
            {
                // Hidden and minimized windows are skipped.
                if (!IsWindowVisible(hwnd) || IsIconic(hwnd))
                {
                    return true;
                }

                // 被 DWM 藏走的窗口看不见，跳过
                if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                {
                    return true;
                }

                // 优先取真实边界，不用 GetWindowRect——那个带阴影边，选出来的区域会多一圈看不见的影子
                if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out NativeRect rect, Marshal.SizeOf<NativeRect>()) != 0
                    && !GetWindowRect(hwnd, out rect))
                {
                    return true;
                }

                var width = rect.Right - rect.Left;
                var height = rect.Bottom - rect.Top;
                // For example, a 30×500 window is dropped as too narrow to pick.
                if (width < 40 || height < 40)
                {
                    return true;
                }

                // A window at screen (100, 200) with the shot at (-1920, 0) becomes (2020, 200) in
                // the image.
                found.Add(new PixelRect(rect.Left - shot.X, rect.Top - shot.Y, width, height));
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // 列不出来——手动框仍然能用
            DiagnosticLog.Write("shot", $"列不出窗口，只能手动框：{ex.Message}");
        }

        // 每块显示器也算一个可选区域，坐标换算到截图原点。
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var monitor = screen.Bounds;
            found.Add(new PixelRect(monitor.X - shot.X, monitor.Y - shot.Y, monitor.Width, monitor.Height));
        }

        return found;
    }

    /// <summary>
    /// 探测快捷键是否已被别的程序占着。
    /// GetLastError 只在调用上一条就返回的 API 之后才有定论——再套一层方法就读成 0 了。
    /// </summary>
    public static bool IsShortcutTakenElsewhere()
    {
        try
        {
            // A zero handle binds the hotkey to the calling thread; a successful registration
            // means the key is free, so it is released at once.
            if (RegisterHotKey(IntPtr.Zero, ProbeHotKeyId, ModControl | ModShift | ModNoRepeat, (uint)System.Windows.Forms.Keys.C))
            {
                UnregisterHotKey(IntPtr.Zero, ProbeHotKeyId);
                return false;
            }
            // Any other failure code counts as not taken.
            return Marshal.GetLastWin32Error() == 1409;   // ERROR_HOTKEY_ALREADY_REGISTERED
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // If user32 cannot be loaded, the shortcut is reported as not taken.
            return false;
        }
    }
}
