/*
 * Sends the play POST and the one-byte stream probe for an attachment, each limited by `Timeout`
 * through a token linked to the caller's. The play call builds the URL from `Origin`, adds a
 * bearer token when one is present, and passes status, body and Retry-After to
 * `AttachmentPlay.Parse`. The probe passes its status, and the body on errors, to
 * `AttachmentPlay.Classify`. Timeouts and `HttpRequestException` become Fallback or Broken, while
 * cancellation by the caller still throws.
 */
using System.Net.Http.Headers;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Net;

/// <summary>
/// Performs play + stream probe requests. Timeout is total per request (body read included).
/// </summary>
public sealed class AttachmentPlayClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// Invoked on every request, so a changed token applies without building a new client.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly Func<Uri>? _origin;
    private readonly Func<DateTimeOffset>? _clock;

    public AttachmentPlayClient(HttpClient http, Func<string?> token, Func<Uri>? origin = null, Func<DateTimeOffset>? clock = null)
    {
        _http = http;
        _token = token;
        _origin = origin;
        _clock = clock;
    }

    /// <summary>Total budget for each play or probe request.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(20);

    public Uri Origin => _origin?.Invoke() ?? EllaRaApi.Origin;
    /// <summary>
    /// An injected clock lets hosts and tests control the expiry and freshness math.
    /// </summary>
    public DateTimeOffset Now => _clock?.Invoke() ?? DateTimeOffset.UtcNow;

    /// <summary>POST play. Network trouble maps to Fallback (cards still try raw) so UI never stall here.</summary>
    public async Task<PlayReply> RequestAsync(string attachmentId, bool acceptHevc, CancellationToken cancellationToken)
    {
        // Read once so the endpoint and the resolution of a relative stream URL in Parse use the
        // same root, even if the origin delegate changes.
        Uri root = Origin;
        using var request = new HttpRequestMessage(HttpMethod.Post, AttachmentPlay.Endpoint(root, attachmentId, acceptHevc))
        {
            Content = new StringContent(string.Empty),
        };
        request.Headers.UserAgent.ParseAdd($"EllaRa/{AppIdentity.Version}");
        string? token = _token();
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer covers the send and the body read together.
        timer.CancelAfter(Timeout);
        try
        {
            using var response = await _http.SendAsync(request, timer.Token).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(timer.Token).ConfigureAwait(false);
            // Only the delta form is used; a date-form Retry-After yields null, so Parse uses the
            // body value or 15 seconds.
            TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta;
            return AttachmentPlay.Parse((int)response.StatusCode, body, retryAfter, root, Now);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timer fired and the caller did not cancel.
            return PlayReply.Of(PlayState.Fallback, "timeout");
        }
        catch (HttpRequestException)
        {
            return PlayReply.Of(PlayState.Fallback, "network");
        }
    }

    /// <summary>
    /// GET probe (range 0-0) used to classify the pass/renew/broken verdict
    /// in <see cref="AttachmentPlay.Classify"/>; the body is read only for non-2xx statuses.
    /// </summary>
    public async Task<StreamHealth> ProbeAsync(Uri stream, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, stream);
        // Asks for bytes 0-0, so a healthy server answers 206, or 200 if it ignores ranges.
        request.Headers.Range = new RangeHeaderValue(0, 0);
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(Timeout);
        try
        {
            // Headers-only completion avoids downloading a full 200 stream; the body is read only
            // on errors, where Classify looks for variant_missing.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false);
            int status = (int)response.StatusCode;
            string? body = status is 200 or 206 ? null : await response.Content.ReadAsStringAsync(timer.Token).ConfigureAwait(false);
            return AttachmentPlay.Classify(status, body);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return StreamHealth.Broken;
        }
        catch (HttpRequestException)
        {
            return StreamHealth.Broken;
        }
    }
}
