/*
 * Builds the environment for a child process by copying the current process variables. It skips
 * names that start with '=' and names matching a dropped prefix, compared case-insensitively. It
 * then makes sure SystemRoot exists and applies the overrides last, so they win.
 */
using System.Collections;

namespace EllaRa.Platform.Windows;

/// <summary>子进程的环境变量：从本进程环境出发，去掉本应用自己的开关和注入型宿主变量，再叠加调用方给的值。</summary>
public static class ExecEnvironment
{
    // 本应用的测试/调试开关与 .NET 宿主注入项，不该漏给智能体跑的命令
    private static readonly string[] DroppedPrefixes = ["ELLARA_", "COR_", "CORECLR_", "DOTNET_STARTUP_HOOKS"];

    public static Dictionary<string, string> Build(IReadOnlyDictionary<string, string>? overrides)
    {
        // Case-insensitive keys match Windows semantics, so an override named path replaces PATH
        // rather than adding a duplicate.
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            if (entry.Key is not string name || entry.Value is not string value) continue;
            if (name.Length == 0 || name[0] == '=' || IsDropped(name)) continue;
            environment[name] = value;
        }
        // 少了 SystemRoot 很多 Win32 组件起不来
        if (!environment.ContainsKey("SystemRoot"))
            environment["SystemRoot"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (overrides is not null)
            foreach (var (name, value) in overrides) environment[name] = value;
        return environment;
    }

    private static bool IsDropped(string name)
    {
        var upper = name.ToUpperInvariant();
        return DroppedPrefixes.Any(upper.StartsWith);
    }
}
