using System.Security.Cryptography;
using System.Text;

namespace EllaRa.Core.Chat;

/// <summary>
/// The on-disk home of a client's attachments. It is a cache that the user can
/// grow to a GiB, and it belongs to the signed-in user rather than to the
/// machine: every account gets its own folder, and the whole lot is thrown
/// away at sign-out. A single global folder would hand one account's files to
/// the next person who signed in.
/// 
/// Every name inside the folder is derived from the server's own attachment
/// id, pinned imagery and poster tiles included, so the download code never
/// picks a filename of its own. The one name with a meaning is the original
/// filename, and only ``Save As…`` ever writes that out, where the person
/// choosing the destination has asked for it.
/// </summary>
public sealed class AttachmentCache
{
    /// One gibibyte. Generous enough to hold the project drawings people keep
    /// open, small enough that the quota means something. The user can outgrow
    /// it: the cache prunes only back down to this cap, and can be cleared
    /// outright.
    public const long DefaultMaxBytes = 1L << 30;

    /// What a download is called before the server has named it. A file must
    /// still have a name to store it under, and a stable one, so a poster for
    /// an attachment that never reports a filename still lands beside that
    /// attachment rather than somewhere unreachable.
    public const string BlobName = "blob";

    /// Prefix of a per-account folder under Profile/attachment-cache/.
    public const string ScopePrefix = "u-";

    /// How long a partial download may sit on disk before the next launch
    /// takes it back. A download that finished carries no suffix to find.
    public static readonly TimeSpan StalePartAge = TimeSpan.FromHours(24);

    /// Suffix of a partial download while its bytes are being written, and
    /// what a startup resume still carries for a download that never
    /// finished.
    private const string PartSuffix = ".part";

    /// Where the uploaded bytes live on the server. Every client endpoint is
    /// mounted here; the id segment that follows is the attachment id itself.
    private const string AttachmentPath = "/api/client/attachments/";

    private readonly long _maxBytes;
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();
    private string? _scope;

    public AttachmentCache(
        string root,
        long maxBytes = DefaultMaxBytes,
        Func<DateTimeOffset>? now = null)
    {
        Root = root;
        // A cap of zero or less would make every Trim evict everything, so it falls back to the
        // default instead.
        _maxBytes = maxBytes > 0 ? maxBytes : DefaultMaxBytes;
        // Injectable so tests can order Touch stamps and age parts without sleeping. Production
        // uses UTC, matching the UTC file times it is compared against.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// The folder holding every account's cache, and everything out of it.
    public string Root { get; }

    /// The user id the cache is bound to, or null before sign-in and after
    /// sign-out.
    public string? User { get { lock (_gate) return _scope; } }

    /// Binds the cache to a user, or unbinds it with null.
    ///
    /// Binding to a different user throws out every other account's folder:
    /// that is the sign-out wipe, and it is what keeps one person's files off
    /// another one's machine. Binding to the same user is harmless, which is
    /// worth saying because the session is rebound on every reconnect.
    public void Bind(string? userId)
    {
        // Null, empty and all-whitespace ids all mean unbound. Trimming lets " abc" and "abc" bind
        // to the same folder.
        var scope = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
        lock (_gate)
        {
            // Ordinal, and null equals null, so a rebind to the current scope skips both the prune
            // and the sweep below.
            if (string.Equals(scope, _scope, StringComparison.Ordinal))
                return;
            // Only the scope swap is under the lock. The prune and sweep below touch the disk
            // without it.
            _scope = scope;
        }

        // Unbinding removes nothing. The other accounts' folders go only once a new account is
        // bound.
        if (scope is not null) PruneForeignScopes(scope);
        // Folder already reads the new scope, so this sweeps the account just bound.
        SweepStaleParts();
    }

    /// The folder the current account's attachments live in, or the root
    /// itself when there is no account to bind them to.
    public string Folder
    {
        get
        {
            var user = User;
            // For example, user "a1-b2" maps to Root/u-a1-b2. Segment is applied so the user id
            // can never add a path component.
            return user is null ? Root : Path.Combine(Root, ScopePrefix + Segment(user));
        }
    }

    /// Where a piece lives, whether or not it has been downloaded yet.
    public string PathFor(string key, string name) =>
        Path.Combine(Folder, Segment(key), FileName(name));

    /// A message seen again, or reopened from history, reuses the file already
    /// on disk. <paramref name="name"/> is a preference among what is there,
    /// falling back to whatever file is there for the key, so a choice that
    /// finished earlier still answers a later open of the same message.
    public string? Hit(string key, string? name = null)
    {
        try
        {
            var directory = Path.Combine(Folder, Segment(key));
            // A key never stored has no directory, and that is a miss, not an error.
            if (!Directory.Exists(directory)) return null;

            // Partial downloads (*.part, or *.part-<guid> once both may run)
            // are not pieces: a download that failed midway must not pass for
            // one that finished.
            var finished = Directory.GetFiles(directory)
                .Where(file => !IsPart(file) && new FileInfo(file).Length > 0)
                .ToList();
            // Zero-length files do not count, so an empty file left by a failed write is a miss.
            if (finished.Count == 0) return null;

            // The name goes through the same FileName cleanup used when storing, so a raw server
            // name matches its stored form.
            var wanted = name is null ? null : FileName(name);
            // With no name, the result is whichever finished file the directory listing returns
            // first.
            var hit = wanted is null
                ? finished[0]
                : finished.FirstOrDefault(file =>
                    string.Equals(Path.GetFileName(file), wanted, StringComparison.Ordinal));
            // When a name is given, only a file of exactly that name is a hit.
            if (hit is null) return null;

            // A hit refreshes recency, so Trim keeps what is being opened.
            Touch(hit);
            return hit;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Disk or path trouble becomes a miss, and the caller goes on to download.
            return null;
        }
    }

    /// Stores bytes that arrived whole, for the attachments copy holds inline.
    /// A failure is reported rather than thrown: a cache that cannot store a
    /// piece costs one cache miss now, not the message.
    public string? Store(string key, string name, byte[] bytes)
    {
        // Empty bytes are never stored. Hit would ignore a zero-length file anyway.
        if (bytes.Length == 0) return null;

        var destination = PathFor(key, name);
        if (Path.GetDirectoryName(destination) is null) return null;
        // WriteAtomic moves into place only after a full write, so a failure leaves no file under
        // the final name.
        if (!WriteAtomic(destination, bytes)) return null;

        // Stamped after the move, so the recency Trim sorts by is the cache clock's.
        Touch(destination);
        // This can evict other entries. The one just touched is the newest, so it is the last
        // candidate.
        Trim();
        return destination;
    }

    /// The directory and path a download resumes into when the cache was
    /// handed a resume token: its part lives under the piece's own name, so a
    /// later launch keeps the bytes the server still remembers instead of
    /// sweeping them away. Null when no path can be made.
    public string? ResumePartFor(string key, string name)
    {
        try
        {
            var destination = PathFor(key, name);
            var directory = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(directory)) return null;
            // The downloader opens the part directly, so its directory must exist first.
            Directory.CreateDirectory(directory);
            // A fixed suffix, not per attempt: a later launch computes the same path and finds the
            // same bytes. For example, key/report.pdf.part. IsPart matches it, so Hit ignores it
            // and the sweep takes it after StalePartAge.
            return destination + PartSuffix;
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

    /// Promotes a streamed part into place. On Windows a plain move refuses to
    /// replace an existing file, which used to turn a landed
    /// download into a permanent failure for that attachment; a destination
    /// that was simplified out of the way can no longer make the bytes fail.
    public string? Adopt(string key, string name, string part)
    {
        var destination = PathFor(key, name);
        // A missing part, or one that cannot be moved, leaves the cache untouched and reports
        // null.
        if (!MoveInto(part, destination)) return null;

        Touch(destination);
        Trim();
        return destination;
    }

    /// Moves a part into a destination the download provably does not have
    /// (a fresh spill path). Same replacement rule as Adopt, minus the
    /// cache bookkeeping.
    public static bool MoveInto(string part, string destination)
    {
        try
        {
            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // overwrite: true replaces an earlier copy at the destination instead of throwing.
            File.Move(part, destination, overwrite: true);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException)
        {
            return false;
        }
    }

    /// The temp a download streams into, unique per attempt, so nothing that
    /// has not landed successfully ever becomes the destination until this
    /// attempt is the one that succeeds.
    public static string PartPathFor(string destination) =>
        $"{destination}.part-{Guid.NewGuid().ToString("N")[..12]}";

    /// True for a temp path this class creates: the legacy `.part` suffix and
    /// the current per-attempt marker.
    public static bool IsPart(string path)
    {
        // Only the file name is tested, so a directory in the path never makes a file a part.
        var name = Path.GetFileName(path);
        return name.EndsWith(PartSuffix, StringComparison.Ordinal) ||
               name.Contains(".part-", StringComparison.Ordinal);
    }

    /// Assembles a file that arrived in hand in pieces, the way an upload puts
    /// its chunks together. The value goes to a temp under the destination
    /// that is only renamed once it is complete, because rending a cache entry
    /// in two leaves a file that names mean nothing.
    public static bool WriteAtomic(string destination, byte[] bytes)
    {
        string? directory = Path.GetDirectoryName(destination);
        string? part = null;
        try
        {
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // PartPathFor returns a new name each call, and CreateNew below throws rather than
            // reuse an existing file.
            part = PartPathFor(destination);
            using (var stream = new FileStream(
                       part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The bytes reach the disk before the rename makes them visible under the final
                // name.
                stream.Flush(flushToDisk: true);
            }

            File.Move(part, destination, overwrite: true);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            ArgumentException or
            NotSupportedException)
        {
            // Part is null only when the failure came before a name was picked. Otherwise the
            // leftover is removed. If that removal fails too, the sweep gets it once it is stale.
            if (part is not null)
            {
                try { File.Delete(part); }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            }

            return false;
        }
    }

    /// Marks a file used right now, so the trim drops the ones nobody has come
    /// back to. The clock is the cache's own, and it is injectable so the
    /// ordering is testable without sleeping.
    public void Touch(string path)
    {
        // Last-write time is the last-used stamp that Entries reads back.
        try { File.SetLastWriteTimeUtc(path, _now().UtcDateTime); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Recency lives in the file system; losing it makes eviction
            // roughly oldest-written instead, which is good enough.
        }
    }

    /// Total bytes the account holds.
    public long Bytes() => Entries().Sum(entry => entry.Bytes);

    /// Takes the cache back to its cap, least recently used attachment first.
    /// Everything stored in one pass is a single attachment, so eviction never
    /// tears a message apart between two open transcripts.
    public long Trim()
    {
        // Sweep before measuring: leaked partials count against the cap and
        // must never pass for a finished attachment when it crosses every
        // entry of the account.
        SweepStaleParts();
        // One entry is one key directory, and eviction deletes it whole.
        var entries = Entries();
        var total = entries.Sum(entry => entry.Bytes);
        if (total <= _maxBytes) return total;

        // Oldest first by each entry's newest file. For example, with a 1 GiB cap and entries of
        // 600 MiB (older) and 500 MiB, the 600 MiB one goes and 500 MiB is returned.
        foreach (var entry in entries.OrderBy(entry => entry.LastUsed))
        {
            if (total <= _maxBytes) break;
            // A directory that will not delete keeps its bytes in the total. The loop moves on, so
            // the result can stay above the cap.
            if (Delete(entry.Folder)) total -= entry.Bytes;
        }

        return total;
    }

    /// Throws away everything under the root, every account's folder included.
    public void Clear() => Delete(Root);

    private List<(string Folder, long Bytes, DateTime LastUsed)> Entries()
    {
        var entries = new List<(string Folder, long Bytes, DateTime LastUsed)>();
        try
        {
            // Only directories one level below Folder are entries. Files lying directly in Folder
            // are not counted.
            var folder = Folder;
            if (!Directory.Exists(folder)) return entries;

            foreach (var directory in Directory.GetDirectories(folder))
            {
                var files = Directory.GetFiles(directory)
                    .Select(file => new FileInfo(file)).ToList();
                // Only files directly in the entry directory count, parts included. That is why
                // Trim sweeps first.
                var bytes = files.Sum(file => file.Length);
                // A directory caught mid-write can be empty; its recency is
                // still the directory's own.
                var lastUsed = files.Count == 0
                    ? Directory.GetLastWriteTimeUtc(directory)
                    : files.Max(file => file.LastWriteTimeUtc);
                entries.Add((directory, bytes, lastUsed));
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }

        // An error partway through returns the entries gathered so far.
        return entries;
    }

    /// Removes the partial downloads a crash, a reboot, or a killed process
    /// left behind, and entries reduced to nothing but leftovers. A part that
    /// is not stale is still resuming, and is left alone. Returns how many
    /// files were removed.
    ///
    /// Leftover bytes would otherwise count against the cap every later
    /// download shares, and a cache whose contents are over the cap is one
    /// the startup trim evicts in full every launch.
    public int SweepStaleParts()
    {
        var removed = 0;
        try
        {
            var folder = Folder;
            if (!Directory.Exists(folder)) return 0;

            // For example, at 12:00 UTC, parts last written before 12:00 the previous day go.
            // Anything newer survives, whichever download owns it.
            var cutoff = _now().UtcDateTime - StalePartAge;
            foreach (var directory in Directory.GetDirectories(folder))
            {
                foreach (var part in Directory.GetFiles(directory).Where(IsPart))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(part) < cutoff)
                        {
                            File.Delete(part);
                            removed++;
                        }
                    }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                // An entry a killed download emptied entirely is a directory
                // and nothing else.
                if (Directory.GetFileSystemEntries(directory).Length == 0)
                    Delete(directory);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }

        return removed;
    }

    /// The sign-out wipe, taken at the next bind rather than at the moment the
    /// stale scope is known. ``Clear`` would do it now, but by then a UI reset
    /// that forgot to unbind would have just recreated the only folder the
    /// next sign-in should see.
    private void PruneForeignScopes(string current)
    {
        // Compared in the same segmented form Folder uses for the bound user.
        var keep = ScopePrefix + Segment(current);
        try
        {
            if (!Directory.Exists(Root)) return;
            foreach (var directory in Directory.GetDirectories(Root))
            {
                var name = Path.GetFileName(directory);
                // Folders under Root without the account prefix are never removed here.
                if (!name.StartsWith(ScopePrefix, StringComparison.Ordinal)) continue;
                // Ordinal, like the scope's own comparisons: an invariant-
                // linguistic StartsWith would keep another account's folder
                // alive across a string that merely ties under the culture.
                if (string.Equals(name, keep, StringComparison.Ordinal)) continue;
                Delete(directory);
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool Delete(string folder)
    {
        try
        {
            // A folder already gone counts as deleted, so Trim still subtracts its bytes.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// Makes an id safe to use as a path component. The ids are already opaque
    /// tokens minted by the server, so this only ever removes separators and
    /// dots, and a value that somehow cleans to nothing still gets a folder of
    /// its own.
    public static string Segment(string value)
    {
        var builder = new StringBuilder();
        foreach (var character in value)
        {
            // Keeps letters, digits, '-' and '_'. IsLetterOrDigit is Unicode-wide, so non-ASCII
            // letters pass.
            if (char.IsLetterOrDigit(character) || character is '-' or '_')
                builder.Append(character);
            // At most 64 kept characters. Longer ids are cut there.
            if (builder.Length == 64) break;
        }

        // For example, "ab/cd" gives "abcd", and "../.." gives "attachment".
        return builder.Length == 0 ? "attachment" : builder.ToString();
    }

    /// The server's own filename, made safe to land on disk with. It is only
    /// ever the last component of what the server sent, and never a path.
    public static string FileName(string value)
    {
        var name = ChatMedia.LastPathComponent(value);
        // The invalid set is the platform's, and each invalid character becomes '-'.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '-');
        // For example, " ..report.pdf. " becomes "report.pdf", so no name can be "." or "..".
        name = name.Trim().Trim('.');
        if (name.Length == 0) return BlobName;

        // Capped at 120 characters. A cut can drop the extension.
        return name.Length > 120 ? name[..120] : name;
    }

    /// The cache key for anything addressable at all. For attachment bytes
    /// this is the id itself, and it matches ``Attachment.ForId``: the stored
    /// reference a tapped embed resolves to and the cache entry a download
    /// lands in are the same key by construction.
    public static string KeyForUrl(Uri url)
    {
        // An id always wins over hashing, so every address for one attachment shares a key.
        var id = AttachmentIdOf(url);
        if (id is not null) return id;

        // Not attachment bytes: hash the path so a local file, or an address
        // no id could be pulled out of, still gets a key.
        var resource = url.GetLeftPart(UriPartial.Path);
        // The first 32 hex characters of SHA-256, lowercased, giving a 36-character "url-…" key.
        return "url-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(resource)))[..32].ToLowerInvariant();
    }

    /// The attachment id a client endpoint address names, or null when it does
    /// not name one at all.
    public static string? AttachmentIdOf(Uri url)
    {
        // A relative Uri has no AbsolutePath to read.
        if (!url.IsAbsoluteUri) return null;

        var path = url.AbsolutePath;
        // Case-insensitive and found anywhere in the path, so a mount prefix before the marker is
        // allowed.
        var marker = path.IndexOf(AttachmentPath, StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return null;

        // For example, "/api/client/attachments/abc123/" gives "abc123".
        var id = path[(marker + AttachmentPath.Length)..].Trim('/');
        // An attachment id is one server-minted segment: a representative has
        // its own address a layer down, and names that do not pin an
        // attachment are refused rather than guessed at.
        if (id.Length == 0 || id.Contains('/')) return null;

        // Unescaped only after the one-segment check. For example, "a%20b" gives "a b", and
        // Segment cleans it for disk later.
        return Uri.UnescapeDataString(id);
    }

    /// The key an attachment is cached under. The id is what ``Attachment.ForId``
    /// stores and ``SaveAttachmentAsync`` mints; the synthetic paths a
    /// dropped or pasted file wears exist to be read once, are written in
    /// colon syntax, and never name a server resource.
    public static string KeyFor(ChatAttachment item)
    {
        // A non-empty Id beats any address.
        if (item.Id.Length > 0) return item.Id;

        var url = item.RemoteUrl;
        // An item with neither an id nor an address uses the "attachment" key.
        return url is null ? "attachment" : KeyForUrl(url);
    }
}
