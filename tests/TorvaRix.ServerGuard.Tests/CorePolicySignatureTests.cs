using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CorePolicySignatureTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Key.ExportSubjectPublicKeyInfoPem();
    private static readonly DateTimeOffset Issued = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    // The signed bytes of the older layouts, written out here so a change to them is caught.
    private static readonly JsonSerializerOptions Canonical = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    private static GuardPolicyDocument Policy(int schema = 1) =>
        new("2026.12.01-1", EnforcementMode.Enforce, ["198.51.100.7"], [3389, 445], 5, 10, 24, Issued, Issued.AddDays(30),
            PolicySchemaVersion: schema);

    private static object Layout(string name, GuardPolicyDocument p) => name switch
    {
        "legacy" => new { p.Version, p.Mode, p.AllowedManagementIps, p.ProtectedTcpPorts, p.AuditFailureThreshold, p.AuditFailureWindowMinutes, p.TemporaryBlockHours, p.IssuedAt, p.ExpiresAt },
        "interactive" => new { p.Version, p.Mode, p.AllowedManagementIps, p.ProtectedTcpPorts, p.AuditFailureThreshold, p.AuditFailureWindowMinutes, p.TemporaryBlockHours, p.IssuedAt, p.ExpiresAt, p.AutoRemediateAuditPolicy },
        "protection" => new { p.Version, p.Mode, p.AllowedManagementIps, p.ProtectedTcpPorts, p.AuditFailureThreshold, p.AuditFailureWindowMinutes, p.TemporaryBlockHours, p.IssuedAt, p.ExpiresAt, p.AutoRemediateAuditPolicy, p.AllowedInteractiveAccountSids, p.AlertOnUnauthorizedInteractiveLogon },
        "rdp" => new { p.Version, p.Mode, p.AllowedManagementIps, p.ProtectedTcpPorts, p.AuditFailureThreshold, p.AuditFailureWindowMinutes, p.TemporaryBlockHours, p.IssuedAt, p.ExpiresAt, p.AutoRemediateAuditPolicy, p.AllowedInteractiveAccountSids, p.AlertOnUnauthorizedInteractiveLogon, p.PolicySchemaVersion, p.Firewall, p.Defender, p.ProtectionNotifications },
        "trusted" => new { p.Version, p.Mode, p.AllowedManagementIps, p.ProtectedTcpPorts, p.AuditFailureThreshold, p.AuditFailureWindowMinutes, p.TemporaryBlockHours, p.IssuedAt, p.ExpiresAt, p.AutoRemediateAuditPolicy, p.AllowedInteractiveAccountSids, p.AlertOnUnauthorizedInteractiveLogon, p.PolicySchemaVersion, p.Firewall, p.Defender, p.ProtectionNotifications, p.Rdp },
        _ => throw new ArgumentOutOfRangeException(nameof(name))
    };

    [Fact]
    public void SignedPolicyVerifiesAndAnyChangeOrOtherKeyFails()
    {
        var policy = Policy(2) with { Firewall = new FirewallProtectionPolicy(), Defender = new DefenderProtectionPolicy() };
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var envelope = GuardPolicySignature.Sign(policy, " key-1 ", Key.ExportPkcs8PrivateKeyPem());

        Assert.Equal("key-1", envelope.KeyId);
        Assert.True(GuardPolicySignature.Verify(envelope, PublicKey));
        Assert.False(GuardPolicySignature.Verify(envelope with { Policy = policy with { AllowedManagementIps = ["198.51.100.0/24"] } }, PublicKey));
        Assert.False(GuardPolicySignature.Verify(envelope with { Policy = policy with { Defender = new DefenderProtectionPolicy(ProtectionManagementMode.Unmanaged) } }, PublicKey));
        Assert.False(GuardPolicySignature.Verify(envelope, other.ExportSubjectPublicKeyInfoPem()));
    }

    // An old signature covers the policy as long as what its layout lacked is at the implied
    // value; the second case of each layout changes one such field and must be refused.
    [Theory]
    [InlineData("legacy", 1, "", true)]
    [InlineData("legacy", 1, "no-alert", false)]
    [InlineData("interactive", 1, "", true)]
    [InlineData("interactive", 1, "no-alert", false)]
    [InlineData("protection", 1, "", true)]
    [InlineData("protection", 1, "schema-2", false)]
    [InlineData("rdp", 4, "", true)]
    [InlineData("rdp", 4, "rdp", false)]
    [InlineData("trusted", 4, "", true)]
    [InlineData("trusted", 4, "trusted", false)]
    public void OlderSignedLayoutsVerifyOnlyUnderTheirConditions(string layout, int schema, string change, bool expected)
    {
        var signed = Policy(schema);
        var signature = Convert.ToBase64String(Key.SignData(JsonSerializer.SerializeToUtf8Bytes(Layout(layout, signed), Canonical), HashAlgorithmName.SHA256));
        var presented = change switch
        {
            "no-alert" => signed with { AlertOnUnauthorizedInteractiveLogon = false },
            "schema-2" => signed with { PolicySchemaVersion = 2 },
            "rdp" => signed with { Rdp = new RdpProtectionPolicy() },
            "trusted" => signed with { TrustedProcesses = new TrustedProcessPolicy() },
            _ => signed
        };

        var envelope = new SignedGuardPolicy("key-1", GuardPolicySignature.Algorithm, presented, signature);

        Assert.Equal(expected, GuardPolicySignature.Verify(envelope, PublicKey));
    }

    [Theory]
    [InlineData("auto-remediate-in-audit")]
    [InlineData("rdp-below-schema-3")]
    [InlineData("rdp-enforce-without-ranges")]
    [InlineData("rdp-port-443")]
    [InlineData("disabled-firewall-ensures-rules")]
    [InlineData("notification-interval-5s")]
    [InlineData("expiry-at-issue")]
    [InlineData("port-0")]
    public void InvalidPoliciesAreNeverSigned(string fault)
    {
        var policy = fault switch
        {
            "auto-remediate-in-audit" => Policy() with { Mode = EnforcementMode.Audit, AutoRemediateAuditPolicy = true },
            "rdp-below-schema-3" => Policy(2) with { Rdp = new RdpProtectionPolicy() },
            "rdp-enforce-without-ranges" => Policy(3) with { Rdp = new RdpProtectionPolicy(ProtectionManagementMode.Enforce) },
            "rdp-port-443" => Policy(3) with { Rdp = new RdpProtectionPolicy(DesiredPort: 443) },
            "disabled-firewall-ensures-rules" => Policy(2) with { Firewall = new FirewallProtectionPolicy(ProtectionManagementMode.Disabled) },
            "notification-interval-5s" => Policy(2) with { ProtectionNotifications = new ProtectionNotificationPolicy(ConfirmationIntervalSeconds: 5) },
            "expiry-at-issue" => Policy() with { ExpiresAt = Issued },
            _ => Policy() with { ProtectedTcpPorts = [0] }
        };

        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Sign(policy, "key-1", Key.ExportPkcs8PrivateKeyPem()));
    }

    [Fact]
    public void MalformedEnvelopesThrowInsteadOfVerifying()
    {
        var envelope = GuardPolicySignature.Sign(Policy(), "key-1", Key.ExportPkcs8PrivateKeyPem());

        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Verify(envelope with { Algorithm = "ecdsa-p256-sha256" }, PublicKey));
        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Verify(envelope with { KeyId = " " }, PublicKey));
        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Verify(envelope with { Signature = "not base64!" }, PublicKey));
        Assert.Throws<InvalidOperationException>(() => GuardPolicySignature.Verify(envelope, ""));
    }
}
