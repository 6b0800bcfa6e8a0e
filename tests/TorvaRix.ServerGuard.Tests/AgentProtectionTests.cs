/*
 * Tests three parts of the agent's protection reporting, all of which read or write the shared
 * data directory. ProtectionStatusWorker gathers the saved state files into one status snapshot.
 * ProtectionComplianceNotifier sends a confirmed problem through the alert outbox to the central
 * API. ActivePolicyProvider takes trusted process rules from the saved, validated policy.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Agent;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

[Collection(CoreDataDirectoryCollection.Name)]
public sealed class AgentProtectionTests : DataDirectoryTests
{
    [Fact]
    public async Task StatusCollectionWritesTheSnapshotFromStateFilesAndReportsWindowsPartsItCannotRead()
    {
        var now = DateTimeOffset.UtcNow;
        // A healthy ransomware state, which the snapshot must report as normal.
        await RansomwareProtectionStateStore.SaveAsync(new RansomwareProtectionState("protected", ["/data/ELVATRO"], 0, now, null, "ok"));
        Directory.CreateDirectory(TestDirectory);
        // The only block is written with RuleVerified false, and IP blocking comes out critical.
        await File.WriteAllTextAsync(Path.Combine(TestDirectory, "temporary-blocks.json"), JsonSerializer.Serialize(new[]
        {
            new TemporaryIpBlock("203.0.113.7", now, now.AddHours(1), 10, "rule", RuleVerified: false),
        }));
        // One queued alert puts the outbox component at warning.
        await SecurityAlertOutbox.EnqueueAsync(new AgentSecurityAlert("warning", "t", "m"));
        var worker = new ProtectionStatusWorker(NullLogger<ProtectionStatusWorker>.Instance,
            new CentralManagementClient(NullLogger<CentralManagementClient>.Instance), Options.Create(new ProtectionOptions()));

        await worker.CollectAsync(CancellationToken.None);

        var snapshot = await ProtectionStatusSnapshotStore.LoadAsync();
        Assert.NotNull(snapshot);
        Assert.Equal(Path.Combine(TestDirectory, "protection-status.json"), ProtectionStatusSnapshotStore.DefaultPath);
        Assert.Equal(("normal", "critical", "warning"), (snapshot.Ransomware.Status, snapshot.IpBlocking.Status, snapshot.AlertOutbox.Status));
        Assert.Equal("critical", snapshot.OverallStatus);
        // Off Windows the firewall read cannot start and Defender is unavailable: both are reported,
        // and the cycle still completes.
        Assert.Equal("critical", snapshot.Firewall.Status);
        Assert.NotNull(snapshot.Firewall.LastError);
        Assert.Equal("critical", snapshot.Defender!.Status);
    }

    [Fact]
    public async Task ConfirmedProblemAlertGoesThroughTheOutboxToTheCentralApi()
    {
        using var central = new LocalCentral();
        central.Reply("devices/alerts", 200);
        // DPAPI exists on Windows and, off Windows, through the ProtectedData stand-in. Without
        // either the credential cannot be unprotected and the alert must stay queued.
        string? credential = null;
        try { credential = DeviceCredentialProtection.Protect("device-secret"); } catch (PlatformNotSupportedException) { }
        var registration = new ManagementRegistration(central.BaseUrl, "org", "device-1", "server", "fp",
            credential ?? Convert.ToBase64String("not-protected"u8.ToArray()), DateTimeOffset.UtcNow);
        // A critical firewall component. With ConfirmationCount 1, a single observation is enough
        // to send the alert.
        var component = new ProtectionComponentSnapshot("firewall", "critical", "규칙 불완전", DateTimeOffset.UtcNow, "1/3");

        // Evaluates the component, queues the alert in the outbox, and tries to deliver it with
        // the registration's credential.
        await ProtectionComplianceNotifier.EvaluateAndNotifyAsync(component, new ProtectionNotificationPolicy(ConfirmationCount: 1), registration,
            new CentralManagementClient(NullLogger<CentralManagementClient>.Instance), CancellationToken.None);

        if (credential is null)
        {
            // Without a usable credential the alert stays queued, with one delivery attempt
            // counted.
            var pending = Assert.Single(await SecurityAlertOutbox.LoadAsync());
            Assert.Equal(("critical", 1), (pending.Alert.Severity, pending.Attempts));
            return;
        }
        // Exactly one request was made: the alert post, carrying the device id and the bearer
        // credential.
        var (_, path, json, deviceId, authorization) = Assert.Single(central.Requests);
        Assert.Equal(("/api/v1/server-guard/devices/alerts", "device-1", "Bearer device-secret"), (path, deviceId, authorization));
        using var document = JsonDocument.Parse(json);
        // Each delivery gets a GUID id in N format, which is 32 hex digits with no hyphens.
        Assert.True(Guid.TryParseExact(document.RootElement.GetProperty("deliveryId").GetString(), "N", out _));
        Assert.Equal("critical", document.RootElement.GetProperty("severity").GetString());
        // The outbox is empty only because delivery succeeded.
        Assert.Empty(await SecurityAlertOutbox.LoadAsync());
    }

    [Fact]
    public async Task TrustedProcessesComeFromTheValidatedActivePolicy()
    {
        // 64 hex digits, the length of a SHA-256 hash in hex.
        const string hash = "AB12AB12AB12AB12AB12AB12AB12AB12AB12AB12AB12AB12AB12AB12AB12AB12";
        var provider = new ActivePolicyProvider();
        // The provider is created before any policy is saved, and nothing is trusted yet.
        Assert.False((await provider.EvaluateAsync(@"D:\ELVATRO\Su-Patch\SU-Patch.exe", hash)).Trusted);
        var rule = new TrustedProcessRule("rule-1", "SU-Patch", "SU-Patch.exe", [@"\ELVATRO\Su-Patch\SU-Patch.exe"], [hash], AllowCanaryAccess: true);
        var policy = new GuardPolicyDocument("v4", EnforcementMode.Enforce, [], [3389], 5, 5, 24, DateTimeOffset.UtcNow, null,
            PolicySchemaVersion: 4, TrustedProcesses: new TrustedProcessPolicy([rule]));
        await ValidatedPolicyStore.SaveAsync(new ValidatedPolicyState(new SignedGuardPolicy("k", "ES256", policy, "s"), EnforcementMode.Enforce, DateTimeOffset.UtcNow, "valid"));

        // A different drive letter and a lower-case hash still match. The rule path is a
        // drive-less suffix, and hashes compare without regard to case.
        var trusted = await provider.EvaluateAsync(@"E:\ELVATRO\Su-Patch\SU-Patch.exe", hash.ToLowerInvariant());
        Assert.Equal((true, "rule-1"), (trusted.Trusted, trusted.RuleId));
        // The path matches but the hash does not, so the process is not trusted.
        Assert.False((await provider.EvaluateAsync(@"D:\ELVATRO\Su-Patch\SU-Patch.exe", new string('0', 64))).Trusted);
    }
}
