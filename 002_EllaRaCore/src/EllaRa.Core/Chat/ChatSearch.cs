using System.Text;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// One search result.
/// 
/// Stored as prefix / match / suffix so the view can style the hit
/// without searching again. Equatable records get == free, which tests need.
/// </summary>
public sealed record ChatSearchHit(
    string AgentId,
    string AgentName,
    string ConversationId,
    string ConversationTitle,
    string MessageId,
    string RowId,
    MessageRole Role,
    DateTimeOffset Timestamp,
    string Prefix,
    string Match,
    string Suffix)
{
    /// <summary>
    /// Joins conversation and message id, so the same message id in two conversations still yields
    /// distinct hit ids.
    /// </summary>
    public string Id => ConversationId + "/" + MessageId;

    public string Snippet => Prefix + Match + Suffix;

    public string Speaker => Role == MessageRole.User ? "我" : AgentName;

    public string TitleWithConversation => Role == MessageRole.User
        ? ConversationTitle + " · 我"
        : string.Equals(AgentName, ConversationTitle, StringComparison.Ordinal)
            ? AgentName
            : ConversationTitle + " · " + AgentName;
}

/// <summary>
/// Finds messages by phrase.
/// 
/// Static so tests don't spin up Unity. Case-insensitive and
/// culture-neutral: we're matching text the agent might send in any
/// language, and a Turkish locale must not break on an ASCII "i". Noise
/// is scrubbed the same way it's rendered, so searching finds what the
/// reader sees.
/// </summary>
public static class ChatSearch
{
    public const int PerAgentLimit = 20;
    public const int TotalLimit = 60;
    public const int SnippetRadius = 22;

    /// <summary>Footnote under the input. Says what the search can't do,
    /// because not finding something you know you said is the failure
    /// mode that makes people stop trusting search.</summary>
    public const string ScopeFootnote = "仅搜索已同步到这台设备的消息";
    public const string Placeholder = "搜索 Bot、群聊或消息";

    /// <summary>Title that names what was searched for.</summary>
    public static string NoMatchTitle(string query) => "没有找到「" + query.Trim() + "」";

    public const string NameSectionTitle = "Bot 与群聊";
    public const string MessageSectionTitle = "聊过的内容";

    /// <summary>Only words people actually read or typed.</summary>
    public static bool IsSearchable(ChatMessage message) =>
        message.Style == ChatMessageStyle.Normal &&
        (message.Role == MessageRole.Assistant || message.Role == MessageRole.User);

    /// <param name="limit">Per-agent cap. Newest first — search answers
    /// "where did I say that", and the newest mention is almost always
    /// the one being looked for.</param>
    public static List<ChatSearchHit> Messages(
        string query,
        IReadOnlyList<ChatMessage> messages,
        string agentId,
        string agentName,
        string? conversationId = null,
        string? conversationTitle = null,
        Func<ChatMessage, string>? speaker = null,
        int limit = PerAgentLimit)
    {
        var needle = query.Trim();
        var hits = new List<ChatSearchHit>();
        if (needle.Length == 0) return hits;

        // Walks from the end so the newest hits come first, and stops once the cap is reached; a
        // limit of zero or less returns an empty list.
        for (var index = messages.Count - 1; index >= 0 && hits.Count < limit; index--)
        {
            var message = messages[index];
            var hit = Hit(needle, message, null, agentId, speaker?.Invoke(message) ?? agentName,
                conversationId ?? ConversationItem.LiveId(agentId), conversationTitle ?? agentName);
            // A null hit means the message was not searchable, was empty after scrubbing, or did
            // not contain the phrase.
            if (hit is { }) hits.Add(hit);
        }

        return hits;
    }

    /// <summary>
    /// Same search over display rows. Takes rows rather than messages so
    /// messages that landed after the page last rebuilt are searched too.
    /// </summary>
    public static List<ChatSearchHit> Hits(
        string query,
        IReadOnlyList<ChatRow> rows,
        string agentId,
        string agentName,
        string? conversationId = null,
        string? conversationTitle = null,
        Func<ChatMessage, string>? speaker = null,
        int limit = TotalLimit)
    {
        var needle = query.Trim();
        var hits = new List<ChatSearchHit>();
        if (needle.Length == 0) return hits;

        for (var index = rows.Count - 1; index >= 0 && hits.Count < limit; index--)
        {
            // Only message rows can hit; any other row kind is skipped and does not count toward
            // the limit.
            if (rows[index] is not ChatRow.Message message) continue;
            var hit = Hit(needle, message.Value, message.RowId, agentId,
                speaker?.Invoke(message.Value) ?? agentName,
                conversationId ?? ConversationItem.LiveId(agentId), conversationTitle ?? agentName);
            if (hit is { }) hits.Add(hit);
        }

        return hits;
    }

    /// <summary>
    /// OrderByDescending is stable, so hits with equal timestamps keep the order in which they were
    /// passed in.
    /// </summary>
    public static List<ChatSearchHit> Merge(IEnumerable<ChatSearchHit> hits, int limit = TotalLimit) =>
        hits.OrderByDescending(hit => hit.Timestamp).Take(limit).ToList();

    private static ChatSearchHit? Hit(
        string query,
        ChatMessage message,
        string? rowId,
        string agentId,
        string agentName,
        string conversationId,
        string conversationTitle)
    {
        if (!IsSearchable(message)) return null;

        var text = ChatNoise.Sanitized(message.Text);
        if (text.Length == 0) return null;

        // Only the first occurrence is used, so a message gives at most one hit however often the
        // phrase repeats.
        var at = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;

        var window = Around(text, at, query.Length);
        return new ChatSearchHit(agentId, agentName, conversationId, conversationTitle,
            message.Id, rowId, message.Role, message.Timestamp,
            window.Prefix, window.Match, window.Suffix);
    }

    public sealed record Window(string Prefix, string Match, string Suffix)
    {
        public string Text => Prefix + Match + Suffix;
    }

    /// <summary>
    /// A window of <paramref name="radius"/> characters before the match
    /// and twice that after it, with ellipses at whichever end was cut.
    /// 
    /// Whitespace collapses to one space: a snippet is one line, so it
    /// shouldn't carry its own line breaks.
    /// </summary>
    public static Window Around(string text, int at, int length, int radius = SnippetRadius)
    {
        if (text.Length == 0) return new Window(string.Empty, string.Empty, string.Empty);

        // Out-of-range positions are clamped rather than thrown on, so a stale index still yields
        // a window.
        at = Math.Clamp(at, 0, text.Length);
        length = Math.Max(0, Math.Min(length, text.Length - at));

        var start = Math.Max(at - radius, 0);
        // With the default radius of 22, a 3-character match at index 50 in 200 characters gives
        // start 28 and end 97 (50 + 3 + 44).
        var end = Math.Min(at + length + radius * 2, text.Length);

        // Never split a surrogate pair.
        if (start > 0 && start < text.Length && char.IsLowSurrogate(text[start])) start--;
        if (end > 0 && end < text.Length && char.IsLowSurrogate(text[end])) end++;

        var prefix = new StringBuilder();
        var match = new StringBuilder();
        var suffix = new StringBuilder();

        var cutBefore = start > 0;
        if (cutBefore) prefix.Append('…');

        var pendingSpace = false;
        for (var index = start; index < end; index++)
        {
            var c = text[index];
            var inMatch = index >= at && index < at + length;
            var sink = index < at ? prefix : inMatch ? match : suffix;

            if (char.IsWhiteSpace(c))
            {
                // cutBefore also goes true after the first visible character, so leading
                // whitespace at the very start of the text is dropped. After a cut it becomes one
                // space behind the ellipsis, and any later run of whitespace becomes a single
                // space.
                if (!pendingSpace && cutBefore) sink.Append(' ');
                pendingSpace = true;
                continue;
            }

            sink.Append(c);
            pendingSpace = false;
            cutBefore = true;
        }

        // Ellipsis only when text was cut off at the end; the start ellipsis was added before the
        // loop.
        if (end < text.Length) suffix.Append('…');

        return new Window(prefix.ToString(), match.ToString(), suffix.ToString());
    }
}
