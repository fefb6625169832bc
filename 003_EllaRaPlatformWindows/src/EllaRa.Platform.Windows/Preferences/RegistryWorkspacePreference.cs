/*
 * Keeps the user's workspace path as a string value under the app's HKCU key.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Storage;
using Microsoft.Win32;

namespace EllaRa.Platform.Windows;

/// <summary>用户工作目录的持久化（Windows：当前用户注册表 HKCU）。</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryWorkspacePreference : IWorkspacePreference
{
    private const string ValueName = "Workspace";

    private static string AppKey => AppPaths.Profile.RegistryKey;

    public string? WorkspacePath
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppKey);
                // A missing key, a missing value or a non-string value all give null, as do
                // registry I/O, access or security errors.
                return key?.GetValue(ValueName) as string;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                return null;
            }
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(AppKey);
                if (key is null) return;
                // A null or empty path deletes the value instead of storing an empty string, so
                // the getter then returns null.
                if (string.IsNullOrEmpty(value)) key.DeleteValue(ValueName, false);
                else key.SetValue(ValueName, value);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
        }
    }
}
