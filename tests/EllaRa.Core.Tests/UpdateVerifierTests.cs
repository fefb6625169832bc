/*
 * Tests build a one-item update feed whose enclosure carries the SHA-256 and an ECDSA P-256
 * signature of a fixed package, parse it, and check what UpdateVerifier.Verify returns for
 * matching, foreign, missing and tampered inputs.
 */
using System.Security.Cryptography;
using System.Text;
using EllaRa.Core.Update;

namespace EllaRa.Core.Tests;

// 更新：签名不对的安装包一律拒收。
public class UpdateVerifierTests
{
    static readonly byte[] Package = Encoding.UTF8.GetBytes("installer bytes");

    static UpdateRelease ReleaseSignedBy(ECDsa key)
    {
        var hash = SHA256.HashData(Package);
        // The signature covers the package hash rather than the raw bytes, and is DER-encoded then
        // Base64 so it fits the enclosure attribute.
        var signature = Convert.ToBase64String(key.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence));
        var feed = $"""
            <rss><channel><item>
              <title>1.2.0</title><build>120</build>
              <enclosure url="https://app.example/dl/ellara-1.2.0.exe" length="{Package.Length}"
                sha256="{Convert.ToHexStringLower(hash)}" signature="{signature}" />
            </item></channel></rss>
            """;
        // Fails unless the feed yields exactly one release.
        return Assert.Single(UpdateFeed.Parse(feed));
    }

    [Fact]
    public void FeedReleaseVerifiesOnlyWithItsSigningKey()
    {
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = release.ExportSubjectPublicKeyInfoPem();

        Assert.Equal(UpdateVerifyResult.Ok, UpdateVerifier.Verify(ReleaseSignedBy(release), new MemoryStream(Package), pem));
        Assert.Equal(UpdateVerifyResult.BadSignature, UpdateVerifier.Verify(ReleaseSignedBy(forger), new MemoryStream(Package), pem));
        // With no key argument, a release signed by a freshly generated key is still expected to
        // be rejected.
        Assert.Equal(UpdateVerifyResult.BadSignature, UpdateVerifier.Verify(ReleaseSignedBy(release), new MemoryStream(Package)));
    }

    [Fact]
    public void TamperedPackageFailsBeforeSignature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This differs from the package by one byte, so its hash misses the feed's sha256 and the
        // expected result is HashMismatch, not BadSignature.
        var tampered = Encoding.UTF8.GetBytes("installer bytez");
        Assert.Equal(UpdateVerifyResult.HashMismatch,
            UpdateVerifier.Verify(ReleaseSignedBy(key), new MemoryStream(tampered), key.ExportSubjectPublicKeyInfoPem()));
    }
}
