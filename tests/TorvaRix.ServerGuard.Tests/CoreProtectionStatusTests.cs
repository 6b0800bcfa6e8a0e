using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CoreProtectionStatusTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    private static ProtectionComponentSnapshot Part(string status) => new("part", status, "", Now);

    [Fact]
    public void CombinedStatusIsTheWorstPartAndUnknownCountsAsWarning()
    {
        var snapshot = ProtectionStatusEvaluator.Combine(Now, Part("normal"), Part("warning"), Part("critical"), Part("normal"), Part("normal"));

        Assert.Equal("critical", snapshot.OverallStatus);
        Assert.Equal("warning", ProtectionStatusEvaluator.Combine(Now, Part("normal"), null, null, null, null, rdp: Part("unknown")).OverallStatus);
        Assert.Equal("normal", ProtectionStatusEvaluator.Combine(Now, Part("normal"), Part("normal"), null, null, null).OverallStatus);
    }

    [Theory]
    [InlineData(null, 0, 0, 0, "critical")]
    [InlineData("enabled", 11, 27, 27, "critical")]
    [InlineData("enabled", 1, 27, 27, "normal")]
    [InlineData("Remediated", 1, 27, 27, "normal")]
    [InlineData("enabled", 1, 26, 27, "critical")]
    [InlineData("enabled", 1, 0, 0, "critical")]
    [InlineData("failed", 1, 27, 27, "critical")]
    public void AuditPolicyState(string? status, int minutesOld, int enabled, int required, string expected)
    {
        var state = status is null ? null : new WindowsAuditPolicyState(status, true, Now.AddMinutes(-minutesOld), null, "", EnabledCount: enabled, RequiredCount: required);
        Assert.Equal(expected, ProtectionStatusEvaluator.Audit(state, Now).Status);
    }

    [Fact]
    public void IpBlockingIsCriticalOnlyForActiveUnverifiedBlocksOrAReadError()
    {
        TemporaryIpBlock Block(DateTimeOffset expires, bool permanent, bool verified) =>
            new("198.51.100.20", Now.AddDays(-1), expires, 5, "rule", IsPermanent: permanent, RuleVerified: verified);

        Assert.Equal("normal", ProtectionStatusEvaluator.IpBlocking([Block(Now, false, false), Block(Now.AddHours(1), false, true)], Now).Status);
        Assert.Equal("critical", ProtectionStatusEvaluator.IpBlocking([Block(Now.AddDays(-1), true, false)], Now).Status);
        Assert.Equal("critical", ProtectionStatusEvaluator.IpBlocking([], Now, "locked").Status);
    }

    [Theory]
    [InlineData(null, "critical")]
    [InlineData("Protected", "normal")]
    [InlineData("detected", "critical")]
    [InlineData("observed", "warning")]
    [InlineData("stopped", "warning")]
    public void RansomwareState(string? status, string expected)
    {
        var state = status is null ? null : new RansomwareProtectionState(status, ["C:\\Data"], 0, Now, null, "");
        Assert.Equal(expected, ProtectionStatusEvaluator.Ransomware(state, Now).Status);
    }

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
        var snapshot = scenario switch
        {
            "unmanaged-with-error" => ProtectionStatusEvaluator.Firewall(EnforcementMode.Enforce, 0, 3, Now, "com failed", new FirewallProtectionPolicy(ProtectionManagementMode.Unmanaged)),
            "disabled-all-off" => ProtectionStatusEvaluator.Firewall(EnforcementMode.Enforce, 0, 3, Now, null, new FirewallProtectionPolicy(ProtectionManagementMode.Disabled), null, false, false, false),
            "disabled-one-unknown" => ProtectionStatusEvaluator.Firewall(EnforcementMode.Enforce, 0, 3, Now, null, new FirewallProtectionPolicy(ProtectionManagementMode.Disabled), null, false, null, false),
            "ensure-profile-unknown" => ProtectionStatusEvaluator.Firewall(EnforcementMode.Audit, 3, 3, Now, null, new FirewallProtectionPolicy(EnsurePublicProfileEnabled: true), true, true, true, null),
            "read-error" => ProtectionStatusEvaluator.Firewall(EnforcementMode.Audit, 3, 3, Now, "com failed"),
            "audit-rules-missing" => ProtectionStatusEvaluator.Firewall(EnforcementMode.Audit, 2, 3, Now),
            "enforce-rules-missing" => ProtectionStatusEvaluator.Firewall(EnforcementMode.Enforce, 2, 3, Now),
            _ => ProtectionStatusEvaluator.Firewall(EnforcementMode.Enforce, 3, 3, Now, null, new FirewallProtectionPolicy()),
        };
        Assert.Equal(expected, snapshot.Status);
    }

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
        Assert.Equal(expected, ProtectionStatusEvaluator.Defender(telemetry, policy, Now).Status);
    }

    [Fact]
    public void DefenderThreatDetailListsOnlyKnownFacts()
    {
        var telemetry = new DefenderProtectionTelemetry("detected", "Trojan:Win32/Test", 1116, null, " ");
        Assert.Equal("위협: Trojan:Win32/Test\nDefender 이벤트: 1116", ProtectionStatusEvaluator.Defender(telemetry, null, Now).LastError);
    }

    [Theory]
    [InlineData(0, 0, "normal")]
    [InlineData(3, 30, "warning")]
    [InlineData(3, 61, "critical")]
    [InlineData(500, 0, "critical")]
    public void AlertOutboxBacklog(int count, int oldestMinutes, string expected)
    {
        var pending = Enumerable.Range(0, count)
            .Select(i => new PendingSecurityAlert(i.ToString(), new AgentSecurityAlert("high", "t", "m"), Now.AddMinutes(i == 0 ? -oldestMinutes : 0)))
            .ToArray();
        Assert.Equal(expected, ProtectionStatusEvaluator.Outbox(pending, Now).Status);
    }

    [Fact]
    public void AlertOutboxReadErrorIsCriticalAndAgeIsShownInHours()
    {
        Assert.Equal("critical", ProtectionStatusEvaluator.Outbox([], Now, "corrupt").Status);
        var old = new PendingSecurityAlert("1", new AgentSecurityAlert("high", "t", "m"), Now.AddMinutes(-90), Attempts: 2);
        var snapshot = ProtectionStatusEvaluator.Outbox([old], Now);
        Assert.Contains("1.5시간", snapshot.Summary);
        Assert.Equal("재시도 항목 1건", snapshot.LastError);
    }

    [Theory]
    [InlineData(null, "confirmed", "normal")]
    [InlineData(ProtectionManagementMode.Enforce, null, "warning")]
    [InlineData(ProtectionManagementMode.Enforce, "confirmed", "normal")]
    [InlineData(ProtectionManagementMode.Audit, "audit-failed", "critical")]
    [InlineData(ProtectionManagementMode.Enforce, "pending", "warning")]
    [InlineData(ProtectionManagementMode.Enforce, "rolled-back", "critical")]
    [InlineData(ProtectionManagementMode.Enforce, "applying", "warning")]
    public void RdpState(ProtectionManagementMode? policyMode, string? status, string expected)
    {
        var policy = policyMode is { } mode ? new RdpProtectionPolicy(mode, AllowedSourceRanges: ["198.51.100.0/24"]) : null;
        var state = status is null ? null : new RdpProtectionState(status, Now, 33891);
        var snapshot = ProtectionStatusEvaluator.Rdp(state, policy, Now);
        Assert.Equal(expected, snapshot.Status);
        if (state is not null && policy is not null) Assert.NotNull(snapshot.ObservedRemoteAddresses);
    }

    [Theory]
    [InlineData(120, "normal")]
    [InlineData(121, "warning")]
    [InlineData(600, "warning")]
    [InlineData(601, "critical")]
    public void SnapshotFreshness(int ageSeconds, string expected)
    {
        var snapshot = ProtectionStatusEvaluator.Combine(Now.AddSeconds(-ageSeconds), null, null, null, null, null);
        Assert.Equal(expected, ProtectionStatusEvaluator.FreshnessStatus(snapshot, Now));
        Assert.Equal(ageSeconds <= 120, ProtectionStatusEvaluator.IsFresh(snapshot, Now));
    }
}
