/*
 * Keeps the AES key for local snapshot encryption in a file wrapped with DPAPI, and builds the
 * protector from that key. ProtectorOrSessionOnly gives SecretProtectors.OrSessionOnly a factory
 * that loads the key or creates and saves a new one, and reports back whether the protector fell
 * back to session-only. Save writes through a temp file whose ACL is tightened before the wrapped
 * key goes into it.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using EllaRa.Core.Storage;
using EllaRa.Platform.Windows;

namespace EllaRa.App.Services;

/// <summary>
/// 本机快照（登录凭据）的密钥保管：随机 AES-256 密钥用 DPAPI（这台电脑的当前用户）封好，
/// 存在数据目录的 <c>vault.key</c> 里，文件 ACL 只留当前用户。
/// 加密用核心的 <see cref="AesGcmProtector"/>；DPAPI 不可用时退回 <see cref="SecretProtectors.OrSessionOnly"/>
/// 的本次进程随机密钥 —— 登录只留在内存里，关掉软件就没了，绝不写成明文。
/// </summary>
[SupportedOSPlatform("windows")]
public static class DpapiKeyVault
{
    private const string FileName = "vault.key";

    // 额外熵：别的程序即使以同一用户身份调用 DPAPI，也解不开这份密钥。
    private static readonly byte[] Entropy = "EllaRa.SnapshotKey.v1"u8.ToArray();

    /// <summary>
    /// 取本机加密防线。<paramref name="sessionOnly"/> 置为 true 表示只能本次进程内有效。
    /// <paramref name="folder"/> 是放密钥文件的目录，null 用 <see cref="AppPaths.Default"/>。
    /// </summary>
    public static ISecretProtector ProtectorOrSessionOnly(ref bool sessionOnly, string? folder)
    {
        var path = Path.Combine(folder ?? AppPaths.Default, FileName);
        var protector = SecretProtectors.OrSessionOnly(() => LoadOrCreateKey(path), out var only);
        sessionOnly = only;
        return protector;
    }

    private static byte[] LoadOrCreateKey(string path)
    {
        if (File.Exists(path))
        {
            try
            {
                var key = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                // Only a key of exactly AesGcmProtector.KeyBytes bytes is reused. Any other length
                // falls through to generating a fresh key, which leaves earlier snapshots
                // unreadable.
                if (key.Length == AesGcmProtector.KeyBytes) return key;
                DiagnosticLog.Write("storage", "密钥文件长度不对，换一把新密钥（需要重新登录）");
            }
            catch (CryptographicException ex)
            {
                // 换了电脑或用户配置被重置后旧密钥解不开：旧快照本来也读不了，换新密钥、让人重新登录
                DiagnosticLog.Write("storage", "密钥文件解不开，换一把新密钥（需要重新登录）：" + ex.Message);
            }
        }
        var fresh = AesGcmProtector.NewKey();
        // 封装失败（DPAPI 不可用）抛 CryptographicException，由 OrSessionOnly 退成本次进程内存
        Save(path, ProtectedData.Protect(fresh, Entropy, DataProtectionScope.CurrentUser));
        return fresh;
    }

    // 先建空临时文件、收紧 ACL，再写内容并换名。
    private static void Save(string path, byte[] blob)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        // The temp file starts empty so that its ACL can be restricted before any key bytes are
        // written to it.
        File.WriteAllBytes(temp, []);
        try { FileGuard.RestrictToCurrentUser(temp); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or PlatformNotSupportedException or System.Security.Principal.IdentityNotMappedException)
        {
            // 收不紧 ACL 也不挡：内容本身已由 DPAPI 封住
            DiagnosticLog.Write("storage", "密钥文件权限收紧失败：" + ex.Message);
        }
        File.WriteAllBytes(temp, blob);
        // The finished temp file is moved over the target, so a reader sees either the old key
        // file or the complete new one.
        File.Move(temp, path, overwrite: true);
    }
}
