/*
 * Synthesizes the Win+H shortcut as four key events on whatever has focus, which toggles system
 * dictation.
 */
using System.Runtime.InteropServices;

namespace EllaRa.App.Services;

// 顶栏的"语音输入"按钮：把听写引擎叫起来。Windows 听写（Win+H）是系统级输入，
// 谁都没有 API 能在输入框里启停它，只能模拟同一个组合键——没有这一层，按钮就是装饰。
static class VoiceTyping
{
    const byte LeftWindows = 0x5B, H = 0x48;
    const uint KeyUp = 0x0002;

    // SendInput 要声明完整的 INPUT 联合体，不然发出去的结构体尺寸就是错的。
    [DllImport("user32.dll")]
    static extern void keybd_event(byte vk, byte scan, uint flags, nuint extraInfo);

    // 没有提前读注册表判断是否启用：听写未启用时这个组合键什么都不做。
    public static void Start()
    {
        // Keys are released in reverse order, so H is seen while Windows is held.
        keybd_event(LeftWindows, 0, 0, 0);
        keybd_event(H, 0, 0, 0);
        keybd_event(H, 0, KeyUp, 0);
        keybd_event(LeftWindows, 0, KeyUp, 0);
    }
}
