/*
 * Turns chat message text into a list of blocks (paragraphs, fenced code, rules, headings, quotes,
 * bullet and numbered items, tables) and, inside them, styled inline spans. Parse walks the lines
 * once and collects ordinary lines into a pending paragraph, which is flushed when another block
 * starts, when a blank line appears, or at the end of input. The text of each block goes through
 * ParseInline. ParseInline runs the recursive Walk, which adds style flags as it descends into
 * links, strike, bold and italic, and then Merge joins neighbouring spans with identical
 * attributes. Mentions are matched against an optional member list plus fixed everyone aliases,
 * and the longest match wins. Every member is static and no mutable state is shared between calls.
 */
namespace EllaRa.Core.Chat;

/// Parses the markdown the chat formats rely on into blocks and inline spans.
public static class MarkdownDocument
{
    /// Returns false when every block is a plain paragraph with no inline markup, so the
    /// caller can draw the message as ordinary text.
    public static bool LooksLikeMarkdown(string text)
    {
        // The whole text is parsed just to answer the question. Null or empty text yields no
        // blocks, so it returns false.
        foreach (var block in Parse(text))
        {
            // Any non-paragraph block counts as markup, so a lone "---" line (a Rule block)
            // returns true.
            if (block.Kind != MarkdownBlockKind.Paragraph)
                return true;
            foreach (var span in block.Spans)
                if (span.Style != MarkdownStyle.None || span.Href is not null)
                    return true;
        }
        return false;
    }

    public static IReadOnlyList<MarkdownBlock> Parse(string text) => Parse(text, null);

    public static IReadOnlyList<MarkdownBlock> Parse(string text, IReadOnlyList<MentionName>? mentions)
    {
        var blocks = new List<MarkdownBlock>();
        // Null and empty input give an empty list rather than a single empty paragraph.
        if (string.IsNullOrEmpty(text))
            return blocks;

        // Line endings are normalised first so a single split on '\n' works for CRLF and CR input.
        // A trailing newline produces a final empty line, which only flushes the paragraph.
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        var paragraph = new List<string>();
        // Joins the pending lines with '\n', so line breaks inside a paragraph survive as text in
        // its spans. Clearing afterwards keeps each line in exactly one paragraph.
        void FlushParagraph()
        {
            if (paragraph.Count == 0)
                return;
            blocks.Add(new MarkdownBlock
            {
                Kind = MarkdownBlockKind.Paragraph,
                Spans = ParseInline(string.Join('\n', paragraph), mentions),
            });
            paragraph.Clear();
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Only spaces are stripped and counted as indent. A leading tab stays part of the
            // trimmed text.
            var trimmed = line.TrimStart(' ');
            var indent = line.Length - trimmed.Length;

            // Fenced code: no inline rule runs inside, so markup there is literal.
            if (FenceLength(trimmed) is { } fence)
            {
                FlushParagraph();
                // Fences are tested before the indent limit, so they open at any indentation. The
                // closing line must use the same character, be at least as long, and carry nothing
                // else. For example, after "````py" (fence 4, language "py"), a "```" line is body
                // text because 3 < 4.
                var marker = trimmed[0];
                var language = trimmed[fence..].Trim();
                var body = new List<string>();
                var closed = false;
                // The i++ in the initializer skips the opening line. On a close, break leaves i on
                // the closing line and the outer i++ steps past it. With no closer, every
                // remaining line becomes body, Closed stays false and the outer loop ends. Body
                // lines keep their original indentation.
                for (i++; i < lines.Length; i++)
                {
                    var candidate = lines[i].TrimStart(' ');
                    if (FenceLength(candidate) is { } closing && candidate[0] == marker
                        && closing >= fence && candidate[closing..].Trim().Length == 0)
                    {
                        closed = true;
                        break;
                    }
                    body.Add(lines[i]);
                }
                blocks.Add(new MarkdownBlock
                {
                    Kind = MarkdownBlockKind.Code,
                    Text = string.Join('\n', body),
                    Language = language,
                    Closed = closed,
                });
                continue;
            }

            // This check comes after the fence test, so blank lines inside a fence are body text;
            // here they only end a paragraph.
            if (trimmed.Length == 0)
            {
                FlushParagraph();
                continue;
            }

            // Lines indented four or more spaces skip every block test below and join paragraph
            // text. The rule test runs before the bullet test, so "* * *" becomes a rule, not a
            // bullet.
            if (indent < 4 && IsRule(trimmed))
            {
                FlushParagraph();
                blocks.Add(new MarkdownBlock { Kind = MarkdownBlockKind.Rule });
                continue;
            }

            // Closing hashes are dropped: "## Title ##" gives level 2, then " Title ##" trims to
            // "Title ##", loses its hashes to "Title ", and ends as "Title".
            if (indent < 4 && HeadingLevel(trimmed) is { } level)
            {
                FlushParagraph();
                blocks.Add(new MarkdownBlock
                {
                    Kind = MarkdownBlockKind.Heading,
                    Level = level,
                    Spans = ParseInline(trimmed[level..].Trim().TrimEnd('#').TrimEnd(), mentions),
                });
                continue;
            }

            // Consecutive '>' lines form one quote, and continuation lines may have any indent.
            // Only one '>' and the spaces after it are removed, so ">> a" keeps "> a" as text.
            // Quote content is parsed inline only, never as nested blocks.
            if (indent < 4 && trimmed.StartsWith('>'))
            {
                FlushParagraph();
                var body = new List<string>();
                while (i < lines.Length)
                {
                    var candidate = lines[i].TrimStart(' ');
                    if (!candidate.StartsWith('>'))
                        break;
                    body.Add(candidate[1..].TrimStart(' '));
                    i++;
                }
                // The loop leaves i on the first non-quote line (or past the end). Stepping back
                // lets the outer i++ revisit that line instead of skipping it.
                i--;
                blocks.Add(new MarkdownBlock
                {
                    Kind = MarkdownBlockKind.Quote,
                    Spans = ParseInline(string.Join('\n', body), mentions),
                });
                continue;
            }

            // Level is indent / 2, so 0–1 spaces give level 0 and 2–3 spaces give level 1. Because
            // indent is below 4, no higher level occurs.
            if (indent < 4 && BulletBody(trimmed) is { } bullet)
            {
                FlushParagraph();
                blocks.Add(new MarkdownBlock
                {
                    Kind = MarkdownBlockKind.BulletItem,
                    Level = indent / 2,
                    Spans = ParseInline(bullet, mentions),
                });
                continue;
            }

            // Marker keeps the digits and their delimiter, so "12) x" stores "12)" and body "x".
            if (indent < 4 && OrderedBody(trimmed) is { } numbered)
            {
                FlushParagraph();
                blocks.Add(new MarkdownBlock
                {
                    Kind = MarkdownBlockKind.OrderedItem,
                    Level = indent / 2,
                    Marker = numbered.Marker,
                    Spans = ParseInline(numbered.Body, mentions),
                });
                continue;
            }

            // A '|' line becomes a table only when the next line is a separator. Otherwise it
            // falls through to paragraph text.
            if (indent < 4 && trimmed.StartsWith('|') && i + 1 < lines.Length
                && IsTableSeparator(lines[i + 1]))
            {
                FlushParagraph();
                var rows = new List<MarkdownRow>
                {
                    new(SplitCells(trimmed, mentions), IsHeader: true),
                };
                // Skips the header and separator lines. Body rows run while lines start with '|'
                // after leading spaces, and i-- plays the same role as in the quote branch.
                i += 2;
                for (; i < lines.Length && lines[i].TrimStart(' ').StartsWith('|'); i++)
                {
                    rows.Add(new(SplitCells(lines[i].TrimStart(' '), mentions), IsHeader: false));
                }
                i--;
                blocks.Add(new MarkdownBlock { Kind = MarkdownBlockKind.Table, Rows = rows });
                continue;
            }

            // The untrimmed line is kept, so its leading spaces reach the inline parser as plain
            // text.
            paragraph.Add(line);
        }
        // Flushes a paragraph that runs to the end of input.
        FlushParagraph();
        return blocks;
    }

    public static IReadOnlyList<MarkdownSpan> ParseInline(string text) => ParseInline(text, null);

    public static IReadOnlyList<MarkdownSpan> ParseInline(string text, IReadOnlyList<MentionName>? mentions)
    {
        var spans = new List<MarkdownSpan>();
        // The top-level walk starts with no style and no link target.
        Walk(text, MarkdownStyle.None, null, spans, mentions);
        return Merge(spans);
    }

    /// Cuts text into plain and mention runs without applying any other markup, so every
    /// character outside a mention stays literal.
    public static IReadOnlyList<MarkdownSpan> SplitMentions(string text, IReadOnlyList<MentionName>? mentions)
    {
        // Null or empty text returns an empty list.
        var output = new List<MarkdownSpan>();
        if (string.IsNullOrEmpty(text))
            return output;

        var run = new System.Text.StringBuilder();
        var i = 0;
        while (i < text.Length)
        {
            // hit.End is exclusive, so the mention span includes the '@'. It gets the same
            // Mention|Bold flags Walk gives a mention outside any other style.
            if (text[i] == '@' && MatchMention(text, i, mentions) is { } hit)
            {
                if (run.Length > 0)
                {
                    output.Add(new MarkdownSpan(run.ToString(), MarkdownStyle.None, null, null));
                    run.Clear();
                }
                output.Add(new MarkdownSpan(text[i..hit.End], MarkdownStyle.Mention | MarkdownStyle.Bold,
                    null, hit.Id));
                i = hit.End;
                continue;
            }
            run.Append(text[i]);
            i++;
        }
        if (run.Length > 0)
            output.Add(new MarkdownSpan(run.ToString(), MarkdownStyle.None, null, null));
        return output;
    }

    private static void Walk(string text, MarkdownStyle style, string? href,
        List<MarkdownSpan> output, IReadOnlyList<MentionName>? mentions)
    {
        // Plain characters pile up here and are flushed whenever a formatter is about to
        // open or close, so adjacent text outside any marker comes out as one span.
        var plain = new System.Text.StringBuilder();
        // Flush uses this call's own style and href. Each nested Walk has its own buffer, so text
        // never picks up the wrong formatting.
        void Flush()
        {
            if (plain.Length > 0)
            {
                output.Add(new MarkdownSpan(plain.ToString(), style, href, null));
                plain.Clear();
            }
        }

        var i = 0;
        while (i < text.Length)
        {
            // The rules below are tried in a fixed order (escape, mention, code span, link,
            // strike, bold, italic, autolink), and the first that matches consumes the text. A
            // character none of them claims is appended as plain text.
            var c = text[i];

            // A backslash before punctuation means that character, nothing more.
            if (c == '\\' && i + 1 < text.Length && IsEscapable(text[i + 1]))
            {
                // "\*" yields a plain "*". A backslash before a non-escapable character falls
                // through to the end and stays literal.
                plain.Append(text[i + 1]);
                i += 2;
                continue;
            }

            // A mention inside a link stays a plain link, so taps are never ambiguous.
            if (c == '@' && href is null && MatchMention(text, i, mentions) is { } hit)
            {
                // A mention span never carries a link target. It keeps the enclosing style, for
                // example bold or strike, and adds the mention flags.
                Flush();
                output.Add(new MarkdownSpan(text[i..hit.End],
                    style | MarkdownStyle.Mention | MarkdownStyle.Bold, null, hit.Id));
                i = hit.End;
                continue;
            }

            // Code span: content is literal, so none of the emphasis rules below run
            // inside it.
            if (c == '`')
            {
                // The closer must be a run of exactly the same length, so in "``a`b``" the single
                // backtick is content. An unmatched run is not consumed whole: one backtick falls
                // through as plain text, and a shorter run starting at the next backtick may still
                // pair.
                var fence = RunLength(text, i, '`');
                var close = FindRun(text, i + fence, '`', fence);
                if (close >= 0)
                {
                    Flush();
                    var code = text[(i + fence)..close];
                    // One space is stripped from each side only when both are present and the
                    // content is longer than one character, so "`` `x` ``" yields "`x`".
                    if (code.Length > 1 && code[0] == ' ' && code[^1] == ' ')
                        code = code[1..^1];
                    output.Add(new MarkdownSpan(code, style | MarkdownStyle.Code, href, null));
                    i = close + fence;
                    continue;
                }
            }

            // Inline link: [label](url). The label is parsed for markup; the target is
            // taken literally.
            if (c == '[' && href is null && TryLink(text, i, out var label, out var target, out var end))
            {
                Flush();
                // The label is walked with the target as href. That disables mentions, nested
                // links and autolinks inside it, while code and emphasis in the label keep the
                // target.
                Walk(label, style | MarkdownStyle.Link, target, output, mentions);
                i = end;
                continue;
            }

            // Only a double tilde opens strike. A single '~' finds no delimiter and stays plain.
            if (c == '~' && Delimited(text, i, "~~") is { } strike)
            {
                Flush();
                Walk(strike.Content, style | MarkdownStyle.Strike, href, output, mentions);
                i = strike.Next;
                continue;
            }

            // Bold is tried before italic, so "**" is not read as two italic markers. For example,
            // "**a****b**" yields two bold spans "a" and "b", which Merge later joins into "ab".
            if ((c == '*' || c == '_') && i + 1 < text.Length && text[i + 1] == c
                && Delimited(text, i, new string(c, 2)) is { } strong)
            {
                Flush();
                Walk(strong.Content, style | MarkdownStyle.Bold, href, output, mentions);
                i = strong.Next;
                continue;
            }

            // A single marker is tried only after the double form fails, and '_' must also pass
            // the word-boundary rule in CanOpenSingle.
            if ((c == '*' || c == '_') && CanOpenSingle(text, i, c)
                && Delimited(text, i, c.ToString()) is { } emphasis)
            {
                Flush();
                Walk(emphasis.Content, style | MarkdownStyle.Italic, href, output, mentions);
                i = emphasis.Next;
                continue;
            }

            // The case check on 'h' is a cheap filter before AutoLinkEnd tests the full scheme.
            // The rule is last and only runs outside links.
            if (href is null && (c == 'H' || c == 'h') && AutoLinkEnd(text, i) is { } urlEnd)
            {
                Flush();
                var url = text[i..urlEnd];
                output.Add(new MarkdownSpan(url, style | MarkdownStyle.Link, url, null));
                i = urlEnd;
                continue;
            }

            plain.Append(c);
            i++;
        }
        Flush();
    }

    private static IReadOnlyList<MarkdownSpan> Merge(List<MarkdownSpan> spans)
    {
        var merged = new List<MarkdownSpan>();
        foreach (var span in spans)
        {
            // Empty spans are dropped so renderers never receive zero-length runs.
            if (span.Text.Length == 0)
                continue;
            // Neighbours join only when style, target and mention id all match. Code and mention
            // spans are never joined, so each keeps its own boundaries.
            if (merged.Count > 0 && merged[^1].Style == span.Style
                && merged[^1].Href == span.Href
                && merged[^1].MentionId == span.MentionId
                && !span.Style.HasFlag(MarkdownStyle.Code) && !span.Style.HasFlag(MarkdownStyle.Mention))
            {
                merged[^1] = merged[^1] with { Text = merged[^1].Text + span.Text };
                continue;
            }
            merged.Add(span);
        }
        return merged;
    }

    // Human spellings of "notify everyone", accepted in addition to the group's own
    // sentinel.
    private static readonly string[] EveryoneAliases = ["everyone", "all", "所有人", "全员", "大家"];

    /// <summary>
    /// <c>Id</c> is null when the handle names everyone.
    /// </summary>
    private readonly record struct MentionHit(string? Id, int End);

    private static MentionHit? MatchMention(string text, int at, IReadOnlyList<MentionName>? mentions)
    {
        // An '@' right after a handle character is not a mention, so "user@all" stays text.
        if (at > 0 && IsHandleChar(text[at - 1]))
            return null;
        var start = at + 1;
        if (start >= text.Length)
            return null;
        MentionHit? best = null;
        var bestLength = 0;
        // Member names are trimmed and compared case-insensitively, and only a strictly longer
        // match replaces the current best. So an earlier member wins over a later one of equal
        // length, and a member named "all" wins over the alias.
        if (mentions is not null)
        {
            foreach (var member in mentions)
            {
                var name = member.Name.Trim();
                if (name.Length == 0 || name.Length <= bestLength
                    || !FitsMention(text, start, name))
                    continue;
                best = new MentionHit(member.Id, start + name.Length);
                bestLength = name.Length;
            }
        }
        // An alias must be strictly longer than the best member match to win, and it yields a null
        // id.
        foreach (var alias in EveryoneAliases)
        {
            if (alias.Length <= bestLength || !FitsMention(text, start, alias))
                continue;
            best = new MentionHit(null, start + alias.Length);
            bestLength = alias.Length;
        }
        return best;
    }

    private static bool FitsMention(string text, int start, string name)
    {
        // The name must fit inside the text and match ignoring case with ordinal rules.
        if (start + name.Length > text.Length
            || !text.AsSpan(start, name.Length).Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase))
            return false;
        // Handle characters are ASCII only, so a CJK alias such as "大家" still matches when more
        // CJK text follows directly.
        var after = start + name.Length;
        return after >= text.Length || !IsHandleChar(text[after]);
    }

    // A mention must not run into a neighbouring handle character, so `@Alice` does not
    // match inside `@Aliceville`.
    private static bool IsHandleChar(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '+';

    /// <summary>Scans for a closing delimiter and applies flanking checks.</summary>
    private static Delimit? Delimited(string text, int start, string delimiter)
    {
        // The delimiter must begin exactly at start, otherwise nothing is delimited.
        if (!text.AsSpan(start).StartsWith(delimiter, StringComparison.Ordinal))
            return null;

        var openEnd = start + delimiter.Length;
        // An opener followed by space is not emphasis — "2 * 3 * 4" must survive intact.
        if (openEnd >= text.Length || char.IsWhiteSpace(text[openEnd]))
            return null;

        // The scan takes the leftmost valid closer. A closer directly after the opener (empty
        // content) or after whitespace is skipped, so "*a *b*" closes at the last '*' with content
        // "a *b".
        for (var i = openEnd; i + delimiter.Length <= text.Length; i++)
        {
            // This skips the character after a backslash, so an escaped marker cannot close the
            // span.
            if (text[i] == '\\') { i++; continue; }     // an escaped marker never closes
            if (!text.AsSpan(i).StartsWith(delimiter, StringComparison.Ordinal))
                continue;
            if (i == openEnd || char.IsWhiteSpace(text[i - 1]))
                continue;

            // For `_`, the closer must not sit inside a word — `snake_case 里` keeps its
            // underscores, where `*` is allowed to end mid-word.
            if (delimiter[0] == '_' && i + delimiter.Length < text.Length
                && IsWordChar(text[i + delimiter.Length]))
                continue;

            // Content excludes both delimiters, and Next points just past the closer, where the
            // caller resumes.
            return new Delimit(text[openEnd..i], i + delimiter.Length);
        }
        return null;
    }

    /// <summary>
    /// <c>_</c> cannot open when the position after a previous word char — that is what keeps
    /// <c>snake_case</c> and file names intact. <c>*</c> may open anywhere it has a closer.
    /// </summary>
    private static bool CanOpenSingle(string text, int index, char delimiter)
    {
        // '*' has no word-boundary rule at the opener, so "a*b*c" italicises "b".
        if (delimiter == '*')
            return true;
        return index == 0 || !IsWordChar(text[index - 1]);
    }

    /// <summary>
    /// Parses <c>[label](target)</c> with balanced brackets in the label, so links may
    /// carry emphasis.
    /// </summary>
    private static bool TryLink(string text, int start, out string label, out string url, out int next)
    {
        // The out values are set up front because the method can return false at several points.
        // Walk only reads them when the result is true.
        label = string.Empty;
        url = string.Empty;
        next = start;

        var closeBracket = -1;
        var depth = 0;
        // Escaped characters are skipped, and the label ends at the ']' that brings depth back to
        // zero. For example, "[a [b] c](u)" gives the label "a [b] c".
        for (var i = start; i < text.Length; i++)
        {
            if (text[i] == '\\') { i++; continue; }
            if (text[i] == '[') depth++;
            else if (text[i] == ']')
            {
                depth--;
                if (depth == 0) { closeBracket = i; break; }
            }
        }
        // The '(' must follow the ']' immediately, so "[x] (u)" is not a link.
        if (closeBracket < 0 || closeBracket + 1 >= text.Length || text[closeBracket + 1] != '(')
            return false;

        var closeParen = -1;
        var parenDepth = 0;
        for (var i = closeBracket + 2; i < text.Length; i++)
        {
            if (text[i] == '(') parenDepth++;
            else if (text[i] == ')')
            {
                if (parenDepth == 0) { closeParen = i; break; }
                parenDepth--;
            }
        }
        if (closeParen < 0)
            return false;

        label = text[(start + 1)..closeBracket];
        url = text[(closeBracket + 2)..closeParen].Trim();
        next = closeParen + 1;
        // A blank target such as "[x]()" rejects the link, and the text is then parsed as ordinary
        // characters.
        return url.Length > 0;
    }

    /// <summary>A bare <c>http(s)</c> URL.</summary>
    private static int? AutoLinkEnd(string text, int index)
    {
        if (index > 0 && IsWordChar(text[index - 1]))
            return null;
        // isScheme holds the prefix length: 8 for https, 7 for http, 0 for neither.
        var isScheme = text.AsSpan(index).StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? 8
            : text.AsSpan(index).StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? 7 : 0;
        if (isScheme == 0)
            return null;

        var end = index + isScheme;
        // The URL stops at a space or control character, a non-ASCII character, or an angle
        // bracket.
        while (end < text.Length && text[end] > ' ' && text[end] < 127 && text[end] is not ('<' or '>'))
            end++;
        // Trailing punctuation is sentence, not target.
        while (end > index + isScheme && ".,;:!?)]}".Contains(text[end - 1]))
            end--;
        return end > index + isScheme ? end : null;
    }

    private static int? FenceLength(string trimmed)
    {
        // The opener needs three or more backticks or tildes. Text after the run is the language
        // and is not checked here.
        if (trimmed.Length < 3 || trimmed[0] is not ('`' or '~'))
            return null;
        var run = RunLength(trimmed, 0, trimmed[0]);
        return run >= 3 ? run : null;
    }

    private static int? HeadingLevel(string trimmed)
    {
        // A space must follow the hashes, so "#tag", a lone "#" and seven hashes are not headings.
        var level = RunLength(trimmed, 0, '#');
        if (level is < 1 or > 6 || level >= trimmed.Length || trimmed[level] != ' ')
            return null;
        return level;
    }

    private static bool IsRule(string trimmed)
    {
        // trimmed is non-empty here because Parse handles blank lines before calling this method.
        // All markers must be the same character with only spaces between them, so "-*-" is not a
        // rule.
        var marker = trimmed[0];
        if (marker is not ('-' or '*' or '_'))
            return false;
        var count = 0;
        foreach (var c in trimmed)
        {
            if (c == marker) { count++; continue; }
            if (c != ' ')
                return false;
        }
        return count >= 3;
    }

    private static string? BulletBody(string trimmed)
    {
        // The marker needs a following space, so "-x" is not a bullet. A line of just "- " gives
        // an empty body.
        if (trimmed.Length < 2 || trimmed[0] is not ('-' or '*' or '+') || trimmed[1] != ' ')
            return null;
        return trimmed[2..].TrimStart(' ');
    }

    private static (string Marker, string Body)? OrderedBody(string trimmed)
    {
        // Up to nine digits are accepted, followed by '.' or ')' and a space. "1." alone fails
        // because no space follows.
        var digits = 0;
        while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits]))
            digits++;
        if (digits is 0 or > 9 || digits + 1 >= trimmed.Length)
            return null;
        if (trimmed[digits] is not ('.' or ')') || trimmed[digits + 1] != ' ')
            return null;
        return (trimmed[..(digits + 1)], trimmed[(digits + 2)..].TrimStart(' '));
    }

    private static bool IsTableSeparator(string line)
    {
        // Only dashes, colons, spaces and pipes may appear, and the three dashes are counted
        // across the whole line, not per column. So "| - | - |" with two dashes is rejected.
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('|'))
            return false;
        var dashes = 0;
        foreach (var c in trimmed)
        {
            if (c == '-') { dashes++; continue; }
            if (c is not (' ' or ':' or '|'))
                return false;
        }
        return dashes >= 3;
    }

    private static IReadOnlyList<IReadOnlyList<MarkdownSpan>> SplitCells(string line,
        IReadOnlyList<MentionName>? mentions = null)
    {
        // One leading pipe (guaranteed by the caller) and one trailing pipe are removed, so "| a |
        // b |" and "| a | b" both give cells "a" and "b". Rows are not padded to the header's cell
        // count.
        var row = line.Trim();
        row = row[1..];
        if (row.EndsWith('|'))
            row = row[..^1];

        var cells = new List<IReadOnlyList<MarkdownSpan>>();
        var current = new System.Text.StringBuilder();
        for (var i = 0; i < row.Length; i++)
        {
            // The backslash and the next character are both kept, so the later inline pass still
            // sees the escape.
            if (row[i] == '\\' && i + 1 < row.Length)
            {
                // Keep the escape for the inline pass; \| must not split the cell.
                current.Append(row[i]).Append(row[i + 1]);
                i++;
                continue;
            }
            if (row[i] == '|')
            {
                cells.Add(ParseInline(current.ToString().Trim(), mentions));
                current.Clear();
                continue;
            }
            current.Append(row[i]);
        }
        // The text after the last pipe becomes the final cell, even when empty.
        cells.Add(ParseInline(current.ToString().Trim(), mentions));
        return cells;
    }

    private static int RunLength(string text, int start, char c)
    {
        // Returns 0 when start is past the end or the character there differs.
        var end = start;
        while (end < text.Length && text[end] == c)
            end++;
        return end - start;
    }

    private static int FindRun(string text, int start, char c, int length)
    {
        // Runs of the wrong length are skipped whole (i += run - 1, plus the loop's i++). For
        // example, looking for length 2 in "a```b``" passes over the triple and returns 5.
        for (var i = start; i < text.Length; i++)
        {
            if (text[i] != c)
                continue;
            var run = RunLength(text, i, c);
            if (run == length)
                return i;
            i += run - 1;
        }
        return -1;
    }

    /// <summary>
    /// Unlike IsHandleChar, this counts Unicode letters and digits, so '_' next to CJK text also
    /// blocks underscore emphasis.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    // Only punctuation the inline grammar gives meaning to is escapable — a backslash in
    // front of a letter stays literal, so Windows paths survive.
    private static bool IsEscapable(char c) => "\\`*_{}[]()#+-.!|~>".Contains(c);

    /// <summary>
    /// Next is the index just past the closing delimiter.
    /// </summary>
    private readonly record struct Delimit(string Content, int Next);
}
