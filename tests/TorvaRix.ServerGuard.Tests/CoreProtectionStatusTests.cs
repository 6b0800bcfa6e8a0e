/*
 * ProtectionStatusEvaluator turns each component's state into a snapshot whose status is normal,
 * warning or critical, and Combine merges the component snapshots into one overall snapshot
 * stamped with a time. The tests call these static methods directly through the using static
 * import and fix Now, so every age is exact.
 */
using TorvaRix.ServerGuard.Core;
using static TorvaRix.ServerGuard.Core.ProtectionStatusEvaluator;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CoreProtectionStatusTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Combine looks only at the status, so the name and detail are placeholders.
    /// </summary>
    private static ProtectionComponentSnapshot Part(string status) => new("part", status, "", Now);

    [Fact]
    public void CombinedStatusIsTheWorstPartAndUnknownCountsAsWarning()
    {
        // The overall status is the worst part: critical beats warning, which beats normal; null
        // parts are skipped and "unknown" ranks as warning.
        var snapshot = Combine(Now, Part("normal"), Part("warning"), Part("critical"), Part("normal"), Part("normal"));

        Assert.Equal("critical", snapshot.OverallStatus);
        Assert.Equal("warning", Combine(Now, Part("normal"), null, null, null, null, rdp: Part("unknown")).OverallStatus);
        Assert.Equal("normal", Combine(Now, Part("normal"), Part("normal"), null, null, null).OverallStatus);
    }

    /// <summary>
    /// A missing state is critical and status text is matched without case. With every category
    /// enabled, a reading 11 minutes old is critical but one 1 minute old is normal; 26 of 27
    /// categories, or a required count of zero, is also critical.
    /// </summary>
    [Theory]
    [InlineData(null, 0, 0, 0, "critical")]
    [InlineData("enabled", 11, 27, 27, "critical")]
    [InlineData("Remediated", 1, 27, 27, "normal")]
    [InlineData("enabled", 1, 26, 27, "critical")]
    [InlineData("enabled", 1, 0, 0, "critical")]
    public void AuditPolicyState(string? status, int minutesOld, int enabled, int required, string expected)
    {
        var state = status is null ? null : new WindowsAuditPolicyState(status, true, Now.AddMinutes(-minutesOld), null, "", EnabledCount: enabled, RequiredCount: required);
        Assert.Equal(expected, Audit(state, Now).Status);
    }

    [Fact]
    public void IpBlockingIsCriticalOnlyForActiveUnverifiedBlocksOrAReadError()
    {
        // Only the expiry, permanence and rule-verified flag vary here; the other arguments are
        // fixed.
        TemporaryIpBlock Block(DateTimeOffset expires, bool permanent, bool verified) =>
            new("198.51.100.20", Now.AddDays(-1), expires, 5, "rule", IsPermanent: permanent, RuleVerified: verified);

        // A block that expires exactly at Now counts as inactive, so leaving it unverified is
        // fine; a verified active block is normal too.
        Assert.Equal("normal", IpBlocking([Block(Now, false, false), Block(Now.AddHours(1), false, true)], Now).Status);
        // A permanent block stays active whatever its expiry, so an unverified rule is critical. A
        // read error passed as the third argument is critical even with no blocks.
        Assert.Equal("critical", IpBlocking([Block(Now.AddDays(-1), true, false)], Now).Status);
        Assert.Equal("critical", IpBlocking([], Now, "locked").Status);
    }

    /// <summary>
    /// A missing state is critical, "Protected" matches without case and is normal, "detected" is
    /// critical, and other statuses such as "observed" or "stopped" are warnings.
    /// </summary>
    [Theory]
    [InlineData(null, "critical")]
    [InlineData("Protected", "normal")]
    [InlineData("detected", "critical")]
    [InlineData("observed", "warning")]
    [InlineData("stopped", "warning")]
    public void RansomwareState(string? status, string expected)
    {
        var state = status is null ? null : new RansomwareProtectionState(status, ["C:\\Data"], 0, Now, null, "");
        Assert.Equal(expected, Ransomware(state, Now).Status);
    }

    /// <summary>
    /// An unmanaged firewall is normal even with a read error. A disabled firewall is normal when
    /// its three trailing flags are all false and critical when one is null. When the policy
    /// ensures the public profile is on, a null flag is critical even in audit mode. Otherwise a
    /// read error is critical, and missing rules are a warning in audit mode but critical in
    /// enforce mode.
    /// </summary>
    [Theory]
    [InlineData("unmanaged-with-error", "normal")]
    [InlineData("disabled-all-off", "normal")]
    [InlineData("disabled-one-unknown", "critical")]
    [InlineData("ensure-profile-unknown", "critical")]
    [InlineData("read-error", "critical")]
    [InlineData("audit-rules-missing", "warning")]
    [InlineData("enforce-rules-missing", "critical")]
    [InlineData("enforce-rules-complete", "normal")]
    public void FirewallChecksTakePrecedenceInOrder(string scenario, string expected)
    {
        FirewallProtectionPolicy off = new(ProtectionManagementMode.Disabled);
        var snapshot = scenario switch
        {
            "unmanaged-with-error" => Firewall(EnforcementMode.Enforce, 0, 3, Now, "com failed", new(ProtectionManagementMode.Unmanaged)),
            "disabled-all-off" => Firewall(EnforcementMode.Enforce, 0, 3, Now, null, off, null, false, false, false),
            "disabled-one-unknown" => Firewall(EnforcementMode.Enforce, 0, 3, Now, null, off, null, false, null, false),
            "ensure-profile-unknown" => Firewall(EnforcementMode.Audit, 3, 3, Now, null, new FirewallProtectionPolicy(EnsurePublicProfileEnabled: true), true, true, true, null),
            "read-error" => Firewall(EnforcementMode.Audit, 3, 3, Now, "com failed"),
            "audit-rules-missing" => Firewall(EnforcementMode.Audit, 2, 3, Now),
            "enforce-rules-missing" => Firewall(EnforcementMode.Enforce, 2, 3, Now),
            _ => Firewall(EnforcementMode.Enforce, 3, 3, Now, null, new FirewallProtectionPolicy()),
        };
        Assert.Equal(expected, snapshot.Status);
    }

    /// <summary>
    /// An "unavailable" Defender is normal under an unmanaged policy, while "error" and
    /// "remediation-failed" are critical. Real-time protection being off is critical only when the
    /// policy enforces, and normal with no policy.
    /// </summary>
    [Theory]
    [InlineData("unavailable", true, ProtectionManagementMode.Unmanaged, "normal")]
    [InlineData("error", true, null, "critical")]
    [InlineData("remediation-failed", true, null, "critical")]
    [InlineData("ok", false, ProtectionManagementMode.Enforce, "critical")]
    [InlineData("ok", false, null, "normal")]
    [InlineData("ok", true, ProtectionManagementMode.Audit, "normal")]
    public void DefenderTelemetry(string status, bool realtime, ProtectionManagementMode? policyMode, string expected)
    {
        var telemetry = new DefenderProtectionTelemetry(status, "", null, null, "", true, realtime, true);
        var policy = policyMode is { } mode ? new DefenderProtectionPolicy(mode) : null;
        Assert.Equal(expected, Defender(telemetry, policy, Now).Status);
    }

    /// <summary>
    /// Only the first alert carries the age. Three alerts with the oldest at 30 minutes give a
    /// warning and at 61 minutes are critical; 500 alerts are critical whatever their age, and a
    /// read error is critical with an empty list.
    /// </summary>
    [Theory]
    [InlineData(0, 0, null, "normal")]
    [InlineData(3, 30, null, "warning")]
    [InlineData(3, 61, null, "critical")]
    [InlineData(500, 0, null, "critical")]
    [InlineData(0, 0, "corrupt", "critical")]
    public void AlertOutboxBacklog(int count, int oldestMinutes, string? readError, string expected)
    {
        var pending = Enumerable.Range(0, count)
            .Select(i => new PendingSecurityAlert(i.ToString(), new AgentSecurityAlert("high", "t", "m"), Now.AddMinutes(i == 0 ? -oldestMinutes : 0)))
            .ToArray();
        Assert.Equal(expected, Outbox(pending, Now, readError).Status);
    }

    /// <summary>
    /// With no RDP policy a stored state is normal. Under an enforcing policy, a missing state or
    /// "applying" is a warning and "rolled-back" is critical.
    /// </summary>
    [Theory]
    [InlineData(null, "confirmed", "normal")]
    [InlineData(ProtectionManagementMode.Enforce, null, "warning")]
    [InlineData(ProtectionManagementMode.Enforce, "rolled-back", "critical")]
    [InlineData(ProtectionManagementMode.Enforce, "applying", "warning")]
    public void RdpState(ProtectionManagementMode? policyMode, string? status, string expected)
    {
        var policy = policyMode is { } mode ? new RdpProtectionPolicy(mode, AllowedSourceRanges: ["198.51.100.0/24"]) : null;
        var state = status is null ? null : new RdpProtectionState(status, Now, 33891);
        Assert.Equal(expected, Rdp(state, policy, Now).Status);
    }

    /// <summary>
    /// Up to 120 seconds old is normal and fresh, 121 to 600 seconds is a warning, and past 600
    /// seconds is critical; IsFresh uses the same 120-second edge.
    /// </summary>
    [Theory]
    [InlineData(120, "normal")]
    [InlineData(121, "warning")]
    [InlineData(600, "warning")]
    [InlineData(601, "critical")]
    public void SnapshotFreshness(int ageSeconds, string expected)
    {
        var snapshot = Combine(Now.AddSeconds(-ageSeconds), null, null, null, null, null);
        Assert.Equal(expected, FreshnessStatus(snapshot, Now));
        Assert.Equal(ageSeconds <= 120, IsFresh(snapshot, Now));
    }
}
