namespace EllaRa.Core.Storage;

/// <summary>Encrypts and decrypts secrets kept on disk.</summary>
public interface ISecretProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);

    /// <summary>
    /// Takes bytes returned by Protect, not plaintext.
    /// </summary>
    byte[] Unprotect(ReadOnlySpan<byte> payload);
}
