/*
 * Turns collected protection state and per-server policies into one snapshot per component, built
 * through the private Component helper. Each snapshot has a fixed key, a status of "normal",
 * "warning" or "critical", a summary and optional error detail. Each component method checks its
 * conditions in a fixed order and returns at the first match, so earlier checks such as an
 * unmanaged policy or a read error win over later ones. Combine folds the component snapshots into
 * one overall status, and IsFresh and FreshnessStatus grade how old a combined snapshot is against
 * the current time.
 */
namespace TorvaRix.ServerGuard.Core;

public static class ProtectionStatusEvaluator
{
    /// <summary>
    /// A missing state is critical and stamped with now, because there is no collection time to
    /// report.
    /// </summary>
    public static ProtectionComponentSnapshot Audit(WindowsAuditPolicyState? state, DateTimeOffset now)
    {
        if (state is null)
        {
            return Component("audit-policy", "critical", "감사정책 상태가 아직 수집되지 않았습니다.", now, "audit-policy-state.json 없음");
        }

        // The age check is strict, so a state checked at 10:00 is still current at exactly 10:10
        // and stale at 10:10:01. The stale result keeps CheckedAt as its time so the age stays
        // visible.
        if (now - state.CheckedAt > TimeSpan.FromMinutes(10))
        {
            return Component("audit-policy", "critical", "감사정책 수집 상태가 10분 이상 갱신되지 않았습니다.", state.CheckedAt, state.Detail);
        }

        // A positive RequiredCount is required, so 0/0 with status "enabled" is still critical.
        // The status match ignores case.
        var enabled = state.RequiredCount > 0 && state.EnabledCount >= state.RequiredCount
            && (state.Status.Equals("enabled", StringComparison.OrdinalIgnoreCase)
                || state.Status.Equals("remediated", StringComparison.OrdinalIgnoreCase));
        return enabled
            ? Component("audit-policy", "normal", $"필수 감사정책 {state.EnabledCount}/{state.RequiredCount}개가 활성화되어 있습니다.", state.CheckedAt)
            : Component("audit-policy", "critical", $"필수 감사정책 준수 상태가 아닙니다. ({state.EnabledCount}/{state.RequiredCount})", state.CheckedAt, state.Detail);
    }

    /// <summary>
    /// A read error is reported before the blocks are looked at, whatever they contain.
    /// </summary>
    public static ProtectionComponentSnapshot IpBlocking(
        IReadOnlyCollection<TemporaryIpBlock> blocks,
        DateTimeOffset now,
        string? readError = null)
    {
        if (readError is not null)
        {
            return Component("ip-blocking", "critical", "IP 차단 상태 파일을 읽을 수 없습니다.", now, readError);
        }

        // A null collection counts as empty. A block is active when it is permanent or its
        // ExpiresAt is strictly after now, so expired blocks are ignored even when unverified.
        var active = (blocks ?? [])
            .Where(x => x.IsPermanent || x.ExpiresAt > now)
            .ToArray();
        // One unverified active block is enough to make the component critical; with no active
        // blocks the result is normal with a count of 0.
        var unverified = active.Count(x => !x.RuleVerified);
        return unverified == 0
            ? Component("ip-blocking", "normal", $"검증된 활성 IP 차단 {active.Length}건입니다.", now)
            : Component("ip-blocking", "critical", $"활성 차단 {active.Length}건 중 방화벽 검증 실패 {unverified}건이 있습니다.", now, "RuleVerified=false");
    }

    /// <summary>
    /// The status is lowercased first, so "Protected" matches "protected". Any other value falls to
    /// the warning that protection is not configured.
    /// </summary>
    public static ProtectionComponentSnapshot Ransomware(RansomwareProtectionState? state, DateTimeOffset now) =>
        state is null
            ? Component("ransomware", "critical", "랜섬웨어 감시 상태가 아직 수집되지 않았습니다.", now, "ransomware-protection-state.json 없음")
            : state.Status.ToLowerInvariant() switch
            {
                "protected" => Component("ransomware", "normal", $"보호 폴더 {state.ProtectedFolders.Count}개를 감시 중입니다.", state.CheckedAt),
                "detected" => Component("ransomware", "critical", "랜섬웨어 의심 행위가 감지되었습니다.", state.CheckedAt, state.Detail),
                "observed" => Component("ransomware", "warning", "대량 파일 변경을 관찰 중입니다. 미끼 파일 또는 실행 프로세스 증거는 없습니다.", state.CheckedAt, state.Detail),
                _ => Component("ransomware", "warning", "랜섬웨어 감시가 구성되지 않았습니다.", state.CheckedAt, state.Detail),
            };

    /// <summary>
    /// Checks run in this order: unmanaged, disabled, policy compliance, rule error, audit mode,
    /// then rule count. A policy mismatch is therefore reported even when rule validation also
    /// failed.
    /// </summary>
    public static ProtectionComponentSnapshot Firewall(
        EnforcementMode mode,
        int validRules,
        int requiredRules,
        DateTimeOffset now,
        string? error = null,
        FirewallProtectionPolicy? policy = null,
        bool? serviceRunning = null,
        bool? domainEnabled = null,
        bool? privateEnabled = null,
        bool? publicEnabled = null)
    {
        if (policy?.Mode == ProtectionManagementMode.Unmanaged)
        {
            return Component("firewall", "normal", "이 서버의 Windows 방화벽은 중앙 관리 대상이 아닙니다.", now);
        }

        if (policy?.Mode == ProtectionManagementMode.Disabled)
        {
            // Each profile must be reported as false; a null (unreported) profile counts as still
            // on, so the result is critical.
            return domainEnabled == false && privateEnabled == false && publicEnabled == false
                ? Component("firewall", "normal", "선택한 서버의 Windows 방화벽 프로필이 서버별 정책에 따라 꺼졌습니다.", now)
                : Component("firewall", "critical", "Windows 방화벽 끄기 정책이 완전히 적용되지 않았습니다.", now, $"도메인={domainEnabled}; 개인={privateEnabled}; 공용={publicEnabled}");
        }

        // Each Ensure flag is checked only when set, and needs an explicit true. For example,
        // EnsureServiceRunning set with serviceRunning null is a mismatch.
        if (policy is not null
            && !((!policy.EnsureServiceRunning || serviceRunning == true)
                && (!policy.EnsureDomainProfileEnabled || domainEnabled == true)
                && (!policy.EnsurePrivateProfileEnabled || privateEnabled == true)
                && (!policy.EnsurePublicProfileEnabled || publicEnabled == true)
                && (!policy.EnsureExternalFileSharingRules || validRules == requiredRules)))
        {
            return Component("firewall", "critical", "Windows 방화벽 상태가 콘솔에서 설정한 정책과 다릅니다.", now,
                $"서비스={serviceRunning}; 도메인={domainEnabled}; 개인={privateEnabled}; 공용={publicEnabled}; 차단 규칙={validRules}/{requiredRules}");
        }

        if (error is not null)
        {
            return Component("firewall", "critical", "외부 파일공유 방화벽 규칙 검증에 실패했습니다.", now, error);
        }

        // Any mode other than Enforce only warns, whether or not the rule counts match.
        if (mode != EnforcementMode.Enforce)
        {
            return Component("firewall", "warning", $"감사 모드입니다. 방화벽 규칙 {validRules}/{requiredRules}개가 검증되었습니다.", now);
        }

        // Counts must match exactly, so 5/4 is as critical as 3/4.
        return validRules == requiredRules
            ? Component("firewall", "normal", $"외부 파일공유 차단 규칙 {validRules}/{requiredRules}개가 검증되었습니다.", now)
            : Component("firewall", "critical", $"외부 파일공유 차단 규칙이 불완전합니다. ({validRules}/{requiredRules})", now);
    }

    /// <summary>
    /// Checks run in this order: unmanaged policy, unreadable telemetry, unresolved threats, policy
    /// mismatch, otherwise normal. The status patterns are case-sensitive.
    /// </summary>
    public static ProtectionComponentSnapshot Defender(DefenderProtectionTelemetry telemetry, DefenderProtectionPolicy? policy, DateTimeOffset now)
    {
        if (policy?.Mode == ProtectionManagementMode.Unmanaged)
        {
            return Component("defender", "normal", "이 서버의 Microsoft Defender는 중앙 관리 대상이 아닙니다.", now);
        }

        if (telemetry.Status is "error" or "unavailable")
        {
            // The error detail falls back to the raw status when HealthError is null.
            return Component("defender", "critical", "Microsoft Defender 상태를 확인하지 못했습니다.", now, telemetry.HealthError ?? telemetry.Status);
        }

        if (telemetry.Status is "detected" or "remediation-failed")
        {
            // Missing threat name, resource, event id or time are dropped, and the rest are joined
            // one per line. The observation time is converted to local time.
            return Component("defender", "critical", "Microsoft Defender에 처리되지 않은 위협이 있습니다.", now,
                string.Join(
                    "\n",
                    new[]
                    {
                        string.IsNullOrWhiteSpace(telemetry.ThreatName) ? null : $"위협: {telemetry.ThreatName}",
                        string.IsNullOrWhiteSpace(telemetry.Resource) ? null : $"대상: {telemetry.Resource}",
                        telemetry.EventId.HasValue ? $"Defender 이벤트: {telemetry.EventId}" : null,
                        telemetry.ObservedAt.HasValue ? $"관찰 시각: {telemetry.ObservedAt.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : null,
                    }.Where(x => x is not null)));
        }

        // A running service is required whenever either requirement is set. Because each value
        // must be exactly true, null telemetry fails the policy.
        if (policy is not null
            && ((policy.RequireAntivirusEnabled && telemetry.AntivirusEnabled != true)
                || (policy.RequireRealtimeProtection && telemetry.RealtimeProtectionEnabled != true)
                || ((policy.RequireAntivirusEnabled || policy.RequireRealtimeProtection) && telemetry.ServiceRunning != true)))
        {
            return Component("defender", "critical", "Microsoft Defender 상태가 콘솔에서 설정한 정책과 다릅니다.", now,
                $"백신={telemetry.AntivirusEnabled}; 실시간 보호={telemetry.RealtimeProtectionEnabled}; 서비스={telemetry.ServiceRunning}");
        }

        // Also reached with no policy when the status is none of the error or threat values.
        return Component("defender", "normal", "Microsoft Defender가 정상이며 활성 위협이 없습니다.", now);
    }

    /// <summary>
    /// A read error is reported before the pending alerts are looked at.
    /// </summary>
    public static ProtectionComponentSnapshot Outbox(
        IReadOnlyCollection<PendingSecurityAlert> pending,
        DateTimeOffset now,
        string? readError = null)
    {
        if (readError is not null)
        {
            return Component("alert-outbox", "critical", "중앙 알림 Outbox를 읽을 수 없습니다.", now, readError);
        }

        var rows = pending ?? [];
        // The age of the oldest entry comes from the earliest CreatedAt; an empty outbox has age
        // zero.
        var oldest = rows.Count == 0 ? TimeSpan.Zero : now - rows.Min(x => x.CreatedAt);
        var retrying = rows.Count(x => x.Attempts > 0);
        // 500 or more entries, or an oldest entry older than one hour, is critical. For example,
        // 499 entries waiting 30 minutes only warn.
        if (rows.Count >= 500 || oldest > TimeSpan.FromHours(1))
        {
            return Component("alert-outbox", "critical", $"중앙 알림 대기 {rows.Count}건, 최장 대기 {FormatAge(oldest)}입니다.", now,
                retrying > 0 ? $"재시도 항목 {retrying}건" : null);
        }

        return rows.Count > 0
            ? Component("alert-outbox", "warning", $"중앙 알림 대기 {rows.Count}건, 최장 대기 {FormatAge(oldest)}입니다.", now,
                retrying > 0 ? $"재시도 항목 {retrying}건" : null)
            : Component("alert-outbox", "normal", "중앙 알림 Outbox가 비어 있습니다.", now);
    }

    /// <summary>
    /// A null policy is treated as unmanaged. A missing state here only warns, unlike Audit and
    /// Ransomware.
    /// </summary>
    public static ProtectionComponentSnapshot Rdp(RdpProtectionState? state, RdpProtectionPolicy? policy, DateTimeOffset now)
    {
        if (policy is null || policy.Mode == ProtectionManagementMode.Unmanaged)
        {
            return Component("rdp", "normal", "RDP 접속 정책은 중앙 관리 대상이 아닙니다.", now);
        }
        if (state is null)
        {
            return Component("rdp", "warning", "RDP 정책 상태가 아직 수집되지 않았습니다.", now);
        }

        // Status values are matched exactly and case-sensitively. Unknown values warn and echo the
        // raw status in the summary.
        var snapshot = state.Status switch
        {
            "confirmed" => Component("rdp", "normal", $"RDP 포트 {state.CurrentPort}와 허용 IP 정책이 확인 완료되었습니다.", state.CheckedAt),
            "audit" => Component("rdp", "warning", $"RDP 감사 모드 사전검사가 통과했습니다. 현재 포트 {state.CurrentPort}, 목표 포트 {state.DesiredPort}입니다.", state.CheckedAt),
            "audit-failed" => Component("rdp", "critical", "RDP 감사 모드 방화벽 사전검사에 실패했습니다. 실제 포트는 변경하지 않았습니다.", state.CheckedAt, state.LastError),
            "pending" => Component(
                "rdp",
                "warning",
                state.RestartRequired
                    ? $"RDP 포트 {state.DesiredPort} 적용을 위해 재부팅 또는 원격 데스크톱 서비스 재시작이 필요합니다."
                    : $"RDP 포트 {state.DesiredPort} 적용 후 재접속 확인을 기다립니다.",
                state.CheckedAt,
                state.RollbackDeadline is null ? null : $"자동 복구: {state.RollbackDeadline:O}"),
            "rolled-back" => Component(
                "rdp",
                "critical",
                "RDP 보호 정책 적용을 확인하지 못해 기존 설정으로 안전 복구했습니다. 원격 접속은 유지되지만 목표 포트와 허용 IP 제한은 적용되지 않았습니다.",
                state.CheckedAt,
                state.LastError),
            "failed" => Component("rdp", "critical", "RDP 정책 적용에 실패하여 이전 설정 복구를 시도했습니다.", state.CheckedAt, state.LastError),
            _ => Component("rdp", "warning", "RDP 정책 상태: " + state.Status, state.CheckedAt, state.LastError),
        };
        // Component always leaves the address list null, so it is filled here from the state, with
        // null becoming an empty list.
        return snapshot with { ObservedRemoteAddresses = state.ObservedRemoteAddresses ?? [] };
    }
    /// <summary>
    /// Null components are skipped when grading. Any critical makes the result critical; any
    /// warning or "unknown" makes it warning; otherwise, including when no components are given, it
    /// is normal. The original arguments, nulls included, are stored as given.
    /// </summary>
    public static ProtectionStatusSnapshot Combine(
        DateTimeOffset now,
        ProtectionComponentSnapshot? audit,
        ProtectionComponentSnapshot? ip,
        ProtectionComponentSnapshot? ransomware,
        ProtectionComponentSnapshot? firewall,
        ProtectionComponentSnapshot? outbox,
        ProtectionComponentSnapshot? defender = null,
        ProtectionComponentSnapshot? rdp = null)
    {
        var components = new[] { audit, ip, ransomware, firewall, outbox, defender, rdp }.Where(x => x is not null).Cast<ProtectionComponentSnapshot>().ToArray();
        var status = components.Any(x => x.Status == "critical") ? "critical"
            : components.Any(x => x.Status is "warning" or "unknown") ? "warning" : "normal";
        return new ProtectionStatusSnapshot(status, now, audit, ip, ransomware, firewall, outbox, defender, rdp);
    }

    /// <summary>
    /// The boundary is inclusive, with two minutes as the default limit.
    /// </summary>
    public static bool IsFresh(ProtectionStatusSnapshot snapshot, DateTimeOffset now, TimeSpan? maximumAge = null) =>
        now - snapshot.CheckedAt <= (maximumAge ?? TimeSpan.FromMinutes(2));

    public static string FreshnessStatus(
        ProtectionStatusSnapshot snapshot,
        DateTimeOffset now,
        TimeSpan? warningAfter = null,
        TimeSpan? criticalAfter = null)
    {
        // With the defaults, an age of 5 minutes is warning and 11 minutes is critical. A
        // CheckedAt in the future gives a negative age and counts as normal.
        var age = now - snapshot.CheckedAt;
        if (age <= (warningAfter ?? TimeSpan.FromMinutes(2)))
        {
            return "normal";
        }

        return age <= (criticalAfter ?? TimeSpan.FromMinutes(10)) ? "warning" : "critical";
    }

    /// <summary>
    /// The final null is the observed-address list, which only Rdp replaces.
    /// </summary>
    private static ProtectionComponentSnapshot Component(string key, string status, string summary, DateTimeOffset checkedAt, string? error = null) =>
        new(key, status, summary, checkedAt, error, null);

    /// <summary>
    /// An hour or more shows hours with one decimal, e.g. 90 minutes gives 1.5. Shorter ages show
    /// whole minutes, clamped at zero so a future CreatedAt never prints a negative value.
    /// </summary>
    private static string FormatAge(TimeSpan value) =>
        value.TotalHours >= 1 ? $"{value.TotalHours:0.#}시간" : $"{Math.Max(0, value.TotalMinutes):0}분";
}
