/*
 * Stores the local full-access opt-out as a DWORD under the app's HKCU key. Reading treats a
 * missing key, a non-integer value or 0 as not opted out, and registry I/O, access or security
 * errors also read as false. The setter creates the key if needed and ignores those errors, so a
 * failed write is silent.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Storage;
using Microsoft.Win32;

namespace EllaRa.Platform.Windows;

/// <summary>完全访问的 opt-out 选择持久化（Windows：当前用户注册表 HKCU）。</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryFullAccessPreference : ILocalFullAccessPreference
{
    private const string ValueName = "LocalFullAccessOptOut";

    private static string AppKey => AppPaths.Profile.RegistryKey;

    public bool OptedOut
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppKey);
                return key?.GetValue(ValueName) is int value && value != 0;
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
                key?.SetValue(ValueName, value ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
        }
    }
}
