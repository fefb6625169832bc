/*
 * Runs the http.request method. SendAsync validates the url, builds the request from JSON
 * parameters and bounds it with a linked timeout. It reads the body up to a byte cap and returns
 * status, lowercased headers and the body as text or base64. Send blocks on SendAsync. Bad input
 * throws LocalOpException.Unsupported, while network errors and timeouts throw HttpFailed. LogLine
 * formats a diagnostic line independently.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// http.request 本机方法：在这台电脑上替助手发一个 HTTP 请求，把状态、响应头和正文带回去。
/// 参数：<c>url</c>（http/https）、<c>method</c>（默认 GET）、<c>headers</c>（对象）、
/// <c>body</c>（文本）或 <c>body_base64</c>、<c>timeout_ms</c>、<c>max_bytes</c>。
/// 文本正文原样返回，其它正文走 base64；网络失败抛 http_failed。
/// </summary>
public sealed class LocalHttpRequester
{
    /// <summary>
    /// Requested values are clamped into [1, MaxTimeoutMs] and [1, MaxBytesLimit].
    /// </summary>
    public const int DefaultTimeoutMs = 30_000;
    public const int MaxTimeoutMs = 120_000;
    public const int DefaultMaxBytes = 5 * 1024 * 1024;
    public const int MaxBytesLimit = 20 * 1024 * 1024;

    private readonly HttpClient client;

    public LocalHttpRequester(HttpClient? client = null)
    {
        // 超时由每个请求自己的取消令牌控制
        this.client = client ?? new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
        {
            // The client itself never times out, so the per-request token is the only deadline for
            // the default client.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>进程内共用的一个实例（共用连接池）。</summary>
    public static LocalHttpRequester Shared { get; } = new();

    /// <summary>同步版本：给已经在后台线程上的调用方。</summary>
    public JsonObject Send(JsonObject parameters) => SendAsync(parameters, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<JsonObject> SendAsync(JsonObject parameters, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var url = Json.String(parameters["url"]) ?? throw LocalOpException.Unsupported("缺少 url");
        // Only absolute http or https URLs are accepted. Relative or other schemes are rejected
        // before any network use.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw LocalOpException.Unsupported("url 必须是 http 或 https 地址");
        var method = new HttpMethod((Json.String(parameters["method"]) ?? "GET").ToUpperInvariant());
        // Example: timeout_ms 500000 becomes 120000, and 0 or a negative value becomes 1 ms.
        var timeout = Math.Clamp(Json.Int(parameters["timeout_ms"]) ?? DefaultTimeoutMs, 1, MaxTimeoutMs);
        var maxBytes = Math.Clamp(Json.Int(parameters["max_bytes"]) ?? DefaultMaxBytes, 1, MaxBytesLimit);

        using var request = new HttpRequestMessage(method, uri);
        // The body is built first so content headers collected below can be attached to it.
        var content = Body(parameters);
        var contentHeaders = new List<KeyValuePair<string, string>>();
        if (parameters["headers"] is JsonObject headers)
        {
            // Headers that request.Headers refuses, such as Content-Type, are set aside as content
            // headers. Null values are skipped.
            foreach (var (name, node) in headers)
            {
                var value = Json.RawString(node) ?? Json.String(node);
                if (value is null) continue;
                // 内容类的头只能挂在正文上
                if (!request.Headers.TryAddWithoutValidation(name, value)) contentHeaders.Add(new(name, value));
            }
        }
        // With no body, the set-aside content headers are dropped.
        if (content is not null)
        {
            foreach (var (name, value) in contentHeaders)
            {
                // Removing first lets a caller's Content-Type replace the one StringContent set by
                // default.
                content.Headers.Remove(name);
                content.Headers.TryAddWithoutValidation(name, value);
            }
            request.Content = content;
        }

        // The linked source fires on either caller cancellation or the timer.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(timeout);
        try
        {
            // ResponseHeadersRead lets ReadCapped stop at the cap instead of buffering the whole
            // body.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false);
            var (bytes, truncated) = await ReadCapped(response, maxBytes, timer.Token).ConfigureAwait(false);
            return Result(response, bytes, truncated);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only timer expiry becomes HttpFailed. Caller cancellation propagates as
            // OperationCanceledException.
            throw LocalOpException.HttpFailed($"请求超时（{timeout} 毫秒）");
        }
        catch (HttpRequestException error)
        {
            throw LocalOpException.HttpFailed("请求失败：" + error.Message);
        }
    }

    /// <summary>诊断行：方法、主机与路径（不带查询串，免得把令牌写进日志）、状态或错误、耗时。</summary>
    public static string LogLine(JsonObject? parameters, int? status, string? error, TimeSpan elapsed)
    {
        var method = (Json.String(parameters?["method"]) ?? "GET").ToUpperInvariant();
        var raw = Json.String(parameters?["url"]);
        var target = raw is null ? "(没有 url)"
            : Uri.TryCreate(raw, UriKind.Absolute, out var uri) ? uri.Host + uri.AbsolutePath
            : raw.Split('?')[0];
        var outcome = status is { } code ? code.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : error ?? "无状态";
        // Negative elapsed times log as 0 ms.
        var ms = Math.Max(0, (long)elapsed.TotalMilliseconds);
        return $"本机 HTTP {method} {target} → {outcome}（{ms} ms）";
    }

    private static HttpContent? Body(JsonObject parameters)
    {
        // body_base64 takes precedence over body.
        if (Json.String(parameters["body_base64"]) is { } encoded)
        {
            try { return new ByteArrayContent(Convert.FromBase64String(encoded)); }
            catch (FormatException) { throw LocalOpException.Unsupported("body_base64 不是合法的 base64"); }
        }
        // A string body is sent as UTF-8 text. Numbers, booleans, objects and arrays are
        // serialised as JSON.
        return parameters["body"] switch
        {
            null => null,
            JsonValue value when value.TryGetValue<string>(out var text) => new StringContent(text, Encoding.UTF8),
            // 对象或数组按 JSON 发送
            var node => new StringContent(node.ToJsonString(), Encoding.UTF8, "application/json"),
        };
    }

    private static async Task<(byte[] Bytes, bool Truncated)> ReadCapped(HttpResponseMessage response, int maxBytes, CancellationToken token)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, token).ConfigureAwait(false);
            if (read == 0) return (buffer.ToArray(), false);
            // room is what is left under the cap. Example: cap 100000, 81920 buffered, next read
            // 81920 gives room 18080; only that much is written and truncated is true. A body
            // exactly at the cap ends with a 0 read and is not truncated.
            var room = maxBytes - (int)buffer.Length;
            if (read > room)
            {
                buffer.Write(chunk, 0, room);
                return (buffer.ToArray(), true);
            }
            buffer.Write(chunk, 0, read);
        }
    }

    private static JsonObject Result(HttpResponseMessage response, byte[] bytes, bool truncated)
    {
        var headers = new JsonObject();
        // Response and content headers are merged under lowercase names. Multiple values are
        // comma-joined, and a repeated name keeps the last set.
        foreach (var (name, values) in response.Headers.Concat(response.Content.Headers))
        {
            headers[name.ToLowerInvariant()] = string.Join(", ", values);
        }
        // content_type carries only the media type, without charset or other parameters.
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        var result = new JsonObject
        {
            ["status"] = (int)response.StatusCode,
            ["ok"] = response.IsSuccessStatusCode,
            ["url"] = response.RequestMessage?.RequestUri?.ToString(),
            ["headers"] = headers,
            ["bytes"] = bytes.Length,
        };
        if (mediaType is not null) result["content_type"] = mediaType;
        if (TryText(bytes, response.Content.Headers.ContentType, out var text)) result["body"] = text;
        else result["body_base64"] = Convert.ToBase64String(bytes);
        if (truncated) result["truncated"] = true;
        return result;
    }

    // 按声明的字符集解码；没有声明时只认合法 UTF-8 且不含空字节
    private static bool TryText(byte[] bytes, MediaTypeHeaderValue? type, out string text)
    {
        text = string.Empty;
        // An empty body is reported as empty text, not base64.
        if (bytes.Length == 0) return true;
        if (type?.CharSet is { Length: > 0 } charset)
        {
            // A declared charset, with quotes stripped, is tried first. An unknown name falls
            // through to the UTF-8 check.
            try { text = Encoding.GetEncoding(charset.Trim('"')).GetString(bytes); return true; }
            catch (ArgumentException) { }
        }
        // Any zero byte marks the body as binary, so it goes out as base64.
        if (Array.IndexOf(bytes, (byte)0) >= 0) return false;
        // The strict decoder throws on invalid UTF-8, which sends the body out as base64.
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); return true; }
        catch (DecoderFallbackException) { return false; }
    }
}
