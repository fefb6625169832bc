using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public static partial class ChatMedia
{
    public static readonly IReadOnlySet<string> ImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "png", "jpg", "jpeg", "gif", "webp", "heic", "heif", "bmp", "tif", "tiff" };

    public static readonly IReadOnlySet<string> VideoExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "mp4", "mov", "m4v", "webm" };

    public static readonly IReadOnlySet<string> VideoContentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "video/mp4", "video/quicktime", "video/x-m4v", "video/webm" };

    /// <summary>
    /// Every local lookup (path expansion, shallow roots, file description) goes through this
    /// probe. Swapping it changes what Discover and ParseJson can find on disk.
    /// </summary>
    public static ILocalFileProbe Probe { get; set; } = new HomeScopedFileProbe(null);

    /// <summary>
    /// Only files that were found are cached, keyed by the probe's described path. Misses are never
    /// stored, so a file that appears later is still picked up.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ChatAttachment> PositiveFiles = new();

    public static bool LooksLikeVideo(ReadOnlySpan<byte> head)
    {
        // Matroska/WebM: the EBML magic is byte-exact and cheap; MP4/MOV is a 4-byte
        // length followed by a box type that has to be one of the known video boxes.
        if (head.Length >= 4 && head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3)
        {
            return true;
        }
        // MP4/MOV needs the 4 length bytes plus the 4-byte box type at offset 4.
        if (head.Length < 8)
        {
            return false;
        }
        return Encoding.ASCII.GetString(head.Slice(4, 4)) is "ftyp" or "moov" or "mdat" or "wide" or "free" or "skip" or "pnot";
    }

    public static bool? FileLooksLikeVideo(string path)
    {
        // null = the file could not be read; the caller decides what to answer then.
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Span<byte> head = stackalloc byte[12];
            // Short files are judged on the bytes actually read. An empty file reads 0 bytes and
            // counts as not video.
            var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            return LooksLikeVideo(head[..read]);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Always returns a fresh list. Stubs in existing are dropped only when extras bring at least
    /// one real item; stubs inside extras are kept either way.
    /// </summary>
    public static IReadOnlyList<ChatAttachment> Merge(IReadOnlyList<ChatAttachment> existing, IReadOnlyList<ChatAttachment> extras)
    {
        if (extras.Count == 0)
        {
            return existing.ToList();
        }
        // The server's copies replace injected stubs of the same message.
        return Dedupe((extras.Any(item => !item.IsStub) ? existing.Where(item => !item.IsStub) : existing)
            .Concat(extras).ToList());
    }

    /// <summary>
    /// Each pass keeps first-seen order, so earlier items hold their positions and later twins fold
    /// into them.
    /// </summary>
    public static IReadOnlyList<ChatAttachment> Dedupe(IReadOnlyList<ChatAttachment> items)
    {
        // Exact identity first, so nothing merges a pure server object away. Then an
        // unadopted local file may be claimed by its server echo, and only after that do
        // the looser twin rules apply. Ambiguous stems are recomputed between passes.
        var tolerant = Converge(items, ExactSame);
        var ambiguous = AmbiguousStems(tolerant);
        var unified = Converge(tolerant,
            (first, second) => ExactSame(first, second) || NameClaimSame(first, second, ambiguous));
        var ambiguousAfter = AmbiguousStems(unified);
        return Converge(unified, (first, second) => Same(first, second, ambiguousAfter));
    }

    /// <summary>
    /// An item either appends or merges into the first entry the predicate accepts.
    /// </summary>
    private static List<ChatAttachment> Converge(
        IEnumerable<ChatAttachment> items,
        Func<ChatAttachment, ChatAttachment, bool> same)
    {
        var result = new List<ChatAttachment>();
        foreach (var item in items)
        {
            MergeOne(result, item, same);
        }
        return result;
    }

    private static void MergeOne(List<ChatAttachment> result, ChatAttachment item, Func<ChatAttachment, ChatAttachment, bool> same)
    {
        var index = result.FindIndex(existingItem => same(existingItem, item));
        if (index < 0)
        {
            result.Add(item);
            return;
        }
        result[index] = Enrich(result[index], item);
        // Enriched survivors can bridge previously unrelated entries (a stub and an echo of
        // the same server object), so settle the result transitively.
        var settled = false;
        while (!settled)
        {
            settled = true;
            // The walk runs backwards so RemoveAt never shifts an index not yet visited, and index
            // is moved down when a removed entry sat before it. The outer loop repeats until a
            // full sweep absorbs nothing. It always ends, because each absorb shrinks the list.
            for (var other = result.Count - 1; other >= 0; other--)
            {
                if (other == index || !same(result[index], result[other]))
                {
                    continue;
                }
                result[index] = Enrich(result[index], result[other]);
                result.RemoveAt(other);
                if (other < index)
                {
                    index--;
                }
                settled = false;
            }
        }
    }

    private static string Stem(string name)
    {
        var ext = ExtensionOf(name);
        // "photo.jpg" gives "photo". A name that is only an extension, such as ".jpg", stays
        // whole.
        return ext.Length > 0 && name.Length > ext.Length + 1 ? name[..^(ext.Length + 1)] : name;
    }

    /// <summary>The full 20yyMMdd[separator]HHmmss timestamp, else the trailing run of
    /// six or more digits.</summary>
    [GeneratedRegex(@"20[0-9]{6}[^0-9]?[0-9]{6}")]
    private static partial Regex FullTimestampPattern { get; }
    [GeneratedRegex(@"[0-9]{6,}")]
    private static partial Regex DigitRunPattern { get; }

    public static string? TimestampKey(string name)
    {
        var stem = Stem(name);
        var fullMatches = FullTimestampPattern.Matches(stem);
        if (fullMatches.Count > 0)
        {
            // Separators inside the match are dropped, so a 20yyMMdd_HHmmss stamp yields a
            // 14-digit key. The last match in the stem wins.
            return new string(fullMatches[^1].Value.Where(c => c is >= '0' and <= '9').ToArray());
        }
        var matches = DigitRunPattern.Matches(stem);
        // Without a full stamp, "shot_1234567" keys as "1234567". A stem with no run of six or
        // more digits yields null.
        return matches.Count > 0 ? matches[^1].Value : null;
    }

    /// <summary>Shared test for timestamped capture stems.</summary>
    public static bool HasTimestampDigits(string name) => TimestampKey(name) is not null;

    private static string StripExtension(string segment)
    {
        var dot = segment.LastIndexOf('.');
        // A dot at position 0 is not treated as an extension, so ".hidden" stays whole.
        return dot <= 0 ? segment : segment[..dot];
    }

    private static IEnumerable<string> PathSegments(Uri url)
        => url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);

    private static bool UrlCarriesAnyServerId(ChatAttachment item, ChatAttachment of)
    {
        var url = item.RemoteUrl;
        if (url is null)
        {
            return false;
        }
        var ids = AllServerIds(of);
        // A segment matches with or without its extension: "att_x.png" matches id "att_x". An item
        // with no server ids never matches.
        return ids.Count > 0 && PathSegments(url).Any(seg =>
            ids.Contains(seg) || ids.Contains(StripExtension(seg)));
    }

    private static HashSet<string> AllServerIds(ChatAttachment item)
    {
        var result = new HashSet<string>(System.StringComparer.Ordinal);
        // Stored alias keys come first, then the att_ id taken from the Id or from the url's last
        // segment.
        foreach (var id in item.ServerAliases?.Keys ?? [])
        {
            result.Add(id);
        }
        // An att_ url fragment is the same identity as an att_ id — gateways and
        // clients route by either, and the two copies must not survive as duplicates.
        var fragment = ServerAttachmentId(item);
        if (fragment.Length > 0)
        {
            result.Add(fragment);
        }
        return result;
    }

    /// <summary>Every alias of an item as a searchable dictionary: the stored ones plus
    /// the item's own primary one (named from its name/url when no alias names it).</summary>
    private static Dictionary<string, ServerAlias> AliasesOf(ChatAttachment item)
    {
        var result = new Dictionary<string, ServerAlias>(System.StringComparer.Ordinal);
        if (item.ServerAliases is not null)
        {
            foreach (var (id, alias) in item.ServerAliases)
            {
                result[id] = alias;
            }
        }
        var primary = ServerAttachmentId(item);
        if (primary.Length > 0)
        {
            // The item's own remote url maps to its own id only, never to other aliases.
            var url = item.RemoteUrl is not null && UrlMatchesServerId(item.RemoteUrl, primary) ? item.RemoteUrl : null;
            var own = new ServerAlias(primary, item.Name, url, item.ByteCount);
            // A stored alias under the same id only fills the blanks the own record leaves: a
            // placeholder name, a missing url, or a non-positive byte count.
            result[primary] = result.TryGetValue(primary, out var existing)
                ? FillAlias(own, existing)
                : own;
        }
        return result;
    }

    /// <summary>Two records of the same server object: everything worth keeping survives
    /// and placeholder info yields to real names.</summary>
    private static ServerAlias FillAlias(ServerAlias first, ServerAlias second) => new(
        first.Id,
        PlaceholderName(first.Name) && !PlaceholderName(second.Name) ? second.Name : first.Name,
        first.RemoteUrl ?? second.RemoteUrl,
        first.ByteCount > 0 ? first.ByteCount : second.ByteCount);

    /// <summary>
    /// For an id present in both maps, first's record wins field by field via FillAlias. Ids found
    /// only in second are added as they are.
    /// </summary>
    private static Dictionary<string, ServerAlias> MergeAliases(
        Dictionary<string, ServerAlias> first, Dictionary<string, ServerAlias> second)
    {
        var result = new Dictionary<string, ServerAlias>(first, System.StringComparer.Ordinal);
        foreach (var (id, alias) in second)
        {
            result[id] = result.TryGetValue(id, out var existing) ? FillAlias(existing, alias) : alias;
        }
        return result;
    }

    /// <summary>True when a url could be the download for this server object — unknown
    /// url shapes qualify (other gateways), but a url carrying a *different* known id
    /// never does.</summary>
    public static bool UrlMatchesServerId(Uri? url, string id)
    {
        if (url is null)
        {
            return false;
        }
        // An empty id has nothing to contradict, so any url passes.
        if (string.IsNullOrEmpty(id))
        {
            return true;
        }
        var segments = PathSegments(url)
            .Where(seg => seg.StartsWith("att_", System.StringComparison.Ordinal)
                || StripExtension(seg).StartsWith("att_", System.StringComparison.Ordinal))
            .ToList();
        // Examples for id "att_1": "/f/att_1.png" passes and "/f/att_2" fails. "/media/a.png"
        // passes because it carries no att_ segment.
        return segments.Count == 0 || segments.Any(seg => seg == id || StripExtension(seg) == id);
    }

    /// <summary>Among equally-capable twins, prefer a local file, then a timestamped
    /// name (the newest when both carry one), then the lexically later stem.</summary>
    private static bool PreferOtherIdentity(ChatAttachment kept, ChatAttachment other)
    {
        // A side with a local path wins outright over one without.
        if ((kept.Path is null) != (other.Path is null))
        {
            return other.Path is not null;
        }
        var keptKey = TimestampKey(kept.Name);
        var otherKey = TimestampKey(other.Name);
        if (keptKey is not null && otherKey is not null)
        {
            // Keys compare ordinally, so keys of equal length order by numeric value and the
            // larger key wins.
            var order = string.CompareOrdinal(otherKey, keptKey);
            if (order != 0)
            {
                return order > 0;
            }
        }
        else if (keptKey is not null || otherKey is not null)
        {
            // When only one side is timestamped, that side wins.
            return otherKey is not null;
        }
        // Tie-break on the stem, case-insensitively.
        return string.Compare(Stem(other.Name), Stem(kept.Name), System.StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>Fills the blanks of the kept instance from its twin: local file, remote
    /// download url, preview poster, duration and sized byte count. The winner carries
    /// the union of both items' server aliases.</summary>
    private static ChatAttachment Enrich(ChatAttachment keep, ChatAttachment extra)
    {
        var keepId = ServerAttachmentId(keep);
        var extraId = ServerAttachmentId(extra);
        var mergedAliases = MergeAliases(AliasesOf(keep), AliasesOf(extra));
        // A local image file wins over the server object it was uploaded as; between two
        // different server ids the preferred identity wins. Otherwise the kept one stays.
        ChatAttachment basis, other;
        // && binds tighter than ||, giving two cases. Either a server image meets its local image
        // upload, or two different server ids meet and the extra is preferred. In both cases the
        // extra becomes the basis.
        if (keepId.Length > 0 && extraId.Length == 0 && keep.Path is null && extra.Path is not null && keep.IsImage && extra.IsImage
            || keepId.Length > 0 && extraId.Length > 0 && !string.Equals(keepId, extraId, System.StringComparison.Ordinal)
                && PreferOtherIdentity(keep, extra))
        {
            (basis, other) = (extra, keep);
        }
        else
        {
            (basis, other) = (keep, extra);
        }
        // The byte count comes from, in order: the basis's server size; for two images, the
        // other's server size; otherwise the first positive count, which is then marked as not
        // server-sized.
        var servedBytes = basis.ServerSized
            ? (byteCount: basis.ByteCount, sized: true)
            : basis.IsImage && other.IsImage && other.ServerSized
                ? (byteCount: other.ByteCount, sized: true)
                : (byteCount: basis.ByteCount > 0 ? basis.ByteCount : other.ByteCount, sized: false);

        var stampDecidedId = false;
        var observedId = ServerAttachmentId(basis);
        // Only a local image with no server id, paired with a server image, adopts an id. The flag
        // makes the returned record carry it.
        if (ServerAttachmentId(basis).Length == 0 && ServerAttachmentId(other).Length > 0
            && basis.Path is not null && basis.IsImage && other.IsImage)
        {
            // A local photo takes the id of the server object it pairs with; when exactly
            // one alias names the file's own stem, that alias's id is taken instead.
            observedId = ServerAttachmentId(other);
            stampDecidedId = true;
            var basisStem = Stem(basis.Name);
            var renames = AliasesOf(other).Values
                .Where(alias => !PlaceholderName(alias.Name)
                    && string.Equals(Stem(alias.Name), basisStem, System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When zero or several aliases match, the other item's own id stays.
            if (renames.Count == 1)
            {
                observedId = renames[0].Id;
            }
        }

        // Urls that name a different att_ id are dropped, so a record never points at another
        // object's download. The alias url is the last fallback, and RemoteUrl may still end up
        // null.
        var keptRemote = UrlMatchesServerId(basis.RemoteUrl, observedId) ? basis.RemoteUrl : null;
        var extraRemote = UrlMatchesServerId(other.RemoteUrl, observedId) ? other.RemoteUrl : null;
        var aliasRemote = observedId.Length > 0 && mergedAliases.TryGetValue(observedId, out var link) ? link.RemoteUrl : null;

        // `with` copies the settable properties too. Each one is then overwritten from the basis,
        // falling back to the other item.
        var merged = basis with { ByteCount = servedBytes.byteCount };
        merged.Path = basis.Path ?? other.Path;
        merged.RemoteUrl = keptRemote ?? extraRemote ?? aliasRemote;
        merged.PosterUrl = basis.PosterUrl ?? other.PosterUrl;
        merged.DurationMs = basis.DurationMs ?? other.DurationMs;
        merged.ServerSized = servedBytes.sized;
        // An empty alias map is stored as null.
        merged.ServerAliases = mergedAliases.Count == 0 ? null : mergedAliases;
        // The Id is replaced only when the local image adopted a server id above.
        return stampDecidedId ? merged with { Id = observedId } : merged;
    }

    public static bool MayContainMedia(string text)
    {
        if (text.Length == 0)
        {
            return false;
        }
        // Envelopes and explicit references are decisive; then require a file signal
        // before paying for any regex pass.
        if (ChannelEnvelope.LooksLike(text)
            || text.Contains("![", System.StringComparison.Ordinal)
            || text.Contains("<media:", System.StringComparison.Ordinal)
            || text.Contains("~/", System.StringComparison.Ordinal)
            || text.Contains("/Users/", System.StringComparison.Ordinal)
            || text.Contains("/home/", System.StringComparison.Ordinal)
            || text.Contains("C:\\", System.StringComparison.OrdinalIgnoreCase)
            || text.Contains("https://", System.StringComparison.OrdinalIgnoreCase)
            || text.Contains("http://", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Bare image names ("photo.jpg") resolve on disk, so require a probable extension.
        return ImageExtensions.Any(ext => text.Contains('.' + ext, System.StringComparison.OrdinalIgnoreCase));
    }

    // Long texts are scanned by their tail only.
    private const int MaximumScanLength = 8000;
    private const int MaximumTailLength = 4000;
    private const int MaximumDiscovered = 16;

    public static IReadOnlyList<ChatAttachment> Discover(string text, IReadOnlyList<ChatAttachment>? existing = null)
    {
        var found = existing ?? [];
        // Texts over 8000 characters are cut to their last 4000. A 10000-character text is scanned
        // from index 6000.
        var scan = text.Length > MaximumScanLength ? text[^MaximumTailLength..] : text;
        if (!MayContainMedia(scan))
        {
            return found;
        }
        // Existing items are trimmed to the newest 16 before new ones are added.
        var result = found.Count > MaximumDiscovered ? found.TakeLast(MaximumDiscovered).ToList() : found.ToList();
        // Pass order matters, because Add skips anything matching an earlier entry. Markdown
        // targets win over plain urls, urls over paths, and so on. Only image-looking urls are
        // taken.
        foreach (var raw in Matches(scan, MarkdownPattern))
        {
            Add(Attachment(raw), ref result);
        }
        foreach (var raw in Matches(scan, UrlPattern))
        {
            if (LooksLikeImage(raw)) Add(Attachment(raw), ref result);
        }
        foreach (var raw in Matches(scan, PathPattern))
        {
            Add(Attachment(raw), ref result);
        }
        foreach (var raw in Matches(scan, NamePattern))
        {
            Add(ResolvedLocalNamed(raw), ref result);
        }
        foreach (var raw in Matches(scan, MediaDirectivePattern))
        {
            Add(Attachment(raw), ref result);
        }
        // Envelope stubs are skipped; only real attachments are added.
        foreach (var item in ChannelEnvelope.Unwrap(scan).Attachments.Where(item => !item.IsStub))
        {
            Add(item, ref result);
        }
        // The newest 16 are kept again after all passes.
        return result.Count <= MaximumDiscovered ? result : result.TakeLast(MaximumDiscovered).ToList();
    }

    public static IReadOnlyList<ChatAttachment> ParseJson(JsonObject payload)
    {
        IReadOnlyList<ChatAttachment> result = [];
        foreach (var key in new[] { "attachments", "files", "media", "images", "photos" })
        {
            // Keys are read in this order and each item is merged on its own, so an item seen
            // under two keys collapses into the first.
            AddJsonValue(payload[key], ref result);
        }
        // Structured content rows ({type:"image_url", image_url:{url}} blocks in a
        // payload's `content` array): media-typed rows only.
        if (payload["content"] is JsonArray rows)
        {
            foreach (var row in rows)
            {
                if (row is not JsonObject dict)
                {
                    continue;
                }
                var kind = (Json.String(dict["type"]) ?? string.Empty).ToLowerInvariant();
                // A nested image_url object is parsed in place of the row; otherwise the row
                // itself is parsed.
                if (kind is "image" or "image_url" or "img" or "photo" or "picture" or "file"
                    && ParseJsonItem(dict["image_url"] as JsonObject ?? dict) is { } item)
                {
                    result = Merge(result, [item]);
                }
            }
        }
        return result;
    }

    private static void AddJsonValue(JsonNode? value, ref IReadOnlyList<ChatAttachment> result)
    {
        if (value is JsonArray entries)
        {
            foreach (var entry in entries)
            {
                if (ParseJsonItem(entry) is { } item)
                {
                    result = Merge(result, [item]);
                }
            }
            return;
        }
        if (ParseJsonItem(value) is { } single)
        {
            result = Merge(result, [single]);
        }
    }

    public static ChatAttachment? Attachment(string raw)
    {
        // Surrounding angle brackets and quotes left over from markdown or quoting are stripped.
        var value = raw.Trim().Trim('<', '>', '"', '\'');
        if (value.Length == 0)
        {
            return null;
        }
        // Explicit URLs, by any extension, resolve through the media endpoint.
        if (value.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
            || value.StartsWith('/'))
        {
            // Resolution may yield null. A value starting with '/' then falls through to the local
            // lookup below.
            var url = EllaRaApi.ResolveMediaUrl(value);
            if (url is not null)
            {
                var name = LastPathComponent(url.AbsolutePath).Split('?')[0];
                // "image" is the placeholder name that PlaceholderName recognises.
                if (name.Length == 0) name = "image";
                // The url- id is a digest of the raw value, so rediscovering the same reference
                // yields the same id.
                return new ChatAttachment(
                    "url-" + StableId(value), name, 0, MimeType(name))
                { RemoteUrl = url };
            }
        }
        return ResolvedLocalPath(value) ?? ResolvedLocalNamed(LastPathComponent(value));
    }

    private static void Add(ChatAttachment? item, ref List<ChatAttachment> result)
    {
        if (item is null)
        {
            return;
        }
        // Ambiguity is computed with the candidate included, so a second local under the same stem
        // is judged against the first.
        var ambiguous = AmbiguousStems([.. result, item]);
        if (result.Any(existingItem => Same(existingItem, item, ambiguous)))
        {
            return;
        }
        result.Add(item);
    }

    /// <summary>
    /// Resolves a bare image name against the probe's shallow roots.
    /// </summary>
    public static ChatAttachment? ResolvedLocalNamed(string name)
    {
        var cleaned = name.Trim();
        if (!LooksLikeImage(cleaned))
        {
            return null;
        }
        // The first root holding the name wins.
        foreach (var directory in Probe.ShallowRoots)
        {
            if (ExistingFile(Path.Combine(directory, cleaned)) is { } file)
            {
                return file;
            }
        }
        return null;
    }

    public static ChatAttachment? ResolvedLocalPath(string path)
    {
        if (Probe.Expand(path) is { } expanded)
        {
            return ExistingFile(expanded);
        }
        return null;
    }

    private static ChatAttachment? ExistingFile(string path)
    {
        if (Probe.Describe(path) is not { } info)
        {
            return null;
        }
        // A hit returns the same cached instance for that path.
        if (PositiveFiles.TryGetValue(info.Path, out var cached))
        {
            return cached;
        }
        var attachment = new ChatAttachment(
            "file-" + StableId(info.Path), LastPathComponent(info.Path), info.ByteCount,
            MimeType(info.Path)) { Path = info.Path };
        // Once the count passes 256, the whole cache is dropped, not just the old entries.
        if (PositiveFiles.Count > 256)
        {
            // Keep the cache bounded.
            PositiveFiles.Clear();
        }
        PositiveFiles[info.Path] = attachment;
        return attachment;
    }

    private static ChatAttachment? ParseJsonItem(JsonNode? value)
    {
        // A bare string is treated as a reference, the same as text found in a message.
        if (value is JsonValue scalar && scalar.TryGetValue<string>(out var raw) && raw is not null)
        {
            return Attachment(raw);
        }
        if (value is not JsonObject dict)
        {
            return null;
        }
        // In each chain, the first key present wins.
        var url = Json.String(dict["url"]) ?? Json.String(dict["image_url"]) ?? Json.String(dict["file_url"])
            ?? Json.String(dict["src"]) ?? Json.String(dict["download_url"]);
        var local = Json.String(dict["path"]) ?? Json.String(dict["file"]);
        var identity = Json.String(dict["attachment_id"]) ?? Json.String(dict["id"]);
        string name;
        var explicitName = Json.String(dict["name"]) ?? Json.String(dict["filename"])
            ?? Json.String(dict["display_name"]);
        // Name fallbacks, in order: the explicit name, the local path's last component, the url's
        // last component, the id, then the placeholder "image".
        if (explicitName is not null)
        {
            name = explicitName;
        }
        else if (local is not null)
        {
            name = LastPathComponent(local);
        }
        else if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var pathProbe))
        {
            name = LastPathComponent(pathProbe.AbsolutePath);
        }
        else
        {
            name = identity ?? "image";
        }
        var contentType = Json.String(dict["content_type"]) ?? Json.String(dict["mime"]) ?? MimeType(name);
        // A missing size becomes 0, which the dedupe rules read as unknown.
        var byteCount = Json.Int(dict["bytes"])
            ?? Json.Int(dict["size"])
            ?? 0;
        var poster = Json.String(dict["poster_url"]) ?? Json.String(dict["poster"])
            ?? Json.String(dict["cover_url"]) ?? Json.String(dict["thumbnail_url"])
            ?? Json.String(dict["thumb_url"]);
        var posterUrl = poster is null ? null : EllaRaApi.ResolveMediaUrl(poster);
        // Zero and negative durations are dropped, in line with ChatAttachment's "0/null =
        // unknown".
        var duration = Json.Long(dict["duration_ms"]) is { } milliseconds && milliseconds > 0
            ? milliseconds
            : (long?)null;
        // A file found on disk replaces the payload record. Only the duration is carried over, not
        // the poster, id or size.
        if (local is not null && (ResolvedLocalPath(local) ?? ResolvedLocalNamed(name)) is { } resolvedLocal)
        {
            return duration is null ? resolvedLocal : resolvedLocal with { DurationMs = duration };
        }
        // A bare image name found in a shallow root also wins over the remote.
        if (LooksLikeImage(name) && ResolvedLocalNamed(name) is { } named)
        {
            return named;
        }
        var remote = url is null ? null : EllaRaApi.ResolveMediaUrl(url);
        // A known server id alone yields its client attachment url; image names and
        // image content types without one fall back to the name.
        remote ??= identity is null ? null : EllaRaApi.ClientAttachment(identity);
        if (remote is null && (LooksLikeImage(name) || contentType.StartsWith("image/", System.StringComparison.OrdinalIgnoreCase)))
        {
            // The name stands in for the id, so an image with neither url nor id still gets an
            // endpoint url.
            remote = EllaRaApi.ClientAttachment(identity ?? name);
        }
        // Null is returned only for a non-image with no url and no id.
        return remote is null && !LooksLikeImage(name) && !contentType.StartsWith("image/", System.StringComparison.OrdinalIgnoreCase) && identity is null
            ? null
            : new ChatAttachment(identity ?? name, name, byteCount, contentType)
            {
                RemoteUrl = remote,
                PosterUrl = posterUrl,
                DurationMs = duration,
            };
    }

    /// <summary>
    /// True when a name carries a known image extension.
    /// </summary>
    public static bool LooksLikeImage(string raw) => ImageExtensions.Contains(ExtensionOf(raw));

    public static string ExtensionOf(string raw)
    {
        // The query is dropped and the result lowercased: "a.JPG?x=1" gives "jpg". A trailing dot
        // or no dot gives empty.
        var trimmed = raw.Split('?')[0];
        var dot = trimmed.LastIndexOf('.');
        return dot >= 0 && dot != trimmed.Length - 1 ? trimmed[(dot + 1)..].ToLowerInvariant() : string.Empty;
    }

    public static string LastPathComponent(string raw)
    {
        // Trailing separators are trimmed first, so "a/b/" gives "b". Both slash kinds count.
        var cleaned = raw.TrimEnd('/', '\\');
        var index = cleaned.LastIndexOfAny(['/', '\\']);
        return index >= 0 ? cleaned[(index + 1)..] : cleaned;
    }

    public static string MimeType(string name) => ExtensionOf(name) switch
    {
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "gif" => "image/gif",
        "webp" => "image/webp",
        "heic" => "image/heic",
        "heif" => "image/heif",
        "bmp" => "image/bmp",
        "tif" or "tiff" => "image/tiff",
        "svg" => "image/svg+xml",
        "pdf" => "application/pdf",
        "txt" or "log" or "md" => "text/plain",
        "json" => "application/json",
        "csv" => "text/csv",
        "htm" or "html" => "text/html",
        "zip" => "application/zip",
        "mp4" => "video/mp4",
        "mov" => "video/quicktime",
        "mp3" => "audio/mpeg",
        "wav" => "audio/wav",
        "m4a" => "audio/mp4",
        "doc" => "application/msword",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "xls" => "application/vnd.ms-excel",
        "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "ppt" => "application/vnd.ms-powerpoint",
        "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        _ => "application/octet-stream",
    };

    private static string ServerAttachmentId(ChatAttachment item)
    {
        // An att_ Id wins. Otherwise the url's last segment is used, kept whole with any
        // extension, e.g. "att_1.png".
        if (item.Id.StartsWith("att_", System.StringComparison.Ordinal))
        {
            return item.Id;
        }
        var url = item.RemoteUrl;
        if (url is null)
        {
            return string.Empty;
        }
        var fragment = url.Segments.Length == 0 ? string.Empty : url.Segments[^1].Trim('/');
        return fragment.StartsWith("att_", System.StringComparison.Ordinal)
            ? fragment
            : string.Empty;
    }

    /// <summary>
    /// Small and full copies of one image under one stem are previews, never two
    /// uploads: equal stems pair, and differing byte counts additionally need a local
    /// copy that is the larger one.
    /// </summary>
    internal static bool IsShrunkTwin(ChatAttachment a, ChatAttachment b)
    {
        static string Stem(string name)
        {
            var ext = ExtensionOf(name);
            return ext.Length > 0 && name.Length > ext.Length + 1 ? name[..^(ext.Length + 1)] : name;
        }

        if (!a.IsImage || !b.IsImage)
        {
            return false;
        }
        // Two local files, two named remote copies or two server objects are never
        // previews of each other.
        if (a.Path is not null && b.Path is not null
            || (a.RemoteUrl is not null && b.RemoteUrl is not null
                && !string.Equals(a.Id, a.Name, System.StringComparison.Ordinal)
                && !string.Equals(b.Id, b.Name, System.StringComparison.Ordinal))
            || (ServerAttachmentId(a).Length > 0 && ServerAttachmentId(b).Length > 0))
        {
            // Two remote copies are rejected only when neither is a bare-name record (Id equal to
            // Name).
            return false;
        }
        if (!string.Equals(Stem(a.Name), Stem(b.Name), System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Once stems match, unknown or equal sizes are enough.
        if (a.ByteCount <= 0 || b.ByteCount <= 0 || a.ByteCount == b.ByteCount)
        {
            return true;
        }
        // Differing sizes need the remote copy to be the smaller one. A local 4000-byte photo.jpg
        // pairs with a remote 900-byte photo.jpg, but not the reverse.
        var (small, large) = a.Path is null ? (a, b) : (b, a);
        return (a.Path is not null || b.Path is not null) && small.ByteCount < large.ByteCount;
    }

    /// <summary>True when the item carries no real name: an unnamed identity, or a bare
    /// server object id.</summary>
    private static bool PlaceholderName(string name) =>
        name.Length == 0
        || name.StartsWith("att_", System.StringComparison.OrdinalIgnoreCase)
        || Stem(name).Equals("image", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Same stem on both sides, real names on both sides, and a stem of at least
    /// eight characters that carries capture timestamp digits.</summary>
    private static bool IsTimestampedStemMatch(string x, string y) =>
        !PlaceholderName(x) && !PlaceholderName(y)
        && Stem(x) is { Length: >= 8 } nameStem
        && HasTimestampDigits(x)
        && string.Equals(nameStem, Stem(y), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Same-image identity by timestamped stem: images on both sides and real
    /// (non-stub) items on both sides.</summary>
    private static bool SameImageTwin(ChatAttachment a, ChatAttachment b) =>
        a.IsImage && b.IsImage && !a.IsStub && !b.IsStub && IsTimestampedStemMatch(a.Name, b.Name);

    private static bool ExactSame(ChatAttachment a, ChatAttachment b)
    {
        var aIds = AllServerIds(a);
        // Overlap is tested only when a has ids; empty sets never match.
        if (aIds.Count > 0 && aIds.Overlaps(AllServerIds(b)))
        {
            // Ids are the server's identity; every known alias is a candidate, not just
            // the current one.
            return true;
        }
        // Stubs are excluded from plain id equality.
        if (!a.IsStub && !b.IsStub && a.Id.Length > 0 && string.Equals(a.Id, b.Id, System.StringComparison.Ordinal))
        {
            return true;
        }
        // Equal local paths are identity, and so are equal remote urls below.
        if (a.Path is not null && a.Path == b.Path)
        {
            return true;
        }
        if (a.RemoteUrl is not null && b.RemoteUrl is not null && a.RemoteUrl == b.RemoteUrl)
        {
            return true;
        }
        // This covers a url-only item whose path carries the other item's server id.
        if (UrlCarriesAnyServerId(a, b) || UrlCarriesAnyServerId(b, a))
        {
            return true;
        }
        return false;
    }

    /// <summary>An unadopted local file: a path, no server id, and no synthetic id — the
    /// only shape that may be claimed by a server echo.</summary>
    private static bool IsUnadoptedUserLocal(ChatAttachment item) =>
        item.Path is not null
        && AllServerIds(item).Count == 0
        && !item.Id.StartsWith("stub-", System.StringComparison.Ordinal)
        // file-<hash> ids are minted for files discovered on disk.
        && !item.Id.StartsWith("file-", System.StringComparison.Ordinal);

    private static bool IsPureServer(ChatAttachment item) =>
        item.Path is null
        && !item.Id.StartsWith("stub-", System.StringComparison.Ordinal)
        // Deliberately no ServerSized requirement: a full-size served upload must unify
        // as readily as a sized one.
        && AllServerIds(item).Count > 0;

    /// <summary>The stem, lowercased for set comparison.</summary>
    private static string StemKey(string name) => Stem(name).ToLowerInvariant();

    /// <summary>Every stem a server item is known by: its name plus each named alias
    /// (the alias spelling may differ only by case from the file we hold).</summary>
    private static HashSet<string> ServerStems(ChatAttachment item)
    {
        var result = new HashSet<string>(System.StringComparer.Ordinal) { StemKey(item.Name) };
        foreach (var alias in AliasesOf(item).Values)
        {
            if (alias.Name.Length > 0)
            {
                result.Add(StemKey(alias.Name));
            }
        }
        return result;
    }

    /// <summary>The server item announces this name for the local file — by its name or
    /// by an alias, case-blind; for images the stem alone suffices.</summary>
    private static bool ServerNameMatches(ChatAttachment local, ChatAttachment echo)
    {
        // Full names match case-blind for any kind. Stem-only matching applies only to image
        // pairs.
        var ci = local.IsImage && echo.IsImage;
        return Enumerable.Append(AliasesOf(echo).Values.Select(alias => alias.Name), echo.Name)
            .Any(name => string.Equals(local.Name, name, System.StringComparison.OrdinalIgnoreCase))
            || (ci && ServerStems(echo).Contains(StemKey(local.Name)));
    }

    /// <summary>Stems that cannot name one local file: two or more unadopted locals share
    /// the stem, or a single local faces server copies under the stem that are not
    /// interchangeable with each other. A server echo proven by such a stem alone could
    /// pair with either side, so no pairing is made.</summary>
    private static HashSet<string> AmbiguousStems(IReadOnlyList<ChatAttachment> items)
    {
        var ambiguous = new HashSet<string>(System.StringComparer.Ordinal);
        // When two or more unadopted locals share a stem, that stem is ambiguous outright.
        foreach (var group in items.Where(IsUnadoptedUserLocal).GroupBy(item => StemKey(item.Name)))
        {
            if (group.Count() >= 2)
            {
                ambiguous.Add(group.Key);
                continue;
            }
            // A single local, but competing server copies under the stem: the stem is
            // ambiguous only when two of those copies are not interchangeable by the
            // pure-server rules.
            var servers = items.Where(item => IsPureServer(item) && ServerStems(item).Contains(group.Key)).ToList();
            if (servers.Count < 2)
            {
                continue;
            }
            // Union-find over the server copies joins interchangeable pairs. More than one
            // resulting group means the stem cannot name a single object.
            var parent = Enumerable.Range(0, servers.Count).Select(index => index).ToArray();
            int find(int x) => parent[x] == x ? x : parent[x] = find(parent[x]);
            for (var first = 0; first < servers.Count; first++)
            {
                for (var second = first + 1; second < servers.Count; second++)
                {
                    if (ExactSame(servers[first], servers[second])
                        || SameImageTwin(servers[first], servers[second])
                        || SameBytesServerImages(servers[first], servers[second]))
                    {
                        parent[find(first)] = find(second);
                    }
                }
            }
            if (Enumerable.Range(0, servers.Count).Select(find).Distinct().Count() > 1)
            {
                ambiguous.Add(group.Key);
            }
        }
        return ambiguous;
    }

    /// <summary>True when an ambiguous stem would let <paramref name="item"/> claim an echo:
    /// only unadopted locals are blocked.</summary>
    private static bool BlockedByAmbiguity(ChatAttachment item, HashSet<string> ambiguous) =>
        ambiguous.Count > 0 && IsUnadoptedUserLocal(item) && ambiguous.Contains(StemKey(item.Name));

    /// <summary>
    /// A server item and a local item are one attachment when the non-server one is a
    /// bare-name record matching the other's name, or when the local file claims the
    /// server echo with positive proof.
    /// </summary>
    private static bool NameClaimSame(ChatAttachment a, ChatAttachment b, HashSet<string> ambiguous)
    {
        var aServer = AllServerIds(a).Count > 0;
        if (aServer != AllServerIds(b).Count > 0)
        {
            var (plain, server) = aServer ? (b, a) : (a, b);
            // A bare-name record has no path and an Id equal to its Name, and must match the
            // server item's name case-blind. This check runs before the ambiguity gate.
            if (plain.Path is null && string.Equals(plain.Id, plain.Name, System.StringComparison.Ordinal)
                && string.Equals(plain.Name, server.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // A stem several locals share proves identity with none of them.
        if (BlockedByAmbiguity(a, ambiguous) || BlockedByAmbiguity(b, ambiguous))
        {
            return false;
        }
        return LocalClaimsEcho(a, b) || LocalClaimsEcho(b, a);
    }

    /// <summary>Evidence the local file is what the server announced: a matching name,
    /// and byte counts that are unknown, agree, or (images only) show the served copy
    /// as the smaller one.</summary>
    private static bool LocalClaimsEcho(ChatAttachment local, ChatAttachment echo)
    {
        if (!IsUnadoptedUserLocal(local) || !IsPureServer(echo) || echo.IsStub
            || !ServerNameMatches(local, echo))
        {
            return false;
        }
        // Undersizing counts as proof for raster images only.
        var previewLaw = local.IsImage && echo.IsImage;
        // Unknown sizes (0 or less) always pass. Example: local 5000 bytes, echo 1200 bytes is
        // claimed for images and rejected otherwise.
        return local.ByteCount <= 0 || echo.ByteCount <= 0 || local.ByteCount == echo.ByteCount
            || (previewLaw && echo.ByteCount < local.ByteCount);
    }

    /// <summary>Uncompressed formats, whose equal byte counts cannot imply identity.</summary>
    private static readonly HashSet<string> UncompressedRasterExtensions =
        new(System.StringComparer.OrdinalIgnoreCase) { "bmp", "dib", "tif", "tiff" };

    /// <summary>
    /// Content types match by substring, so a type such as "image/x-ms-bmp" counts too.
    /// </summary>
    private static bool IsUncompressedRaster(ChatAttachment item) =>
        UncompressedRasterExtensions.Contains(ExtensionOf(item.Name))
        || item.ContentType.Contains("bmp", System.StringComparison.OrdinalIgnoreCase)
        || item.ContentType.Contains("tiff", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Byte-identical server renditions of one image: equal nonzero sizes and
    /// either a same-stem pair of real names or a timestamped name on either side.
    /// Uncompressed rasters are excluded.</summary>
    private static bool SameBytesServerImages(ChatAttachment a, ChatAttachment b) =>
        a.IsImage && b.IsImage && !a.IsStub && !b.IsStub
        && AllServerIds(a).Count > 0 && AllServerIds(b).Count > 0
        && !IsUncompressedRaster(a) && !IsUncompressedRaster(b)
        && a.ByteCount > 0 && a.ByteCount == b.ByteCount
        && ((!PlaceholderName(a.Name) && !PlaceholderName(b.Name)
                && string.Equals(Stem(a.Name), Stem(b.Name), System.StringComparison.OrdinalIgnoreCase))
            || HasTimestampDigits(a.Name) || HasTimestampDigits(b.Name));

    private static bool Same(ChatAttachment a, ChatAttachment b, HashSet<string> ambiguous)
    {
        // Exact identity is checked before the ambiguity gate, so it is never blocked.
        if (ExactSame(a, b))
        {
            return true;
        }
        // A stem several locals share identifies none of them.
        if (BlockedByAmbiguity(a, ambiguous) || BlockedByAmbiguity(b, ambiguous))
        {
            return false;
        }
        if (NameClaimSame(a, b, ambiguous))
        {
            return true;
        }
        if (a.Path is not null && b.Path is not null && a.Path != b.Path)
        {
            // Two local copies of one image: disjoint server ids rule it out; otherwise a
            // discovered file, a timestamped same-stem twin and no byte count mismatch.
            var aIds = AllServerIds(a);
            var bIds = AllServerIds(b);
            if (aIds.Count > 0 && bIds.Count > 0 && !aIds.Overlaps(bIds))
            {
                return false;
            }
            // Besides the twin test, at least one side must be a discovered file- item.
            return (a.Id.StartsWith("file-", System.StringComparison.Ordinal) || b.Id.StartsWith("file-", System.StringComparison.Ordinal))
                && SameImageTwin(a, b)
                && (a.ByteCount <= 0 || b.ByteCount <= 0 || a.ByteCount == b.ByteCount);
        }
        if (AllServerIds(a).Count > 0 && AllServerIds(b).Count > 0
            && a.IsImage && b.IsImage && !a.IsStub && !b.IsStub)
        {
            // Two server images: byte-identical renditions, or a shared timestamped stem.
            if (SameBytesServerImages(a, b))
            {
                return true;
            }
            if (IsTimestampedStemMatch(a.Name, b.Name))
            {
                return true;
            }
        }
        // As a last resort: same name case-blind with the same path and the same url. Two records
        // with both null qualify.
        return IsShrunkTwin(a, b)
            || (string.Equals(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase)
                && a.Path == b.Path && a.RemoteUrl == b.RemoteUrl);
    }

    /// <summary>
    /// Takes 16 characters of a deterministic digest, so the same raw text always gives the same
    /// id.
    /// </summary>
    private static string StableId(string raw) =>
        ChatNoise.StableDigest([raw]).Substring(0, 16);

    private static IEnumerable<string> Matches(string text, Regex regex)
    {
        foreach (Match match in regex.Matches(text))
        {
            // Group 1, when it captured, is the reference; otherwise the whole match is used.
            // Empty values are skipped.
            var value = match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;
            if (value.Length > 0)
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// The link target is captured up to ')' or whitespace, so a title after a space is left out.
    /// </summary>
    [GeneratedRegex(@"!\[[^\]]*\]\(([^)\s]+)", RegexOptions.IgnoreCase)]
    private static partial Regex MarkdownPattern { get; }
    /// <summary>
    /// The url stops at whitespace, ')', '&gt;' or '"', so urls inside markdown, angle brackets or
    /// quotes end cleanly.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s)>""]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern { get; }
    [GeneratedRegex(@"(?:~|/Users/|/home/|[A-Za-z]:\\)[^\s)""']+\.(?:png|jpe?g|gif|webp|heic|heif|bmp|tiff?)", RegexOptions.IgnoreCase)]
    private static partial Regex PathPattern { get; }
    [GeneratedRegex(@"\b[\w.-]+\.(?:png|jpe?g|gif|webp|heic|heif|bmp|tiff?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NamePattern { get; }
    /// <summary>
    /// With Multiline, the directive must start a line, and everything after the colon up to the
    /// line end is the reference.
    /// </summary>
    [GeneratedRegex(@"^(?:MEDIA|Source|Path)\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex MediaDirectivePattern { get; }
}
