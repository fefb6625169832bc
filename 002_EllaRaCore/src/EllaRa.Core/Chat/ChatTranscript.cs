/*
 * Turns a conversation's messages into display data. Chronological gives a stable time order, and
 * IsHiddenRow and IsPreviewable filter out noise. Rows walks the ordered messages, inserting time
 * separators and choosing card or message rows. Smaller helpers pick the sidebar preview, append
 * the pending new-conversation row and collect queued user message ids.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 一段会话记录的纯规则：排序、哪些行不显示、侧栏预览取哪一条，
/// 以及把消息排成界面要渲染的 <see cref="ChatRow"/>。
/// </summary>
public static class ChatTranscript
{
    /// <summary>
    /// 按时间排好的副本。同一时刻两边都带服务端序号时按序号，其余保持原有先后（稳定排序）。
    /// </summary>
    public static List<ChatMessage> Chronological(IReadOnlyList<ChatMessage> messages)
    {
        var indexed = new List<(ChatMessage Message, int Index)>(messages.Count);
        // Each message is paired with its input position because List.Sort is not stable. The
        // position is the final tie-breaker.
        for (var i = 0; i < messages.Count; i++) indexed.Add((messages[i], i));
        indexed.Sort((left, right) =>
        {
            var byTime = left.Message.Timestamp.CompareTo(right.Message.Timestamp);
            if (byTime != 0) return byTime;
            // Sequence decides only when both messages have one and the values differ. With equal
            // timestamps and sequences 7 and 5, the 5 goes first; if one sequence is missing,
            // input order applies.
            if (left.Message.Sequence is { } a && right.Message.Sequence is { } b && a != b)
                return a.CompareTo(b);
            return left.Index.CompareTo(right.Index);
        });
        return indexed.Select(pair => pair.Message).ToList();
    }

    /// <summary>
    /// 不进默认视图的行：机器信封 / 协议噪音（见 <see cref="ChatNoise.IsInternal"/>）。
    /// 出错行、正在出字的气泡、带附件的消息和各类卡片行始终显示。
    /// </summary>
    public static bool IsHiddenRow(ChatMessage message) =>
        message.Style == ChatMessageStyle.Normal
        && !message.IsStreaming
        && !message.IsError
        && message.Attachments is not { Count: > 0 }
        && ChatNoise.IsInternal(message.Text, message.Role);

    /// <summary>能当侧栏预览的一条：看得见、不是会话分隔，也不是还没出字的占位气泡。</summary>
    public static bool IsPreviewable(ChatMessage message) =>
        !IsHiddenRow(message)
        && message.Style != ChatMessageStyle.SessionStart
        && (message.Attachments is { Count: > 0 } || ChatNoise.Sanitized(message.Text).Length > 0);

    /// <summary>按时间最后一条可预览的消息；没有时为 null。</summary>
    public static ChatMessage? LastPreview(IReadOnlyList<ChatMessage> messages)
    {
        ChatMessage? best = null;
        foreach (var message in messages)
        {
            if (!IsPreviewable(message)) continue;
            // Using >= lets a message with an equal timestamp replace the earlier one, so ties go
            // to the last in input order.
            if (best is null || message.Timestamp >= best.Timestamp) best = message;
        }
        return best;
    }

    /// <summary>一条消息在某个视图（scope）里的行 id；scope 为空时就是消息 id。</summary>
    public static string RowId(string? scope, ChatMessage message) =>
        string.IsNullOrEmpty(scope) ? message.Id : scope + ":" + message.Id;

    /// <summary>
    /// 把消息排成渲染行：隐藏噪音行，首条之前、跨天或间隔超过
    /// <see cref="ChatTime.SeparatorGap"/> 时插时间分隔；<paramref name="live"/> 为真时
    /// 凭据 / 模板分享消息成为可操作的卡片行（归档等只读视图里仍按普通消息显示）。
    /// </summary>
    public static List<ChatRow> Rows(IReadOnlyList<ChatMessage> messages, string? scope, bool live)
    {
        var rows = new List<ChatRow>(messages.Count + 4);
        // Separator ids use the prefix "rows" when there is no scope.
        var key = string.IsNullOrEmpty(scope) ? "rows" : scope;
        ChatMessage? previous = null;
        foreach (var message in Chronological(messages))
        {
            if (IsHiddenRow(message)) continue;
            // Example: a message exactly SeparatorGap after the previous one on the same day still
            // gets a separator, because the check is >=.
            var separated = previous is null
                || !ChatTime.SameDay(previous.Timestamp, message.Timestamp)
                || message.Timestamp - previous.Timestamp >= ChatTime.SeparatorGap;
            if (separated)
                rows.Add(new ChatRow.Day(ChatTime.Separator(message.Timestamp), $"{key}:day:{message.Id}"));
            var rowId = RowId(scope, message);
            // Card rows need both live and the matching payload. If either is missing, the message
            // falls through to a plain message row.
            if (live && message.Style == ChatMessageStyle.Credential && message.Credential is not null)
                rows.Add(new ChatRow.Credential(message, rowId));
            else if (live && message.Style == ChatMessageStyle.BotTemplateShare && message.BotTemplateShare is not null)
                rows.Add(new ChatRow.BotTemplateShare(message, rowId));
            else
                rows.Add(new ChatRow.Message(message, rowId)
                {
                    ContinuesSender = !separated && previous is not null && SameSender(previous, message)
                });
            // previous only advances over visible messages. Hidden rows therefore neither break
            // sender runs nor reset the time gap.
            previous = message;
        }
        return rows;
    }

    /// <summary>「开始新对话」等待中时在末尾挂一行占位（行 id 固定为 <see cref="NewConversation.RowId"/>）。</summary>
    public static List<ChatRow> WithPendingNewConversation(IReadOnlyList<ChatRow> rows, bool pending)
    {
        // Any existing pending row is removed first, so at most one ever exists. Passing false
        // just strips it.
        var result = rows.Where(row => row.Id != NewConversation.RowId).ToList();
        if (pending) result.Add(new ChatRow.Pending(NewConversation.PendingText, NewConversation.RowId));
        return result;
    }

    /// <summary>还在排队、没轮到执行的用户消息 id（本地发件箱里的，或服务端回了 queued 的）。</summary>
    public static HashSet<string> QueuedUserIds(IReadOnlyList<ChatMessage> messages)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in messages)
        {
            // Cancelled or errored user messages are never counted as queued, whatever their
            // delivery state.
            if (message.Role != MessageRole.User || message.IsCancelled || message.IsError) continue;
            if (message.Delivery == MessageDelivery.Queued || message.IsPendingUpstream) ids.Add(message.Id);
        }
        return ids;
    }

    // 同一角色、同一发送者（Bot id / 署名），且上一条不是分隔或卡片。
    static bool SameSender(ChatMessage previous, ChatMessage message) =>
        previous.Role == message.Role
        && previous.Style is ChatMessageStyle.Normal
        && message.Style is ChatMessageStyle.Normal
        && string.Equals(previous.SenderAgentId, message.SenderAgentId, StringComparison.Ordinal)
        && string.Equals(previous.AgentLabel, message.AgentLabel, StringComparison.Ordinal);
}
