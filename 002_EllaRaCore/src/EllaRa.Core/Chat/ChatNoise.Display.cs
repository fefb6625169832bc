/*
 * Decides how chat messages are treated in the conversation view. IsRunFailedPlaceholder and
 * IsRawFailure examine the raw text, while the notice and command checks first run it through
 * Sanitized. IsInternal memoizes one result per text-and-role pair in InternalMemo. On a cache
 * miss, IsInternalUncached runs the rules in order and stops at the first one that matches.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public static partial class ChatNoise
{
    /// <summary>
    /// Surrounding whitespace is ignored, but the comparison is exact and case-sensitive; null
    /// yields false.
    /// </summary>
    public static bool IsRunFailedPlaceholder(string? text) =>
        text is not null && string.Equals(text.Trim(),
            RunFailedPlaceholder, StringComparison.Ordinal);

    public static bool IsRawFailure(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.TrimStart();
        // The prefix is the warning sign plus variation selector U+FE0F, so "⚠️ API Error: x" is
        // still detected after both are removed.
        if (trimmed.StartsWith("⚠\uFE0F", StringComparison.Ordinal))
        {
            trimmed = trimmed["⚠\uFE0F".Length..].TrimStart();
        }
        return trimmed.StartsWith("API Error:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Agent failed before reply", StringComparison.OrdinalIgnoreCase)
            || IsRunFailedPlaceholder(trimmed);
    }

    /// <summary>
    /// Machine envelope / protocol noise — kept out of the default conversation view.
    /// </summary>
    public static bool IsInternal(string raw, MessageRole role)
        => InternalMemo.Value(new InternalKey(raw, role), key => IsInternalUncached(key.Text, key.Role));

    private static bool IsInternalUncached(string raw, MessageRole role)
    {
        var text = Sanitized(raw);
        // Text that sanitizes to nothing, such as a message made only of an envelope, counts as
        // internal.
        if (text.Length == 0) return true;
        if (IsSessionStartedNotice(text) || IsSystemNotice(text)) return true;
        // Reset notices are hidden only for non-user roles, so a user who types "reset" still sees
        // it.
        if (role != MessageRole.User && IsResetNotice(text)) return true;
        // The /new rule stays user-role only — an assistant turn whose own last line is /new
        // can still be ordinary dialogue.
        if (role == MessageRole.User && IsNewSessionCommand(text)) return true;
        // Lowercasing once lets the ordinal checks below match regardless of case.
        var lower = text.ToLowerInvariant();
        if (lower.Contains("queued user message that arrived while the previous turn was still active", StringComparison.Ordinal) ||
            lower.Contains("continue the openclaw runtime event", StringComparison.Ordinal) ||
            lower.Contains("openclaw runtime", StringComparison.Ordinal) ||
            lower.StartsWith("[chat.history omitted:", StringComparison.Ordinal))
        {
            return true;
        }
        // Both a phrase from the first group and one from the second group must appear. Text
        // containing either of the two excluded phrases stays visible.
        if ((text.Contains("今日日记", StringComparison.Ordinal) || text.Contains("今天的日记", StringComparison.Ordinal) || text.Contains("近期日记", StringComparison.Ordinal)) &&
            (text.Contains("跨会话", StringComparison.Ordinal) || text.Contains("追加进去", StringComparison.Ordinal) || text.Contains("长期事实", StringComparison.Ordinal) || text.Contains("记下", StringComparison.Ordinal) || text.Contains("先对一下", StringComparison.Ordinal) || text.Contains("先核对", StringComparison.Ordinal)) &&
            !text.Contains("现在是", StringComparison.Ordinal) &&
            !text.Contains("你好，我是", StringComparison.Ordinal))
        {
            return true;
        }
        // The local-host tag hides a message only when it comes from the user.
        return role == MessageRole.User && text.StartsWith("<ixtetor_local_host>", StringComparison.Ordinal);
    }

    public static bool IsSystemNotice(string raw)
    {
        var text = Sanitized(raw);
        return text.StartsWith("[系统]", StringComparison.Ordinal) ||
               text.StartsWith("【系统】", StringComparison.Ordinal) ||
               text.StartsWith("[system]", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsResetNotice(string raw)
    {
        var text = Sanitized(raw);
        // Multi-line text is never a reset notice. Trailing punctuation is dropped, so "Reset!"
        // and "已重置。" both match.
        if (text.Length == 0 || text.Contains('\n')) return false;
        var value = text.Trim().TrimEnd('.', '。', '!', '！', '·');
        return value.Equals("reset", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("✅ reset", StringComparison.OrdinalIgnoreCase) ||
               value == "已重置" || value == "✅ 已重置";
    }

    public static bool IsSessionStartedNotice(string raw)
    {
        var text = Sanitized(raw);
        if (text.Length == 0) return false;
        return text.Contains("new session started", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("新对话已开始", StringComparison.Ordinal) ||
               text.Contains("新会话已开始", StringComparison.Ordinal);
    }

    public static bool IsNewSessionCommand(string raw)
    {
        var text = Sanitized(raw);
        if (text == "/new") return true;
        // The last nonblank line decides.
        var lines = text.Split('\n');
        // For example, "hi\n/new\n\n" returns true, but "/new\nthanks" returns false.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].Trim();
            if (line.Length > 0) return line == "/new";
        }
        return false;
    }
}
