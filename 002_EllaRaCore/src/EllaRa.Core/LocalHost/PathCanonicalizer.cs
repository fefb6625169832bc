using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// The one comparable form of a path, so every path comparison agrees on which
/// spellings name the same filesystem object.
/// </summary>
public interface IPathCanonicalizer
{
    /// <summary>One spelling per filesystem object: absolute, trailing-separator-free,
    /// links resolved up to a bound, and -- on Windows -- 8.3 short names expanded.</summary>
    string Canonical(string path);

    /// <summary>The comparison every path question uses: ordinal on Linux, case
    /// folding elsewhere.</summary>
    StringComparison Comparison { get; }
}

public sealed class PathCanonicalizer : IPathCanonicalizer
{
    /// <summary>Bounded on purpose: a link chain this deep is not followed further.</summary>
    private const int MaxLinkHops = 24;

    public static readonly PathCanonicalizer Default = new();

    public StringComparison Comparison { get; } =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    public string Canonical(string path)
    {
        // Returned unchanged because Path.GetFullPath would throw on an empty path.
        if (string.IsNullOrWhiteSpace(path))
            return path;

        var full = Path.GetFullPath(path);
        // Links are resolved on the absolute form, because TryResolveFirstLink needs a root to
        // walk outward from.
        var resolved = ResolveLinks(full);
        if (OperatingSystem.IsWindows())
            resolved = ExpandShortName(resolved);
        return Trim(resolved);
    }

    /// <summary>Trailing separators carry no identity (<c>E:\xlsetup</c> and
    /// <c>E:\xlsetup\</c> are one tree) but the drive root's trailing separator is the
    /// whole of the root: stripping it would turn <c>E:\</c> into the drive-relative
    /// <c>E:</c>.</summary>
    private static string Trim(string path)
    {
        var root = Path.GetPathRoot(path);
        // A path that is exactly its root, such as «E:\» or «/», is returned before any trimming.
        if (!string.IsNullOrEmpty(root) && string.Equals(path, root, StringComparison.Ordinal))
            return path;

        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 ? path : trimmed;
    }

    /// <summary>Resolves symbolic links anywhere in the path, not only the final
    /// component, one link per hop up to <see cref="MaxLinkHops"/>.</summary>
    private static string ResolveLinks(string fullPath)
    {
        var current = fullPath;
        // Each hop replaces only the first link found, so a chain of N links takes N hops. A cycle
        // or a deeper chain stops after 24 hops and returns the partly resolved path, not an
        // error.
        for (var hop = 0; hop < MaxLinkHops; hop++)
        {
            if (!TryResolveFirstLink(current, out var resolved))
                return current;
            current = resolved;
        }

        return current;
    }

    /// <summary>Finds the first component that is a link and returns the path with it
    /// replaced by its target. False when no component is a link.</summary>
    private static bool TryResolveFirstLink(string fullPath, out string rewritten)
    {
        rewritten = fullPath;
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root))
            return false;

        var segments = fullPath[root.Length..]
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        var accumulated = root;
        for (var i = 0; i < segments.Length; i++)
        {
            // Walking from the root outward means a link in a parent directory is replaced before
            // any of its children is examined.
            accumulated = Path.Combine(accumulated, segments[i]);
            var target = LinkTarget(accumulated);
            if (target is null)
                continue;

            var rest = segments[(i + 1)..];
            var combined = rest.Length == 0 ? target : Path.Combine([target, .. rest]);
            rewritten = Path.GetFullPath(combined);
            // A target that rewrites to the same spelling counts as no link. This ends the loop
            // instead of spending every hop on it.
            return !string.Equals(rewritten, fullPath, StringComparison.Ordinal);
        }

        return false;
    }

    private static string? LinkTarget(string path)
    {
        try
        {
            // Only entries the Exists checks see are asked for a target, so a missing component
            // keeps its spelling.
            FileSystemInfo? info = Directory.Exists(path)
                ? Directory.ResolveLinkTarget(path, returnFinalTarget: false)
                : File.Exists(path)
                    ? File.ResolveLinkTarget(path, returnFinalTarget: false)
                    : null;
            // A relative link target is taken relative to the link's own directory, not the
            // process working directory.
            return info is null ? null : Path.GetFullPath(info.FullName, Path.GetDirectoryName(path) ?? path);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    // kernel32 is on every Windows install; no CsWin32 package, and the API is stable.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(
        string shortPath, [Out] char[]? longPath, uint bufferLength);

    private static string ExpandShortName(string path)
    {
        try
        {
            // With a null buffer the call returns the size needed, terminator included.
            var needed = GetLongPathNameW(path, null, 0);
            if (needed == 0)
                return path;                      // component vanished: keep the spelling
            var buffer = new char[needed];
            var written = GetLongPathNameW(path, buffer, needed);
            // A zero result, or one not below the buffer size, means the expansion failed or the
            // path changed between calls, so the input spelling is kept.
            return written == 0 || written >= needed ? path : new string(buffer, 0, (int)written);
        }
        catch (EntryPointNotFoundException) { return path; }
        catch (DllNotFoundException) { return path; }
    }
}
