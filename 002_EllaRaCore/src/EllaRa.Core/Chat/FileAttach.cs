/*
 * Validates local files into draft descriptors, writes them into tagged text blocks for outgoing
 * messages, and parses those blocks back into attachment descriptors for display. Make does every
 * check and throws AttachRejected, whose message is the shared Reject text. Add and Restore call
 * Make for each path, stop at MaxCount and skip paths already present; Add reports the rejection
 * as a warning, Restore drops it silently. Pack emits one block per item through Encode, and
 * Unpack strips the blocks and reads their header with ParseBlock, so Encode's header layout and
 * ParseBlock's parsing must change together.
 */
using System.Globalization;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using EllaRa.Core.Storage;

namespace EllaRa.Core.Chat;

/// <summary>
/// 文件随消息发出（一次最多 9 个）。发送时客户端把**内容**塞进消息文本（SDK FAQ#3：
/// 「只发路径或 URL 不会自动带上去」），不依赖服务端能读本机磁盘。
/// 200 KB 以下按文本内联；更大的或非文本文件只带描述，内容由客户端上传，
/// 避免一个二进制文件把上下文窗口顶爆。
/// </summary>
public static partial class FileAttach
{
    /// <summary>一次最多附加文件数。</summary>
    public const int MaxCount = 9;
    /// <summary>一个文件最大 500 MB。</summary>
    public const long MaxBytes = 500L * 1024 * 1024;
    /// <summary>视频文件的单独上限。</summary>
    public const long VideoMaxBytes = 500L * 1024 * 1024;

    /// <summary>
    /// The extension is compared without its leading dot, so "clip.mov" looks up "mov"; names with
    /// no extension look up an empty string and get MaxBytes.
    /// </summary>
    public static long MaxBytesFor(string name) =>
        EllaRa.Core.Chat.ChatMedia.VideoExtensions.Contains(System.IO.Path.GetExtension(name).TrimStart('.')) ? VideoMaxBytes : MaxBytes;

    /// <summary>内联进消息正文的文本文件上限。超过这个字节数，文件仍可附加，
    /// 但内容由客户端上传；这样不会把超大文件一次性读入内存。</summary>
    public const long InlineTextBytes = 200L * 1024;

    /// <summary>
    /// Unpack finds blocks by these exact ordinal strings, so changing either stops older saved
    /// messages from being unpacked.
    /// </summary>
    public const string StartTag = "<ixtetor_attachment>";
    public const string EndTag = "</ixtetor_attachment>";

    /// <summary>附加被拒的原因——各端必须用**同一份文案**（问题 8：macOS 写「附件」、Windows 写「文件」、
    /// VSCode 又是一套，用户在三端看到三种说法；文案内建进引擎，各端只负责把枚举接到提示行上）。</summary>
    public enum RejectReason { Unreadable, TooMany, TooLarge, Directory }

    public sealed record Unpacked(string Text, IReadOnlyList<ChatAttachment> Attachments);
    public sealed record AttachResult(IReadOnlyList<DraftAttachment> Items, string? Warning);

    /// <summary>各端**逐字一致**的附件说明——产品语言：用户上传的是「文件」，不是「附件」。</summary>
    public static string Reject(RejectReason reason, string name) => reason switch
    {
        RejectReason.TooMany => $"一次最多附加 {MaxCount} 个文件",
        RejectReason.TooLarge => $"「{name}」超过 {SizeLabel(MaxBytesFor(name))}，请换小一点的文件",
        RejectReason.Directory => $"「{name}」是文件夹，请选择文件",
        _ => $"无法读取「{name}」",
    };

    /// <summary>校验并登记单个文件。文件夹、无法读取或过大的文件以 <see cref="AttachRejected"/> 报告给调用方。
    /// 描述符带上**绝对路径**——上传流只需要一条读字节的指针，不需要改名副本。</summary>
    public static DraftAttachment Make(string path)
    {
        // The display name is taken from the path before any filesystem access, so even an
        // unreadable path gets a name in its rejection message.
        var base_ = ChatMedia.LastPathComponent(path);
        // Checked first because FileInfo on a directory path reports Exists as false, which would
        // otherwise surface as Unreadable.
        if (Directory.Exists(path))
        {
            throw new AttachRejected(RejectReason.Directory, base_);
        }
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists)
            {
                // This AttachRejected passes through the catch below, whose filter lists only
                // filesystem and path-format exceptions.
                throw new AttachRejected(RejectReason.Unreadable, base_);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            // Bad path syntax, access denial and I/O failures all map to Unreadable, so callers
            // only ever see AttachRejected.
            throw new AttachRejected(RejectReason.Unreadable, base_);
        }
        if (info.Attributes.HasFlag(FileAttributes.Directory))
        {
            throw new AttachRejected(RejectReason.Directory, base_);
        }
        // The limit is chosen from the file's own name, so video extensions use their separate
        // cap; the message uses info.Name rather than base_.
        if (info.Length > MaxBytesFor(info.Name))
        {
            throw new AttachRejected(RejectReason.TooLarge, info.Name);
        }
        // The id is a fresh GUID in 32-hex-digit "n" form, so re-adding a file yields a new id;
        // FullName is the absolute path that Add and Restore compare when skipping repeats.
        return new DraftAttachment(Guid.NewGuid().ToString("n"), info.FullName, info.Name, info.Length, ChatMedia.MimeType(info.Name));
    }

    public static AttachResult Add(IEnumerable<string> paths, IReadOnlyList<DraftAttachment> current)
    {
        // Copies the caller's list so it is not mutated; items already present count toward
        // MaxCount.
        var items = new List<DraftAttachment>(current);
        string? warning = null;
        foreach (var path in paths)
        {
            // With 8 current items and 3 paths, the first path is added (count 9), the second hits
            // the cap, sets TooMany and ends the loop, and the third is never examined.
            if (items.Count >= MaxCount)
            {
                // The TooMany text does not include a name, so an empty one is passed.
                warning = Reject(RejectReason.TooMany, string.Empty);
                break;
            }
            try
            {
                var item = Make(path);
                // 同一路径已经附加过，跳过。
                if (items.Any(existing => string.Equals(existing.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                items.Add(item);
            }
            catch (AttachRejected ex)
            {
                // Only the most recent rejection survives as the warning; the loop goes on to the
                // next path.
                warning = ex.Message;
            }
        }
        return new AttachResult(items, warning);
    }

    /// <summary>
    /// Rebuilds a draft list from saved paths with the same cap and repeat-skipping as Add, but a
    /// file that is now missing or too large simply drops out with no warning.
    /// </summary>
    public static IReadOnlyList<DraftAttachment> Restore(IEnumerable<string> paths)
    {
        var items = new List<DraftAttachment>();
        foreach (var path in paths)
        {
            if (items.Count >= MaxCount)
            {
                break;
            }
            try
            {
                var item = Make(path);
                if (!items.Any(existing => string.Equals(existing.Path, item.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    items.Add(item);
                }
            }
            catch (AttachRejected)
            {
            }
        }
        return items;
    }

    public static Unpacked Unpack(string raw)
    {
        var text = LocalWire.Unwrap(raw);
        var attachments = new List<ChatAttachment>();
        while (true)
        {
            var start = text.IndexOf(StartTag, StringComparison.Ordinal);
            if (start < 0)
            {
                break;
            }
            // The end tag is searched only after the start tag; an unterminated block ends parsing
            // and stays in the text unchanged.
            var end = text.IndexOf(EndTag, start + StartTag.Length, StringComparison.Ordinal);
            if (end < 0)
            {
                break;
            }
            var inner = text[(start + StartTag.Length)..end];
            // 磁盘上保存的消息仍然保留完整文件块；展示层抽离它们。
            var descriptor = ParseBlock(inner);
            // A block with no usable name is still removed from the text but yields no descriptor.
            if (descriptor is not null)
            {
                attachments.Add(descriptor);
            }
            // Removes the block from its start tag through the end tag inclusive; the next pass
            // searches the shortened text from the beginning.
            text = text.Remove(start, end + EndTag.Length - start);
        }
        // Removing blocks leaves runs of newlines; three or more collapse into a single blank line
        // before the final trim.
        text = BlankLines.Replace(text, "\n\n");
        return new Unpacked(text.Trim(), attachments);
    }

    /// <summary>以 B/KB/MB 显示大小。</summary>
    public static string SizeLabel(long bytes) =>
        bytes < 1024 ? $"{bytes} B"
        : bytes < 1024L * 1024 ? string.Format(CultureInfo.InvariantCulture, "{0:F1} KB", bytes / 1024.0)
        : string.Format(CultureInfo.InvariantCulture, "{0:F1} MB", bytes / (1024.0 * 1024.0));

    /// <summary>把附件列表打包进发送的文本，并产出发送后用于展示/离线重试的描述符。</summary>
    public static (string Text, IReadOnlyList<ChatAttachment> Attachments) Pack(IReadOnlyList<DraftAttachment> items)
    {
        // Each item yields a descriptor that keeps its local Path plus one encoded block; two
        // items give "block1\n\nblock2".
        var parts = new List<string>();
        var attachments = new List<ChatAttachment>();
        foreach (var item in items)
        {
            attachments.Add(new ChatAttachment(item.Id, item.Name, item.ByteCount, item.ContentType) { Path = item.Path });
            parts.Add(Encode(item));
        }
        return (string.Join("\n\n", parts), attachments);
    }

    private static string Encode(DraftAttachment item)
    {
        // The empty line ends the header; ParseBlock stops at the first empty line, so body text
        // is never read as name, path, bytes or type keys.
        var lines = new List<string>
        {
            StartTag,
            "name: " + item.Name,
            "path: " + item.Path,
            $"bytes: {item.ByteCount}",
            "type: " + item.ContentType,
            string.Empty,
        };
        // When no inline text is available, a fixed instruction takes the place of the body.
        lines.Add(InlineText(item) ?? "该文件是用户选中的本地附件，内容由客户端上传，不要读取上面的 path。");
        lines.Add(EndTag);
        return string.Join('\n', lines);
    }

    /// <summary>服务端背后的模型不一定有磁盘权限；文本副本随消息发送，后续轮次不用重读本地文件。</summary>
    private static string? InlineText(DraftAttachment item)
    {
        // Uses the recorded size, so larger files are never read: 204800 bytes can inline, 204801
        // cannot.
        if (item.ByteCount > InlineTextBytes)
        {
            return null;
        }
        try
        {
            var data = LocalFile.ReadAllBytes(item.Path);
            // Any NUL byte marks the file as binary.
            if (Array.IndexOf(data, (byte)0) >= 0)
            {
                return null;
            }
            // The strict decoder throws on invalid UTF-8, which the catch below turns into null.
            var text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data);
            // Whitespace-only files get the fixed instruction instead of empty content.
            return text.Trim().Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    private static ChatAttachment? ParseBlock(string inner)
    {
        string? name = null;
        long bytes = 0;
        string contentType = "application/octet-stream";
        string? path = null;
        // The leading newline after the start tag is trimmed so the first header line is not taken
        // as the terminating empty line.
        foreach (var line in inner.TrimStart('\n').Split('\n'))
        {
            if (line.Length == 0)
            {
                break;
            }
            if (line.StartsWith("name:", StringComparison.Ordinal))
            {
                // Slices after the 5-character key "name:"; "bytes:" below is 6 characters.
                name = line[5..].Trim();
            }
            else if (line.StartsWith("bytes:", StringComparison.Ordinal))
            {
                // On a parse failure TryParse sets bytes to 0.
                long.TryParse(line[6..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes);
            }
            else if (line.StartsWith("type:", StringComparison.Ordinal))
            {
                contentType = line[5..].Trim();
            }
            else if (line.StartsWith("path:", StringComparison.Ordinal))
            {
                path = line[5..].Trim();
            }
        }
        // With no name line, the last component of the path serves as the name.
        if (string.IsNullOrEmpty(name) && path is not null)
        {
            name = ChatMedia.LastPathComponent(path);
        }
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // When ChatMedia.ResolvedLocalPath returns a result, its ByteCount and Path replace the
        // values from the header.
        var local = path is not null ? ChatMedia.ResolvedLocalPath(path) : null;
        // The id is built from name and header size, e.g. "att-report.txt-1024", so the same block
        // parses to the same id each time.
        return new ChatAttachment($"att-{name}-{bytes}", name, local?.ByteCount ?? bytes, contentType) { Path = local?.Path ?? path };
    }

    /// <summary>
    /// Matches three or more consecutive newlines.
    /// </summary>
    [GeneratedRegex("\\n{3,}")]
    private static partial Regex BlankLines { get; }
}

/// <summary>
/// Keeps the reason and name beside the user-facing Message so callers can branch on the kind of
/// rejection.
/// </summary>
public sealed class AttachRejected : Exception
{
    // 消息就是给用户看的那句说明（FileAttach.Reject）。
    public AttachRejected(FileAttach.RejectReason reason, string fileName)
        : base(FileAttach.Reject(reason, fileName))
    {
        Reason = reason;
        FileName = fileName;
    }

    public FileAttach.RejectReason Reason { get; }
    public string FileName { get; }
}
