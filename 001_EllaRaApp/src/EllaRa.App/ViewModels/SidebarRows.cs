/*
 * Small display records and helpers for the sidebar and chat area: search-hit and hidden-bot rows
 * that derive their snippet and avatar monogram, group-name validation, the main tab list, and the
 * read marker whose timestamp is turned into Unix milliseconds.
 */
using System.Collections;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 一条消息搜索命中的展示行：侧栏消息命中和会话内搜索面板共用。
/// <paramref name="FaceKey"/> 是认头像用的键（助手 id 或群成员的字形），
/// 群聊命中另带成员头像串 <paramref name="Faces"/>。
/// </summary>
public sealed record SearchHitRow(
    ChatSearchHit Hit,
    string Title,
    string FaceKey,
    string Subtitle,
    Uri? AvatarUrl,
    IEnumerable? Faces = null)
{
    public string Snippet => Hit.Prefix + Hit.Match + Hit.Suffix;
    public bool HasFaces => Faces is not null;
    public bool HasAvatar => AvatarUrl is not null;
    /// <summary>
    /// The monogram prefers the subtitle and falls back to the title when the subtitle is empty.
    /// </summary>
    public string Initial => UserAvatar.Monogram(Subtitle.Length > 0 ? Subtitle : Title);
}

/// <summary>「已隐藏 N」展开后的一行：被隐藏的助手。超出折叠线的行只在展开时出现。</summary>
public sealed record HiddenBotRow(string AgentId, string DisplayName, Uri? AvatarUrl, bool BeyondFold = false)
{
    /// <summary>不展开时最多露出几行。</summary>
    public const int MaxVisibleRows = 3;

    public string Initial => UserAvatar.Monogram(DisplayName);
}

/// <summary>「移到分组」菜单里的一个目标分组。</summary>
public sealed record SidebarGroupChoice(string Id, string Name);

/// <summary>新建 / 重命名侧栏分组时的名字检查。</summary>
public static class SidebarGroupName
{
    /// <summary>分组名最多这么多个字。</summary>
    public const int MaxLength = 24;

    /// <summary>去掉首尾空白后非空、不超长，且不含控制字符、孤立代理项或未分配字符。</summary>
    public static bool IsClean(string? name)
    {
        // Null and whitespace-only names both trim to empty and are rejected.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return false;
        // Length counts text elements, not UTF-16 chars, so an emoji stored as a surrogate pair
        // uses one of the 24 places.
        if (new System.Globalization.StringInfo(trimmed).LengthInTextElements > MaxLength) return false;
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // A high surrogate must be followed by a low one. The pair is accepted as a whole and
            // skipped without a category check.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= trimmed.Length || !char.IsLowSurrogate(trimmed[i + 1])) return false;
                i++;
                continue;
            }
            // A low surrogate reached here has no high surrogate before it, so it stands alone.
            if (char.IsLowSurrogate(c)) return false;
            var category = char.GetUnicodeCategory(c);
            if (category is System.Globalization.UnicodeCategory.Control
                or System.Globalization.UnicodeCategory.OtherNotAssigned
                or System.Globalization.UnicodeCategory.PrivateUse
                or System.Globalization.UnicodeCategory.Format
                or System.Globalization.UnicodeCategory.LineSeparator
                or System.Globalization.UnicodeCategory.ParagraphSeparator) return false;
            if (c == '\uFFFD') return false;
        }
        return true;
    }
}

/// <summary>主界面的几个页签。</summary>
public enum MainTab
{
    Conversation,
    Bootstrap,
    Exchange,
    Settings,
    Group,
}

/// <summary>
/// 哪条消息该记成已读：会话键，以及此刻屏上最新的那条可读消息。
/// </summary>
public sealed record ReadTarget(string ConversationKey, ChatMessage Latest)
{
    public long ReadMs => Latest.Timestamp.ToUnixTimeMilliseconds();
}
