/*
 * Exercises GuardPolicySignature: Canonicalize writes a policy as JSON in a fixed field order,
 * Sign validates the policy and signs those bytes with an ECDSA P-256 private key PEM, and Verify
 * checks an envelope against a public key PEM. Verify also accepts signatures over older layouts,
 * each a prefix of the current field order, as long as the fields a layout lacked still hold their
 * implied values. An invalid policy throws instead of being signed, and a malformed envelope
 * throws instead of returning false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CorePolicySignatureTests
{
    /// <summary>
    /// One key pair signs every envelope in this class; PublicKey is its SubjectPublicKeyInfo PEM,
    /// the form Verify receives.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Key.ExportSubjectPublicKeyInfoPem();
    private static readonly DateTimeOffset Issued = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A minimal valid policy: one management IP, ports 3389 and 445, failure threshold 5, a
    /// 10-minute window, 24-hour blocks, and expiry 30 days after issue; the schema defaults to 1.
    /// </summary>
    private static GuardPolicyDocument Policy(int schema = 1) =>
        new("2026.12.01-1", EnforcementMode.Enforce, ["198.51.100.7"], [3389, 445], 5, 10, 24, Issued, Issued.AddDays(30),
            PolicySchemaVersion: schema);

    // Field order of the signed layouts, written out here so a reordered document is caught.
    // Each older layout signed a prefix of it: legacy 9 fields, then 10, 12, 16 and 17 of 18.
    private static readonly string[] SignedOrder =
    [
        "version", "mode", "allowedManagementIps", "protectedTcpPorts", "auditFailureThreshold", "auditFailureWindowMinutes",
        "temporaryBlockHours", "issuedAt", "expiresAt", "autoRemediateAuditPolicy", "allowedInteractiveAccountSids",
        "alertOnUnauthorizedInteractiveLogon", "policySchemaVersion", "firewall", "defender", "protectionNotifications", "rdp",
        "trustedProcesses"
    ];

    /// <summary>
    /// Rebuilds an older layout by cutting the canonical JSON just before the key
    /// SignedOrder[fields] and closing the object; with 9 it cuts before
    /// ",\"autoRemediateAuditPolicy\":", keeping the first nine members. This relies on compact
    /// output with no space between a comma and the next key.
    /// </summary>
    private static byte[] Layout(int fields, GuardPolicyDocument policy)
    {
        var json = Encoding.UTF8.GetString(GuardPolicySignature.Canonicalize(policy));
        return Encoding.UTF8.GetBytes(json[..json.IndexOf($",\"{SignedOrder[fields]}\":", StringComparison.Ordinal)] + "}");
    }

    [Fact]
    public void SignedPolicyVerifiesAndAnyChangeOrOtherKeyFails()
    {
        var policy = Policy(2) with { Firewall = new FirewallProtectionPolicy(), Defender = new DefenderProtectionPolicy() };
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var envelope = GuardPolicySignature.Sign(policy, " key-1 ", Key.ExportPkcs8PrivateKeyPem());

        // Canonicalize emits all eighteen keys even when Rdp and TrustedProcesses are null, which
        // Layout also relies on when it cuts at "rdp" or "trustedProcesses".
        Assert.Equal(SignedOrder, JsonNode.Parse(GuardPolicySignature.Canonicalize(policy))!.AsObject().Select(x => x.Key));
        // Sign trims the key ID before putting it in the envelope.
        Assert.Equal("key-1", envelope.KeyId);
        Assert.True(GuardPolicySignature.Verify(envelope, PublicKey));
        // Changing any signed field, including a nested section's mode, makes verification fail.
        Assert.False(GuardPolicySignature.Verify(envelope with { Policy = policy with { AllowedManagementIps = ["198.51.100.0/24"] } }, PublicKey));
        Assert.False(GuardPolicySignature.Verify(envelope with { Policy = policy with { Defender = new DefenderProtectionPolicy(ProtectionManagementMode.Unmanaged) } }, PublicKey));
        Assert.False(GuardPolicySignature.Verify(envelope, other.ExportSubjectPublicKeyInfoPem()));
    }

    // An old signature covers the policy as long as what its layout lacked is at the implied
    // value; the second case of each layout changes one such field and must be refused.
    [Theory]
    [InlineData(9, 1, "", true)]
    [InlineData(9, 1, "no-alert", false)]
    [InlineData(10, 1, "", true)]
    [InlineData(10, 1, "no-alert", false)]
    [InlineData(12, 1, "", true)]
    [InlineData(12, 1, "schema-2", false)]
    [InlineData(16, 4, "", true)]
    [InlineData(16, 4, "rdp", false)]
    [InlineData(17, 4, "", true)]
    [InlineData(17, 4, "trusted", false)]
    public void OlderSignedLayoutsVerifyOnlyUnderTheirConditions(int layoutFields, int schema, string change, bool expected)
    {
        var signed = Policy(schema);
        // The signature covers only the shortened layout, so Verify must rebuild that same prefix
        // from the presented policy. An alert flag set to false breaks the 9- and 10-field
        // layouts, schema 2 breaks the 12-field layout, an RDP section breaks the 16-field layout
        // and a trusted-process section breaks the 17-field layout.
        var signature = Convert.ToBase64String(Key.SignData(Layout(layoutFields, signed), HashAlgorithmName.SHA256));
        var presented = change switch
        {
            "no-alert" => signed with { AlertOnUnauthorizedInteractiveLogon = false },
            "schema-2" => signed with { PolicySchemaVersion = 2 },
            "rdp" => signed with { Rdp = new RdpProtectionPolicy() },
            "trusted" => signed with { TrustedProcesses = new TrustedProcessPolicy() },
            _ => signed
        };

        // The envelope is built by hand rather than by Sign, so its signature can cover a
        // shortened layout.
        var envelope = new SignedGuardPolicy("key-1", GuardPolicySignature.Algorithm, presented, signature);

        Assert.Equal(expected, GuardPolicySignature.Verify(envelope, PublicKey));
    }

    [Theory]
    [InlineData("auto-remediate-in-audit")]
    [InlineData("rdp-below-schema-3")]
    [InlineData("rdp-enforce-without-ranges")]
    [InlineData("disabled-firewall-ensures-rules")]
    [InlineData("expiry-at-issue")]
    public void InvalidPoliciesAreNeverSigned(string fault)
    {
        // Sign refuses auto-remediation in audit mode, an RDP section below schema 3, an enforcing
        // RDP section with no allowed source ranges, a disabled firewall section left at its other
        // defaults, and an expiry equal to the issue time.
        var policy = fault switch
        {
            "auto-remediate-in-audit" => Policy() with { Mode = EnforcementMode.Audit, AutoRemediateAuditPolicy = true },
            "rdp-below-schema-3" => Policy(2) with { Rdp = new RdpProtectionPolicy() },
            "rdp-enforce-without-ranges" => Policy(3) with { Rdp = new RdpProtectionPolicy(ProtectionManagementMode.Enforce) },
            "disabled-firewall-ensures-rules" => Policy(2) with { Firewall = new FirewallProtectionPolicy(ProtectionManagementMode.Disabled) },
            _ => Policy() with { ExpiresAt = Issued }
        };

        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Sign(policy, "key-1", Key.ExportPkcs8PrivateKeyPem()));
    }

    [Fact]
    public void MalformedEnvelopesThrowInsteadOfVerifying()
    {
        var envelope = GuardPolicySignature.Sign(Policy(), "key-1", Key.ExportPkcs8PrivateKeyPem());

        // Malformed envelope fields throw InvalidDataException: a different algorithm name, a
        // blank key ID or a signature that is not base64. An empty public key throws
        // InvalidOperationException.
        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Verify(envelope with { Algorithm = "ecdsa-p256-sha256" }, PublicKey));
        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Verify(envelope with { KeyId = " " }, PublicKey));
        Assert.Throws<InvalidDataException>(() => GuardPolicySignature.Verify(envelope with { Signature = "not base64!" }, PublicKey));
        Assert.Throws<InvalidOperationException>(() => GuardPolicySignature.Verify(envelope, ""));
    }
}
