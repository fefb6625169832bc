/*
 * Holds the shared image rules. IsImage classifies by content type or extension, and ShouldReduce
 * adds the byte threshold. TargetSize scales dimensions into the edge limit, and PreviewName
 * derives the reduced copy's file name.
 */
namespace EllaRa.Core.Chat;

/// <summary>
/// 图片预览（IMAGE_PREVIEW_PLAN §2）的纯规则：什么算图片、怎么缩小。
///
/// **只缩小发给模型的副本，不动磁盘原图**（§2.3）：原图是文件协议的字节真相源
/// （FILE_PARKING_PLAN §2），附件下载按 lastModified:length 校验存在性 —— 覆盖
/// 会让取文件/回传静默失效。所有平台的缩放实现都以本类为算法基准。
/// </summary>
public static class ImagePreview
{
    /// <summary>长边上限：Anthropic 视觉把 ~1568px 视作检测上限（§2.3）。</summary>
    public const int MaxEdge = 1568;

    /// <summary>传输体积上限：超出才缩（小图保留原始字节，不徒增 token）。600 KiB。</summary>
    public const long PassthroughBytes = 600 * 1024;

    /// <summary>JPEG 质量（§2.3 约 80–85）。</summary>
    public const int JpegQuality = 82;
    public const string JpegType = "image/jpeg";

    /// <summary>按扩展名识别为图片的后缀（§2.2）。</summary>
    private static readonly System.Collections.Generic.HashSet<string> ImageExtensions = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "webp", "gif", "heic", "heif", "bmp", "tif", "tiff",
    };

    /// <summary>按 content_type/扩展名判定是否图片（§2.2）。</summary>
    public static bool IsImage(string contentType, string name)
    {
        // A matching content type decides alone; the extension is only a fallback.
        if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Only the text after the last dot is checked, so report.tar.png matches, while a name
        // without a dot or ending in a dot does not.
        var dot = name.LastIndexOf('.');
        return dot >= 0 && ImageExtensions.Contains(name[(dot + 1)..]);
    }

    /// <summary>该图片是否需要缩小后再发送（§2.3）。</summary>
    public static bool ShouldReduce(string contentType, string name, long bytes) =>
        IsImage(contentType, name) && bytes > PassthroughBytes;

    /// <summary>在 MaxEdge 内等比缩放后的目标尺寸（小图维持原尺寸不放大）。</summary>
    public static (int Width, int Height) TargetSize(int width, int height)
    {
        // Non-positive dimensions fall back to 1x1.
        if (width <= 0 || height <= 0)
        {
            return (1, 1);
        }
        var longEdge = Math.Max(width, height);
        if (longEdge <= MaxEdge)
        {
            return (width, height);
        }
        // The scaled sides are truncated: 4000x3000 gives 1568/4000 = 0.392, so 1568x1176; each
        // side stays at least 1.
        var scale = (double)MaxEdge / longEdge;
        return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }

    /// <summary>缩小后预览副本的文件名（`&lt;原名&gt;.jpg`）：路径分隔符会踩断写盘，
    /// 超长名字系统拒收；原图保留原名（§2.1）。</summary>
    public static string PreviewName(string name)
    {
        // Both separators are handled, so a/b\photo.heic reduces to photo.heic before the
        // extension is dropped.
        var slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
        var leaf = name[(slash + 1)..];
        var dot = leaf.LastIndexOf('.');
        var stem = (dot >= 0 ? leaf[..dot] : leaf).Replace("/", "-").Replace(":", "-").Trim();
        // A blank stem such as one from .png becomes image, and stems are cut to 60 chars; e.g.
        // photo.heic gives photo.jpg.
        if (stem.Length == 0) { stem = "image"; }
        if (stem.Length > 60) { stem = stem[..60]; }
        return stem + ".jpg";
    }
}
