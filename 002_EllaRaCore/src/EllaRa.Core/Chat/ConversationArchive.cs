using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public static class ConversationArchive
{
    public const int TitleLimit = 36;
    public const int ThreadLimit = 80;

    /// <summary>What the reader keeps of a conversation: what the user and the
    /// assistant said, without session markers, empty streaming bubbles, new-session
    /// commands, or internal text that carries no attachments.</summary>
    public static List<ChatMessage> Visible(IReadOnlyList<ChatMessage> messages) =>
        messages.Where(message =>
            message.Style != ChatMessageStyle.SessionStart
            && message.Role is MessageRole.User or MessageRole.Assistant
            // A bubble still streaming with nothing said yet has nothing to keep.
            && !(message.IsStreaming
                 && ChatNoise.Sanitized(message.Text).Length == 0
                 && message.Attachments.Count == 0)
            && !ChatNoise.IsNewSessionCommand(message.Text)
            && (message.Attachments.Count > 0 || !ChatNoise.IsInternal(message.Text, message.Role)))
        .ToList();

    /// <summary>The conversation the transcript is currently in: the visible
    /// messages after the last session start, or the whole transcript if there
    /// is none.</summary>
    public static List<ChatMessage> LatestSession(IReadOnlyList<ChatMessage> messages)
    {
        int start = -1;
        // Scanning from the end finds the last session start, so earlier sessions are dropped.
        for (int index = messages.Count - 1; index >= 0; index--)
            if (messages[index].Style == ChatMessageStyle.SessionStart) { start = index; break; }
        // The session start itself is skipped; with none, the whole transcript goes through
        // Visible.
        return Visible(start >= 0 ? messages.Skip(start + 1).ToList() : (IReadOnlyList<ChatMessage>)messages);
    }

    /// <summary>A title from the first thing the user said, on one line and cut
    /// to the title limit; null when the user said nothing.</summary>
    public static string? SuggestedTitle(IReadOnlyList<ChatMessage> messages)
    {
        foreach (var message in messages)
        {
            if (message.Role != MessageRole.User
                || ChatNoise.IsNewSessionCommand(message.Text)
                || ChatNoise.IsInternal(message.Text, MessageRole.User))
                continue;
            // Split with no separators breaks on any whitespace, so line breaks and runs of spaces
            // become single spaces.
            var line = string.Join(' ',
                ChatNoise.Sanitized(message.Text).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries));
            if (line.Length == 0) continue;
            // Example: a 50-character line keeps its first 36, trailing spaces trimmed, plus "…",
            // at most 37 characters.
            return line.Length <= TitleLimit ? line : line[..TitleLimit].TrimEnd() + "…";
        }
        return null;
    }

    /// <summary>Archives the current conversation as a copy of its messages, none
    /// of them streaming; null when there is nothing to keep.</summary>
    public static ArchivedThread? Capture(
        string agentId, IReadOnlyList<ChatMessage> messages, DateTimeOffset closedAt, string? title = null)
    {
        var session = LatestSession(messages);
        if (session.Count == 0) return null;
        var copies = session.Select(message =>
        {
            var copy = message.Clone();
            // Streaming is cleared on each copy, so an archived thread never shows as still
            // streaming.
            copy.IsStreaming = false;
            return copy;
        }).ToList();
        // Each capture gets a new id, so capturing the same conversation twice keeps two entries.
        return new ArchivedThread($"arch-{Guid.NewGuid():n}", agentId, title ?? SuggestedTitle(copies)!, copies, closedAt);
    }

    /// <summary>Puts the thread first, drops an older entry with the same id and
    /// keeps at most the thread limit.</summary>
    public static List<ArchivedThread> Insert(IReadOnlyList<ArchivedThread> existing, ArchivedThread thread)
    {
        var threads = new List<ArchivedThread> { thread };
        // Only the entry with the same id is dropped; the rest keep their order after the new
        // thread.
        threads.AddRange(existing.Where(item => item.Id != thread.Id));
        // Example: 80 stored plus one new makes 81, so the last, oldest entry is dropped.
        return threads.Count > ThreadLimit ? threads.Take(ThreadLimit).ToList() : threads;
    }
}
