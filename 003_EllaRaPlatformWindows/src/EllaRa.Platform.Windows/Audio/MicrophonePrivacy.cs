using System.Runtime.Versioning;
using Microsoft.Win32;

namespace EllaRa.Platform.Windows;

/// <summary>
/// Windows「隐私和安全性 → 麦克风」的开关。任何一层关着，采集都只会拿到静音，
/// 所以打电话前先看一眼，关着就直接告诉用户去哪打开，而不是让他对着没声的电话干等。
/// </summary>
[SupportedOSPlatform("windows")]
public static class MicrophonePrivacy
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    private const string Deny = "Deny";

    /// <summary>
    /// 整机总开关（HKLM）、本用户总开关（HKCU）、「允许桌面应用访问麦克风」（HKCU\NonPackaged）
    /// 三者任一为 Deny 即为被拒。读不到（旧系统没有这个键、无权限）按没拒处理。
    /// </summary>
    public static bool IsDenied() =>
        IsDeny(Registry.LocalMachine, ConsentStore)
        || IsDeny(Registry.CurrentUser, ConsentStore)
        || IsDeny(Registry.CurrentUser, ConsentStore + @"\NonPackaged");

    private static bool IsDeny(RegistryKey hive, string path)
    {
        try
        {
            using var key = hive.OpenSubKey(path);
            return key?.GetValue("Value") is string value && string.Equals(value, Deny, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
