namespace EllaRa.Core.Protocol;

/// <summary>
/// 一个会话的跨设备阅读态：读到哪一刻、读到哪条消息、是否被手动标成未读，
/// 以及服务端最后一次改写它的时间（用来挡掉乱序到达的旧快照）。
/// </summary>
public sealed record ConversationRead(
    string ConversationKey,
    long ReadMs,
    string? MessageId = null,
    bool MarkedUnread = false,
    long UpdatedMs = 0);
