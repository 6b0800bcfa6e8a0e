using System.Collections.Concurrent;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Sends a central alert when a component stays critical through the policy's confirmation count,
/// repeats it every RepeatMinutes while it lasts, and reports recovery once it is no longer
/// critical. Defender's reminder state is also saved to disk, so an agent restart neither repeats
/// an alert at once nor forgets a recovery notice.
/// </summary>
internal static class ProtectionComplianceNotifier
{
    internal sealed record Tracking(string Fingerprint, DateTimeOffset DetectedAt, int Observations, DateTimeOffset LastObservedAt, DateTimeOffset? LastAlertAt, int AlertCount);

    private static readonly ConcurrentDictionary<string, Tracking> States = new();

    internal static async Task EvaluateAndNotifyAsync(ProtectionComponentSnapshot component, ProtectionNotificationPolicy policy, ManagementRegistration registration, CentralManagementClient central, CancellationToken ct)
    {
        var defender = component.Key == "defender";
        States.TryGetValue(component.Key, out var previous);
        if (previous is null && defender && await DefenderReminderStateStore.LoadAsync(cancellationToken: ct) is { } saved)
        {
            var last = saved.LastReminderAt ?? saved.DetectedAt;
            previous = new Tracking(saved.Fingerprint, saved.DetectedAt, Math.Max(1, policy.ConfirmationCount), last, saved.LastReminderAt, saved.ReminderCount);
        }
        var (next, alert) = Decide(previous, component, policy);
        if (next is null) States.TryRemove(component.Key, out _);
        else States[component.Key] = next;
        if (defender)
        {
            if (next?.LastAlertAt is not null) await DefenderReminderStateStore.SaveAsync(new DefenderReminderState(next.Fingerprint, next.DetectedAt, next.LastAlertAt, next.AlertCount), cancellationToken: ct);
            else if (next is null) DefenderReminderStateStore.Clear();
        }
        if (alert is null) return;
        var label = component.Key switch { "firewall" => "Windows 방화벽", "defender" => "Microsoft Defender", "rdp" => "원격 데스크톱", _ => component.Key };
        var tracking = next ?? previous!;
        await central.SendAlertAsync(registration, alert switch
        {
            "recovery" => new AgentSecurityAlert("info", $"{label} 보호 상태 복구",
                $"서버: {Environment.MachineName}\n상태: {component.Summary}\n이상 발생: {tracking.DetectedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}"),
            _ => new AgentSecurityAlert("critical", alert == "reminder" ? $"{label} 보호 상태 이상 지속 ({tracking.AlertCount}차 알림)" : $"{label} 보호 상태 이상",
                $"서버: {Environment.MachineName}\n상태: {component.Summary}\n상세: {component.LastError ?? "없음"}\n이상 발생: {tracking.DetectedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}"),
        }, ct);
    }

    /// <summary>
    /// Only critical counts as a problem. An observation counts toward confirmation when at least
    /// ConfirmationIntervalSeconds passed since the last counted one, so one burst of checks cannot
    /// confirm alone. Returns the next tracking (null once the problem is over) and the alert to
    /// send: problem, reminder, recovery or none.
    /// </summary>
    internal static (Tracking? Next, string? Alert) Decide(Tracking? previous, ProtectionComponentSnapshot component, ProtectionNotificationPolicy policy)
    {
        var now = component.CheckedAt;
        if (component.Status != ProtectionComponentStates.Critical)
            return (null, previous?.LastAlertAt is not null && policy.NotifyRecovery ? "recovery" : null);
        var fingerprint = component.Key + "|" + component.Status;
        var current = previous is null || previous.Fingerprint != fingerprint
            ? new Tracking(fingerprint, now, 1, now, null, 0)
            : now - previous.LastObservedAt >= TimeSpan.FromSeconds(Math.Max(0, policy.ConfirmationIntervalSeconds))
                ? previous with { Observations = previous.Observations + 1, LastObservedAt = now }
                : previous;
        if (current.Observations < Math.Max(1, policy.ConfirmationCount)) return (current, null);
        if (current.LastAlertAt is null) return (current with { LastAlertAt = now, AlertCount = 1 }, "problem");
        return policy.RepeatMinutes > 0 && now - current.LastAlertAt.Value >= TimeSpan.FromMinutes(policy.RepeatMinutes)
            ? (current with { LastAlertAt = now, AlertCount = current.AlertCount + 1 }, "reminder")
            : (current, null);
    }
}
