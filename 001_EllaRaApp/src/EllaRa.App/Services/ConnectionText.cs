/*
 * Maps a connection phase to fixed Chinese status text, optionally followed by a detail string;
 * unknown phases read as not connected.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.App.Services;

/// <summary>
/// 托盘提示和设置「本机状态」那行用的连接说法。连上了统一以「已连接」开头（设置页按这个前缀认）。
/// 不写地址和端口：那是连接细节，放进界面只会吓人。
/// </summary>
public static class ConnectionText
{
    public static string Of(ConnectionPhase phase, string? detail)
    {
        var text = phase switch
        {
            ConnectionPhase.Idle => "未连接",
            ConnectionPhase.Connecting => "正在连接…",
            ConnectionPhase.Ready => "已连接",
            ConnectionPhase.Reconnecting => "连接断开，正在重连…",
            ConnectionPhase.Asleep => "已暂停，回到窗口时自动连上",
            ConnectionPhase.NeedsUpdate => "需要更新到新版本才能连接",
            _ => "未连接",
        };
        // Whitespace-only or null detail yields the phase text alone, so the text still begins
        // with the phase wording either way.
        return string.IsNullOrWhiteSpace(detail) ? text : text + " · " + detail.Trim();
    }
}
