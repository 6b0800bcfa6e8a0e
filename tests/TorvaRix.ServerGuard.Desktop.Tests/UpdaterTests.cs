/*
 * Exercises the updater's verification and the portable update path without a network or real
 * keys. A hash mismatch must stop before the key is read, an untrusted key id is refused, and a
 * package missing a file under InstallerFiles is rejected. A plain-HTTP portable download fails,
 * and the failure is recorded for the heartbeat. Start and rollback plans are checked as ordered
 * action lists, and file replacement and restore run on temp folders.
 */
using System.Security.Cryptography;
using TorvaRix.ServerGuard.Core;
using TorvaRix.ServerGuard.Updater;
using Launcher = TorvaRix.ServerGuard.Portable.Program;
using UpdaterProgram = TorvaRix.ServerGuard.Updater.Program;

namespace TorvaRix.ServerGuard.Desktop.Tests;

public sealed class UpdaterTests
{
    /// <summary>
    /// A Progress with no handler, so progress reports go nowhere.
    /// </summary>
    private static readonly IProgress<UpdateProgress> Quiet = new Progress<UpdateProgress>();

    private static string NewDirectory()
    {
        // All test folders share the updater-tests parent, and none of them is deleted afterwards.
        var path = Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string Write(string directory, string name, string text)
    {
        var path = Path.Combine(directory, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Trusts the given key id and points at an empty PEM, so a test built on it can only get as
    /// far as the key-id check.
    /// </summary>
    private static string InstallWithKey(string keyId)
    {
        var install = NewDirectory();
        Write(install, "appsettings.json", "{\"UpdateSecurity\":{\"TrustedSigningKeyId\":\"" + keyId + "\",\"PublicKeyFile\":\"release.pem\"}}");
        Write(install, "release.pem", "-----BEGIN PUBLIC KEY-----\n-----END PUBLIC KEY-----");
        return install;
    }

    [Fact]
    public async Task ManagedUpdateRefusesPackageWhoseHashDoesNotMatchBeforeTheKeyIsRead()
    {
        var work = NewDirectory();
        var package = Write(work, "package.zip", "release");
        // No appsettings.json: reaching the signature step would throw FileNotFoundException.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => UpdaterProgram.VerifyPackageAsync(
            package, new string('A', 64), "c2ln", "release-1", NewDirectory(), Quiet));
        Assert.StartsWith("SHA-256가 일치하지 않습니다.", error.Message);
    }

    [Fact]
    public async Task ManagedUpdateRefusesUntrustedSigningKeyId()
    {
        var work = NewDirectory();
        var package = Write(work, "package.zip", "release");
        string hash;
        // Convert.ToHexString gives upper-case hex of the real digest, so the hash check passes
        // and verification moves on to the key id.
        using (var sha = SHA256.Create()) hash = Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(package)));
        var error = await Assert.ThrowsAsync<CryptographicException>(() => UpdaterProgram.VerifyPackageAsync(
            package, hash, "c2ln", "release-2", InstallWithKey("release-1"), Quiet));
        Assert.Equal("신뢰하지 않는 업데이트 서명 Key ID입니다.", error.Message);
    }

    [Fact]
    public void ManagedPackageNeedsEveryRequiredFileInInstallerFilesEvenWhenPayloadIsComplete()
    {
        var extracted = NewDirectory();
        foreach (var name in new[] { "TorvaRix.ServerGuard.Agent.exe", "TorvaRix.ServerGuard.Tray.exe",
                     "TorvaRix.ServerGuard.Updater.exe", "TorvaRix.ServerGuard.Uninstall.exe", "appsettings.json" })
        {
            Write(extracted, Path.Combine("payload", name), "x");
            // The uninstaller is present in payload but not in InstallerFiles, and that alone
            // makes ResolvePayload fail.
            if (!name.Contains("Uninstall")) Write(extracted, Path.Combine("InstallerFiles", name), "x");
        }

        var error = Assert.Throws<InvalidDataException>(() => UpdaterProgram.ResolvePayload(extracted));
        Assert.Equal("업데이트 패키지에 필수 파일이 없습니다.", error.Message);
    }

    [Fact]
    public async Task PortableUpdateRefusesPlainHttpAndRecordsTheFailureForTheHeartbeat()
    {
        var root = NewDirectory();
        var launcher = Write(root, "TorvaRix.ServerGuard.Portable.exe", "old");
        // A plain-HTTP URL is refused while preparing, before anything is downloaded.
        var exit = await PortableUpdater.RunAsync(
            ["--portable", "--url", "http://127.0.0.1:9/release.zip", "--sha256", new string('A', 64), "--signature", "c2ln",
             "--signing-key-id", "release-1", "--install-directory", root, "--automatic"], Quiet);

        Assert.Equal(1, exit);
        // The launcher is untouched, and the result store for this root records the failure at the
        // prepare stage.
        Assert.Equal("old", File.ReadAllText(launcher));
        var recorded = await UpdateResultTelemetryStore.LoadAsync(UpdateResultTelemetryStore.PathForPortableRoot(root));
        Assert.Equal(("failed", "prepare"), (recorded!.Status, recorded.Stage));
    }

    [Fact]
    public void PortableStartResumesTheServiceThroughSetupOrTheStandaloneLauncher()
    {
        // When the service existed, setup runs first, then the service starts, then the launcher.
        Assert.Equal([PortableStartAction.RunSetup, PortableStartAction.StartService, PortableStartAction.StartLauncher],
            PortableUpdater.PlanStart(serviceExisted: true));
        Assert.Equal([PortableStartAction.StartLauncher], PortableUpdater.PlanStart(serviceExisted: false));
    }

    [Fact]
    public void PortableRollbackEndsStartedProcessesAndTouchesTheServiceOnlyWhenItExisted()
    {
        // The full rollback when a service existed and the start had begun. Started processes end
        // first, and the service is stopped before files are restored and restarted after.
        Assert.Equal(
            [PortableRollbackAction.TerminateRecoveryProcesses, PortableRollbackAction.StopService,
             PortableRollbackAction.StopInstallProcesses, PortableRollbackAction.RestoreFiles,
             PortableRollbackAction.RestartService, PortableRollbackAction.RestartLauncher],
            PortableUpdater.PlanRollback(serviceExisted: true, startBegun: true));
        // With no service and no start begun, only the install processes are stopped, the files
        // are restored and the launcher is restarted.
        Assert.Equal(
            [PortableRollbackAction.StopInstallProcesses, PortableRollbackAction.RestoreFiles, PortableRollbackAction.RestartLauncher],
            PortableUpdater.PlanRollback(serviceExisted: false, startBegun: false));
    }

    [Fact]
    public void PortableFilesAreReplacedInRootAndRuntimeAndRestoredExactly()
    {
        var root = NewDirectory();
        var extracted = NewDirectory();
        var backup = Path.Combine(NewDirectory(), "backup");
        var launcher = Write(root, "TorvaRix.ServerGuard.Portable.exe", "old");
        var agent = Write(root, Path.Combine("runtime", "TorvaRix.ServerGuard.Agent.exe"), "old");
        // The State file must survive: the packaged copy under State is not applied.
        var state = Write(root, Path.Combine("State", "runtime-state.json"), "state");
        Write(extracted, "TorvaRix.ServerGuard.Portable.exe", "new");
        Write(extracted, Path.Combine("runtime", "TorvaRix.ServerGuard.Agent.exe"), "new");
        Write(extracted, Path.Combine("runtime", "Added.dll"), "new");
        Write(extracted, Path.Combine("State", "runtime-state.json"), "packaged");
        var added = new List<string>();

        // added collects files that did not exist before, so RestoreFiles can delete them.
        PortableUpdater.ReplaceFiles(extracted, root, backup, added, Quiet);
        Assert.Equal(("new", "new", "state"), (File.ReadAllText(launcher), File.ReadAllText(agent), File.ReadAllText(state)));

        // Restore brings back the backed-up originals and removes the added Added.dll.
        PortableUpdater.RestoreFiles(root, backup, added);
        Assert.Equal(("old", "old"), (File.ReadAllText(launcher), File.ReadAllText(agent)));
        Assert.False(File.Exists(Path.Combine(root, "runtime", "Added.dll")));
    }

    [Fact]
    public void LauncherMigratesOnlyWhenTheRegisteredRootIsAnotherFolder()
    {
        var root = NewDirectory();
        // With no registered root, migration is required.
        Assert.True(Launcher.RequiresInPlaceMigration(root, null));
        // The same folder in upper case with a trailing separator counts as equal.
        Assert.False(Launcher.RequiresInPlaceMigration(root, root.ToUpperInvariant() + Path.DirectorySeparatorChar));
        // A sibling folder that shares the prefix still counts as another folder.
        Assert.True(Launcher.RequiresInPlaceMigration(root, root + "-old"));
    }

    [Fact]
    public void LauncherRunsSetupQuietlyForAnyArgumentAndStandaloneOnlyWhenAsked()
    {
        // Quiet setup runs for any argument and is skipped only when there are no arguments.
        Assert.False(Launcher.ShouldUseQuietSetup([]));
        Assert.True(Launcher.ShouldUseQuietSetup(["--automatic"]));
        // The standalone flag is matched without regard to case.
        Assert.True(Launcher.ShouldRunStandaloneFolderMode(["--STANDALONE-FOLDER-MODE"]));
        Assert.False(Launcher.ShouldRunStandaloneFolderMode([]));
    }
}
