using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// An `@` the user is mid-way through typing: <see cref="Start"/> is the `@`,
/// <see cref="Length"/> reaches the caret, and <see cref="Filter"/> is what has
/// been typed after it.
/// </summary>
public sealed record MentionQuery(int Start, int Length, string Filter)
{
    public int End => Start + Length;
}

/// <summary>A message aimed at one member, with the `@name` already cut out.</summary>
public sealed record MentionTarget(AgentSummary Target, string Body);

/// <summary>
/// `@`-addressing inside a group, for the composer and the daemon alike.
/// </summary>
public static class Mentions
{
    /// <summary>
    /// The longest filter a mention query may carry, so an at sign followed by
    /// prose is not read as the beginning of one.
    /// </summary>
    public const int MaxFilterLength = 32;

    /// <summary>
    /// The query under the caret, or null when it sits in plain text.
    ///
    /// The caret counts as inside a query when it is touching the name being
    /// typed, so `@Aaa|` still reads as typing.
    /// </summary>
    public static MentionQuery? Detect(string text, int caret)
    {
        if (text.Length == 0)
            return null;

        var position = Math.Clamp(caret, 0, text.Length);
        var floor = Math.Max(0, position - MaxFilterLength - 1);
        var at = -1;
        for (var i = position - 1; i >= floor; i--)
        {
            var c = text[i];
            if (c == '@')
            {
                at = i;
                break;
            }
            // Any whitespace in front means the caret is not in a name, even if
            // an `@` sits further up the line.
            if (char.IsWhiteSpace(c))
                return null;
        }

        if (at < 0)
            return null;
        // Mid-word: `mail@exa|` is an address being typed, not a mention.
        if (at > 0 && IsHandleChar(text[at - 1]))
            return null;

        var filter = text[(at + 1)..position];
        return filter.Length <= MaxFilterLength ? new MentionQuery(at, position - at, filter) : null;
    }

    /// <summary>
    /// Candidates matching what has been typed after the `@`, prefix matches
    /// first. An empty filter matches everyone.
    /// </summary>
    public static IReadOnlyList<AgentSummary> Rank(IReadOnlyList<AgentSummary> candidates, string filter)
    {
        var needle = filter.Trim();
        if (needle.Length == 0)
            return candidates;

        var starts = new List<AgentSummary>();
        var contains = new List<AgentSummary>();
        foreach (var candidate in candidates)
        {
            if (Starts(candidate.Id, needle) || Starts(candidate.DisplayName, needle))
                starts.Add(candidate);
            else if (Has(candidate.Id, needle) || Has(candidate.DisplayName, needle))
                contains.Add(candidate);
        }

        starts.AddRange(contains);
        return starts;
    }

    /// <summary>
    /// Replaces the query with the chosen member's handle, returning the new
    /// text and where the caret should land.
    /// </summary>
    public static (string Text, int Caret) Commit(string text, MentionQuery query, string id)
    {
        var start = Math.Clamp(query.Start, 0, text.Length);
        var end = Math.Clamp(query.End, start, text.Length);
        var suffix = text[end..];
        var replacement = suffix.StartsWith(' ') || suffix.StartsWith('\n') || suffix.StartsWith('\r')
            ? $"@{id}"
            : $"@{id} ";
        return (string.Concat(text.AsSpan(0, start), replacement, suffix), start + replacement.Length);
    }

    /// <summary>
    /// The first roster member `text` addresses, with the `@name` stripped — or
    /// null when it addresses none.
    ///
    /// Names match case-insensitively, and on whole names rather than prefixes,
    /// so `@Datasheetsss` does not reach an agent called Data.
    /// </summary>
    public static MentionTarget? Resolve(string text, IReadOnlyList<AgentSummary> roster, bool hasAttachments = false)
    {
        if (text.Length == 0 || roster.Count == 0)
            return null;

        for (var at = text.IndexOf('@'); at >= 0; at = text.IndexOf('@', at + 1))
        {
            if (at > 0 && IsHandleChar(text[at - 1]))
                continue;

            var match = Match(text, at, roster);
            if (match is not { } hit)
                continue;

            var body = Splice(text, at, at + 1 + hit.Length);
            // `@ann` with nothing typed and nothing attached is an address
            // with nothing to deliver.
            if (body.Length == 0 && !hasAttachments)
                return null;
            return new MentionTarget(hit.Target, body);
        }

        return null;
    }

    private static (AgentSummary Target, int Length)? Match(
        string text, int at, IReadOnlyList<AgentSummary> roster)
    {
        (AgentSummary Target, int Length)? best = null;
        foreach (var agent in roster)
        {
            foreach (var name in (string[])[agent.Id, agent.DisplayName])
            {
                if (name.Length == 0 || best is { } current && name.Length <= current.Length)
                    continue;
                if (!Fits(text, at + 1, name))
                    continue;
                // Strictly longer wins, so on a tie the earlier match stands.
                best = (agent, name.Length);
            }
        }

        return best;
    }

    /// <summary>True when `name` occupies `start..` on its own, not inset within a longer handle.</summary>
    private static bool Fits(string text, int start, string name)
    {
        if (start + name.Length > text.Length
            || !text.AsSpan(start, name.Length).Equals(name, StringComparison.OrdinalIgnoreCase))
            return false;

        var after = start + name.Length;
        return after >= text.Length || !IsHandleChar(text[after]);
    }

    /// <summary>The body left over once a member is cut out of the middle of `text`.</summary>
    private static string Splice(string text, int start, int end) =>
        (text[..start] + text[end..].TrimStart(' ', '\t')).Trim();

    private static bool IsHandleChar(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '+';

    private static bool Starts(string value, string needle) =>
        value.StartsWith(needle, StringComparison.OrdinalIgnoreCase);

    private static bool Has(string value, string needle) =>
        value.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
