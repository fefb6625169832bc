using System.Text.RegularExpressions;

namespace EllaRa.Core.Chat;

/// <summary>Sanitizes chat text at display time: old agent lines, resets, heartbeats.</summary>
public static partial class ChatNoise
{
    /// <summary>Per-message cap when storing server content — 24 000 chars.</summary>
    public const int StoredCharBudget = 24000;
    /// <summary>Max chars shown per message body — 24 000 chars.</summary>
    public const int DisplayCharBudget = 24000;
    /// <summary>Max messages requested per history page when the user scrolls up.</summary>
    public const int HistoryPageLimit = 100;
    /// <summary>Suggested HydrateVisible page size for first paint and resync.</summary>
    public const int VisibleMessageLimit = 100;
    /// <summary>Inspect at most this much text for LOCAL/TGF or quote wrappers.</summary>
    public const int MediaScanCharBudget = 8000;
    /// <summary>Largest accepted client WebSocket frame.</summary>
    public const int SocketFrameByteLimit = 16_000_000;
    private const int MaxEnvelopeLayers = 8;
    public const string RunFailedPlaceholder = "The agent run failed before producing a reply.";
    public const string FailurePreview = "回复失败";

    /// <summary>Clip <paramref name="text"/> to <paramref name="maxChars"/> chars, appending a "…" marker.</summary>
    public static string Clip(string text, int maxChars)
    {
        if (text.Length <= maxChars)
        {
            return text;
        }

        return string.Concat(text.AsSpan(0, SafeCut(text, maxChars)), "\n…");
    }

    /// <summary>Cut position that never splits a surrogate pair.</summary>
    private static int SafeCut(string text, int limit)
    {
        var cut = Math.Min(limit, text.Length);
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
        {
            cut--;
        }

        return cut;
    }

    /// <summary>Clip stored content body. Full speech is served separately by TTS.</summary>
    public static string Stored(string text) => Clip(text, StoredCharBudget);

    /// <summary>Apply a streamed body prefix to <paramref name="existing"/> while preserving the global
    /// storage ceiling and replacement marker without materialising another 24 KB candidate.</summary>
    public static string AppendingStoredDelta(string incoming, string existing)
    {
        if (existing.Length >= StoredCharBudget) return existing;
        var budget = StoredCharBudget - existing.Length;
        if (budget <= 0 || incoming.Length == 0) return existing;
        if (incoming.Length <= budget) return existing + incoming;
        return string.Concat(existing.AsSpan(), incoming.AsSpan(0, SafeCut(incoming, budget)), "\n…");
    }

    // EllaRa-relayed utterances (group-chat turn-taking: "Agent: <name> | Model: <provider/model>\n\n<body>")
    // used to leak into the UI because none of the legacy internal-envelope regexes match them.
    [GeneratedRegex(@"^\s*Agent:\s*.+\|\s*Model:.+$", RegexOptions.Multiline)]
    private static partial Regex AgentModelLine { get; }
    public static string StableDigest(IEnumerable<string> components) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join('\0', components))));

    // Sanitized text is a pure function of the message text, so both results are memoized in
    // bounded tables.
    private static readonly TextMemo<string, string> SanitizedMemo = new(2048, StringComparer.Ordinal);

    /// <summary>Live entry count across both memos.</summary>
    public static int MemoEntries => SanitizedMemo.Count + InternalMemo.Count;

    /// <summary>Whether the sanitize memo holds <paramref name="text"/>.</summary>
    public static bool MemoHas(string text) => SanitizedMemo.Contains(text);

    /// <summary>Drop every memoized result.</summary>
    public static void ClearMemo()
    {
        SanitizedMemo.Clear();
        InternalMemo.Clear();
    }

    private readonly record struct InternalKey(string Text, EllaRa.Core.Protocol.MessageRole Role);
    private static readonly TextMemo<InternalKey, bool> InternalMemo = new(2048, null);

    public static string Sanitized(string text) => MessageQuote.Body(Cleaned(text));

    public static string QuotedLine(string text) => MessageQuote.Quote(Cleaned(text));

    /// <summary>Empty text skips the memo.</summary>
    private static string Cleaned(string text) =>
        text.Length == 0 ? string.Empty : SanitizedMemo.Value(text, SanitizedUncached);

    private static string SanitizedUncached(string text)
    {
        var cleaned = LocalWire.Unwrap(Stored(text));
        cleaned = StripInternalEnvelope(cleaned);
        cleaned = GroupChat.UnwrapRelayPrompt(cleaned);
        cleaned = StripLocalListing(cleaned);
        cleaned = AgentModelLine.Replace(cleaned, string.Empty);
        cleaned = ChannelEnvelope.VisibleText(cleaned);
        return Stored(cleaned.Trim());
    }

    public static string DisplayText(string text) => Clip(Sanitized(text), DisplayCharBudget);

    /// <summary>Hide the local listing footer from the conversation UI.</summary>
    public static string StripLocalListing(string text)
    {
        // Listing footer appended after the reply body
        foreach (var marker in new[] { "\n\n本机已列出", "\n本机已列出" })
        {
            var i = text.IndexOf(marker, StringComparison.Ordinal);
            if (i >= 0)
            {
                return text[..i].Trim();
            }
        }

        // Leading listing fallback.
        if (text.StartsWith("本机已列出", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        return text;
    }
}
