namespace EllaRa.Core.Workspace;

// The bottom line of a folder view: how much is in it and how much room that is.
public static class WorkspaceStatus
{
    public static string Line(IEnumerable<WorkspaceEntry> visible) => Line(visible, compact: false);

    // Compact is the short form for narrow views; the full form labels both numbers.
    public static string Line(IEnumerable<WorkspaceEntry> visible, bool compact)
    {
        var entries = visible.ToList();
        // Only files add bytes; directories count as items but contribute nothing to the size.
        var bytes = WorkspaceSize.Label(entries.Where(entry => entry.Kind == WorkspaceEntryKind.File).Sum(entry => entry.ByteCount));
        return compact
            ? $"{entries.Count} 项 · {bytes}"
            : $"项目: {entries.Count}　　大小: {bytes}";
    }

    public static string Location(string path)
    {
        var normalized = WorkspacePaths.Normalize(path);
        return normalized.Length == 0 ? WorkspacePaths.RootLabel : $"{WorkspacePaths.RootLabel}/{normalized}";
    }

    public static string Location(string path, string totals)
    {
        var where = Location(path);
        // Totals are appended only at the root and only when they are non-blank.
        return WorkspacePaths.Normalize(path).Length != 0 || string.IsNullOrWhiteSpace(totals) ? where : $"{where} · {totals}";
    }
}
