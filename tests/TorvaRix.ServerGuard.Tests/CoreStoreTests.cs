/*
 * Tests the file-backed stores, which find their data directory through the environment variable
 * named by ManagementRegistrationStore.DataDirectoryEnvironmentVariable. DataDirectoryTests points
 * that variable at a new temporary directory for each test and restores it afterwards. The covered
 * stores are the alert outbox with its .bak fallback, the evidence outbox with its checks and size
 * cap, the registration store, and state stores that read corrupt content as empty. The last tests
 * cover the validated policy store and the one-shot refresh request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorvaRix.ServerGuard.Core;
using Evidence = TorvaRix.ServerGuard.Core.QuarantineEvidenceOutboxStore;
using Outbox = TorvaRix.ServerGuard.Core.SecurityAlertOutbox;

namespace TorvaRix.ServerGuard.Tests;

/// <summary>
/// The data directory comes from a process-wide environment variable, so tests that set it run
/// alone, never beside another test class.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CoreDataDirectoryCollection
{
    /// <summary>
    /// Every class that moves the data directory must name this collection, so that the no-parallel
    /// rule covers it.
    /// </summary>
    public const string Name = "TORVARIX_SERVERGUARD_DATA_DIRECTORY";
}

/// <summary>
/// Each test gets a fresh temporary data directory; the variable's earlier value comes back after.
/// Each subclass names the data directory collection itself.
/// </summary>
public abstract class DataDirectoryTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value before the
    /// test overrides it; Dispose puts it back, even if it was null.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable);

    /// <summary>
    /// TestDirectory's initializer has also run by now, since it too is an initializer. The
    /// directory itself is not created here; saving creates it, and tests that write files directly
    /// create it first.
    /// </summary>
    protected DataDirectoryTests() => Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, TestDirectory);

    protected string TestDirectory { get; } = Path.Combine(Path.GetTempPath(), "sg-test-" + Guid.NewGuid().ToString("N"));

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, _previous);
        if (Directory.Exists(TestDirectory)) Directory.Delete(TestDirectory, true);
    }
}

[Collection(CoreDataDirectoryCollection.Name)]
public sealed class CoreStoreTests : DataDirectoryTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task AlertOutboxKeepsAlertsUntilDeliveredAndCountsFailedAttempts()
    {
        await Outbox.EnqueueAsync(new AgentSecurityAlert("critical", "IP 차단", "m1"));
        await Outbox.EnqueueAsync(new AgentSecurityAlert("high", "감사정책", "m2"));
        var pending = await Outbox.LoadAsync();
        var first = pending.Single(x => x.Alert.Message == "m1");

        // Each failure raises Attempts by one and replaces LastError, so two failures leave 2 and
        // "timeout".
        await Outbox.MarkFailedAsync(first.Id, "503");
        await Outbox.MarkFailedAsync(first.Id, "timeout");
        await Outbox.RemoveAsync(pending.Single(x => x.Alert.Message == "m2").Id);

        var left = Assert.Single(await Outbox.LoadAsync());
        Assert.Equal((first.Id, 2, "timeout"), (left.Id, left.Attempts, left.LastError));
        // DefaultPath follows the variable set for this test.
        Assert.Equal(Path.Combine(TestDirectory, "security-alert-outbox.json"), Outbox.DefaultPath);
    }

    [Theory]
    [InlineData("{ \"truncated")]
    [InlineData("null")]
    public async Task AlertOutboxFallsBackToItsBackupAndFailsWithoutOne(string damaged)
    {
        await Outbox.EnqueueAsync(new AgentSecurityAlert("critical", "t", "kept"));
        // Overwriting the main file with truncated JSON or a JSON null makes LoadAsync fall back
        // to the .bak copy from the earlier save. Once that backup is deleted, the damage comes
        // out as a JsonException.
        await File.WriteAllTextAsync(Outbox.DefaultPath, damaged);

        Assert.Equal("kept", Assert.Single(await Outbox.LoadAsync()).Alert.Message);

        File.Delete(Outbox.DefaultPath + ".bak");
        await Assert.ThrowsAnyAsync<JsonException>(() => Outbox.LoadAsync());
    }

    /// <summary>
    /// A valid "created" item: an absolute local path, a 64-character hash, process ID 4242 and
    /// reason "canary".
    /// </summary>
    private static QuarantineEvidenceOutboxItem Created(string deliveryId) =>
        new(deliveryId, "created", "ev-" + deliveryId, @"C:\Users\Public\enc.exe", new string('a', 64), 4242, "canary",
            Now, "TorvaRix Quarantine enc.exe", true);

    [Fact]
    public async Task EvidenceOutboxQueuesEachDeliveryOnceUntilDelivered()
    {
        await Evidence.EnqueueAsync(Created("d1"));
        // The same delivery ID is queued only once, so the first reason, "canary", is the one
        // kept.
        await Evidence.EnqueueAsync(Created("d1") with { Reason = "again" });
        // A "status" event may leave path and hash empty; it points back at the evidence of d1.
        await Evidence.EnqueueAsync(new("d2", "status", "ev-d1", "", "", null, "", Now, "", false, "released", "removed"));

        Assert.Equal(["canary", ""], (await Evidence.LoadAsync()).Select(x => x.Reason));

        // Marking a delivery as delivered removes it from the outbox.
        await Evidence.MarkDeliveredAsync("d1");
        Assert.Equal("d2", Assert.Single(await Evidence.LoadAsync()).DeliveryId);
    }

    [Theory]
    [InlineData("relative-path")]
    [InlineData("unc-path")]
    [InlineData("parent-path")]
    [InlineData("short-hash")]
    [InlineData("unknown-event")]
    [InlineData("long-status-detail")]
    public async Task InvalidEvidenceIsRefusedBeforeAnythingIsWritten(string fault)
    {
        // A process path must be an absolute drive path with no UNC prefix or ".." part, the hash
        // must be 64 characters, the event type must be known, and a status detail may be at most
        // 2048 characters.
        var item = fault switch
        {
            "relative-path" => Created("d") with { ProcessPath = @"Users\enc.exe" },
            "unc-path" => Created("d") with { ProcessPath = @"\\server\share\enc.exe" },
            "parent-path" => Created("d") with { ProcessPath = @"C:\Users\..\Windows\enc.exe" },
            "short-hash" => Created("d") with { Sha256 = new string('a', 63) },
            "unknown-event" => Created("d") with { EventType = "deleted" },
            _ => Created("d") with { EventType = "status", Detail = new string('x', 2049) }
        };

        await Assert.ThrowsAsync<InvalidDataException>(() => Evidence.EnqueueAsync(item));
        // A refusal comes before any write, so no file is created.
        Assert.False(File.Exists(Evidence.DefaultPath));
    }

    [Theory]
    [InlineData("{ corrupt")]
    [InlineData("null")]
    [InlineData("[{\"deliveryId\":\"d\",\"eventType\":\"created\",\"evidenceId\":\"e\",\"processPath\":\"enc.exe\"}]")]
    public async Task UnreadableEvidenceIsNeverDiscarded(string content)
    {
        Directory.CreateDirectory(TestDirectory);
        // The third content is valid JSON, but its relative processPath fails validation on load.
        // Both load and enqueue throw, and the file is left unchanged.
        await File.WriteAllTextAsync(Evidence.DefaultPath, content);

        await Assert.ThrowsAsync<InvalidDataException>(() => Evidence.LoadAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => Evidence.EnqueueAsync(Created("d1")));
        Assert.Equal(content, await File.ReadAllTextAsync(Evidence.DefaultPath));
    }

    [Fact]
    public async Task FullEvidenceOutboxRefusesNewEvidence()
    {
        Directory.CreateDirectory(TestDirectory);
        // Writing 10,000 items directly fills the outbox. A new delivery ID is then refused with
        // InvalidOperationException, while d9999, already queued, is accepted because it adds
        // nothing.
        await File.WriteAllTextAsync(Evidence.DefaultPath,
            JsonSerializer.Serialize(Enumerable.Range(0, 10_000).Select(i => Created("d" + i))));

        await Assert.ThrowsAsync<InvalidOperationException>(() => Evidence.EnqueueAsync(Created("next")));
        await Evidence.EnqueueAsync(Created("d9999"));
    }

    [Fact]
    public async Task RegistrationStoreKeepsOnlyProtectedCredentials()
    {
        // The credential is 48 random bytes in base64, a form the store accepts; saving and
        // loading returns an equal record.
        var registration = new ManagementRegistration("https://127.0.0.1:5443", "org-1", "device-1", "SRV01", "FP",
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)), Now);

        await ManagementRegistrationStore.SaveAsync(registration);
        Assert.Equal(registration, await ManagementRegistrationStore.LoadAsync());

        var elsewhere = Path.Combine(TestDirectory, "other", "management.json");
        // The "SGI_" token and a blank credential are refused before the target directory is
        // created.
        await Assert.ThrowsAsync<InvalidDataException>(() => ManagementRegistrationStore.SaveAsync(registration with { ProtectedDeviceCredential = "SGI_manual-token" }, elsewhere));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManagementRegistrationStore.SaveAsync(registration with { ProtectedDeviceCredential = " " }, elsewhere));
        Assert.False(Directory.Exists(Path.GetDirectoryName(elsewhere)));

        // A plain credential written straight to the file is refused on load as well as on save.
        await File.WriteAllTextAsync(ManagementRegistrationStore.DefaultPath, JsonSerializer.Serialize(registration with { ProtectedDeviceCredential = "plain-credential" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManagementRegistrationStore.LoadAsync());

        // A plainly named value under a secret-named object is rejected; under the allowed key it is not.
        var local = Path.Combine(TestDirectory, "local.json");
        await File.WriteAllTextAsync(local, "{\"protectedDeviceCredential\": {\"data\": \"AAAA\"}, \"deviceId\": \"d\"}");
        ClientSecretStorageGuard.EnsureNoPlainSecretKeys(local);
        await File.WriteAllTextAsync(local, "{\"password\": {\"value\": \"plain\"}}");
        Assert.Throws<InvalidDataException>(() => ClientSecretStorageGuard.EnsureNoPlainSecretKeys(local));
    }

    // A corrupt file reads as no record instead of failing the reader.
    [Theory]
    [InlineData("ransomware")]
    [InlineData("protection-status")]
    [InlineData("security-audit-events")]
    public async Task StateStoresRoundTripAndReadACorruptFileAsEmpty(string store)
    {
        var part = new ProtectionComponentSnapshot("audit-policy", "normal", "", Now);
        (Func<Task> save, Func<Task<string?>> load, string path, string expected) = store switch
        {
            "ransomware" => S(() => RansomwareProtectionStateStore.SaveAsync(new("protected", [@"C:\Data"], 0, Now, null, "")),
                async () => (await RansomwareProtectionStateStore.LoadAsync())?.Status, RansomwareProtectionStateStore.DefaultPath, "protected"),
            "protection-status" => S(() => ProtectionStatusSnapshotStore.SaveAsync(ProtectionStatusEvaluator.Combine(Now, part, part, part, part, part)),
                async () => (await ProtectionStatusSnapshotStore.LoadAsync())?.OverallStatus, ProtectionStatusSnapshotStore.DefaultPath, "normal"),
            _ => S(() => SecurityAuditEventStore.SaveAsync(Enumerable.Range(0, 450).Select(i => new SecurityAuditEventRecord("Security", i, 4625, "high", "t", "m", Now.AddSeconds(i))).ToArray()),
                async () => await SecurityAuditEventStore.LoadAsync() is { Count: > 0 } events ? $"{events.Count}:{events[0].RecordId}-{events[^1].RecordId}" : null,
                SecurityAuditEventStore.DefaultPath, "300:449-150")
        };

        // Before any save the store reads as null. The audit store keeps 300 of the 450 records,
        // newest first, from RecordId 449 down to 150.
        Assert.Null(await load());
        await save();
        Assert.Equal(expected, await load());
        await File.WriteAllTextAsync(path, "{ corrupt");
        Assert.Null(await load());
    }

    // Only corrupt content reads as empty: a cancelled load or a locked file is passed on, so no
    // caller saves an empty list over the quarantine or remediation records.
    [Fact]
    public async Task RansomwareRecordsAreNotReadAsEmptyWhenCancelledOrLocked()
    {
        await QuarantinedProcessStore.SaveAsync([new("q1", @"C:\x.exe", "AB", 4, "r", Now, "rule", true)]);
        await TrustedProcessRemediationStateStore.SaveAsync([new("k1", "c1", Now)]);
        await RansomwareProtectionStateStore.SaveAsync(new("protected", [], 0, Now, null, ""));
        // The token is already cancelled, so every load must throw rather than return an empty
        // list.
        var cancelled = new CancellationToken(true);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => QuarantinedProcessStore.LoadAsync(cancelled));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TrustedProcessRemediationStateStore.LoadAsync(cancelled));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RansomwareProtectionStateStore.LoadAsync(cancelled));
        // FileShare.None holds an exclusive lock until the block ends; the load after it shows the
        // record survived.
        using (File.Open(QuarantinedProcessStore.DefaultPath, FileMode.Open, FileAccess.Read, FileShare.None))
        using (File.Open(TrustedProcessRemediationStateStore.DefaultPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            await Assert.ThrowsAsync<IOException>(() => QuarantinedProcessStore.LoadAsync());
            await Assert.ThrowsAsync<IOException>(() => TrustedProcessRemediationStateStore.LoadAsync());
        }
        Assert.Equal("q1", Assert.Single(await QuarantinedProcessStore.LoadAsync()).Id);
    }

    /// <summary>
    /// Gives every switch arm above the same tuple type so the result can be deconstructed.
    /// </summary>
    private static (Func<Task>, Func<Task<string?>>, string, string) S(Func<Task> save, Func<Task<string?>> load, string path, string expected) => (save, load, path, expected);

    [Fact]
    public async Task ValidatedPolicyKeepsAVerifiableEnvelope()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // An RDP section needs schema 3, and an enforcing one needs allowed source ranges, so this
        // policy passes Sign's checks.
        var policy = new GuardPolicyDocument("v7", EnforcementMode.Enforce, ["198.51.100.7"], [3389], 5, 10, 24, Now, Now.AddDays(1),
            PolicySchemaVersion: 3, Rdp: new RdpProtectionPolicy(AllowedSourceRanges: ["198.51.100.0/24"]));
        var envelope = GuardPolicySignature.Sign(policy, "key-1", key.ExportPkcs8PrivateKeyPem());
        Assert.Null(await ValidatedPolicyStore.LoadAsync());

        await ValidatedPolicyStore.SaveAsync(new ValidatedPolicyState(envelope, EnforcementMode.Enforce, Now, "valid"));

        var loaded = await ValidatedPolicyStore.LoadAsync();
        // The envelope must come back from disk intact enough that the signature still verifies
        // against the same key.
        Assert.True(GuardPolicySignature.Verify(loaded!.Envelope, key.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public async Task RefreshRequestIsConsumedOnceAndAnUnreadableOneIsIgnored()
    {
        await ProtectionStatusRefreshRequestStore.RequestAsync();
        var latest = await ProtectionStatusRefreshRequestStore.RequestAsync();

        // Only the latest of two requests is returned, and consuming it leaves nothing for the
        // next call.
        Assert.Equal(latest.Id, (await ProtectionStatusRefreshRequestStore.ConsumeAsync())?.Id);
        Assert.Null(await ProtectionStatusRefreshRequestStore.ConsumeAsync());

        await File.WriteAllTextAsync(ProtectionStatusRefreshRequestStore.DefaultPath, "{ corrupt");
        // Corrupt content reads as no request, and the file is left in place.
        Assert.Null(await ProtectionStatusRefreshRequestStore.ConsumeAsync());
        Assert.True(File.Exists(ProtectionStatusRefreshRequestStore.DefaultPath));
    }
}
