namespace EllaRa.Core.LocalHost;

/// <summary>
/// A file's identity for the read-before-write rule. Content hash is deliberately not used: it would
/// mean reading the whole file on every observation. Mtime-plus-size is sufficient for the purpose
/// here, which is detecting that something else changed the file.
/// </summary>
public readonly record struct FileFingerprint(DateTimeOffset ModifiedAt, long Size);

/// <summary>Where the chosen workspace is remembered between sessions. The UI layer supplies the real one.</summary>
public interface IWorkspacePreference
{
    string? WorkspacePath { get; set; }
}

/// <remarks>For the tests, and the default before the UI supplies a real store.</remarks>
public sealed class InMemoryWorkspacePreference : IWorkspacePreference { public string? WorkspacePath { get; set; } }

/// <summary>
/// Per-connection mutable state for the local-hands tools: the workspace the cowork is currently working in,
/// and which files the model has actually looked at.
///
/// One instance per connection, never shared. There is deliberately no ambient static state, so a
/// tool that knows its connection has no way to reach another connection's workspace.
/// </summary>
public sealed class LocalHandsState
{
    /// <summary>
    /// The canonicalizer must be assigned first: Grants, Home and the workspace all depend on it. A
    /// null workspace starts the connection in Home.
    /// </summary>
    public LocalHandsState(string home, string? workspace = null, LocalPermission permission = LocalPermission.WorkspaceWrite, IWorkspacePreference? preference = null, IPathCanonicalizer? canonicalizer = null, IWriteGrantPreference? grants = null)
    {
        this.canonicalizer = canonicalizer ?? PathCanonicalizer.Default;
        this.preference = preference ?? new InMemoryWorkspacePreference();
        this.Grants = new WriteGrants(grants, this.canonicalizer);
        Home = this.canonicalizer.Canonical(home);
        this.workspace = this.canonicalizer.Canonical(workspace ?? home);
        Permission = permission;
    }

    private readonly IPathCanonicalizer canonicalizer;
    private readonly IWorkspacePreference preference;
    private readonly Lock gate = new();
    private readonly Dictionary<string, FileFingerprint> observed = new();
    private string workspace;

    /// <summary>The person's real home directory, canonicalised once at connection start.</summary>
    public string Home { get; }

    public LocalPermission Permission { get; set; }

    /// <summary>What the person has added to writes outside the workspace. The UI layer persists it.</summary>
    public WriteGrants Grants { get; }

    public string Workspace
    {
        get { lock (gate) return workspace; }
    }

    /// <summary>
    /// A resolver over the CURRENT workspace, under this connection's own permission tier.
    /// Recomputed on every call, so a mid-session change to either is seen.
    /// </summary>
    /// <remarks>
    /// Read the field every time, never capture it at construction: the tier is toggled mid-session,
    /// and a captured value would leave every later call on the old tier while the UI reports done.
    /// </remarks>
    public HomePathResolver Resolver
    {
        get
        {
            // The workspace is read under the gate so a concurrent SetWorkspace cannot interleave.
            // Only DangerFullAccess turns on FullAccess; the other tiers resolve as scoped.
            lock (gate) return new HomePathResolver(Home, workspace, canonicalizer)
            {
                FullAccess = Permission == LocalPermission.DangerFullAccess,
            };
        }
    }

    /// <summary>The default: the saved choice if it still exists and is still legal, otherwise Home.</summary>
    public static LocalHandsState Live(
        IWorkspacePreference? preference = null,
        IPathCanonicalizer? canonicalizer = null,
        IWriteGrantPreference? grants = null)
    {
        string home = HomePathResolver.RealHome();
        IPathCanonicalizer c = canonicalizer ?? PathCanonicalizer.Default;
        IWorkspacePreference p = preference ?? new InMemoryWorkspacePreference();
        // Passing the caller's canonicalizer rather than c gives the same result, because the
        // constructor falls back to the same default.
        return new LocalHandsState(home, PersistedWorkspace(home, p, c), preference: p, canonicalizer: canonicalizer, grants: grants);
    }

    /// <summary>
    /// The saved path is checked against a resolver whose home and workspace are both Home. It must
    /// still exist as a directory and be reachable from Home. An empty string counts as unset.
    /// </summary>
    public static string PersistedWorkspace(string home, IWorkspacePreference preference, IPathCanonicalizer? canonicalizer = null)
    {
        IPathCanonicalizer c = canonicalizer ?? PathCanonicalizer.Default;
        string fallback = c.Canonical(home);
        string? saved = preference.WorkspacePath;
        if (string.IsNullOrEmpty(saved)) return fallback;
        string candidate = c.Canonical(saved!);
        var resolver = new HomePathResolver(fallback, fallback, c);
        if (Directory.Exists(candidate) && resolver.ContainsAccessible(candidate)) return candidate;
        // Clearing the rejected choice means later starts stop retrying a path that is gone or no
        // longer allowed.
        preference.WorkspacePath = null;
        return fallback;
    }

    /// <summary>Switch the working directory, persisting it. This is a user gesture, never a model one.</summary>
    public void SetWorkspace(string path)
    {
        string canonical = canonicalizer.Canonical(path);
        // Memory is updated before the preference, so this connection sees the switch even if
        // persisting it throws.
        lock (gate) workspace = canonical;
        preference.WorkspacePath = canonical;
    }

    /// <summary>Record that this file has been seen, so a write of it is safe.</summary>
    public void MarkObserved(string path)
    {
        string canonical = canonicalizer.Canonical(path);
        // A file that was missing or unreadable is still recorded, with a sentinel fingerprint. A
        // later AssertNotStale on it then always throws, whether it is still absent or has since
        // appeared, until it is observed again.
        FileFingerprint fp = Fingerprint(path) ?? new FileFingerprint(DateTimeOffset.MinValue, -1);
        lock (gate) observed[canonical] = fp;
    }

    /// <summary>True if this file has been observed in this session.</summary>
    public bool HasObserved(string path)
    {
        string canonical = canonicalizer.Canonical(path);
        lock (gate) return observed.ContainsKey(canonical);
    }

    /// <summary>
    /// Throws if the file changed after it was last seen. A file the cowork never observed
    /// passes: this is the stale-file guard, not the read gate.
    /// </summary>
    public void AssertNotStale(string path)
    {
        string canonical = canonicalizer.Canonical(path);
        FileFingerprint recorded;
        lock (gate)
        {
            // Only the dictionary lookup is held under the gate; the filesystem is queried outside
            // it.
            if (!observed.TryGetValue(canonical, out recorded)) return;
        }
        FileFingerprint? now = Fingerprint(path);
        // A null fingerprint (deleted or now unreadable) counts as changed.
        if (now is not { } current || !current.Equals(recorded))
        {
            throw LocalOpException.Stale("文件在读取之后已被修改，请重新读取再改");
        }
    }

    /// <summary>
    /// One gate for every operation that can change the filesystem, so the rules live in one place.
    /// </summary>
    public void AssertMutationAllowed(string path, bool canPrompt = false)
    {
        switch (Permission)
        {
            case LocalPermission.ReadOnly:
                throw LocalOpException.Denied("当前权限档为只读");
            case LocalPermission.WorkspaceWrite:
                // One resolver snapshot is taken, so both Allows checks and the prompt judge the
                // path against the same workspace and tier.
                HomePathResolver resolver = Resolver;
                if (!Grants.Allows(path, resolver))
                {
                    // The grants list can change between the tool's availability check and this call; ask
                    // once if a prompt is possible here, then re-check rather than trusting the attempt.
                    if (!canPrompt || !Grants.TryPrompt(path, resolver) || !Grants.Allows(path, resolver))
                        throw LocalOpException.Denied(WriteDeniedMessage(path, resolver));
                }
                break;
            case LocalPermission.DangerFullAccess:
                if (!Resolver.ContainsAccessible(path)) throw LocalOpException.Denied(Resolver.AccessibleDenial(path) ?? "路径不在允许的本机范围内");
                break;
        }
    }

    /// <summary>The message says what to actually do next, because the common case is a single folder and the person may not know where that folder is defined.</summary>
    private string WriteDeniedMessage(string path, HomePathResolver resolver)
    {
        if (SensitivePaths.IsCredentialLocation(path, resolver))
            return "这个位置存着凭据，不允许写入——这条没有开关，别让用户去设置里找";
        // A grant counts here only if it is an existing file and its folder is either the target
        // itself or the target's parent. Folder grants never match, so they fall through to the
        // generic message.
        string? covering = Grants.WritableRoots.FirstOrDefault(root => System.IO.File.Exists(root)
            && System.IO.Path.GetDirectoryName(root) is string folder
            && (string.Equals(folder, path, canonicalizer.Comparison) || string.Equals(folder, System.IO.Path.GetDirectoryName(path), canonicalizer.Comparison)));
        if (covering is not null)
            return $"用户在这个文件夹里只勾了单个文件「{System.IO.Path.GetFileName(covering)}」：只能改这个文件本身，不能在它旁边新建文件、解压或在这里执行命令。要这样做，请用户在「可编辑范围」里勾一个文件夹（比如新建一个空文件夹专门放解压出来的东西），再把结果写到那里";
        return "这个位置还没允许写入：请用户在客户端设置的「电脑」页点「添加位置…」把它勾上";
    }

    /// <summary>
    /// Clears observations and returns the workspace to the persisted default, as at connection start.
    /// </summary>
    public void Reset()
    {
        // Computed outside the gate because it touches the disk and may clear the saved
        // preference.
        string home = PersistedWorkspace(Home, preference, canonicalizer);
        lock (gate) { workspace = home; observed.Clear(); }
    }

    private static FileFingerprint? Fingerprint(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // LastWriteTimeUtc converts to a DateTimeOffset at offset zero. Comparisons therefore
            // do not depend on the machine's time zone.
            return info.Exists ? new FileFingerprint(info.LastWriteTimeUtc, info.Length) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
