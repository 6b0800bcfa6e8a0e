/*
 * Removes an installed agent from the machine. The target folder is validated first. Then the
 * watchdog, service and tray process are stopped, the product's firewall rules are dropped, the
 * tray autostart value and product registration are deleted, and operational data is removed on
 * request. Deleting the install folder itself is left to a delayed cmd.exe process. IsInstalled
 * only checks whether the agent or uninstaller executable is present.
 */
using TorvaRix.ServerGuard.Core;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace TorvaRix.ServerGuard.Setup;

internal static class UninstallWorkflow
{
    public static bool IsInstalled(string installDirectory)
    {
        var install = SetupInstallationWorkflow.NormalizeInstallDirectory(installDirectory);
        return File.Exists(Path.Combine(install, "TorvaRix.ServerGuard.Agent.exe"))
            || File.Exists(Path.Combine(install, "TorvaRix.ServerGuard.Uninstall.exe"));
    }

    public static async Task UninstallAsync(
        string installDirectory,
        bool purgeOperationalData,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var install = SetupInstallationWorkflow.NormalizeInstallDirectory(installDirectory);
        // Validation runs before anything is stopped or deleted, so a bad path changes nothing.
        ValidateTarget(install);
        progress?.Invoke("Agent 서비스와 트레이를 종료합니다.");
        // The watchdog registration is removed before the service is stopped and deleted.
        await ServiceWatchdogRegistration.RemoveAsync("TorvaRix Server Guard Agent Watchdog", cancellationToken);
        // Exit codes from sc.exe and taskkill.exe are ignored. A service that is already stopped,
        // or a tray that is not running, does not abort the uninstall.
        await RunAsync("sc.exe", ["stop", "TorvaRixServerGuardAgent"], cancellationToken);
        await RunAsync("taskkill.exe", ["/IM", "TorvaRix.ServerGuard.Tray.exe", "/T", "/F"], cancellationToken);
        await RunAsync("sc.exe", ["delete", "TorvaRixServerGuardAgent"], cancellationToken);

        progress?.Invoke("Server Guard가 생성한 차단 규칙을 정리합니다.");
        // This is the last cancellation check. The firewall, registry and directory steps below
        // take no token and run to the end.
        cancellationToken.ThrowIfCancellationRequested();
        NativeFirewallRuleStore.RemoveByPrefixes([
            "TorvaRix Server Guard - Audit Block - ",
            "TorvaRix Server Guard - Quarantine - ",
            "TorvaRix Server Guard - External File Sharing Block - "]);
        // If the Run key is missing, runKey is null and is skipped. Passing false means an absent
        // value does not throw.
        using (var runKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            true))
        {
            runKey?.DeleteValue("TorvaRix Server Guard Tray", false);
        }
        InstalledProductRegistration.Remove();

        var dataDirectory = ManagementRegistrationStore.DefaultDirectory;
        if (purgeOperationalData && Directory.Exists(dataDirectory))
        {
            progress?.Invoke("로컬 등록 정보와 운영 데이터를 삭제합니다.");
            Directory.Delete(dataDirectory, true);
        }
        progress?.Invoke("설치 폴더 삭제를 예약합니다.");
        ScheduleInstallDirectoryRemoval(install);
    }

    internal static void ValidateTarget(string installDirectory)
    {
        // Trailing separators are trimmed so GetFileName returns the last folder. "D:\Apps\TorvaRix
        // Server Guard\" passes, while "C:\" and "D:\Apps" throw.
        var normalized = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // The root is trimmed the same way as the path. For "C:\" both become "C:", so the
        // equality test rejects a bare drive.
        var root = Path.GetPathRoot(normalized)?.TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(root)
            || normalized.Equals(root, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(normalized).Equals(
                "TorvaRix Server Guard",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("안전하지 않은 제거 대상 경로입니다.");
        }
    }

    private static void ScheduleInstallDirectoryRemoval(string installDirectory)
    {
        // 설치 UI 자체의 EXE 잠금을 피하려고 짧은 지연 뒤 cmd.exe로 삭제한다.
        if (installDirectory.Contains('"'))
            throw new InvalidOperationException("제거할 설치 경로가 올바르지 않습니다.");
        // The quote check above keeps the path from closing the quoted rmdir argument. The command
        // waits 3 seconds, ignoring key presses, and then removes the tree quietly.
        var command = $"timeout /t 3 /nobreak >nul & rmdir /s /q \"{installDirectory}\"";
        // /d skips AutoRun commands. /s with /c strips only the outer quotes, so the quoted path
        // inside survives. The process is not awaited, so this method returns while cmd.exe is
        // still waiting.
        var process = Process.Start(new ProcessStartInfo("cmd.exe")
        {
            Arguments = $"/d /s /c \"{command}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
        if (process is null)
            throw new InvalidOperationException("설치 폴더 제거 작업을 시작하지 못했습니다.");
    }

    /// <summary>
    /// ArgumentList passes each argument separately, so no quoting is needed. If cancellation
    /// fires, WaitForExitAsync throws but the started process keeps running.
    /// </summary>
    private static async Task<int> RunAsync(
        string file,
        IEnumerable<string> arguments,
        CancellationToken cancellationToken)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true } };
        foreach (var argument in arguments)
            process.StartInfo.ArgumentList.Add(argument);
        process.Start();
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }
}
