/*
 * Decides three things about the main bot: whether to show the intro, whether to record it as
 * seen, and which conversation to open at startup. The inputs are the server's support flag, the
 * settings and the known primary key. Conversation keys are matched case-insensitively for agents
 * but exactly for group keys.
 */
using EllaRa.Core.Chat;

namespace EllaRa.Core.App;

/// <summary>主 Bot（主助手）相关的几条判断：要不要宣讲、要不要回写「已宣讲」、启动时先打开哪个会话。</summary>
public static class MainBotPolicy
{
    /// <summary>会话键是不是群聊（群聊键带 group: 前缀，不会和 Agent id 撞上）。</summary>
    public static bool IsGroupKey(string? key) => key is not null && GroupChat.IsRowId(key);

    /// <summary>
    /// 宣讲弹窗只在这些都成立时出现：服务器支持主 Bot；设置已经到了且还没宣讲过；
    /// 已经确知没有主 Bot（<paramref name="primaryKey"/> 为空串；null 表示还不知道，先不弹）；本次运行还没弹过。
    /// </summary>
    public static bool ShouldShowIntro(bool supported, MainBotSettings? settings, string? primaryKey, bool shownThisRun) =>
        supported
        && !shownThisRun
        && settings is { IntroSeen: false }
        && primaryKey is { Length: 0 };

    /// <summary>已经有主 Bot、设置里却还没记「已宣讲」：补发一次，免得换台设备又弹。</summary>
    public static bool ShouldMarkIntroSeen(bool supported, MainBotSettings? settings, string? primaryKey) =>
        supported
        && settings is { IntroSeen: false }
        && !string.IsNullOrEmpty(primaryKey);

    /// <summary>
    /// 启动时先开哪个会话：上次打开的还在列表里就开它；否则退回主 Bot；都不在就返回 null（留空等后续列表）。
    /// 返回的是列表里的那个键（Agent id 大小写以列表为准）。
    /// </summary>
    public static string? StartupConversation(string? last, string? primaryKey, IReadOnlyList<string> keys)
    {
        // The last-opened key wins over the main bot, and the list's spelling is returned. For
        // example, last "Bot1" with keys ["bot1", "group:x"] returns "bot1".
        if (!string.IsNullOrEmpty(last) && Find(keys, last) is { } remembered) return remembered;
        // Reached when there is no remembered key or it is no longer in the list. A null or empty
        // primaryKey skips straight to null.
        if (!string.IsNullOrEmpty(primaryKey) && Find(keys, primaryKey) is { } primary) return primary;
        return null;
    }

    // 群聊键按原样比，Agent id 不分大小写。
    private static string? Find(IReadOnlyList<string> keys, string key) =>
        keys.FirstOrDefault(candidate => IsGroupKey(key)
            ? string.Equals(candidate, key, StringComparison.Ordinal)
            : string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase));
}
