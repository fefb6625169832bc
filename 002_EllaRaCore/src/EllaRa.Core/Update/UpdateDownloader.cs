/*
 * Fetches update feeds and downloads installer packages over the injected HttpClient, with every
 * response body read through CopyCappedAsync so no read can exceed its byte limit. The
 * parameterless FetchAsync picks the production feed, or, for a preview profile, first checks the
 * server allow-list in IsListedAsync and then reads the preview feed, keeping only preview-named
 * installers. Feed text goes to UpdateFeed.Parse. DownloadAsync writes the package to disk, checks
 * it with UpdateVerifier, and returns the path only on success, deleting the file on any failure.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.Update;

/// <summary>
/// Verify is set only when the failure came from package verification in DownloadAsync; other
/// failures leave it null.
/// </summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message, UpdateVerifyResult? verify = null) : base(message)
    {
        Verify = verify;
    }

    public UpdateVerifyResult? Verify { get; }
}

public sealed class UpdateDownloader
{
    /// <summary>The public production feed. Tests inject their own URL via <see cref="FetchAsync(Uri, CancellationToken)"/>.</summary>
    public static readonly Uri FeedUrl = new("https://updates.example/app/win/appcast-win.xml");

    /// Anything bigger than this is not a feed.
    private const int MaxFeedBytes = 512 * 1024;

    /// Upper bound for an installer package. Above this the feed, or what it
    /// is served from, is wrong, and writing it is not safe.
    private const long MaxPackageBytes = 512 * 1024 * 1024;

    /// <summary>
    /// 64 * 1024 = 65,536 bytes for the allow-list body.
    /// </summary>
    private const int MaxAllowListBytes = 64 * 1024;

    private readonly HttpClient http;
    /// <summary>
    /// Called on each preview fetch; a null delegate or a null identity counts as signed out, so
    /// the preview fetch returns an empty list.
    /// </summary>
    private readonly Func<PrereleaseIdentity?>? prerelease;
    private readonly Action<string>? log;
    /// <summary>
    /// When non-null this overrides the profile's preview flag; null defers to
    /// AppPaths.Profile.IsPreview, read on every fetch.
    /// </summary>
    private readonly bool? preview;

    public UpdateDownloader(HttpClient http, Func<PrereleaseIdentity?>? prerelease = null,
        Action<string>? log = null, bool? preview = null)
    {
        this.http = http;
        this.prerelease = prerelease;
        this.log = log;
        this.preview = preview;
    }

    public async Task<IReadOnlyList<UpdateRelease>> FetchAsync(CancellationToken token = default)
    {
        // The production path uses only the caller's token, with no extra timeout.
        if (!(preview ?? AppPaths.Profile.IsPreview))
            return await FetchAsync(FeedUrl, token).ConfigureAwait(false);
        // Not being listed yields an empty list, not an error, since IsListedAsync turns every
        // failure except caller cancellation into false.
        if (!await IsListedAsync(token).ConfigureAwait(false)) return [];
        // The linked source keeps caller cancellation working while FeedTimeout separately bounds
        // the preview feed.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(PrereleaseChannel.FeedTimeout);
        try
        {
            var releases = await FetchAsync(PrereleaseChannel.FeedUrl, limit.Token).ConfigureAwait(false);
            var candidates = releases.Where(PrereleaseChannel.IsPreviewInstaller).ToList();
            log?.Invoke($"预发布名单命中，预发布清单 {releases.Count} 条，预发布安装包 {candidates.Count} 条");
            return candidates;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only a timeout reaches here; cancellation by the caller skips this filter and
            // propagates unchanged.
            throw new UpdateException("预发布清单 5 秒内没拉到");
        }
    }

    private async Task<bool> IsListedAsync(CancellationToken token)
    {
        try
        {
            // The identity call sits inside the try, so a throwing provider also just means "not
            // listed".
            var identity = prerelease?.Invoke();
            if (identity is null)
            {
                log?.Invoke("预发布：还没登录，这次不查");
                return false;
            }
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
            limit.CancelAfter(PrereleaseChannel.AllowListTimeout);
            // A non-success status throws UpdateException, which the catch below logs and turns
            // into false.
            var json = await GetCappedTextAsync(
                PrereleaseChannel.AllowListUrl, MaxAllowListBytes, limit.Token).ConfigureAwait(false);
            if (PrereleaseChannel.IsAllowed(json, identity)) return true;
            log?.Invoke("预发布：不在名单里，这次不查");
            return false;
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            // Timeouts, HTTP and network errors all land here; only caller cancellation escapes
            // the filter.
            log?.Invoke("预发布名单跳过：" + error.GetType().Name + " " + error.Message);
            return false;
        }
    }

    private async Task<string> GetCappedTextAsync(Uri url, int cap, CancellationToken token)
    {
        // ResponseHeadersRead streams the body, so the cap is enforced while reading instead of
        // after HttpClient buffers it all.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token)
                                       .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"预发布名单返回 {(int)response.StatusCode}");
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await CopyCappedAsync(source, buffer, cap, null, token).ConfigureAwait(false);
        // The body is always decoded as UTF-8, whatever charset the response declares.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    public async Task<IReadOnlyList<UpdateRelease>> FetchAsync(Uri feed, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(feed);

        using var response = await http.GetAsync(feed, HttpCompletionOption.ResponseHeadersRead, token)
                                       .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"更新源返回 {(int)response.StatusCode}");

        var declared = response.Content.Headers.ContentLength;
        // A missing Content-Length passes this check; the capped copy below still bounds the read.
        if (declared is > MaxFeedBytes)
            throw new UpdateException("更新源响应过大");

        // Cap the actual read too: the header is advisory and the feed is the
        // thing we are about to trust the contents of.
        await using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await CopyCappedAsync(source, buffer, MaxFeedBytes, null, token).ConfigureAwait(false);

        // Parse returns an empty list for malformed XML, so a bad body yields no releases rather
        // than an exception.
        return UpdateFeed.Parse(Encoding.UTF8.GetString(buffer.ToArray()));
    }

    /// <summary>
    /// Downloads the release into <paramref name="directory"/> and returns the path
    /// to the file. Verification is deliberately not optional: this returns only a
    /// path that has already passed <see cref="UpdateVerifier.Verify"/>.
    /// </summary>
    /// <exception cref="UpdateException">The package was too big, the request failed,
    /// or it did not verify. The partial file is removed before this throws.</exception>
    public async Task<string> DownloadAsync(
        UpdateRelease release,
        string directory,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        // A hostile feed must not be able to drive an arbitrarily large write.
        if (release.Length > MaxPackageBytes)
            throw new UpdateException("安装包大小超出上限");

        Directory.CreateDirectory(directory);
        // Invalid file-name characters become underscores, e.g. version "1.2/3" gives
        // "EllaRa-Setup-1.2_3.exe"; FileMode.Create then overwrites any earlier download of the
        // same version.
        var path = Path.Combine(directory,
            string.Join("_", ("EllaRa-Setup-" + release.Version + ".exe").Split(Path.GetInvalidFileNameChars())));

        using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token)
                                       .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException($"下载安装包失败：HTTP {(int)response.StatusCode}");

        // The feed's length wins when positive, then Content-Length; 0 turns off progress reports
        // entirely.
        var expected = release.Length > 0 ? release.Length : (response.Content.Headers.ContentLength ?? 0);

        try
        {
            // The inner block closes the file before it is reopened for verification, so the
            // written bytes are flushed and the FileShare.None lock is released.
            await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The cap counts real bytes, so it still holds when the feed's Length was 0 or
                // understated.
                await CopyCappedAsync(source, file, MaxPackageBytes, copied =>
                {
                    if (progress is not null && expected > 0)
                        progress.Report(Math.Clamp(copied / (double)expected, 0, 1));
                }, token).ConfigureAwait(false);
            }

            // Verification reads the file back from disk, so the bytes checked are the bytes that
            // will be returned.
            await using var verified = File.OpenRead(path);
            var verdict = UpdateVerifier.Verify(release, verified,
                "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEM4nroNLkAlXm8Ir55K8HzcIiMEo+\n4oOYqrFW23xxu6D8fsrhbGZKz/ASDxOuW2TVMZQE06LrBpRqbhg/DR6nHg==\n-----END PUBLIC KEY-----");
            if (verdict != UpdateVerifyResult.Ok)
                throw new UpdateException(Describe(verdict), verdict);
        }
        catch
        {
            // The bare catch covers cancellation, I/O errors, the size cap and verification
            // failures, removes the partial file, and rethrows the original exception.
            TryDelete(path);
            throw;
        }

        return path;
    }

    /// <summary>
    /// Any verdict not listed gets the malformed-feed message.
    /// </summary>
    private static string Describe(UpdateVerifyResult verdict) => verdict switch
    {
        UpdateVerifyResult.LengthMismatch => "安装包大小和更新清单对不上，已丢弃",
        UpdateVerifyResult.HashMismatch => "安装包校验值和更新清单对不上，已丢弃",
        UpdateVerifyResult.BadSignature => "安装包签名验证失败，已丢弃",
        _ => "更新清单格式不对，已丢弃",
    };

    private static async Task CopyCappedAsync(
        Stream source, Stream destination, long cap, Action<long>? onProgress, CancellationToken token)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            copied += read;
            // The running total is checked before writing, so a chunk that would cross the cap is
            // never written and the destination holds at most cap bytes.
            if (copied > cap)
                throw new UpdateException("下载内容超出上限，已中止");
            await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            // The callback receives the cumulative byte count after each chunk is written.
            onProgress?.Invoke(copied);
        }
    }

    private static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed, so the caller's original exception is what
        // surfaces; other exception types still propagate.
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
