using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// Incremental Markdown parse result. Blocks produced for the unchanged
/// prefix (<see cref="StableCount"/> blocks) are reused by reference,
/// so downstream identity-based diffing can keep existing controls.
/// </summary>
public sealed record MarkdownParseResult(
    IReadOnlyList<MarkdownBlock> Blocks,
    int StableCount,
    bool PrefixReused);

/// <summary>
/// Per-message incremental parse cache with a bounded LRU. Parsing cost for
/// streamed messages drops from O(n^2) to roughly O(n).
/// </summary>
public sealed class MarkdownIncrementalCache
{
    public static MarkdownIncrementalCache Shared { get; } = new(capacity: 256);

    private sealed class Entry
    {
        public string StableText = string.Empty;
        public List<MarkdownBlock> StableBlocks = new();
        public IReadOnlyList<MentionName>? Mentions;
        public LinkedListNode<string>? Node;
    }

    private readonly int _capacity;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _lru = new();
    private readonly object _gate = new();

    public MarkdownIncrementalCache(int capacity)
    {
        _capacity = Math.Max(1, capacity);
    }

    public int Count
    {
        get
        {
            lock (_gate) return _entries.Count;
        }
    }

    public MarkdownParseResult Parse(string key, string text, IReadOnlyList<MentionName> mentions)
    {
        var normalized = (text ?? string.Empty).ReplaceLineEndings("\n");
        if (string.IsNullOrEmpty(key)) return ParseFresh(normalized, mentions);

        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry))
            {
                entry = new Entry();
                _entries[key] = entry;
                entry.Node = _lru.AddFirst(key);
                while (_entries.Count > _capacity)
                {
                    var lruNode = _lru.Last;
                    if (lruNode is null) break;
                    _entries.Remove(lruNode.Value);
                    _lru.RemoveLast();
                }
            }
            else if (entry.Node is not null)
            {
                _lru.Remove(entry.Node);
                _lru.AddFirst(entry.Node);
            }

            // New content must start with the previous prefix (same mention
            // context); otherwise everything is reparsed from scratch.
            var prefixReused = entry.StableText.Length > 0
                && ReferenceEquals(entry.Mentions, mentions)
                && normalized.StartsWith(entry.StableText, StringComparison.Ordinal);
            if (!prefixReused)
            {
                entry.StableText = string.Empty;
                entry.StableBlocks = new List<MarkdownBlock>();
                entry.Mentions = mentions;
            }

            var oldMark = entry.StableText.Length;
            var newMark = LastStableBoundary(normalized, oldMark);
            if (newMark > oldMark)
            {
                entry.StableBlocks.AddRange(
                    MarkdownDocument.Parse(normalized[oldMark..newMark], mentions));
                entry.StableText = normalized[..newMark];
            }

            var blocks = new List<MarkdownBlock>(entry.StableBlocks);
            blocks.AddRange(MarkdownDocument.Parse(normalized[entry.StableText.Length..], mentions));
            return new MarkdownParseResult(blocks, entry.StableBlocks.Count, prefixReused);
        }
    }

    /// <summary>Drops any cached parse state for a stream-item key.</summary>
    public void Forget(string key)
    {
        lock (_gate)
        {
            if (_entries.Remove(key, out var entry) && entry.Node is not null)
                _lru.Remove(entry.Node);
        }
    }

    private static MarkdownParseResult ParseFresh(string text, IReadOnlyList<MentionName> mentions)
    {
        var mark = LastStableBoundary(text, 0);
        var stableBlocks = mark > 0
            ? (IReadOnlyList<MarkdownBlock>)MarkdownDocument.Parse(text[..mark], mentions)
            : Array.Empty<MarkdownBlock>();
        var full = new List<MarkdownBlock>(stableBlocks);
        full.AddRange(MarkdownDocument.Parse(text[mark..], mentions));
        return new MarkdownParseResult(full, stableBlocks.Count, PrefixReused: false);
    }

    /// <summary>
    /// Position just past the last blank line at which text[..mark] is safe to
    /// parse as whole blocks on its own, skipping blank lines inside an
    /// unterminated fenced code block.
    /// </summary>
    public static int LastStableBoundary(string text, int start)
    {
        var mark = start;
        var searchFrom = start;
        var fenceChar = '\0';
        var fenceLength = 0;

        while (searchFrom < text.Length)
        {
            var newline = text.IndexOf('\n', searchFrom);
            if (newline < 0) break;
            var lineStart = searchFrom;
            var lineLength = newline - lineStart;

            var trimmed = text.AsSpan(lineStart, lineLength).TrimStart(' ');
            var fence = Fence(trimmed);
            if (fenceLength > 0)
            {
                // A candidate closer must carry no info string.
                if (fence >= fenceLength && trimmed[0] == fenceChar)
                {
                    if (trimmed[fence..].Trim().Length == 0) fenceLength = 0;
                }
            }
            else if (fence > 0)
            {
                fenceChar = trimmed[0];
                fenceLength = fence;
            }
            else if (trimmed.Length == 0)
            {
                mark = newline + 1;
            }

            searchFrom = newline + 1;
        }

        return mark;
    }

    private static int Fence(ReadOnlySpan<char> trimmed)
    {
        if (trimmed.Length < 3 || (trimmed[0] is not '`' and not '~')) return 0;
        var count = 0;
        while (count < trimmed.Length && trimmed[count] == trimmed[0]) count++;
        return count >= 3 ? count : 0;
    }
}
