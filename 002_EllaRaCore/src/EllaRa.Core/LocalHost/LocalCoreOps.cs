namespace EllaRa.Core.LocalHost;

/// <summary>Metadata about a single file on disk.</summary>
public sealed record LocalFileInfo(string Path, long ByteCount);

/// <summary>
/// Resolves a user-supplied path against the person's Home and reports on disk.
///
/// Windows has no <c>$HOME</c> environment variable, so tilde expansion must happen here rather than
/// in a shell. Relative paths resolve against Home, never against the assistant's own working
/// directory.
/// </summary>
public sealed class HomeScopedFileProbe : ILocalFileProbe
{
    /// <summary>
    /// With no resolver given, the probe uses the live home, so paths resolve against the real user
    /// profile.
    /// </summary>
    public HomeScopedFileProbe(HomePathResolver? resolver = null)
        => this.resolver = resolver ?? HomePathResolver.Live();

    private readonly HomePathResolver resolver;

    /// <summary>
    /// Locations people commonly care about: the desktop, documents, downloads. Not subtree-expanded —
    /// Downloads can hold thousands of files and the description has a budget (see
    /// <see cref="ILocalFileProbe.ShallowRoots"/>).
    /// </summary>
    public IReadOnlyList<string> ShallowRoots =>
    [
        System.IO.Path.Combine(resolver.Home, "Desktop"),
        System.IO.Path.Combine(resolver.Home, "Documents"),
        System.IO.Path.Combine(resolver.Home, "Downloads"),
        // Returned last on purpose: Home is a prefix of all three roots above, so it has to be the
        // fallback, never the first match.
        resolver.Home,
    ];

    public string? Expand(string path)
    {
        // The resolver's ArgumentException is turned into null, so a caller gets "no expansion"
        // rather than an exception for a path it cannot use.
        try { return resolver.Expand(path); }
        catch (ArgumentException) { return null; }
    }

    public LocalFileInfo? Describe(string path)
    {
        try
        {
            // mustExist is false so a missing path reaches the Exists check and yields null rather
            // than an exception. FileInfo.Exists is false for a directory, so a directory also
            // yields null.
            string full = resolver.Resolve(path, mustExist: false);
            var info = new FileInfo(full);
            return info.Exists ? new LocalFileInfo(full, info.Length) : null;
        }
        // Access and name problems are normal while scanning a live desktop (a file locked by another app);
        // they mean "not for you right now", and the next description retries — they are not a fault.
        catch (LocalOpException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
    }
}

/// <summary>Answers nothing and admits nothing. For work where filesystem scoping does not apply.</summary>
public sealed class NullFileProbe : ILocalFileProbe
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullFileProbe Instance = new();

    public IReadOnlyList<string> ShallowRoots => System.Array.Empty<string>();
    public string? Expand(string path) => null;
    public LocalFileInfo? Describe(string path) => null;
}
