/*
 * Immutable snapshot of one agent's messages, history sync position, save time and pending sends.
 */
namespace EllaRa.Core.Storage;

using System;
using System.Collections.Generic;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

public sealed record AgentSnapshot(
    string AgentId,
    IReadOnlyList<ChatMessage> Messages,
    string? HistorySessionId,
    string? HistorySyncCursor,
    DateTimeOffset SavedAt)
{
    /// <summary>
    /// Defaults to an empty list, never null, when it is left out at creation.
    /// </summary>
    public IReadOnlyList<PendingSend> Pending { get; init; } = Array.Empty<PendingSend>();
}
