using System.Diagnostics;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Turns Microsoft Defender back on as the policy requires: removes the group policy values that
/// switch it off, starts its service and re-enables real-time monitoring. The server is never
/// restarted here; a restart need is reported instead.
/// </summary>
internal static class NativeDefenderRemediator
{
    /// <summary>
    /// Measured from the tick count, so it drifts by at most seconds between calls; callers treat
    /// boot times within 5 minutes as the same boot.
    /// </summary>
    internal static DateTimeOffset CurrentBootStartedAt() => DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    internal static async Task<DefenderRemediationState> ApplyAsync(DefenderProtectionPolicy policy, DefenderProtectionTelemetry telemetry, CancellationToken ct)
    {
        var attemptedAt = DateTimeOffset.UtcNow;
        var bootStartedAt = CurrentBootStartedAt();
        // With the antivirus engine off or its WMI provider gone, the policy values only take
        // effect after Windows restarts.
        var restartRequired = telemetry.AntivirusEnabled == false || DefenderRemediationDecision.IsWmiClassUnavailable(telemetry);
        var script = "$ErrorActionPreference='Stop';" +
            "foreach($n in 'DisableAntiSpyware','DisableAntiVirus'){Remove-ItemProperty -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows Defender' -Name $n -ErrorAction SilentlyContinue};" +
            "Remove-ItemProperty -Path 'HKLM:\\SOFTWARE\\Policies\\Microsoft\\Windows Defender\\Real-Time Protection' -Name 'DisableRealtimeMonitoring' -ErrorAction SilentlyContinue;" +
            (restartRequired ? "" : "Start-Service WinDefend;") +
            (policy.RequireRealtimeProtection && !restartRequired ? "Set-MpPreference -DisableRealtimeMonitoring $false;" : "");
        try
        {
            var start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script }) start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("powershell.exe could not be started.");
            var error = process.StandardError.ReadToEndAsync(ct);
            await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            ProtectionTelemetryCollector.InvalidateDefenderCache();
            return process.ExitCode == 0
                ? new DefenderRemediationState("succeeded", restartRequired, restartRequired ? "Defender 끄기 정책 값을 제거했습니다. 재부팅 후 적용됩니다." : "Defender 서비스와 실시간 보호를 다시 켰습니다.", attemptedAt, bootStartedAt)
                : new DefenderRemediationState("failed", false, $"Defender 복구 명령 실패({process.ExitCode}): {(await error).Trim()}", attemptedAt, bootStartedAt);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // A failed attempt is kept as state, so it shows in the status and waits for the retry
            // interval instead of failing the whole status cycle.
            return new DefenderRemediationState("failed", false, $"Defender 복구를 실행하지 못했습니다: {exception.Message}", attemptedAt, bootStartedAt);
        }
    }
}
