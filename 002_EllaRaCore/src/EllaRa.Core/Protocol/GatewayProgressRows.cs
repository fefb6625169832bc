using System;
using EllaRa.Core.Chat;

namespace EllaRa.Core.Protocol;

/// <summary>
/// Gateway wire-shape helpers for persisted progress rows.
/// </summary>
public static class GatewayProgressRows
{
    /// <summary>
    /// Stable prefix on <see cref="HistoryMessage.IdempotencyKey"/> for every
    /// per-turn progress/streaming-draft assistant row. Used to recognize
    /// intermediate/progress rows even when
    /// <see cref="HistoryMessage.DeliveryState"/> is null.
    /// </summary>
    public const string KeyPrefix = "progress:";

    /// <summary>
    /// Persisted delivery state that marks a row without a run id as an
    /// in-flight progress draft.
    /// </summary>
    public const string StreamingState = "streaming";

    /// <summary>
    /// Whether a raw row is an intermediate (progress/streaming-draft) assistant
    /// row. Keys on the idempotency-key prefix or, for rows without a run id,
    /// on the streaming delivery state.
    /// </summary>
    public static bool IsIntermediate(
        MessageRole? role,
        string? idempotencyKey,
        string? rawDeliveryState,
        string? runId)
    {
        // A null role is compared as the enum's default value rather than rejected outright.
        if (role.GetValueOrDefault() != MessageRole.Assistant)
        {
            return false;
        }

        // The key prefix takes precedence over run id and delivery state, and it must match
        // case-sensitively.
        if (idempotencyKey is { } key && key.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return true;
        }

        // The state is trimmed and compared ignoring case, so " Streaming " matches. Any non-blank
        // run id rules the row out.
        return string.IsNullOrWhiteSpace(runId) &&
               string.Equals(rawDeliveryState?.Trim(), StreamingState, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a chat message is an intermediate draft. Messages that carry
    /// attachments or are still streaming are never intermediate.
    /// </summary>
    public static bool IsIntermediate(ChatMessage message)
    {
        // Checked before delegating, so rows with attachments or still streaming are never treated
        // as drafts.
        if (message.Attachments.Count > 0 || message.IsStreaming)
        {
            return false;
        }

        // Chat messages carry no raw delivery state, so only the key prefix can mark them
        // intermediate.
        return IsIntermediate(
            message.Role,
            message.IdempotencyKey,
            rawDeliveryState: null,
            message.RunId);
    }
}
