namespace EllaRa.Core.Chat;

using EllaRa.Core.Storage;

// Stage a private copy of composer attachments so a queued send keeps
// resolving its files.
public static class OutboxStaging
{
    // Longer than MaxAge, so a file is never pruned out from under a live item.
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(3);

    public static string Root { get; set; } = Path.Combine(AppPaths.Default, "Outbox");

    public static IReadOnlyList<DraftAttachment> Stage(string key, IReadOnlyList<DraftAttachment> files)
    {
        if (files.Count == 0)
        {
            return files;
        }

        Prune();
        var folder = Path.Combine(Root, Segment(key));
        var staged = new List<DraftAttachment>(files.Count);
        foreach (var file in files)
        {
            staged.Add(StageOne(folder, file));
        }

        return staged;
    }

    public static bool IsStaged(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static DraftAttachment StageOne(string folder, DraftAttachment file)
    {
        // Already staged, or the original is gone: nothing to copy, and a
        // missing original stays missing instead of becoming a stale copy.
        if (IsStaged(file.Path) || !File.Exists(file.Path))
        {
            return file;
        }

        try
        {
            var dir = Path.Combine(folder, Segment(file.Id));
            var target = Path.Combine(dir, SafeName(file.Name, file.Path));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file.Path, target, true);
            return file with { Path = target };
        }
        catch (Exception)
        {
            // Staging is a best-effort durability aid; never block the send.
            return file;
        }
    }

    private static void Prune()
    {
        try
        {
            if (!Directory.Exists(Root))
            {
                return;
            }

            var cutoff = DateTime.UtcNow - KeepFor;
            foreach (var dir in Directory.EnumerateDirectories(Root))
            {
                if (Directory.GetLastWriteTimeUtc(dir) < cutoff)
                {
                    Directory.Delete(dir, true);
                }
            }
        }
        catch (Exception)
        {
            // Best-effort: a prune failure must not fail a send.
        }
    }

    private static string Segment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var text = new string(
            value.Select(ch => invalid.Contains(ch) || ch is '/' or '\\' ? '_' : ch).ToArray());
        return text.Length == 0 ? "x" : text.Length > 64 ? text[..64] : text;
    }

    private static string SafeName(string name, string path)
    {
        var candidate = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(path) : Path.GetFileName(name);
        return string.IsNullOrWhiteSpace(candidate) ? "file" : Segment(candidate);
    }
}
