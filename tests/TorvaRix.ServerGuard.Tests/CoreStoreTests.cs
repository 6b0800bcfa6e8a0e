using System.Security.Cryptography;
using System.Text.Json;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

/// <summary>
/// The data directory comes from a process-wide environment variable, so tests that set it run
/// alone, never beside another test class.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CoreDataDirectoryCollection
{
    public const string Name = "TORVARIX_SERVERGUARD_DATA_DIRECTORY";
}

[Collection(CoreDataDirectoryCollection.Name)]
public sealed class CoreStoreTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private readonly string? _previous = Environment.GetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable);
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "sg-core-" + Guid.NewGuid().ToString("N"));

    public CoreStoreTests() => Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, _directory);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, _previous);
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task AlertOutboxKeepsAlertsUntilDeliveredAndCountsFailedAttempts()
    {
        await SecurityAlertOutbox.EnqueueAsync(new AgentSecurityAlert("critical", "IP 차단", "m1"));
        await SecurityAlertOutbox.EnqueueAsync(new AgentSecurityAlert("high", "감사정책", "m2"));
        var pending = await SecurityAlertOutbox.LoadAsync();
        var first = pending.Single(x => x.Alert.Message == "m1");

        await SecurityAlertOutbox.MarkFailedAsync(first.Id, "503");
        await SecurityAlertOutbox.MarkFailedAsync(first.Id, "timeout");
        await SecurityAlertOutbox.RemoveAsync(pending.Single(x => x.Alert.Message == "m2").Id);

        var left = Assert.Single(await SecurityAlertOutbox.LoadAsync());
        Assert.Equal((first.Id, 2, "timeout"), (left.Id, left.Attempts, left.LastError));
        Assert.Equal(Path.Combine(_directory, "security-alert-outbox.json"), SecurityAlertOutbox.DefaultPath);
    }

    [Theory]
    [InlineData("{ \"truncated")]
    [InlineData("null")]
    public async Task AlertOutboxFallsBackToItsBackupAndFailsWithoutOne(string damaged)
    {
        await SecurityAlertOutbox.EnqueueAsync(new AgentSecurityAlert("critical", "t", "kept"));
        await File.WriteAllTextAsync(SecurityAlertOutbox.DefaultPath, damaged);

        Assert.Equal("kept", Assert.Single(await SecurityAlertOutbox.LoadAsync()).Alert.Message);

        File.Delete(SecurityAlertOutbox.DefaultPath + ".bak");
        await Assert.ThrowsAnyAsync<JsonException>(() => SecurityAlertOutbox.LoadAsync());
    }

    [Fact]
    public async Task AlertOutboxDropsTheOldestBeyondTwoThousand()
    {
        var alert = new AgentSecurityAlert("low", "t", "m");
        await SecurityAlertOutbox.ReplaceAsync(Enumerable.Range(0, 2_000)
            .Select(i => new PendingSecurityAlert("old-" + i, alert, Now.AddSeconds(i))).ToArray());

        await SecurityAlertOutbox.EnqueueAsync(alert with { Message = "new" });

        var pending = await SecurityAlertOutbox.LoadAsync();
        Assert.Equal(2_000, pending.Count);
        Assert.Equal("new", pending[0].Alert.Message);
        Assert.DoesNotContain(pending, x => x.Id == "old-0");
    }

    private static QuarantineEvidenceOutboxItem Created(string deliveryId) =>
        new(deliveryId, "created", "ev-" + deliveryId, @"C:\Users\Public\enc.exe", new string('a', 64), 4242, "canary",
            Now, "TorvaRix Quarantine enc.exe", true);

    [Fact]
    public async Task EvidenceOutboxQueuesEachDeliveryOnceUntilDelivered()
    {
        await QuarantineEvidenceOutboxStore.EnqueueAsync(Created("d1"));
        await QuarantineEvidenceOutboxStore.EnqueueAsync(Created("d1") with { Reason = "again" });
        await QuarantineEvidenceOutboxStore.EnqueueAsync(new("d2", "status", "ev-d1", "", "", null, "", Now, "", false, "released", "removed"));

        Assert.Equal(["canary", ""], (await QuarantineEvidenceOutboxStore.LoadAsync()).Select(x => x.Reason));

        await QuarantineEvidenceOutboxStore.MarkDeliveredAsync("d1");
        Assert.Equal("d2", Assert.Single(await QuarantineEvidenceOutboxStore.LoadAsync()).DeliveryId);
    }

    [Theory]
    [InlineData("relative-path")]
    [InlineData("unc-path")]
    [InlineData("parent-path")]
    [InlineData("stream-path")]
    [InlineData("short-hash")]
    [InlineData("negative-pid")]
    [InlineData("unknown-event")]
    [InlineData("blank-delivery-id")]
    [InlineData("long-status-detail")]
    public async Task InvalidEvidenceIsRefusedBeforeAnythingIsWritten(string fault)
    {
        var item = fault switch
        {
            "relative-path" => Created("d") with { ProcessPath = @"Users\enc.exe" },
            "unc-path" => Created("d") with { ProcessPath = @"\\server\share\enc.exe" },
            "parent-path" => Created("d") with { ProcessPath = @"C:\Users\..\Windows\enc.exe" },
            "stream-path" => Created("d") with { ProcessPath = @"C:\Users\enc.exe:payload" },
            "short-hash" => Created("d") with { Sha256 = new string('a', 63) },
            "negative-pid" => Created("d") with { ProcessId = -1 },
            "unknown-event" => Created("d") with { EventType = "deleted" },
            "blank-delivery-id" => Created(" "),
            _ => Created("d") with { EventType = "status", Detail = new string('x', 2049) }
        };

        await Assert.ThrowsAsync<InvalidDataException>(() => QuarantineEvidenceOutboxStore.EnqueueAsync(item));
        Assert.False(File.Exists(QuarantineEvidenceOutboxStore.DefaultPath));
    }

    [Theory]
    [InlineData("{ corrupt")]
    [InlineData("null")]
    [InlineData("[{\"deliveryId\":\"d\",\"eventType\":\"created\",\"evidenceId\":\"e\",\"processPath\":\"enc.exe\"}]")]
    public async Task UnreadableEvidenceIsNeverDiscarded(string content)
    {
        Directory.CreateDirectory(_directory);
        await File.WriteAllTextAsync(QuarantineEvidenceOutboxStore.DefaultPath, content);

        await Assert.ThrowsAsync<InvalidDataException>(() => QuarantineEvidenceOutboxStore.LoadAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => QuarantineEvidenceOutboxStore.EnqueueAsync(Created("d1")));
        Assert.Equal(content, await File.ReadAllTextAsync(QuarantineEvidenceOutboxStore.DefaultPath));
    }

    [Fact]
    public async Task FullEvidenceOutboxRefusesNewEvidence()
    {
        Directory.CreateDirectory(_directory);
        await File.WriteAllTextAsync(QuarantineEvidenceOutboxStore.DefaultPath,
            JsonSerializer.Serialize(Enumerable.Range(0, 10_000).Select(i => Created("d" + i))));

        await Assert.ThrowsAsync<InvalidOperationException>(() => QuarantineEvidenceOutboxStore.EnqueueAsync(Created("next")));
        await QuarantineEvidenceOutboxStore.EnqueueAsync(Created("d9999"));
    }

    [Fact]
    public async Task RegistrationStoreKeepsOnlyProtectedCredentials()
    {
        var registration = new ManagementRegistration("https://127.0.0.1:5443", "org-1", "device-1", "SRV01", "FP",
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)), Now);

        await ManagementRegistrationStore.SaveAsync(registration);
        Assert.Equal(registration, await ManagementRegistrationStore.LoadAsync());

        var elsewhere = Path.Combine(_directory, "other", "management.json");
        await Assert.ThrowsAsync<InvalidDataException>(() => ManagementRegistrationStore.SaveAsync(registration with { ProtectedDeviceCredential = "SGI_manual-token" }, elsewhere));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManagementRegistrationStore.SaveAsync(registration with { ProtectedDeviceCredential = " " }, elsewhere));
        Assert.False(Directory.Exists(Path.GetDirectoryName(elsewhere)));

        await File.WriteAllTextAsync(ManagementRegistrationStore.DefaultPath, JsonSerializer.Serialize(registration with { ProtectedDeviceCredential = "plain-credential" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManagementRegistrationStore.LoadAsync());
    }

    [Theory]
    [InlineData("{\"apiBaseUrl\":\"https://127.0.0.1\",\"protectedDeviceCredential\":\"AAAA\"}", true)]
    [InlineData("{\"protectedDeviceCredential\":{\"token\":\"AAAA\"}}", true)]
    [InlineData("{\"password\":null}", true)]
    [InlineData("{\"clientSecret\":\"s\"}", false)]
    [InlineData("{\"settings\":{\"AccessTokenUrl\":\"u\"}}", false)]
    [InlineData("{\"passwords\":[\"a\"]}", false)]
    public void PlainSecretKeysAreRefusedInLocalFiles(string json, bool allowed)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, "settings.json");
        File.WriteAllText(path, json);

        var error = Record.Exception(() => ClientSecretStorageGuard.EnsureNoPlainSecretKeys(path));

        Assert.Equal(allowed, error is null);
        if (!allowed) Assert.IsType<InvalidDataException>(error);
    }

    // Each store keeps one record whole; a corrupt file reads as no record instead of failing.
    [Theory]
    [InlineData("ransomware")]
    [InlineData("protection-status")]
    [InlineData("audit-policy")]
    [InlineData("interactive-accounts")]
    [InlineData("rdp")]
    [InlineData("defender-reminder")]
    [InlineData("update-result")]
    [InlineData("quarantined-processes")]
    [InlineData("remediations")]
    [InlineData("trusted-organization-ips")]
    [InlineData("security-audit-events")]
    public async Task StateStoresRoundTripAndReadACorruptFileAsEmpty(string store)
    {
        var part = new ProtectionComponentSnapshot("audit-policy", "normal", "", Now);
        var updatePath = UpdateResultTelemetryStore.PathForPortableRoot(_directory);
        (Func<Task> save, Func<Task<string?>> load, string path) = store switch
        {
            "ransomware" => S(() => RansomwareProtectionStateStore.SaveAsync(new("protected", [@"C:\Data"], 0, Now, null, "")),
                async () => (await RansomwareProtectionStateStore.LoadAsync())?.Status, RansomwareProtectionStateStore.DefaultPath),
            "protection-status" => S(() => ProtectionStatusSnapshotStore.SaveAsync(ProtectionStatusEvaluator.Combine(Now, part, part, part, part, part)),
                async () => (await ProtectionStatusSnapshotStore.LoadAsync())?.OverallStatus, ProtectionStatusSnapshotStore.DefaultPath),
            "audit-policy" => S(() => WindowsAuditPolicyStateStore.SaveAsync(new("enabled", true, Now, null, "")),
                async () => (await WindowsAuditPolicyStateStore.LoadAsync())?.Status, WindowsAuditPolicyStateStore.DefaultPath),
            "interactive-accounts" => S(() => InteractiveAccountStateStore.SaveAsync(new([new(2, "SRV01\\admin")], [], Now)),
                async () => (await InteractiveAccountStateStore.LoadAsync())?.ActiveSessions[0].AccountName, InteractiveAccountStateStore.DefaultPath),
            "rdp" => S(() => RdpProtectionStateStore.SaveAsync(new("confirmed", Now, 33891)),
                async () => (await RdpProtectionStateStore.LoadAsync())?.Status, RdpProtectionStateStore.DefaultPath),
            "defender-reminder" => S(() => DefenderReminderStateStore.SaveAsync(new("threat-1", Now, null, 0)),
                async () => (await DefenderReminderStateStore.LoadAsync())?.Fingerprint, DefenderReminderStateStore.DefaultPath),
            "update-result" => S(() => UpdateResultTelemetryStore.SaveAsync(new("succeeded", "", "1.2.0", "done", "", Now), updatePath),
                async () => (await UpdateResultTelemetryStore.LoadAsync(updatePath))?.TargetVersion, updatePath),
            "quarantined-processes" => S(() => QuarantinedProcessStore.SaveAsync([new("q1", @"C:\enc.exe", "", 1, "canary", Now, "rule", true)]),
                async () => (await QuarantinedProcessStore.LoadAsync()).FirstOrDefault()?.Id, QuarantinedProcessStore.DefaultPath),
            "remediations" => S(() => TrustedProcessRemediationStateStore.SaveAsync([new("key-1", "cmd-1", Now)]),
                async () => (await TrustedProcessRemediationStateStore.LoadAsync()).FirstOrDefault()?.IdempotencyKey, TrustedProcessRemediationStateStore.DefaultPath),
            "trusted-organization-ips" => S(() => TrustedOrganizationIpStore.SaveAsync(["198.51.100.9", "198.51.100.0/24", "198.51.100.0/24"]),
                async () => string.Join(",", await TrustedOrganizationIpStore.LoadAsync()) is { Length: > 0 } joined ? joined : null, TrustedOrganizationIpStore.DefaultPath),
            _ => S(() => SecurityAuditEventStore.SaveAsync(Enumerable.Range(0, 450).Select(i => new SecurityAuditEventRecord("Security", i, 4625, "high", "t", "m", Now.AddSeconds(i))).ToArray()),
                async () => await SecurityAuditEventStore.LoadAsync() is { Count: > 0 } events ? $"{events.Count}:{events[0].RecordId}-{events[^1].RecordId}" : null, SecurityAuditEventStore.DefaultPath)
        };
        var expected = store switch
        {
            "ransomware" => "protected", "protection-status" => "normal", "audit-policy" => "enabled", "interactive-accounts" => "SRV01\\admin",
            "rdp" => "confirmed", "defender-reminder" => "threat-1", "update-result" => "1.2.0", "quarantined-processes" => "q1",
            "remediations" => "key-1", "trusted-organization-ips" => "198.51.100.0/24,198.51.100.9", _ => "300:449-150"
        };

        Assert.Null(await load());
        await save();
        Assert.Equal(expected, await load());
        await File.WriteAllTextAsync(path, "{ corrupt");
        Assert.Null(await load());
    }

    private static (Func<Task>, Func<Task<string?>>, string) S(Func<Task> save, Func<Task<string?>> load, string path) => (save, load, path);

    [Fact]
    public async Task ValidatedPolicyKeepsAVerifiableEnvelope()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var policy = new GuardPolicyDocument("v7", EnforcementMode.Enforce, ["198.51.100.7"], [3389], 5, 10, 24, Now, Now.AddDays(1),
            PolicySchemaVersion: 3, Rdp: new RdpProtectionPolicy(AllowedSourceRanges: ["198.51.100.0/24"]));
        var envelope = GuardPolicySignature.Sign(policy, "key-1", key.ExportPkcs8PrivateKeyPem());
        Assert.Null(await ValidatedPolicyStore.LoadAsync());

        await ValidatedPolicyStore.SaveAsync(new ValidatedPolicyState(envelope, EnforcementMode.Enforce, Now, "valid"));

        var loaded = await ValidatedPolicyStore.LoadAsync();
        Assert.True(GuardPolicySignature.Verify(loaded!.Envelope, key.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public async Task RefreshRequestIsConsumedOnceAndAnUnreadableOneIsIgnored()
    {
        await ProtectionStatusRefreshRequestStore.RequestAsync();
        var latest = await ProtectionStatusRefreshRequestStore.RequestAsync();

        Assert.Equal(latest.Id, (await ProtectionStatusRefreshRequestStore.ConsumeAsync())?.Id);
        Assert.Null(await ProtectionStatusRefreshRequestStore.ConsumeAsync());

        await File.WriteAllTextAsync(ProtectionStatusRefreshRequestStore.DefaultPath, "{ corrupt");
        Assert.Null(await ProtectionStatusRefreshRequestStore.ConsumeAsync());
        Assert.True(File.Exists(ProtectionStatusRefreshRequestStore.DefaultPath));
    }

    [Fact]
    public async Task UpdateResultIsMarkedReportedOnlyWhileItIsStillTheSavedOne()
    {
        var path = UpdateResultTelemetryStore.PathForPortableRoot(_directory);
        var first = new UpdateResultTelemetry("failed", "E1", "1.2.0", "download", "", Now);
        var second = first with { Status = "succeeded", ObservedAt = Now.AddMinutes(5) };
        await UpdateResultTelemetryStore.SaveAsync(first, path);

        Assert.True(await UpdateResultTelemetryStore.TryMarkReportedAsync(first, path, Now.AddMinutes(1)));
        Assert.Equal(Now.AddMinutes(1), (await UpdateResultTelemetryStore.LoadAsync(path))!.ReportedAt);

        await UpdateResultTelemetryStore.SaveAsync(second, path);
        Assert.False(await UpdateResultTelemetryStore.TryMarkReportedAsync(first, path, Now.AddMinutes(6)));
        Assert.Null((await UpdateResultTelemetryStore.LoadAsync(path))!.ReportedAt);
    }
}
