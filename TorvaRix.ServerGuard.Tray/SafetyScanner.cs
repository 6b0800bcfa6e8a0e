/*
 * Builds the tray's protection diagnostic for the local server. RunReportAsync first loads, at the
 * same time, the agent runtime state, the signed policy, the audit-policy result, the
 * interactive-account result and the firewall rule inventory. It then reads the RDP port, the
 * active TCP listeners and the firewall profile switches from the machine and gathers all of it
 * into one snapshot. Evaluate turns the snapshot into leveled findings, the counts of those levels
 * set the overall status, and Format renders the report as text. The public helpers interpret the
 * text fields of firewall rules.
 */
using System.Text.Json;
using System.Reflection;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using Microsoft.Win32;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal enum PortableServiceState
{
    Running,
    Stopped,
    Missing
}

/// <summary>
/// Overall outcome of a report, derived only from the counts of critical and warning findings by
/// DetermineStatus.
/// </summary>
public enum ProtectionDiagnosticStatus
{
    Normal,
    Attention,
    Critical
}

internal static class SafetyScanner
{
    /// <summary>
    /// Runs the full scan and returns the text form produced by Format.
    /// </summary>
    public static async Task<string> RunAsync(CancellationToken cancellationToken = default)
    {
        return Format(await RunReportAsync(cancellationToken));
    }

    public static async Task<ProtectionDiagnosticReport> RunReportAsync(CancellationToken cancellationToken = default)
    {
        // This one timestamp is shared by every freshness check in Evaluate (the 3-minute and
        // 10-minute windows) and is also printed in the report header.
        var checkedAt = DateTimeOffset.Now;
        // All five loads start before any is awaited, so they run at the same time. The awaits
        // inside the snapshot constructor below only collect results that are already finished.
        var runtimeTask = LoadRuntimeAsync(cancellationToken);
        var policyTask = LoadPolicyAsync(cancellationToken);
        var auditTask = WindowsAuditPolicyStateStore.LoadAsync(cancellationToken);
        var accountsTask = InteractiveAccountStateStore.LoadAsync(cancellationToken);
        var firewallTask = FirewallRuleInventory.LoadAsync(cancellationToken);
        await Task.WhenAll(runtimeTask, policyTask, auditTask, accountsTask, firewallTask);

        var rdpPort = ReadRdpPort();
        // The RDP port counts as listening if any active TCP listener uses it, on any local
        // address.
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        var snapshot = new SafetyScanSnapshot(
            await runtimeTask,
            await policyTask,
            await auditTask,
            await accountsTask,
            await firewallTask,
            rdpPort,
            listeners.Any(endpoint => endpoint.Port == rdpPort),
            ReadFirewallProfiles(),
            checkedAt);
        var items = Evaluate(snapshot);
        // Evaluate emits only these three level strings, so the three counts always add up to the
        // number of items.
        var criticalCount = items.Count(item => item.Level == "위험");
        var warningCount = items.Count(item => item.Level == "주의");
        var normalCount = items.Count(item => item.Level == "정상");
        return new ProtectionDiagnosticReport(
            DetermineStatus(criticalCount, warningCount),
            criticalCount,
            warningCount,
            normalCount,
            checkedAt,
            items);
    }

    /// <summary>
    /// Any critical finding outranks warnings. For example, 0 critical and 2 warnings gives
    /// Attention, and 1 critical and 5 warnings gives Critical.
    /// </summary>
    internal static ProtectionDiagnosticStatus DetermineStatus(int criticalCount, int warningCount)
    {
        if (criticalCount > 0) return ProtectionDiagnosticStatus.Critical;
        if (warningCount > 0) return ProtectionDiagnosticStatus.Attention;
        return ProtectionDiagnosticStatus.Normal;
    }

    /// <summary>
    /// Lines are a timestamped title, the count summary, the report summary and a blank line,
    /// followed by one "level: message" line per item in Evaluate's order.
    /// </summary>
    internal static string Format(ProtectionDiagnosticReport report)
    {
        var lines = new List<string>
        {
            $"[{report.CheckedAt:yyyy-MM-dd HH:mm:ss}] 보호 진단",
            $"요약: 위험 {report.CriticalCount} · 주의 {report.WarningCount} · 정상 {report.NormalCount}",
            report.Summary,
            ""
        };
        lines.AddRange(report.Items.Select(item => $"{item.Level}: {item.Message}"));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Does no I/O: the whole result depends on the snapshot, so fixed snapshots can be tested. It
    /// always adds exactly six items, one each for connection, policy, firewall profiles, RDP
    /// exposure, audit policy and accounts, in that order.
    /// </summary>
    internal static IReadOnlyList<SafetyScanItem> Evaluate(SafetyScanSnapshot snapshot)
    {
        var items = new List<SafetyScanItem>();
        // The runtime must report exactly "online" and have a last connection no older than 3
        // minutes. With a check at 10:05:00, a connection at 10:02:00 passes and one at 10:01:59
        // fails. A null runtime fails too.
        var heartbeatRecent = snapshot.Runtime?.ConnectionStatus == "online" &&
            snapshot.Runtime.LastConnectedAt is { } lastConnectedAt &&
            lastConnectedAt >= snapshot.CheckedAt.AddMinutes(-3);
        items.Add(heartbeatRecent
            ? new SafetyScanItem("정상", $"Agent가 중앙 서버와 연결되어 있습니다. 마지막 연결: {snapshot.Runtime!.LastConnectedAt:yyyy-MM-dd HH:mm:ss}")
            : new SafetyScanItem("위험", "Agent 중앙 연결이 없거나 3분 이상 오래되었습니다."));

        // A missing policy is checked before expiry. A policy with no ExpiresAt is treated as
        // unexpired, and an expiry equal to CheckedAt already counts as expired.
        if (snapshot.Policy is null)
        {
            items.Add(new SafetyScanItem("위험", "서명 검증된 중앙 정책을 읽을 수 없습니다."));
        }
        else if (snapshot.Policy.Envelope.Policy.ExpiresAt is { } expiresAt && expiresAt <= snapshot.CheckedAt)
        {
            items.Add(new SafetyScanItem("위험", $"중앙 정책이 만료되었습니다. 만료: {expiresAt:yyyy-MM-dd HH:mm:ss}"));
        }
        else
        {
            items.Add(new SafetyScanItem("정상", $"서명 검증된 정책 {snapshot.Policy.Envelope.Policy.Version} / {snapshot.Policy.EffectiveMode} 모드가 적용되어 있습니다."));
        }

        // In the profile map, false means the firewall is off and null means the state could not
        // be read.
        var disabledProfiles = snapshot.FirewallProfiles
            .Where(pair => pair.Value == false)
            .Select(pair => pair.Key)
            .ToArray();
        var unknownProfiles = snapshot.FirewallProfiles
            .Where(pair => !pair.Value.HasValue)
            .Select(pair => pair.Key)
            .ToArray();
        // Disabled profiles take priority. If Domain is off and Public is unknown, only Domain is
        // reported, as critical.
        if (disabledProfiles.Length > 0)
        {
            items.Add(new SafetyScanItem("위험", "Windows 방화벽이 꺼진 프로필: " + string.Join(", ", disabledProfiles)));
        }
        else if (unknownProfiles.Length > 0)
        {
            items.Add(new SafetyScanItem("주의", "Windows 방화벽 상태를 읽지 못한 프로필: " + string.Join(", ", unknownProfiles)));
        }
        else
        {
            items.Add(new SafetyScanItem("정상", "Windows 방화벽 Domain·Private·Public 프로필이 모두 켜져 있습니다."));
        }

        // When the port is not listening, the firewall rules are not examined at all.
        if (!snapshot.RdpListening)
        {
            items.Add(new SafetyScanItem("정상", $"현재 설정된 RDP 포트 {snapshot.RdpPort}가 수신 중이 아닙니다."));
        }
        else
        {
            // A rule is broad only when every filter holds. For port 3389, an enabled inbound
            // allow rule with protocol "TCP", local port "3000-4000", an empty service, program
            // "Any" and remote "Any" matches.
            var broad = snapshot.FirewallRules
                .Where(rule => rule.IsEnabled &&
                    rule.IsAllow &&
                    rule.Direction.Equals("Inbound", StringComparison.OrdinalIgnoreCase) &&
                    ProtocolIncludesTcp(rule.Protocol) &&
                    PortIncludes(rule.LocalPort, snapshot.RdpPort) &&
                    AppliesToRdpService(rule) &&
                    IsBroadRemoteAddress(rule.RemoteAddress))
                .ToArray();
            // The count covers every matching rule, but the message names only the first three.
            items.Add(broad.Length > 0
                ? new SafetyScanItem("주의", $"RDP 포트 {snapshot.RdpPort}가 수신 중이며 전체 원격지 허용 규칙 {broad.Length}개가 있습니다: " + string.Join(", ", broad.Take(3).Select(rule => rule.Name)))
                : new SafetyScanItem("정상", $"RDP 포트 {snapshot.RdpPort}가 수신 중이지만 전체 원격지 허용 규칙은 발견되지 않았습니다."));
        }

        // Staleness is tested before compliance, so a result older than 10 minutes yields a
        // warning even if it was non-compliant. Compliance needs status enabled or remediated, a
        // RequiredCount above zero and EnabledCount at least RequiredCount. A RequiredCount of 0
        // is therefore critical.
        var audit = snapshot.AuditPolicy;
        if (audit is null)
        {
            items.Add(new SafetyScanItem("위험", "Agent 감사정책 검사 결과를 읽을 수 없습니다."));
        }
        else if (snapshot.CheckedAt - audit.CheckedAt > TimeSpan.FromMinutes(10))
        {
            items.Add(new SafetyScanItem("주의", $"감사정책 검사 결과가 10분 이상 오래되었습니다. 마지막 검사: {audit.CheckedAt:yyyy-MM-dd HH:mm:ss}"));
        }
        else if (audit.Status is "enabled" or "remediated" && audit.RequiredCount > 0 && audit.EnabledCount >= audit.RequiredCount)
        {
            items.Add(new SafetyScanItem("정상", $"필수 감사정책 {audit.EnabledCount}/{audit.RequiredCount}개가 적용되어 있습니다. 상태: {audit.Status}"));
        }
        else
        {
            items.Add(new SafetyScanItem("위험", $"감사정책이 미준수 상태입니다. {audit.EnabledCount}/{audit.RequiredCount}, 상태: {audit.Status}. {audit.Detail}"));
        }

        // An unreadable account result is only a warning, while an unreadable audit result is
        // critical.
        var interactiveAccounts = snapshot.InteractiveAccounts;
        if (interactiveAccounts is null)
        {
            items.Add(new SafetyScanItem("주의", "Agent 로그인 계정 검사 결과를 읽을 수 없습니다."));
        }
        else if (interactiveAccounts.UnauthorizedSessions.Count > 0)
        {
            // Account names are de-duplicated case-insensitively, so several sessions of one
            // account appear once.
            var names = interactiveAccounts.UnauthorizedSessions
                .Select(item => item.AccountName)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            items.Add(new SafetyScanItem("위험", "허용되지 않은 로그인 계정: " + string.Join(", ", names)));
        }
        else
        {
            var activeNames = interactiveAccounts.ActiveSessions
                .Select(item => item.AccountName)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            items.Add(new SafetyScanItem("정상", "현재 로그인 계정이 허용 계정 정책과 일치합니다: " +
                (interactiveAccounts.ActiveSessions.Count == 0 ? "대화형 로그인 없음" : string.Join(", ", activeNames))));
        }

        return items;
    }

    /// <summary>
    /// Accepts a comma-separated list of Any, *, single ports and inclusive ranges. With "80,
    /// 3380-3390" and port 3389, the token 80 fails and the range 3380 to 3390 matches. Empty input
    /// matches nothing, unlike the address and protocol helpers, and a reversed range such as
    /// "4000-3000" never matches.
    /// </summary>
    internal static bool PortIncludes(string value, int port)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        foreach (var token in value.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0))
        {
            if (token.Equals("Any", StringComparison.OrdinalIgnoreCase) || token == "*") return true;
            if (int.TryParse(token, out var singlePort) && singlePort == port) return true;
            // The limit of 2 keeps everything after the first dash in the second bound, so "1-2-3"
            // fails to parse and is skipped.
            var bounds = token.Split('-', 2).Select(part => part.Trim()).ToArray();
            if (bounds.Length == 2 &&
                int.TryParse(bounds[0], out var first) &&
                int.TryParse(bounds[1], out var last) &&
                port >= first && port <= last)
            {
                return true;
            }
        }
        return false;
    }

    internal static bool IsBroadRemoteAddress(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        return value.Split(',').Select(part => part.Trim()).Any(item =>
            item.Equals("Any", StringComparison.OrdinalIgnoreCase) ||
            item is "*" or "0.0.0.0/0" or "::/0");
    }

    /// <summary>
    /// Empty input counts as including TCP. "6" is TCP's IP protocol number.
    /// </summary>
    internal static bool ProtocolIncludesTcp(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        return value.Split(',').Select(part => part.Trim()).Any(item =>
            item.Equals("Any", StringComparison.OrdinalIgnoreCase) ||
            item.Equals("TCP", StringComparison.OrdinalIgnoreCase) ||
            item == "6");
    }

    /// <summary>
    /// A service containing TermService matches whatever the program is. Any other named service
    /// excludes the rule. With an empty, Any or * service, the rule matches only if the program is
    /// also empty, Any or *, so rules tied to one program are excluded.
    /// </summary>
    internal static bool AppliesToRdpService(FirewallRuleInventoryItem rule)
    {
        var service = rule.Service.Trim();
        if (service.Contains("TermService", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(service) &&
            !service.Equals("Any", StringComparison.OrdinalIgnoreCase) &&
            service != "*") return false;

        var program = rule.Program.Trim();
        return program.Length == 0 ||
            program.Equals("Any", StringComparison.OrdinalIgnoreCase) ||
            program == "*";
    }

    /// <summary>
    /// A missing file or any read or parse failure returns null, which Evaluate reports as a
    /// critical connection finding.
    /// </summary>
    private static async Task<AgentRuntimeState?> LoadRuntimeAsync(CancellationToken cancellationToken)
    {
        var path = AgentRuntimeStateStore.DefaultPath;
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<AgentRuntimeState>(
                await File.ReadAllTextAsync(path, cancellationToken),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any exception from the store becomes null, which Evaluate reports as an unreadable signed
    /// policy.
    /// </summary>
    private static async Task<ValidatedPolicyState?> LoadPolicyAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await ValidatedPolicyStore.LoadAsync(null, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    private static int ReadRdpPort()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
        // A missing key or value falls back to 3389.
        return Convert.ToInt32(key?.GetValue("PortNumber") ?? 3389);
    }

    /// <summary>
    /// The keys are the profile names used in the messages. The registry's StandardProfile is
    /// reported as Private.
    /// </summary>
    private static IReadOnlyDictionary<string, bool?> ReadFirewallProfiles()
        => new Dictionary<string, bool?>
        {
            ["Domain"] = ReadFirewallProfile(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile"),
            ["Private"] = ReadFirewallProfile(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile"),
            ["Public"] = ReadFirewallProfile(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile")
        };

    private static bool? ReadFirewallProfile(string path)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            // Only an integer value is read, and any non-zero value means enabled. A missing key,
            // a missing value, another value type or an exception all give null, meaning unknown.
            return key?.GetValue("EnableFirewall") is int value ? value != 0 : null;
        }
        catch
        {
            return null;
        }
    }
}
