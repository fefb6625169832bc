using System.Collections.Generic;
using System.Net;
using System.Text;
using EllaRa.Core.Chat;

namespace EllaRa.Core.Ui;

/// <summary>The block structure as HTML, for anywhere plain text cannot carry
/// it - the copied row, which the clipboard receives as text/html beside the
/// verbatim markdown.
///
/// Returns an empty string when [markdown] is blank. Callers put it only on
/// the clipboard's HTML channel and leave text/plain as the raw source.
///
/// The parse is [MarkdownDocument], so the clipboard follows the same block
/// structure as the display. The styles are inline rather than a <style>
/// block. Links are carried over only for http, https and mailto.</summary>
public static class MarkdownHtml
{
    // One bordered cell, shared by every row.
    const string CellStyle = "border:1px solid #ccc;padding:4px 8px";

    /// <summary>Strips the inline code markers, parses the markdown and writes
    /// each block as its HTML element; lists nest by the items' levels.</summary>
    public static string Render(string markdown)
    {
        var text = InlineCode.Strip(markdown ?? string.Empty);
        if (text.Trim().Length == 0)
            return string.Empty;
        var blocks = MarkdownDocument.Parse(text);
        var html = new StringBuilder();
        // Open lists, innermost last: who each one is and how deep, so the run
        // that nests under a parent's own item is drawn inside that item rather
        // than as a sibling of it, and so the run that follows the indented one
        // returns to the parent instead of starting over at one.
        var lists = new Stack<(string Tag, int Level)>();
        // Closes every open list at or below the given level.
        void CloseLists(int downTo)
        {
            while (lists.Count > 0 && lists.Peek().Level >= downTo)
                html.Append("</li></").Append(lists.Pop().Tag).Append('>');
        }

        foreach (var block in blocks)
        {
            bool listItem = block.Kind is MarkdownBlockKind.BulletItem or MarkdownBlockKind.OrderedItem;
            // Everything but a list item ends the run, inside and out.
            if (!listItem)
            {
                CloseLists(0);
                if (html.Length > 0)
                    html.Append("\r\n");
            }

            switch (block.Kind)
            {
                case MarkdownBlockKind.Heading:
                {
                    int level = System.Math.Clamp(block.Level, 1, 6);
                    html.Append("<h").Append(level).Append('>')
                        .Append(Spans(block.Spans))
                        .Append("</h").Append(level).Append('>');
                    break;
                }
                case MarkdownBlockKind.Paragraph:
                    html.Append("<p>").Append(Spans(block.Spans)).Append("</p>");
                    break;
                case MarkdownBlockKind.Quote:
                    html.Append("<blockquote>").Append(Spans(block.Spans)).Append("</blockquote>");
                    break;
                case MarkdownBlockKind.Code:
                    html.Append("<pre><code");
                    if (block.Language.Length > 0)
                        html.Append(" class=\"language-").Append(Encode(block.Language)).Append('"');
                    html.Append('>').Append(Encode(block.Text)).Append("</code></pre>");
                    break;
                case MarkdownBlockKind.Rule:
                    html.Append("<hr>");
                    break;
                case MarkdownBlockKind.Table:
                    html.Append("<table style=\"border-collapse:collapse\">");
                    foreach (var row in block.Rows)
                    {
                        var tag = row.IsHeader ? "th" : "td";
                        html.Append("<tr>");
                        foreach (var cell in row.Cells)
                            html.Append('<').Append(tag).Append(" style=\"")
                                .Append(CellStyle).Append("\">")
                                .Append(Spans(cell))
                                .Append("</").Append(tag).Append('>');
                        html.Append("</tr>");
                    }
                    html.Append("</table>");
                    break;
                case MarkdownBlockKind.BulletItem:
                case MarkdownBlockKind.OrderedItem:
                {
                    // Nest by the item's level; a different list kind at the
                    // same level closes the old list first.
                    var tag = block.Kind == MarkdownBlockKind.OrderedItem ? "ol" : "ul";
                    int level = System.Math.Max(0, block.Level);
                    CloseLists(level + 1);
                    if (lists.Count > 0 && lists.Peek().Level == level && lists.Peek().Tag != tag)
                        CloseLists(level);
                    if (lists.Count > 0 && lists.Peek().Level == level)
                        html.Append("</li><li>");
                    else
                    {
                        if (lists.Count == 0 && html.Length > 0)
                            html.Append("\r\n");
                        html.Append('<').Append(tag);
                        // A number the list did not start at one with is
                        // carried by the start attribute.
                        if (tag == "ol" && int.TryParse(
                            block.Marker.TrimEnd('.', ')'), out var number) && number != 1)
                            html.Append(" start=\"").Append(number).Append('"');
                        html.Append("><li>");
                        lists.Push((tag, level));
                    }
                    html.Append(Spans(block.Spans));
                    break;
                }
            }
        }
        CloseLists(0);
        return html.ToString();
    }

    // bold / italic / strike / code / a-href - what the document's blocks keep
    // as inline runs. Mentions are written bold, like bold text.
    static string Spans(IReadOnlyList<MarkdownSpan> spans)
    {
        var html = new StringBuilder();
        foreach (var span in spans)
        {
            var fragment = Encode(span.Text).Replace("\n", "<br>");
            if (span.Style.HasFlag(MarkdownStyle.Code))
                fragment = "<code>" + fragment + "</code>";
            if (span.Style.HasFlag(MarkdownStyle.Strike))
                fragment = "<s>" + fragment + "</s>";
            if (span.Style.HasFlag(MarkdownStyle.Italic))
                fragment = "<em>" + fragment + "</em>";
            if (span.Style.HasFlag(MarkdownStyle.Bold) || span.Style.HasFlag(MarkdownStyle.Mention))
                fragment = "<strong>" + fragment + "</strong>";
            var href = span.Href;
            if (href is not null && IsSafeHref(href))
                fragment = "<a href=\"" + Encode(href) + "\">" + fragment + "</a>";
            html.Append(fragment);
        }
        return html.ToString();
    }

    // Only http, https and mailto links are carried over. Comparison is
    // case-insensitive; percent-escapes are not decoded.
    static bool IsSafeHref(string href) =>
        href.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
        || href.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
        || href.StartsWith("mailto:", System.StringComparison.OrdinalIgnoreCase);

    // Line endings are normalised to \n before HTML-encoding.
    static string Encode(string text) =>
        WebUtility.HtmlEncode(text.ReplaceLineEndings("\n"));
}
