/*
 * Defines the row variants the chat list renders. Each carries a RowId that the view uses to match
 * rows across rebuilds. Message, credential and template-share rows also wrap the ChatMessage they
 * display.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 会话列表里的一行（渲染用的联合类型）：时间分隔、未读分隔、等待中的占位、
/// 普通消息，以及凭据卡片和 Bot 模板分享卡片。<see cref="Id"/> 在重建之间保持稳定，
/// 界面按它对齐已有的行。
/// </summary>
public abstract record ChatRow(string RowId)
{
    /// <summary>
    /// Exposes the positional RowId so every variant shares one lookup key.
    /// </summary>
    public string Id => RowId;

    /// <summary>时间分隔条。</summary>
    public sealed record Day(string Text, string RowId) : ChatRow(RowId);

    /// <summary>「以下为新消息」分隔条。</summary>
    public sealed record Unread(string Text, string RowId) : ChatRow(RowId);

    /// <summary>还没有消息的等待行（如「正在开始新对话…」）。</summary>
    public sealed record Pending(string Text, string RowId) : ChatRow(RowId);

    /// <summary>一条消息；<see cref="ContinuesSender"/> 表示紧接着同一发送者的上一条，不再重复署名。</summary>
    public sealed record Message(ChatMessage Value, string RowId) : ChatRow(RowId)
    {
        /// <summary>
        /// Set by ChatTranscript.Rows. It defaults to false, which means the sender name is shown.
        /// </summary>
        public bool ContinuesSender { get; init; }
    }

    /// <summary>凭据填写卡片（消息样式为 Credential）。</summary>
    public sealed record Credential(ChatMessage Value, string RowId) : ChatRow(RowId);

    /// <summary>Bot 模板分享卡片（消息样式为 BotTemplateShare）。</summary>
    public sealed record BotTemplateShare(ChatMessage Value, string RowId) : ChatRow(RowId);
}
