namespace EllaRa.Core.Chat;

/// <summary>A confirm card's link, parsed from a "confirm:" message id: the agent
/// the card came from and the card's own id. A card whose text starts with the
/// pending prefix has not been answered yet.</summary>
public sealed record ConfirmLink(string SourceAgentId, string CardId, bool Pending)
{
    public const string IdPrefix = "confirm:";

    /// <summary>The words an agent puts on a card nobody has answered yet.</summary>
    public const string PendingPrefix = "需要你确认";

    public static ConfirmLink? Parse(string? id, string? text, string? senderAgentId)
    {
        if (id is null || !id.StartsWith(IdPrefix, StringComparison.Ordinal)) return null;
        var body = id[IdPrefix.Length..];
        // The first segment after the prefix is skipped; a missing colon or an empty first segment
        // gives null.
        var colon = body.IndexOf(':');
        if (colon <= 0) return null;
        body = body[(colon + 1)..];

        string sourceAgentId, cardId;
        var sender = senderAgentId;
        // The sender is matched ignoring case, but the source keeps the sender's own spelling.
        if (!string.IsNullOrWhiteSpace(sender)
            && body.StartsWith(sender + ":", StringComparison.OrdinalIgnoreCase))
        {
            // The id names the sender: the card id is everything after it,
            // colons included.
            sourceAgentId = sender;
            // Example: sender "a1" with body "a1:c:2" gives card id "c:2".
            cardId = body[(sender.Length + 1)..];
        }
        else
        {
            // Otherwise split at the first colon; a known sender still counts
            // as the source.
            var split = body.IndexOf(':');
            // No colon, or nothing before it, leaves no source to split off.
            if (split <= 0) return null;
            // Example: sender "a1" with body "b2:c:2" gives source "a1" and card id "c:2".
            sourceAgentId = !string.IsNullOrWhiteSpace(sender) ? sender : body[..split];
            cardId = body[(split + 1)..];
        }
        // A body such as "a1:" leaves an empty card id, which is not a link.
        if (cardId.Length == 0 || sourceAgentId.Length == 0) return null;
        // Leading whitespace is ignored; null text is never pending.
        return new ConfirmLink(sourceAgentId, cardId, (text ?? string.Empty).TrimStart()
            .StartsWith(PendingPrefix, StringComparison.Ordinal));
    }
}

/// <summary>A closed conversation, kept so it can be opened read-only. It carries
/// its own copy of the messages.</summary>
/// <param name="Messages">The trailing session of the closed conversation.</param>
public sealed record ArchivedThread(
    string Id,
    string AgentId,
    string Title,
    IReadOnlyList<EllaRa.Core.Protocol.ChatMessage> Messages,
    DateTimeOffset ClosedAt)
{
    public EllaRa.Core.Protocol.ChatMessage? Preview => ChatTranscript.LastPreview(Messages);

    /// <summary>An untitled thread is named by the time it was closed.</summary>
    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(Title)
            ? ChatTime.Compact(ClosedAt) + " 的对话"
            : Title;
}

/// <summary>The composer's unsent text, quote and picked file paths, per
/// conversation.</summary>
public sealed record ComposerDraft(
    string Text,
    string? Quote,
    IReadOnlyList<string> Paths)
{
    public static ComposerDraft Empty { get; } =
        new(string.Empty, null, Array.Empty<string>());

    /// <summary>Whitespace alone is not a draft.</summary>
    public bool IsEmpty =>
        Text.Trim().Length == 0 && string.IsNullOrWhiteSpace(Quote) && Paths.Count == 0;

    /// <summary>Whether two drafts show the same thing: the same words, the same
    /// quote and the same paths in the same order, paths compared ignoring case.</summary>
    public bool SameAs(ComposerDraft other) =>
        Text == other.Text
        && Quote == other.Quote
        && Paths.SequenceEqual(other.Paths, StringComparer.OrdinalIgnoreCase);
}
