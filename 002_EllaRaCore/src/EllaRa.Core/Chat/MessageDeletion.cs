using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>Pure rules for deleting chat messages: which messages may be removed, how a message resolves to its server id, and how removed rows are taken out and restored.</summary>
public static class MessageDeletion
{
    /// <summary>Capability key for message deletion.</summary>
    public const string Feature = "message_delete_v1";

    // === Eligibility ===

    /// <summary>Only normal user or agent messages that are not errors, not streaming, not queued and not pending can be deleted.</summary>
    public static bool IsDeletable(ChatMessage message)
        => message.Style == ChatMessageStyle.Normal
            && message.Role is MessageRole.User or MessageRole.Assistant
            && !message.IsError
            && !message.IsStreaming
            && message.Delivery != MessageDelivery.Queued
            && !string.Equals(message.DeliveryState, "pending", StringComparison.Ordinal);

    /// <summary>The trimmed server id when known; otherwise null for failed deliveries and locally minted ids, else the message id itself.</summary>
    public static string? ServerId(ChatMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.ServerId)) return message.ServerId.Trim();
        if (message.Delivery == MessageDelivery.Failed) return null;
        return IsLocalId(message.Id) ? null : message.Id;
    }

    public static bool IsLocalId(string id) => LocalPrefixes.Any(prefix => id.StartsWith(prefix, StringComparison.Ordinal));

    private static readonly string[] LocalPrefixes = ["u-", "a-", "e-", "h-", "s-", "l-", "group-pending-", "group-failed-"];

    /// <summary>Selected ids match a message by its id or by its server id.</summary>
    public static bool Matches(ChatMessage message, IReadOnlySet<string> ids)
        => ids.Count > 0 && (ids.Contains(message.Id) || message.ServerId is { } id && ids.Contains(id));

    /// <summary> Removes matching rows; the removed copies are returned so callers can offer restore.</summary>
    public static List<ChatMessage> Remove(List<ChatMessage> messages, IReadOnlySet<string> ids)
    {
        if (ids.Count == 0) return [];
        var removed = messages.Where(message => Matches(message, ids)).ToList();
        if (removed.Count > 0) messages.RemoveAll(message => Matches(message, ids));
        return removed;
    }

    /// <summary> <paramref name="removed"/> merged back into <paramref name="messages"/> and re-sorted, so a restored row keeps its chronological place. Rows already present win over the removed copies (dedup by id).</summary>
    public static List<ChatMessage> Restoring(IReadOnlyList<ChatMessage> removed, IReadOnlyList<ChatMessage> messages)
    {
        var present = messages.Select(message => message.Id).ToHashSet(StringComparer.Ordinal);
        var missing = removed.Where(message => !present.Contains(message.Id)).ToList();
        if (missing.Count == 0) return [.. messages];
        return ChatTranscript.Chronological([.. messages, .. missing]);
    }

    public static class ErrorCode
    {
        public const string NotFound = "not_found";
        public const string InProgress = "in_progress";
        public const string Forbidden = "forbidden";
        public const string BadRequest = "bad_request";
    }
}
