namespace EllaRa.Core.Chat;

/// <summary>
/// Quote-reply over a plain-text wire. A quote rides as a body
/// prefix: <c>引用：「excerpt」\nbody</c>.
/// </summary>
public static class MessageQuote
{
    private const string Open = "引用：「";
    private const char Close = '」';

    /// <summary>Cap for the excerpt taken from a message for quoting.</summary>
    public const int BackLinkLimit = 34;

    /// <summary>Cap for the quote shown in the bar above the composer.</summary>
    public const int BarLimit = 72;

    /// <summary>Send-time cap on the whole prefixed text.</summary>
    public const int SendLimit = 2000;

    public static string Compose(string quote, string body)
    {
        var excerpt = quote?.Trim();
        return string.IsNullOrEmpty(excerpt) ? body : $"{Open}{excerpt}{Close}\n{body}";
    }

    /// <summary>Parse a leading quote line into (excerpt, remaining body); (null, text) when none.</summary>
    public static (string? Quote, string Body) Split(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith(Open, StringComparison.Ordinal)) return (null, text);
        var lineEnd = text.IndexOf('\n');
        var line = (lineEnd < 0 ? text : text[..lineEnd]).TrimEnd('\r');
        if (line.Length == 0 || line[^1] != Close) return (null, text);
        var excerpt = line[Open.Length..^1].Trim();
        if (excerpt.Length == 0) return (null, text);
        var body = lineEnd < 0 ? string.Empty : text[(lineEnd + 1)..].Trim();
        return (excerpt, body);
    }

    /// <summary>The message text minus any quote line.</summary>
    public static string Body(string text) => Split(text).Body;

    /// <summary>The quoted excerpt of a message, if it carries one.</summary>
    public static string? Quote(string text) => Split(text).Quote;

    /// <summary>Clips the whole prefixed text to <see cref="SendLimit"/>, marking a cut with an ellipsis.</summary>
    public static string ForSend(string text) => Clip(text, SendLimit, ellipsis: true);

    /// <summary>Above-composer bar line from an excerpt, clipped to <see cref="BarLimit"/>; empty when there is none.</summary>
    public static string BarText(string quote)
        => string.IsNullOrWhiteSpace(quote) ? string.Empty : "引用：" + Clip(quote, BarLimit, ellipsis: false);

    /// <summary>Excerpt of a message for quoting: the first line of the trimmed text, clipped to <see cref="BackLinkLimit"/> with an ellipsis. Null for empty/whitespace-only text.</summary>
    public static string? BackLinkExcerpt(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var line = text.Trim();
        var breakAt = line.IndexOfAny(['\n', '\r']);
        if (breakAt >= 0) line = line[..breakAt].TrimEnd();
        return line.Length == 0 ? null : Clip(line, BackLinkLimit, ellipsis: true);
    }

    private static string Clip(string text, int limit, bool ellipsis)
    {
        var clean = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (clean.Length <= limit) return clean;
        var cut = char.IsHighSurrogate(clean[limit - 1]) ? limit - 1 : limit;
        return ellipsis ? clean[..cut] + "…" : clean[..cut];
    }
}
