using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// Thin per-client attachment optimizer.
/// Clients stay thin: accept one inbox attachment with HEVC hint, play ready,
/// poll transcoding by retry_after, renew ttl on expiry/403, downgrade once on
/// decode failure, and let everything else fall back to /raw.
/// Presentation is owned by each client (never this library).
/// </summary>
public static class AttachmentPlay
{
    public const string Feature = "attach_play_v1";

    public const string TranscodingText = "视频处理中…";
    public const string RenewFailedText = "播放链接失效了，重新打开一次试试。";

    /// <summary>A URL renews when this much lifetime remains / has passed.</summary>
    public static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(5);

    /// <summary>Total budget a client may spend polling before showing Failed.</summary>
    public static readonly TimeSpan PollBudget = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The escaped id cannot add path segments, and the leading slash replaces any path already on
    /// origin.
    /// </summary>
    public static Uri Endpoint(Uri origin, string attachmentId, bool acceptHevc) =>
        new(origin, $"/api/client/attachments/{Uri.EscapeDataString(attachmentId)}/play?accept_hevc={(acceptHevc ? 1 : 0)}");

    /// <summary>
    /// Display-only paths (<c>stub-*</c>, <c>name-*</c>, <c>url-*</c>) must never be
    /// sent to the play endpoint; renderers check this before calling play.
    /// </summary>
    public static bool Eligible(string attachmentId, bool gatewaySupports) =>
        gatewaySupports
        && !string.IsNullOrWhiteSpace(attachmentId)
        && !attachmentId.StartsWith("stub-", StringComparison.Ordinal)
        && !attachmentId.StartsWith("name-", StringComparison.Ordinal)
        && !attachmentId.StartsWith("url-", StringComparison.Ordinal);

    public static PlayReply Parse(int status, string body, TimeSpan? retryAfterHeader, Uri origin, DateTimeOffset now)
    {
        // Auth statuses get their own states before any body parsing; any other non-200/202 status
        // becomes Fallback, e.g. 500 gives reason "http_500".
        if (status == 401) return PlayReply.Of(PlayState.Unauthorized);
        if (status == 403) return PlayReply.Of(PlayState.Forbidden);
        if (status is not (200 or 202)) return PlayReply.Of(PlayState.Fallback, $"http_{status}");

        JsonObject? json = null;
        // Malformed JSON and non-object JSON such as an array both end up as "bad_body".
        try { json = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject; } catch (JsonException) { }
        if (json is null) return PlayReply.Of(PlayState.Fallback, "bad_body");

        string? state = Str(json["status"]);
        string? variant = Str(json["variant"]);
        string? reason = Str(json["reason"]);

        // A 202 counts as transcoding whatever the body's status says.
        if (status == 202 || state == "transcoding")
        {
            // The body's retry_after wins over the header, then 15s; the clamp keeps polls between
            // 5s and 120s, e.g. 300 gives 120s and 1 gives 5s.
            double retryAfter = Num(json["retry_after"]) ?? retryAfterHeader?.TotalSeconds ?? 15;
            return new PlayReply(PlayState.Transcoding)
            {
                Variant = variant,
                Reason = reason,
                RetryAfter = TimeSpan.FromSeconds(Math.Clamp(retryAfter, 5, 120)),
            };
        }

        if (state == "failed")
        {
            return PlayReply.Of(PlayState.Failed, reason ?? "failed");
        }

        if (state != "ready") return PlayReply.Of(PlayState.Fallback, "unknown_status");

        string? url = Str(json["url"]);
        Uri? stream = null;
        if (!string.IsNullOrEmpty(url))
        {
            // A leading '/' resolves against origin; absolute URLs count only with an http or
            // https scheme, and anything else leaves stream null.
            if (url.StartsWith('/')) Uri.TryCreate(origin, url, out stream);
            else if (Uri.TryCreate(url, UriKind.Absolute, out var absolute)
                     && absolute.Scheme is "http" or "https")
                stream = absolute;
        }
        if (stream is null) return PlayReply.Of(PlayState.Fallback, "no_url");

        double? expiresAt = Num(json["expires_at"]);
        // A positive expires_at (Unix seconds, fraction dropped) wins; otherwise it is now plus
        // ttl_s, e.g. ttl_s 600 gives now+10min, with 3600s by default.
        DateTimeOffset expiry = expiresAt is > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)expiresAt.Value)
                                                 : now + TimeSpan.FromSeconds(Num(json["ttl_s"]) ?? 3600);
        // Optimizing is true only for a JSON value that reads as boolean true.
        JsonValue? optimizingValue = json["optimizing"] as JsonValue;

        return new PlayReply(PlayState.Ready)
        {
            Url = stream,
            Variant = variant ?? "original",
            Mime = Str(json["mime"]),
            ExpiresAt = expiry,
            Optimizing = optimizingValue is not null && optimizingValue.TryGetValue<bool>(out bool opt) && opt,
        };
    }

    /// <summary>
    /// Fresh needs more than RenewMargin left: an expiry 4 minutes away counts as stale.
    /// </summary>
    public static bool IsFresh(PlayReply? reply, DateTimeOffset now) =>
        reply is { State: PlayState.Ready, Url: not null, ExpiresAt: { } exp } && exp - now > RenewMargin;

    /// <summary>
    /// 206 is the expected answer to the range probe; only a 404 whose body mentions
    /// variant_missing asks for a renew, and any other 404 is Broken.
    /// </summary>
    public static StreamHealth Classify(int status, string? body) =>
        status is 200 or 206 ? StreamHealth.Ok
        : status == 403 ? StreamHealth.Renew
        : status == 404 && body?.Contains("variant_missing", StringComparison.Ordinal) == true ? StreamHealth.Renew
        : StreamHealth.Broken;

    /// <summary>
    /// Lenient extractors: numeric strings are accepted as numbers; everything else
    /// requires the advertised type.
    /// </summary>
    private static string? Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    private static double? Num(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        // Numeric strings parse with invariant culture, so "1.5" reads the same under any locale.
        if (value.TryGetValue<double>(out var d)) return d;
        return value.TryGetValue<string>(out var s)
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
}

/// <summary>What play resolved to. Card view-models consume these directly.</summary>
public sealed record PlayReply(PlayState State)
{
    public Uri? Url { get; init; }
    public string? Variant { get; init; }
    public string? Mime { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>
    /// Zero except on Transcoding replies from Parse.
    /// </summary>
    public TimeSpan RetryAfter { get; init; }
    /// <summary>True when the server reports the attachment is still being optimized.</summary>
    public bool Optimizing { get; init; }
    public string? Reason { get; init; }

    /// <summary>True when the client should fetch the raw attachment instead of a stream.</summary>
    public bool ShouldDownload => State is PlayState.Failed or PlayState.Fallback;

    /// <summary>
    /// Url, ExpiresAt and RetryAfter stay unset, so only State and Reason carry meaning.
    /// </summary>
    public static PlayReply Of(PlayState state, string? reason = null) => new(state) { Reason = reason };
}
