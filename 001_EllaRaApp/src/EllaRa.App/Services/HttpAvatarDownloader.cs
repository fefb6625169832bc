/*
 * Implements the avatar download interface on top of HttpClient. It sends a GET with an optional
 * bearer token, turns 404 and other error statuses into exceptions, and reads the body while
 * checking its size against AvatarCache.MaxBytes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using EllaRa.Core.Media;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Services;

/// <summary>
/// AvatarCache 的下载口：GET 一张头像，返回原始字节。本站地址带上登录令牌（由 AvatarCache 决定给不给），
/// 其它地址不带。失败一律抛异常，AvatarCache 会换下一个来源或保留旧图。
/// </summary>
public sealed class HttpAvatarDownloader : IAvatarDownloader
{
    private readonly HttpClient _http;

    public HttpAvatarDownloader(HttpClient http) => _http = http;

    /// <summary>头像专用的连接：走系统代理规则，超时比聊天请求短。</summary>
    public static HttpClient CreateHttpClient() => SystemProxy.CreateHttpClient(TimeSpan.FromSeconds(20));

    public async Task<byte[]> GetAsync(Uri url, string bearer, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(bearer))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.UserAgent.ParseAdd("EllaRa/" + AppIdentity.Version);
        request.Headers.Accept.ParseAdd("image/*");

        // Completing on headers only lets the length checks run before the body is buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A 404 is thrown with its status code attached, apart from the general success check
        // below.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new HttpRequestException("头像不存在", null, response.StatusCode);
        response.EnsureSuccessStatusCode();

        // 声明过大的直接不收；没声明长度的边读边数，超过上限就停。
        if (response.Content.Headers.ContentLength is > AvatarCache.MaxBytes)
            throw new HttpRequestException("头像文件太大");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check comes before the write, so the buffer never holds more than MaxBytes. For
            // a cap of N bytes, a body of N+1 bytes throws on the chunk that crosses the cap.
            if (buffer.Length + read > AvatarCache.MaxBytes) throw new HttpRequestException("头像文件太大");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
