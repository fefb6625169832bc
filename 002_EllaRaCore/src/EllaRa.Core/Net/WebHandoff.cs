using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// The "Open dashboard" handoff (<c>docs/specs/macos/web-handoff.md</c>): one POST with the
/// bearer, one single-use address back, taken only off the API origin. Every failure falls back
/// to the dashboard URL.
/// </summary>
public static class WebHandoff
{
    public const string ConsumePath = "/api/auth/web-handoff";

    /// <remarks>
    /// The transport is passed in rather than built here, so the handoff shares the caller's client.
    /// </remarks>
    public static async Task<Uri> ResolveAsync(HttpClient http, string token, string redirect = "/dashboard",
        CancellationToken cancellationToken = default)
    {
        var fallback = Fallback(redirect);
        // Without a valid token, or when the handoff endpoint is not on the authenticated origin,
        // the bearer is never sent and the fallback is used.
        if (!TokenRules.IsValid(token) || !EllaRaApi.NeedsAuth(EllaRaApi.WebHandoff))
        {
            return fallback;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, EllaRaApi.WebHandoff)
            {
                Content = new ByteArrayContent(Json.Encode(new JsonObject { ["redirect"] = redirect }))
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } },
                },
            };
            // Authorization is set on the request itself, so it replaces whatever the client would send.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // ResponseContentRead buffers the whole body before returning, so the read below does
            // not touch the network stream again.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            return Pick((int)response.StatusCode, Json.Dictionary(await response.Content.ReadAsByteArrayAsync(cancellationToken))) ?? fallback;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            return fallback;
        }
    }

    /// <summary>The server's own URL when it qualifies, otherwise null — the caller owns the fallback (macOS <c>WebHandoff.pick</c>).</summary>
    public static Uri? Pick(int status, JsonObject? payload)
    {
        // A non-2xx status, or a body that did not parse to a JSON object, means there is no
        // handoff URL.
        if (status is < 200 or > 299 || payload == null)
        {
            return null;
        }
        var raw = Json.String(payload["url"]);
        if (raw == null || !Uri.TryCreate(raw, UriKind.Absolute, out var url) || !EllaRaApi.NeedsAuth(url))
        {
            return null;
        }
        // Same origin (the client compares scheme+host+port via NeedsAuth), exactly this path — not a
        // prefix: '/api/auth/web-handoff-evil' is not the handoff.
        if (!string.Equals(url.AbsolutePath, ConsumePath, StringComparison.Ordinal))
        {
            return null;
        }
        return url.Query.Contains("code=", StringComparison.Ordinal) ? url : null;
    }

    /// <summary>macOS <c>WebHandoff.fallback(redirect:)</c>.</summary>
    public static Uri Fallback(string? redirect)
    {
        // Only a single-slash, origin-relative path is accepted, because "//host" and "/\host"
        // would resolve to another host. For example, "/settings" becomes Origin + "/settings". A
        // null, empty or "/" redirect falls through to Dashboard.
        if (redirect is { Length: > 1 } && redirect[0] == '/' && redirect[1] != '/' && redirect[1] != '\\'
            && Uri.TryCreate(EllaRaApi.Origin, redirect, out var candidate)
            && EllaRaApi.NeedsAuth(candidate))
        {
            return candidate;
        }
        return EllaRaApi.Dashboard;
    }
}
