namespace EllaRa.Core.Protocol;

/// <summary>
/// Normalize and summarize the agent-editable persona fields: title, long-form description
/// and freeform tags. Pure leaf module so it's unit-testable.
/// </summary>
public static class AgentPersona
{
    public const int NameLimit = 40;
    public const int TitleLimit = 80;
    public const int DescriptionLimit = 2000;
    public const int TagLimit = 8;
    public const int TagLengthLimit = 24;

    /// <summary>Max characters of a paragraph pulled into a single list/chip summary.</summary>
    public const int SummaryDescriptionLimit = 120;

    public const string DiscardTitle = "放弃未保存的修改？";
    public const string DiscardBody = "关掉之后，这次改的名称、头衔、描述和标签都不会保存。";

    // Chinese list delimiters alongside ASCII ones and whitespace.
    private static readonly char[] TagSeparators = new[] { ',', '，', '、', ';', '；', ' ', '\t', '\n', '\r' };

    /// <summary>
    /// Trims the value (null counts as empty) and cuts it to at most <paramref name="limit"/> characters.
    /// </summary>
    public static string Clip(string? value, int limit)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length <= limit ? text : text[..limit];
    }

    /// <summary>Tags from one freeform line: split, strip leading '#', dedupe, cap.</summary>
    public static IReadOnlyList<string> SplitTags(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tags = new List<string>();
        foreach (var raw in line.Split(TagSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            var tag = Clip(raw.TrimStart('#'), TagLengthLimit);
            if (tag.Length == 0 || !seen.Add(tag)) continue;
            tags.Add(tag);
            if (tags.Count >= TagLimit) break;
        }
        return tags;
    }

    public static string JoinTags(IEnumerable<string> tags)
    {
        return string.Join("、", tags);
    }

    /// <summary>Canonical display form of a raw line, so open-time prefill matches the read summary.</summary>
    public static string NormalizeTagLine(string? line)
    {
        return JoinTags(SplitTags(line));
    }

    /// <summary>True once the editor differs from the opened values (leave-guard gate).</summary>
    public static bool DraftChanged((string Name, string Title, string Description, string TagLine) original,
                                   (string Name, string Title, string Description, string TagLine) current)
    {
        return !string.Equals(original.Name?.Trim() ?? string.Empty, current.Name?.Trim() ?? string.Empty, StringComparison.Ordinal)
            || !string.Equals(original.Title?.Trim() ?? string.Empty, current.Title?.Trim() ?? string.Empty, StringComparison.Ordinal)
            || !string.Equals(original.Description?.Trim() ?? string.Empty, current.Description?.Trim() ?? string.Empty, StringComparison.Ordinal)
            || NormalizeTagLine(original.TagLine) != NormalizeTagLine(current.TagLine);
    }

    /// <summary>
    /// One-line discovery summary for lists/chips: title, then a capped slice of the long
    /// description, then tags as #hashtags. Empty when there is nothing to show.
    /// </summary>
    public static string Summarize(string? title, string? description, string? tagLine)
    {
        var parts = new List<string>();
        var titleText = Clip(title, TitleLimit);
        if (titleText.Length > 0) parts.Add(titleText);
        var descText = Clip(description, DescriptionLimit);
        if (descText.Length > 0)
            parts.Add(descText.Length <= SummaryDescriptionLimit
                ? descText
                : descText[..SummaryDescriptionLimit] + "…");
        var tags = SplitTags(tagLine);
        if (tags.Count > 0) parts.Add(string.Join(" ", tags.Select(t => "#" + t)));
        return string.Join(" · ", parts);
    }
}
