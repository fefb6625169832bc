/*
 * Uploads or deletes an agent's avatar on the server with a bearer token and turns the outcome
 * into a message for the user: null means success, and any string is the reason it failed.
 * UploadAsync checks the bytes with AvatarCache.LooksLikeImage before building the request and
 * labels them with ContentTypeFor. Both calls go through SendAsync, which prefers the server's
 * JSON "error" text over a bare status code.
 */
using System.Net.Http.Headers;
using EllaRa.Core.Protocol;
using EllaRa.Core.Net;

namespace EllaRa.Core.Media;

/// <summary>Talks to <c>PUT|DELETE /api/agents/{id}/avatar</c>.</summary>
public sealed class HttpAvatarSync : IAvatarSync
{
    private readonly HttpClient _http;

    public HttpAvatarSync(HttpClient http) => _http = http;

    /// <summary>Exposed so <c>AppServices</c> does not own the transport assembly layout.</summary>
    public static HttpClient CreateHttpClient() => SystemProxy.CreateHttpClient(TimeSpan.FromSeconds(30));

    public async Task<string?> UploadAsync(string agentId, byte[] bytes, string bearer, CancellationToken cancellationToken)
    {
        // Rejects anything that is not an image before any request is made, and returns a message
        // rather than throwing.
        if (!AvatarCache.LooksLikeImage(bytes)) return "这个文件不像是一张图片";
        using var request = new HttpRequestMessage(HttpMethod.Put, EllaRaApi.AgentAvatar(agentId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.UserAgent.ParseAdd("EllaRa/" + AppIdentity.Version);
        request.Content = new ByteArrayContent(bytes);
        // ContentTypeFor recognises fewer signatures than LooksLikeImage. A BMP passes the check
        // above but is sent as application/octet-stream.
        request.Content.Headers.ContentType = new(ContentTypeFor(bytes));
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> DeleteAsync(string agentId, string bearer, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, EllaRaApi.AgentAvatar(agentId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.UserAgent.ParseAdd("EllaRa/" + AppIdentity.Version);
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The content type declared for the uploaded bytes, told by their signature.</summary>
    public static string ContentTypeFor(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 ? "image/png"
        : bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? "image/jpeg"
        : bytes.Length >= 3 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 ? "image/gif"
        : bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50 ? "image/webp" : "application/octet-stream";

    private async Task<string?> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Cancellation is rethrown so the caller sees it. An HttpRequestException becomes its
        // message, and any other exception propagates.
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return null;
            // A 403 whose body is {"error":"not yours"} yields "not yours". A 500 with an HTML
            // body yields "HTTP 500".
            return ServerError(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))
                   ?? $"HTTP {(int)response.StatusCode}";
        }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException ex) { return ex.Message; }
    }

    /// <summary>The server's own explanation (<c>{"error":…}</c>), or null when the body is not one.</summary>
    public static string? ServerError(string? body)
    {
        // A null, empty or blank body has nothing to parse, so the caller falls back to the status
        // code.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // An error string that is empty after trimming counts as absent, so the
                // status-code message is used instead.
                var message = error.GetString()?.Trim();
                return string.IsNullOrEmpty(message) ? null : message;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Not JSON: the caller falls back to the status code.
        }
        return null;
    }
}
