/*
 * Decides whether the read cursor has passed a given moment, so that a needs-you reminder can be
 * judged seen or unseen.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 「需要你」这类提醒的已读判定：用户是否已经读到了某一刻之后。
/// </summary>
public static class ConversationReadPolicy
{
    /// <summary>
    /// 阅读游标是否已越过 <paramref name="since"/>。被手动标成未读的一律算没看过；
    /// 游标时间不够时，再看它指向的那条消息（在 <paramref name="projection"/> 里能认出的话）是否在那一刻之后。
    /// 没有起始时刻时，有阅读记录就算看过。
    /// </summary>
    public static bool SeenSince(DateTimeOffset? since, ConversationRead? read, IReadOnlyList<ChatMessage> projection)
    {
        if (read is null || read.MarkedUnread) return false;
        if (since is not { } moment) return true;
        var sinceMs = moment.ToUnixTimeMilliseconds();
        // Example: with since at 1,000 ms and ReadMs at 1,200, the moment counts as seen at once.
        // A ReadMs of 800 falls through to the message check.
        if (read.ReadMs >= sinceMs) return true;
        if (read.MessageId is not { Length: > 0 } messageId) return false;
        // The cursor's message id is matched against both Id and ServerId. A message not found in
        // the projection counts as unseen.
        var message = projection.FirstOrDefault(m => string.Equals(m.Id, messageId, StringComparison.Ordinal)
            || string.Equals(m.ServerId, messageId, StringComparison.Ordinal));
        return message is not null && message.Timestamp >= moment;
    }
}
