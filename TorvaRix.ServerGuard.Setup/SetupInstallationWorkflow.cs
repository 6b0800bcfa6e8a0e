using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Setup;

/// <summary>
/// A step of the installation failed. UnattendedSetup turns it into exit code 30, and the message
/// names the step and its reason.
/// </summary>
internal sealed class SetupInstallationException(string message, Exception? innerException = null)
    : Exception(message, innerException);

internal sealed record SetupInstallationResult(string InstallDirectory, string AgentPath, string ServiceName);

/// <summary>
/// Installs the managed (registered) product: payload files, the Uninstall.exe copy of Setup, the
/// Agent service with its recovery, the tray's Run value, the Add/Remove Programs entry and the
/// service watchdog.
/// </summary>
internal static class SetupInstallationWorkflow
{
    public const string ProductFolderName = "TorvaRix Server Guard";
    public const string ServiceName = "TorvaRixServerGuardAgent";
    public const string TrayRunValueName = "TorvaRix Server Guard Tray";
    public const string WatchdogTaskName = "TorvaRix Server Guard Agent Watchdog";
    private const string AgentFile = "TorvaRix.ServerGuard.Agent.exe";
    private const string TrayFile = "TorvaRix.ServerGuard.Tray.exe";

    // The files the Updater's package must carry too; Uninstall.exe is made here from Setup.
    private static readonly string[] RequiredPayloadFiles =
        [AgentFile, TrayFile, "TorvaRix.ServerGuard.Updater.exe", "appsettings.json"];

    public static string DefaultInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ProductFolderName);

    /// <summary>
    /// UninstallWorkflow removes only a folder named "TorvaRix Server Guard", so a chosen parent such
    /// as "D:\Apps" becomes "D:\Apps\TorvaRix Server Guard"; install, repair and uninstall then agree.
    /// </summary>
    public static string NormalizeInstallDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("설치 폴더를 입력해야 합니다.");
        var full = Path.GetFullPath(path.Trim());
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Path.GetFileName(trimmed).Equals(ProductFolderName, StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : Path.Combine(full, ProductFolderName);
    }

    /// <summary>
    /// Without a given folder the payload is the InstallerFiles or payload folder beside Setup, the
    /// names the Updater's package uses; InstallerFiles wins when both exist.
    /// </summary>
    public static string ResolvePayloadDirectory(string? payloadDirectory)
    {
        var payload = !string.IsNullOrWhiteSpace(payloadDirectory)
            ? Path.GetFullPath(payloadDirectory)
            : Directory.Exists(Path.Combine(AppContext.BaseDirectory, "InstallerFiles"))
                ? Path.Combine(AppContext.BaseDirectory, "InstallerFiles")
                : Path.Combine(AppContext.BaseDirectory, "payload");
        var missing = RequiredPayloadFiles.Where(name => !File.Exists(Path.Combine(payload, name))).ToArray();
        if (missing.Length > 0)
            throw new SetupInstallationException($"설치 파일 폴더에 필수 파일이 없습니다: {payload} ({string.Join(", ", missing)})");
        return payload;
    }

    public static async Task<SetupInstallationResult> InstallAsync(
        string payloadDirectory,
        string installDirectory,
        Action<string>? progress,
        CancellationToken cancellationToken)
    {
        var install = NormalizeInstallDirectory(installDirectory);
        var agentPath = Path.Combine(install, AgentFile);
        var trayPath = Path.Combine(install, TrayFile);
        var uninstallerPath = Path.Combine(install, InstalledProductRegistration.UninstallerFileName);
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var recovery = new ServiceRecoverySpecification(
            agentPath,
            $"\"{agentPath}\"",
            "TorvaRix Server Guard Agent",
            "서버 접근 공격과 보안 정책을 감시하는 TorvaRix Server Guard Agent");

        // A repair overwrites files the running Agent and tray hold open; both are stopped first
        // (the service is waited for), and an absent service or tray is no failure.
        await StepAsync("기존 Agent와 트레이 종료", progress, async () =>
        {
            await PortableInstallationWorkflow.StopServiceAsync(ServiceName, cancellationToken);
            _ = await PortableInstallationWorkflow.RunAsync("taskkill.exe", ["/IM", TrayFile, "/T", "/F"], cancellationToken);
        }, bestEffort: true);
        await StepAsync("설치 파일 복사", progress, () =>
        {
            CopyPayload(payloadDirectory, install);
            return Task.CompletedTask;
        });
        await StepAsync("제거 프로그램 준비", progress, () =>
        {
            // Uninstall.exe is Setup itself under another name; it is started with --uninstall and
            // the Tray's service switches.
            var setupPath = typeof(SetupInstallationWorkflow).Assembly.Location;
            if (!Path.GetFullPath(setupPath).Equals(uninstallerPath, StringComparison.OrdinalIgnoreCase))
                File.Copy(setupPath, uninstallerPath, overwrite: true);
            return Task.CompletedTask;
        });
        await StepAsync("Agent Windows 서비스 등록", progress, () => ConfigureServiceAsync(recovery, cancellationToken));
        await StepAsync("설치 폴더 권한 설정", progress,
            () => ServiceWatchdogRegistration.ProtectInstallDirectoryAsync(install, cancellationToken));
        await StepAsync("트레이 자동 실행 등록", progress, () =>
        {
            using var runKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)
                ?? throw new InvalidOperationException("Run 레지스트리 키를 열 수 없습니다.");
            runKey.SetValue(TrayRunValueName, $"\"{trayPath}\" --installed", RegistryValueKind.String);
            return Task.CompletedTask;
        });
        await StepAsync("프로그램 제거 정보 등록", progress, () =>
        {
            InstalledProductRegistration.Register(install, version);
            return Task.CompletedTask;
        });
        await StepAsync("서비스 watchdog 등록", progress, () =>
            ServiceWatchdogRegistration.RegisterAsync(uninstallerPath, ServiceName, WatchdogTaskName, cancellationToken));
        await StepAsync("Agent 서비스 시작", progress, () =>
            // 1056: the service is already running.
            PortableInstallationWorkflow.RunRequiredAsync("sc.exe", ["start", ServiceName], cancellationToken, [0, 1056]));
        // The tray is the interactive UI only; the Run value starts it at the next logon anyway.
        if (Environment.UserInteractive)
        {
            try { _ = Process.Start(new ProcessStartInfo(trayPath, "--installed") { UseShellExecute = true, WorkingDirectory = install }); }
            catch (Win32Exception) { }
        }
        progress?.Invoke("Agent 서비스와 트레이 설치가 완료되었습니다.");
        return new SetupInstallationResult(install, agentPath, ServiceName);
    }

    private static async Task StepAsync(string step, Action<string>? progress, Func<Task> action, bool bestEffort = false)
    {
        progress?.Invoke(step + " 중입니다.");
        try
        {
            await action();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (bestEffort) return;
            throw new SetupInstallationException($"{step} 실패: {exception.Message}", exception);
        }
    }

    private static void CopyPayload(string payload, string install)
    {
        var source = Path.GetFullPath(payload).TrimEnd(Path.DirectorySeparatorChar);
        Directory.CreateDirectory(install);
        if (source.Equals(install, StringComparison.OrdinalIgnoreCase)) return;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(install, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    /// <summary>
    /// sc.exe query exits with 0 for an existing service and 1060 for a missing one, which picks
    /// config or create; recovery restarts after 5, 15 and 60 seconds, as the portable service does.
    /// </summary>
    private static async Task ConfigureServiceAsync(ServiceRecoverySpecification service, CancellationToken token)
    {
        var query = await PortableInstallationWorkflow.RunAsync("sc.exe", ["query", ServiceName], token);
        if (query is not (0 or 1060)) throw new InvalidOperationException($"서비스 조회 실패: {query}");
        await PortableInstallationWorkflow.RunRequiredAsync("sc.exe", [query == 0 ? "config" : "create", ServiceName,
            "binPath=", service.BinaryPath, "start=", "auto", "DisplayName=", service.DisplayName], token);
        await PortableInstallationWorkflow.RunRequiredAsync("sc.exe", ["description", ServiceName, service.Description], token);
        await PortableInstallationWorkflow.RunRequiredAsync("sc.exe", ["failure", ServiceName, "reset=", "300",
            "actions=", "restart/5000/restart/15000/restart/60000"], token);
        await PortableInstallationWorkflow.RunRequiredAsync("sc.exe", ["failureflag", ServiceName, "1"], token);
    }
}
