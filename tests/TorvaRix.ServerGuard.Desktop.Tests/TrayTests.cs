/*
 * Checks the tray app's rules in isolation. SafetyScanner grades a snapshot of agent, policy,
 * audit, session and firewall state into six levelled items. The status window's helpers cover
 * connection display, allowed-range validation, atomic settings saves, block lines, diagnostic
 * formatting and log tailing. A fixed Now makes every age limit exact to the second. The Snapshot
 * builder starts from a state where each check passes, so each test changes only the field it
 * probes.
 */
using System.Drawing;
using TorvaRix.ServerGuard.Core;
using TorvaRix.ServerGuard.Tray;

namespace TorvaRix.ServerGuard.Desktop.Tests;

public sealed class SafetyScanTests
{
    /// <summary>
    /// Everything is measured from this fixed instant, so the limits can be hit to the second.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// By default the last connection was 3 minutes ago and the policy expires in a day. The audit
    /// was checked 10 minutes ago, only one allowed account is signed in, every firewall profile is
    /// on, and RDP on 3389 is not listening.
    /// </summary>
    private static SafetyScanSnapshot Snapshot(
        DateTimeOffset? lastConnected = null, DateTimeOffset? policyExpires = null, bool? publicProfile = true,
        bool rdpListening = false, IReadOnlyList<FirewallRuleInventoryItem>? rules = null,
        DateTimeOffset? auditCheckedAt = null, IReadOnlyList<InteractiveSessionAccount>? unauthorized = null) => new(
        new AgentRuntimeState("d", "SRV", "1.0.0", "p1", lastConnected ?? Now.AddMinutes(-3), Now, 0, "online", null, false, null),
        new ValidatedPolicyState(new SignedGuardPolicy("k", "ES256",
            new GuardPolicyDocument("p1", EnforcementMode.Enforce, [], [3389], 10, 5, 24, Now.AddDays(-1), policyExpires ?? Now.AddDays(1)), "s"),
            EnforcementMode.Enforce, Now, "valid"),
        new WindowsAuditPolicyState("enabled", true, auditCheckedAt ?? Now.AddMinutes(-10), null, "", null, 19, 19),
        new InteractiveAccountState([new(2, "SRV\\admin")], unauthorized ?? [], Now),
        rules ?? [],
        3389,
        rdpListening,
        new Dictionary<string, bool?> { ["Domain"] = true, ["Private"] = true, ["Public"] = publicProfile },
        Now);

    /// <summary>
    /// Builds an inbound TCP rule with both flags true. The port defaults to 3389, and no program
    /// or service is set.
    /// </summary>
    private static FirewallRuleInventoryItem Rule(string name, string remote, string port = "3389", string service = "", string program = "") =>
        new(name, true, true, "Inbound", "TCP", port, remote, program, service);

    [Fact]
    public void HealthyStateOnTheEdgesOfItsLimitsIsAllNormal()
    {
        var items = SafetyScanner.Evaluate(Snapshot(rdpListening: true, rules: [Rule("RDP office", "10.0.0.0/8")]));

        Assert.Equal(6, items.Count);
        Assert.All(items, item => Assert.Equal("정상", item.Level));
        // The sixth item names the signed-in allowed accounts.
        Assert.Contains("SRV\\admin", items[5].Message);
        Assert.Equal(ProtectionDiagnosticStatus.Normal, SafetyScanner.DetermineStatus(0, 0));
    }

    [Fact]
    public void EachFaultIsReportedAtItsOwnLevel()
    {
        // Each probe goes one second past its limit. The policy expiry is set equal to Now, so
        // expiring at this instant already counts as expired.
        var items = SafetyScanner.Evaluate(Snapshot(
            lastConnected: Now.AddMinutes(-3).AddSeconds(-1),
            policyExpires: Now,
            publicProfile: false,
            rdpListening: true,
            rules: [Rule("RDP any", "Any"), Rule("RDP range", "*", port: "3380-3390", service: "TermService"), Rule("Web", "Any", port: "3390-3380")],
            auditCheckedAt: Now.AddMinutes(-10).AddSeconds(-1),
            unauthorized: [new(3, "guest"), new(4, "GUEST")]));

        // The levels follow the fixed item order. The firewall profile is item 2, the RDP rules
        // item 3 and the accounts item 5.
        Assert.Equal(["위험", "위험", "위험", "주의", "주의", "위험"], items.Select(item => item.Level));
        Assert.Contains("Public", items[2].Message);
        // Two rules match. "RDP any" matches outright. "RDP range" runs 3380-3390, which includes
        // 3389, and names TermService. "Web" has a reversed range, so it matches nothing.
        Assert.Contains("규칙 2개", items[3].Message);
        // guest and GUEST collapse to one entry, so accounts are compared without case and the
        // first spelling is kept.
        Assert.Equal("허용되지 않은 로그인 계정: guest", items[5].Message);
        // Any count in the first argument gives Critical. When that count is zero, any count in
        // the second gives Attention.
        Assert.Equal(ProtectionDiagnosticStatus.Critical, SafetyScanner.DetermineStatus(1, 5));
        Assert.Equal(ProtectionDiagnosticStatus.Attention, SafetyScanner.DetermineStatus(0, 1));
    }

    [Fact]
    public void UnreadableStatesAndProfilesAreReportedRatherThanPassed()
    {
        // Missing states and an unknown Public profile are reported at warning levels instead of
        // passing. Only the fourth item stays normal.
        var items = SafetyScanner.Evaluate(Snapshot(publicProfile: null) with { Runtime = null!, Policy = null!, AuditPolicy = null!, InteractiveAccounts = null! });

        Assert.Equal(["위험", "위험", "주의", "정상", "위험", "주의"], items.Select(item => item.Level));
    }

    [Fact]
    public void RdpRuleMatchingRulesHoldTheirEdges()
    {
        // The list is trimmed and split on commas, and the range bounds include 3389.
        Assert.True(SafetyScanner.PortIncludes(" 80, 3380-3390 ", 3389));
        // A range whose start exceeds its end matches nothing.
        Assert.False(SafetyScanner.PortIncludes("3390-3380", 3389));
        Assert.False(SafetyScanner.PortIncludes("", 3389));
        // One broad entry in the list is enough.
        Assert.True(SafetyScanner.IsBroadRemoteAddress(" 10.0.0.1, 0.0.0.0/0"));
        Assert.False(SafetyScanner.IsBroadRemoteAddress("LocalSubnet"));
        // The protocol number 6 counts as TCP.
        Assert.True(SafetyScanner.ProtocolIncludesTcp("6"));
        Assert.False(SafetyScanner.ProtocolIncludesTcp("UDP"));
        // A rule tied to another service or to a program does not apply to RDP.
        Assert.False(SafetyScanner.AppliesToRdpService(Rule("svc", "Any", service: "Spooler")));
        Assert.False(SafetyScanner.AppliesToRdpService(Rule("app", "Any", program: @"C:\app.exe")));
    }
}

public sealed class StatusWindowRuleTests
{
    /// <summary>
    /// A fixed instant, so the 3-minute connection limit can be probed to the second.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 10, 0, TimeSpan.Zero);

    private static AgentRuntimeState Runtime(string status, DateTimeOffset? connected) =>
        new("d", "SRV", "1.0.0", "p1", connected, Now, 0, status, null, false, null);

    [Fact]
    public void ConnectionDisplayFollowsServiceAndCentralState()
    {
        var online = MainForm.EvaluateProtectionConnectionDisplay(true, Runtime("online", Now.AddMinutes(-3)), Now);
        // One second past 3 minutes turns "online" into a delayed, not-online display.
        var delayed = MainForm.EvaluateProtectionConnectionDisplay(true, Runtime("online", Now.AddMinutes(-3).AddSeconds(-1)), Now);
        // A stopped service combined with an unauthorized central status produces the combined red
        // header.
        var stopped = MainForm.EvaluateProtectionConnectionDisplay(false, Runtime("unauthorized", Now), Now);

        Assert.Equal(("온라인", true, Color.FromArgb(74, 222, 128)), (online.CentralText, online.CentralOnline, online.HeaderColor));
        Assert.Equal(("응답 지연", false, Color.FromArgb(251, 191, 36)), (delayed.CentralText, delayed.CentralOnline, delayed.HeaderColor));
        Assert.Equal("●  로컬 보호 중지 · 중앙 인증 확인 필요", stopped.HeaderText);
        Assert.Equal(Color.FromArgb(248, 113, 113), stopped.HeaderColor);
        Assert.Equal("장치 등록 중", MainForm.EvaluateProtectionConnectionDisplay(true, Runtime("registering", null), Now).CentralText);
        Assert.Equal("상태 없음", MainForm.EvaluateProtectionConnectionDisplay(true, null, Now).CentralText);
    }

    [Fact]
    public void AllowedRangesAreValidatedNormalizedAndCovered()
    {
        // The error text for an invalid range includes an example in the expected form.
        var invalid = MainForm.ValidateAllowedRange("300.1.1.1/99", []);
        Assert.False(invalid.IsValid);
        Assert.Contains("192.168.0.0/24", invalid.Error);
        // A prefix of 33 is out of range for IPv4.
        Assert.False(MainForm.ValidateAllowedRange("10.0.0.1/33", []).IsValid);

        var existing = new[] { "192.168.1.0/24", "192.168.1.7", "junk" };
        var host = MainForm.ValidateAllowedRange(" 192.168.1.9 ", existing);
        Assert.Equal(("192.168.1.9", false, true), (host.Normalized, host.IsDuplicate, host.IsCovered));
        var same = MainForm.ValidateAllowedRange("192.168.1.77/24", existing);
        Assert.Equal(("192.168.1.0/24", true, false), (same.Normalized, same.IsDuplicate, same.IsCovered));
        // The /16 covers both valid existing entries, which are listed in their original order.
        var wider = MainForm.ValidateAllowedRange("192.168.0.0/16", existing);
        Assert.Equal(["192.168.1.0/24", "192.168.1.7"], wider.CoveredExisting);
        Assert.Equal(("사설망", false), (wider.Category, wider.RequiresWarning));

        var publicRange = MainForm.ValidateAllowedRange("203.0.113.0/24", []);
        Assert.Equal(("공인망", true), (publicRange.Category, publicRange.RequiresWarning));
        Assert.True(MainForm.ValidateAllowedRange("10.0.0.0/8", []).RequiresWarning);
        Assert.Equal("로컬 루프백", MainForm.ValidateAllowedRange("127.0.0.1", []).Category);
    }

    [Fact]
    public void SettingsAreSavedAtomicallyAndReadBack()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var path = Path.Combine(directory, "local-security-settings.json");
        var settings = new LocalSecuritySettings(["10.20.0.0/16", "192.168.10.0/24"], 3390, true, false);

        var saved = MainForm.SaveLocalSettingsAtomically(path, settings);
        // The callback returns false, so the save is refused. The first file stays, as the reread
        // values show.
        var rejected = MainForm.SaveLocalSettingsAtomically(path, settings with { ProposedRdpPort = 1 }, _ => false);

        Assert.True(saved.Success, saved.Detail);
        Assert.False(rejected.Success);
        var reread = System.Text.Json.JsonSerializer.Deserialize<LocalSecuritySettings>(File.ReadAllText(path))!;
        Assert.Equal((3390, true, false), (reread.ProposedRdpPort, reread.AllowCentralIpChanges, reread.AllowCentralRdpChanges));
        Assert.Equal(settings.AllowedRanges, reread.AllowedRanges);
        // Only the target file is left, so no temporary file survives the save.
        Assert.Equal([path], Directory.GetFiles(directory));
        // A bare relative path is refused.
        Assert.False(MainForm.SaveLocalSettingsAtomically("settings.json", settings).Success);
    }

    [Fact]
    public void BlockLinesShowStrikeExpiryCauseAccountsAndEvidence()
    {
        var expires = new DateTimeOffset(2025, 3, 2, 1, 30, 0, TimeSpan.Zero);
        // A permanent block is shown as the third strike even though StrikeCount is 0. Only three
        // of the four accounts are listed, and the evidence id is appended.
        var permanent = new TemporaryIpBlock("198.51.100.7", Now, expires, 12, "r", StrikeCount: 0, IsPermanent: true,
            BlockReason: "password-spray", Accounts: ["a", "b", "c", "d"], EvidenceRecordId: 1202);
        // A temporary block with StrikeCount 0 shows the first strike. The reason "unknown" adds
        // no cause, and the expiry is printed in local time.
        var temporary = new TemporaryIpBlock("203.0.113.5", Now, expires, 10, "r", StrikeCount: 0, BlockReason: "unknown");

        Assert.Equal("  • 198.51.100.7 — 3차 영구 차단 · 원인 다중 계정 암호 대입 · 계정 a, b, c · 이벤트 1202", MainForm.FormatBlockLine(permanent));
        Assert.Equal($"  • 203.0.113.5 — 1차 · {expires.ToLocalTime():yyyy-MM-dd HH:mm} 자동 해제", MainForm.FormatBlockLine(temporary));
    }

    [Fact]
    public void PortableServiceMenuNamesTheActionForEachState()
    {
        Assert.Equal("포터블 Agent 서비스 다시 시작", TrayContext.PortableServiceMenuText(PortableServiceState.Running));
        Assert.Equal("포터블 Agent 서비스 시작", TrayContext.PortableServiceMenuText(PortableServiceState.Stopped));
        Assert.Equal("포터블 Agent 서비스 시작(복구)", TrayContext.PortableServiceMenuText(PortableServiceState.Missing));
    }

    [Fact]
    public void DiagnosticLinesCarryTheirStatusAndTitle()
    {
        // Builds a component with a fixed summary and check time; only key, status and error vary.
        ProtectionComponentSnapshot Component(string key, string status, string? error = null) => new(key, status, "요약", Now, error);

        // A whitespace-only error adds no cause line.
        var critical = ProtectionStatusPresentation.FormatComponent(Component("defender", "failed", "  "));
        // An unknown status with an error code gets a second, indented cause line.
        var unknown = ProtectionStatusPresentation.FormatComponent(Component("rdp", "unknown", "confirmation-timeout"));

        Assert.Equal("• [조치 필요] Microsoft Defender: 요약", critical);
        Assert.Equal("critical", ProtectionStatusPresentation.StatusForFormattedLine(critical));
        Assert.StartsWith("• [확인 필요] 원격 데스크톱(RDP) 보호: 요약\n  원인: 변경된 RDP 설정", unknown);
        Assert.Equal("warning", ProtectionStatusPresentation.StatusForFormattedLine(unknown));
        // When both tags appear in one line, the more severe one wins.
        Assert.Equal("critical", ProtectionStatusPresentation.StatusForFormattedLine("[정상] [조치 필요]"));
        Assert.Null(ProtectionStatusPresentation.StatusForFormattedLine("마지막 진단 완료"));
        // Critical comes first, then unknown, then normal.
        Assert.Equal(["c", "b", "a"], ProtectionStatusPresentation.OrderForDisplay(
            [Component("a", "normal"), Component("b", "unknown"), Component("c", "critical")]).Select(item => item.Key));
        // A critical second argument gives a different title from a critical first argument, so
        // the two arguments are not interchangeable.
        Assert.Equal("● 보호 상태 갱신 중단", ProtectionStatusPresentation.OverallTitle("normal", "critical"));
        Assert.Equal("● 보호 조치 필요", ProtectionStatusPresentation.OverallTitle("critical", "warning"));
    }

    [Fact]
    public void DiagnosticLogKeepsTheMostRecentMatches()
    {
        // This is the product's real log directory, so the test writes dated files there and
        // deletes them in finally.
        var logs = ProductLogPaths.LogDirectory;
        Directory.CreateDirectory(logs);
        var files = new[] { 13, 14, 15 }.Select(day => Path.Combine(logs, $"agent-202612{day}.log")).ToArray();
        try
        {
            for (var day = 0; day < files.Length; day++)
            {
                File.WriteAllLines(files[day], Enumerable.Range(1, 100).Select(line => $"Protection status collection {13 + day}-{line}"));
                // Write times one day apart make the file for day 15 the newest.
                File.SetLastWriteTimeUtc(files[day], Now.UtcDateTime.AddDays(day));
            }

            var lines = MainForm.ReadDiagnosticLogLines(null);

            Assert.Equal(120, lines.Count);
            Assert.Equal(("Protection status collection 14-81", "Protection status collection 15-100"), (lines[0], lines[119]));
        }
        finally
        {
            foreach (var file in files) File.Delete(file);
        }
    }
}
