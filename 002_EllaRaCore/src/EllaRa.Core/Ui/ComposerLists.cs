using System.Text.RegularExpressions;

namespace EllaRa.Core.Ui;

/// <summary>
/// Outliner behaviour for the composer, as edit planning rather than an editor — the shell
/// supplies the buffer and the caret and applies whatever comes back, so every rule here is
/// testable against a plain string and the text box stays replaceable.
///
/// The composer writes its own <c>•</c> bullet while editing; <see cref="ToMarkdown"/> turns it
/// into Markdown's <c>- </c> on the way out.
/// </summary>
public static class ComposerLists
{
    /// <summary>The composer's own unordered marker, inserted in place of a typed <c>-</c>, <c>*</c>
    /// or <c>+</c> (and their full-width forms).</summary>
    public const string Bullet = "• ";

    /// <summary>The unit Tab adds to a list line's indentation, and the step Shift+Tab and an empty
    /// item's Enter take back.</summary>
    public const string Indent = "   ";

    private static readonly Regex Ordered = new(@"^(?<indent>[ \t]*)(?<num>[0-9]{1,9})\. ", RegexOptions.CultureInvariant);
    private static readonly Regex Unordered = new(@"^(?<indent>[ \t]*)• ", RegexOptions.CultureInvariant);
    private static readonly Regex Quote = new(@"^(?<indent>[ \t]*)> ", RegexOptions.CultureInvariant);

    /// <summary>Space after a marker typed at the line start: <c>-</c>, <c>*</c>, <c>+</c>,
    /// <c>－</c>, <c>＊</c> or <c>＋</c> become the composer's bullet, digits closed by <c>。</c>
    /// an ordered marker, and <c>》</c> or <c>＞</c> a quote. The indentation in front is kept.</summary>
    public static Edit? OnSpace(string text, int caret)
    {
        var start = LineStart(text, caret);
        var before = text[start..caret];
        // Only spaces and tabs are trimmed, the same characters the marker patterns take as
        // indentation.
        var body = before.TrimStart(' ', '\t');
        var indent = before[..^body.Length];

        if (body is "-" or "*" or "+" or "－" or "＊" or "＋")
        {
            var bullet = indent + Bullet;
            return new Edit(start, before.Length, bullet, start + bullet.Length);
        }
        // Digits closed by a full stop “。” become an ordered marker.
        if (body.Length >= 2 && body[^1] == '。' && body[..^1].All(char.IsAsciiDigit) && body.Length <= 10)
        {
            // The ten-character cap keeps this to nine digits, the most the Ordered pattern
            // accepts, so the marker written here is one Marker recognises again.
            var ordered = indent + body[..^1] + ". ";
            return new Edit(start, before.Length, ordered, start + ordered.Length);
        }
        if (body is "》" or "＞")
        {
            var quote = indent + "> ";
            return new Edit(start, before.Length, quote, start + quote.Length);
        }
        return null;
    }

    /// <summary>Enter at the end of a marked line: continue the list, or drop back to the margin.</summary>
    public static Edit? OnNewLine(string text, int caret)
    {
        var start = LineStart(text, caret);
        var end = LineEnd(text, caret);
        var line = text[start..end];
        var marker = Marker(line);
        // A caret still inside the marker gets no list handling.
        if (marker is null || caret - start < marker.Length) return null;

        if (line[marker.Length..].Trim().Length == 0)
        {
            // An EMPTY item steps back one level per keypress: an indented item loses one step of
            // indentation and keeps its marker (an ordered one its number); an item already at
            // the margin loses its marker.
            var indent = LeadingIndent(line);
            // The marker's own indentation is cut off so only the shortened one remains. For
            // example, "      2. " becomes "   2. " after one press.
            var rest = indent.Length > 0
                ? DropOneIndent(indent) + NextOf(marker, sameNumber: true)[indent.Length..]
                : string.Empty;
            return new Edit(start, line.Length, rest, start + rest.Length);
        }
        // A CONTINUATION keeps the item's own indentation: Enter inside a child stays in the child,
        // and an ordered marker counts up.
        var next = "\n" + NextOf(marker, sameNumber: false);
        // This inserts at the caret, so any text to its right moves onto the new item.
        return new Edit(caret, 0, next, caret + next.Length);
    }

    /// <summary>Backspace inside a line's own marker removes the whole marker, not a stray space.</summary>
    public static Edit? OnBackspace(string text, int caret)
    {
        var start = LineStart(text, caret);
        var line = text[start..LineEnd(text, caret)];
        var marker = Marker(line);
        // This only fires when the caret sits exactly after the marker. Anywhere else, Backspace
        // deletes a single character.
        if (marker is null || caret - start != marker.Length) return null;
        // ONE keystroke is ONE step back: the marker goes, its indentation stays.
        var rest = LeadingIndent(line);
        return new Edit(start, marker.Length, rest, start + rest.Length);
    }

    /// <summary>Tab indents the marked line by <see cref="Indent"/>, Shift+Tab outdents it by one
    /// step; the caret keeps its place in the text. An ordered marker restarts at 1 when it is
    /// indented.</summary>
    public static Edit? OnTab(string text, int caret, bool outdent)
    {
        var start = LineStart(text, caret);
        var line = text[start..LineEnd(text, caret)];
        var marker = Marker(line);
        if (marker is null) return null;               // Tab only does something on a list line

        var indent = LeadingIndent(line);
        string newIndent;
        if (outdent)
        {
            if (indent.Length == 0) return new Edit(start, 0, string.Empty, caret); // consumed, nothing to take back
            newIndent = DropOneIndent(indent);
        }
        else
        {
            newIndent = indent + Indent;                // ONE Indent per press, whatever the marker
        }

        var rest = marker[indent.Length..];
        // Indenting an ordered item starts a new child list at 1. Outdenting keeps its number.
        var next = newIndent + (Ordered.IsMatch(marker) && !outdent ? "1. " : rest);
        var delta = next.Length - marker.Length;
        // The caret shifts with the marker but never lands inside it. For example, Tab on "1. x"
        // with the caret at the line start gives "   1. x" and puts the caret after the new marker
        // at start + 6, not at start + 3.
        return new Edit(start, marker.Length, next, Math.Max(start + next.Length, caret + delta));
    }

    /// <summary>Map the composer's bullets to Markdown's <c>- </c>, each keeping the indentation in
    /// front of it. Everything else passes through, so it is safe to run on any outgoing text -
    /// including text that never went near the composer.</summary>
    public static string ToMarkdown(string text)
    {
        // Text with no bullet comes back as the same instance.
        if (string.IsNullOrEmpty(text) || !text.Contains('•')) return text;
        // On CRLF lines the '\r' stays at the end of each piece. The patterns anchor at the line
        // start, so Join writes the line endings back unchanged.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var m = Unordered.Match(lines[i]);
            if (m.Success)
            {
                var indent = m.Groups["indent"].Value;
                lines[i] = indent + "- " + lines[i][m.Length..];
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>The marker a line carries, if any — an ordered one (up to nine digits and a dot),
    /// the composer's bullet, or a quote, each with the indentation in front of it.</summary>
    public static string? Marker(string line)
    {
        foreach (var r in new[] { Ordered, Unordered, Quote })
        {
            var m = r.Match(line);
            if (m.Success) return m.Value;
        }
        return null;
    }

    /// <summary>What the NEXT item should carry: ordered lists count up and unordered keep their
    /// bullet, so the list reads the same before and after it was left.</summary>
    private static string NextOf(string marker, bool sameNumber)
    {
        var m = Ordered.Match(marker);
        // The Ordered pattern allows at most nine digits, so parsing and adding one cannot
        // overflow.
        return !m.Success ? marker
            : m.Groups["indent"].Value + (sameNumber ? long.Parse(m.Groups["num"].Value) : long.Parse(m.Groups["num"].Value) + 1) + ". ";
    }

    private static string LeadingIndent(string line)
    {
        var i = 0;
        while (i < line.Length && (line[i] is '\t' or ' ')) i++;
        return line[..i];
    }

    /// <summary>One step of outdent: a trailing tab, or else up to one <see cref="Indent"/> of
    /// spaces.</summary>
    private static string DropOneIndent(string indent) =>
        indent.EndsWith('\t') ? indent[..^1] : indent[..Math.Max(0, indent.Length - Indent.Length)];

    private static int LineStart(string text, int caret)
    {
        if (caret <= 0) return 0;
        // The search starts at caret - 1, so a caret just after '\n' counts as being on the next
        // line. The guard above keeps the start index from going negative.
        var cr = text.LastIndexOf('\n', caret - 1);
        return cr < 0 ? 0 : cr + 1;
    }

    private static int LineEnd(string text, int caret)
    {
        var cr = text.IndexOf('\n', caret);
        if (cr < 0) return text.Length;
        // The '\r' of a CRLF pair stays outside the line unless the caret is already past it. For
        // example, "ab\r\n" with caret 0 ends at 2.
        return cr > 0 && text[cr - 1] == '\r' && cr - 1 >= caret ? cr - 1 : cr;
    }

    /// <summary>
    /// One replacement the shell applies to its text box. <c>Start</c>/<c>Length</c> are character
    /// indexes as <c>TextBox.Text.Substring(Start, Length)</c> reads them, <c>Caret</c> where the
    /// caret belongs afterwards — nothing here writes the control itself.
    /// </summary>
    public readonly record struct Edit(int Start, int Length, string Text, int Caret);
}
