namespace EllaRa.Core.Chat;

/// <summary>
/// 草稿 / 气泡文字里一段已成形的 @ 提及：从 `@` 起 <see cref="Length"/> 个字符，
/// 指向哪类对象（助手、同事、例行任务、插件）的哪一个。
/// </summary>
public sealed record MentionSpan(int Start, int Length, MentionKind Kind, string Key, string Label, string? Icon = null)
{
    /// <summary>与 <see cref="MentionChoice.RecentKey"/> 同一口径。</summary>
    public string RecentKey => $"{Kind}:{Key}";
}
