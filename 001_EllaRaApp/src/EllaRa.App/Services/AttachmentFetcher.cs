/*
 * Handles the network side of getting attachments onto disk, behind a per-account disk cache and a
 * store that are both created lazily on first use. The store owns caching and resume bookkeeping
 * and calls back into DownloadAsync for each transfer. Bind attaches the cache to a user, and
 * Clear unbinds it and wipes it. FetchAsync goes through the store and turns a failure that
 * carries the 401 text back into a sign-in-expired result. The host replaces the Token and
 * PlaySupported delegates; by default they report no token and no play support.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.App.Services;

/// <summary>
/// 把消息里的附件取到本机：磁盘缓存按登录账号分开（<see cref="AttachmentCache"/>），
/// 合并多份引用、续传、落盘这些规则在 <see cref="AttachmentStore"/>；这里只管 HTTP 那一段——
/// 带上登录票据 GET 附件地址，能续传就续传，按状态码说清楚为什么没取到。
/// </summary>
public static class AttachmentFetcher
{
    /// <summary>
    /// Automatic decompression stays off so that the byte counts used for Range offsets and
    /// progress are exactly the bytes the server sends. The pooled lifetime makes long-lived
    /// connections reopen every five minutes.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.None,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        // 大附件一次要下很久：总时长不设上限，只靠取消和下面的读超时收场。
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>401 的说法；仓库把它当普通失败交回来时，认出它改成「要重新登录」。</summary>
    private const string SignInMessage = "登录已失效，请重新登录后再打开";

    /// <summary>连着好一阵一个字节都没来，就当这次下载断了。</summary>
    private static readonly TimeSpan ReadStall = TimeSpan.FromSeconds(45);

    /// <summary>
    /// The cache folder is not touched until the first member that needs the cache runs; reading
    /// LazyStore also forces this.
    /// </summary>
    private static readonly Lazy<AttachmentCache> LazyCache = new(() =>
        new AttachmentCache(Path.Combine(AppPaths.Default, "attachment-cache")));

    /// <summary>
    /// The store receives DownloadAsync as its transfer function and decides when to call it and
    /// with which partial-file path.
    /// </summary>
    private static readonly Lazy<AttachmentStore> LazyStore = new(() =>
        new AttachmentStore(LazyCache.Value, DownloadAsync));

    /// <summary>现在登录着的票据；没登录时返回 null。</summary>
    public static Func<string?> Token { get; set; } = static () => null;

    /// <summary>服务端开了在线播放（attach_play_v1）没有。</summary>
    public static Func<bool> PlaySupported { get; set; } = static () => false;

    /// <summary>缓存绑到某个账号之后才认本机已下的文件。</summary>
    public static bool IsBound => LazyCache.Value.User is not null;

    /// <summary>缓存绑到了一个账号（登录完成、换了账号）。</summary>
    public static event Action? Bound;

    /// <summary>把缓存绑到 <paramref name="userId"/>；换了人就扔掉别的账号的缓存。null 表示解绑。</summary>
    public static void Bind(string? userId)
    {
        var cache = LazyCache.Value;
        var before = cache.User;
        cache.Bind(userId);
        // Unbinding, or binding the user already bound, returns here without trimming or raising
        // Bound. Example: Bind("a") twice in a row only trims and notifies the first time.
        if (cache.User is null || string.Equals(before, cache.User, StringComparison.Ordinal)) return;
        // 绑好之后顺手把缓存修回上限以内；放后台，别让登录等磁盘。
        _ = Task.Run(() =>
        {
            try { cache.Trim(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Write("attach", $"修剪附件缓存失败：{error.Message}");
            }
        });
        // Raised on the caller's thread right away, possibly before the background trim has
        // finished.
        Bound?.Invoke();
    }

    /// <summary>退出登录 / 换账号 / 注销：解绑并删掉本机所有账号的附件缓存。</summary>
    public static void Clear()
    {
        var cache = LazyCache.Value;
        // Unbinds before deleting, so IsBound reports false from this point on.
        cache.Bind(null);
        cache.Clear();
        DiagnosticLog.Write("attach", "已清掉本机附件缓存");
    }

    /// <summary>本机已有的文件（自己发的原件或缓存里的），不碰网络；没有返回 null。</summary>
    public static string? Cached(ChatAttachment item) => LazyStore.Value.Cached(item);

    /// <summary>取到本机：有就直接给，没有就下载。失败时结果里带着原因；登录失效时标明要重新登录。</summary>
    public static async Task<AttachmentFetch> FetchAsync(
        ChatAttachment item,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var fetch = await LazyStore.Value.GetAsync(item, progress, cancellationToken).ConfigureAwait(false);
        // The store hands a 401 back as an ordinary failure. The only thing linking it to the
        // sign-in case is this exact text, which DownloadAsync throws using the same constant.
        return !fetch.Ok && string.Equals(fetch.Error, SignInMessage, StringComparison.Ordinal)
            ? AttachmentFetch.SignInExpired(SignInMessage)
            : fetch;
    }

    /// <summary>不声不响地取到本机，取不到返回 null（缩略图用）。</summary>
    public static async Task<string?> LocalCopyAsync(ChatAttachment item)
    {
        var fetch = await FetchAsync(item).ConfigureAwait(false);
        return fetch.Path;
    }

    /// <summary>视频的海报图的本机路径；没有海报或取不到返回 null。</summary>
    public static async Task<string?> PosterAsync(ChatAttachment item)
    {
        if (!item.HasPoster) return null;
        var fetch = await LazyStore.Value.GetPosterAsync(item).ConfigureAwait(false);
        return fetch.Path;
    }

    /// <summary>
    /// 在线播放会话：服务端支持在线播放、附件有服务端 id 时才有；否则返回 null，调用方改为下载后播放。
    /// </summary>
    public static PlaySession? PlaySessionFor(ChatAttachment item)
    {
        if (!PlaySupported()) return null;
        // Ids that already start with "att_" are used as they are. Otherwise the first fetch URL
        // from which AttachmentCache can extract an id supplies it.
        var id = item.Id.StartsWith("att_", StringComparison.Ordinal)
            ? item.Id
            : item.FetchUrls.Select(AttachmentCache.AttachmentIdOf).FirstOrDefault(found => found is not null);
        if (id is null) return null;
        // The token is wrapped in a lambda, so the play client reads whatever token is current at
        // each call rather than the one present at creation.
        return new PlaySession(new AttachmentPlayClient(Http, () => Token()), id, HevcPreference.AcceptHevc());
    }

    /// <summary>
    /// 一次 HTTP 下载：把 <paramref name="url"/> 的字节写进 <paramref name="part"/>。
    /// 已有半截就带 Range 续传；服务端不认续传（回 200）就从头写。
    /// 401/403 和其他失败抛 <see cref="AttachmentDownloadException"/>，404/410 抛
    /// <see cref="AttachmentUnavailableException"/>，让仓库按「附件已不在」处理。
    /// </summary>
    private static async Task<bool> DownloadAsync(Uri url, string? part, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        // With no partial-file path the store is told "not downloaded", and no request is made.
        if (part is null) return false;
        var folder = Path.GetDirectoryName(part);
        if (folder is { Length: > 0 }) Directory.CreateDirectory(folder);

        // The length already on disk decides resumption. Example: 1,000,000 bytes present produces
        // a Range header starting at byte 1000000 with no end.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd($"EllaRa/{AppIdentity.Version}");
        // The bearer header is added only when the API says the URL needs auth and a non-empty
        // token exists.
        if (EllaRaApi.NeedsAuth(url) && Token() is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);

        try
        {
            // Returns as soon as the headers arrive, so the body is streamed to disk instead of
            // buffered in memory.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            var status = (int)response.StatusCode;
            switch (status)
            {
                case 401:
                    throw new AttachmentDownloadException(status, SignInMessage);
                case 403:
                    throw new AttachmentDownloadException(status, "没有查看这个附件的权限");
                case 404 or 410:
                    throw new AttachmentUnavailableException();
                case 413:
                    throw new AttachmentDownloadException(status, AttachmentUnavailableException.TooLargeMessage);
                // The guard on have means the retry, which starts from an empty file and sends no
                // Range, cannot come back into this case. A 416 on the retry falls through to the
                // generic failure.
                case 416 when have > 0:
                    // 半截已经和整份一样长（或者服务端的文件换了）：扔掉重来一次。
                    File.Delete(part);
                    return await DownloadAsync(url, part, progress, cancellationToken).ConfigureAwait(false);
            }
            if (!response.IsSuccessStatusCode)
                throw new AttachmentDownloadException(status, $"下载失败（HTTP {status}），请稍后再点一次。");

            // A 200 in reply to a Range request carries the whole file. Resetting have makes the
            // file open with Create, so writing starts again from offset zero.
            var resumed = status == (int)HttpStatusCode.PartialContent && have > 0;
            if (!resumed) have = 0;
            // On a 206 the Content-Length covers only the remaining bytes. Example: have 400 plus
            // length 600 gives a total of 1000. Without a length, total stays null and no progress
            // is reported.
            var total = response.Content.Headers.ContentLength is { } length ? have + length : (long?)null;

            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write,
                FileShare.None, 81920, useAsync: true);
            var buffer = new byte[81920];
            var done = have;
            var lastPercent = -1;
            while (true)
            {
                // A new linked source is made for each read, so the 45-second timer restarts after
                // every chunk. Only a single read that stalls trips it.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                stall.CancelAfter(ReadStall);
                int read;
                try { read = await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new AttachmentDownloadException(0, "下载卡住了，请检查网络后再点一次。");
                }
                if (read == 0) break;
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                done += read;
                if (progress is not null && total is > 0)
                {
                    // Capped at 99 and reported only when the value changes. Example: 505 of 1000
                    // bytes reports 50.
                    var percent = (int)Math.Min(99, done * 100 / total.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress.Report(percent);
                    }
                }
            }

            // 服务端报了长度却没给够：留着半截下次续传，这次算没下完。
            return total is not { } expected || done >= expected;
        }
        catch (HttpRequestException error)
        {
            throw new AttachmentDownloadException(error.StatusCode is { } code ? (int)code : 0,
                "下载失败，请检查网络后再点一次。", error);
        }
        catch (IOException error) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AttachmentDownloadException(0, "下载中断了，请检查网络或磁盘空间后再点一次。", error);
        }
    }
}
