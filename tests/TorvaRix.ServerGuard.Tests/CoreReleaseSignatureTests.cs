/*
 * ReleasePackageSignature signs a hex SHA-256 package hash with an ECDSA P-256 private key PEM and
 * checks it against a public key PEM. ReleaseVersion.IsNewer decides whether a candidate version
 * string should replace the current one.
 */
using System.Security.Cryptography;
using System.Text;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CoreReleaseSignatureTests
{
    [Fact]
    public void SignedPackageHashVerifiesOnlyForThatHashAndKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("package")));
        var otherHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("tampered")));

        var signature = ReleasePackageSignature.SignHash(hash, key.ExportPkcs8PrivateKeyPem());

        // The hash is signed in uppercase and verified in lowercase, so hex case does not matter;
        // another hash or another key fails.
        Assert.True(ReleasePackageSignature.VerifyHash(hash.ToLowerInvariant(), signature, key.ExportSubjectPublicKeyInfoPem()));
        Assert.False(ReleasePackageSignature.VerifyHash(otherHash, signature, key.ExportSubjectPublicKeyInfoPem()));
        Assert.False(ReleasePackageSignature.VerifyHash(hash, signature, other.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void MissingOrMalformedReleaseInputsThrow()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        var hash = new string('a', 64);
        var signature = ReleasePackageSignature.SignHash(hash, key.ExportPkcs8PrivateKeyPem());

        // A blank or non-base64 signature throws InvalidDataException and an empty key throws
        // InvalidOperationException. The hash must be exactly 64 hex digits, so 63 characters or a
        // 'g' is refused.
        Assert.Throws<InvalidDataException>(() => ReleasePackageSignature.VerifyHash(hash, " ", publicKey));
        Assert.Throws<InvalidOperationException>(() => ReleasePackageSignature.VerifyHash(hash, signature, ""));
        Assert.Throws<InvalidDataException>(() => ReleasePackageSignature.VerifyHash(hash, "***", publicKey));
        Assert.Throws<InvalidDataException>(() => ReleasePackageSignature.VerifyHash(hash[..63], signature, publicKey));
        Assert.Throws<InvalidDataException>(() => ReleasePackageSignature.VerifyHash(new string('g', 64), signature, publicKey));
    }

    /// <summary>
    /// Version parts compare as numbers, so 1.10.0 is newer than 1.2.0 and rc.10 is newer than
    /// rc.9. A release is newer than its own prerelease, "1.2.0-rc" is not newer than "1.2.0-rc.1",
    /// and an unparsable candidate such as "latest" is never newer.
    /// </summary>
    [Theory]
    [InlineData("1.2.1", "1.2.0", true)]
    [InlineData("1.2.0", "1.10.0", false)]
    [InlineData("1.2.0", "1.2", true)]
    [InlineData("1.2.0", "1.2.0-rc.3", true)]
    [InlineData("1.2.0-rc.10", "1.2.0-rc.9", true)]
    [InlineData("1.2.0-rc", "1.2.0-rc.1", false)]
    [InlineData("1.0.0", "2.0.0-rc.4", true)]
    [InlineData("1.0.0", "2.0.0-rc.x", false)]
    [InlineData("latest", "1.0.0", false)]
    public void ReleaseVersionOrder(string candidate, string current, bool newer)
        => Assert.Equal(newer, ReleaseVersion.IsNewer(candidate, current));
}
