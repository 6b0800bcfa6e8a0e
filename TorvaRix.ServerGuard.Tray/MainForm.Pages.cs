using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal sealed partial class MainForm : Form
{
    async Task ShowAuditPolicyDetailsAsync()
    {
        var status = await WindowsAuditPolicyStateStore.LoadAsync();
        // GUID keys are compared ignoring case and must be unique, because ToDictionary throws on
        // a duplicate. A null status gives an empty map, so every row shows as unchecked.
        var byGuid = (status?.Subcategories ?? Array.Empty<AuditSubcategoryState>())
            .ToDictionary(item => item.Guid, StringComparer.OrdinalIgnoreCase);
        using var form = new Form
        {
            Text = "TorvaRix Server Guard - 적용 감사 정책",
            Width = 1020,
            Height = 690,
            MinimumSize = new Size(820, 540),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Navy,
            ForeColor = TextPrimary,
            Font = new Font("Malgun Gothic", 9.5f),
            Icon = this.Icon
        };
        var header = new Label
        {
            Dock = DockStyle.Top,
            Height = 68,
            Text = status is null
                ? "적용 감사 정책 19개 · 현재 상태는 아직 점검되지 않았습니다."
                : $"적용 감사 정책 {AuditPolicyCatalog.Items.Count}개 · 현재 정상 {status.EnabledCount}/{status.RequiredCount} · {status.EffectiveMode ?? "모드 확인 대기"}",
            ForeColor = TextPrimary,
            Font = new Font("Malgun Gothic", 12f, FontStyle.Bold),
            Padding = new Padding(18, 14, 18, 4)
        };
        var caption = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Text = "파일 시스템과 레지스트리 감사는 대상에 SACL이 설정된 경우 실제 접근 이벤트가 기록됩니다. 정책 미충족 항목은 Enforce 모드에서 자동 복구합니다.",
            ForeColor = TextMuted,
            Padding = new Padding(18, 8, 18, 8)
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = Color.FromArgb(7, 18, 31),
            BorderStyle = BorderStyle.None,
            GridColor = Line,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            ColumnHeadersHeight = 38,
            EnableHeadersVisualStyles = false
        };
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Navy2, ForeColor = TextPrimary, Font = new Font("Malgun Gothic", 9, FontStyle.Bold),
            SelectionBackColor = Navy2, Padding = new Padding(5)
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(10, 27, 46), ForeColor = TextPrimary, Font = form.Font,
            SelectionBackColor = Color.FromArgb(31, 78, 121), SelectionForeColor = Color.White,
            // Mono's grid takes no font from the grid when the style has none (set above), and draws
            // no text in padded cells, so the padding is kept for Windows.
            Padding = OperatingSystem.IsWindows() ? new Padding(5) : Padding.Empty, WrapMode = DataGridViewTriState.True
        };
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(13, 33, 55);
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "상태", Width = 80 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "감사 정책", Width = 190 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mode", HeaderText = "기록 범위", Width = 100 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Description", HeaderText = "감시 내용", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

        foreach (var policy in AuditPolicyCatalog.Items)
        {
            byGuid.TryGetValue(policy.Guid, out var state);
            var text = state is null ? "미점검" : state.Compliant ? "정상" : "미충족";
            var index = grid.Rows.Add(text, policy.Name, AuditPolicyCatalog.RecordingMode(policy), policy.Description);
            // The colour is keyed on the status text, so renaming a label changes its colour to
            // amber.
            grid.Rows[index].Cells[0].Style.ForeColor = text switch
            {
                "정상" => StatusNormal,
                "미충족" => StatusCritical,
                _ => StatusWarning
            };
        }
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 0, 18, 4), BackColor = Navy };
        gridPanel.Controls.Add(grid);
        // The Fill panel is added before the Top and Bottom labels so the labels keep their edges
        // and the grid takes the remaining space.
        form.Controls.Add(gridPanel);
        form.Controls.Add(caption);
        form.Controls.Add(header);
        form.ShowDialog(this);
    }

    static string AuditStatusText(string status)
    {
        return status switch
        {
            "enabled" => "정상",
            "remediated" => "자동 복구 완료",
            "partial" => "일부 정책 미충족",
            "rollback" => "적용 실패 · 롤백 완료",
            "error" => "점검 오류",
            _ => status
        };
    }

    internal static string FormatBlockLine(TemporaryIpBlock block)
    {
        // A permanent block shows at least strike 3 and a temporary one at least strike 1. For
        // example, a permanent block with StrikeCount 0 reads "3차".
        var remaining = block.IsPermanent
            ? $"{Math.Max(3, block.StrikeCount)}차 영구 차단"
            : $"{Math.Max(1, block.StrikeCount)}차 · {block.ExpiresAt.ToLocalTime():yyyy-MM-dd HH:mm} 자동 해제";
        // An unknown reason maps to null, and the cause segment is then left out of the line.
        var reason = block.BlockReason switch
        {
            "credential-validation-failure" => "자격 증명 검증 실패",
            "password-spray" => "다중 계정 암호 대입",
            "rdp-logon-failure" => "RDP 로그온 실패",
            "network-logon-failure" => "네트워크 로그온 실패",
            "repeated-logon-failure" => "반복 로그온 실패",
            _ => null
        };
        // At most the first 3 accounts are listed.
        var accounts = block.Accounts is { Count: > 0 } ? " · 계정 " + string.Join(", ", block.Accounts.Take(3)) : string.Empty;
        var evidence = block.EvidenceRecordId.HasValue ? $" · 이벤트 {block.EvidenceRecordId}" : string.Empty;
        return $"  • {block.IpAddress} — {remaining}" + (reason is null ? string.Empty : $" · 원인 {reason}") + accounts + evidence;
    }

    async Task ReleaseAllQuarantinesAsync()
    {
        var entries = (await QuarantinedProcessStore.LoadAsync()).ToList();
        var active = entries.Where(x => x.Active).ToList();
        if (active.Count == 0)
        {
            MessageBox.Show("현재 활성 상태인 프로세스 네트워크 격리가 없습니다.", "TorvaRix Server Guard", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The preview lists at most 8 entries. With 11 active it shows 8 lines plus "그 외 3건".
        var preview = string.Join(Environment.NewLine, active.Take(8).Select(x => "• " + x.ProcessPath + "\n  규칙: " + x.FirewallRuleName));
        if (active.Count > 8) preview += $"\n• 그 외 {active.Count - 8}건";
        var confirm = MessageBox.Show($"프로세스 네트워크 격리 {active.Count}건을 해제합니다.\n\n{preview}\n\n" +
            "해제하면 해당 프로세스 경로의 네트워크 통신 차단 규칙이 제거됩니다. 계속하시겠습니까?",
            "프로세스 격리 해제 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes) return;
        var isAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);
        // A non-administrator only gets this notice; each helper launch below raises its own
        // elevation prompt, so there is one prompt per rule.
        if (!isAdministrator)
        {
            MessageBox.Show("격리 해제에는 관리자 권한이 필요합니다. 이어지는 Windows 권한 요청을 승인해 주세요.",
                "관리자 권한 필요", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        var succeeded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var failures = new List<string>();
        foreach (var entry in active)
        {
            var removal = await RemoveAndVerifyFirewallRuleAsync(entry.FirewallRuleName);
            if (removal.Success) succeeded.Add(entry.Id);
            else failures.Add(entry.ProcessPath + ": " + removal.Detail);
            // One audit record is written per entry, whether or not removal succeeded, so failed
            // attempts are also recorded.
            await AppendSecurityAuditEventAsync(new(
                "Tray", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0,
                removal.Success ? "info" : "critical",
                removal.Success ? "프로세스 격리 해제 검증 완료" : "프로세스 격리 해제 실패",
                $"프로세스: {entry.ProcessPath}\r\n방화벽 규칙: {entry.FirewallRuleName}\r\n결과: {removal.Detail}",
                DateTimeOffset.UtcNow));
        }
        // Only entries whose removal succeeded are marked inactive; failed ones stay active so a
        // later run tries them again. Inactive entries are written back unchanged.
        await QuarantinedProcessStore.SaveAsync(entries.Select(x => succeeded.Contains(x.Id) ? x with { Active = false } : x));
        await RefreshDefenseAsync();
        MessageBox.Show(failures.Count == 0
                ? $"격리 {succeeded.Count}건을 해제하고 방화벽 규칙 제거를 검증했습니다."
                : $"격리 해제 성공 {succeeded.Count}건, 실패 {failures.Count}건입니다.\n\n{string.Join(Environment.NewLine, failures.Take(8))}",
            failures.Count == 0 ? "격리 해제 완료" : "격리 해제 일부 실패", MessageBoxButtons.OK,
            failures.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    static async Task<FirewallRemovalResult> RemoveAndVerifyFirewallRuleAsync(string ruleName)
    {
        try
        {
            // The trailing separator is trimmed first because GetParent on a path ending in '\'
            // returns that same folder instead of the one above it.
            var parent = Directory.GetParent(AppContext.BaseDirectory.TrimEnd('\\', '/'))?.FullName ?? string.Empty;
            string[] candidates =
            {
                Path.Combine(AppContext.BaseDirectory, "TorvaRix.ServerGuard.Setup.exe"),
                Path.Combine(parent, "TorvaRix.ServerGuard.Portable.Setup.exe"),
                Path.Combine(parent, "TorvaRix.ServerGuard.Setup.exe")
            };
            // Candidates are tried in order, so a helper next to the tray app wins over one in the
            // parent folder.
            var helper = candidates.FirstOrDefault(File.Exists);
            if (helper is null) return new(false, "관리자 방화벽 도우미를 찾지 못했습니다.");
            using var process = new Process();
            // Verb "runas" only elevates with UseShellExecute set to true, which also means no
            // output can be redirected; the exit code is the only result read back.
            process.StartInfo = new ProcessStartInfo(helper)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            };
            process.StartInfo.ArgumentList.Add("--remove-firewall-rule");
            process.StartInfo.ArgumentList.Add(ruleName);
            process.StartInfo.ArgumentList.Add("--quiet");
            process.Start();
            await process.WaitForExitAsync();
            // Exit code 0 is taken to mean the helper has confirmed the rule no longer exists.
            return process.ExitCode == 0 ? new(true, "규칙 없음 확인") : new(false, $"방화벽 명령 종료 코드 {process.ExitCode}");
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return new(false, "관리자 권한 요청이 취소되었습니다.");
        }
        catch (Exception e) { return new(false, e.Message); }
    }

    static async Task AppendSecurityAuditEventAsync(SecurityAuditEventRecord record)
    {
        var records = (await SecurityAuditEventStore.LoadAsync()).ToList();
        // Index 0 keeps the store newest-first. Each append reloads and rewrites the whole store.
        records.Insert(0, record);
        await SecurityAuditEventStore.SaveAsync(records);
    }

    internal static async Task<AgentRuntimeState?> LoadRuntimeStateAsync()
    {
        var path = AgentRuntimeStateStore.DefaultPath;
        if (!File.Exists(path)) return null;
        try
        {
            // A read or parse error returns null, the same as a missing file.
            return JsonSerializer.Deserialize<AgentRuntimeState>(await File.ReadAllTextAsync(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only access and I/O errors are logged and turned into null; any other exception propagates.
    /// </summary>
    static async Task<ValidatedPolicyState?> LoadPolicyStateSafelyAsync()
    {
        try
        {
            return await ValidatedPolicyStore.LoadAsync();
        }
        catch (UnauthorizedAccessException error)
        {
            TrayDiagnostics.Write("정책 상태 파일 읽기 권한 확인 필요", error);
            return null;
        }
        catch (IOException error)
        {
            TrayDiagnostics.Write("정책 상태 파일 읽기 실패", error);
            return null;
        }
    }

    internal static bool IsRuntimeOnline(AgentRuntimeState? state, DateTimeOffset now)
    {
        // Online requires status "online" and a connection within the last 3 minutes. For example,
        // at 12:10:00 a LastConnectedAt of 12:07:00 counts as online and 12:06:59 does not. A
        // missing LastConnectedAt is never online.
        return state?.ConnectionStatus == "online"
            && state.LastConnectedAt is { } connected
            && connected >= now - TimeSpan.FromMinutes(3);
    }

    internal static ProtectionConnectionDisplay EvaluateProtectionConnectionDisplay(
        bool serviceOnline, AgentRuntimeState? state, DateTimeOffset now)
    {
        var online = IsRuntimeOnline(state, now);
        var registering = state?.ConnectionStatus == "registering";
        var responseDelayed = state?.ConnectionStatus == "online" && !online;
        // Precedence is online, then registering, then delayed, then the mapped status. Unknown
        // status strings are shown as they are.
        var central = online ? "온라인" : registering ? "장치 등록 중" : responseDelayed ? "응답 지연" : state?.ConnectionStatus switch
        {
            "unauthorized" => "인증 확인 필요",
            "offline" => "오프라인",
            null or "" => "상태 없음",
            var value => value
        };
        var localStatus = serviceOnline ? "● 실시간 감시 중" : "● 로컬 보호 서비스 중지";
        var localColor = serviceOnline ? Color.SeaGreen : Color.Firebrick;
        var combined = serviceOnline ? $"●  로컬 보호 실행 중 · 중앙 {central}" : $"●  로컬 보호 중지 · 중앙 {central}";
        // Red means the local service is stopped, green means local and central are both up, and
        // amber means only the local service runs.
        var headerColor = !serviceOnline ? StatusCritical
            : online ? StatusNormal : StatusWarning;
        return new(localStatus, localColor, combined, headerColor, central, serviceOnline, online);
    }

    void RefreshLogs()
    {
        RefreshSecurityEventGrid();
        var level = _logLevel.SelectedItem?.ToString() ?? "전체";
        var search = _logSearch.Text.Trim();
        var directory = ProductLogPaths.LogDirectory;
        if (!Directory.Exists(directory))
        {
            // The raw-log figures are appended to _logSummary, not assigned, after
            // RefreshSecurityEventGrid has run.
            _logSummary.Text += " · 원시 로그 0건";
            _logs.Text = "아직 기록된 이벤트가 없습니다.\r\n\r\nAgent가 감시를 시작하면 연결, 정책 동기화 및 보안 이벤트가 여기에 표시됩니다.";
            return;
        }
        var files = Directory.GetFiles(directory, "*.log")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToArray();
        // Only the 10 most recently written files are read, 160 trailing lines each, so at most
        // 1600 lines are shown. The file count and total size still cover every file. "100 MB" is
        // a fixed label.
        var recentFiles = files.Take(10).ToArray();
        var totalSize = files.Sum(path => new FileInfo(path).Length);
        var entries = recentFiles
            .SelectMany(x => TailLines(x, 160).Select(line => (File: Path.GetFileName(x), Line: line)))
            .ToList();
        var filtered = entries
            .Where(x => MatchesLevel(x.Line, level) && (search.Length == 0 || x.Line.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        _logSummary.Text += $" · 원시 로그 {filtered.Count:N0}건 · 파일 {files.Length}개 · {FormatBytes(totalSize)} / 100 MB";
        _logs.Text = filtered.Count == 0
            ? "조건에 맞는 로그가 없습니다.\r\n검색어나 수준 필터를 변경해 보세요."
            : string.Join(Environment.NewLine, filtered.Select(x => x.Line ?? ""));
        _logs.SelectionStart = 0;
        _logs.ScrollToCaret();
    }

    /// <summary>
    /// Matching is by substring, so a line can satisfy more than one level, for example
    /// "information" matches info. Any other selection passes every line.
    /// </summary>
    static bool MatchesLevel(string line, string level) => level switch
    {
        "오류" => line.Contains("error", StringComparison.OrdinalIgnoreCase)
                  || line.Contains("오류", StringComparison.OrdinalIgnoreCase)
                  || line.Contains("실패", StringComparison.OrdinalIgnoreCase),
        "경고" => line.Contains("warn", StringComparison.OrdinalIgnoreCase)
                  || line.Contains("경고", StringComparison.OrdinalIgnoreCase)
                  || line.Contains("주의", StringComparison.OrdinalIgnoreCase),
        "정보" => line.Contains("info", StringComparison.OrdinalIgnoreCase)
                  || line.Contains("정보", StringComparison.OrdinalIgnoreCase)
                  || line.Contains("성공", StringComparison.OrdinalIgnoreCase),
        _ => true
    };

    static IEnumerable<string> TailLines(string path, int lines)
    {
        // A read failure becomes a single line, and that line still goes through the level and
        // search filters.
        try { return File.ReadLines(path).TakeLast(lines).ToArray(); }
        catch (Exception error) { return [$"[로그 읽기 실패] {error.Message}"]; }
    }

    /// <summary>
    /// Sizes below 1 MiB are shown in KB. For example, 512 bytes shows "0.5 KB" and 1,572,864 bytes
    /// shows "1.5 MB".
    /// </summary>
    static string FormatBytes(long bytes) => bytes < 1024 * 1024
        ? $"{bytes / 1024.0:N1} KB"
        : $"{bytes / 1024.0 / 1024.0:N1} MB";

    static string Tail(string path, int lines)
    {
        try { return string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(lines)); }
        catch (Exception error) { return error.Message; }
    }
}
