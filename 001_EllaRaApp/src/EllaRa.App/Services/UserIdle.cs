/*
 * Measures how long this session has had no keyboard or mouse input, using GetLastInputInfo. Off
 * Windows, or when the call fails, it returns zero, so the user counts as present.
 */
using System.Runtime.InteropServices;

namespace EllaRa.App.Services;

/// <summary>
/// 用户离开了多久：距离这个会话里最后一次键盘或鼠标输入的时间（GetLastInputInfo）。
/// 空闲安装更新、远程操作的提醒方式都按它判断人在不在电脑前。读不到时当作人就在（返回 0）。
/// </summary>
public static class UserIdle
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    public static TimeSpan SinceLastInput()
    {
        if (!OperatingSystem.IsWindows()) return TimeSpan.Zero;
        // GetLastInputInfo needs cbSize set to the struct's size before the call.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // 两个都是开机以来的毫秒数（32 位，约 49.7 天回绕一次），按无符号相减回绕也对。
        var elapsed = unchecked((uint)Environment.TickCount64 - info.dwTime);
        return TimeSpan.FromMilliseconds(elapsed);
    }
}
