/*
 * Parsed Markdown records: mention id-name pairs and styled spans with optional link and mention
 * ids.
 */
namespace EllaRa.Core.Chat;

/// <summary>一段文本解析 —— 跨平台 Markdown 语义的共享基线(MOBILE_SEND_PARITY §3)。</summary>
public sealed record MentionName(string Id, string Name);

public sealed record MarkdownSpan(
    string Text,
    MarkdownStyle Style = MarkdownStyle.None,
    string? Href = null,
    string? MentionId = null);
