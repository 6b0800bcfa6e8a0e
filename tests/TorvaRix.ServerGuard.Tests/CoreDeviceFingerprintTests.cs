/*
 * Checks that a device fingerprint is the uppercase hex SHA-256 of the trimmed, upper-cased
 * machine GUID, optionally followed by a pipe and the installation ID, and that blank inputs
 * throw. A GUID installation ID in N, B or D form, with or without stray spaces or upper case,
 * becomes the same 32-digit N spelling, while a non-GUID ID is only trimmed and upper-cased.
 */
using System.Security.Cryptography;
using System.Text;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CoreDeviceFingerprintTests
{
    private const string MachineGuid = "5f0c2a9e-8d4b-4c1e-9a7f-2b3c4d5e6f70";
    private static readonly Guid Installation = Guid.Parse("0d9e8f7a-6b5c-4d3e-8f1a-2b3c4d5e6f7a");

    /// <summary>
    /// Convert.ToHexString returns uppercase hex, so these expected values match only an uppercase
    /// fingerprint.
    /// </summary>
    private static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public void FingerprintHashesTheMachineAndInstallationIdsInOneSpelling()
    {
        var expected = Sha256Hex(MachineGuid.ToUpperInvariant() + "|" + Installation.ToString("N").ToUpperInvariant());

        Assert.Equal(expected, DeviceFingerprint.CreateFromMachineGuidAndInstallationId(MachineGuid, Installation.ToString("N")));
        Assert.Equal(expected, DeviceFingerprint.CreateFromMachineGuidAndInstallationId(" " + MachineGuid.ToUpperInvariant(), Installation.ToString("B")));
        Assert.Equal(expected, DeviceFingerprint.CreateFromMachineGuidAndInstallationId(MachineGuid, Installation.ToString("D").ToUpperInvariant() + " "));
        // " portable-1 " is not a GUID, so it is kept as text: trimmed and upper-cased to
        // "PORTABLE-1".
        Assert.Equal(Sha256Hex(MachineGuid.ToUpperInvariant() + "|PORTABLE-1"), DeviceFingerprint.CreateFromMachineGuidAndInstallationId(MachineGuid, " portable-1 "));
        // With no installation ID, the digest covers the machine GUID alone and no pipe is added.
        Assert.Equal(Sha256Hex(MachineGuid.ToUpperInvariant()), DeviceFingerprint.CreateFromMachineGuid(" " + MachineGuid + " "));
    }

    [Fact]
    public void BlankIdentifiersAreRefused()
    {
        Assert.Throws<ArgumentException>(() => DeviceFingerprint.CreateFromMachineGuid(" "));
        Assert.Throws<ArgumentException>(() => DeviceFingerprint.CreateFromMachineGuidAndInstallationId("", "id"));
        Assert.Throws<ArgumentException>(() => DeviceFingerprint.CreateFromMachineGuidAndInstallationId(MachineGuid, " "));
    }
}
