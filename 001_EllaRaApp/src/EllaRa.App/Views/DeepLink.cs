/*
 * Recognizes the app's own links in command-line arguments and in search text. FromArgs picks the
 * first argument that looks like such a link, and Parse turns it into a bot-template target.
 * TryExtractBotTemplateId also accepts share pages on hosts that EllaRaApi.IsTrustedHost accepts.
 * Every id must pass IsId before it is returned.
 */
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>一条认出来的深链接：打开什么（<see cref="Kind"/>）、打开哪一个（<see cref="Id"/>）。</summary>
public sealed record DeepLinkTarget(DeepLinkKind Kind, string Id);

/// <summary>
/// <c>ellara://</c> 深链接。系统把链接当作命令行参数交给程序（<see cref="FromArgs"/>），
/// 主界面再用 <see cref="Parse"/> 决定打开什么。目前只认助手模板：
/// <c>ellara://bot-template/&lt;模板 id&gt;</c>（也收 <c>bot-templates</c> 和 <c>?id=</c> 写法）。
/// 能力市场的搜索框还认模板的网页分享链接（本产品域名下的 <c>/bot-templates/&lt;id&gt;</c>），
/// 见 <see cref="TryExtractBotTemplateId"/>。
/// </summary>
public static class DeepLink
{
    public const string Scheme = "ellara";

    // 命令行里的链接由别的程序递进来：过长的一律不收。
    private const int MaxLength = 2048;
    private const int MaxIdLength = 128;

    private static readonly string[] TemplateHosts = ["bot-template", "bot-templates"];
    private const string TemplateWebSegment = "bot-templates";

    /// <summary>命令行参数里第一条 <c>ellara:</c> 链接；没有就是 null。认不认得由 <see cref="Parse"/> 再判断。</summary>
    public static string? FromArgs(IEnumerable<string>? args)
    {
        if (args is null) return null;
        foreach (var raw in args)
        {
            // Surrounding whitespace and double quotes are stripped before the check, so a link
            // wrapped in quotes still matches.
            var arg = raw?.Trim().Trim('"');
            if (IsLink(arg)) return arg;
        }
        return null;
    }

    /// <summary>看起来是不是一条本程序的深链接（只看协议名和长度）。</summary>
    public static bool IsLink(string? text) =>
        text is { Length: > 0 and <= MaxLength }
        && text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>解析 <c>ellara://</c> 链接；不是本程序的链接、或者认不出要打开什么，返回 null。</summary>
    public static DeepLinkTarget? Parse(string? link)
    {
        var text = link?.Trim();
        if (!IsLink(text)
            || !Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
            return null;
        // The template kind sits in the URI host, not the path; any other host gives null.
        if (!TemplateHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)) return null;
        // The id comes from the first path segment if there is one, otherwise from the id query
        // value. For example, bot-template/tpl_writer and bot-template?id=tpl_writer both give
        // tpl_writer.
        var id = Segments(uri).FirstOrDefault() ?? QueryValue(uri, "id");
        return IsId(id) ? new DeepLinkTarget(DeepLinkKind.BotTemplate, id!) : null;
    }

    /// <summary>
    /// 从一段文字里取出助手模板 id：<c>ellara://bot-template/&lt;id&gt;</c>，
    /// 或本产品域名下的分享网页 <c>https://…/bot-templates/&lt;id&gt;</c>。别的文字一律不算（按普通搜索词处理）。
    /// </summary>
    public static bool TryExtractBotTemplateId(string? text, out string templateId)
    {
        templateId = string.Empty;
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value) || value.Length > MaxLength) return false;
        if (Parse(value) is { Kind: DeepLinkKind.BotTemplate } target)
        {
            templateId = target.Id;
            return true;
        }
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http")
            || !EllaRaApi.IsTrustedHost(uri.Host))
            return false;
        var segments = Segments(uri);
        // The id is the segment right after the first bot-templates segment, so a path
        // /share/bot-templates/abc-1 yields abc-1.
        var at = Array.FindIndex(segments, s => string.Equals(s, TemplateWebSegment, StringComparison.OrdinalIgnoreCase));
        if (at < 0 || at + 1 >= segments.Length || !IsId(segments[at + 1])) return false;
        templateId = segments[at + 1];
        return true;
    }

    /// <summary>
    /// Segments are unescaped after splitting, so an escaped slash cannot create an extra segment,
    /// and the resulting slash then fails IsId.
    /// </summary>
    private static string[] Segments(Uri uri) =>
        uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();

    private static string? QueryValue(Uri uri, string name)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = eq < 0 ? pair : pair[..eq];
            if (string.Equals(Uri.UnescapeDataString(key), name, StringComparison.OrdinalIgnoreCase))
                return eq < 0 ? string.Empty : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }

    // 模板 id 只允许字母、数字、下划线和连字符（如 tpl_writer），挡掉拼进协议帧里的怪字符。
    private static bool IsId(string? id) =>
        id is { Length: > 0 and <= MaxIdLength }
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');
}
