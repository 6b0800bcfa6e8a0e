/*
 * Tests the pure decision helpers of the agent workers, none of which need the data directory.
 * They cover logon failure thresholds, block durations and reasons, matching failures with
 * credential validation events, orphaned firewall rule names, and protected folder discovery. They
 * also cover the agent's own path exclusions, tray launch arguments, notifier timing, firewall
 * rule comparison, Defender repair gating and the status collection delay. All times are offsets
 * from the fixed Now.
 */
using TorvaRix.ServerGuard.Agent;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class AgentRuleTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A failure from one fixed address at Now plus the offset. The defaults are logon type 3 for
    /// user admin, with no credential validation match.
    /// </summary>
    private static AuditFailureObservation Failure(string? status, string logonType = "3", bool matched = false, string user = "admin", int secondsLater = 0) =>
        new(1, Now.AddSeconds(secondsLater), "203.0.113.9", user, logonType, status, matched);

    [Fact]
    public void FailureThresholdsFirstBlockAndReasonsFollowTheWindowsStatus()
    {
        // Some statuses lower the configured threshold of 5 to 1 or 2, and the status is trimmed
        // and compared without regard to case. A null status keeps the configured value, and a
        // configured 0 still gives 1.
        Assert.Equal(1, AuditDefenseWorker.EffectiveFailureThreshold(Failure("0xC0000064"), 5));
        Assert.Equal(1, AuditDefenseWorker.EffectiveFailureThreshold(Failure(" 0xc0000072 "), 5));
        Assert.Equal(2, AuditDefenseWorker.EffectiveFailureThreshold(Failure("0xc000006a"), 5));
        Assert.Equal(5, AuditDefenseWorker.EffectiveFailureThreshold(Failure(null), 5));
        Assert.Equal(1, AuditDefenseWorker.EffectiveFailureThreshold(Failure("0xc000006a"), 0));

        // The status that blocks after one failure gets a one-hour first block, while the other
        // gets the configured 24 hours.
        Assert.Equal(TimeSpan.FromHours(1), AuditDefenseWorker.FirstBlockDuration(Failure("0xc0000064"), 24));
        Assert.Equal(TimeSpan.FromHours(24), AuditDefenseWorker.FirstBlockDuration(Failure("0xc000006a"), 24));

        // Checks come in order: spray when flagged, then credential validation when matched, then
        // reasons by status, then by logon type (10 rdp, 3 network, anything else repeated).
        Assert.Equal("password-spray", AuditDefenseWorker.DescribeBlockReason(Failure("0xc0000064", matched: true), true));
        Assert.Equal("credential-validation-failure", AuditDefenseWorker.DescribeBlockReason(Failure("0xc0000064", matched: true), false));
        Assert.Equal("disabled-account-logon-failure", AuditDefenseWorker.DescribeBlockReason(Failure("0xc0000072"), false));
        Assert.Equal("unknown-account-logon-failure", AuditDefenseWorker.DescribeBlockReason(Failure("0xc0000064"), false));
        Assert.Equal("rdp-logon-failure", AuditDefenseWorker.DescribeBlockReason(Failure("0xc000006a", "10"), false));
        Assert.Equal("network-logon-failure", AuditDefenseWorker.DescribeBlockReason(Failure("0xc000006a"), false));
        Assert.Equal("repeated-logon-failure", AuditDefenseWorker.DescribeBlockReason(Failure("0xc000006a", "2"), false));
    }

    [Fact]
    public void CredentialValidationCorrelatesByAccountTimeAndStatus()
    {
        var failures = new[] { Failure("0xc000006a") };
        // Runs one failure against one validation event, using a 10-second window.
        bool Matched(int seconds, string account, string? status) =>
            AuditDefenseWorker.CorrelateFailures(failures, [(Now.AddSeconds(seconds), account, status)], TimeSpan.FromSeconds(10))[0].CredentialValidationMatched;

        // The window includes both edges: 8 and -10 seconds match, 11 does not. Accounts compare
        // without regard to case. An event status must equal the failure's status ignoring case,
        // and a null event status is accepted.
        Assert.True(Matched(8, "ADMIN", null));
        Assert.True(Matched(-10, "admin", "0xC000006A"));
        Assert.False(Matched(11, "admin", null));
        Assert.False(Matched(2, "admin", "0xc0000064"));
        Assert.False(Matched(2, "guest", null));
    }

    [Fact]
    public void OnlyCanonicalAuditBlockRulesWithoutAnActiveBlockAreOrphans()
    {
        const string prefix = "TorvaRix Server Guard - Audit Block - ";
        // Only the second address is left. The first has an active block and its duplicate
        // collapses, while Self-Test, ::1 and rules without the prefix never count, and the
        // invalid active entry is ignored.
        var orphans = AuditDefenseWorker.FindOrphanedAuditBlockRuleNames(
            [prefix + "198.51.100.1", prefix + "198.51.100.2", prefix + "198.51.100.2", prefix + "Self-Test", prefix + "::1", "Other rule"],
            ["198.51.100.1", "not-an-ip"]);

        Assert.Equal([prefix + "198.51.100.2"], orphans);
    }

    [Fact]
    public void ProtectedFoldersComeFromSettingsAndSafeNamesOnFixedDrives()
    {
        var root = Path.Combine(Path.GetTempPath(), "sg-folders-" + Guid.NewGuid().ToString("N"));
        var configured = Directory.CreateDirectory(Path.Combine(root, "configured")).FullName;
        var vendor = Directory.CreateDirectory(Path.Combine(root, "ELVATRO")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "a", "b"));
        try
        {
            // The configured folder is kept, while the blank and missing ones are dropped. Each
            // name is looked for under every drive root without regard to case and found once.
            // Names with .. or a separator, empty names, and the empty drive root are skipped.
            var options = new RansomwareProtectionOptions
            {
                ProtectedFolders = [configured, " ", Path.Combine(root, "missing")],
                ProtectedFolderNames = ["ELVATRO", "elvatro", "..", "a/b", ""],
            };
            Assert.Equal([configured, vendor], RansomwareProtectionWorker.DiscoverProtectedFolders(options, [root, ""], Directory.Exists));

            // With auto-discovery off, only the configured folders remain.
            options.AutoDiscoverFixedDrives = false;
            Assert.Equal([configured], RansomwareProtectionWorker.DiscoverProtectedFolders(options, [root], Directory.Exists));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void AgentOwnWritesAreExcludedAndBurstRecoversAfterAQuietPeriod()
    {
        var product = Path.Combine(Path.GetTempPath(), "product");
        var state = Path.Combine(Path.GetTempPath(), "state");
        // The product directory is passed twice, and the duplicate changes nothing.
        var exclusions = RansomwareProtectionWorker.BuildOperationalExclusions(product, state, product);

        Assert.True(RansomwareProtectionWorker.IsExcludedOperationalPath(Path.Combine(product, "Logs", "agent-20261215.log"), exclusions));
        Assert.True(RansomwareProtectionWorker.IsExcludedOperationalPath(Path.Combine(state, "sub", "x.json"), exclusions));
        // A forward slash is treated the same as the platform separator.
        Assert.True(RansomwareProtectionWorker.IsExcludedOperationalPath(product + "/runtime.dll", exclusions));
        // A sibling folder that only shares a name prefix is not inside state, so matching goes by
        // whole path segments.
        Assert.False(RansomwareProtectionWorker.IsExcludedOperationalPath(state + "-other/x.json", exclusions));

        var quiet = TimeSpan.FromSeconds(30);
        // MinValue means no event was seen, so there is no recovery. 29 seconds is too soon, and
        // exactly 30 recovers.
        Assert.False(RansomwareProtectionWorker.ShouldRecoverBurst(DateTimeOffset.MinValue, Now, quiet));
        Assert.False(RansomwareProtectionWorker.ShouldRecoverBurst(Now.AddSeconds(-29), Now, quiet));
        Assert.True(RansomwareProtectionWorker.ShouldRecoverBurst(Now.AddSeconds(-30), Now, quiet));
    }

    [Fact]
    public void TrayIsLaunchedPortableOnlyBesideThePortableLauncher()
    {
        var install = Path.Combine(Path.GetTempPath(), "sg-install-" + Guid.NewGuid().ToString("N"));
        var runtime = Directory.CreateDirectory(Path.Combine(install, "runtime")).FullName;
        try
        {
            // The portable launcher is looked for in the parent of runtime. Without it, the tray
            // is launched as installed only.
            Assert.Equal("--installed", TrayWatchdogWorker.ResolveTrayLaunch(runtime).Arguments);
            File.WriteAllText(Path.Combine(install, "TorvaRix.ServerGuard.Portable.exe"), "");
            // With the launcher present, portable mode points at State under the install root. A
            // trailing separator on runtime yields the same parent.
            Assert.Equal($"--installed --portable --portable-data-directory \"{Path.Combine(install, "State")}\"",
                TrayWatchdogWorker.ResolveTrayLaunch(runtime + Path.DirectorySeparatorChar).Arguments);
        }
        finally { Directory.Delete(install, true); }

        // Two minutes exactly between the two times defers the restart, and one second more does
        // not.
        Assert.True(TrayWatchdogWorker.ShouldDeferRestart(Now, Now.AddMinutes(2)));
        Assert.False(TrayWatchdogWorker.ShouldDeferRestart(Now, Now.AddMinutes(2).AddSeconds(1)));
    }

    [Fact]
    public void NotifierConfirmsAtIntervalsThenRepeatsAndReportsRecovery()
    {
        var policy = new ProtectionNotificationPolicy(ConfirmationCount: 3, ConfirmationIntervalSeconds: 30, RepeatMinutes: 60);
        ProtectionComplianceNotifier.Tracking? tracking = null;
        string? Observe(int seconds, string status = "critical")
        {
            // Feeds one snapshot at the offset and keeps the returned tracking for the next call.
            var (next, alert) = ProtectionComplianceNotifier.Decide(tracking, new ProtectionComponentSnapshot("rdp", status, "s", Now.AddSeconds(seconds)), policy);
            tracking = next;
            return alert;
        }

        // Observations count only 30 or more seconds apart, so 0, 30 and 60 make three and 10 is
        // skipped. The third brings the problem alert.
        Assert.Null(Observe(0));
        Assert.Null(Observe(10)); // too soon to count
        Assert.Null(Observe(30));
        Assert.Equal("problem", Observe(60));
        // After the alert, 120 stays silent and a reminder follows one hour after the problem,
        // which makes two alerts.
        Assert.Null(Observe(120));
        Assert.Equal("reminder", Observe(60 + 3600));
        Assert.Equal(2, tracking!.AlertCount);
        // Moving to warning ends the tracking and sends a recovery notice.
        Assert.Equal("recovery", Observe(3700, "warning"));
        Assert.Null(tracking);

        // A new critical run is cleared before it ever alerts, so no recovery notice follows.
        Assert.Null(Observe(4000));
        Assert.Null(Observe(4030, "normal")); // never alerted, so no recovery notice
        // This tracking has already alerted once, but NotifyRecovery false suppresses the recovery
        // notice.
        tracking = new ProtectionComplianceNotifier.Tracking("rdp|critical", Now, 3, Now, Now, 1);
        Assert.Null(ProtectionComplianceNotifier.Decide(tracking, new ProtectionComponentSnapshot("rdp", "normal", "s", Now), policy with { NotifyRecovery = false }).Alert);
    }

    [Fact]
    public void FirewallRulesAreEnsuredOnlyUnderEnforceAndComparedWithTheNativeRead()
    {
        // Rules are ensured only in Enforce mode. A null policy allows it, while a present policy
        // needs Enforce mode and EnsureExternalFileSharingRules left on. The default policy does
        // not have Enforce mode.
        Assert.True(ExternalFileSharingFirewallWorker.ShouldEnsureRules(EnforcementMode.Enforce, null));
        Assert.True(ExternalFileSharingFirewallWorker.ShouldEnsureRules(EnforcementMode.Enforce, new FirewallProtectionPolicy(ProtectionManagementMode.Enforce)));
        Assert.False(ExternalFileSharingFirewallWorker.ShouldEnsureRules(EnforcementMode.Audit, new FirewallProtectionPolicy(ProtectionManagementMode.Enforce)));
        Assert.False(ExternalFileSharingFirewallWorker.ShouldEnsureRules(EnforcementMode.Enforce, new FirewallProtectionPolicy()));
        Assert.False(ExternalFileSharingFirewallWorker.ShouldEnsureRules(EnforcementMode.Enforce, new FirewallProtectionPolicy(ProtectionManagementMode.Enforce, EnsureExternalFileSharingRules: false)));

        // The audit JSON maps ValidRules to the rule count, StartType Automatic to Auto, and the
        // profile flags to the runtime state.
        var audit = ExternalFileSharingFirewallWorker.ParseAuditSnapshot(
            "{\"ValidRules\":3,\"ServiceRunning\":true,\"StartType\":\"Automatic\",\"Domain\":true,\"Private\":true,\"Public\":false}", Now);
        var runtime = new FirewallRuntimeState(true, true, true, false, "Auto");
        Assert.Equal(new FirewallAuditSnapshot(runtime, 3, Now), audit);
        // A match needs the same runtime state and a native count equal to the audited count. With
        // no audit snapshot the result is native, with the native count.
        Assert.Equal("matched", ExternalFileSharingFirewallWorker.Compare(new(runtime, 3, 3), audit, Now).Status);
        Assert.Equal("mismatch", ExternalFileSharingFirewallWorker.Compare(new(runtime with { PublicEnabled = true }, 3, 3), audit, Now).Status);
        Assert.Equal("mismatch", ExternalFileSharingFirewallWorker.Compare(new(runtime, 2, 3), audit, Now).Status);
        Assert.Equal(("native", 2), ExternalFileSharingFirewallWorker.Compare(new(runtime, 2, 3), null, Now) is var c ? (c.Status, c.NativeRules) : default);

        var udp = ExternalFileSharingFirewallWorker.RequiredRules.Single(x => x.Protocol == "UDP");
        // Port order and spaces don't matter. Protocol 17 (UDP) and remote addresses equal to
        // ExternalRemoteAddresses are required, so Internet and * both fail.
        Assert.True(NativeFirewallShadowProbe.RuleShapeMatches(true, 1, 0, 17, "138, 137", ExternalFileSharingFirewallWorker.ExternalRemoteAddresses, udp));
        Assert.False(NativeFirewallShadowProbe.RuleShapeMatches(true, 1, 0, 17, "137,138", "Internet", udp));
        Assert.False(NativeFirewallShadowProbe.RuleShapeMatches(true, 1, 0, 6, "137,138", "*", udp));
    }

    [Fact]
    public void IpBlockRuleMustNameTheSingleAddress()
    {
        Assert.True(NativeFirewallManager.RemoteAddressesContain("198.51.100.1/255.255.255.255", "198.51.100.1"));
        Assert.True(NativeFirewallManager.RemoteAddressesContain("198.51.100.2, 198.51.100.1", "198.51.100.1"));
        Assert.False(NativeFirewallManager.RemoteAddressesContain("198.51.100.0/255.255.255.0", "198.51.100.0"));
        Assert.False(NativeFirewallManager.RemoteAddressesContain("*", "198.51.100.1"));
    }

    [Fact]
    public void DefenderRepairRunsUnderEnforceOncePerBootWhileARestartIsPendingElseEveryThirtyMinutes()
    {
        var policy = new DefenderProtectionPolicy(ProtectionManagementMode.Enforce);
        // Telemetry with antivirus and real-time protection both off.
        var off = new DefenderProtectionTelemetry("normal", null!, null, null, null!, false, false, true);
        var boot = Now.AddHours(-5);
        DefenderRemediationState Previous(bool restart, int minutesAgo) => new("failed", restart, "m", Now.AddMinutes(-minutesAgo), boot.AddMinutes(2));

        // With no earlier attempt a repair runs. Audit mode, or protection that is already on,
        // stops it.
        Assert.True(DefenderRemediationDecision.ShouldAttempt(off, policy, null, Now, boot));
        Assert.False(DefenderRemediationDecision.ShouldAttempt(off, policy with { Mode = ProtectionManagementMode.Audit }, null, Now, boot));
        Assert.False(DefenderRemediationDecision.ShouldAttempt(off with { AntivirusEnabled = true, RealtimeProtectionEnabled = true }, policy, null, Now, boot));
        // A restart-pending failure from the current boot blocks retries even 300 minutes later,
        // but after a newer boot time a retry is allowed at once. Without a pending restart a
        // retry waits 30 minutes: 29 no, 30 yes.
        Assert.False(DefenderRemediationDecision.ShouldAttempt(off, policy, Previous(true, 300), Now, boot));
        Assert.False(DefenderRemediationDecision.ShouldAttempt(off, policy, Previous(false, 29), Now, boot));
        Assert.True(DefenderRemediationDecision.ShouldAttempt(off, policy, Previous(false, 30), Now, boot));
        Assert.True(DefenderRemediationDecision.ShouldAttempt(off, policy, Previous(true, 1), Now, boot.AddHours(1)));
    }

    [Fact]
    public void StatusCollectionWaitsOutTheRestOfTheMinuteWithAFloor()
    {
        // Waits out the rest of the minute: 20 seconds gone leaves 40. At 58 seconds only 2 would
        // be left, which is raised to the 5-second floor.
        Assert.Equal(TimeSpan.FromSeconds(40), ProtectionStatusWorker.NextCollectionDelay(TimeSpan.FromSeconds(20)));
        Assert.Equal(TimeSpan.FromSeconds(5), ProtectionStatusWorker.NextCollectionDelay(TimeSpan.FromSeconds(58)));
    }
}
