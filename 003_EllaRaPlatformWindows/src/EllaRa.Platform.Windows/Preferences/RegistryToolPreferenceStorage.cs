/*
 * Persists whether local tools are enabled as a DWORD under the app's HKCU key, written as 1 or 0.
 * Any nonzero integer reads as enabled. A missing key, another value type or a registry I/O,
 * access or security error reads as disabled. The setter creates the key when absent and swallows
 * the same errors, so callers get no signal that a write failed.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Storage;
using Microsoft.Win32;

namespace EllaRa.Platform.Windows;

/// <summary>本机工具读写开关的持久化（Windows：当前用户注册表 HKCU）。</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryToolPreference : ILocalToolPreference
{
    private const string ValueName = "LocalToolsEnabled";

    private static string AppKey => AppPaths.Profile.RegistryKey;

    public bool ToolsEnabled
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
