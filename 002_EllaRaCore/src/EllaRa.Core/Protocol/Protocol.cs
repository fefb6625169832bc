/*
 * Defines HistoryMessage, an immutable record for one persisted chat row: five positional values
 * plus optional init-only metadata.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using EllaRa.Core.Chat;

namespace EllaRa.Core.Protocol;

public sealed record HistoryMessage(string Id, MessageRole Role, string Text, DateTimeOffset Timestamp, string RunId)
{
    public string? RelayId { get; init; }
    public string? RelayLeg { get; init; }
    /// <summary>
    /// Defaults to an empty array so callers can read Count without a null check.
    /// </summary>
    public IReadOnlyList<ChatAttachment> Attachments { get; init; } = Array.Empty<ChatAttachment>();
    public int? Sequence { get; init; }
    public string? SenderAgentId { get; init; }
    public string? SenderUserId { get; init; }
    /// <summary>
    /// An assistant row whose key starts with "progress:" is treated as an intermediate draft by
    /// GatewayProgressRows.
    /// </summary>
    public string? IdempotencyKey { get; init; }
    public string? Kind { get; init; }
    public string? DeliveryState { get; init; }
    public string? SessionId { get; init; }
    public bool Deleted { get; init; }
    public string? ReplyToMessageId { get; init; }
    public bool IsBackgroundInjected { get; init; }
    public bool IsProgress { get; init; }
}
