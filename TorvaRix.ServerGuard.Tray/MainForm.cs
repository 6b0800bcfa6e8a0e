/*
 * Refreshes the tray window from state files that the agent writes. RefreshAllAsync reloads
 * runtime state, updates the connection header and the details and update text, and then refreshes
 * only the content of the selected tab. The diagnostic path reads a protection snapshot, or asks
 * the agent for a new one and polls for it. It merges the snapshot's status with its freshness and
 * renders colour-coded lines into a rich text box. Clicking one of those lines maps back to a
 * component and opens a modal dialog with related agent log lines. `_diagnosticRunning` blocks
 * overlapping runs, and `_lastDiagnosticAt` throttles runs that are not forced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The header and status labels are updated before the filter-interaction check, so an
    /// automatic refresh still shows the current connection state while the user is filtering. The
    /// rest of the refresh is deferred through `_automaticRefreshPending`.
    /// </summary>
    private async Task RefreshAllAsync(bool automatic)
    {
        _runtime = await LoadRuntimeStateAsync();
        // Only portable installs query the service; non-portable installs always treat the local
        // service as online.
        var serviceOnline = !_portable || TrayContext.GetPortableServiceState() == PortableServiceState.Running;
        var now = DateTimeOffset.UtcNow;
        var display = EvaluateProtectionConnectionDisplay(serviceOnline, _runtime, now);
        _status.Text = display.ProtectionText;
        _status.ForeColor = display.ProtectionColor;
        _headerStatus.Text = display.HeaderText;
        _headerStatus.ForeColor = display.HeaderColor;
        var policyState = await LoadPolicyStateSafelyAsync();
        // Audit is the fallback when the policy state cannot be loaded.
        var mode = policyState?.EffectiveMode ?? EnforcementMode.Audit;
        if (automatic && IsFilterInteractionActive())
        {
            _automaticRefreshPending = true;
            return;
        }
        // This text appears only when `_runtime` is null. It depends on whether a registration
        // file exists, to tell a missing install registration apart from an agent that has not
        // written its state yet.
        var notRegisteredDetail = File.Exists(ManagementRegistrationStore.DefaultPath)
            ? "설치 등록 정보는 있지만 Agent 상태가 생성되지 않았습니다.\n" +
              "우클릭 메뉴에서 Agent 서비스를 다시 시작한 뒤 새로고침해 주세요."
            : "설치 등록 정보가 없습니다.\n" +
              "Setup을 다시 실행하거나 설치 복구를 진행해 주세요.";
        // A null or empty user list is shown as "없음" rather than an empty string.
        var users = _runtime?.InteractiveUsers is { Count: > 0 } ? string.Join(", ", _runtime.InteractiveUsers) : "없음";
        var unauthorizedUsers = _runtime?.UnauthorizedInteractiveUsers is { Count: > 0 }
            ? string.Join(", ", _runtime.UnauthorizedInteractiveUsers) : "없음";
        _details.Text = _runtime is null
            ? $"로컬 보호 서비스: {(serviceOnline ? "실행 중" : "중지됨")}\n중앙 연결: 등록 상태 확인 필요\n\n{notRegisteredDetail}"
            : $"PC: {_runtime.MachineName}\n앱 버전: {_runtime.AppVersion}\n" +
              $"정책: {_runtime.PolicyVersion} ({mode})\n" +
              $"로컬 보호 서비스: {(serviceOnline ? "실행 중" : "중지됨")}\n" +
              $"중앙 연결: {display.CentralText}\n" +
              $"마지막 중앙 연결: {_runtime.LastConnectedAt?.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
              $"현재 로그인: {users}\n미승인 로그인: {unauthorizedUsers}\n" +
              $"최근 오류: {_runtime.LastError ?? "없음"}";
        _updateInfo.Text = _runtime?.LatestRelease is null
            ? "중앙 업데이트 정보가 없습니다."
            : $"현재 버전: {_runtime.AppVersion}\n" +
              $"최신 버전: {_runtime.LatestRelease.AppVersion}\n" +
              $"업데이트 필요: {(_runtime.UpdateAvailable ? "예" : "아니오")}\n\n" +
              _runtime.LatestRelease.ReleaseNotes;
        // The tab is matched by its visible caption, so renaming a tab silently stops its refresh
        // here. The dashboard call is not forced, so it is subject to the 30-second throttle.
        switch (_tabs.SelectedTab?.Text)
        {
            case "대시보드": await RefreshProtectionDiagnosticsAsync(force: false); break;
            case "방어": await RefreshDefenseAsync(); break;
            case "감사": await RefreshAuditAsync(); break;
            case "로그": RefreshLogs(); break;
        }
    }
    private async Task RefreshProtectionDiagnosticsAsync(bool force)
    {
        // Skips a run while another is in progress, since both would write to the same controls.
        if (_diagnosticRunning) return;
        // Unforced calls within 30 seconds of the last successful diagnosis do nothing.
        // `_lastDiagnosticAt` is only set after success, so a failed run can be retried at once.
        if (!force && DateTimeOffset.UtcNow - _lastDiagnosticAt < TimeSpan.FromSeconds(30)) return;
        _diagnosticRunning = true;
        _diagnosticStatus.Text = "보호 기능을 진단하고 있습니다...";
        _diagnosticStatus.ForeColor = TextMuted;
        try
        {
            ProtectionStatusSnapshot? snapshot;
            if (force)
            {
                // Forced mode records a refresh request, then polls the snapshot every 500 ms for
                // up to 40 seconds until its CheckedAt is at or after the request time.
                var request = await ProtectionStatusRefreshRequestStore.RequestAsync();
                _diagnosticStatus.Text = "● Agent에 새 보호 진단을 요청했습니다...";
                var deadline = DateTimeOffset.UtcNow.AddSeconds(40);
                snapshot = null;
                while (DateTimeOffset.UtcNow < deadline)
                {
                    await Task.Delay(500);
                    snapshot = await ProtectionStatusSnapshotStore.LoadAsync();
                    // A null snapshot makes this lifted comparison false, so polling continues
                    // rather than breaking.
                    if (snapshot?.CheckedAt >= request.RequestedAt) break;
                }
                // When the deadline passes with a null snapshot, this comparison is also false,
                // and the null is reported by the check below instead of as a timeout. Only a
                // stale snapshot raises TimeoutException here.
                if (snapshot?.CheckedAt < request.RequestedAt)
                    throw new TimeoutException("Agent가 40초 안에 새 보호 진단 결과를 만들지 못했습니다. Agent 로그에서 'Protection status collection' 항목을 확인하세요.");
            }
            else
            {
                snapshot = await ProtectionStatusSnapshotStore.LoadAsync();
            }
            if (snapshot is null) throw new InvalidOperationException("Service 보호 상태 스냅샷이 없습니다.");
            _lastDiagnosticAt = DateTimeOffset.UtcNow;
            var freshNow = DateTimeOffset.UtcNow;
            var freshnessStatus = ProtectionStatusEvaluator.FreshnessStatus(snapshot, freshNow);
            // The worse of the snapshot's status and its freshness wins. For example, a snapshot
            // status of "warning" with freshness "critical" gives "critical".
            var overallStatus = snapshot.OverallStatus == "critical" || freshnessStatus == "critical" ? "critical"
                : snapshot.OverallStatus == "warning" || freshnessStatus == "warning" ? "warning" : "normal";
            _diagnosticStatus.Text = ProtectionStatusPresentation.OverallTitle(overallStatus, freshnessStatus);
            _diagnosticStatus.ForeColor = overallStatus switch { "normal" => StatusNormal, "warning" => StatusWarning, _ => StatusCritical };
            // Missing components are dropped, so every count below covers only the components
            // actually present, up to seven.
            var components = new[] { snapshot.AuditPolicy, snapshot.IpBlocking, snapshot.Ransomware, snapshot.Firewall, snapshot.AlertOutbox, snapshot.Defender, snapshot.Rdp }.Where(component => component is not null).Cast<ProtectionComponentSnapshot>().ToArray();
            var normal = components.Count(x => x.Status == "normal");
            var warning = components.Count(x => x.Status == "warning") + (freshnessStatus == "warning" ? 1 : 0);
            // Critical counts every component that is neither "normal" nor "warning", so an
            // unrecognised status counts as critical, plus one for critical freshness. Example:
            // seven components with five normal, one warning and one "error", plus warning
            // freshness, give critical 1, warning 2, normal 5.
            var critical = components.Length - normal - components.Count(x => x.Status == "warning") + (freshnessStatus == "critical" ? 1 : 0);
            _diagnosticComponents = ProtectionStatusPresentation.OrderForDisplay(components).ToArray();
            var lines = _diagnosticComponents.Select(ProtectionStatusPresentation.FormatComponent).ToArray();
            var age = freshNow - snapshot.CheckedAt;
            // Whole minutes are floored and clamped at zero, so a CheckedAt slightly in the future
            // still shows 0 minutes.
            var minutes = Math.Max(0, (int)Math.Floor(age.TotalMinutes));
            var freshnessLine = freshnessStatus switch
            {
                "warning" => $"\n[확인 필요] 진단 갱신: 마지막 진단 후 {minutes}분이 지났습니다. 다음 수집을 기다리고 있습니다.",
                "critical" => $"\n[조치 필요] 진단 갱신: 마지막 진단 후 {minutes}분이 지났습니다. Service 실행 상태와 Agent 로그를 확인하세요.",
                _ => string.Empty
            };
            // The freshness line is built with a leading newline; SetDiagnosticSummary trims it
            // and adds its own separator.
            SetDiagnosticSummary(critical, warning, normal, $"마지막 진단 완료: {snapshot.CheckedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}", freshnessLine, lines);
        }
        catch (Exception error)
        {
            _diagnosticStatus.Text = "● 보호 진단 실행 실패";
            _diagnosticStatus.ForeColor = StatusCritical;
            // With no component lines in the box, a click later resolves to no component and opens
            // the generic protection log view.
            _diagnosticSummary.Text = "진단 정보를 수집하지 못했습니다.\r\n원인: " + error.Message + "\r\n\r\n이 영역을 클릭하면 최근 Agent 로그를 확인할 수 있습니다.";
            TrayDiagnostics.Write("보호 진단 실행 실패", error);
        }
        finally { _diagnosticRunning = false; }
    }
    private void SetDiagnosticSummary(int critical, int warning, int normal, string completedLine, string freshnessLine, IReadOnlyList<string> componentLines)
    {
        // The text is built segment by segment, and each segment gets its own colour. The header
        // line shows the three counts, each muted when zero.
        _diagnosticSummary.Clear();
        AppendDiagnosticText($"조치 필요 {critical}", critical > 0 ? StatusCritical : TextMuted);
        AppendDiagnosticText(" · ", TextMuted);
        AppendDiagnosticText($"확인 필요 {warning}", warning > 0 ? StatusWarning : TextMuted);
        AppendDiagnosticText(" · ", TextMuted);
        AppendDiagnosticText($"정상 {normal}", normal > 0 ? StatusNormal : TextMuted);
        AppendDiagnosticText("\n" + completedLine, TextMuted);
        if (!string.IsNullOrEmpty(freshnessLine)) { AppendDiagnosticText("\n", TextMuted); AppendDiagnosticStatusLine(freshnessLine.TrimStart('\n')); }
        AppendDiagnosticText("\n\n", TextMuted);
        for (var index = 0; index < componentLines.Count; index++)
        {
            if (index > 0) AppendDiagnosticText("\n", TextMuted);
            AppendDiagnosticStatusLine(componentLines[index]);
        }
        // Moves the caret back to the start after appending, leaving no selection.
        _diagnosticSummary.SelectionStart = 0;
        _diagnosticSummary.SelectionLength = 0;
    }
    /// <summary>
    /// Lines for which the presentation helper reports no status are muted. Any status other than
    /// critical or warning is drawn in the normal colour.
    /// </summary>
    private void AppendDiagnosticStatusLine(string line)
    {
        var status = ProtectionStatusPresentation.StatusForFormattedLine(line);
        if (status is null)
        {
            AppendDiagnosticText(line, TextMuted);
            return;
        }
        var color = status switch
        {
            "critical" => StatusCritical,
            "warning" => StatusWarning,
            _ => StatusNormal
        };
        AppendDiagnosticText(line, color);
    }
    private void AppendDiagnosticText(string text, Color color)
    {
        // Placing an empty selection at the end and setting its colour before AppendText makes the
        // colour apply only to the appended text.
        _diagnosticSummary.SelectionStart = _diagnosticSummary.TextLength;
        _diagnosticSummary.SelectionLength = 0;
        _diagnosticSummary.SelectionColor = color;
        _diagnosticSummary.AppendText(text);
    }
    private void ShowDiagnosticDetailsAt(Point location)
    {
        // The clicked character's line is clamped into the Lines array. The code then walks upward
        // to the nearest line starting with "• [", so a click below a bullet resolves to that
        // bullet. With no bullet above, the component is null.
        var index = _diagnosticSummary.GetCharIndexFromPosition(location);
        var lineIndex = _diagnosticSummary.GetLineFromCharIndex(index);
        var lines = _diagnosticSummary.Lines;
        if (lines.Length == 0) return;
        lineIndex = Math.Clamp(lineIndex, 0, lines.Length - 1);
        while (lineIndex >= 0 && !lines[lineIndex].TrimStart().StartsWith("• [", StringComparison.Ordinal)) lineIndex--;
        // The first component whose title followed by ":" appears in the chosen line is used. If
        // none matches, the generic log view is shown.
        var component = lineIndex >= 0
            ? _diagnosticComponents.FirstOrDefault(value => lines[lineIndex].Contains(ProtectionStatusPresentation.ComponentTitle(value.Key) + ":", StringComparison.Ordinal))
            : null;
        ShowDiagnosticDetails(component);
    }
    private void ShowDiagnosticDetails(ProtectionComponentSnapshot? component)
    {
        var title = component is null ? "보호 진단 로그" : ProtectionStatusPresentation.ComponentTitle(component.Key) + " 상세";
        // The dialog is disposed when ShowDialog returns, because of the using declaration; it is
        // modal and owned by this form.
        using var form = new Form
        {
            Text = "TorvaRix Server Guard - " + title,
            Width = 900,
            Height = 650,
            MinimumSize = new Size(720, 480),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Navy,
            ForeColor = TextPrimary,
            Font = new Font("Malgun Gothic", 9.5f),
            Icon = Icon
        };
        // Log files are read synchronously before the dialog opens, so large logs delay its
        // appearance.
        var logLines = ReadDiagnosticLogLines(component);
        var details = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BackColor = Color.FromArgb(7, 18, 31),
            ForeColor = Color.FromArgb(204, 224, 242),
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9.5f),
            Text = (component is null ? "선택된 진단 항목이 없습니다. 최근 보호 진단 관련 로그를 표시합니다." :
                $"상태: {component.Status}\r\n점검 시각: {component.CheckedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\r\n" +
                $"요약: {component.Summary}\r\n상세 증거: {component.LastError ?? "없음"}\r\n" +
                $"권장 확인: {DiagnosticRecommendation(component.Key)}") + "\r\n\r\n--- 최근 관련 Agent 로그 ---\r\n" +
                (logLines.Count == 0 ? "관련 원시 로그가 없습니다." : string.Join("\r\n", logLines))
        };
        form.Controls.Add(details);
        form.ShowDialog(this);
    }
    /// <summary>
    /// Keys without specific advice, such as ip-blocking, alert-outbox and rdp, get the generic
    /// instruction.
    /// </summary>
    private static string DiagnosticRecommendation(string key) => key switch
    {
        "defender" => "Windows 보안 > 바이러스 및 위협 방지 > 보호 기록에서 같은 위협과 대상 경로를 열어 격리/제거 완료 여부를 확인한 뒤 보호 진단을 다시 실행하세요.",
        "ransomware" => "대량 변경 시각에 실행 중이던 패치 프로그램과 대상 경로를 확인하세요. '패치 실행 연관 확인'은 시간·서명 연관이며 파일 I/O의 직접 증명은 아닙니다.",
        "firewall" => "방화벽 서비스와 도메인/개인/공용 프로필 및 Server Guard 관리 규칙을 확인하세요.",
        "audit-policy" => "감사 정책 적용 결과와 auditpol 실행 오류를 확인하세요.",
        _ => "아래 원시 로그의 시각과 오류를 확인한 뒤 보호 진단을 다시 실행하세요."
    };

    internal static IReadOnlyList<string> ReadDiagnosticLogLines(ProtectionComponentSnapshot? component)
    {
        // A null component or an unknown key searches for "Protection status collection", the same
        // phrase the forced-diagnosis timeout message tells the user to look for.
        var keywords = component?.Key switch
        {
            "defender" => new[] { "Defender", "1116", "threat" },
            "ransomware" => new[] { "Ransomware", "High-volume file change", "quarantine", "SU-Patch" },
            "firewall" => new[] { "Firewall", "방화벽" },
            "audit-policy" => new[] { "AuditPolicy", "auditpol", "감사정책" },
            "ip-blocking" => new[] { "IP block", "5157", "차단" },
            "alert-outbox" => new[] { "Outbox", "alert" },
            "rdp" => new[] { "RDP", "remote desktop" },
            _ => new[] { "Protection status collection" }
        };
        var directory = ProductLogPaths.LogDirectory;
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        // The newest five agent logs, by write time, contribute their last 2500 lines each, and
        // matching is case-insensitive. The files are joined oldest first, so the final 120
        // matches of that sequence are the most recent ones.
        return Directory.GetFiles(directory, "agent-*.log").OrderByDescending(File.GetLastWriteTimeUtc).Take(5).Reverse()
            .SelectMany(path => TailLines(path, 2500))
            .Where(line => keywords.Any(keyword => line.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            .TakeLast(120)
            .ToArray();
    }
    private async Task RefreshAuditAsync()
    {
        var state = await WindowsAuditPolicyStateStore.LoadAsync();
        var events = await SecurityAuditEventStore.LoadAsync();
        if (state is null)
        {
            _auditPolicyInfo.Text = "Agent가 감사정책을 아직 점검하지 않았습니다.";
            _auditPolicyInfo.ForeColor = StatusWarning;
        }
        else
        {
            // Each count has a fallback. Required uses RequiredCount when positive; otherwise it
            // uses the subcategory count, or 1 if the list is null, which keeps the denominator
            // from being zero in that case. Enabled falls back to 1 or 0 from
            // FailureAuditingEnabled. Example: RequiredCount 0, nine subcategories, EnabledCount 0
            // and failure auditing on give "1 / 9".
            var required = state.RequiredCount > 0 ? state.RequiredCount : state.Subcategories?.Count ?? 1;
            var enabled = state.EnabledCount > 0 ? state.EnabledCount : state.FailureAuditingEnabled ? 1 : 0;
            var missing = state.Subcategories?.Where(item => !item.Compliant).Select(item => item.Name).ToArray() ?? Array.Empty<string>();
            _auditPolicyInfo.Text =
                $"상태: {AuditStatusText(state.Status)}\n" +
                $"적용 모드: {state.EffectiveMode ?? "확인 대기"} · 정책 {state.PolicyVersion ?? "미검증"}\n" +
                $"정책 충족: {enabled} / {required}\n" +
                $"마지막 점검: {state.CheckedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
                $"최근 자동 복구: {state.RemediatedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "없음"}\n" +
                $"미충족: {(missing.Length == 0 ? "없음" : string.Join(", ", missing))}\n" +
                state.Detail;
            // Only "enabled" and "remediated" are shown as normal; any other status, including an
            // unknown one, is shown as critical.
            _auditPolicyInfo.ForeColor = state.Status is "enabled" or "remediated"
                ? StatusNormal
                : StatusCritical;
        }
        // Events are shown newest first, capped at 80, with a blank line between entries.
        _auditEvents.Text = events.Count == 0
            ? "최근 보안 감사 이벤트가 없습니다."
            : string.Join(Environment.NewLine + Environment.NewLine, events.OrderByDescending(item => item.OccurredAt).Take(80).Select(item =>
                $"[{item.OccurredAt.ToLocalTime():MM-dd HH:mm:ss}] [{item.Severity.ToUpperInvariant()}] {item.Title} (이벤트 {item.EventId})\r\n{item.Message}"));
    }
}
