using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// How a user-approved path is shown in Settings.
/// </summary>
public enum WriteGrantKind
{
    /// <summary>The home folder itself, e.g. <c>C:\Users\You</c>.</summary>
    Home,

    /// <summary>A folder under the home folder, such as <c>Desktop</c>.</summary>
    HomeFolder,

    /// <summary>A drive root or another folder outside the home folder, e.g. <c>D:\Projects</c>.</summary>
    Drive,

    /// <summary>A single file.</summary>
    File,
}

/// <summary>
/// A path the user has approved for writing. <paramref name="Path"/> is the
/// stored form of the grant, and <paramref name="Label"/> is the short name
/// shown for it — <c>桌面</c>, <c>文档</c>, <c>下载</c> for the known home
/// folders, or <c>本地磁盘 (D:)</c> for a drive root.
/// </summary>
public sealed record WriteGrantEntry(string Path, string Label, WriteGrantKind Kind);

/// <summary>
/// Which folders the agent may write to. The user's grant is the whole answer.
/// All-writable wins over the narrowed folder set.
/// </summary>
public sealed class WriteGrants
{
    private readonly IWriteGrantPreference preference;
    private readonly IPathCanonicalizer canonicalizer;
    private readonly Func<DateTimeOffset> clock;
    private readonly object gate = new();
    private Task<bool>? promptInFlight;
    private string? promptDirectory;
    private DateTimeOffset promptDeniedAt = DateTimeOffset.MinValue;

    /// <remarks>
    /// The preference, canonicaliser and clock each default to a real
    /// implementation when null is passed.
    /// </remarks>
    public WriteGrants(
        IWriteGrantPreference? preference = null,
        IPathCanonicalizer? canonicalizer = null,
        ILocalWriteGrantPrompt? prompt = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.preference = preference ?? new InMemoryWriteGrantPreference();
        this.canonicalizer = canonicalizer ?? PathCanonicalizer.Default;
        Prompt = prompt;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// How a tool that hits a path with no grant asks the user for one. Wired
    /// by the hosting shell; a test or a headless run leaves it <c>null</c>,
    /// and then no one is asked.
    /// </summary>
    public ILocalWriteGrantPrompt? Prompt { get; set; }

    /// <summary>
    /// The folders the user explicitly granted.
    /// </summary>
    public IReadOnlyList<string> WritableRoots => preference.WritableRoots;

    /// <summary>
    /// Raised after every change that affects a grant decision, so a live
    /// receiver can rebuild the sandbox scope from the new state.
    /// </summary>
    public event Action? Changed;

    /// <summary>Every folder may be written to, not just the narrowed set.</summary>
    public bool AllWritable
    {
        get => preference.AllWritable;
        set
        {
            if (preference.AllWritable == value)
            {
                return;
            }

            preference.AllWritable = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Replace both settings at once — the flag and the list are saved together.
    /// Roots are canonicalised with <see cref="IPathCanonicalizer"/> and
    /// de-duplicated, keeping their first order.
    /// <paramref name="roots"/> may contain files: a file can be an explicitly
    /// granted target.
    /// </summary>
    public void Replace(bool allWritable, IReadOnlyList<string> roots)
    {
        var stored = new List<string>();
        foreach (var root in roots)
        {
            var key = canonicalizer.Canonical(root);
            if (!stored.Any(existing => string.Equals(existing, key, canonicalizer.Comparison)))
            {
                stored.Add(key);
            }
        }

        preference.AllWritable = allWritable;
        preference.WritableRoots = stored;
        Changed?.Invoke();
    }

    /// <summary>Whether <paramref name="root"/> is literally in the grant list.</summary>
    public bool IsGranted(string root)
    {
        var key = canonicalizer.Canonical(root);
        foreach (var existing in preference.WritableRoots)
        {
            if (string.Equals(existing, key, canonicalizer.Comparison))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Add or remove <paramref name="root"/> in the grant list alone, leaving
    /// the <see cref="AllWritable"/> flag untouched. Toggling a row in a
    /// UI must not silently escalate an explicit selection into all-writable.
    /// </summary>
    public void SetGranted(string root, bool granted)
    {
        var key = canonicalizer.Canonical(root);
        var kept = new List<string>();
        var found = false;
        foreach (var existing in preference.WritableRoots)
        {
            if (string.Equals(existing, key, canonicalizer.Comparison))
            {
                found = true;
                continue;
            }

            kept.Add(existing);
        }

        if (granted)
        {
            kept.Add(key);
        }

        if (found == granted)
        {
            return;
        }

        preference.WritableRoots = kept;
        Changed?.Invoke();
    }

    /// <summary>
    /// True if <paramref name="path"/> may be written by the agent: it must be
    /// in an accessible home and not a credential location, and then either
    /// everything is writable or it lies under a granted root.
    /// </summary>
    public bool Allows(string path, HomePathResolver resolver)
    {
        if (!resolver.ContainsAccessible(path))
        {
            return false;
        }

        if (SensitivePaths.IsCredentialLocation(path, resolver))
        {
            return false;
        }

        if (AllWritable)
        {
            return true;
        }

        foreach (var root in preference.WritableRoots)
        {
            if (IsInsideOrEqual(path, root))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The directory to run <paramref name="command"/> in: the longest existing,
    /// writable root that the command names, else the first such root.
    /// </summary>
    public string? DefaultExecDirectory(string command, HomePathResolver resolver)
    {
        var existing = preference.WritableRoots
            .Where(root =>
                Directory.Exists(root) &&
                Allows(root, resolver))
            .ToList();
        if (existing.Count == 0)
        {
            return null;
        }

        var normalized = command.Replace('/', Path.DirectorySeparatorChar);
        return existing
            .Where(root => normalized.Contains(root, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(root => root.Length)
            .FirstOrDefault() ?? existing[0];
    }

    /// <summary>
    /// What an <c>agent.exec</c> child may touch: the writable roots, the
    /// credential folders inside them to exclude, the readable home entries and
    /// the credential folders of the home.
    /// <para>
    /// <c>null</c> only when the user has said "all writable". A narrowed or
    /// empty set is returned as it is, never weakened to write-any.
    /// </para>
    /// </summary>
    public ExecSandboxScope? SandboxScope(HomePathResolver resolver)
    {
        if (AllWritable)
        {
            return null;
        }

        // Only what is still there to write to. A saved grant can outlive its
        // folder.
        var roots = new List<string>();
        foreach (var root in preference.WritableRoots)
        {
            if ((Directory.Exists(root) || File.Exists(root)) && Allows(root, resolver))
            {
                roots.Add(root);
            }
        }

        var credentials = new List<string>();
        foreach (var home in SensitivePaths.HomeRoots)
        {
                var credential = canonicalizer.Canonical(Path.Combine(resolver.Home, home));
            if (Directory.Exists(credential) &&
                roots.Any(root => IsInsideOrEqual(credential, root)))
            {
                credentials.Add(credential);
            }
        }

        var grantCredentials = new List<string>();
        foreach (var root in SensitivePaths.CredentialRoots)
        {
                var credential = canonicalizer.Canonical(Path.Combine(resolver.Home, root));
            if (Directory.Exists(credential))
            {
                grantCredentials.Add(credential);
            }
        }

        return new ExecSandboxScope(
            roots,
            credentials,
            SandboxReadableRoots(resolver.Home),
            grantCredentials);
    }

    /// <summary>
    /// The top level of the home folder, minus reparse points and the names that
    /// hold a secret. The known shallow children come first, in their order,
    /// AppData last, the rest by name.
    /// </summary>
    internal static IReadOnlyList<string> SandboxReadableRoots(string home)
    {
        IEnumerable<string> entries;
        try
        {
            entries = Directory.EnumerateFileSystemEntries(home).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        return entries
            .Where(path =>
            {
                var name = Path.GetFileName(path);
                return !IsReparsePoint(path) &&
                    !SensitivePaths.CredentialRoots.Contains(name, StringComparer.OrdinalIgnoreCase) &&
                    !SandboxUnreadableHomeNames.Contains(name) &&
                    !SensitivePaths.CredentialFileNames.Contains(name) &&
                    !SensitivePaths.KeyFileExtensions.Contains(Path.GetExtension(name));
            })
            .OrderBy(path =>
            {
                var name = Path.GetFileName(path);
                var priority = SensitivePaths.HomeShallowChildren
                    .ToList()
                    .FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                return priority < 0
                    ? (name.Equals("AppData", StringComparison.OrdinalIgnoreCase) ? int.MaxValue : 100)
                    : priority;
            })
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // A reparse point that cannot even be inspected is treated as one, the safe
    // answer: left in, it could point anywhere and widen the sandbox.
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    // Home entries kept out of the sandbox's readable set on top of the
    // credential lists.
    private static readonly HashSet<string> SandboxUnreadableHomeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tsh",
        ".brev",
        ".pki",
        ".terraform.d",
    };

    /// <summary>
    /// Pick a folder and turn it into a grant. Refuses a credential location and
    /// anything outside the accessible homes, since those are never granted.
    /// </summary>
    public bool TryAdd(string directory, HomePathResolver resolver, out string? reason)
    {
        string path;
        try
        {
            HomePathResolver.RejectHostileForm(directory);
            path = canonicalizer.Canonical(Path.GetFullPath(directory));
        }
        catch (Exception exception) when (exception is LocalOpException or ArgumentException or IOException or NotSupportedException)
        {
            reason = "这个路径不能用";
            return false;
        }

        var denial = resolver.AccessibleDenial(path);
        if (denial is not null)
        {
            reason = denial;
            return false;
        }

        if (SensitivePaths.IsCredentialLocation(path, resolver))
        {
            reason = "这个位置存着凭据（比如 .ssh、AppData），不能允许写入";
            return false;
        }

        reason = null;

        // Already covered, so leave the list as it is rather than narrowing it.
        foreach (var root in preference.WritableRoots)
        {
            if (IsInsideOrEqual(path, root))
            {
                return true;
            }
        }

        SetGranted(path, true);
        return true;
    }

    /// <summary>The grant list as shown in Settings, by how Explorer names each folder.</summary>
    public IReadOnlyList<WriteGrantEntry> Entries(HomePathResolver resolver)
    {
        var entries = new List<WriteGrantEntry>();
        foreach (var root in preference.WritableRoots)
        {
            entries.Add(Describe(root, resolver));
        }

        return entries;
    }

    /// <summary>
    /// The short name this path is shown under, and which kind of row it is.
    /// The leaf name is used; the full path only when there is no leaf name.
    /// </summary>
    public static WriteGrantEntry Describe(string root, HomePathResolver resolver)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        var trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (File.Exists(root))
        {
            return new WriteGrantEntry(root, Path.GetFileName(trimmed), WriteGrantKind.File);
        }

        if (string.Equals(trimmed, resolver.Home.TrimEnd(Path.DirectorySeparatorChar), comparison))
        {
            return new WriteGrantEntry(root, "家目录", WriteGrantKind.Home);
        }

        if (resolver.Contains(root))
        {
            var leaf = Path.GetFileName(trimmed);
            foreach (var (folder, known) in HomeFolders)
            {
                if (string.Equals(leaf, folder, comparison) &&
                    string.Equals(
                        Path.GetDirectoryName(trimmed) ?? string.Empty,
                        resolver.Home.TrimEnd(Path.DirectorySeparatorChar),
                        comparison))
                {
                    return new WriteGrantEntry(root, known, WriteGrantKind.HomeFolder);
                }
            }

            return new WriteGrantEntry(root, leaf, WriteGrantKind.HomeFolder);
        }

        var pathRoot = Path.GetPathRoot(root);
        if (string.Equals((pathRoot ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar), trimmed, comparison))
        {
            var driveLabel = trimmed.Length == 0 ? root : trimmed;
            return new WriteGrantEntry(root, $"本地磁盘 ({driveLabel})", WriteGrantKind.Drive);
        }

        return new WriteGrantEntry(
            root,
            Path.GetFileName(trimmed) is { Length: > 0 } name ? name : root,
            WriteGrantKind.Drive);
    }

    /// <summary>
    /// How long a denial is remembered before the prompt is offered again, so a
    /// running phase that keeps reaching for one folder is asked once, not once
    /// per write.
    /// </summary>
    public static readonly TimeSpan PromptDenyCooldown = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Ask the user for a grant on <paramref name="path"/> and return the answer.
    /// Returns false without asking when there is no prompt wired, the path may
    /// never be granted, or a denial is still within the cooldown.
    /// </summary>
    public bool TryPrompt(string path, HomePathResolver resolver)
    {
        var ask = Prompt;
        if (ask is null || !resolver.ContainsAccessible(path) || SensitivePaths.IsCredentialLocation(path, resolver))
        {
            return false;
        }

        var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(directory))
        {
            return false;
        }

        Task<bool> prompt;
        bool ownedPrompt = false;
        lock (gate)
        {
            // A prompt open for another folder answers nothing here: wait for it to close, then ask for this one.
            while (promptInFlight is not null && !string.Equals(promptDirectory, directory, canonicalizer.Comparison))
            {
                Monitor.Wait(gate);
            }

            if (promptInFlight is null)
            {
                var now = clock();
                if (now - promptDeniedAt < PromptDenyCooldown)
                {
                    return false;
                }

                // Off the caller's thread; a second caller for the same folder
                // meanwhile waits on the same task instead of opening another prompt.
                promptInFlight = Task.Run(() => ask.AskWrite(directory, path));
                promptDirectory = directory;
                ownedPrompt = true;
            }

            prompt = promptInFlight;
        }

        bool answer;
        try
        {
            answer = prompt.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            answer = false;
        }

        if (ownedPrompt)
        {
            lock (gate)
            {
                promptInFlight = null;
                if (!answer)
                {
                    promptDeniedAt = clock();
                }

                Monitor.PulseAll(gate);
            }
        }

        return answer;
    }

    private bool IsInsideOrEqual(string path, string root)
    {
        var comparison = canonicalizer.Comparison;
        if (string.Equals(path, root, comparison))
        {
            return true;
        }

        var prefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, comparison);
    }

    // The folder's name on disk and the label it is shown under.
    private static readonly (string English, string Chinese)[] HomeFolders =
    [
        ("Desktop", "桌面"),
        ("Documents", "文档"),
        ("Downloads", "下载"),
        ("Pictures", "图片"),
        ("Projects", "项目"),
    ];
}
