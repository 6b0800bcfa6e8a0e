using System.IO;
using System.Security.Cryptography;

namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Works on an already computed SHA-256 digest given as hex; callers hash the package themselves.
/// </summary>
public static class ReleasePackageSignature
{
    public const string Algorithm = "ECDSA-P256-SHA256";

    public static string SignHash(string sha256Hex, string privateKeyPem)
    {
        var hash = ParseHash(sha256Hex);
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        // The signature is the fixed-length IEEE P1363 form, 64 bytes for P-256, which VerifyHash
        // also expects.
        return Convert.ToBase64String(key.SignHash(hash));
    }

    public static bool VerifyHash(string sha256Hex, string signatureBase64,
        string publicKeyPem)
    {
        // Missing inputs throw, so false is kept for signatures that decode but do not match.
        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            throw new InvalidDataException("업데이트 패키지 서명이 없습니다.");
        }
        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            throw new InvalidOperationException(
                "업데이트 서명 검증 공개키가 없습니다.");
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("업데이트 패키지 서명 형식이 올바르지 않습니다.",
                exception);
        }
        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        return key.VerifyHash(ParseHash(sha256Hex), signature);
    }

    private static byte[] ParseHash(string sha256Hex)
    {
        // Exactly 64 hex digits in either case, giving the 32-byte digest.
        if (string.IsNullOrWhiteSpace(sha256Hex) || sha256Hex.Length != 64)
        {
            throw new InvalidDataException("업데이트 SHA-256 형식이 올바르지 않습니다.");
        }
        try
        {
            return Convert.FromHexString(sha256Hex);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("업데이트 SHA-256 형식이 올바르지 않습니다.",
                exception);
        }
    }
}

public static class ReleaseVersion
{
    public static bool IsNewer(string candidate, string current)
    {
        // "1.0.0" counts as newer than "2.0.0-rc.N" for numeric N, such as "2.0.0-rc.4", which
        // plain comparison would rank older.
        if (IsPilotToFirstGaTransition(candidate, current))
        {
            return true;
        }
        var candidateParts = Parse(candidate);
        var currentParts = Parse(current);
        if (candidateParts is null || currentParts is null)
        {
            return false;
        }
        // System.Version ranks missing parts lower, so "1.2.0" is newer than "1.2".
        var comparison = candidateParts.Value.Version.CompareTo(
            currentParts.Value.Version);
        if (comparison != 0)
        {
            return comparison > 0;
        }
        // With equal numbers a release outranks a pre-release: "1.2.0" is newer than "1.2.0-rc.3".
        if (string.IsNullOrEmpty(candidateParts.Value.PreRelease))
        {
            return !string.IsNullOrEmpty(currentParts.Value.PreRelease);
        }
        if (string.IsNullOrEmpty(currentParts.Value.PreRelease))
        {
            return false;
        }
        return ComparePreRelease(candidateParts.Value.PreRelease,
            currentParts.Value.PreRelease) > 0;
    }

    private static bool IsPilotToFirstGaTransition(
        string candidate, string current)
    {
        var candidateCore = candidate.Split('+')[0].Trim();
        var currentCore = current.Split('+')[0].Trim();
        if (!candidateCore.Equals(
                "1.0.0",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        const string prefix = "2.0.0-rc.";
        if (!currentCore.StartsWith(
                prefix,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return int.TryParse(
            currentCore[prefix.Length..],
            out _);
    }

    private static (Version Version, string PreRelease)? Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Build metadata after '+' is ignored; only the first '-' separates the pre-release tag.
        var core = value.Split('+')[0].Trim();
        var pieces = core.Split('-', 2);
        if (!Version.TryParse(pieces[0], out var version))
        {
            return null;
        }
        return (version, pieces.Length == 2 ? pieces[1] : string.Empty);
    }

    private static int ComparePreRelease(string left, string right)
    {
        // Numeric parts compare as numbers, so "rc.10" beats "rc.9"; other parts compare ordinally
        // ignoring case, and a shorter prefix ranks lower.
        var leftParts = left.Split(['.', '-']);
        var rightParts = right.Split(['.', '-']);
        for (var index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
        {
            if (index >= leftParts.Length)
            {
                return -1;
            }
            if (index >= rightParts.Length)
            {
                return 1;
            }
            var leftNumeric = int.TryParse(leftParts[index], out var leftNumber);
            var rightNumeric = int.TryParse(rightParts[index], out var rightNumber);
            var comparison = leftNumeric && rightNumeric
                ? leftNumber.CompareTo(rightNumber)
                : string.Compare(leftParts[index], rightParts[index],
                    StringComparison.OrdinalIgnoreCase);
            if (comparison != 0)
            {
                return comparison;
            }
        }
        return 0;
    }
}

#if !NET
/// <summary>
/// .NET Framework 4.8 has no ImportFromPem. A P-256 SubjectPublicKeyInfo is 91 bytes ending in the
/// uncompressed point 04 || X || Y; anything else, private keys included, is refused.
/// </summary>
internal static class EcdsaPemImport
{
    public static void ImportFromPem(this ECDsa key, string pem)
    {
        var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Select(x => x.Trim()).Where(x => !x.StartsWith("-----", StringComparison.Ordinal))));
        if (der.Length != 91 || der[26] != 4)
            throw new CryptographicException("P-256 공개키 PEM 형식이 아닙니다.");
        key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = der.Skip(27).Take(32).ToArray(), Y = der.Skip(59).ToArray() } });
    }
}
#endif
