/*
 * Encrypts local secrets with AES-256-GCM and chooses the key. AesGcmProtector.Protect builds a
 * self-describing payload with a fresh random nonce. Unprotect checks the prefix and the
 * authentication tag, and returns null instead of throwing for anything it cannot open.
 * SecretProtectors.OrSessionOnly builds the protector from a loaded key. When loading fails or the
 * key has the wrong size, it uses a random key that exists only in this process and reports this
 * through sessionOnly, because payloads sealed with that key cannot be opened after a restart.
 */
using System.Security.Cryptography;

namespace EllaRa.Core.Storage;

/// <summary>
/// 本地秘密的加密防线。AES-GCM 负责防篡改和机密性（密钥由调用方提供）；
/// 无法解开的载荷返回 null，由调用方让用户重新登录。
/// </summary>
public sealed class AesGcmProtector : ISecretProtector
{
    public const int KeyBytes = 32; // AES-256
    const int NonceBytes = 12;
    const int TagBytes = 16;
    readonly byte[] _key;

    public AesGcmProtector(ReadOnlySpan<byte> key)
    {
        // Any size other than 32 bytes throws ArgumentException, which OrSessionOnly catches to
        // fall back to a session key.
        if (key.Length != KeyBytes)
        {
            throw new ArgumentException($"key 必须是 {KeyBytes} 字节", nameof(key));
        }
        // The key is copied, so later changes to the caller's buffer do not affect this protector.
        _key = key.ToArray();
    }

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeyBytes);

    // "EDC1" 魔数 + nonce + tag + 密文。
    static readonly byte[] Magic = "EDC1"u8.ToArray();

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        // A new random nonce for every call means equal plaintexts give different payloads, and
        // GCM never sees a nonce repeated under this key except by chance.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagBytes];
        using (var gcm = new AesGcm(_key, TagBytes))
        {
            gcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }
        // Layout example: a 10-byte plaintext gives 4 + 12 + 16 + 10 = 42 bytes.
        var payload = new byte[Magic.Length + NonceBytes + TagBytes + ciphertext.Length];
        Magic.CopyTo(payload, 0);
        nonce.CopyTo(payload, Magic.Length);
        tag.CopyTo(payload, Magic.Length + NonceBytes);
        ciphertext.CopyTo(payload, Magic.Length + NonceBytes + TagBytes);
        return payload;
    }

    // 坏载荷一律返回 null，交给调用方处理成未登录。
    public byte[]? Unprotect(ReadOnlySpan<byte> payload)
    {
        // The header is 32 bytes. Shorter input or a wrong prefix is rejected before any
        // decryption. Exactly 32 bytes means empty ciphertext, which yields an empty array if the
        // tag verifies.
        var header = Magic.Length + NonceBytes + TagBytes;
        if (payload.Length < header || !payload[..Magic.Length].SequenceEqual(Magic))
        {
            return null;
        }
        var nonce = payload.Slice(Magic.Length, NonceBytes);
        var tag = payload.Slice(Magic.Length + NonceBytes, TagBytes);
        var ciphertext = payload[header..];
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(_key, TagBytes);
            // A wrong key or any altered nonce, tag or ciphertext byte makes Decrypt throw
            // CryptographicException, which becomes null.
            gcm.Decrypt(nonce, ciphertext, tag, plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}

public static class SecretProtectors
{
    /// <summary>本机加密存储不可用时的固定文案。</summary>
    public const string SessionOnlyNotice = "本机加密存储不可用，仅保留本次登录。";

    /// <summary>测试用：模拟本机加密存储不可用的环境变量名。</summary>
    public const string TestUnavailableVariable = "ELLARA_TEST_STORAGE_UNAVAILABLE";

    /// <summary>用 loadKey 取得的密钥建立防线；取不到或密钥无效时退化为本会话随机密钥，
    /// 并通过 sessionOnly 告知调用方「本次登录不可保留」。</summary>
    public static ISecretProtector OrSessionOnly(Func<byte[]> loadKey, out bool sessionOnly)
    {
        try
        {
            sessionOnly = false;
            // Key-loading exceptions of the listed types, plus the ArgumentException the
            // constructor throws for a wrong key size, lead to the fallback. Any other exception
            // propagates.
            return new AesGcmProtector(loadKey());
        }
        catch (Exception error) when (error is InvalidOperationException
                                               or CryptographicException
                                               or IOException
                                               or UnauthorizedAccessException
                                               or ArgumentException)
        {
            sessionOnly = true;
            // This key is never returned or stored, so secrets protected here last only for this
            // process.
            return new AesGcmProtector(AesGcmProtector.NewKey());
        }
    }
}
