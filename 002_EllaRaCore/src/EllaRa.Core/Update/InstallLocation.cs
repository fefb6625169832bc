namespace EllaRa.Core.Update;

using System;
using System.IO;

public static class InstallLocation
{
    // Path fragments that mean "this process is running from somewhere that can't hold an update".
    private static readonly string[] TransientSegments = new[]
    {
        @"\Temp\", @"\Downloads\", @"\Desktop\", @"\dist\", @"\bin\Debug\", @"\bin\Release\", @"\obj\",
    };

    // What to tell the person when the update has nowhere to go, or null when
    // the app is installed somewhere real and the normal path applies.
    public static string? TransientNotice(string? executablePath)
    {
        // A missing or blank path is not treated as transient, so the normal update path applies.
        if (string.IsNullOrWhiteSpace(executablePath)) return null;
        // Forward slashes become backslashes so either separator style matches the
        // backslash-delimited segments. Matching also ignores case.
        var normalized = executablePath.Replace('/', '\\');
        foreach (var segment in TransientSegments)
        {
            if (normalized.Contains(segment, StringComparison.OrdinalIgnoreCase))
            {
                return "当前运行的是解压出来的临时副本，没法在这里更新。请先运行安装包把 DOU 装好，再从开始菜单打开它检查更新。";
            }
        }
        return null;
    }
}
