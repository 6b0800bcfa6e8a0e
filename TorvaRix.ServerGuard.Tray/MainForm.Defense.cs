/*
 * Builds the defense panel text from the stored policy, the temporary IP block file, the
 * audit-policy state, the ransomware-protection state and the quarantined process list. It then
 * colors the panel by the effective enforcement mode.
 */
using System.Runtime.InteropServices;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Missing or corrupt stores fall back to defaults below, so the panel renders; a locked
    /// quarantine file fails this refresh, and the next one reads it.
    /// </summary>
    private async Task RefreshDefenseAsync()
    {
        var policyState = await ValidatedPolicyStore.LoadAsync();
        var policy = policyState?.Envelope.Policy;
        var blocksPath = Path.Combine(ManagementRegistrationStore.DefaultDirectory, "temporary-blocks.json");
        var blocks = new List<TemporaryIpBlock>();
        // Any read or parse error here leaves the block list empty, so a broken block file never
        // fails the refresh. A JSON null also becomes an empty list.
        try { if (File.Exists(blocksPath)) blocks = System.Text.Json.JsonSerializer.Deserialize<List<TemporaryIpBlock>>(await File.ReadAllTextAsync(blocksPath)) ?? []; } catch {}
        // With no loaded policy state, the panel reports Enforce.
        var effectiveMode = policyState?.EffectiveMode ?? EnforcementMode.Enforce;
        var audit = await WindowsAuditPolicyStateStore.LoadAsync();
        var ransomware = await RansomwareProtectionStateStore.LoadAsync();
        var quarantine = await QuarantinedProcessStore.LoadAsync();
        // A null audit state or an unrecognised status string falls through to the last label.
        var auditText = audit?.Status switch { "enabled" => "정상", "disabled" => "비활성 — Audit 모드에서는 알림만 전송", "remediated" => "자동 복구 완료", "error" => "점검 오류", _ => "확인 대기" };
        var now = DateTimeOffset.UtcNow;
        // Keeps only blocks whose end time is still in the future.
        var recent = blocks.Where(x => x.ExpiresAt > now).ToArray();
        // Each listed entry is rendered by FormatBlockLine, one per line under a header that
        // carries the count.
        var blockList = recent.Length == 0 ? "최근 12시간 새 IP 차단: 없음 (기존 차단 규칙은 계속 유지)" : "최근 12시간 새 IP 차단 (" + recent.Length + "개):\n" + string.Join("\n", recent.Select(FormatBlockLine));
        // When no policy is loaded, the thresholds shown are the literal defaults: 10 failures in
        // 5 minutes and a 24-hour first block. The quarantine lines show at most four active
        // entries. Each hash is cut to its first 12 characters, and Math.Min keeps shorter hashes
        // whole.
        _defenseInfo.Text =
            $"현재 모드: {(effectiveMode == EnforcementMode.Enforce ? "방어 중 (Enforce)" : "감시 전용 (Audit)")}\n" +
            "감사 이벤트: Windows Security 4625\n" +
            $"Windows 감사정책: {auditText}\n" +
            $"차단 기준: {policy?.AuditFailureThreshold ?? 10}회 / {policy?.AuditFailureWindowMinutes ?? 5}분\n" +
            $"단계형 차단: 1차 {policy?.TemporaryBlockHours ?? 24}시간 · 2차 7일 · 3차 영구\n" +
            $"랜섬웨어 방어: {ransomware?.Status ?? "초기화 대기"}\n" +
            $"보호 폴더: {(ransomware?.ProtectedFolders.Count > 0 ? string.Join(", ", ransomware.ProtectedFolders) : "미지정")}\n" +
            $"최근 탐지: {ransomware?.LastDetectionAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "없음"}\n" +
            $"격리 프로세스: {quarantine.Count(x => x.Active)}개\n" +
            string.Join("\n", quarantine.Where(x => x.Active).Take(4).Select(x => $"  · {Path.GetFileName(x.ProcessPath)} · {x.Sha256[..Math.Min(12, x.Sha256.Length)]}…")) +
            "\n안전 제외: 사설망 · 로컬 IP · 허용 관리 IP/CIDR\n\n" + blockList;
        // Enforce uses the normal color; any other mode uses the warning color.
        _defenseInfo.ForeColor = effectiveMode == EnforcementMode.Enforce ? StatusNormal : StatusWarning;
    }
}
