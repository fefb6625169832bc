/*
 * Reduces Feishu/Lark envelope text to the user-visible message, collecting attachments and the
 * first message id on the way. Unwrap first gates on LooksLike; text that fails it comes back
 * trimmed with no attachments. Otherwise each line is tested in a fixed order (media marker, "User
 * text:" label, metadata-tail start, message id, meta line, attachment line, then visible text)
 * and the first test that matches decides its fate. If markers were seen but no attachment line
 * resolved, a single stub attachment of the first marker's kind is added.
 */
using System.Text.RegularExpressions;

namespace EllaRa.Core.Chat;

/// <summary>Feishu/Lark 入站信封解析。</summary>
public static partial class ChannelEnvelope
{
    /// <summary>
    /// MessageId is the text after "[message_id:" with brackets and spaces trimmed, or null when no
    /// such line appears.
    /// </summary>
    public sealed record Parsed(
        string Text,
        IReadOnlyList<ChatAttachment> Attachments,
        string? MessageId = null);

    [GeneratedRegex(@"\[message_id:\s*om_")]
    private static partial Regex MessageIdPattern { get; }

    [GeneratedRegex(@"^<media:([a-zA-Z]+)>$")]
    private static partial Regex MediaTagPattern { get; }

    /// <summary>
    /// Matches a sender or chat id followed by a media tag, e.g. "ou_abc123: &lt;media:image&gt;".
    /// </summary>
    [GeneratedRegex(@"^(ou_|oc_)[A-Za-z0-9]+:\s*<media:")]
    private static partial Regex SenderMediaPattern { get; }

    /// <summary>
    /// Group 1 is the value after the label, e.g. "File name: report.pdf" gives "report.pdf".
    /// </summary>
    [GeneratedRegex(@"^(?:MEDIA|Source|Path|File|Filename|File name|Name)\s*:\s*(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex LabelledPathPattern { get; }

    [GeneratedRegex(@"^filename\s*=\s*(.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex FilenameEqualsPattern { get; }

    private static readonly HashSet<string> KnownMarkers =
        ["Image", "File", "Audio", "Video", "Sticker", "Media"];

    public static Parsed Unwrap(string raw)
    {
        var trimmed = raw.Trim();
        if (!LooksLike(trimmed))
            return new Parsed(trimmed, []);

        var lines = trimmed.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var visible = new List<string>();
        var attachments = new List<ChatAttachment>();
        string? mediaKind = null;
        string? messageId = null;
        var metadataTail = false;

        foreach (var raw0 in lines)
        {
            var line = raw0.Trim();
            // Once a "Description:" or "Transcript:" line is seen, every later line is dropped,
            // attachment and id lines included.
            if (metadataTail)
                continue;

            var marker = MediaMarker(line);
            if (marker is not null)
            {
                // Only the first marker's kind is kept; it decides the stub kind if no real
                // attachment is found.
                mediaKind ??= marker;
                continue;
            }

            if (string.Equals(line, "User text:", StringComparison.OrdinalIgnoreCase))
                continue;
            if (string.Equals(line, "Description:", StringComparison.OrdinalIgnoreCase)
                || string.Equals(line, "Transcript:", StringComparison.OrdinalIgnoreCase))
            {
                metadataTail = true;
                continue;
            }

            var id = FeishuMessageId(line);
            if (id is not null)
            {
                // The first message id wins; later id lines are still removed from the text.
                messageId ??= id;
                continue;
            }

            if (IsFeishuMeta(line))
                continue;

            var att = AttachmentLine(line);
            if (att is not null)
            {
                attachments.Add(att);
                continue;
            }

            if (line.Length == 0)
            {
                // Blank lines are kept only after visible text has started, so leading blanks
                // vanish and trailing ones are removed by the Trim below.
                if (visible.Count > 0)
                    visible.Add(string.Empty);
            }
            else
            {
                // The untrimmed line is kept so indentation inside the user's text survives.
                visible.Add(raw0);
            }
        }

        var text = string.Join('\n', visible).Trim();
        // The stub is added only when no attachment line parsed, so real attachments are never
        // joined by a placeholder.
        if (attachments.Count == 0 && mediaKind is not null)
            attachments.Add(Stub(mediaKind));

        return new Parsed(text, attachments, messageId);
    }

    public static string VisibleText(string raw) => Unwrap(raw).Text;

    public static bool LooksLike(string raw)
    {
        var s = raw.Trim();
        if (s.Length == 0)
            return false;
        if (s.Contains("<media:", StringComparison.Ordinal)
            || s.Contains("[Feishu ", StringComparison.Ordinal)
            || s.Contains("[Lark ", StringComparison.Ordinal))
            return true;
        if (MessageIdPattern.IsMatch(s))
            return true;
        // Only the first non-empty line is checked for a bare marker such as "[Image]".
        var first = s.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return first is not null && MediaMarker(first) is not null;
    }

    private static string? MediaMarker(string line)
    {
        var trimmed = line.Trim();
        foreach (var kind in KnownMarkers)
        {
            // Comparison ignores case, e.g. "[image]" and "[IMAGE]" both return "image".
            if (string.Equals(trimmed, $"[{kind}]", StringComparison.OrdinalIgnoreCase))
                return kind.ToLowerInvariant();
        }

        var m = MediaTagPattern.Match(trimmed);
        if (!m.Success)
            return null;
        return m.Groups[1].Value.ToLowerInvariant();
    }

    private static string? FeishuMessageId(string line)
    {
        if (!line.StartsWith("[message_id:", StringComparison.Ordinal))
            return null;
        // Skips the 12 characters of "[message_id:", so "[message_id: om_abc]" gives "om_abc".
        var body = line[12..].Trim('[', ']', ' ');
        return body.Length > 0 ? body : null;
    }

    private static bool IsFeishuMeta(string line)
    {
        if (line.StartsWith("[Feishu ", StringComparison.Ordinal)
            || line.StartsWith("[Lark ", StringComparison.Ordinal)
            || line.StartsWith("[message_id:", StringComparison.Ordinal)
            || line.StartsWith("[chat_id:", StringComparison.Ordinal))
            return true;
        if (SenderMediaPattern.IsMatch(line))
            return true;
        // Catches "<media:...>" lines that MediaMarker rejected because the tag is not letters
        // only.
        return line.StartsWith("<media:", StringComparison.Ordinal) && line.EndsWith('>');
    }

    private static ChatAttachment? AttachmentLine(string line)
    {
        // The labelled form is tried before "filename=", and the first pattern that yields an
        // attachment wins.
        foreach (var pattern in new[] { LabelledPathPattern, FilenameEqualsPattern })
        {
            var m = pattern.Match(line);
            if (!m.Success)
                continue;
            var raw = m.Groups[1].Value.Trim();
            var remote = ChatMedia.Attachment(raw);
            if (remote is not null)
                return remote;
            // A bare file name is turned into an attachment whose Id and Name are the last path
            // component, e.g. "Path: /tmp/a.png" gives "a.png" with ByteCount 0.
            if (LooksLikeFileName(raw))
            {
                var name = ChatMedia.LastPathComponent(raw);
                return new ChatAttachment(name, name, 0, ChatMedia.MimeType(raw))
                {
                    RemoteUrl = Core.Protocol.EllaRaApi.ClientAttachment(name),
                };
            }
        }

        if (line.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return ChatMedia.Attachment(line);
        return null;
    }

    private static bool LooksLikeFileName(string raw)
    {
        var name = ChatMedia.LastPathComponent(raw);
        // Rejects names without a dot such as "notes" and dot-files such as ".env".
        return name.Contains('.') && !name.StartsWith('.');
    }

    /// <summary>
    /// Stickers map to the image stub and "media" to the video stub; any other kind, e.g. "file",
    /// gets the generic file stub.
    /// </summary>
    private static ChatAttachment Stub(string kind) => kind switch
    {
        "image" or "sticker" => new ChatAttachment("stub-image", "图片", 0, "image/jpeg"),
        "audio" => new ChatAttachment("stub-audio", "音频", 0, "audio/mpeg"),
        "video" or "media" => new ChatAttachment("stub-video", "视频", 0, "video/mp4"),
        _ => new ChatAttachment("stub-file", "文件", 0, "application/octet-stream"),
    };
}
