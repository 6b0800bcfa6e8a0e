/*
 * Installs, relocates, updates, restarts and uninstalls a portable agent by running a Windows
 * service, a tray scheduled task, ACL changes and folder cleanup through sc.exe, schtasks.exe,
 * icacls.exe and cmd.exe. Install and migrate both run InstallCoreAsync inside a rollback wrapper.
 * That method validates paths, stops running copies, copies the bundle and merges State and Logs
 * data, then locks down ACLs and creates or reconfigures the service before starting it. Only
 * after the service is running does it record the product location, retire older locations and try
 * to start the tray. Every external command goes through RunAsync, which returns an exit code or a
 * 0/1 verdict on the output. The product registration's install location is the shared state that
 * links install, rollback and uninstall.
 */
using TorvaRix.ServerGuard.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace TorvaRix.ServerGuard.Setup;

/// <summary>
/// Static workflow with no instance state; the only persistent state it reads and writes lives in
/// the service control manager, the registry, scheduled tasks and the install folder.
/// </summary>
internal static class PortableInstallationWorkflow
{
    public const string ServiceName = "TorvaRixServerGuardPortableAgent";
    public const string ServiceDisplayName = "TorvaRix Server Guard Portable Agent";
    public const string TrayRunValueName = "TorvaRix Server Guard Portable Tray";
    public const string ProductFolderName = "TorvaRix Server Guard Portable";
    public const string PortableFolderName = "TorvaRix-Server-Guard-Portable";
    private const string PortableFile = "TorvaRix.ServerGuard.Portable.exe";
    private const string PortableSetupFile = "TorvaRix.ServerGuard.Portable.Setup.exe";
    private const string PortableUninstallerFile = "TorvaRix.ServerGuard.Portable.Uninstall.exe";
    private const string AgentRelativePath = @"runtime\TorvaRix.ServerGuard.Agent.exe";
    private const string TrayRelativePath = @"runtime\TorvaRix.ServerGuard.Tray.exe";

    /// <summary>
    /// Fixed target used only by ResolveAutomaticFixedDiskInstallDirectory; it must not be a drive
    /// root, or normalization throws.
    /// </summary>
    public static string DefaultInstallDirectory => @"D:\ELVATRO\TorvaRix\serverguard";

    /// <summary>
    /// In-place install: the install directory must resolve to the source folder, or be blank so
    /// that it defaults to it.
    /// </summary>
    public static Task InstallAsync(string sourceDirectory, string installDirectory, CancellationToken cancellationToken = default)
        => InstallWithRollbackAsync(sourceDirectory, installDirectory, allowRelocation: false, cancellationToken);

    /// <summary>
    /// Relocating install: the bundle is copied from the source into any non-root install
    /// directory.
    /// </summary>
    public static Task MigrateAsync(string sourceDirectory, string installDirectory, CancellationToken cancellationToken = default)
        => InstallWithRollbackAsync(sourceDirectory, installDirectory, allowRelocation: true, cancellationToken);

    /// <summary>
    /// Both values are captured before any change so that a failure can be undone against the state
    /// that existed when the call began.
    /// </summary>
    private static async Task InstallWithRollbackAsync(string sourceDirectory, string installDirectory, bool allowRelocation, CancellationToken cancellationToken)
    {
        // A query exit code of 0 means the service is registered; any other code, including "does
        // not exist", counts as absent.
        var serviceExisted = await ServiceExistsAsync(ServiceName, cancellationToken);
        var previousInstall = PortableProductRegistration.GetInstallLocation();
        try
        {
            await InstallCoreAsync(sourceDirectory, installDirectory, allowRelocation, serviceExisted, cancellationToken);
        }
        catch
        {
            // An existing service is pointed back at the previously registered location; one this
            // call created is stopped and deleted instead.
            if (serviceExisted)
            {
                await RestorePreviousPortableServiceAsync(previousInstall);
            }
            else
            {
                await StopServiceBestEffortAsync(ServiceName);
                // CancellationToken.None lets cleanup run even when the failure was a
                // cancellation; the delete result is ignored because the service may never have
                // been created.
                _ = await RunAsync("sc.exe", new[] { "delete", ServiceName }, CancellationToken.None);
            }
            // A bare rethrow keeps the original exception and its stack as the caller's result;
            // compensation failures never replace it.
            throw;
        }
    }

    private static async Task InstallCoreAsync(string sourceDirectory, string installDirectory, bool allowRelocation, bool serviceExisted, CancellationToken cancellationToken)
    {
        var source = NormalizeInstallDirectory(sourceDirectory);
        // Without relocation, ResolveInPlaceInstallDirectory throws unless the requested path
        // equals the source, so source and install are the same folder and the copy step below is
        // skipped.
        var install = allowRelocation ? NormalizeInstallDirectory(installDirectory) : ResolveInPlaceInstallDirectory(source, installDirectory);
        // The source must be a full extracted bundle, with the launcher, agent and tray all
        // present, before anything is stopped or changed.
        ValidatePortableRoot(source);
        var previousInstall = PortableProductRegistration.GetInstallLocation();
        // True only when the service already exists, source equals install, and the registered
        // location is that same folder; such a rerun keeps the watchdog and tray registrations as
        // they are.
        var establishedInPlaceUpdate = IsEstablishedInPlaceUpdate(serviceExisted, source, install, previousInstall);
        // A service under the older agent name blocks install unless its install folder can be
        // found for data migration.
        var hasLegacyService = await ServiceExistsAsync("TorvaRixServerGuardAgent", cancellationToken);
        var legacyInstallForMigration = hasLegacyService ? PortableServiceRegistration.FindLegacyInstallDirectory() : null;
        if (hasLegacyService && legacyInstallForMigration is null)
        {
            throw new InvalidOperationException("설치형 TorvaRix Server Guard가 이미 있어 포터블 서비스를 함께 설치할 수 없습니다.");
        }
        // The progress journal goes into the target's Logs folder; its stage names show how far a
        // failed run got.
        WriteSetupProgress(install, "begin", establishedInPlaceUpdate);
        // 현재 버전이 이미 설치되어 있는 경우에는 서비스 watchdog을 제거하지 않는다.
        if (!establishedInPlaceUpdate)
        {
            await ServiceWatchdogRegistration.RemoveAsync("TorvaRix Server Guard Portable Agent Watchdog", cancellationToken);
        }
        // The service is stopped before files are replaced, and a timeout here aborts the install
        // and triggers rollback.
        await StopServiceAsync(ServiceName, cancellationToken);
        // Processes are killed in the source, the target and any differing previous location,
        // because any of them may hold files open that are about to be copied or moved.
        await StopProcessesInRootAsync(source, cancellationToken);
        await StopProcessesInRootAsync(install, cancellationToken);
        if (!string.IsNullOrWhiteSpace(previousInstall) && !Path.GetFullPath(previousInstall).Equals(install, StringComparison.OrdinalIgnoreCase))
        {
            await StopProcessesInRootAsync(previousInstall, cancellationToken);
        }

        // Copies only when relocating; CopyDirectory leaves out State, Logs and
        // portable-service.json, which are merged separately below.
        if (!source.Equals(install, StringComparison.OrdinalIgnoreCase)) CopyDirectory(source, install);
        var setupPath = Path.Combine(install, PortableSetupFile);
        if (!File.Exists(setupPath)) throw new FileNotFoundException("포터블 GUI 설치 파일이 없습니다.", setupPath);
        // The uninstaller is a copy of the setup executable under another name, so a missing setup
        // file fails the install here.
        File.Copy(setupPath, Path.Combine(install, PortableUninstallerFile), overwrite: true);

        var stateDirectory = Path.Combine(install, "State");
        var logDirectory = Path.Combine(install, "Logs");
        // Both folders must exist before migration copies into them and before icacls runs on
        // them.
        Directory.CreateDirectory(stateDirectory);
        Directory.CreateDirectory(logDirectory);
        // Migration order matters because later copies overwrite earlier ones: shared data, then
        // the legacy folder, then the source, then the previous location. A file present in both
        // the source State and the previous State ends up as the previous location's copy.
        var migrateOperationalData = ShouldMigrateOperationalData(serviceExisted, source, install, previousInstall);
        if (migrateOperationalData)
        {
            MigrateSharedPortableData(stateDirectory);
        }
        if (legacyInstallForMigration is not null)
        {
            MigratePortableOperationalData(legacyInstallForMigration, stateDirectory, logDirectory);
        }
        if (migrateOperationalData)
        {
            // When source equals install, CopyDataDirectory sees identical paths and returns, so
            // an in-place run never copies State onto itself.
            MigratePortableOperationalData(source, stateDirectory, logDirectory);
        }
        if (migrateOperationalData && !string.IsNullOrWhiteSpace(previousInstall) && Directory.Exists(previousInstall) && !Path.GetFullPath(previousInstall).Equals(install, StringComparison.OrdinalIgnoreCase))
        {
            MigratePortableOperationalData(previousInstall, stateDirectory, logDirectory);
        }
        WriteSetupProgress(install, "operational-data-ready", establishedInPlaceUpdate);
        // An existing service only has the top-level ACL replaced; a new install first resets the
        // whole State tree so that no stale child entries survive.
        if (serviceExisted)
        {
            await ProtectStateRootAsync(stateDirectory, cancellationToken);
        }
        else
        {
            await ProtectStateDirectoryAsync(stateDirectory, cancellationToken);
        }
        // Users get Modify on Logs (inherited by files and subfolders) so that a non-elevated tray
        // can write logs there.
        await GrantUsersModifyAsync(logDirectory, cancellationToken);
        var agentPath = Path.Combine(install, AgentRelativePath);
        // sc query returns 0 when the service exists and the Win32 code 1060 when it does not; the
        // two cases share the same argument list and differ only in config versus create.
        var serviceQuery = await RunAsync("sc.exe", new[] { "query", ServiceName }, cancellationToken);
        var serviceAction = serviceQuery == 0 ? "config" : "create";
        switch (serviceQuery)
        {
            case 0:
            case 1060:
                // binPath carries the agent path and the State path, each in its own quotes, so
                // spaces in the install path survive; start=auto starts the service at boot.
                await RunRequiredAsync("sc.exe", new[] { serviceAction, ServiceName, "binPath=", $"\"{agentPath}\" --portable-data-directory \"{stateDirectory}\"", "start=", "auto", "DisplayName=", ServiceDisplayName }, cancellationToken);
                await RunRequiredAsync("sc.exe", new[] { "description", ServiceName, "API 키 없이 서버 접근 공격과 보안 정책을 감시하는 TorvaRix Server Guard 포터블 Agent" }, cancellationToken);
                // Failure counter resets after 300 seconds; the first three failures restart the
                // service after 5, 15 and 60 seconds.
                await RunRequiredAsync("sc.exe", new[] { "failure", ServiceName, "reset=", "300", "actions=", "restart/5000/restart/15000/restart/60000" }, cancellationToken);
                // Flag 1 makes the failure actions apply also when the service stops with an
                // error, not only on a crash.
                await RunRequiredAsync("sc.exe", new[] { "failureflag", ServiceName, "1" }, cancellationToken);
                WriteSetupProgress(install, "service-configured", establishedInPlaceUpdate);
                // Same split as the State ACL: an existing service gets only the root protected, a
                // new one the whole directory.
                if (serviceExisted)
                {
                    await ServiceWatchdogRegistration.ProtectInstallRootAsync(install, cancellationToken);
                }
                else
                {
                    await ServiceWatchdogRegistration.ProtectInstallDirectoryAsync(install, cancellationToken);
                }
                // The watchdog runs the setup executable from the install folder, so it is
                // registered after that file has been copied there.
                if (!establishedInPlaceUpdate)
                {
                    await ServiceWatchdogRegistration.RegisterAsync(
                        setupPath,
                        ServiceName,
                        "TorvaRix Server Guard Portable Agent Watchdog",
                        cancellationToken);
                }
                var trayPath = Path.Combine(install, TrayRelativePath);
                // Exit code 1056 (already running) is accepted, so a service that came up on its
                // own does not fail the install.
                await RunRequiredAsync("sc.exe", new[] { "start", ServiceName }, cancellationToken, new[] { 0, 1056 });
                // Polls for RUNNING for about 10 seconds; registration and cleanup of old
                // locations happen only after this succeeds, so a failed start still rolls back to
                // the previous location.
                await WaitForServiceRunningAsync(ServiceName, cancellationToken);
                WriteSetupProgress(install, "service-started", establishedInPlaceUpdate);
                // The legacy service is removed only once the new service runs, so a failure
                // before this point leaves it in place.
                if (hasLegacyService)
                {
                    await RetireLegacyPortableServiceAsync(cancellationToken);
                }
                // Records the version as major.minor.build, for example 2.4.1, with 1.0.0 when the
                // assembly has no version.
                PortableProductRegistration.Register(install, Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
                // Marker deletion ignores IO and access errors and never fails the install.
                TryDeleteLegacyMarker(source);
                if (hasLegacyService)
                {
                    TryDeleteLegacyMarker(legacyInstallForMigration!);
                }
                // A previous location that differs from the new one is checked against the removal
                // rules, then renamed and queued for deletion.
                if (!string.IsNullOrWhiteSpace(previousInstall) && !Path.GetFullPath(previousInstall).Equals(install, StringComparison.OrdinalIgnoreCase) && Directory.Exists(previousInstall))
                {
                    ValidateRemovalTarget(previousInstall);
                    RetireAndScheduleRemoval(previousInstall);
                }
                // A leftover copy under Program Files is removed as well unless it is the current
                // install.
                CleanupStaleProgramFilesPortable(install);
                WriteSetupProgress(install, "complete", establishedInPlaceUpdate);
                // Service watchdog is the non-interactive control plane. The tray is an
                // optional interactive UI and must never decide whether setup succeeds.
                if (establishedInPlaceUpdate)
                {
                    // An established in-place update leaves the tray registration as it was and
                    // ends here; a move to another folder registers and starts the tray again.
                    break;
                }
                // Failures here are written to setup-warning.log and never propagate, so setup
                // succeeds even without a tray.
                await RegisterAndStartTrayBestEffortAsync(trayPath, stateDirectory, logDirectory, cancellationToken);
                // Session 0 is the non-interactive services session; a tray started there would
                // show nothing, so it is launched directly only from a user session.
                if (Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0)
                {
                    try
                    {
                        _ = Process.Start(new ProcessStartInfo
                            {
                                FileName = trayPath,
                                Arguments = "--installed --portable --portable-data-directory \"" + stateDirectory + "\"",
                                UseShellExecute = true,
                                WorkingDirectory = Path.GetDirectoryName(trayPath)!,
                            });
                    }
                    catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException)
                    {
                        await File.AppendAllTextAsync(
                            Path.Combine(logDirectory, "setup-warning.log"),
                            $"[{DateTimeOffset.Now:O}] Tray startup skipped: {ex.Message}{Environment.NewLine}",
                            cancellationToken);
                    }
                }
                // Completes the "config"/"create" case; only exit codes 0 and 1060 reach the
                // service setup above.
                break;
            default:
                // Any other query result, such as access denied, aborts the install before the
                // service is touched.
                throw new InvalidOperationException($"포터블 서비스 조회 실패: {serviceQuery}");
        }
    }

    /// <summary>
    /// Registers the logon task and then runs it once; any exception, including a non-zero /Run
    /// exit, becomes a warning log line.
    /// </summary>
    private static async Task RegisterAndStartTrayBestEffortAsync(
        string trayPath,
        string stateDirectory,
        string logDirectory,
        CancellationToken token)
    {
        try
        {
            // This replaces the machine Run value with a scheduled task, so a failure midway can
            // leave neither in place, which is why only a warning is logged.
            await RegisterTrayAutoStartAsync(trayPath, stateDirectory, token);

            var startExit = await RunAsync(
                "schtasks.exe",
                new[] { "/Run", "/TN", TrayRunValueName },
                token);
            if (startExit != 0)
            {
                throw new InvalidOperationException(
                    $"Tray scheduled task immediate start failed: {startExit}");
            }
        }
        catch (Exception ex)
        {
            await File.AppendAllTextAsync(
                Path.Combine(logDirectory, "setup-warning.log"),
                $"[{DateTimeOffset.Now:O}] Tray integration deferred to Agent: {ex}{Environment.NewLine}",
                token);
        }
    }

    /// <summary>
    /// Removes the watchdog first so that it cannot restart the service while the service is
    /// stopped and deleted.
    /// </summary>
    public static async Task UninstallAsync(string currentDirectory, bool purgeOperationalData, CancellationToken cancellationToken = default)
    {
        var current = Path.GetFullPath(currentDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var registered = PortableProductRegistration.GetInstallLocation();
        // Prefers the registered location when it still exists, and otherwise falls back to the
        // folder the uninstaller runs from.
        var target = ResolveUninstallTarget(current, registered);
        // The target must still hold the bundle's three executables, or uninstall throws before
        // anything is removed.
        ValidatePortableRoot(target);

        await ServiceWatchdogRegistration.RemoveAsync("TorvaRix Server Guard Portable Agent Watchdog", cancellationToken);
        await StopServiceAsync(ServiceName, cancellationToken);
        // The delete exit code is ignored, so uninstalling with no registered service still
        // continues.
        _ = await RunAsync("sc.exe", new[] { "delete", ServiceName }, cancellationToken);
        await StopProcessesInRootAsync(target, cancellationToken);
        // Both tray launch mechanisms are cleared, the Run value and the scheduled task, because
        // either may exist.
        using (var runKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            runKey?.DeleteValue(TrayRunValueName, throwOnMissingValue: false);
        }
        _ = await RunAsync(
            "schtasks.exe",
            new[] { "/Delete", "/TN", TrayRunValueName, "/F" },
            cancellationToken);
        // The product registration is removed only when one was found.
        if (!string.IsNullOrWhiteSpace(registered)) PortableProductRegistration.Remove();
        cancellationToken.ThrowIfCancellationRequested();
        // Firewall rules are removed by name prefix, covering every rule created under these three
        // naming schemes.
        NativeFirewallRuleStore.RemoveByPrefixes(new[]
        {
            "TorvaRix Server Guard - Audit Block - ",
            "TorvaRix Server Guard - Quarantine - ",
            "TorvaRix Server Guard - External File Sharing Block - ",
        });

        // The folder, including State and Logs, is deleted only when the caller asks to purge
        // data.
        if (ShouldRemovePortableFolder(purgeOperationalData)) ScheduleRemoval(target);
    }

    /// <summary>
    /// Throws when the service is absent, then stops it (waiting up to 75 seconds) and starts it
    /// again, accepting 1056.
    /// </summary>
    public static async Task RestartServiceAsync(CancellationToken cancellationToken = default)
    {
        if (!await ServiceExistsAsync(ServiceName, cancellationToken))
        {
            throw new InvalidOperationException("포터블 Agent 서비스가 등록되어 있지 않습니다.");
        }

        await StopServiceAsync(ServiceName, cancellationToken);
        await RunRequiredAsync("sc.exe", new[] { "start", ServiceName }, cancellationToken, new[] { 0, 1056 });
    }

    /// <summary>
    /// Returns the full path without a trailing separator and rejects a drive root. For example,
    /// "C:\Tools\Agent\" becomes "C:\Tools\Agent", while "C:\" trims to "C:", matches its root and
    /// throws.
    /// </summary>
    internal static string NormalizeInstallDirectory(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root) || full.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("안전하지 않은 포터블 설치 대상 경로입니다.");
        }
        return full;
    }

    /// <summary>
    /// A blank request means "use the source"; any other value must equal the source ignoring case,
    /// or the call throws.
    /// </summary>
    internal static string ResolveInPlaceInstallDirectory(string sourceDirectory, string requestedInstallDirectory)
    {
        var source = NormalizeInstallDirectory(sourceDirectory);
        if (string.IsNullOrWhiteSpace(requestedInstallDirectory)) return source;

        var requested = NormalizeInstallDirectory(requestedInstallDirectory);
        // 포터블은 이동형 배포물이다. 다른 D 슬롯으로 치환하지 않고 현재 실행 위치를 유지한다.
        if (!source.Equals(requested, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "포터블 서비스는 현재 압축을 푼 폴더에서 직접 실행됩니다. 다른 설치 경로를 지정할 수 없습니다.");
        }
        return source;
    }

    /// <summary>
    /// The current directory is only validated; the result is always the normalized default
    /// directory, provided its drive is ready and fixed.
    /// </summary>
    internal static string ResolveAutomaticFixedDiskInstallDirectory(string currentDirectory, long requiredBytes = 0)
    {
        // Validate the current bundle first; callers still receive a deterministic fixed-disk target.
        _ = NormalizeInstallDirectory(currentDirectory);
        var target = NormalizeInstallDirectory(DefaultInstallDirectory);
        var targetRoot = Path.GetPathRoot(target)
            ?? throw new InvalidOperationException("표준 포터블 설치 드라이브를 확인할 수 없습니다.");
        var drive = new DriveInfo(targetRoot);
        if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
        {
            throw new InvalidOperationException("D: 드라이브가 준비된 고정 디스크가 아니어서 포터블 설치 위치를 이전할 수 없습니다.");
        }
        // A requiredBytes of 0 or less skips the free-space check.
        if (requiredBytes > 0 && drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException("D: 드라이브에 포터블 설치를 위한 여유 공간이 부족합니다.");
        }
        return target;
    }

    /// <summary>
    /// Folder removal on uninstall depends only on the purge flag.
    /// </summary>
    internal static bool ShouldRemovePortableFolder(bool purgeOperationalData) => purgeOperationalData;

    internal static string ResolveUninstallTarget(string currentDirectory, string? registeredDirectory)
    {
        var current = Path.GetFullPath(currentDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // A registered path that no longer exists on disk is ignored in favour of the current
        // directory.
        if (string.IsNullOrWhiteSpace(registeredDirectory) || !Directory.Exists(registeredDirectory)) return current;
        return Path.GetFullPath(registeredDirectory).TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// A removal target is accepted when it is not a drive root and either has one of the known
    /// folder names or contains the three product executables.
    /// </summary>
    internal static void ValidateRemovalTarget(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root)
            || full.Equals(root, StringComparison.OrdinalIgnoreCase)
            || (!IsSupportedPortableFolderName(Path.GetFileName(full)) && !LooksLikePortableProductRoot(full)))
        {
            throw new InvalidOperationException("안전하지 않은 포터블 제거 대상 경로입니다.");
        }
    }

    /// <summary>
    /// All three files must be present; any missing one returns false.
    /// </summary>
    internal static bool LooksLikePortableProductRoot(string path)
        => File.Exists(Path.Combine(path, PortableFile))
            && File.Exists(Path.Combine(path, AgentRelativePath))
            && File.Exists(Path.Combine(path, TrayRelativePath));

    /// <summary>
    /// Case-insensitive match against four fixed folder names; a null name returns false.
    /// </summary>
    internal static bool IsSupportedPortableFolderName(string name) =>
        name is not null && (
            name.Equals(ProductFolderName, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(PortableFolderName, StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ServerGuardPortable", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("serverguard", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts any non-blank name except "." and "..".
    /// </summary>
    internal static bool IsSupportedPortableInstallFolderName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name is not "." and not "..";

    /// <summary>
    /// Decides whether State and Logs are merged into the install folder. A new service or a move
    /// to another folder returns true. An in-place run returns true only when a registered location
    /// exists and differs from the target.
    /// </summary>
    internal static bool ShouldMigrateOperationalData(
        bool serviceExisted,
        string sourceDirectory,
        string installDirectory,
        string? registeredDirectory = null)
    {
        if (!serviceExisted)
        {
            return true;
        }

        // Both forward and back slashes are trimmed, so "C:\X\" and "C:\X/" compare equal to
        // "C:\X".
        var source = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var target = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!source.Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Same folder with nothing registered: the data is already in place, so nothing is
        // migrated.
        if (string.IsNullOrWhiteSpace(registeredDirectory))
        {
            return false;
        }

        var registered = Path.GetFullPath(registeredDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return !registered.Equals(target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The complement of migration for an existing service: an existing service, the same folder,
    /// and a registered location equal to it (a null registration also counts here).
    /// </summary>
    internal static bool IsEstablishedInPlaceUpdate(
        bool serviceExisted,
        string sourceDirectory,
        string installDirectory,
        string? registeredDirectory = null)
    {
        return serviceExisted && !ShouldMigrateOperationalData(serviceExisted, sourceDirectory, installDirectory, registeredDirectory);
    }

    /// <summary>
    /// Writes one line per stage with timestamp, stage name and in-place flag; all exceptions are
    /// swallowed.
    /// </summary>
    private static void WriteSetupProgress(string installDirectory, string stage, bool establishedInPlaceUpdate)
    {
        try
        {
            var directory = Path.Combine(installDirectory, "Logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(
                Path.Combine(directory, "setup-progress.log"),
                $"[{DateTimeOffset.Now:O}] Stage={stage}; InPlaceUpdate={establishedInPlaceUpdate}{Environment.NewLine}");
        }
        catch
        {
            // Progress journaling must never make the watchdog/service update fail.
        }
    }

    /// <summary>
    /// Checks for the launcher at the root and the agent and tray under runtime; the exception type
    /// tells a broken extraction apart from a path error.
    /// </summary>
    private static void ValidatePortableRoot(string root)
    {
        if (!File.Exists(Path.Combine(root, PortableFile))
            || !File.Exists(Path.Combine(root, AgentRelativePath))
            || !File.Exists(Path.Combine(root, TrayRelativePath)))
        {
            throw new InvalidDataException("포터블 필수 파일이 있는 전체 압축 해제 폴더가 아닙니다.");
        }
    }

    /// <summary>
    /// Copies the bundle except operational data. A target nested inside the source is rejected,
    /// since enumeration would then take in its own copy.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase)) return;
        if (target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("압축을 푼 원본 폴더의 하위에는 설치할 수 없습니다. 다른 상위 폴더를 선택하세요.");
        Directory.CreateDirectory(target);
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, dir);
            // Only the top-level State and Logs directories are skipped here; the file filter
            // below excludes their contents.
            if (relative.Equals("State", StringComparison.OrdinalIgnoreCase) || relative.Equals("Logs", StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.Combine(target, relative));
        }
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            if (relative.StartsWith("State" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("Logs" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || relative.Equals("portable-service.json", StringComparison.OrdinalIgnoreCase)) continue;
            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Existing files in the target are overwritten, so program files are replaced while
            // merged data folders are untouched.
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Copies the source's State into stateDirectory and its Logs into logDirectory; with overwrite
    /// false, files already at the destination are kept.
    /// </summary>
    internal static void MigratePortableOperationalData(string sourceDirectory, string stateDirectory, string logDirectory, bool overwrite = true)
    {
        CopyDataDirectory(Path.Combine(sourceDirectory, "State"), stateDirectory, overwrite);
        CopyDataDirectory(Path.Combine(sourceDirectory, "Logs"), logDirectory, overwrite);
    }

    /// <summary>
    /// Copies the whole shared management directory into State only when its management.json
    /// records the portable-monitor registration mode.
    /// </summary>
    private static void MigrateSharedPortableData(string stateDirectory)
    {
        var sharedDirectory = ManagementRegistrationStore.DefaultDirectory;
        var registration = Path.Combine(sharedDirectory, "management.json");
        if (!File.Exists(registration))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(registration));
            // Both PascalCase and camelCase property names are accepted; when neither exists the
            // mode is null and nothing is copied.
            var mode = document.RootElement.TryGetProperty("RegistrationMode", out var pascal)
                ? pascal.GetString()
                : document.RootElement.TryGetProperty("registrationMode", out var camel)
                    ? camel.GetString()
                    : null;
            if (string.Equals(mode, "portable-monitor", StringComparison.OrdinalIgnoreCase))
            {
                CopyDataDirectory(sharedDirectory, stateDirectory);
            }
        }
        catch (JsonException)
        {
            // Corrupt or interrupted registration state must not wipe the portable identity.
        }
    }

    /// <summary>
    /// Recursive file copy that preserves relative paths; a missing source or a source equal to the
    /// target returns without copying.
    /// </summary>
    private static void CopyDataDirectory(string source, string target, bool overwrite = true)
    {
        if (!Directory.Exists(source)) return;
        // 이미 같은 데이터 디렉터리를 대상으로 운영 중이면 복사하지 않는다.
        var full = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        var targetFull = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        if (full.Equals(targetFull, StringComparison.OrdinalIgnoreCase)) return;
        foreach (var file in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(targetFull, Path.GetRelativePath(full, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // With overwrite false, a file that already exists is skipped rather than replaced.
            if (overwrite || !File.Exists(destination))
            {
                File.Copy(file, destination, overwrite: overwrite);
            }
        }
    }

    /// <summary>
    /// Removes the tray task and Run value, stops and deletes the older service (1060 accepted if
    /// it is already gone), then drops its uninstall entry.
    /// </summary>
    private static async Task RetireLegacyPortableServiceAsync(CancellationToken token)
    {
        _ = await RunAsync("schtasks.exe", new[] { "/Delete", "/TN", TrayRunValueName, "/F" }, token);
        using (var runKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            runKey?.DeleteValue(TrayRunValueName, throwOnMissingValue: false);
        }
        await StopServiceAsync("TorvaRixServerGuardAgent", token);
        await RunRequiredAsync("sc.exe", new[] { "delete", "TorvaRixServerGuardAgent" }, token, new[] { 0, 1060 });
        PortableServiceRegistration.RemoveUninstall();
    }

    /// <summary>
    /// The Run value is deleted first so that only the scheduled task launches the tray at logon.
    /// </summary>
    private static async Task RegisterTrayAutoStartAsync(string trayPath, string stateDirectory, CancellationToken token)
    {
        using (var runKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", writable: true))
        {
            runKey?.DeleteValue(TrayRunValueName, throwOnMissingValue: false);
        }

        var taskCommand =
            $"\"{trayPath}\" --installed --portable " +
            $"--portable-data-directory \"{stateDirectory}\"";
        // ONLOGON with HIGHEST run level starts the tray elevated at each user logon; /F
        // overwrites an existing task of the same name.
        await RunRequiredAsync(
            "schtasks.exe",
            new[]
            {
                "/Create", "/TN", TrayRunValueName, "/TR", taskCommand,
                "/SC", "ONLOGON", "/RL", "HIGHEST", "/F",
            },
            token);
    }


    /// <summary>
    /// IO and access errors are ignored; other exceptions propagate.
    /// </summary>
    private static void TryDeleteLegacyMarker(string directory)
    {
        var marker = PortableServiceRegistration.MarkerPath(directory);
        try { File.Delete(marker); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// (OI)(CI)M grants Modify with inheritance to files and subfolders; /inheritance:e keeps
    /// inherited entries.
    /// </summary>
    private static async Task GrantUsersModifyAsync(string directory, CancellationToken cancellationToken)
    {
        // S-1-5-32-545 = Users.
        await RunRequiredAsync(
            "icacls.exe",
            [directory, "/inheritance:e", "/grant", "*S-1-5-32-545:(OI)(CI)M"],
            cancellationToken);
    }

    /// <summary>
    /// Three passes: re-enable inheritance across the tree, reset every child ACL to inherited only
    /// (/C continues past errors), then break inheritance at the root with explicit grants.
    /// </summary>
    private static async Task ProtectStateDirectoryAsync(string directory, CancellationToken cancellationToken)
    {
        await RunRequiredAsync("icacls.exe", [directory, "/inheritance:e", "/T", "/C"], cancellationToken);
        await RunRequiredAsync("icacls.exe", [directory, "/reset", "/T", "/C"], cancellationToken);
        // SIDs: S-1-5-18 is LocalSystem and S-1-5-32-544 is Administrators, both with full
        // control; Users and Authenticated Users (S-1-5-11) get read and execute. /grant:r
        // replaces any existing explicit grants for those SIDs.
        await RunRequiredAsync("icacls.exe", [directory,
            "/inheritance:r",
            "/grant:r", "*S-1-5-18:(OI)(CI)F",
            "*S-1-5-32-544:(OI)(CI)F",
            "*S-1-5-32-545:(OI)(CI)RX",
            "*S-1-5-11:(OI)(CI)RX"], cancellationToken);
    }

    /// <summary>
    /// Applies only the final root pass of ProtectStateDirectoryAsync, leaving child ACLs as they
    /// are.
    /// </summary>
    private static async Task ProtectStateRootAsync(string directory, CancellationToken cancellationToken)
    {
        await RunRequiredAsync("icacls.exe", [directory,
            "/inheritance:r",
            "/grant:r", "*S-1-5-18:(OI)(CI)F",
            "*S-1-5-32-544:(OI)(CI)F",
            "*S-1-5-32-545:(OI)(CI)RX",
            "*S-1-5-11:(OI)(CI)RX"], cancellationToken);
    }

    /// <summary>
    /// Copies existing State and Logs folders into a folder under ProgramData named after the
    /// machine and the local time; it returns early when neither exists.
    /// </summary>
    private static void ArchiveOperationalData(string target)
    {
        var names = new[] { "State", "Logs" };
        var existing = names.Select(name => (Name: name, Source: Path.Combine(target, name))).Where(item => Directory.Exists(item.Source)).ToArray();
        if (existing.Length == 0) return;
        var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ServerGuard", "PortableArchive", Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        foreach (var item in existing)
        {
            foreach (var file in Directory.GetFiles(item.Source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(backup, item.Name, Path.GetRelativePath(item.Source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, overwrite: true);
            }
        }
    }

    /// <summary>
    /// A missing service returns at once. Otherwise it sends stop, ignoring the exit code, and
    /// polls every 500 ms for STOPPED, up to 150 times (about 75 seconds), before throwing.
    /// </summary>
    internal static async Task StopServiceAsync(string name, CancellationToken token)
    {
        if (!await ServiceExistsAsync(name, token)) return;
        _ = await RunAsync("sc.exe", new[] { "stop", name }, token);
        for (var i = 0; i < 150; i++)
        {
            await Task.Delay(500, token);
            // The output predicate makes RunAsync return 0 when the query text contains STOPPED,
            // whatever sc.exe's exit code is.
            if (await RunAsync("sc.exe", new[] { "query", name }, token, output => output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)) == 0) return;
        }
        throw new TimeoutException(name + " 서비스가 제한 시간 안에 중지되지 않았습니다.");
    }

    /// <summary>
    /// Used only in compensation paths; it sends stop without waiting and swallows every error.
    /// </summary>
    private static async Task StopServiceBestEffortAsync(string name)
    {
        try
        {
            if (await ServiceExistsAsync(name, CancellationToken.None))
            {
                _ = await RunAsync("sc.exe", new[] { "stop", name }, CancellationToken.None);
            }
        }
        catch
        {
            // Best-effort compensation only; the original failure remains authoritative.
        }
    }

    /// <summary>
    /// Polls up to 40 times with 250 ms gaps (about 10 seconds plus query time) for RUNNING in the
    /// query output.
    /// </summary>
    private static async Task WaitForServiceRunningAsync(string name, CancellationToken token)
    {
        for (var i = 0; i < 40; i++)
        {
            var query = await RunAsync(
                "sc.exe",
                new[] { "query", name },
                token,
                output =>
                    output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase));
            if (query == 0)
            {
                return;
            }

            await Task.Delay(250, token);
        }
        throw new TimeoutException(name + " 서비스가 제한 시간 안에 실행 상태가 되지 않았습니다.");
    }

    /// <summary>
    /// Without a usable previous location it only tries to start the service as currently
    /// configured.
    /// </summary>
    private static async Task RestorePreviousPortableServiceAsync(string previousInstall)
    {
        if (string.IsNullOrWhiteSpace(previousInstall)
            || !Directory.Exists(previousInstall)
            || !LooksLikePortableProductRoot(previousInstall))
        {
            _ = await RunAsync("sc.exe", new[] { "start", ServiceName }, CancellationToken.None);
            return;
        }

        try
        {
            await StopServiceBestEffortAsync(ServiceName);
            // Throws on a root path, which drops to the catch below and a plain start attempt.
            var root = NormalizeInstallDirectory(previousInstall);
            var agentPath = Path.Combine(root, AgentRelativePath);
            var stateDirectory = Path.Combine(root, "State");
            // Only binPath and start type are reset; display name, description and failure actions
            // keep whatever the failed run set.
            _ = await RunAsync(
                "sc.exe",
                new[]
                {
                    "config",
                    ServiceName,
                    "binPath=",
                    $"\"{agentPath}\" --portable-data-directory \"{stateDirectory}\"",
                    "start=",
                    "auto",
                },
                CancellationToken.None);
            // Registered with the restored launcher's own version, not this setup's.
            PortableProductRegistration.Register(
                root,
                AssemblyName.GetAssemblyName(Path.Combine(root, PortableFile)).Version?.ToString(3) ?? "1.0.0");
            // The watchdog is re-registered only when the previous location still has its own
            // setup executable.
            var previousSetup = Path.Combine(root, PortableSetupFile);
            if (File.Exists(previousSetup))
            {
                await ServiceWatchdogRegistration.RegisterAsync(
                    previousSetup,
                    ServiceName,
                    "TorvaRix Server Guard Portable Agent Watchdog",
                    CancellationToken.None);
            }
            _ = await RunAsync("sc.exe", new[] { "start", ServiceName }, CancellationToken.None);
        }
        catch
        {
            _ = await RunAsync("sc.exe", new[] { "start", ServiceName }, CancellationToken.None);
        }
    }

    private static async Task<bool> ServiceExistsAsync(string name, CancellationToken token)
        => await RunAsync("sc.exe", new[] { "query", name }, token) == 0;

    /// <summary>
    /// Kills the three product processes only when their main module lies under root. Appending the
    /// separator keeps root "C:\A\Guard" from matching "C:\A\Guard2".
    /// </summary>
    private static async Task StopProcessesInRootAsync(string root, CancellationToken token)
    {
        if (!Directory.Exists(root)) return;
        foreach (var name in new[] { "TorvaRix.ServerGuard.Portable", "TorvaRix.ServerGuard.Agent", "TorvaRix.ServerGuard.Tray" })
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path is null) continue;
                    var full = Path.GetFullPath(path);
                    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync(token);
                }
                catch { }
                finally { process.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Starts a hidden cmd.exe that waits 5 seconds, then tries rmdir up to 30 times, 2 seconds
    /// apart, stopping once the folder is gone; it returns without waiting for the result.
    /// </summary>
    private static void ScheduleRemoval(string target)
    {
        // A double quote is rejected because the path is placed inside quoted cmd arguments.
        if (target.Contains('"')) throw new InvalidOperationException("제거 경로가 올바르지 않습니다.");
        var script = $"timeout /t 5 /nobreak >nul & for /l %i in (1,1,30) do @(rmdir /s /q \"{target}\" 2>nul & if not exist \"{target}\" exit /b 0 & timeout /t 2 /nobreak >nul)";
        var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/d /s /c \"" + script + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // Process.Start can return null, which is reported as a failure to launch the cleanup.
            if (process is null)
            {
                throw new InvalidOperationException(
                    "포터블 설치 폴더 제거 작업을 시작하지 못했습니다.");
            }
    }

    /// <summary>
    /// Renames the folder to ".&lt;name&gt;.retired-&lt;UTC timestamp&gt;" in the same parent so
    /// that the original path is free at once, then schedules deletion of whatever path it ended up
    /// with.
    /// </summary>
    private static void RetireAndScheduleRemoval(string target)
    {
        var cleanupPath = target;
        try
        {
            var parent = Path.GetDirectoryName(target)!;
            var retiredPath = Path.Combine(parent, $".{Path.GetFileName(target)}.retired-{DateTime.UtcNow:yyyyMMddHHmmss}");
            Directory.Move(target, retiredPath);
            cleanupPath = retiredPath;
        }
        catch (IOException)
        {
            // A transient AV/indexer handle must not block an upgrade. Delayed cleanup
            // remains best-effort and never affects the already replaced executable path.
        }
        catch (UnauthorizedAccessException)
        {
        }

        ScheduleRemoval(cleanupPath);
        // MoveFileEx with a null destination and the delay-until-reboot flag queues the path for
        // deletion at the next reboot; the return value is ignored.
        _ = MoveFileEx(cleanupPath, null, MoveFileExDelayUntilReboot);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    // MOVEFILE_DELAY_UNTIL_REBOOT
    private const int MoveFileExDelayUntilReboot = 0x4;

    /// <summary>
    /// Looks only at the product folder name directly under Program Files, and skips it when it is
    /// the current install or does not exist.
    /// </summary>
    private static void CleanupStaleProgramFilesPortable(string currentInstall)
    {
        var stale = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ProductFolderName);
        if (Path.GetFullPath(stale).Equals(Path.GetFullPath(currentInstall), StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(stale))
        {
            return;
        }

        ValidateRemovalTarget(stale);
        RetireAndScheduleRemoval(stale);
    }

    /// <summary>
    /// Throws with the file name, exit code and space-joined arguments when the exit code is not
    /// allowed; a null allowed set means only 0.
    /// </summary>
    internal static async Task RunRequiredAsync(string file, IReadOnlyList<string> args, CancellationToken token, IReadOnlyCollection<int>? allowed = null)
    {
        allowed ??= new[] { 0 };
        var exit = await RunAsync(file, args, token);
        if (!allowed.Contains(exit))
        {
            throw new InvalidOperationException($"{file} 실행 실패({exit}): {string.Join(' ', args)}");
        }
    }

    /// <summary>
    /// Runs a hidden process with redirected output. Without a predicate it returns the exit code;
    /// with one it returns 0 when the predicate accepts stdout and 1 otherwise.
    /// </summary>
    internal static async Task<int> RunAsync(string file, IReadOnlyList<string> args, CancellationToken token, Func<string, bool>? outputSuccess = null)
    {
        using var p = new Process { StartInfo = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        foreach (var a in args) p.StartInfo.ArgumentList.Add(a);
        p.Start();
        // Both streams are read concurrently before waiting for exit, so a child that fills its
        // stderr pipe cannot block while stdout is being read.
        var outputTask = p.StandardOutput.ReadToEndAsync(token);
        var errorTask = p.StandardError.ReadToEndAsync(token);
        await p.WaitForExitAsync(token);
        var output = await outputTask;
        await errorTask;
        return outputSuccess is null ? p.ExitCode : (outputSuccess(output) ? 0 : 1);
    }
}
