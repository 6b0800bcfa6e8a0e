/*
 * Writes timestamped tray log entries and turns protection component snapshots into Korean display
 * text: a sort order, an overall title, a count summary and one bulleted entry per component with
 * an optional cause line. StatusForFormattedLine reads back the bracketed labels that
 * FormatComponent writes, so the two must keep the same tag text. The records carry diagnostic and
 * safety-scan results.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal static class TrayDiagnostics
{
    public static void Write(string operation, Exception? exception = null)
    {
        // The timestamp is local time with its UTC offset. An exception is appended through its
        // ToString, so the entry carries the exception type, message and stack trace.
        var message = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {operation}" +
            (exception is null ? string.Empty : $": {exception}");
        ProductLogPaths.Append("tray", message, null);
    }
}

internal static class ProtectionStatusPresentation
{
    /// <summary>
    /// OrderBy is a stable sort, so components of equal rank keep their input order. Critical comes
    /// first (0), then warning and unknown (1), then normal and any unrecognized status (2).
    /// </summary>
    internal static IEnumerable<ProtectionComponentSnapshot> OrderForDisplay(
        IEnumerable<ProtectionComponentSnapshot> components) =>
        components.OrderBy(static component => component.Status switch
        {
            "critical" => 0,
            "warning" or "unknown" => 1,
            _ => 2
        });

    /// <summary>
    /// Stale data outranks status: critical freshness always wins, and warning freshness yields
    /// only to critical status. Unrecognized statuses fall to the action-needed title.
    /// </summary>
    internal static string OverallTitle(string status, string freshnessStatus) =>
        freshnessStatus == "critical" ? "● 보호 상태 갱신 중단" :
        freshnessStatus == "warning" && status != "critical" ? "● 보호 상태 갱신 지연" :
        status switch
        {
            "normal" => "● 모든 보호 항목 정상",
            "warning" => "● 일부 보호 항목 확인 필요",
            _ => "● 보호 조치 필요"
        };

    internal static string CountSummary(int critical, int warning, int normal) =>
        $"조치 필요 {critical} · 확인 필요 {warning} · 정상 {normal}";

    /// <summary>
    /// The critical tag is tested first, so a line carrying several tags counts as critical.
    /// </summary>
    internal static string? StatusForFormattedLine(string line) =>
        line.Contains("[조치 필요]", StringComparison.Ordinal) ? "critical" :
        line.Contains("[확인 필요]", StringComparison.Ordinal) ? "warning" :
        line.Contains("[정상]", StringComparison.Ordinal) ? "normal" :
        null;

    internal static string FormatComponent(ProtectionComponentSnapshot component)
    {
        // Any status other than normal, warning or unknown, including unrecognized ones, is shown
        // as needing action.
        var label = component.Status switch
        {
            "normal" => "정상",
            "warning" or "unknown" => "확인 필요",
            _ => "조치 필요"
        };
        // An unrecognized key falls through ComponentTitle and is shown as the raw key.
        var text = $"• [{label}] {ComponentTitle(component.Key)}: {component.Summary}";
        var error = FriendlyError(component.LastError);
        // The cause goes on a second, indented line. That line has no tag of its own, so
        // StatusForFormattedLine returns null for it unless the error text happens to contain one.
        return string.IsNullOrWhiteSpace(error) ? text : text + "\n  원인: " + error;
    }

    internal static string ComponentTitle(string key) => key switch
    {
        "audit-policy" => "감사정책",
        "ip-blocking" => "IP 차단 엔진",
        "ransomware" => "랜섬웨어 감시",
        "firewall" => "외부 파일공유 방화벽",
        "alert-outbox" => "중앙 알림 Outbox",
        "defender" => "Microsoft Defender",
        "rdp" => "원격 데스크톱(RDP) 보호",
        _ => key
    };

    /// <summary>
    /// Blank or whitespace-only errors add no cause line; unrecognized errors are shown as given,
    /// untrimmed.
    /// </summary>
    private static string? FriendlyError(string? error) => error?.Trim() switch
    {
        "" or null => null,
        "confirmation-timeout" => "변경된 RDP 설정으로 재접속되었다는 확인을 제한 시간 안에 받지 못했습니다.",
        _ => error
    };
}

internal sealed record SafetyScanItem(string Level, string Message);

internal sealed record ProtectionDiagnosticReport(
    ProtectionDiagnosticStatus Status,
    int CriticalCount,
    int WarningCount,
    int NormalCount,
    DateTimeOffset CheckedAt,
    IReadOnlyList<SafetyScanItem> Items)
{
    /// <summary>
    /// Any status other than Normal or Attention gets the urgent message.
    /// </summary>
    public string Summary =>
        Status switch
        {
            ProtectionDiagnosticStatus.Normal => "보호 기능이 정상적으로 작동하고 있습니다.",
            ProtectionDiagnosticStatus.Attention => "일부 보호 항목을 확인해야 합니다.",
            _ => "중요 보호 기능에 문제가 있습니다. 즉시 확인해 주세요."
        };
}

internal sealed record SafetyScanSnapshot(
    AgentRuntimeState Runtime,
    ValidatedPolicyState Policy,
    WindowsAuditPolicyState AuditPolicy,
    InteractiveAccountState InteractiveAccounts,
    IReadOnlyList<FirewallRuleInventoryItem> FirewallRules,
    int RdpPort,
    bool RdpListening,
    IReadOnlyDictionary<string, bool?> FirewallProfiles,
    DateTimeOffset CheckedAt);
