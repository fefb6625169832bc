/*
 * Replaces a file's access list with one that disables inherited entries and grants full control
 * only to the current Windows user. It throws when the current token has no user SID. Its
 * signature fits ExecAudit's restrict callback.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EllaRa.Platform.Windows;

/// <summary>文件 ACL 收紧。</summary>
[SupportedOSPlatform("windows")]
public static class FileGuard
{
    /// <summary>断开继承，只留当前用户完全控制：别的账户（含本机其他用户）读不到这个文件。</summary>
    public static void RestrictToCurrentUser(string path)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User ?? throw new InvalidOperationException("取不到当前用户 SID");
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}
