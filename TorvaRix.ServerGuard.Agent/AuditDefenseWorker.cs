/*
 * Runs a hosted background loop that watches the Windows Security log for remote logon and
 * credential-validation failures, and turns repeated failures from one IPv4 address into inbound
 * firewall block rules. After each cycle it waits 30 seconds. Each cycle loads the validated
 * policy, or a fallback built from options. It then releases blocks for addresses that became
 * protected, expires timed blocks, removes stray managed rules and re-verifies active rules, and
 * only after that scans new events. Active blocks and per-address strike history live in two JSON
 * files that are loaded once at start and rewritten atomically after changes; each rule name is
 * derived from its address so rules and state can be matched. Outside enforce mode no rules are
 * kept and detections only raise alerts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Core;
using System.Diagnostics.Eventing.Reader;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Xml.Linq;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Uses the injected central client only for alert delivery; the fallback options supply policy and
/// mode whenever no validated policy can be loaded.
/// </summary>
internal sealed class AuditDefenseWorker(ILogger<AuditDefenseWorker> logger, CentralManagementClient central, IOptions<ProtectionOptions> fallbackOptions) : BackgroundService
{
    /// <summary>
    /// Managed rule names are this prefix plus canonical IPv4 text, and orphan detection treats any
    /// installed rule of exactly that shape as owned by this worker.
    /// </summary>
    private const string RulePrefix = "TorvaRix Server Guard - Audit Block - ";
    /// <summary>
    /// Minimum spacing between orphan-rule scans, each of which reads every installed firewall
    /// rule.
    /// </summary>
    internal static readonly TimeSpan OrphanRuleReconciliationInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan UnavailableAccountFirstBlockDuration = TimeSpan.FromHours(1);
    private static readonly TimeSpan CorrelationTolerance = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A source counts as password spraying once it has tried this many distinct accounts, or fewer
    /// when the policy threshold is lower.
    /// </summary>
    private const int PasswordSprayAccountThreshold = 2;
    /// <summary>
    /// Per-status caps on the failure threshold; EffectiveFailureThreshold can lower the policy
    /// value to these but never raises it.
    /// </summary>
    private const int UnknownAccountFailureThreshold = 1;
    private const int DisabledAccountFailureThreshold = 1;
    private const int BadPasswordFailureThreshold = 2;
    /// <summary>
    /// Counts failures and distinct accounts per IP inside the policy window; cleared after a
    /// threshold is handled or a block is released.
    /// </summary>
    private readonly AuditFailureTracker _tracker = new();
    /// <summary>
    /// Event record IDs already processed, needed because every cycle rereads the whole recent
    /// window, so one event shows up in several consecutive reads.
    /// </summary>
    private readonly HashSet<long> _seen = [];
    private readonly ProtectionOptions _fallback = fallbackOptions.Value;
    private readonly string _statePath = Path.Combine(ManagementRegistrationStore.DefaultDirectory, "temporary-blocks.json");
    private readonly string _historyPath = Path.Combine(ManagementRegistrationStore.DefaultDirectory, "block-history.json");
    /// <summary>
    /// Active blocks mirrored to _statePath; changes to this list are followed by a save.
    /// </summary>
    private List<TemporaryIpBlock> _blocks = [];
    /// <summary>
    /// Holds at most one entry per IP after each block, carrying its strike count and last block
    /// time so repeat offenders escalate.
    /// </summary>
    private List<IpBlockHistory> _history = [];
    /// <summary>
    /// Starts at MinValue so the first cycle failure is reported right away.
    /// </summary>
    private DateTimeOffset _lastCycleFailureAlertAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastOrphanRuleReconciliationAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set after the firewall write self-test passes once; a throwing self-test aborts the cycle,
    /// and the test is retried next cycle.
    /// </summary>
    private bool _nativeWriteVerified;
    /// <summary>
    /// False when the block state file existed but could not be read; orphan removal is then
    /// disabled, since rules for blocks lost from state would otherwise look orphaned.
    /// </summary>
    private bool _blockStateAuthoritative;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Neither load throws on bad files; both fall back to empty lists.
        _blocks = await LoadBlocksAsync(stoppingToken);
        _history = await LoadHistoryAsync(stoppingToken);
        logger.LogInformation("Audit defense worker started. ActiveBlocks={Count}", _blocks.Count);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // When no validated policy is available, the options-based policy and mode are
                // used instead.
                var validated = await ValidatedPolicyStore.LoadAsync(cancellationToken: stoppingToken);
                var policy = validated?.Envelope.Policy ?? FallbackPolicy();
                var mode = validated?.EffectiveMode ?? _fallback.Mode;
                // The self-test runs before any enforce-mode firewall step; if it throws, the
                // cycle stops here instead of half-applying blocks.
                if (mode == EnforcementMode.Enforce && !_nativeWriteVerified)
                {
                    NativeFirewallManager.VerifyIpBlockWriteAccess();
                    _nativeWriteVerified = true;
                    logger.LogInformation("Native firewall IP block create/verify/remove self-test passed.");
                }
                // Local addresses are recomputed each cycle so address changes take effect for
                // both release and detection.
                var localAddresses = GetLocalIpv4Addresses();
                // Release runs first so a newly allowlisted address is unblocked before the
                // reconcile step could recreate its rule.
                await ReleaseNewlyProtectedBlocksAsync(policy.AllowedManagementIps, localAddresses, stoppingToken);
                await ExpireBlocksAsync(stoppingToken);
                // Orphan cleanup compares installed rules with the block list as it stands after
                // release and expiry, so just-removed entries are not counted as expected.
                await ReconcileOrphanedBlockRulesAsync(stoppingToken);
                if (mode == EnforcementMode.Enforce)
                {
                    // Enforce mode re-creates and re-verifies rules for all active blocks; any
                    // other mode drops every block and its rule.
                    await ReconcileActiveBlockRulesAsync(stoppingToken);
                }
                else if (_blocks.Count > 0)
                {
                    await ClearEnforcedBlocksForAuditModeAsync(stoppingToken);
                }
                // Reads use the policy window, and the tracker gets the same window so counting
                // and reading line up.
                foreach (var observation in ReadRecentFailures(TimeSpan.FromMinutes(policy.AuditFailureWindowMinutes)))
                {
                    // HashSet.Add returns false for a record ID handled in an earlier cycle.
                    if (!_seen.Add(observation.RecordId)) continue;
                    // Management allowlist entries and local addresses are never blocked.
                    if (!GuardIpSafety.CanBlock(observation.IpAddress, policy.AllowedManagementIps, localAddresses))
                    { logger.LogDebug("Audit failure IP excluded from blocking: {IpAddress}", observation.IpAddress); continue; }
                    // Recording happens only after the safety check, so protected addresses never
                    // accumulate counts.
                    var summary = _tracker.Record(observation.IpAddress, observation.OccurredAt, observation.UserName, observation.CredentialValidationMatched, TimeSpan.FromMinutes(policy.AuditFailureWindowMinutes));
                    // Example: with policy threshold 5, two distinct accounts from one IP mark
                    // spraying; with policy threshold 1, a single account is enough because the
                    // smaller value wins.
                    var passwordSpray = summary.DistinctAccountCount >= Math.Min(PasswordSprayAccountThreshold, policy.AuditFailureThreshold);
                    var effectiveThreshold = EffectiveFailureThreshold(observation, policy.AuditFailureThreshold);
                    // Skips until the effective threshold is met unless spraying, and skips IPs
                    // that already hold a block so one source is not blocked or alerted twice.
                    if ((summary.FailureCount < effectiveThreshold && !passwordSpray) || _blocks.Any(x => x.IpAddress == observation.IpAddress)) continue;
                    await HandleThresholdAsync(observation, summary, passwordSpray, policy, mode, stoppingToken);
                    // Clearing the tracker means a further alert for this IP needs a fresh run of
                    // failures.
                    _tracker.Clear(observation.IpAddress);
                }
                // The dedupe set is emptied wholesale once it exceeds 10,000 IDs to bound memory.
                if (_seen.Count > 10000) _seen.Clear();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                logger.LogError(exception, "Audit defense cycle failed.");
                await ReportCycleFailureAsync(exception, stoppingToken);
            }
            // The delay sits outside the try, so a shutdown during the wait ends the loop through
            // the cancellation exception the delay throws.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }

    /// <summary>
    /// Sends at most one critical alert per 15 minutes for cycle failures; the timestamp is set
    /// before sending, so a failed delivery still uses up the cooldown.
    /// </summary>
    private async Task ReportCycleFailureAsync(Exception exception, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // This cooldown prevents a tight failure loop from generating
        // thousands of security events.
        if (now - _lastCycleFailureAlertAt < TimeSpan.FromMinutes(15)) return;
        _lastCycleFailureAlertAt = now;

        try
        {
            var registration = await ManagementRegistrationStore.LoadAsync(cancellationToken: ct);
            // Without a stored registration the alert is skipped, and only the local log entry
            // remains.
            if (registration is null) return;
            await central.SendAlertAsync(registration, new AgentSecurityAlert(
                "critical",
                "IP 자동 차단 엔진 오류",
                $"오류 형식: {exception.GetType().Name}\n" +
                $"내용: {exception.Message}\n" +
                "영향: 해당 주기의 로그인 실패 IP 차단이 수행되지 않았습니다."), ct);
        }
        catch (Exception alertException)
        {
            // Never create a recursive failure loop: if the alert itself cannot
            // be delivered, rely on the original local log entry for forensics.
            logger.LogError(alertException, "Audit defense failure alert delivery failed.");
        }
    }

    /// <summary>
    /// In enforce mode it derives a progressive block from the IP's strike history, installs and
    /// verifies the rule, records the block and history, and persists both; in other modes it only
    /// alerts. If persisting fails, it rolls back memory, the saved files and the rule, then
    /// rethrows.
    /// </summary>
    private async Task HandleThresholdAsync(AuditFailureObservation observation, AuditFailureSummary summary, bool passwordSpray, GuardPolicyDocument policy, EnforcementMode mode, CancellationToken ct)
    {
        ProgressiveBlockDecision? decision = null;
        if (mode == EnforcementMode.Enforce)
        {
            var now = DateTimeOffset.UtcNow;
            var history = _history.FirstOrDefault(x => x.IpAddress == observation.IpAddress);
            // The first-step duration only seeds the decision; ProgressiveBlockPolicy decides how
            // later strikes escalate.
            var firstStepDuration = FirstBlockDuration(observation, policy.TemporaryBlockHours);
            decision = ProgressiveBlockPolicy.Decide(history, now, firstStepDuration);
            var ruleName = RuleNameFor(observation.IpAddress);
            // The rule is created and verified before any state changes, so a rule failure throws
            // with nothing recorded.
            await EnsureBlockRuleAsync(ruleName, observation.IpAddress, ct);
            // Permanent blocks get MaxValue as expiry; a timed step of 24 hours expires at now
            // plus 24 hours.
            var expiresAt = decision.IsPermanent ? DateTimeOffset.MaxValue : now + decision.Duration!.Value;
            var reason = DescribeBlockReason(observation, passwordSpray);
            var block = new TemporaryIpBlock(observation.IpAddress, now, expiresAt, summary.FailureCount, ruleName, decision.StrikeCount, decision.IsPermanent, true, DateTimeOffset.UtcNow, reason, observation.LogonType, summary.Accounts.ToArray(), observation.RecordId, observation.Status, observation.CredentialValidationMatched);
            _blocks.Add(block);
            // Replacing rather than appending keeps one history entry per IP carrying the new
            // strike count.
            if (history is not null) _history.Remove(history);
            _history.Add(new IpBlockHistory(observation.IpAddress, decision.StrikeCount, now));

            try
            {
                // Failure to persist the block state must fail closed: remove
                // the newly-created firewall rule instead of leaving an orphan
                // that would be invisible to workspace management.
                await SaveBlocksAsync(ct);
                await SaveHistoryAsync(ct);
            }
            catch (Exception stateException)
            {
                _blocks.Remove(block);
                // Removes the entry just added, found by IP and its exact timestamp, then restores
                // the prior one.
                _history.RemoveAll(x => x.IpAddress == observation.IpAddress && x.LastBlockedAt == now);
                if (history is not null) _history.Add(history);
                // CancellationToken.None keeps a shutdown in progress from cancelling the rollback
                // writes.
                try { await SaveBlocksAsync(CancellationToken.None); await SaveHistoryAsync(CancellationToken.None); }
                catch (Exception rollbackStateException)
                { logger.LogCritical(rollbackStateException, "Firewall block state rollback persistence failed. IP={IpAddress}", observation.IpAddress); }
                // Rule removal is attempted even when persisting the rollback failed.
                try { await RemoveBlockRuleAsync(ruleName, ct); }
                catch (Exception ruleRollbackException)
                { logger.LogError(ruleRollbackException, "Firewall rule rollback failed after block state persistence failed. Rule={RuleName}", ruleName); }
                // Rethrows the original persistence error with its stack trace so the cycle logs
                // and reports it.
                ExceptionDispatchInfo.Capture(stateException).Throw();
            }
        }
        // From here the alert is sent in every mode.
        logger.LogWarning("Repeated audit failures detected. IP={IpAddress}, Count={Count}, Mode={Mode}", observation.IpAddress, summary.FailureCount, mode);
        var accounts = summary.Accounts.Count == 0 ? "확인 불가" : string.Join(", ", summary.Accounts.Take(5)) + (summary.Accounts.Count > 5 ? $" 외 {summary.Accounts.Count - 5}개" : "");
        var attackTypeLabel = passwordSpray ? "다중 계정 대입 공격" : "반복 로그인 실패";
        // A registration is loaded only when a block decision was made; otherwise null is passed
        // to SendAlertAsync.
        var registration = mode == EnforcementMode.Enforce && decision is not null ? await ManagementRegistrationStore.LoadAsync(cancellationToken: ct) : null;
        // The detail line picks the attack form by logon type 10, then 3, then the two
        // unavailable-account statuses, else a generic label; the stated reason is either spraying
        // or threshold exceeded.
        await central.SendAlertAsync(registration, new AgentSecurityAlert(
            "warning",
            $"보호 감시 탐지\n서버: {Environment.MachineName}\n인터넷 주소: {observation.IpAddress}\n" +
            $"공격 유형: {attackTypeLabel}\n차단 동작: {(mode == EnforcementMode.Audit ? "현재 모니터링 모드라 차단하지 않음" : "상태를 확인한 뒤 자동 차단으로 이어집니다")}",
            $"확인 시각: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}\n공격 형식: {(observation.LogonType == "10" ? "원격 데스크톱 비밀번호 추측" : observation.LogonType == "3" ? "네트워크 계정 비밀번호 추측" : observation.Status is "0xc0000064" or "0xc0000072" ? "존재하지 않거나 차단된 계정" : "윈도우 계정 인증 시도")}\n짧은 실패 기록: {summary.FailureCount}회 / 시도된 계정: {summary.Accounts.Count}개\n차단 사유: {(passwordSpray ? "다수 계정에 대한 비밀번호 대입" : "임계값 초과")}"));
    }

    /// <summary>
    /// Permanent blocks are excluded; a rule removal that throws stops the loop before that entry
    /// is dropped, so it stays in state for the next cycle.
    /// </summary>
    private async Task ExpireBlocksAsync(CancellationToken ct)
    {
        var expired = _blocks.Where(x => !x.IsPermanent && x.ExpiresAt <= DateTimeOffset.UtcNow).ToArray();
        foreach (var block in expired)
        {
            // The rule name is rebuilt from the IP rather than taken from the stored RuleName,
            // matching how rules are created.
            await RemoveBlockRuleAsync(RuleNameFor(block.IpAddress), ct);
            _blocks.Remove(block);
            logger.LogInformation("Temporary firewall block expired. IP={IpAddress}", block.IpAddress);
        }
        if (expired.Length > 0) await SaveBlocksAsync(ct);
    }

    /// <summary>
    /// Drops blocks whose address GuardIpSafety no longer allows to be blocked, removing their
    /// rules and tracker counts, and saves only when something changed.
    /// </summary>
    private async Task ReleaseNewlyProtectedBlocksAsync(IReadOnlyList<string> allowedManagementIps, IReadOnlyCollection<string> localAddresses, CancellationToken ct)
    {
        var protectedBlocks = FindNewlyProtectedBlocks(_blocks, allowedManagementIps, localAddresses);

        foreach (var block in protectedBlocks)
        {
            await RemoveBlockRuleAsync(RuleNameFor(block.IpAddress), ct);
            _blocks.Remove(block);
            _tracker.Clear(block.IpAddress);
            logger.LogWarning("Active IP block released because the address is now protected by the management allowlist or local-address safety rule. IP={IpAddress}", block.IpAddress);
        }

        if (protectedBlocks.Length > 0) await SaveBlocksAsync(ct);
    }

    /// <summary>
    /// Returns a snapshot array, so the caller can remove entries from _blocks while looping over
    /// it.
    /// </summary>
    internal static TemporaryIpBlock[] FindNewlyProtectedBlocks(IEnumerable<TemporaryIpBlock> blocks, IReadOnlyList<string> allowedManagementIps, IReadOnlyCollection<string> localAddresses) =>
        blocks.Where(block => !GuardIpSafety.CanBlock(block.IpAddress, allowedManagementIps, localAddresses)).ToArray();

    /// <summary>
    /// Each block gets its own try, so one bad rule does not stop the rest, and state is saved once
    /// at the end if anything changed.
    /// </summary>
    private async Task ReconcileActiveBlockRulesAsync(CancellationToken ct)
    {
        var stateChanged = false;
        for (var i = 0; i < _blocks.Count; i++)
        {
            var block = _blocks[i];

            try
            {
                var ruleName = RuleNameFor(block.IpAddress);
                // Returns true when the rule had to be recreated, and throws when the rule cannot
                // be verified.
                var repaired = await EnsureBlockRuleAsync(ruleName, block.IpAddress, ct);

                // Existing blocks are re-verified at most every five minutes.
                var verificationDue = repaired ||
                    !block.RuleVerified ||
                    block.RuleName != ruleName ||
                    (block.RuleVerifiedAt is null || DateTimeOffset.UtcNow - block.RuleVerifiedAt.Value > TimeSpan.FromMinutes(5));
                // Example: a block verified seven minutes ago is due; one verified two minutes ago
                // is not, unless it was repaired or its stored rule name differs.
                if (verificationDue)
                {
                    // The records are immutable, so the list slot is replaced with an updated
                    // copy.
                    _blocks[i] = block with
                    {
                        RuleName = ruleName,
                        RuleVerified = true,
                        RuleVerifiedAt = DateTimeOffset.UtcNow
                    };
                    stateChanged = true;
                }

                if (repaired) logger.LogWarning("Missing IP block rule restored without Telegram notification. IP={IpAddress}, Rule={RuleName}", block.IpAddress, block.RuleName);
            }
            catch (Exception exception)
            {
                // A block is flagged unverified only on the change from verified, so a rule that
                // keeps failing does not rewrite the state file every cycle.
                if (block.RuleVerified)
                {
                    _blocks[i] = block with { RuleVerified = false, RuleVerifiedAt = DateTimeOffset.UtcNow };
                    stateChanged = true;
                }

                logger.LogError(exception, "Active firewall block rule reconciliation failed. IP={IpAddress}, Rule={RuleName}", block.IpAddress, block.RuleName);
            }
        }

        if (stateChanged) await SaveBlocksAsync(ct);
    }

    /// <summary>
    /// Runs synchronously behind a Task signature. The timestamp is set before scanning, so a scan
    /// that throws also waits a full interval before the next try.
    /// </summary>
    private Task ReconcileOrphanedBlockRulesAsync(CancellationToken ct)
    {
        if (!_blockStateAuthoritative || DateTimeOffset.UtcNow - _lastOrphanRuleReconciliationAt < OrphanRuleReconciliationInterval) return Task.CompletedTask;
        _lastOrphanRuleReconciliationAt = DateTimeOffset.UtcNow;
        ct.ThrowIfCancellationRequested();

        var orphanedRuleNames = FindOrphanedAuditBlockRuleNames(
            NativeFirewallRuleStore.ReadAll().Select(x => x.Name),
            _blocks.Select(x => x.IpAddress));

        foreach (var ruleName in orphanedRuleNames)
        {
            ct.ThrowIfCancellationRequested();
            NativeFirewallManager.RemoveIpBlockRule(ruleName);
            // Each removal is confirmed; a surviving rule throws, which ends this scan and the
            // cycle, and the cycle then reports the failure.
            if (NativeFirewallRuleStore.Exists(ruleName))
                throw new InvalidOperationException("Orphaned firewall block rule remained after removal: " + ruleName);
            logger.LogWarning("Orphaned managed IP block rule removed. Rule={RuleName}", ruleName);
        }

        if (orphanedRuleNames.Length > 0)
            logger.LogWarning("Orphaned managed IP block rule reconciliation completed. Removed={Count}", orphanedRuleNames.Length);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Expected names come from the normalized active IPs; an installed name is an orphan only if
    /// it has the canonical managed form and is not expected. The result is de-duplicated ignoring
    /// case and sorted, giving a stable removal order.
    /// </summary>
    internal static string[] FindOrphanedAuditBlockRuleNames(IEnumerable<string> installedRuleNames, IEnumerable<string> activeIpAddresses)
    {
        var expectedRuleNames = activeIpAddresses
            .Select(NormalizeIpv4)
            .Where(x => x is not null)
            .Select(x => RuleNameFor(x!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return installedRuleNames
            .Where(IsCanonicalAuditBlockRuleName)
            .Where(x => !expectedRuleNames.Contains(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Accepts a name only if its suffix parses as IPv4 and the whole name equals what RuleNameFor
    /// gives for that address, so a name whose suffix prints differently once parsed is left
    /// untouched.
    /// </summary>
    private static bool IsCanonicalAuditBlockRuleName(string ruleName)
    {
        if (!ruleName.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase)) return false;
        var ipAddress = NormalizeIpv4(ruleName[RulePrefix.Length..]);
        return ipAddress is not null && string.Equals(ruleName, RuleNameFor(ipAddress), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the address in the text form of IPAddress.ToString, or null for anything that is not
    /// IPv4.
    /// </summary>
    private static string? NormalizeIpv4(string value) =>
        IPAddress.TryParse(value, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? ip.ToString() : null;

    /// <summary>
    /// Synchronous despite the Task return. It rejects non-IPv4 state before touching the firewall,
    /// then ensures the rule and validates it as a separate step, throwing if validation fails.
    /// </summary>
    private Task<bool> EnsureBlockRuleAsync(string ruleName, string ipAddress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IPAddress.TryParse(ipAddress, out var parsed) || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            throw new InvalidDataException("Invalid IPv4 block state: " + ipAddress);
        var repaired = NativeFirewallManager.EnsureIpBlockRule(ruleName, ipAddress);
        if (!NativeFirewallManager.IpBlockRuleIsValid(ruleName, ipAddress))
            throw new InvalidOperationException("Native firewall block rule verification failed. Rule=" + ruleName + ", IP=" + ipAddress);
        if (repaired) logger.LogWarning("Missing native firewall block rule recreated. IP={IpAddress}, Rule={RuleName}", ipAddress, ruleName);
        return Task.FromResult(repaired);
    }

    /// <summary>
    /// Builds a critical alert for a recreated rule; permanent blocks read as lasting until manual
    /// release by an administrator, others show the local expiry time.
    /// </summary>
    private async Task ReportRestoredBlockAsync(TemporaryIpBlock block, CancellationToken ct)
    {
        var registration = await ManagementRegistrationStore.LoadAsync(cancellationToken: ct);
        if (registration is null) return;
        var duration = block.IsPermanent ? "관리자 수동 해제 전까지" : block.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        await central.SendAlertAsync(registration, new AgentSecurityAlert(
            "critical",
            "누락된 IP 차단 규칙 자동 복구",
            $"IP: {block.IpAddress}\n규칙: {block.RuleName}\n방향: Inbound\n동작: Block\n" +
            $"상태: 실제 Windows 방화벽 규칙 재생성 및 검증 완료\n차단 유지: {duration}"), ct);
    }

    /// <summary>
    /// Builds netsh advfirewall arguments for an inbound block on one remote IP, enabled on every
    /// profile, with the rule name in double quotes.
    /// </summary>
    internal static string BuildAddRuleArguments(string ruleName, string ipAddress) => $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=block remoteip={ipAddress} profile=any enable=yes";

    /// <summary>
    /// Deletes any rules with this display name, then creates a fresh inbound block;
    /// $ErrorActionPreference='Stop' makes either step fail the script. Values sit in single-quoted
    /// literals escaped by EscapePowerShell.
    /// </summary>
    internal static string BuildRepairScript(string ruleName, string ipAddress) => "$ErrorActionPreference='Stop';" +
        "Get-NetFirewallRule -DisplayName '" + EscapePowerShell(ruleName) + "' -ErrorAction SilentlyContinue|Remove-NetFirewallRule -ErrorAction Stop;" +
        "New-NetFirewallRule -DisplayName '" + EscapePowerShell(ruleName) + "' -Direction Inbound -Action Block -Enabled True -Profile Any -RemoteAddress '" + EscapePowerShell(ipAddress) + "'|Out-Null";

    /// <summary>
    /// Exits 2 when no rule has the display name, 0 when at least one is enabled, inbound and
    /// blocking and lists the IP among its remote addresses, and 3 otherwise.
    /// </summary>
    internal static string BuildValidationScript(string ruleName, string ipAddress) =>
        "$r=Get-NetFirewallRule -DisplayName '" + EscapePowerShell(ruleName) + "' -ErrorAction SilentlyContinue;if($null -eq $r){exit 2};" +
        "$valid=@($r|Where-Object {$_.Enabled -eq 'True' -and $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block'}|Where-Object {($_|Get-NetFirewallAddressFilter).RemoteAddress -contains '" + EscapePowerShell(ipAddress) + "'});if($valid.Count -gt 0){exit 0}else{exit 3}";

    /// <summary>
    /// Synchronous behind a Task signature; cancellation is checked only before the call.
    /// </summary>
    private static Task RemoveBlockRuleAsync(string ruleName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        NativeFirewallManager.RemoveIpBlockRule(ruleName);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Exits 0 both when the rule was removed and when it did not exist, so repeated removal
    /// succeeds.
    /// </summary>
    internal static string BuildRemovalScript(string ruleName) => "$ErrorActionPreference='Stop';" +
        "$r=Get-NetFirewallRule -DisplayName '" + EscapePowerShell(ruleName) + "' -ErrorAction SilentlyContinue;" +
        "if($null -ne $r){$r|Remove-NetFirewallRule -ErrorAction Stop};exit 0";

    /// <summary>
    /// Loops over a copy; a rule removal that throws aborts before the list is cleared and saved.
    /// </summary>
    private async Task ClearEnforcedBlocksForAuditModeAsync(CancellationToken ct)
    {
        foreach (var block in _blocks.ToArray()) await RemoveBlockRuleAsync(RuleNameFor(block.IpAddress), ct);
        _blocks.Clear();
        await SaveBlocksAsync(ct);
        logger.LogWarning("Audit mode activated; automatic IP block rules were removed.");
    }

    private static string RuleNameFor(string ipAddress) => RulePrefix + ipAddress;

    /// <summary>
    /// Checks in priority order: spraying, then a correlated credential-validation failure, then
    /// unavailable-account statuses, then logon type. For instance, a non-spray type 10 failure
    /// with no matching validation and an ordinary status yields rdp-logon-failure.
    /// </summary>
    internal static string DescribeBlockReason(AuditFailureObservation observation, bool passwordSpray)
    {
        if (passwordSpray) return "password-spray";
        if (observation.CredentialValidationMatched) return "credential-validation-failure";
        if (IsUnavailableAccountFailure(observation.Status))
            return string.Equals(observation.Status?.Trim(), "0xc0000072", StringComparison.OrdinalIgnoreCase)
                ? "disabled-account-logon-failure"
                : "unknown-account-logon-failure";
        return observation.LogonType switch { "10" => "rdp-logon-failure", "3" => "network-logon-failure", _ => "repeated-logon-failure" };
    }

    /// <summary>
    /// Clamps the policy value to at least 1, then caps it by status. Example: policy 5 with status
    /// 0xc000006a gives min(5, 2) = 2; policy 0 gives 1 for any status.
    /// </summary>
    internal static int EffectiveFailureThreshold(AuditFailureObservation observation, int policyThreshold)
    {
        var threshold = Math.Max(1, policyThreshold);
        var status = observation.Status?.Trim();
        if (string.Equals(status, "0xc0000064", StringComparison.OrdinalIgnoreCase))
            return Math.Min(threshold, UnknownAccountFailureThreshold);
        if (string.Equals(status, "0xc0000072", StringComparison.OrdinalIgnoreCase))
            return Math.Min(threshold, DisabledAccountFailureThreshold);
        if (string.Equals(status, "0xc000006a", StringComparison.OrdinalIgnoreCase))
            return Math.Min(threshold, BadPasswordFailureThreshold);
        return threshold;
    }

    /// <summary>
    /// Status is trimmed and compared ignoring case, so " 0XC0000064 " matches, and null returns
    /// false.
    /// </summary>
    internal static bool IsUnavailableAccountFailure(string? status)
    {
        var normalized = status?.Trim();
        return string.Equals(normalized, "0xc0000064", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "0xc0000072", StringComparison.OrdinalIgnoreCase);
    }

    internal static TimeSpan FirstBlockDuration(AuditFailureObservation observation, int policyHours)
    {
        // Failures against nonexistent or disabled accounts get a fixed
        // one-hour first step; all others use the policy duration.
        return IsUnavailableAccountFailure(observation.Status) ? UnavailableAccountFirstBlockDuration : TimeSpan.FromHours(policyHours);
    }
    /// <summary>
    /// Whole days once the span reaches a day, otherwise whole hours, both truncated: 36 hours
    /// gives 1 day, and 5.9 hours gives 5 hours.
    /// </summary>
    private static string FormatDuration(TimeSpan duration) => duration.TotalDays >= 1 ? $"{(int)duration.TotalDays}일" : $"{(int)duration.TotalHours}시간";
    /// <summary>
    /// Doubling single quotes is how a single-quoted PowerShell literal holds a quote character.
    /// </summary>
    private static string EscapePowerShell(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// A failure is marked matched when any validation has the same account ignoring case, lies
    /// within the tolerance in either direction, and agrees on status unless one side's status is
    /// blank. Example: failure at t and validation at t+7s with the same account and status match
    /// under a 10s tolerance; at t+12s they do not.
    /// </summary>
    internal static IReadOnlyList<AuditFailureObservation> CorrelateFailures(IReadOnlyList<AuditFailureObservation> logonFailures, IReadOnlyList<(DateTimeOffset OccurredAt, string Account, string? Status)> validations, TimeSpan tolerance) =>
        logonFailures.Select(failure => failure with
        {
            CredentialValidationMatched = validations.Any(validation =>
                string.Equals(validation.Account, failure.UserName, StringComparison.OrdinalIgnoreCase) &&
                (validation.OccurredAt - failure.OccurredAt).Duration() <= tolerance &&
                (string.IsNullOrWhiteSpace(failure.Status) || string.IsNullOrWhiteSpace(validation.Status) || string.Equals(validation.Status, failure.Status, StringComparison.OrdinalIgnoreCase)))
        }).ToArray();

    /// <summary>
    /// Reads newest-first and stops at the first event older than the window plus one minute of
    /// slack, or after 1000 events. It returns failures oldest-first with correlation applied;
    /// non-Windows hosts get an empty result.
    /// </summary>
    private static IEnumerable<AuditFailureObservation> ReadRecentFailures(TimeSpan window)
    {
        if (!OperatingSystem.IsWindows()) return [];
        var since = DateTimeOffset.Now - window - TimeSpan.FromMinutes(1);
        var logonFailures = new List<AuditFailureObservation>();
        var validations = new List<(DateTimeOffset OccurredAt, string Account, string? Status)>();
        // Selects events 4625 and 4776 from the Security log; ReverseDirection yields the newest
        // first, which makes the early break at the cutoff valid.
        var query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=4625 or EventID=4776)]]") { ReverseDirection = true };
        using var reader = new EventLogReader(query);
        // The newest events are normally enough. Bounding the batch prevents a high-volume attack from
        // delaying containment or causing the low-frequency detection worker to drift badly.
        for (var batch = 0; batch < 1000; batch++)
        {
            using var record = reader.ReadEvent();
            // A null record marks the end of the log.
            if (record?.TimeCreated is null) break;
            var occurredAt = new DateTimeOffset(record.TimeCreated.Value);
            // Because reading is newest-first, the first event that is too old means every
            // remaining one is older too.
            if (occurredAt < since) break;
            var fields = ParseEventFields(record.ToXml());
            fields.TryGetValue("TargetUserName", out var userName);
            fields.TryGetValue("Status", out var status);

            if (record.Id == 4776)
            {
                // A zero status is a successful validation, which is neither context nor a failure.
                if (status?.Trim() is "0" or "0x0") continue;
                // Credential validation lends context to a matching logon
                // failure by account and Windows status. When the workstation
                // field holds an address it is also counted as a network failure.
                validations.Add((occurredAt, userName, status));
                var workstation = ResolveRemoteIp(fields, "Workstation", "WorkstationName", "SourceWorkstation");
                // These entries carry logon type 3 and come pre-marked as matched; RecordId
                // becomes 0 when the record has none.
                if (workstation is not null) logonFailures.Add(new(record.RecordId ?? 0, occurredAt, workstation, userName, "3", status, true));
                continue;
            }

            // Field names are tried in order, and the first value that normalizes to IPv4 wins.
            var ip = ResolveRemoteIp(fields, "IpAddress", "SourceNetworkAddress", "ClientAddress", "SourceAddress");
            if (ip is null) continue; // Console/service failures are not remote attacks.
            fields.TryGetValue("LogonType", out var logonType);
            // Only logon types 3 and 10 are kept, the two the alert labels as network and remote
            // desktop.
            if (logonType != "3" && logonType != "10") continue;
            // A non-blank, nonzero SubStatus replaces Status, so the threshold and reason
            // decisions use it.
            if (fields.TryGetValue("SubStatus", out var subStatus) && !string.IsNullOrWhiteSpace(subStatus) && subStatus is not ("0" or "0x0")) status = subStatus;
            logonFailures.Add(new(record.RecordId ?? 0, occurredAt, ip, userName, logonType, status, false));
        }
        // Sorting oldest-first feeds the tracker in time order.
        return CorrelateFailures(logonFailures.OrderBy(x => x.OccurredAt).ToArray(), validations, CorrelationTolerance);
    }

    /// <summary>
    /// Collects every Data element that has a Name attribute into a map that ignores case. Example:
    /// values "" then "x" keep "x", while "x" then "y" keep "x".
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ParseEventFields(string eventXml)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var data in XDocument.Parse(eventXml).Descendants().Where(x => x.Name.LocalName == "Data" && x.Attribute("Name") is not null))
        {
            var name = data.Attribute("Name")!.Value;
            // The first value is canonical for duplicate LSA fields; never let a later empty duplicate mask it.
            if (!result.TryGetValue(name, out var existing) || string.IsNullOrWhiteSpace(existing)) result[name] = data.Value;
        }
        return result;
    }

    internal static string? ResolveRemoteIp(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        foreach (var name in names)
            if (fields.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) && NormalizeRemoteIp(value) is { } ip) return ip;
        return null;
    }

    internal static string? NormalizeRemoteIp(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim().Trim('[', ']');
        if (!value.Contains('.') && !value.Contains(':')) return null;
        if (value is "-" or "::1" || !IPAddress.TryParse(value, out var ip)) return null;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? ip.ToString() : null;
    }

    /// <summary>
    /// Resolves the host's own name; any resolution error yields an empty array rather than failing
    /// the cycle.
    /// </summary>
    internal static string[] GetLocalIpv4Addresses()
    {
        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName()).Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(x => x.ToString()).ToArray();
        }
        catch { return []; }
    }

    /// <summary>
    /// A missing file is a valid empty state and stays authoritative, but unreadable or null JSON
    /// does not. Since this runs only at startup, orphan removal then stays disabled for the rest
    /// of the process.
    /// </summary>
    private async Task<List<TemporaryIpBlock>> LoadBlocksAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                _blockStateAuthoritative = true;
                return [];
            }
            var result = JsonSerializer.Deserialize<List<TemporaryIpBlock>>(await File.ReadAllTextAsync(_statePath, ct)) ?? throw new InvalidDataException("Temporary block state contained null JSON.");
            _blockStateAuthoritative = true;
            return result;
        }
        catch (Exception exception)
        {
            _blockStateAuthoritative = false;
            logger.LogWarning(exception, "Temporary block state could not be loaded; orphan firewall rules will not be removed.");
            return [];
        }
    }

    private async Task SaveBlocksAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        await SaveJsonAtomicallyAsync(_statePath, _blocks, ct);
    }

    /// <summary>
    /// On failure, history is treated as empty; unlike block state, this does not affect orphan
    /// removal.
    /// </summary>
    private async Task<List<IpBlockHistory>> LoadHistoryAsync(CancellationToken ct)
    {
        try
        {
            return File.Exists(_historyPath)
                ? JsonSerializer.Deserialize<List<IpBlockHistory>>(await File.ReadAllTextAsync(_historyPath, ct)) ?? []
                : [];
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Block history state could not be loaded.");
            return [];
        }
    }

    /// <summary>
    /// Prunes before saving: an entry under three strikes last blocked more than 30 days ago is
    /// dropped, such as a 2-strike IP last blocked 31 days ago, while entries with three or more
    /// strikes are kept.
    /// </summary>
    private async Task SaveHistoryAsync(CancellationToken ct)
    {
        var cutoff = DateTimeOffset.UtcNow - TimeSpan.FromDays(30);
        _history.RemoveAll(x => x.StrikeCount < 3 && x.LastBlockedAt < cutoff);
        Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
        await SaveJsonAtomicallyAsync(_historyPath, _history, ct);
    }

    /// <summary>
    /// Writes UTF-8 without a BOM to a uniquely named temp file beside the target, then moves it
    /// over the target, so a failed write leaves the previous file in place.
    /// </summary>
    private static async Task SaveJsonAtomicallyAsync<T>(string path, T value, CancellationToken ct)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false), ct);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Built from the fallback options' mode, failure threshold, window and block hours; used
    /// whenever no validated policy is available.
    /// </summary>
    private GuardPolicyDocument FallbackPolicy() => new("builtin-enforce-1", _fallback.Mode, Array.Empty<string>(), new[] { 3389, 445 }, _fallback.AuditFailureThreshold, _fallback.AuditFailureWindowMinutes, _fallback.TemporaryBlockHours, DateTimeOffset.MinValue, null, false, null, true, 1, null, null, null, null, null);
}
