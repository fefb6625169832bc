using System.Text.RegularExpressions;

namespace EllaRa.Core.Ui;

/// <summary>
/// 用户头像的纯函数部分：从名字生成头像字母、头像地址的合法性。
/// 绘制留在各平台。
/// </summary>
public static class UserAvatar
{
    /// <summary>
    /// 头像 data URL 的长度上限（含前缀）。防的是本地数据损坏时把一整条
    /// 超大字符串摊到界面上。
    /// </summary>
    public const int MaxDataUrlLength = 300 * 1024;

    /// <summary>
    /// data:image/{png|jpeg|webp};base64,...；大小写不敏感。
    /// </summary>
    private static readonly Regex DataUrl = new(
        "^data:image/(png|jpeg|webp);base64,[A-Za-z0-9+/]+=*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// trim 后取第一个字符（代理对 = 一个字），空/未填退回 "?"；ASCII 字母统一大写。
    /// 代理对按整体保留（emoji 昵称不会撕裂成半个字符）。
    /// </summary>
    public static string Monogram(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return "?";
        }

        // Two chars are taken only when they form a valid surrogate pair. A lone surrogate comes
        // back as a single char.
        var count = char.IsSurrogatePair(trimmed, 0) ? 2 : 1;
        var monogram = trimmed[..count];
        // Only an ASCII first character is uppercased: "x-ray" gives "X", while "élan" keeps "é".
        return char.IsAscii(monogram[0]) ? monogram.ToUpperInvariant() : monogram;
    }

    /// <summary>
    /// 字母字号按头像直径定：直径 ≥ 36 用 14，否则 12。
    /// </summary>
    public static double FontSizeFor(double diameter) => diameter >= 36 ? 14 : 12;

    /// <summary>
    /// https URL 或合法的内联图片 data URL 才算合法头像地址；其余（http、javascript:、file:、
    /// 其他 data 子类型、过长或格式非法的 data）均返回 null。
    /// 绝对 URL 以规范化的绝对形式返回。
    /// </summary>
    public static string? Normalize(string? raw)
    {
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Data URLs are checked before Uri parsing and returned as given, never normalized.
        if (trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            // The length limit (307200 chars) is checked first, so the regex never scans an
            // oversized string.
            return trimmed.Length <= MaxDataUrlLength && DataUrl.IsMatch(trimmed)
                ? trimmed
                : null;
        }

        // Only https passes. The result is the form Uri produces, so its text may differ from the
        // input.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
               string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? uri.AbsoluteUri
            : null;
    }

    public static bool IsDataUrl(string value) => value.StartsWith(
        "data:",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 将 data URL 解码为原始图像字节。格式错误时返回 null。
    /// 平台侧用自己的位图 API 载入这些字节。
    /// </summary>
    public static byte[]? DecodeDataUrl(string value)
    {
        if (!IsDataUrl(value))
        {
            return null;
        }

        // Only the part after the first comma is decoded; the header is not checked here.
        var comma = value.IndexOf(',');
        if (comma < 0)
        {
            return null;
        }

        try
        {
            // Invalid base64 returns null instead of throwing.
            return Convert.FromBase64String(value[(comma + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
