/*
 * Tests CentralManagementWorker against LocalCentral, which serves replies queued per path at its
 * BaseUrl and records every request. Each test saves a registration or policy in the data
 * directory, which the constructor points at a State folder under TestDirectory. It then runs one
 * worker step and reads the resulting state files back, or checks the recorded requests. The tests
 * cover heartbeat, enrollment, signed policy sync and expiry, account commands, interactive
 * session filtering and automatic updates. Policies are signed with a fresh P-256 key whose public
 * half is written to the PEM file that the worker options trust.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Agent;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

[Collection(CoreDataDirectoryCollection.Name)]
public sealed class AgentCentralManagementTests : DataDirectoryTests
{
    private const string KeyId = "policy-test";
    /// <summary>
    /// Web defaults use camelCase names, which matches the result bodies the worker posts, so those
    /// bodies can be deserialized here.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly LocalCentral _central = new();
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test signs with its own key.
    /// </summary>
    private readonly ECDsa _policyKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _publicKeyFile;

    public AgentCentralManagementTests()
    {
        // The portable layout: the data directory is the State folder under the install root (TestDirectory).
        Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, Path.Combine(TestDirectory, "State"));
        // The key file sits in TestDirectory itself, outside State, so the folder must exist
        // before the write.
        Directory.CreateDirectory(TestDirectory);
        _publicKeyFile = Path.Combine(TestDirectory, "policy-public-key.pem");
        // Only the public key in SubjectPublicKeyInfo PEM form is written. Signing uses the
        // private key in Sign.
        File.WriteAllText(_publicKeyFile, _policyKey.ExportSubjectPublicKeyInfoPem());
    }

    public override void Dispose()
    {
        _central.Dispose();
        _policyKey.Dispose();
        base.Dispose();
    }

    [Fact]
    public async Task HeartbeatSuccessWritesOnlineStateKeepsTheAnswerAndDeliversPendingWork()
    {
        // Pending work for the heartbeat: one queued alert, one unreported update result at the
        // portable-root path, and replies for the heartbeat and alerts paths.
        var registration = await RegisterAsync();
        await SecurityAlertOutbox.EnqueueAsync(new AgentSecurityAlert("critical", "제목", "본문"));
        var updatePath = UpdateResultTelemetryStore.PathForPortableRoot(TestDirectory);
        await UpdateResultTelemetryStore.SaveAsync(new UpdateResultTelemetry("failed", "E1", "9.0.0", "download", "m", DateTimeOffset.UtcNow), updatePath);
        // The answer offers release 9.0.0 and one trusted organization address, and both must be
        // persisted.
        _central.Reply("devices/heartbeat", 200, new HeartbeatResponse("ok", Release("9.0.0"), ["10.0.0.5"]));
        _central.Reply("devices/alerts", 200, new { status = "accepted" });

        // A non-null result is the heartbeat answer. The same call also empties the alert outbox
        // and marks the update result as reported.
        Assert.NotNull(await Worker().HeartbeatAsync(CancellationToken.None));

        var state = await LoadRuntimeStateAsync();
        // Success resets the failure counter to 0 and records the registration's device id.
        Assert.Equal(("online", 0, registration.DeviceId), (state.ConnectionStatus, state.ConsecutiveFailures, state.DeviceId));
        Assert.NotNull(state.LastConnectedAt);
        Assert.True(state.UpdateAvailable);
        Assert.Equal("9.0.0", state.LatestRelease?.AppVersion);
        Assert.Equal(new[] { "10.0.0.5" }, await TrustedOrganizationIpStore.LoadAsync());
        Assert.Empty(await SecurityAlertOutbox.LoadAsync());
        Assert.NotNull((await UpdateResultTelemetryStore.LoadAsync(updatePath))?.ReportedAt);
        var heartbeat = _central.Requests.Single(x => x.Path.EndsWith("devices/heartbeat"));
        // The stored credential cred-1 is unprotected and sent as a bearer token, and the device
        // id travels on its own.
        Assert.Equal((registration.DeviceId, "Bearer cred-1"), (heartbeat.DeviceId, heartbeat.Authorization));
        using var body = JsonDocument.Parse(heartbeat.Body);
        // The body carries the pending update result's target version and the device's command
        // public key.
        Assert.Equal("9.0.0", body.RootElement.GetProperty("updateStatus").GetProperty("targetVersion").GetString());
        Assert.False(string.IsNullOrEmpty(body.RootElement.GetProperty("deviceCommandPublicKey").GetString()));
    }

    [Fact]
    public async Task RefusedThenUnreachableHeartbeatIsUnauthorizedThenOfflineAndKeepsCounting()
    {
        await RegisterAsync();
        var worker = Worker();
        // The first call gets 401. Disposing the server afterwards makes the second call fail to
        // connect at all.
        _central.Reply("devices/heartbeat", 401);

        Assert.Null(await worker.HeartbeatAsync(CancellationToken.None));
        var refused = await LoadRuntimeStateAsync();
        // A 401 maps to unauthorized. The counter keeps rising across calls and is not reset per
        // kind of failure: 1 here, 2 after the offline call.
        Assert.Equal(("unauthorized", 1), (refused.ConnectionStatus, refused.ConsecutiveFailures));
        Assert.Contains("401", refused.LastError);

        _central.Dispose();
        Assert.Null(await worker.HeartbeatAsync(CancellationToken.None));
        var offline = await LoadRuntimeStateAsync();
        Assert.Equal(("offline", 2), (offline.ConnectionStatus, offline.ConsecutiveFailures));
        Assert.False(string.IsNullOrEmpty(offline.LastError));
        // No policy was ever synced, so the state reports BuiltInPolicyVersion from the options.
        Assert.Equal("builtin-test", offline.PolicyVersion);
    }

    [Fact]
    public async Task PortableMonitoringWithoutRegistrationEnrollsOrSaysWhyNot()
    {
        // Both replies are queued, but they are only used if enrollment can go ahead.
        _central.Reply("portable/enroll", 200, new DeviceEnrollmentResponse("dev-p", "cred-p", "portable", false));
        _central.Reply("devices/heartbeat", 200, new HeartbeatResponse("ok", null!));

        await Worker(portable: new PortableMonitoringOptions { Enabled = true, ApiBaseUrl = _central.BaseUrl }).HeartbeatAsync(CancellationToken.None);

        var state = await LoadRuntimeStateAsync();
        var registration = await ManagementRegistrationStore.LoadAsync();
        // Enrollment needs the Windows MachineGuid, so the outcome depends on the host, and each
        // branch checks its own result.
        if (registration is null)
        {
            // No Windows MachineGuid here: the state names the reason and nothing is sent.
            Assert.Equal("registering", state.ConnectionStatus);
            Assert.Contains("MachineGuid", state.LastError);
            Assert.Empty(_central.Requests);
        }
        else
        {
            // When enrollment succeeds, the registration is saved in portable-monitor mode with
            // the enrolled device id, and the credential is stored in protected form.
            Assert.Equal(("portable-monitor", "dev-p", "online"), (registration.RegistrationMode, registration.DeviceId, state.ConnectionStatus));
            Assert.Equal("cred-p", DeviceCredentialProtection.Unprotect(registration.ProtectedDeviceCredential));
        }
    }

    [Fact]
    public async Task SignedPolicyIsSavedWithItsModeAndAnExpiredOneFallsBackToAudit()
    {
        var registration = await RegisterAsync();
        var worker = Worker();
        // Two replies on one path are served in order: the first is valid for a day, the second
        // expired a minute ago.
        _central.Reply("devices/policy", 200, Sign(Policy("p-1", DateTimeOffset.UtcNow.AddDays(1))));
        _central.Reply("devices/policy", 200, Sign(Policy("p-2", DateTimeOffset.UtcNow.AddMinutes(-1))));

        await worker.SyncPolicyAsync(registration, CancellationToken.None);
        var valid = await ValidatedPolicyStore.LoadAsync();
        // A valid Enforce policy keeps Enforce as its effective mode.
        Assert.Equal(("p-1", EnforcementMode.Enforce, "valid"), (valid!.Envelope.Policy.Version, valid.EffectiveMode, valid.ValidationResult));

        await worker.SyncPolicyAsync(registration, CancellationToken.None);
        var expired = await ValidatedPolicyStore.LoadAsync();
        // An expired policy is still saved, but its effective mode drops to Audit and its result
        // is expired.
        Assert.Equal(("p-2", EnforcementMode.Audit, "expired"), (expired!.Envelope.Policy.Version, expired.EffectiveMode, expired.ValidationResult));
    }

    [Fact]
    public async Task SavedPolicyThatRunsOutWhileOfflineFallsBackToAudit()
    {
        var envelope = Sign(Policy("p-1", DateTimeOffset.UtcNow.AddSeconds(-1)));
        // Saved as a valid Enforce policy whose expiry passed one second ago. No central reply is
        // queued.
        await ValidatedPolicyStore.SaveAsync(new ValidatedPolicyState(envelope, EnforcementMode.Enforce, DateTimeOffset.UtcNow.AddHours(-1), "valid"));

        // The saved policy is checked against the current time without any request to central.
        await Worker().ExpireSavedPolicyAsync(CancellationToken.None);

        Assert.Equal(EnforcementMode.Audit, (await ValidatedPolicyStore.LoadAsync())!.EffectiveMode);
    }

    [Fact]
    public async Task AlteredOrUntrustedPolicyIsNeverSaved()
    {
        var registration = await RegisterAsync();
        var saved = new ValidatedPolicyState(Sign(Policy("p-0", null)), EnforcementMode.Enforce, DateTimeOffset.UtcNow, "valid");
        await ValidatedPolicyStore.SaveAsync(saved);
        // The file text is captured so it can be compared exactly after the two rejected syncs.
        var before = await File.ReadAllTextAsync(ValidatedPolicyStore.DefaultPath);
        var signed = Sign(Policy("p-1", null) with { Mode = EnforcementMode.Audit });
        // Signed as Audit, delivered as Enforce.
        _central.Reply("devices/policy", 200, signed with { Policy = signed.Policy with { Mode = EnforcementMode.Enforce } });
        // Correctly signed, but under a key id other than TrustedPolicyKeyId.
        _central.Reply("devices/policy", 200, Sign(Policy("p-2", null)) with { KeyId = "other-key" });

        await Worker().SyncPolicyAsync(registration, CancellationToken.None);
        await Worker().SyncPolicyAsync(registration, CancellationToken.None);

        // Both policies were fetched, so the unchanged file shows they were rejected, not that no
        // request was made.
        Assert.Equal(2, _central.Requests.Count);
        Assert.Equal(before, await File.ReadAllTextAsync(ValidatedPolicyStore.DefaultPath));
    }

    [Fact]
    public async Task AccountCommandsOfAnotherActionTheWrongAlgorithmOrPastExpiryAreRefusedAndReported()
    {
        var registration = await RegisterAsync();
        var worker = Worker();
        // The password is encrypted to the device's own public key, so decryption succeeds for the
        // commands that pass the checks.
        var encrypted = DeviceAccountCommandSecurity.EncryptPasswordForTest("N3w-Passw0rd!", DeviceAccountCommandSecurity.GetOrCreatePublicKey());
        // c1 uses an algorithm other than DeviceAccountCommandSecurity.Algorithm, and c2 expired a
        // second ago.
        _central.Reply("devices/account-commands/next", 200, Command("c1", encrypted, "RSA-PKCS1", DateTimeOffset.UtcNow.AddHours(1)));
        _central.Reply("devices/account-commands/next", 200, Command("c2", encrypted, DeviceAccountCommandSecurity.Algorithm, DateTimeOffset.UtcNow.AddSeconds(-1)));
        // A valid command whose password decrypts, stopped at the reset by a domain-qualified name,
        // so no real account is touched on any machine.
        _central.Reply("devices/account-commands/next", 200, Command("c3", encrypted, DeviceAccountCommandSecurity.Algorithm, DateTimeOffset.UtcNow.AddHours(1)) with { LocalUserName = @"CORP\admin" });
        _central.Reply("devices/account-commands/next", 200, Command("c4", encrypted, DeviceAccountCommandSecurity.Algorithm, DateTimeOffset.UtcNow.AddHours(1)) with { Action = "delete-user" });
        // Each command posts its result to its own path, so a reply is queued for every id.
        foreach (var id in new[] { "c1", "c2", "c3", "c4" }) _central.Reply($"devices/account-commands/{id}/result", 200, new { status = "accepted" });

        // Each call takes one command from the queue and reports on it.
        for (var i = 0; i < 4; i++) await worker.ProcessAccountCommandAsync(registration, CancellationToken.None);

        // The command id is the second-to-last path segment of .../account-commands/{id}/result.
        var results = _central.Requests.Where(x => x.Path.EndsWith("/result"))
            .ToDictionary(x => x.Path.Split('/')[^2], x => JsonSerializer.Deserialize<DeviceAccountCommandResult>(x.Body, Web)!);
        // Rejected commands never reach the reset, so their reset is not-attempted. c3 passes the
        // checks but its reset fails on the domain-qualified name, which gives failed, and its
        // logoff is not attempted.
        Assert.Equal(("rejected", "not-attempted"), (results["c1"].Status, results["c1"].PasswordResetStatus));
        Assert.Contains("RSA-PKCS1", results["c1"].Detail);
        Assert.Equal(("rejected", "not-attempted"), (results["c2"].Status, results["c2"].PasswordResetStatus));
        Assert.Equal(("failed", "failed", "not-attempted"), (results["c3"].Status, results["c3"].PasswordResetStatus, results["c3"].LogoffStatus));
        Assert.Equal("로컬 사용자 이름이 올바르지 않습니다.", results["c3"].Detail);
        Assert.Equal(("rejected", "not-attempted"), (results["c4"].Status, results["c4"].PasswordResetStatus));
        Assert.Equal("지원하지 않는 계정 명령입니다: delete-user", results["c4"].Detail);
    }

    [Fact]
    public void OnlyListedSidsMayLogOnInteractively()
    {
        // Three sessions: an owner whose SID is allowed, a guest with another SID, and a name that
        // resolves to no SID.
        InteractiveSessionAccount[] sessions = [new(1, @"SRV\owner"), new(2, @"SRV\guest"), new(3, @"SRV\gone")];
        var sids = new Dictionary<string, string> { [@"SRV\owner"] = "S-1-5-21-1-2-3-500", [@"SRV\guest"] = "S-1-5-21-1-2-3-501" };
        string? SidOf(string name) => sids.GetValueOrDefault(name);

        // A null allow-list means no restriction, so no session is reported.
        Assert.Empty(CentralManagementWorker.FindUnauthorized(sessions, null, SidOf));
        // The allowed SID is given in lower case and still matches the owner, so SIDs compare
        // without regard to case. A session whose name has no SID is reported, because it cannot
        // match.
        Assert.Equal(new[] { 2, 3 }, CentralManagementWorker.FindUnauthorized(sessions, ["s-1-5-21-1-2-3-500"], SidOf).Select(x => x.SessionId));
    }

    [Fact]
    public async Task AutomaticUpdateStartsOnceAfterTheDelayInManagedInstallsWithTheTrayArguments()
    {
        var registration = await RegisterAsync();
        _central.Reply("devices/heartbeat", 200, new HeartbeatResponse("ok", Release("9.0.0")));
        var worker = Worker();
        // The heartbeat records 9.0.0 as available, and the update delay counts from about this
        // moment.
        await worker.HeartbeatAsync(CancellationToken.None);
        var now = DateTimeOffset.UtcNow;

        // Portable-monitor registrations never update automatically, even an hour later.
        Assert.Null(worker.AutomaticUpdateToStart(registration with { RegistrationMode = "portable-monitor" }, now.AddHours(1)));
        // Nothing at 0 or 4 minutes. The release comes once at 5 minutes and not again at 6,
        // because the update has already been started.
        Assert.Null(worker.AutomaticUpdateToStart(registration, now));
        Assert.Null(worker.AutomaticUpdateToStart(registration, now.AddMinutes(4)));
        var release = worker.AutomaticUpdateToStart(registration, now.AddMinutes(5));
        Assert.Equal("9.0.0", release?.AppVersion);
        Assert.Null(worker.AutomaticUpdateToStart(registration, now.AddMinutes(6)));

        // The download URL joins the API base with the release path, and the hash, signature, key
        // id and install directory follow as named arguments.
        Assert.Equal(new[] { "--automatic", "--url", "https://central.example/api/files/9.0.0.zip", "--sha256", "AB", "--signature", "sig",
            "--signing-key-id", "update-1", "--install-directory", @"C:\TorvaRix" },
            CentralManagementWorker.BuildUpdaterArguments(release!, "https://central.example/api", @"C:\TorvaRix"));
    }

    /// <summary>
    /// The options trust only KeyId and the test's public key file. BuiltInPolicyVersion is what
    /// the state reports before any policy sync.
    /// </summary>
    private CentralManagementWorker Worker(PortableMonitoringOptions? portable = null) => new(
        NullLogger<CentralManagementWorker>.Instance,
        new CentralManagementClient(NullLogger<CentralManagementClient>.Instance),
        Options.Create(new CentralManagementOptions { TrustedPolicyKeyId = KeyId, PolicyPublicKeyFile = _publicKeyFile, BuiltInPolicyVersion = "builtin-test" }),
        Options.Create(portable ?? new PortableMonitoringOptions()));

    private async Task<ManagementRegistration> RegisterAsync()
    {
        // The registration points at LocalCentral and stores cred-1 in protected form, as a real
        // registration stores it.
        var registration = new ManagementRegistration(_central.BaseUrl, "org-1", "dev-1", "srv1", "F1",
            DeviceCredentialProtection.Protect("cred-1"), DateTimeOffset.UtcNow);
        await ManagementRegistrationStore.SaveAsync(registration);
        return registration;
    }

    /// <summary>
    /// Read straight from the file, so the test sees exactly what the worker wrote.
    /// </summary>
    private static async Task<AgentRuntimeState> LoadRuntimeStateAsync()
        => JsonSerializer.Deserialize<AgentRuntimeState>(await File.ReadAllTextAsync(AgentRuntimeStateStore.DefaultPath))!;

    private static CentralRelease Release(string version)
        => new(version, "", "/files/" + version + ".zip", "AB", "notes", null, "sig", "update-1", ReleasePackageSignature.Algorithm);

    private static GuardPolicyDocument Policy(string version, DateTimeOffset? expiresAt)
        => new(version, EnforcementMode.Enforce, [], [3389], 5, 10, 24, DateTimeOffset.UtcNow.AddHours(-1), expiresAt);

    private SignedGuardPolicy Sign(GuardPolicyDocument policy) => GuardPolicySignature.Sign(policy, KeyId, _policyKey.ExportPkcs8PrivateKeyPem());

    private static DeviceAccountCommand Command(string id, string encrypted, string algorithm, DateTimeOffset expiresAt)
        => new(id, "reset-password", "storeadmin", encrypted, algorithm, "all", "key-" + id, DateTimeOffset.UtcNow, expiresAt);
}
