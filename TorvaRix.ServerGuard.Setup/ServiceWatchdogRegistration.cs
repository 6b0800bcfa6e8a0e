using System.Text.Json;

namespace TorvaRix.ServerGuard.Setup;

/// <summary>
/// The watchdog is a scheduled task that runs Setup (or its Uninstall/Portable.Setup copy) with
/// the watchdog switch every few minutes as LocalSystem, so a stopped Agent service is started
/// again even when its own recovery actions gave up.
/// </summary>
internal static class ServiceWatchdogRegistration
{
    public const string WatchdogSwitch = "--service-watchdog";

    public static Task RegisterAsync(string setupPath, string serviceName, string taskName, CancellationToken cancellationToken)
    {
        if (setupPath.Contains('"') || serviceName.Contains('"'))
            throw new InvalidOperationException("watchdog 작업 경로가 올바르지 않습니다.");
        // /F replaces a task of the same name, so registering again after an update is harmless.
        var command = $"\"{setupPath}\" {WatchdogSwitch} --service-name \"{serviceName}\" --quiet";
        return PortableInstallationWorkflow.RunRequiredAsync("schtasks.exe",
            ["/Create", "/TN", taskName, "/TR", command, "/SC", "MINUTE", "/MO", "5", "/RU", "SYSTEM", "/RL", "HIGHEST", "/F"],
            cancellationToken);
    }

    /// <summary>
    /// Installs remove the task before they know whether it exists, so a missing task is no error.
    /// </summary>
    public static async Task RemoveAsync(string taskName, CancellationToken cancellationToken)
        => _ = await PortableInstallationWorkflow.RunAsync("schtasks.exe", ["/Delete", "/TN", taskName, "/F"], cancellationToken);

    /// <summary>
    /// Replaces only the root's ACL: LocalSystem and Administrators full control, Users and
    /// Authenticated Users read and execute, inherited by new children. Children keep explicit
    /// entries they already have.
    /// </summary>
    public static Task ProtectInstallRootAsync(string installDirectory, CancellationToken cancellationToken)
        => PortableInstallationWorkflow.RunRequiredAsync("icacls.exe", [installDirectory,
            "/inheritance:r",
            "/grant:r", "*S-1-5-18:(OI)(CI)F",
            "*S-1-5-32-544:(OI)(CI)F",
            "*S-1-5-32-545:(OI)(CI)RX",
            "*S-1-5-11:(OI)(CI)RX"], cancellationToken);

    /// <summary>
    /// The whole tree inherits from the protected root. State and Logs are left out of the reset
    /// because the portable install gives them their own ACLs just before (Logs lets users write).
    /// </summary>
    public static async Task ProtectInstallDirectoryAsync(string installDirectory, CancellationToken cancellationToken)
    {
        foreach (var entry in Directory.GetFileSystemEntries(installDirectory))
        {
            var name = Path.GetFileName(entry);
            if (name.Equals("State", StringComparison.OrdinalIgnoreCase) || name.Equals("Logs", StringComparison.OrdinalIgnoreCase)) continue;
            await PortableInstallationWorkflow.RunRequiredAsync("icacls.exe", [entry, "/inheritance:e", "/T", "/C"], cancellationToken);
            await PortableInstallationWorkflow.RunRequiredAsync("icacls.exe", [entry, "/reset", "/T", "/C"], cancellationToken);
        }
        await ProtectInstallRootAsync(installDirectory, cancellationToken);
    }

    /// <summary>
    /// The watchdog task's run: a stopped service is started unless a maintenance stop for it is
    /// still in force. An expired stop is cleared, so the service comes back when it ends.
    /// </summary>
    public static async Task RunAsync(string serviceName, string setupDirectory, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (ServiceMaintenanceStop.Load(setupDirectory, serviceName) is { } stop)
        {
            if (stop.Until > now) return;
            ServiceMaintenanceStop.Clear(setupDirectory, serviceName);
        }
        var stopped = await PortableInstallationWorkflow.RunAsync("sc.exe", ["query", serviceName], cancellationToken,
            output => output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)) == 0;
        if (stopped)
            await PortableInstallationWorkflow.RunRequiredAsync("sc.exe", ["start", serviceName], cancellationToken, [0, 1056]);
    }
}

/// <summary>
/// A maintenance stop (the Tray's "Agent 감시 1시간 중지", --stop-agent-service --minutes M) that the
/// watchdog honours until it ends. Kept beside the Setup copy that the watchdog task runs, whose
/// folder only administrators can write.
/// </summary>
internal sealed record ServiceMaintenanceStop(string ServiceName, DateTimeOffset Until)
{
    private static string PathFor(string setupDirectory, string serviceName)
        => Path.Combine(setupDirectory, $"{serviceName}.maintenance-stop.json");

    public static ServiceMaintenanceStop? Load(string setupDirectory, string serviceName)
    {
        var path = PathFor(setupDirectory, serviceName);
        try { return File.Exists(path) ? JsonSerializer.Deserialize<ServiceMaintenanceStop>(File.ReadAllText(path)) : null; }
        // An unreadable stop must not keep the service down forever.
        catch (JsonException) { return null; }
    }

    public static void Save(string setupDirectory, ServiceMaintenanceStop stop)
    {
        var path = PathFor(setupDirectory, stop.ServiceName);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(stop));
        File.Move(temporary, path, overwrite: true);
    }

    public static void Clear(string setupDirectory, string serviceName) => File.Delete(PathFor(setupDirectory, serviceName));
}
