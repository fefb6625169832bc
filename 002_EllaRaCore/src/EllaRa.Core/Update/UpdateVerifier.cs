/*
 * Checks a downloaded release against its feed entry and returns the first failed check. Verify
 * hashes the stream once through ComputeSha256, compares that digest in fixed time, then verifies
 * the feed signature over it with the given PEM key.
 */
using System.Security.Cryptography;

namespace EllaRa.Core.Update;

/// <summary>
/// Ordered release integrity check: length, then hash, then signature, on a
/// single read of the content. The signature covers the SHA-256 digest;
/// ECDSA with a DER-encoded (RFC 3279) signature.
/// </summary>
public static class UpdateVerifier
{
    // Release public key (verification only).
    public const string ReleasePublicKeyPem =
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEM4nroNLkAlXm8Ir55K8HzcIiMEo+
        4oOYqrFW23xxu6D8fsrhbGZKz/ASDxOuW2TVMZQE06LrBpRqbhg/DR6nHg==
        -----END PUBLIC KEY-----
        """;

    public static string ComputeSha256(Stream content)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexStringLower(sha.ComputeHash(content));
    }

    public static UpdateVerifyResult Verify(UpdateRelease release, Stream content, string publicKeyPem = ReleasePublicKeyPem)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentNullException.ThrowIfNull(content);
        // Runs only when the feed gives a positive length and the stream can report its own;
        // otherwise a wrong size shows up as a hash mismatch.
        if (release.Length > 0 && content.CanSeek && content.Length != release.Length)
            return UpdateVerifyResult.LengthMismatch;
        // Reads from the stream's current position to its end; the signature check reuses these
        // digest bytes, so the content is read only once.
        var actualHashHex = ComputeSha256(content);
        var actualHash = Convert.FromHexString(actualHashHex);
        // Hex that fails to parse becomes an empty array, which never equals the 32-byte digest,
        // so a bad feed hash reports HashMismatch rather than MalformedFeed.
        var expectedHash = HexOrEmpty(release.Sha256);
        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
            return UpdateVerifyResult.HashMismatch;
        byte[] signature;
        try { signature = Convert.FromBase64String(release.Signature); }
        catch (FormatException) { return UpdateVerifyResult.MalformedFeed; }
        using var ecdsa = ECDsa.Create();
        try { ecdsa.ImportFromPem(publicKeyPem); }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        { return UpdateVerifyResult.MalformedFeed; }
        var ok = ecdsa.VerifyHash(actualHash, signature, DSASignatureFormat.Rfc3279DerSequence);
        return ok ? UpdateVerifyResult.Ok : UpdateVerifyResult.BadSignature;
    }

    private static byte[] HexOrEmpty(string hex)
    {
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { return []; }
    }
}
