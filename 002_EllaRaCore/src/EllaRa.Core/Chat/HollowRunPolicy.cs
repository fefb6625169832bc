using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 空壳 run 的拉取重试策略（FEISHU_COLLAB_PLAN §7.5.5，MOBILE_COLLAB_PARITY
/// 裁决 8 的延续）。回合库严格 1:1（§8.1）：用户一条消息——哪怕是进群宣言——
/// 只对应一条 agent 回复，绝不补写、绝不攒批多次回复。空壳的成因是客户端先认了
/// run、bridge 后投递：空壳先到，agent 的真实正文后到 —— 只能重拉刷新。
/// </summary>
public static class HollowRunPolicy
{
    /// <summary>触发重试的消息覆盖范围：窗口末 N 条内。重试拉到正文即整体替换 run。</summary>
    public const int Tail = 40;

    /// <summary>已重试 run 的总数上限，达到后不再触发，留给下一次正常轮询。</summary>
    public const int MaxAttempts = 8;

    /// <summary>空壳消息至少存在这么久才触发重试，给正文到达留时间。</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(6);

    /// <summary>给定当前窗口，返回需要强制重试的 run 标识（没有则返回 null）。
    /// 只回退窗口末尾 Tail 条；每个 run 只触发一次，已重试的 run 达 MaxAttempts 个后停止。</summary>
    public static string? Due(
        IReadOnlyList<ChatMessage> messages, DateTimeOffset now, IReadOnlySet<string> attempted)
    {
        if (attempted.Count >= MaxAttempts)
        {
            return null;
        }
        var start = Math.Max(0, messages.Count - Tail);
        for (var index = messages.Count - 1; index >= start; index--)
        {
            var message = messages[index];
            if (!IsHollow(message))
            {
                continue;
            }
            var id = message.RunId!;
            if (attempted.Contains(id) || now - message.Timestamp < Grace)
            {
                continue;
            }
            return id;
        }
        return null;
    }

    public static bool IsHollow(ChatMessage message) =>
        message.Role == MessageRole.Assistant
        && !message.IsStreaming
        && !message.IsError
        && message.Style == ChatMessageStyle.Normal
        && message.SessionId is null
        && message.Attachments.Count == 0
        && message.RunId is { Length: > 0 }
        && ChatNoise.Sanitized(message.Text).Length == 0;
}
