/*
 * Turns sign-in autostart on or off by writing or deleting one string value under the current
 * user's Run key. The value holds the quoted executable path followed by --minimized. Every member
 * catches registry I/O, access and security errors and reports false.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using EllaRa.Core.Storage;
using Microsoft.Win32;

namespace EllaRa.Platform.Windows;

// 开机启动的自启动项。条目只写入 Run 下的命名值。
[SupportedOSPlatform("windows")]
public static class StartupSwitch
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EllaRa";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // A missing key, a non-string value and an empty string all count as off.
                return key?.GetValue(ValueName) is string value && value.Length > 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                return false;
            }
        }
    }

    public static bool Retire()
    {
        // Returns false when nothing was registered, so true means an existing entry was deleted
        // without error.
        if (!IsEnabled) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            key?.DeleteValue(ValueName, false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    public static bool Set(bool enabled, string executablePath)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (key is null) return false;
            // The quotes keep a path with spaces as one argument: C:\My Apps\x.exe is stored as
            // "C:\My Apps\x.exe" --minimized.
            if (enabled) key.SetValue(ValueName, "\"" + executablePath + "\" --minimized");
            else key.DeleteValue(ValueName, false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }
}
