namespace EllaRa.Core.Workspace;

public sealed record WorkspaceCrumb(string Label, string Path)
{
    /// <summary>
    /// The fold crumb also carries an empty path, so it must be excluded here.
    /// </summary>
    public bool IsRoot => Path.Length == 0 && Label != WorkspacePaths.FoldMarker;
    public bool IsFold => Label == WorkspacePaths.FoldMarker;
}

// Everything the file view says about a path, kept out of the view itself so it is
// the same on every platform and can be unit tested without a device.
public static class WorkspacePaths
{
    public const string RootLabel = "工作区";

    // The crumb bar folds instead of clipping: a deep chain shows this marker
    // followed by its last crumbs.
    public const string FoldMarker = "…/";

    // POSIX rules the device works in: trim, collapse separators, and never let
    // a ".." segment climb out of the workspace.
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Backslashes count as separators and empty segments vanish. For example, "a//b\\..\\c"
        // becomes "a/c".
        var parts = raw.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var stack = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            // Segments are trimmed, so " a " and "a" name the same folder.
            var segment = part.Trim();
            if (segment.Length == 0 || segment == ".") continue;
            // A ".." at the root is dropped rather than kept: "../x" becomes "x".
            if (segment == "..") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); continue; }
            stack.Add(segment);
        }
        return string.Join('/', stack);
    }

    public static string Join(string path, string name)
    {
        var parent = Normalize(path);
        var child = Normalize(name);
        // The name is normalized too, so Join("a", "..") stays at "a" and Join("a", "b/c") gives
        // "a/b/c".
        if (child.Length == 0) return parent;
        return parent.Length == 0 ? child : $"{parent}/{child}";
    }

    public static string Parent(string path)
    {
        var normalized = Normalize(path);
        var cut = normalized.LastIndexOf('/');
        // A top-level path has the root (empty string) as its parent.
        return cut < 0 ? string.Empty : normalized[..cut];
    }

    public static string Name(string path)
    {
        var normalized = Normalize(path);
        if (normalized.Length == 0) return RootLabel;
        var cut = normalized.LastIndexOf('/');
        return cut < 0 ? normalized : normalized[(cut + 1)..];
    }

    public static IReadOnlyList<WorkspaceCrumb> Crumbs(string path)
    {
        // The root crumb is always first, even for an empty path.
        var crumbs = new List<WorkspaceCrumb> { new(RootLabel, string.Empty) };
        var normalized = Normalize(path);
        if (normalized.Length == 0) return crumbs;
        var built = string.Empty;
        foreach (var segment in normalized.Split('/'))
        {
            built = built.Length == 0 ? segment : $"{built}/{segment}";
            crumbs.Add(new(segment, built));
        }
        return crumbs;
    }

    // A chain of three or fewer fits as it is; anything longer is replaced by the
    // fold marker followed by its last two crumbs.
    public static IReadOnlyList<WorkspaceCrumb> FoldedCrumbs(string path)
    {
        var crumbs = Crumbs(path);
        if (crumbs.Count <= 3) return crumbs;
        // The root crumb is folded away with the rest. For example, "a/b/c/d" gives five crumbs
        // and is shown as fold marker, "c", "d".
        return [new(FoldMarker, string.Empty), .. crumbs.Skip(crumbs.Count - 2)];
    }

    public static bool IsRoot(string path) => Normalize(path).Length == 0;
}
