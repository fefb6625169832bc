using System.Globalization;

namespace EllaRa.Core.Chat;

/// <summary>Names and uniques the PNG a clipboard paste drops under the
/// project. Chinese file names are deliberate:
/// "粘贴的图片-" + a local-time stamp accurate to the second, so a pasted
/// path is readable and sorts chronologically.
/// Collisions (paste twice within one second) append "-2", "-3", … before
/// the extension; the bare name is used while it is free. Pure strings in
/// Core.</summary>
public static class ClipboardImageFile
{
    /// <summary>
    /// Name parts are public so callers and tests can recognise pasted files; changing them renames
    /// every future paste.
    /// </summary>
    public const string Prefix = "粘贴的图片-";
    public const string Extension = ".png";
    public const string Folder = "Clipboard";

    /// <summary>Local-time stamp to the second: 20260720-153012.</summary>
    public static string Stamp(DateTimeOffset at) => at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    public static string BaseName(DateTimeOffset at) => Prefix + Stamp(at) + Extension;

    /// <summary>Collision-safe in-folder path: name, then -2, -3 ….</summary>
    public static string UniquePath(string folder, DateTimeOffset at, Func<string, bool> exists)
    {
        var path = Path.Combine(folder, BaseName(at));
        if (!exists(path)) return path;
        var candidate = path;
        while (exists(candidate)) candidate = Next(candidate);
        return candidate;
    }

    /// <summary>name-2.png ⇒ name-3.png; name.png ⇒ name-2.png. Only the
    /// trailing segment counts as an ordinal: a stem like "a-17" probes
    /// "a-18", while a longer trailing number (such as the time stamp)
    /// gets "-2" appended.</summary>
    public static string Next(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var number = Ordinal(stem);
        // With an ordinal, the "-n" is cut so it is replaced rather than stacked: "a-17" becomes
        // root "a".
        var root = number is null ? stem : stem[..stem.LastIndexOf('-')];
        // No ordinal counts as 1, so the first suffix is always "-2".
        return Path.Combine(directory, $"{root}-{(number ?? 1) + 1}{extension}");
    }

    /// <summary>The numeric ordinal of a trailing "-<n>" segment (one to
    /// three ASCII decimal digits), or null when there is none.</summary>
    public static int? Ordinal(string stem)
    {
        var separator = stem.LastIndexOf('-');
        // A stem with no '-' or ending in '-' has no ordinal.
        if (separator < 0 || separator == stem.Length - 1) return null;
        var segment = stem[(separator + 1)..];
        // The three-digit cap keeps the "HHmmss" stamp segment from being read as an ordinal and
        // keeps int.Parse far from overflow.
        if (segment.Length > 3) return null;
        if (!segment.All(char.IsAsciiDigit)) return null;
        return int.Parse(segment, CultureInfo.InvariantCulture);
    }
}
