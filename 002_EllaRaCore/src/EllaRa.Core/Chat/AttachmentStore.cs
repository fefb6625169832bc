using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.Core.Chat;

/// An attachment's bytes could not be fetched, or failed a check in flight.
/// The message names how so ``Download failed`` reads as something other than
/// a pinned regression.
public sealed class AttachmentAuthorizationException : Exception
{
    public int Status { get; }
}

/// The server named the attachment but has no bytes behind it, or its bytes
/// are past the client's ceiling. Neither heals by trying again, so the store
/// does not.
public sealed class AttachmentUnavailableException : Exception
{
    public const string MissingMessage = "已经不在服务器上了，打不开。";
    public const string TooLargeMessage = "太大了，没能取回。";

    public bool TooLarge { get; }
}

/// What a fetch hands back: a path that exists, or a message that says why not.
public sealed record AttachmentFetch(
    string? Path,
    string? Error,
    bool NeedsSignIn = false)
{
    /// True once ``Path`` holds bytes that landed in hand.
    public bool Ok => !string.IsNullOrEmpty(Path);

    public static AttachmentFetch Found(string path) => new(path, null);
    public static AttachmentFetch Failed(string message) => new(null, message);
    public static AttachmentFetch SignInExpired(string message) => new(null, message, NeedsSignIn: true);
}

/// <summary>
/// The client usable store for attachments: the one place a message's
/// attachments are turned into local bytes, whatever copy arrived and whether
/// or not this device has seen them before.
/// 
/// Three copies travel, and none of the three is the whole truth. The embed in
/// a message carries no filename and no local path; the upload result in a
/// send ack carries the live address but not the original name; and the
/// attachments list in history carries names and a stub per piece but no
/// address and no type. The useful copy is assembled here: every reference to
/// an attachment id is, by construction, a reference to that one attachment,
/// so the addresses and the filename are merged across copies instead of one
/// copy standing in for the rest.
/// </summary>
public sealed class AttachmentStore
{
    /// A finished spill's folder in the system temp directory, one per file,
    /// keyed by the piece's cache key. Partial bytes never land here: a
    /// download streams into a sibling part under the same segment, and the
    /// part is what any later open resumes from.
    public const string SpillFolder = "EllaRa-attachment-spill";

    private AttachmentCache _cache;
    private AttachmentDownload _download;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<AttachmentFetch>> _inflight;

    public AttachmentStore(AttachmentCache cache, AttachmentDownload download)
    {
        _cache = cache;
        _download = download;
        // Ordinal keys, so keys differing only in case download separately.
        _inflight = new(StringComparer.Ordinal);
    }

    public AttachmentStore(
        AttachmentCache cache,
        Func<Uri, IProgress<int>?, CancellationToken, Task<byte[]?>> bytes)
        : this(cache, FromBytes(bytes))
    {
    }

    /// The disk cache behind the store.
    public AttachmentCache Cache => _cache;

    /// A transport for a source that returns whole bytes, kept for the code
    /// that has nothing else to offer and for the tests that pin this class's
    /// transport-independent behavior.
    public static AttachmentDownload FromBytes(
        Func<Uri, IProgress<int>?, CancellationToken, Task<byte[]?>> bytes) =>
        async (url, part, progress, cancellationToken) =>
        {
            var data = await bytes(url, progress, cancellationToken).ConfigureAwait(false);
            // Null or empty bytes are reported as a failed copy, not thrown.
            if (data is not { Length: > 0 }) return false;

            var folder = Path.GetDirectoryName(part);
            // The part's folder may not exist yet.
            if (folder is { Length: > 0 }) Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(part, data, cancellationToken).ConfigureAwait(false);
            return true;
        };

    /// Returns a path a single instruction can open, downloading the attachment
    /// the first time any copy of it is asked for.
    public Task<AttachmentFetch> GetAsync(
        ChatAttachment item,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A local path that still exists wins over the cache and the network.
        if (item.Path is { Length: > 0 } path && File.Exists(path))
            return Task.FromResult(AttachmentFetch.Found(path));

        if (item.IsStub)
            return Task.FromResult(AttachmentFetch.Failed("这个附件中心没给地址，打不开。"));

        return FetchAsync(
            AttachmentCache.KeyFor(item), item.Name, item.FetchUrls, progress, cancellationToken);
    }

    /// The cached file for an attachment, or null, without touching the network.
    public string? Cached(ChatAttachment item)
    {
        if (item.Path is { Length: > 0 } path && File.Exists(path))
            return path;
        if (item.IsStub)
            return null;
        return _cache.Hit(AttachmentCache.KeyFor(item), AttachmentCache.FileName(item.Name));
    }

    /// Pinned imagery: the same locator shape as any other attachment, behind
    /// the same sign-in and the same read gate on the server, one hand.
    public Task<AttachmentFetch> GetPosterAsync(
        ChatAttachment item,
        CancellationToken cancellationToken = default)
    {
        if (item.PosterUrl is not { } url)
            return Task.FromResult(AttachmentFetch.Failed("这条消息没有封面。"));

        // The key comes from the poster address, and the name "blob" is the file it lands as
        // inside that key's directory.
        return FetchAsync(
            AttachmentCache.KeyForUrl(url), "blob", new[] { url }, null, cancellationToken);
    }

    private Task<AttachmentFetch> FetchAsync(
        string key,
        string name,
        IReadOnlyList<Uri> urls,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        var cache = _cache;

        // A hit never starts a download, and progress jumps to 100.
        var hit = cache.Hit(key, AttachmentCache.FileName(name));
        if (hit is not null)
        {
            progress?.Report(100);
            return Task.FromResult(AttachmentFetch.Found(hit));
        }

        // Without addresses nothing enters the in-flight table.
        if (urls.Count == 0)
            return Task.FromResult(AttachmentFetch.Failed("这个附件中心没给地址，打不开。"));

        // Concurrent requests for one key share one download. It runs uncancellable so one caller
        // giving up does not abort it for the rest. Only the first caller's progress is reported.
        var task = _inflight.GetOrAdd(key, _ => Task.Run(
            async () =>
            {
                // Removed when done, so a request after a failure tries again.
                try { return await DownloadAsync(key, name, urls, progress, CancellationToken.None).ConfigureAwait(false); }
                finally { _inflight.TryRemove(key, out var _); }
            },
            CancellationToken.None));
        // Removes the key only while it still maps to this task, so a newer download for the key
        // is never dropped.
        _ = task.ContinueWith(
            t => _inflight.TryRemove(new KeyValuePair<string, Task<AttachmentFetch>>(key, t)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // The caller's token cancels only its own wait.
        return task.WaitAsync(cancellationToken);
    }

    /// One attempt across every copy of the reference, in preference order.
    /// A copy that will not work costs nothing but its turn, and the last
    /// thing ever reported is how the attachment is unavailable rather than
    /// how a representative was missing.
    private async Task<AttachmentFetch> DownloadAsync(
        string key,
        string name,
        IReadOnlyList<Uri> urls,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        var cache = _cache;

        // With a cache the part lives there: the attachment's own name is on
        // it, and every piece's part shares its directory, so the startup
        // sweep's abandonment rule applies unchanged.
        string? inCache = cache.ResumePartFor(key, name);
        // The cache part comes first. The spill part is used only when the cache cannot make one.
        var part = inCache ?? SpillPart(key, name);
        if (part is null)
            return AttachmentFetch.Failed("附件存不进本机磁盘，请检查磁盘空间后重试。");

        var tooLarge = false;
        var missing = 0;
        string? reason = null;
        foreach (var url in urls)
        {
            bool fetched;
            // Every address writes into the same part path, in the order given.
            try { fetched = await _download(url, part, progress, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (AttachmentAuthorizationException exception) when (EllaRaApi.NeedsAuth(url))
            {
                // Only the management surface may be refreshed from the grant
                // owner. Attachment bytes use their own read permission and
                // must not be converted into a management update request.
                // A 401 means this session no longer has the authority: one
                // account's attachment lived under another one's scope, or
                // the grant was revoked after the page rendered. Every other
                // failure says the one honest thing it can.
                return exception.Status == 401
                    ? AttachmentFetch.SignInExpired(exception.Message)
                    : AttachmentFetch.Failed(exception.Message);
            }
            catch (AttachmentUnavailableException exception)
            {
                tooLarge |= exception.TooLarge;
                // Too-large and missing are counted apart. Too-large wins below, and missing must
                // come from every address.
                missing += exception.TooLarge ? 0 : 1;
                fetched = false;
            }
            catch (Net.AttachmentDownloadException exception)
            {
                // Only the last transport reason survives.
                reason = exception.Message;
                fetched = false;
            }
            catch (Exception)
            {
                // Any other failure just passes the turn to the next address.
                fetched = false;
            }

            // True alone is not enough. The part must exist and hold bytes.
            if (fetched && File.Exists(part) && new FileInfo(part).Length > 0)
            {
                var found =
                    inCache is null
                        ? Spill(key, name, part)
                        : cache.Adopt(key, name, part) ?? Spill(key, name, part);
                if (found is null)
                    return AttachmentFetch.Failed("附件存不进本机磁盘，请检查磁盘空间后重试。");

                progress?.Report(100);
                return AttachmentFetch.Found(found);
            }
        }

        // Too-large is reported before missing or any transport reason.
        if (tooLarge)
            return AttachmentFetch.Failed(AttachmentUnavailableException.TooLargeMessage);
        // Only once every copy said the attachment is gone does the user hear
        // that: while another copy might still work the reason stays the
        // transport's, and it too survives to be beaten by a copy after it.
        if (missing > 0 && missing == urls.Count)
            return AttachmentFetch.Failed(AttachmentUnavailableException.MissingMessage);

        // No address gave a reason, so the generic network message is shown.
        return AttachmentFetch.Failed(reason ?? "下载失败，请检查网络后再点一次。");
    }

    /// Where a download lands when its part would have no home in the cache:
    /// the same segment-and-name address the cache uses, under the
    /// version-scoped profile temp root.
    private static string? SpillPart(string key, string name)
    {
        var destination = SpillPath(key, name);
        // A fixed suffix, so a later attempt for the same key and name reuses the same part path.
        return destination is null ? null : destination + ".part";
    }

    /// The finished spill path for a download that never touched the cache.
    private static string? SpillPath(string key, string name)
    {
        try
        {
            // One folder per key under the profile temp root, in the same shape as the cache.
            var folder = Path.Combine(
                AppPaths.Profile.TempRoot(Path.GetTempPath(), SpillFolder),
                AttachmentCache.Segment(key));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, AttachmentCache.FileName(name));
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException)
        {
            return null;
        }
    }

    /// Lands a finished part where a cacheless download belongs.
    private static string? Spill(string key, string name, string part)
    {
        var destination = SpillPath(key, name);
        // Null when either the path or the move fails. The part is then left where it is.
        return destination is not null && AttachmentCache.MoveInto(part, destination)
            ? destination
            : null;
    }
}
