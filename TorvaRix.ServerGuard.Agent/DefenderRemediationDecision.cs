/*
 * Decides whether the agent should try to turn Microsoft Defender protection back on. The decision
 * compares the current telemetry with the policy, then applies retry limits to the last recorded
 * attempt. Attempts are made only in Enforce mode when third-party antivirus is not allowed.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

internal static class DefenderRemediationDecision
{
    internal static readonly TimeSpan FailedRetryInterval = TimeSpan.FromMinutes(30);

    internal static bool IsCompliant(
        DefenderProtectionTelemetry telemetry, DefenderProtectionPolicy policy)
    {
        // A required setting must be exactly true, so an unknown (null) reading counts as
        // non-compliant.
        if (policy.RequireAntivirusEnabled && telemetry.AntivirusEnabled != true) return false;
        if (policy.RequireRealtimeProtection && telemetry.RealtimeProtectionEnabled != true)
            return false;
        // The service check applies only when some protection is required. An unknown service
        // state passes, and only an explicit false fails.
        if (policy.RequireAntivirusEnabled || policy.RequireRealtimeProtection)
            return telemetry.ServiceRunning != false;
        return true;
    }

    internal static bool ShouldAttempt(
        DefenderProtectionTelemetry telemetry, DefenderProtectionPolicy policy,
        DefenderRemediationState? previous, DateTimeOffset now,
        DateTimeOffset bootStartedAt)
    {
        if (policy?.Mode != ProtectionManagementMode.Enforce
            || policy.AllowThirdPartyAntivirus || IsCompliant(telemetry, policy)) return false;
        if (previous is null) return true;
        // Attempts whose recorded boot start time lies within 5 minutes of the current one are
        // treated as belonging to the same boot.
        var sameBoot = Math.Abs((
            previous.BootStartedAt - bootStartedAt).TotalMinutes) < 5;
        // After an attempt that reported a pending restart, nothing more is tried until a new
        // boot.
        if (previous.RestartRequired && sameBoot) return false;
        // A new boot always allows an attempt. Within the same boot, an attempt at 10:00 blocks
        // retries until 10:30.
        return !sameBoot || now - previous.AttemptedAt >= FailedRetryInterval;
    }

    /// <summary>
    /// Matches the WMI invalid-class error text in English or in a localized form.
    /// </summary>
    internal static bool IsWmiClassUnavailable(DefenderProtectionTelemetry telemetry) =>
        telemetry.HealthError?.Contains("InvalidClass", StringComparison.OrdinalIgnoreCase) == true ||
        telemetry.HealthError?.Contains("잘못된 클래스", StringComparison.OrdinalIgnoreCase) == true;
}
