/*
 * Checks links before handing them to the shell. Only absolute http or https addresses that have a
 * host and no user-info pass, and Open launches those through the default handler; in every other
 * case it logs and returns false.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace EllaRa.App.Services;

/// <summary>
/// 把链接交给系统默认浏览器。只放行 http / https 的绝对地址：网页、Markdown 里的链接
/// 可能是 file:、javascript: 或者随便什么协议，交给 shell 去执行就不是「打开网页」了。
/// </summary>
public static class ExternalLink
{
    /// <summary><paramref name="raw"/> 是可以交给浏览器的地址时给出它。</summary>
    public static bool TryGetSafe(string? raw, out Uri safe)
    {
        // Surrounding whitespace is trimmed. Relative or unparseable strings fail.
        if (Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var parsed)) return TryGetSafe(parsed, out safe);
        safe = null!;
        return false;
    }

    /// <summary><paramref name="uri"/> 是 http / https 的绝对地址、且不带账号密码时给出它。</summary>
    public static bool TryGetSafe(Uri? uri, out Uri safe)
    {
        safe = null!;
        if (uri is null || !uri.IsAbsoluteUri) return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;
        if (string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) return false;
        safe = uri;
        return true;
    }

    /// <summary>在默认浏览器里打开；地址不安全或浏览器起不来返回 false。</summary>
    public static bool Open(Uri? uri)
    {
        if (!TryGetSafe(uri, out var safe))
        {
            // Only the scheme is logged, not the full address.
            DiagnosticLog.Write("link", $"不打开这个地址：{uri?.Scheme}");
            return false;
        }
        try
        {
            // The process object returned here is disposed at once. Process.Start does not wait
            // for the browser.
            using var process = Process.Start(new ProcessStartInfo(safe.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            DiagnosticLog.Write("link", $"浏览器打不开：{error.Message}");
            return false;
        }
    }
}
