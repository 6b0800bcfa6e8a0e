/*
 * Keeps the tray program running in every active interactive session, and only runs when the
 * process is outside an interactive user session. At startup it uses icacls to grant the built-in
 * Users group write access on the heartbeat directory. It then waits 15 seconds and checks every
 * 30 seconds. A session counts as healthy when a tray process from the expected path runs there
 * and either the session heartbeat is recent or that process started recently. Otherwise the
 * session's tray processes are killed and relaunched directly, with the registered scheduled task
 * as a fallback.
 */
using System.Diagnostics;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

internal sealed class TrayWatchdogWorker(ILogger<TrayWatchdogWorker> logger) : BackgroundService
{
    /// <summary>
    /// This is the name without ".exe", as GetProcessesByName expects. It matches processes from
    /// any location, so the path is checked separately.
    /// </summary>
    private const string TrayProcessName = "TorvaRix.ServerGuard.Tray";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// 90 seconds equals three check intervals, so two missed beats are tolerated.
    /// </summary>
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// This value applies both to the watchdog's own start time and to each tray process's start
    /// age.
    /// </summary>
    private static readonly TimeSpan StartupGrace = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Captured at construction and compared by ShouldDeferRestart.
    /// </summary>
    private readonly DateTimeOffset _watchdogStartedAt = DateTimeOffset.UtcNow;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Session 0 is the non-interactive services session, so a console run in a user session
        // exits at once.
        if (Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0)
        {
            return;
        }

        await EnsureHeartbeatDirectoryAccessAsync(stoppingToken);

        // Cancellation during the waits throws and ends the service. A failed check only logs a
        // warning and does not stop the loop.
        await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                EnsureTrayInActiveSessions();
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Tray watchdog check failed.");
            }

            await Task.Delay(CheckInterval, stoppingToken);
        }
    }

    internal void EnsureTrayInActiveSessions()
    {
        var trayPath = Path.Combine(AppContext.BaseDirectory, "TorvaRix.ServerGuard.Tray.exe");
        // When the executable is missing, nothing is killed or launched in this round.
        if (!File.Exists(trayPath))
        {
            logger.LogWarning("Tray executable is missing: {TrayPath}", trayPath);
            return;
        }

        // Reading StartTime or SessionId can throw for processes that have exited or are
        // inaccessible. Those handles are disposed and turned into null, which OfType then drops.
        var processesBySession = Process.GetProcessesByName(TrayProcessName)
            .Select(process =>
            {
                try
                {
                    var startedAtUtc = process.StartTime.ToUniversalTime();
                    return new TrayProcess(process, process.SessionId, startedAtUtc, TryGetExecutablePath(process));
                }
                catch
                {
                    process.Dispose();
                    return null;
                }
            })
            .OfType<TrayProcess>()
            .GroupBy(process => process.SessionId)
            .ToDictionary(group => group.Key, group => group.ToList());

        foreach (var sessionId in InteractiveSessionLauncher.GetActiveSessionIds())
        {
            // A session with no tray process leaves processes null and falls through to a launch.
            processesBySession.TryGetValue(sessionId, out var processes);
            var expectedPath = Path.GetFullPath(trayPath);
            if (processes is { Count: > 0 } && IsHealthy(sessionId, processes, expectedPath))
            {
                continue;
            }

            // Restarts are deferred only while the watchdog is within its start grace and an
            // expected-path process exists. For example, at 90 s after the watchdog started the
            // restart is deferred, and at 150 s it is not.
            if (processes is { Count: > 0 } && processes.Any(process => IsExpectedExecutable(process.ExecutablePath, expectedPath)) && ShouldDeferRestart(_watchdogStartedAt, DateTimeOffset.UtcNow))
            {
                continue;
            }

            if (processes is { Count: > 0 })
            {
                logger.LogWarning("Tray heartbeat is stale or executable path is incorrect in session {SessionId}; restarting it.", sessionId);
                // Every tray process in the session is killed, including correct-path ones, along
                // with each process tree. Each kill waits up to 5 s.
                foreach (var process in processes)
                {
                    try
                    {
                        process.Process.Kill(true);
                        process.Process.WaitForExit(5000);
                    }
                    catch (Exception exception)
                    {
                        logger.LogWarning(exception, "Unable to stop stale Tray process {ProcessId}.", process.Process.Id);
                    }
                }
            }

            var launch = ResolveTrayLaunch(AppContext.BaseDirectory);
            var result = InteractiveSessionLauncher.TryStartWithResult(
                sessionId,
                trayPath,
                launch.Arguments,
                AppContext.BaseDirectory);
            // The scheduled task is tried only when the direct start failed. The log then reports
            // Method as "ScheduledTask".
            var restored = result.Started || TryRunRegisteredTrayTask();
            if (restored)
            {
                logger.LogInformation(
                    "Tray restore requested in interactive session {SessionId}. Method={Method}, DirectError={Error}.",
                    sessionId,
                    result.Started ? result.Stage : "ScheduledTask",
                    result.Win32Error);
            }
            else
            {
                logger.LogWarning(
                    "Tray restore failed in interactive session {SessionId}. Stage={Stage}, Win32Error={Error}.",
                    sessionId,
                    result.Stage,
                    result.Win32Error);
            }
        }

        // Handles collected for every session, active or not, are released here.
        foreach (var process in processesBySession.Values.SelectMany(x => x))
        {
            process.Process.Dispose();
        }
    }

    internal sealed record TrayLaunch(string Arguments);

    /// <summary>
    /// Success means schtasks exited within 5 s with code 0. A slower run or any exception returns
    /// false.
    /// </summary>
    internal static bool TryRunRegisteredTrayTask()
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo("schtasks.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            foreach (var argument in new[] { "/Run", "/TN", PortableServiceRegistration.TrayTaskName })
            {
                process.StartInfo.ArgumentList.Add(argument);
            }

            process.Start();
            process.WaitForExit(5000);
            return process.HasExited && process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: "D:\Guard\Runtime\" is trimmed to "D:\Guard\Runtime", whose parent is "D:\Guard".
    /// If "D:\Guard\TorvaRix.ServerGuard.Portable.exe" exists, the portable arguments point at
    /// "D:\Guard\State".
    /// </summary>
    internal static TrayLaunch ResolveTrayLaunch(string runtimeDirectory)
    {
        // The trailing separator is trimmed because GetParent of a path ending in a separator
        // returns that same directory.
        var fullRuntime = Path.GetFullPath(runtimeDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var installDirectory = Directory.GetParent(fullRuntime)?.FullName;
        if (installDirectory is not null && File.Exists(Path.Combine(installDirectory, "TorvaRix.ServerGuard.Portable.exe")))
        {
            var portableState = Path.Combine(installDirectory, "State");
            return new TrayLaunch(
                $"--installed --portable --portable-data-directory \"{portableState}\"");
        }

        return new TrayLaunch("--installed");
    }

    /// <summary>
    /// A null or blank path returns false, so a process whose MainModule could not be read never
    /// counts as expected. Both paths are normalized and compared case-insensitively.
    /// </summary>
    internal static bool IsExpectedExecutable(string? actualPath, string expectedPath)
    {
        if (string.IsNullOrWhiteSpace(actualPath))
        {
            return false;
        }

        return string.Equals(
            Path.GetFullPath(actualPath),
            Path.GetFullPath(expectedPath),
            StringComparison.OrdinalIgnoreCase);
    }

    internal static bool ShouldDeferRestart(DateTimeOffset watchdogStartedAt, DateTimeOffset now)
    {
        // The bound is inclusive: exactly two minutes after start still defers.
        return now - watchdogStartedAt <= StartupGrace;
    }

    /// <summary>
    /// "/inheritance:e" enables inheritance. The grant gives the built-in Users SID write access
    /// that passes down to files (OI) and subfolders (CI).
    /// </summary>
    internal static IReadOnlyList<string> HeartbeatDirectoryAclArguments(string directory) =>
        new[]
        {
            directory,
            "/inheritance:e",
            "/grant",
            "*S-1-5-32-545:(OI)(CI)W"
        };

    /// <summary>
    /// Only cancellation of the service token is rethrown. The 10 s timeout cancellation and other
    /// errors are logged, and the loop still starts.
    /// </summary>
    private async Task EnsureHeartbeatDirectoryAccessAsync(CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(TrayHeartbeatStore.RuntimeDirectory);

            using var process = new Process
            {
                StartInfo = new ProcessStartInfo("icacls.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            foreach (var argument in HeartbeatDirectoryAclArguments(TrayHeartbeatStore.RuntimeDirectory))
            {
                process.StartInfo.ArgumentList.Add(argument);
            }

            process.Start();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await process.WaitForExitAsync(timeout.Token);
            if (process.ExitCode != 0)
            {
                logger.LogWarning("Tray heartbeat directory ACL repair failed with code {ExitCode}.", process.ExitCode);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Tray heartbeat directory ACL repair failed.");
        }
    }

    /// <summary>
    /// MainModule can throw for inaccessible processes; null then marks the path as unknown.
    /// </summary>
    private static string? TryGetExecutablePath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The heartbeat is read per session rather than per process. Example: with a heartbeat 100 s
    /// old, a correct-path process started 60 s ago is healthy, while one started 5 minutes ago is
    /// not.
    /// </summary>
    private static bool IsHealthy(int sessionId, IReadOnlyCollection<TrayProcess> processes, string expectedPath)
    {
        if (!processes.Any(process => IsExpectedExecutable(process.ExecutablePath, expectedPath)))
        {
            return false;
        }

        var heartbeat = TrayHeartbeatStore.Read(sessionId);
        if (heartbeat.HasValue && DateTimeOffset.UtcNow - heartbeat.Value <= HeartbeatTimeout)
        {
            return true;
        }

        return processes.Any(process => IsExpectedExecutable(process.ExecutablePath, expectedPath)
            && DateTime.UtcNow - process.StartedAtUtc <= StartupGrace);
    }

    /// <summary>
    /// The Process handle is owned by EnsureTrayInActiveSessions, which disposes it at the end of
    /// each check.
    /// </summary>
    private sealed record TrayProcess(Process Process, int SessionId, DateTime StartedAtUtc, string? ExecutablePath);
}
