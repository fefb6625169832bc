/*
 * Persists the agent's write grants under the app's HKCU key: a DWORD flag for all-writable and a
 * multi-string list of writable roots. Each getter falls back to false or an empty list on a
 * missing key, a wrong value type or a registry I/O, access or security error. Each setter creates
 * the key and silently ignores those errors.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Storage;
using Microsoft.Win32;

namespace EllaRa.Platform.Windows;

/// <summary>智能体可变目录授权的持久化（当前用户注册表 HKCU），不写入工作区。</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryWriteGrantPreference : IWriteGrantPreference
{
    private const string AllName = "WritableAll";
    private const string RootsName = "WritableRoots";

    private static string AppKey => AppPaths.Profile.RegistryKey;

    public bool AllWritable
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppKey);
                return key?.GetValue(AllName) is int value && value != 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                return false;
            }
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(AppKey);
                // Written as 1 or 0. The getter treats any nonzero DWORD as true.
                key?.SetValue(AllName, value ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
        }
    }

    public IReadOnlyList<string> WritableRoots
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppKey);
                // Blank and whitespace-only entries are dropped on read, so a stored list of C:\a,
                // an empty string and C:\b comes back as two roots.
                return key?.GetValue(RootsName) is string[] roots
                    ? roots.Where(r => !string.IsNullOrWhiteSpace(r)).ToArray()
                    : Array.Empty<string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                return Array.Empty<string>();
            }
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(AppKey);
                if (key is null) return;
                // An empty list removes the value, which the getter then reads back as an empty
                // array.
                if (value.Count == 0) key.DeleteValue(RootsName, false);
                else key.SetValue(RootsName, value.ToArray(), RegistryValueKind.MultiString);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
        }
    }
}
