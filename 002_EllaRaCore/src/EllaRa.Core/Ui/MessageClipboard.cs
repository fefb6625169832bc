using System.Collections.Generic;
using System.IO;
using System.Text;
using EllaRa.Core.Chat;

namespace EllaRa.Core.Ui;

/// <summary>Remembers the selected source text of one message, so a copy of
/// that message's row can use the selection instead of the whole message.</summary>
public sealed class MessageSelection
{
    /// <summary>One window tracks one open thread, so one shared selection is
    /// enough clipboard identity.</summary>
    public static MessageSelection Current { get; } = new();

    string? _messageId;
    string? _text;

    /// <summary>Remembers [text] for [messageId], with the inline code markers
    /// stripped. A blank text or a missing id clears instead, so copying a row
    /// falls through to the whole-message copy.</summary>
    public void Remember(string messageId, string text)
    {
        var cleaned = Clean(text);
        if (messageId is not { Length: > 0 } || cleaned is null)
            Forget();
        else
        {
            _messageId = messageId;
            _text = cleaned;
        }
    }

    /// <summary>Returns the remembered text when it belongs to [messageId],
    /// otherwise null. Either way the remembered selection is consumed.</summary>
    public string? Take(string messageId)
    {
        var remembered = _messageId;
        var text = _text;
        Forget();
        return remembered is not null
            && string.Equals(remembered, messageId, System.StringComparison.Ordinal)
            ? text
            : null;
    }

    public void Forget()
    {
        _messageId = null;
        _text = null;
    }

    static string? Clean(string? text)
    {
        if (text is null)
            return null;
        var stripped = InlineCode.Strip(text);
        return string.IsNullOrWhiteSpace(stripped) ? null : stripped;
    }
}

/// <summary>The clipboard form of one message: markdown text plus referenced
/// local files, so a copied row lands in other apps and in this app the same
/// way a file drag does. The builder is pure so the HTML envelope and manifest
/// rules are testable without a windowing system.</summary>
public static class MessageClipboard
{
    /// <summary>[localFiles] is screened against disk (a path can go stale),
    /// deduped case-insensitively, and only those that still exist stay.</summary>
    public static Payload Build(string text, IEnumerable<string> localFiles)
    {
        var files = new List<string>();
        foreach (var path in localFiles)
            if (path.Length > 0 && File.Exists(path)
                && !files.Exists(existing => string.Equals(existing, path,
                    System.StringComparison.OrdinalIgnoreCase)))
                files.Add(path);
        return new Payload(text, files);
    }

    /// <summary>The HTML fragment of one message: the text rendered through
    /// [MarkdownHtml] inside a div, then an img for each local image file,
    /// pointing at its file URI.</summary>
    static string BuildFragment(string text, IReadOnlyList<string> files)
    {
        var html = new StringBuilder();
        // Text with nothing to render adds no div.
        var body = text.Length > 0 ? MarkdownHtml.Render(text) : string.Empty;
        if (body.Length > 0)
        {
            html.Append("<div>");
            html.Append(body);
            html.Append("</div>");
        }
        foreach (var path in files)
        {
            if (!ChatMedia.LooksLikeImage(path))
                continue;
            if (html.Length > 0)
                html.Append("\r\n");
            html.Append("<img src=\"");
            html.Append(System.Net.WebUtility.HtmlEncode(FileUri(path)));
            html.Append("\">");
        }
        return html.ToString();
    }

    /// <summary>The Windows HTML clipboard format: a five-line key:value header
    /// whose byte offsets locate the document and the fragment region inside
    /// it. Offsets are UTF-8 byte counts in ten-digit fields, so the header's
    /// own length does not depend on the values written into it.</summary>
    static string ToCfHtml(string fragment)
    {
        const string head = "<html>\r\n<body>\r\n<!--StartFragment-->";
        const string tail = "<!--EndFragment-->\r\n</body>\r\n</html>";

        // The fields are a constant width, so the header measured with zeros
        // has the length of the final one.
        int headerBytes = Encoding.UTF8.GetByteCount(Header(0, 0, 0, 0));
        int startFragment = headerBytes + Encoding.UTF8.GetByteCount(head);
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        int endHtml = endFragment + Encoding.UTF8.GetByteCount(tail);
        var header = Header(headerBytes, endHtml, startFragment, endFragment);
        return header + head + fragment + tail;
    }

    static string Header(int startHtml, int endHtml, int startFragment, int endFragment) =>
        $"Version:0.9\r\nStartHTML:{startHtml:D10}\r\nEndHTML:{endHtml:D10}"
        + $"\r\nStartFragment:{startFragment:D10}"
        + $"\r\nEndFragment:{endFragment:D10}\r\n";

    static string FileUri(string path)
    {
        try
        {
            return new System.Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri;
        }
        catch (System.Exception ex) when (
            ex is System.ArgumentException or System.UriFormatException
                or System.NotSupportedException or System.IO.PathTooLongException)
        {
            return path;
        }
    }

    public readonly record struct Payload(
        string Text,
        IReadOnlyList<string> Files)
    {
        public bool IsEmpty => Text.Length == 0 && Files.Count == 0;

        /// <summary>The HTML fragment put on the clipboard as text/html beside
        /// the plain markdown.</summary>
        public string HtmlFragment => BuildFragment(Text, Files);

        /// <summary>The same fragment framed for the Windows HTML clipboard
        /// format, with its StartHTML/EndHTML and fragment offsets.</summary>
        public string CfHtml => ToCfHtml(HtmlFragment);
    }
}
