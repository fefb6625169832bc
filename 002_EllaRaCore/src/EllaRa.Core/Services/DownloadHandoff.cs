namespace EllaRa.Core.Services;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security;

/// Makes completed downloads visible as ordinary local files.
public static class DownloadHandoff
{
    public static string FolderName => "DOU";

    /// Copies source into the downloads folder (optionally a subfolder) under a free numbered name, reusing an
    /// unchanged copy of the same source or an existing file with the same content; on failure the source path is returned.
    public static string Prepare(string source, string downloads, string displayName, bool useSubfolder = true)
    {
        if (string.IsNullOrWhiteSpace(downloads) || !File.Exists(source)) return source;
        try
        {
            var destinationFolder = useSubfolder ? Path.Combine(downloads, FolderName) : downloads;
            Directory.CreateDirectory(destinationFolder);
            var baseName = SafeName(displayName, source);
            for (var index = 1; index < 1_000; index++)
            {
                var candidate = Path.Combine(destinationFolder, Numbered(baseName, index));
                if (File.Exists(candidate))
                {
                    if (Unchanged(candidate, source) || SameContent(candidate, source)) { Remember(candidate, source); return candidate; }
                    continue;
                }
                if (Directory.Exists(candidate)) continue;
                File.Copy(source, candidate, overwrite: false);
                Remember(candidate, source);
                return candidate;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or SecurityException) { }
        return source;
    }

    /// Disambiguates collisions with Windows' conventional " 2" suffix; the first index keeps the name as it is.
    public static string Numbered(string name, int index)
    {
        if (index <= 1) return name;
        var extension = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        return $"{stem} {index}{extension}";
    }

    /// Builds a save dialog filter for the name's extension that always offers all files as well.
    public static string SaveAsFilter(string name)
    {
        var extension = Path.GetExtension(name);
        if (extension.Length <= 1 || extension.IndexOfAny(['|', '*', ';']) >= 0) return "所有文件|*.*";
        var label = extension.TrimStart('.').ToUpperInvariant();
        return $"{label} 文件 (*{extension})|*{extension}|所有文件|*.*";
    }

    public static string SafeName(string displayName, string source)
    {
        var raw = (displayName ?? string.Empty).Replace('\\', '/').Split('/')[^1].Trim();
        if (raw.Length > 0)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*']).ToHashSet();
            raw = new([.. raw.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c)]);
            raw = raw.Trim(' ', '.');
        }
        return raw.Length > 0 ? raw : Path.GetFileName(source);
    }

    private static (long Length, DateTime Stamp) Stamp(string path)
    {
        var file = new FileInfo(path);
        return (file.Length, file.LastWriteTimeUtc);
    }

    /// Files handed out by this process, with their source and the length and write time they had then; unchanged copies of the same source are reused.
    private static readonly ConcurrentDictionary<string, (string Source, (long Length, DateTime Stamp) Stamp)> Handed = new(StringComparer.OrdinalIgnoreCase);

    private static void Remember(string path, string source)
    {
        try { Handed[path] = (source, Stamp(path)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static bool Unchanged(string path, string source)
    {
        try { return Handed.TryGetValue(path, out var recorded) && string.Equals(recorded.Source, source, StringComparison.OrdinalIgnoreCase) && recorded.Stamp == Stamp(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    private static bool SameContent(string left, string right)
    {
        try
        {
            var first = new FileInfo(left);
            var second = new FileInfo(right);
            if (first.Length != second.Length) return false;
            using var leftStream = new FileStream(left, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var rightStream = new FileStream(right, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var leftBuffer = new byte[64 * 1024]; var rightBuffer = new byte[64 * 1024];
            int read;
            do
            {
                read = leftStream.ReadAtLeast(leftBuffer, leftBuffer.Length, throwOnEndOfStream: false);
                var otherRead = rightStream.ReadAtLeast(rightBuffer, rightBuffer.Length, throwOnEndOfStream: false);
                if (read != otherRead || !leftBuffer.AsSpan(0, read).SequenceEqual(rightBuffer.AsSpan(0, otherRead))) return false;
            } while (read > 0);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
}
