/*
 * Describes one chat attachment and derives from its fields the flags, labels and fetch URLs the
 * rest of the code reads. Id prefixes carry meaning: "att_" with no local Path counts as
 * server-sized, "stub-" with no Path or RemoteUrl marks a placeholder, and ids starting "stub-",
 * "name-" or "url-" never get an /attachments fetch URL. Image is checked before video in both
 * labels, so an attachment that matches both is shown as an image.
 */
using System.Text.Json.Serialization;

namespace EllaRa.Core.Chat;

/// <summary>EllaRa 体系下的聊天附件 data。</summary>
public sealed record ChatAttachment(
    string Id,
    string Name,
    long ByteCount,
    string ContentType)
{
    /// <summary>本地绝对路径（出站附件才有）。</summary>
    public string? Path { get; set; }

    /// <summary>远端 URL。</summary>
    public Uri? RemoteUrl { get; set; }

    /// <summary>字节数是否由服务器给出。未显式设置时：无本地路径、Id 以 <c>att_</c> 开头且
    /// <c>ByteCount &gt; 0</c> 即视为服务器给出。</summary>
    [JsonIgnore]
    public bool ServerSized
    {
        // An explicit set always wins; otherwise it is derived, e.g. Id "att_x", ByteCount 2048
        // and Path null give true, while the same record with a Path gives false.
        get => serverSized ?? (Path is null && Id.StartsWith("att_", StringComparison.Ordinal) && ByteCount > 0);
        set => serverSized = value;
    }

    /// <summary>
    /// Null means never set, which lets the getter fall back to the derived rule; setting false
    /// overrides that rule.
    /// </summary>
    private bool? serverSized;

    /// <summary>短附件名表（首条消息 <c>media[i].name</c>，形如 <c>PIC-FCANGR87.png</c>）。</summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, ServerAlias>? ServerAliases { get; set; }

    /// <summary>视频封面的绝对 URL（来自 /attachments/{id} 的 omnia.posterUrl）。</summary>
    public Uri? PosterUrl { get; set; }

    /// <summary>服务器是否给了封面 URL。</summary>
    public bool HasPoster => PosterUrl is not null;

    /// <summary>视频时长毫秒数（来自 /attachments/{id}.omnia.durationMs）。0/null = 服务器未知。</summary>
    public long? DurationMs { get; set; }

    /// <summary>人类可读的时长（<see cref="VideoDuration.Label"/> 的包装）。没信息返回 null。</summary>
    public string? DurationLabel => DurationMs is > 0 ? VideoDuration.Label(TimeSpan.FromMilliseconds(DurationMs.Value)) : null;

    // —— 派生 ——

    public bool IsStub => Path is null && RemoteUrl is null && Id.StartsWith("stub-", StringComparison.Ordinal);

    public string SizeLabel => FileAttach.SizeLabel(ByteCount);

    /// <summary>
    /// True if either the mime type or the name's extension says image, so a correct extension
    /// still counts when the server sends a generic mime.
    /// </summary>
    public bool IsImage =>
        ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        || ChatMedia.ImageExtensions.Contains(ChatMedia.ExtensionOf(Name));

    /// <summary>判断附件是否是视频（vs 图片或者普通文件）。
    /// **两层判断**：
    ///   1. 先看文件名后缀 —— Feishu 入站 <c>voice_*.mp4</c> / <c>.mov</c> 等上传后服务器
    ///      mime 经常猜不出来要落到 <c>application/octet-stream</c>，单靠 contentType
    ///      会把视频误判成文件 → chat 行显示成 "[文件] voice_xxx.mp4"。
    ///   2. 无后缀时再看 mime（<c>video/*</c>）。
    /// 有后缀时过滤掉 <c>text/*</c>，带视频后缀的文本文件不算视频。</summary>
    public bool IsVideo
    {
        get
        {
            var ext = ChatMedia.ExtensionOf(Name);
            if (ext.Length > 0)
                return ChatMedia.VideoExtensions.Contains(ext)
                       && !ContentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase);
            // Parameters after ';' are dropped before lookup, e.g. "video/mp4; codecs=avc1"
            // becomes "video/mp4".
            var mime = ContentType.Split(';')[0].Trim();
            return ChatMedia.VideoContentTypes.Contains(mime);
        }
    }

    public string KindLabel => IsImage ? "图片" : IsVideo ? "视频" : "文件";

    /// <summary>
    /// A name that is empty or only whitespace yields "[文件]" with no name appended.
    /// </summary>
    public string PreviewLabel => IsImage ? "[图片]" : (IsVideo ? "[视频]" : (Name.Trim() is { Length: > 0 } n ? $"[文件] {n}" : "[文件]"));

    /// <summary>可能的拉取 URL，按优先级排序 —— 回退到
    /// EllaRa 的 <c>/attachments/{id}</c> 端点。</summary>
    public IReadOnlyList<Uri> FetchUrls
    {
        get
        {
            var urls = new List<Uri>();
            if (RemoteUrl is { } remote)
                Add(Core.Protocol.EllaRaApi.ResolveMediaUrl(remote.AbsoluteUri) ?? remote);
            // Ids with these synthetic prefixes have no server record, so no /attachments URL is
            // added for them.
            if (Id.Length > 0 && !Id.StartsWith("stub-", StringComparison.Ordinal)
                             && !Id.StartsWith("name-", StringComparison.Ordinal)
                             && !Id.StartsWith("url-", StringComparison.Ordinal))
                Add(Core.Protocol.EllaRaApi.ClientAttachment(Id));
            return urls;

            void Add(Uri? url)
            {
                // Skips a URL equal to one already listed, so when both sources give the same URL
                // it appears once.
                if (url is not null && !urls.Contains(url)) urls.Add(url);
            }
        }
    }
}
