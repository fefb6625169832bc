using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>Link each proactive AI message back to the turn that caused it.</summary>
public static class ReplyBackLinks
{
    /// <summary>Build the back-link excerpt for each assistant reply from the
    /// transcript slice.</summary>
    /// <returns>One entry per message in the same order; null for a row with
    /// no resolved origin. SessionStart rows reset the tracking and stay
    /// null.</returns>
    public static IReadOnlyList<string?> Select(IReadOnlyList<ChatMessage> messages)
    {
        var result = new string?[messages.Count];
        // A user turn can have more than one proactive result — for example an assistant error/progress
        // result plus its terminal reply — yet retry identity is per run. Keep the first reply per run so
        // the UI does not double-charge one logical regeneration request. When the turn's UI-completed copy
        // and terminal outcome carry distinct ids, retain BOTH aliases: future results may reference either.
        var origins = new Dictionary<string, ChatMessage>(StringComparer.Ordinal);
        var claimedRuns = new HashSet<string>(StringComparer.Ordinal);
        var claimedReplies = new HashSet<ChatMessage>(ReferenceEqualityComparer.Instance);
        var messagesById = new Dictionary<string, ChatMessage>(StringComparer.Ordinal);
        for (var index = 0; index < messages.Count; index++)
        {
            var message = messages[index];

            // SessionStart is a lifecycle boundary, not a normal row. A history slice may begin in a later
            // session while still retaining an older message's ReplyToMessageId; never resolve that cross-session
            // origin or retained id a second time. Later terminal results still use their own SessionId/RunId.
            if (message.Style == ChatMessageStyle.SessionStart)
            {
                origins.Clear();
                claimedRuns.Clear();
                claimedReplies.Clear();
                messagesById.Clear();
                continue;
            }

            if (message.Role == MessageRole.User)
            {
                foreach (var id in new[] { message.ServerId, message.IdempotencyKey, message.Id })
                    if (id is { Length: > 0 })
                        messagesById[id] = message;
                if (message.RunId is { Length: > 0 })
                {
                    // RunId is the authoritative correlation: the user retains one stable
                    // logical id while the server's row and the client's UI-completed copy
                    // may have distinct ids.
                    origins[message.RunId] = message;
                }
                else
                {
                    origins[message.Id] = message;
                    if (message.IdempotencyKey is { Length: > 0 })
                        origins[message.IdempotencyKey] = message;
                }
                continue;
            }

            // Only non-background assistant outcomes can be user-requested replies.
            if (message.Role != MessageRole.Assistant || message.IsBackgroundInjected) continue;

            if (message.ReplyToMessageId is { Length: > 0 } replyTo)
            {
                if (!messagesById.TryGetValue(replyTo, out var directOrigin) ||
                    !claimedReplies.Add(directOrigin))
                    continue;

                result[index] = Excerpt(directOrigin);
                if (directOrigin.RunId is { Length: > 0 } directRun)
                    claimedRuns.Add(directRun);
                continue;
            }

            if (message.RunId is { Length: > 0 } runId &&
                origins.TryGetValue(runId, out var origin) &&
                (string.IsNullOrEmpty(message.SessionId) ||
                 string.IsNullOrEmpty(origin.SessionId) ||
                 message.SessionId == origin.SessionId))
            {
                // A qualified reply may also be selected by a reply's
                // ReplyToMessageId. Once an earlier row has claimed that
                // origin, a later progress/terminal result must not be
                // charged to the same turn again.
                if (!claimedReplies.Contains(origin) && claimedRuns.Add(runId))
                {
                    claimedReplies.Add(origin);
                    result[index] = Excerpt(origin);
                }
            }
        }
        return result;
    }

    private static string? Excerpt(ChatMessage question)
        => MessageQuote.BackLinkExcerpt(
            AttachmentCaption.QuoteSource(ChatNoise.Sanitized(question.Text), question.Attachments));
}
