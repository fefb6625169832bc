using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using System.Security.Cryptography;

namespace EllaRa.Core.Media;

/// <summary>
/// One avatar per agent, shared by every surface. Responsibility and order are in
/// <c>specs/shared/avatar-cache.md</c>; the reasons each rule exists are in the macOS
/// <c>AvatarCache</c> docs and are not repeated here.
/// </summary>
public sealed class AvatarCache
{
    public const int MaxBytes = 4 * 1024 * 1024;

    private const string CustomKind = "custom";
    private const string RemoteKind = "remote";

    private readonly IAvatarDownloader _downloader;
    private readonly Lock _gate = new();
    /// <summary>
    /// Key present means the agent has been seen; a null value means the list gave no address this
    /// agent may fetch from.
    /// </summary>
    private readonly Dictionary<string, Uri?> _remoteUrls = new(StringComparer.Ordinal);
    /// <summary>
    /// Forget bumps the count. A fetch notes the count when it starts and drops its bytes if the
    /// count has moved.
    /// </summary>
    private readonly Dictionary<string, int> _epochs = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one EnsureAsync fetches per agent; a second call returns at once.
    /// </summary>
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);
    private readonly HashSet<string> _bloubAgents = new(StringComparer.Ordinal);
    private string? _token;
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);

    public AvatarCache(string root, IAvatarDownloader downloader)
    {
        _downloader = downloader;
        // The folder is created on first write; until then PurgeForeign finds nothing and returns
        // 0.
        Root = root;
    }

    public AvatarCache(IAvatarDownloader downloader)
        : this(Path.Combine(AppPaths.Default, "Avatars"), downloader)
    {
    }

    public string Root { get; }

    /// <remarks>Injected; null when the version does not ship it. The caller is responsible for what that means.</remarks>
    public IAvatarSync? Sync { get; set; }

    /// <summary>An agent's PNG replaced or dropped, whatever the cause. Synchronous shape of the observation in <c>avatar-cache.md</c>.</summary>
    public event Action<string>? Changed;

    /// <summary>The pending mark crossed to the other state. The file set did not change, so <see cref="Changed"/> stays quiet.</summary>
    public event Action? PendingChanged;

    /// <summary>Whether the last agent list marked this agent's derived PNG as not yet produced.</summary>
    public bool IsPending(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return false;
        lock (_gate) return _pending.Contains(agentId);
    }

    /// <returns>Why the other devices don't have it, or null when they do.</returns>
    public async Task<string?> SyncCustomAsync(string agentId, byte[] bytes, CancellationToken cancellationToken = default)
    {
        if (Sync == null) return "这个版本没有接上头像同步";
        // The token is read under the lock, and the upload runs outside it, so the gate is never
        // held across an await.
        string? token; lock (_gate) token = _token;
        if (!TokenRules.IsValid(token)) return "尚未登录，没有同步到其它设备";
        return await Sync.UploadAsync(agentId, bytes, token, cancellationToken).ConfigureAwait(false);
    }

    /// <returns>Why the server still has it, or null when it does not.</returns>
    public async Task<string?> SyncResetAsync(string agentId, CancellationToken cancellationToken = default)
    {
        if (Sync == null) return "这个版本没有接上头像同步";
        string? token; lock (_gate) token = _token;
        if (!TokenRules.IsValid(token)) return "尚未登录，服务器上的头像没有恢复";
        return await Sync.DeleteAsync(agentId, token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Record an agent list; the list's token is how the cache learns it (avatar-cache.md).</summary>
    public void Remember(IReadOnlyList<AgentSummary> agents, string? token = null)
    {
        // A missing or invalid token keeps the stored one, so a list without a token does not
        // clear it.
        if (TokenRules.IsValid(token)) lock (_gate) _token = token;
        foreach (var agent in agents)
        {
            // Bloub agents and addresses owned by another agent are recorded as null, so neither
            // is fetched as this agent's image.
            var url = agent.UsesBloubAvatar || EllaRaApi.BelongsToOtherAgent(agent.AvatarUrl, agent.Id) ? null : agent.AvatarUrl;
            bool changed, bloubChanged;
            lock (_gate)
            {
                // A first sighting also counts as changed, so the cached remote file is dropped
                // and fetched again once per process.
                changed = !_remoteUrls.TryGetValue(agent.Id, out var seen) || seen != url;
                _remoteUrls[agent.Id] = url;
                bloubChanged = agent.UsesBloubAvatar ? _bloubAgents.Add(agent.Id) : _bloubAgents.Remove(agent.Id);
            }
            // A new address, or the official PNG coming back: never serve the old placeholder image.
            if (changed | bloubChanged) Invalidate(agent.Id);
            // A server preset replaces a local custom image.
            if (agent.AvatarPreset != null && HasCustom(agent.Id)) DropCustom(agent.Id);
            if (!agent.UsesBloubAvatar) _ = EnsureAsync(agent);
        }
        var pendingIds = agents.Where(a => a.AvatarPending).Select(a => a.Id).ToList();
        bool pendingChanged;
        lock (_gate)
        {
            // Compared as sets, so {a, b} followed by {b, a} raises no event.
            pendingChanged = _pending.Count != pendingIds.Count || !pendingIds.All(_pending.Contains);
            if (pendingChanged) { _pending.Clear(); foreach (var id in pendingIds) _pending.Add(id); }
        }
        if (pendingChanged) PendingChanged?.Invoke();
    }

    /// <summary>Local custom image, else cached remote. Null means the built-in mark or the image has not arrived.</summary>
    public string? PathFor(string agentId)
    {
        // A custom image wins even for a Bloub agent; the Bloub flag hides only the remote file.
        var custom = FilePath(CustomKind, agentId);
        if (File.Exists(custom)) return custom;
        lock (_gate) if (_bloubAgents.Contains(agentId)) return null;
        var remote = FilePath(RemoteKind, agentId);
        return File.Exists(remote) ? remote : null;
    }

    /// <summary>Whether the agent list marked this agent as drawn as a Bloub (avatar style "bloub"); no image is fetched for it.</summary>
    public bool UsesBloub(string agentId)
    {
        lock (_gate) return _bloubAgents.Contains(agentId);
    }

    /// <summary>Whether a local image exists for this agent. The Avatars settings section reads this when it shows a state.</summary>
    public bool HasCustom(string agentId) => File.Exists(FilePath(CustomKind, agentId));

    /// <summary>Whether a cached server image exists. "Remove my avatar" is only offered over this or a custom image.</summary>
    public bool HasRemote(string agentId)
    {
        lock (_gate)
        {
            if (_bloubAgents.Contains(agentId)) return false;
            // A known address counts even before its file has been downloaded.
            if (_remoteUrls.TryGetValue(agentId, out var url) && url != null) return true;
        }
        return File.Exists(FilePath(RemoteKind, agentId));
    }

    /// <summary>Store bytes picked by the user, without validating that the account owns the agent. False refuses the bytes as not an image.</summary>
    public bool SetCustom(string agentId, byte[] bytes)
    {
        // Agent ids are opaque tokens; the fingerprint is what goes on disk (avatar-cache.md).
        if (!LooksLikeImage(bytes)) return false;
        WriteAtomic(FilePath(CustomKind, agentId), bytes);
        Changed?.Invoke(agentId);
        return true;
    }

    /// <summary>Drop everything cached for an agent; a fetch already under way is not written.</summary>
    public void Forget(string agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        Delete(FilePath(CustomKind, agentId));
        Invalidate(agentId);
        lock (_gate)
        {
            // A fetch still running sees the new epoch and writes nothing. Clearing _inFlight lets
            // a fresh fetch start right away.
            _epochs[agentId] = _epochs.GetValueOrDefault(agentId) + 1;
            _remoteUrls.Remove(agentId);
            _inFlight.Remove(agentId);
            _bloubAgents.Remove(agentId);
        }
        Changed?.Invoke(agentId);
    }

    /// <summary>Remove the custom image so a fresh server avatar appears. Absent file is fine.</summary>
    public void DropCustom(string agentId)
    {
        Delete(FilePath(CustomKind, agentId));
        Invalidate(agentId);
        Changed?.Invoke(agentId);
    }

    /// <summary>Custom off, server derived image back on. The two user actions.</summary>
    public void ClearCustom(string agentId)
    {
        Delete(FilePath(CustomKind, agentId));
        Changed?.Invoke(agentId);
        Uri? url; lock (_gate) _remoteUrls.TryGetValue(agentId, out url);
        // Only the id and the remembered address (which may be null) are filled in. force fetches
        // even when the cached file's source is still current.
        _ = EnsureAsync(new AgentSummary(agentId, agentId, url, null, null, null, false, "", "", "", false, "cloud", "", "image", null, null, null, null), force: true);
    }

    /// <summary>Called by the agent list. No-op while a custom image exists or another request is fetching — that request's result wins.</summary>
    public async Task EnsureAsync(AgentSummary agent, bool force = false, CancellationToken cancellationToken = default)
    {
        if (agent.UsesBloubAvatar || HasCustom(agent.Id)) return;
        var target = FilePath(RemoteKind, agent.Id);
        var sources = SourcesFor(agent);
        if (sources.Count == 0) return;                      // Nothing trusted to fetch; a stale file still shows.
        // Without force, a cached file is kept only when its .src names one of the current
        // sources. A missing or empty .src means fetch again.
        if (!force && File.Exists(target))
        {
            var remembered = ReadSource(agent.Id);
            // A PNG from an address no longer in play is a different icon: fetch instead of keeping it.
            if (remembered != null && sources.Any(source => source.AbsoluteUri == remembered)) return;
        }

        int epoch;
        lock (_gate)
        {
            if (!_inFlight.Add(agent.Id)) return;
            // This fills in an address only when Remember never recorded one; a recorded value,
            // even null, wins.
            if (!_remoteUrls.ContainsKey(agent.Id)) _remoteUrls[agent.Id] = agent.AvatarUrl;
            epoch = _epochs.GetValueOrDefault(agent.Id);
        }
        try
        {
            string? token; lock (_gate) token = _token;
            foreach (var url in sources)
            {
                // Our origin only: one trust decision covers login, websocket and the avatar (design/20 2.3).
                var credential = EllaRaApi.NeedsAuth(url) && TokenRules.IsValid(token) ? token : null;
                byte[]? bytes;
                try { bytes = await _downloader.GetAsync(url, credential, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { continue; }                          // That source failed; the next option or keep the old file.
                // Empty, oversized or unrecognised bytes move on to the next source and leave the
                // old file in place.
                if (bytes is not { Length: > 0 } || bytes.Length > MaxBytes || !LooksLikeImage(bytes)) continue;
                // The epoch is checked again right before writing, so a Forget during the download
                // discards the bytes.
                lock (_gate) { if (_epochs.GetValueOrDefault(agent.Id) != epoch) return; }
                WriteAtomic(target, bytes);
                // This .src file is what the freshness check above and PurgeForeign read back.
                WriteAtomic(SourcePath(agent.Id), System.Text.Encoding.UTF8.GetBytes(url.AbsoluteUri));
                Changed?.Invoke(agent.Id);
                return;                                      // Only this path repaints (design/20 5.3).
            }
        }
        finally { lock (_gate) _inFlight.Remove(agent.Id); }
    }

    /// <summary>Trusted sources in preference order: the agent's own address, then the canonical avatar endpoint.</summary>
    internal IReadOnlyList<Uri> SourcesFor(AgentSummary agent)
    {
        var all = new List<Uri>(2);
        if (agent.UsesBloubAvatar) return all;
        var own = Own(agent.Id, agent.AvatarUrl);
        lock (_gate)
        {
            // If the list's address is null or foreign, the address remembered from earlier lists
            // is tried.
            if (own == null)
            {
                _remoteUrls.TryGetValue(agent.Id, out var remembered);
                own = Own(agent.Id, remembered);
            }
        }
        // With no own address there are no sources at all, not even the canonical endpoint.
        if (own == null) return all;
        all.Add(own);
        var canonical = EllaRaApi.AgentAvatar(agent.Id);
        // If the agent's own address already is the canonical endpoint, the list has one entry.
        if (!all.Contains(canonical)) all.Add(canonical);
        return all;
    }

    private static Uri? Own(string agentId, Uri? url) =>
        EllaRaApi.BelongsToOtherAgent(url, agentId) ? null : url;

    /// <summary>Drop every cached remote image whose source address is another agent's avatar. Custom uploads are preserved.</summary>
    public int PurgeForeign()
    {
        if (!Directory.Exists(Root)) return 0;
        var removed = 0;
        string[] sources;
        try { sources = Directory.GetFiles(Root, "remote-*.src"); }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
        foreach (var src in sources)
        {
            string text;
            try { text = File.ReadAllText(src, System.Text.Encoding.UTF8).Trim(); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            if (!Uri.TryCreate(text, UriKind.Absolute, out var url)) continue;
            var owner = EllaRaApi.AvatarAgentId(url);
            // The name is "remote-" plus the fingerprint, so skipping RemoteKind.Length + 1 = 7
            // characters leaves the fingerprint. The file is kept when the URL names no agent, or
            // names the agent this file belongs to.
            if (owner == null
                || string.Equals(Path.GetFileNameWithoutExtension(src)[(RemoteKind.Length + 1)..], Fingerprint(owner), StringComparison.Ordinal)) continue;
            // The .src file and its .img twin go together.
            Delete(src); Delete(Path.ChangeExtension(src, ".img")); removed++;
        }
        return removed;
    }

    internal static bool LooksLikeImage(ReadOnlySpan<byte> bytes)
    {
        // Anything under 12 bytes is refused first. This also keeps the reads at offsets 8–11
        // below in range.
        if (bytes.Length < 12) return false;
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
            && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A) return true;
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return true;
        if (bytes.Length >= 4 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38) return true;
        if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D) return true;
        return bytes.Length >= 4 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50;
    }

    private void Invalidate(string agentId) { Delete(FilePath(RemoteKind, agentId)); Delete(SourcePath(agentId)); }

    private string? ReadSource(string agentId)
    {
        var path = SourcePath(agentId);
        if (!File.Exists(path)) return null;
        try { var text = File.ReadAllText(path, System.Text.Encoding.UTF8).Trim(); return text.Length == 0 ? null : text; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Both kinds share one fingerprint, so an agent's custom and remote files sit side by side.
    /// </summary>
    private string FilePath(string kind, string agentId) => Path.Combine(Root, $"{kind}-{Fingerprint(agentId)}.img");

    private string SourcePath(string agentId) => Path.Combine(Root, $"remote-{Fingerprint(agentId)}.src");

    /// <summary>
    /// The first 16 of SHA-256's 32 bytes give 32 lowercase hex characters, so a name reads
    /// "custom-" + 32 hex + ".img" and the raw id never reaches disk.
    /// </summary>
    private static string Fingerprint(string agentId) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(agentId)).AsSpan(0, 16));

    private void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Root);
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // The bytes are written to .tmp and then moved over the target, so a reader never sees a
        // half-written file.
        File.Move(tmp, path, overwrite: true);
    }

    private static void Delete(string path)
    {
        // Failures are ignored; File.Delete does not throw for a missing file, so an absent file
        // needs no check.
        try { File.Delete(path); }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
