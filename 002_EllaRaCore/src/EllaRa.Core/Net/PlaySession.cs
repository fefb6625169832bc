namespace EllaRa.Core.Net;

/// <summary>
/// Per-open play lifecycle: request → poll transcoding by retry_after → hand the stream to the
/// platform player → renew on 403/expiry → one HEVC→H.264 downgrade (and a process-wide
/// software switch) when the stream is fine but playback failed → Fallback with the reason.
/// Pure decisions; the host owns the clock/delay and presentation.
/// </summary>
public sealed class PlaySession
{
    private readonly AttachmentPlayClient _client;
    private readonly string _attachmentId;
    /// <summary>
    /// Each recovery step runs at most once per session; a second Renew verdict gives up.
    /// </summary>
    private bool _renewed;
    private bool _downgraded;

    public PlaySession(AttachmentPlayClient client, string attachmentId, bool acceptHevc)
    {
        _client = client;
        _attachmentId = attachmentId;
        AcceptHevc = acceptHevc;
    }

    public string AttachmentId => _attachmentId;
    public bool AcceptHevc { get; private set; }
    public PlayReply? Current { get; private set; }

    /// <summary>Issues one POST (initial request, renew, or downgrade attempt).</summary>
    public async Task<PlayReply> RequestAsync(CancellationToken cancellationToken)
    {
        PlayReply reply = await _client.RequestAsync(_attachmentId, AcceptHevc, cancellationToken).ConfigureAwait(false);
        // Only Ready replies replace Current, so a failed renew or downgrade keeps the last
        // playable URL for probing.
        if (reply.State == PlayState.Ready) Current = reply;
        return reply;
    }

    /// <summary>
    /// Polls while transcoding, honouring retry_after, until ready, a terminal reply or the poll budget runs out.
    /// <paramref name="delay"/> is injected so hosts apply cancellable waits; <paramref name="progress"/> reports every interim reply for UI.
    /// </summary>
    public async Task<PlayReply> PollAsync(PlayReply transcoding, Func<TimeSpan, CancellationToken, Task>? delay = null,
        IProgress<PlayReply>? progress = null, CancellationToken cancellationToken = default)
    {
        delay ??= Task.Delay;
        DateTimeOffset started = _client.Now;
        PlayReply reply = transcoding;
        TimeSpan waited = TimeSpan.Zero;
        while (reply.State == PlayState.Transcoding)
        {
            // It stops before waiting if this wait would push total waiting past PollBudget or the
            // clock already has; e.g. 9m30s waited plus a 60s retry returns the still-Transcoding
            // reply to the host.
            if (waited + reply.RetryAfter > AttachmentPlay.PollBudget || _client.Now - started > AttachmentPlay.PollBudget)
                return reply;
            await delay(reply.RetryAfter, cancellationToken).ConfigureAwait(false);
            waited += reply.RetryAfter;
            reply = await RequestAsync(cancellationToken).ConfigureAwait(false);
            // Reported after each re-request; the initial reply passed in is not reported.
            progress?.Report(reply);
        }
        return reply;
    }

    /// <summary>
    /// Call before streaming a kept URL that may have expired while playback suspended. Returns a new POST when stale.
    /// </summary>
    public async Task<PlayReply?> RefreshIfStaleAsync(CancellationToken cancellationToken) =>
        Current is { } reply && AttachmentPlay.IsFresh(reply, _client.Now)
            ? null
            : await RequestAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The platform player reported a non-recoverable error on the current URL. Probes the stream:
    /// renew verdict → one renew; healthy stream with HEVC accepted → one H.264 retry plus a
    /// process-wide HEVC distrust. Returns the new reply for the host to reload, or a Fallback
    /// when nothing is left.
    /// </summary>
    public async Task<PlayRecovery> RecoverAsync(CancellationToken cancellationToken)
    {
        // Without a current URL there is nothing to probe, so it is treated as Broken.
        StreamHealth health = Current?.Url is { } url
            ? await _client.ProbeAsync(url, cancellationToken).ConfigureAwait(false)
            : StreamHealth.Broken;
        if (health == StreamHealth.Renew)
        {
            if (_renewed) return new PlayRecovery(PlayRecoveryKind.GiveUp, PlayReply.Of(PlayState.Fallback, "renew_again"));
            _renewed = true;
            var renewed = await RequestAsync(cancellationToken).ConfigureAwait(false);
            return renewed.State == PlayState.Ready ? new PlayRecovery(PlayRecoveryKind.Resume, renewed) : new PlayRecovery(PlayRecoveryKind.Other, renewed);
        }
        // The downgrade needs a healthy stream, HEVC still accepted, no earlier downgrade and a
        // current variant other than "h264".
        if (health == StreamHealth.Ok && AcceptHevc && !_downgraded && Current?.Variant != "h264")
        {
            _downgraded = true;
            // Cleared before the request so the retry sends accept_hevc=0.
            AcceptHevc = false;
            // Sticky for the process, so later sessions also get false from
            // HevcPreference.AcceptHevc.
            HevcPreference.Distrust();
            var retry = await RequestAsync(cancellationToken).ConfigureAwait(false);
            return retry.State == PlayState.Ready ? new PlayRecovery(PlayRecoveryKind.Resume, retry) : new PlayRecovery(PlayRecoveryKind.Other, retry);
        }
        // "stream_broken" means the probe failed; "decode" means the stream was fine but no
        // recovery step was left.
        return new PlayRecovery(PlayRecoveryKind.Other, PlayReply.Of(PlayState.Fallback, health != StreamHealth.Ok ? "stream_broken" : "decode"));
    }
}

public sealed record PlayRecovery(PlayRecoveryKind Kind, PlayReply Reply);

/// <summary>
/// First-open hardware decode gate: platforms supply a decodability probe; an absent/throwing
/// probe fails CLOSED to H.264. A recorded device decode miss (<see cref="Distrust"/>) is sticky
/// for the process.
/// </summary>
public static class HevcPreference
{
    /// <summary>Platform probe: does this device hardware-decode HEVC end to end?</summary>
    public static Func<bool> Detect { get; set; } = static () => false;

    /// <summary>
    /// Volatile so a distrust set on one thread is seen by sessions on others.
    /// </summary>
    private static volatile bool _distrusted;
    public static bool Distrusted => _distrusted;
    public static void Distrust() => _distrusted = true;
    /// <summary>Tests only — the production flag is per-process by design.</summary>
    public static void ResetForTests() => _distrusted = false;

    public static bool AcceptHevc()
    {
        // Checked first, so once distrusted the platform probe is never called again.
        if (_distrusted) return false;
        try { return Detect(); }
        catch (Exception) { return false; }
    }
}
