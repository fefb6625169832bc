namespace EllaRa.Core.Chat;

/// <summary>文件卡片的文件名拆分（对齐官方 Grok 的 FileCardPill / fileName()）：主名与扩展名分开渲染，
/// 卡片宽度据此贴合文字（<c>max-width: fit-content</c>，官方 FileChip.tsx:64）。
/// 两个端各算一份会各踩各的边界（问题 2：拆分两个 C# 端零公共代码），所以放这里。</summary>
public static class FileCardName
{
    /// <summary>拆分的扩展名上限（字符，不含点）。
    /// 无上限时，主名里**最后一个点**之后不带空格的整段都会被当成「扩展名」：
    /// 一条 markdown 链接里紧挨主名的一个点
    /// （「【文档.参数解释】(…)」）整段会被当成文件名——这正是 web 端 <c>[^.\s]{1,8}</c> 守的边界。</summary>
    private const int MaxExtensionLength = 8;

    /// <summary>把显示名拆成（主名, 扩展名）。以**最后一个点**为界；
    /// 以点开头（<c>.env</c>）、无点、尾点（<c>notes.</c>）或扩展名过长（超过 8 字符——压缩包里的
    /// 文件，尾段可达数十字符）的原样归主名部分——与官方同一规则。</summary>
    public static (string Base, string Extension) Split(string? name)
    {
        // A null name becomes an empty string, so it falls through to the unsplit case and returns
        // two empty strings.
        var value = name ?? string.Empty;
        var dot = value.LastIndexOf('.');
        // A dot index of -1 (no dot) and 0 (leading dot) are both caught by dot <= 0.
        // "x.abcdefghi" has 9 characters after the dot, so it stays whole.
        if (dot <= 0 || dot == value.Length - 1 || value.Length - dot - 1 > MaxExtensionLength)
        {
            return (value, string.Empty);
        }
        // The extension keeps its dot: "a.tar.gz" gives ("a.tar", ".gz").
        return (value[..dot], value[dot..]);
    }

    /// <summary>压缩包扩展名（点前缀、小写）。webview 渲染参照该扩展名的 macOS Finder
    /// 压缩包预览图（<c>surface/src/macArchivePreview.ts</c>，内嵌进 mac 端）；各端
    /// 可据此给压缩包卡片配专属图标色——与 web/mac 的预览函数默认入选集同一份
    /// <c>{zip, rar, tar, tgz, bz2, 7z, gz, xz}</c>（字符集对齐 mac 端原生卡片的
    /// <c>MacCompressedFileTypeIcon</c>）。无点 / 尾点 / 大写原样排除。</summary>
    public static bool IsArchive(string? name) =>
        ChatMedia.ExtensionOf(name ?? string.Empty) is "zip" or "rar" or "tar" or "tgz" or "bz2" or "7z" or "gz" or "xz";
}
