/*
 * Drives the setup program end to end through Program.Run with --quiet and checks the rules that
 * its parsers, validators and file workflows keep. Each test gets a fresh temp root. The
 * constructor points the registration store's data-directory environment variable into that root,
 * and Dispose restores the old value and deletes the root. Helpers write enrollment documents and
 * payload folders. A loopback HttpListener plays the enrollment endpoint: it answers every request
 * with one fixed status and body, and records the last request's path and body for assertions.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using TorvaRix.ServerGuard.Core;
using TorvaRix.ServerGuard.Setup;

namespace TorvaRix.ServerGuard.Desktop.Tests;

/// <summary>
/// Setup's jobs as Program dispatches them (always --quiet, so no message box), then the rules they
/// rest on. Registration needs the MachineGuid that stubs/machine-guid/seed.sh writes for Mono.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// Has the prefix and length that registration validation accepts. The theory cases below
    /// change the prefix or shorten it to make validation fail.
    /// </summary>
    private const string Token = "SGI_0123456789abcdefghij";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root and no test sees
    /// another's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "tsg-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overrides it so Dispose can put it back. A null here means
    /// the variable was unset, and setting it back to null removes it.
    /// </summary>
    private readonly string? _previousDataDirectory = Environment.GetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable);

    public SetupTests()
    {
        Directory.CreateDirectory(_root);
        // For the length of one test, every registration read or write by the code under test
        // resolves under this root.
        Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, Path.Combine(_root, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(ManagementRegistrationStore.DataDirectoryEnvironmentVariable, _previousDataDirectory);
        // The delete is recursive. An IOException is swallowed so that cleanup cannot fail a test
        // that passed.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public void UnattendedRefusesATokenOnTheCommandLine()
    {
        // A token passed straight on the command line is refused with InvalidArguments rather than
        // used.
        Assert.Equal(UnattendedSetup.InvalidArguments, Program.Run(["--enrollment-token", Token, "--quiet"]));
        // Without an enrollment file the runner itself refuses, and logs why.
        var log = Path.Combine(_root, "logs", "setup.log");
        // The logs folder does not exist yet, so reading the file afterwards also shows that the
        // runner creates the log's directory.
        Assert.Equal(UnattendedSetup.InvalidArguments, Program.Run(["--log-file", log, "--quiet"]));
        Assert.Contains("--enrollment-file이 필요합니다", File.ReadAllText(log));
    }

    [Fact]
    public async Task UnattendedRefusedRegistrationExitsWith20AndKeepsTheKeyFile()
    {
        // A Forbidden reply with a message body; the runner must copy the server's message into
        // its log.
        using var server = new EnrollmentServer(HttpStatusCode.Forbidden, """{"message":"설치키가 만료되었습니다."}""");
        var (document, log) = (WriteEnrollment(server.BaseUrl), Path.Combine(_root, "setup.log"));

        // Program.Run is synchronous and makes the HTTP call itself. Running it on the thread pool
        // lets the test await it while the listener loop answers.
        var code = await Task.Run(() => Program.Run(["--enrollment-file", document, "--payload-directory", WritePayload(),
            "--install-directory", Path.Combine(_root, "TorvaRix Server Guard"), "--log-file", log, "--quiet"]));

        Assert.Equal(UnattendedSetup.RegistrationFailed, code);
        Assert.Contains("설치키가 만료되었습니다.", File.ReadAllText(log));
        // A refused registration leaves the key file where it was, and nothing is saved to the
        // registration store.
        Assert.True(File.Exists(document));
        Assert.False(File.Exists(ManagementRegistrationStore.DefaultPath));
    }

    [Fact]
    public async Task UnattendedInstallRegistersThenExitsWith30AtTheWindowsServiceStep()
    {
        using var server = new EnrollmentServer(HttpStatusCode.OK,
            """{"deviceId":"dev-7","deviceCredential":"secret-credential","organizationId":"org-3","deleteEnrollmentFile":true}""");
        var document = WriteEnrollment(server.BaseUrl);
        var install = Path.Combine(_root, "TorvaRix Server Guard");
        var log = Path.Combine(_root, "setup.log");

        // The padded machine name must reach the request body trimmed, as the assertion on
        // "store-01" checks.
        var code = await Task.Run(() => Program.Run(["--enrollment-file", document, "--payload-directory", WritePayload(),
            "--install-directory", install, "--log-file", log, "--machine-name", "  store-01 ", "--quiet"]));

        // Registration and the file copy both succeed, but the Windows service step fails in this
        // environment, so the run ends with InstallationFailed.
        Assert.Equal(UnattendedSetup.InstallationFailed, code);
        Assert.Contains("\"machineName\":\"store-01\"", server.LastRequest);
        // LastRequest is the path, a space, then the body, so StartsWith pins the endpoint path.
        Assert.StartsWith("/api/v1/server-guard/enroll ", server.LastRequest);
        var registration = await ManagementRegistrationStore.LoadAsync();
        Assert.Equal(("org-3", "dev-7"), (registration!.OrganizationId, registration.DeviceId));
        // The saved file must not hold the credential in clear text; only the protected form is
        // stored, and Unprotect turns it back into the original.
        Assert.DoesNotContain("secret-credential", File.ReadAllText(ManagementRegistrationStore.DefaultPath));
        Assert.Equal("secret-credential", DeviceCredentialProtection.Unprotect(registration.ProtectedDeviceCredential));
        // The server consented, so the used key file is gone; payload and uninstaller are in place.
        Assert.False(File.Exists(document));
        Assert.True(File.Exists(Path.Combine(install, "TorvaRix.ServerGuard.Agent.exe")));
        Assert.True(File.Exists(Path.Combine(install, InstalledProductRegistration.UninstallerFileName)));
        Assert.Contains("Agent Windows 서비스 등록 실패", File.ReadAllText(log));
    }

    [Fact]
    public void MissingPayloadFailsAsAnInstallationStepBeforeRegistering()
    {
        var log = Path.Combine(_root, "setup.log");
        // The address is never called: the payload check comes first.
        var code = Program.Run(["--enrollment-file", WriteEnrollment("http://127.0.0.1:9"), "--payload-directory",
            Path.Combine(_root, "none"), "--install-directory", Path.Combine(_root, "i"), "--log-file", log, "--quiet"]);
        // A missing payload maps to InstallationFailed even though registration was never tried.
        Assert.Equal(UnattendedSetup.InstallationFailed, code);
        Assert.Contains("필수 파일이 없습니다", File.ReadAllText(log));
    }

    [Fact]
    public void SetupPolicyResolvesAgainstItsFolderAndTheCommandLineWins()
    {
        // The policy's installDirectory contains this variable, so the expected path can be built
        // from _root.
        Environment.SetEnvironmentVariable("TSG_TEST_DRIVE", _root);
        var policy = Path.Combine(_root, "p", SetupPolicy.AutomaticFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(policy)!);
        // The relative enrollmentFile and logFile must resolve against the policy's own folder.
        // installDirectory is padded and uses the variable, and machineName is blank.
        File.WriteAllText(policy, """
            {"enrollmentFile":"keys/store.json","installDirectory":" %TSG_TEST_DRIVE%/guard ","machineName":"  ",
             "logFile":"logs/setup.log","apiBaseUrl":"https://ops.test/"}
            """);

        // --machine-name replaces the blank policy value, and --keep-enrollment-file turns
        // DeleteEnrollmentFile off.
        var options = UnattendedSetupOptions.Parse(["--setup-policy", policy, "--machine-name", "cli", "--keep-enrollment-file"]);

        Assert.Equal(Path.Combine(_root, "p", "keys", "store.json"), options.EnrollmentFile);
        Assert.Equal(Path.Combine(_root, "p", "logs", "setup.log"), options.LogFile);
        // The variable is expanded and the surrounding spaces are trimmed, but the forward slash
        // stays as written.
        Assert.Equal(_root + "/guard", options.InstallDirectory);
        // At the parse stage the API URL keeps its trailing slash; Validate drops it later, as the
        // trimming test below shows.
        Assert.Equal(("cli", "https://ops.test/"), (options.MachineName, options.ApiBaseUrl));
        // An omitted Unattended means unattended, so quiet; the flag overrides the policy's delete.
        Assert.True(options.Quiet);
        Assert.False(options.DeleteEnrollmentFile);

        // An unsupported schemaVersion makes Load throw InvalidDataException, and Program.Run maps
        // the same file to InvalidArguments.
        File.WriteAllText(policy, """{"schemaVersion":2}""");
        Assert.Throws<InvalidDataException>(() => SetupPolicy.Load(policy));
        Assert.Equal(UnattendedSetup.InvalidArguments, Program.Run(["--setup-policy", policy, "--quiet"]));
    }

    [Fact]
    public void ServiceSwitchesDispatchAndTheWatchdogHonoursAMaintenanceStop()
    {
        // A random name, so the maintenance stop recorded by --stop-agent-service cannot match a
        // real service; finally clears it.
        var service = "TsgTest" + Guid.NewGuid().ToString("N");
        try
        {
            // Off Windows every sc.exe call fails, which the callers read as a non-zero exit code.
            Assert.Equal(1, Program.Run(["--stop-agent-service", "--service-name", service, "--quiet", "--minutes", "60"]));
            // Right after the 60-minute stop, the watchdog returns 0 without touching the service.
            Assert.Equal(0, Program.Run(["--service-watchdog", "--service-name", service, "--quiet"]));
            Assert.Equal(1, Program.Run(["--start-agent-service", "--service-name", service, "--quiet"]));
            // After the start attempt, the watchdog no longer returns 0, so the stop recorded
            // earlier no longer holds it back.
            Assert.Equal(1, Program.Run(["--service-watchdog", "--service-name", service, "--quiet"]));
            Assert.Equal(1, Program.Run(["--stop-agent-service", "--quiet"]));
            Assert.Equal(1, Program.Run(["--install-portable-service", "--quiet"]));
        }
        finally
        {
            // The stop record lives under AppContext.BaseDirectory, outside the temp root, so it
            // is removed here even when an assertion fails.
            ServiceMaintenanceStop.Clear(AppContext.BaseDirectory, service);
        }
    }

    [Fact]
    public async Task AnExpiredMaintenanceStopIsClearedAndTheServiceCheckedAgain()
    {
        // An expiry one minute in the past makes the saved stop stale.
        ServiceMaintenanceStop.Save(_root, new ServiceMaintenanceStop("Agent", DateTimeOffset.UtcNow.AddMinutes(-1)));
        // With the stop expired, the watchdog goes on to check the service, which throws here; any
        // exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => ServiceWatchdogRegistration.RunAsync("Agent", _root, DateTimeOffset.UtcNow, default));
        // The stale record is removed on the way, before the service check fails.
        Assert.Null(ServiceMaintenanceStop.Load(_root, "Agent"));
    }

    [Theory]
    [InlineData("ftp://ops.test", Token, "store", "HTTPS")]
    [InlineData("http://ops.test", Token, "store", "HTTPS")]
    [InlineData("https://ops.test", "SGI_short", "store", "설치키")]
    [InlineData("https://ops.test", "XYZ_0123456789abcdefghij", "store", "설치키")]
    [InlineData("https://ops.test", Token, "   ", "서버 이름")]
    public void RegistrationInputIsRefused(string url, string token, string machine, string reason)
    {
        // The cases cover an ftp scheme, plain http to a host that is not loopback, a token that
        // is too short, a wrong token prefix, and a blank machine name. Each one is matched on a
        // phrase from the exception message.
        var error = Assert.Throws<ArgumentException>(() => SetupRegistrationWorkflow.Validate(new SetupRegistrationInput(url, token, machine)));
        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public void RegistrationInputIsTrimmedAndLoopbackHttpAccepted()
    {
        // Every field is trimmed and the URL loses its trailing slash. Plain http is accepted
        // because the host is 127.0.0.1.
        var input = SetupRegistrationWorkflow.Validate(new SetupRegistrationInput(" http://127.0.0.1:5080/ ", $" {Token} ", " store "));
        Assert.Equal(("http://127.0.0.1:5080", Token, "store"), (input.ApiBaseUrl, input.EnrollmentToken, input.MachineName));
        // The validated record is reused with only the name changed; 121 characters is refused.
        Assert.Throws<ArgumentException>(() => SetupRegistrationWorkflow.Validate(input with { MachineName = new string('a', 121) }));

        var other = Path.Combine(_root, "other.json");
        // The $$ raw string keeps the single braces as literal JSON while {{Token}} interpolates.
        // The document is refused because of its product value, even though its URL and token are
        // valid.
        File.WriteAllText(other, $$"""{"product":"Other","apiBaseUrl":"https://ops.test","enrollmentToken":"{{Token}}"}""");
        Assert.Throws<InvalidDataException>(() => SetupRegistrationWorkflow.LoadEnrollmentDocument(other));
    }

    // The drive-root checks (UninstallWorkflow.ValidateTarget, the portable NormalizeInstallDirectory
    // and ValidateRemovalTarget) refuse every path off Windows, where the root "/" trims to nothing,
    // and the portable layout names runtime\ files; the rules below are the parts that run here.
    [Fact]
    public void InstallDirectoryAlwaysEndsInTheFolderUninstallMayRemove()
    {
        // The trailing separator is trimmed. The path already ends in the product folder name,
        // matched here in lower case, so nothing is appended.
        Assert.Equal("/opt/torvarix server guard", SetupInstallationWorkflow.NormalizeInstallDirectory("/opt/torvarix server guard/"));
        // A parent folder is trimmed and gets the product folder appended.
        Assert.Equal("/opt/apps/TorvaRix Server Guard", SetupInstallationWorkflow.NormalizeInstallDirectory(" /opt/apps "));
        // The root "/" yields a single-slash path to the product folder, not a doubled separator.
        Assert.Equal("/TorvaRix Server Guard", SetupInstallationWorkflow.NormalizeInstallDirectory("/"));
        // A blank path is refused.
        Assert.Throws<ArgumentException>(() => SetupInstallationWorkflow.NormalizeInstallDirectory(" "));
    }

    [Fact]
    public void PortableMigrationDecisions()
    {
        // Migration is wanted when the first flag is false, even for equal folders, and when the
        // two folders differ.
        Assert.True(PortableInstallationWorkflow.ShouldMigrateOperationalData(false, "/d/guard", "/d/guard"));
        Assert.True(PortableInstallationWorkflow.ShouldMigrateOperationalData(true, "/d/guard", "/e/guard"));
        // A third folder that differs also triggers migration. When all three resolve to one
        // folder after the trailing separator is trimmed, migration is not wanted.
        Assert.True(PortableInstallationWorkflow.ShouldMigrateOperationalData(true, "/d/guard", "/d/guard", "/b/guard"));
        Assert.False(PortableInstallationWorkflow.ShouldMigrateOperationalData(true, "/d/guard", "/d/guard/", "/d/guard"));
        // An in-place update counts as established only with the flag true and both folders the
        // same.
        Assert.True(PortableInstallationWorkflow.IsEstablishedInPlaceUpdate(true, "/d/guard", "/d/guard"));
        Assert.False(PortableInstallationWorkflow.IsEstablishedInPlaceUpdate(false, "/d/guard", "/d/guard"));
    }

    [Fact]
    public void OperationalDataMigrationKeepsTargetFilesUnlessOverwriting()
    {
        var source = Path.Combine(_root, "old");
        var (state, logs) = (Path.Combine(_root, "new", "State"), Path.Combine(_root, "new", "Logs"));
        Directory.CreateDirectory(Path.Combine(source, "State", "sub"));
        File.WriteAllText(Path.Combine(source, "State", "sub", "a.json"), "old");
        File.WriteAllText(Path.Combine(source, "State", "b.json"), "old");
        Directory.CreateDirectory(state);
        File.WriteAllText(Path.Combine(state, "b.json"), "new");

        // Without overwrite, files missing from the target are copied, including nested folders,
        // and the b.json already there keeps "new".
        PortableInstallationWorkflow.MigratePortableOperationalData(source, state, logs, overwrite: false);
        Assert.Equal(("old", "new"), (File.ReadAllText(Path.Combine(state, "sub", "a.json")), File.ReadAllText(Path.Combine(state, "b.json"))));
        // The default call overwrites, so b.json takes the source's "old".
        PortableInstallationWorkflow.MigratePortableOperationalData(source, state, logs);
        Assert.Equal("old", File.ReadAllText(Path.Combine(state, "b.json")));
    }

    [Fact]
    public void RemovalAndUninstallTargets()
    {
        var registered = Path.Combine(_root, "registered");
        // The registered folder does not exist yet, so the current folder wins, with its trailing
        // separator trimmed.
        Assert.Equal("/d/current", PortableInstallationWorkflow.ResolveUninstallTarget("/d/current/", registered));
        Directory.CreateDirectory(registered);
        // Once the registered folder exists it wins, also trimmed.
        Assert.Equal(registered, PortableInstallationWorkflow.ResolveUninstallTarget("/d/current", registered + "/"));

        Assert.True(PortableInstallationWorkflow.IsSupportedPortableFolderName("torvarix-server-guard-portable"));
        Assert.False(PortableInstallationWorkflow.IsSupportedPortableFolderName("registered"));
    }

    private string WriteEnrollment(string apiBaseUrl)
    {
        // A unique name on each call, so one test can write several documents.
        var path = Path.Combine(_root, "enrollment-" + Guid.NewGuid().ToString("N") + ".json");
        // The anonymous type's property names become the JSON keys exactly as written: product,
        // apiBaseUrl and enrollmentToken.
        File.WriteAllText(path, JsonSerializer.Serialize(new { product = "TorvaRix Server Guard", apiBaseUrl, enrollmentToken = Token }));
        return path;
    }

    private string WritePayload()
    {
        var payload = Path.Combine(_root, "InstallerFiles");
        Directory.CreateDirectory(payload);
        // The four files the payload check looks for; each file's content is just its own name.
        foreach (var name in new[] { "TorvaRix.ServerGuard.Agent.exe", "TorvaRix.ServerGuard.Tray.exe", "TorvaRix.ServerGuard.Updater.exe", "appsettings.json" })
            File.WriteAllText(Path.Combine(payload, name), name);
        return payload;
    }

    /// <summary>
    /// Answers every enroll request on 127.0.0.1 with one status and body.
    /// </summary>
    private sealed class EnrollmentServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public EnrollmentServer(HttpStatusCode status, string body)
        {
            // Binding a TcpListener to port 0 lets the OS choose a free port, which is read and
            // then released, because HttpListener prefixes need an explicit port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            // HttpListener prefixes must end in a slash.
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // A fire-and-forget accept loop. Dispose's Close makes the pending GetContextAsync
            // throw, which ends the loop inside this discarded task.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The request is recorded before the response is written, so by the time
                    // Program.Run reads the reply, LastRequest already holds this request.
                    using (var reader = new StreamReader(context.Request.InputStream)) LastRequest = context.Request.Url!.AbsolutePath + " " + await reader.ReadToEndAsync();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = (int)status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }
        public string LastRequest { get; private set; } = "";

        public void Dispose() => _listener.Close();
    }
}
