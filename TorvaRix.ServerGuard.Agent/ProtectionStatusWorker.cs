/*
 * Runs a background loop that collects protection state about once a minute, or sooner when a
 * refresh request is consumed, and saves one combined snapshot per cycle. Each cycle reads audit,
 * ransomware, temporary IP block, firewall, Defender, alert outbox and RDP state, and grades each
 * area through ProtectionStatusEvaluator. The validated policy supplies the effective mode and
 * per-area settings; when it is absent, the configured fallback mode is used. Defender may be
 * remediated during a cycle, and that outcome is stored and shapes the Defender status. After the
 * snapshot is saved, alerts and compliance notifications go to central management, but only when a
 * registration exists.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

internal sealed class ProtectionStatusWorker(
    ILogger<ProtectionStatusWorker> logger,
    CentralManagementClient central,
    IOptions<ProtectionOptions> fallbackOptions) : BackgroundService
{
    /// <summary>
    /// CollectionInterval is the target spacing between cycle starts. MinimumLoopDelay is the
    /// shortest gap allowed after a slow cycle. RefreshRequestPollInterval is how often the loop
    /// checks for a manual request.
    /// </summary>
    internal static readonly TimeSpan CollectionInterval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan MinimumLoopDelay = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan RefreshRequestPollInterval = TimeSpan.FromSeconds(1);

    private readonly ProtectionOptions _fallback = fallbackOptions.Value;
    /// <summary>
    /// A missing file here is read as "no temporary blocks" rather than as an error.
    /// </summary>
    private readonly string _blocksPath = Path.Combine(ManagementRegistrationStore.DefaultDirectory, "temporary-blocks.json");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Starting at MinValue makes the first pass collect immediately.
        var nextCollectionAt = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            // A non-null request forces a cycle whatever the schedule, and it also forces a
            // Defender status refresh inside CollectAsync.
            var request = await ProtectionStatusRefreshRequestStore.ConsumeAsync(stoppingToken);
            if (request is not null || DateTimeOffset.UtcNow >= nextCollectionAt)
            {
                var cycleStarted = Stopwatch.GetTimestamp();
                try
                {
                    await CollectAsync(stoppingToken, request is not null);
                    logger.LogInformation("Protection status collection completed. Manual={Manual}, RequestId={RequestId}", request is not null, request?.Id);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only a cancellation caused by stoppingToken ends the loop; any other
                    // OperationCanceledException falls to the general catch and is logged as a
                    // failure.
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Protection status collection failed. Manual={Manual}, RequestId={RequestId}", request is not null, request?.Id);
                }
                // Failed cycles are rescheduled the same way as successful ones, so an error does
                // not cause a tight retry loop.
                var elapsed = Stopwatch.GetElapsedTime(cycleStarted);
                nextCollectionAt = DateTimeOffset.UtcNow + NextCollectionDelay(elapsed);
            }

            // Cancelling during this delay throws out of ExecuteAsync, which is how the service
            // stops between cycles.
            await Task.Delay(RefreshRequestPollInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Measures the delay from the end of a cycle. With 20s elapsed it returns 40s, so the next
    /// start is 60s after the previous start. With 58s elapsed, 2s remain, and the 5s floor applies
    /// instead.
    /// </summary>
    internal static TimeSpan NextCollectionDelay(TimeSpan collectionElapsed)
    {
        var remaining = CollectionInterval - collectionElapsed;
        return remaining > MinimumLoopDelay ? remaining : MinimumLoopDelay;
    }

    internal async Task CollectAsync(CancellationToken ct, bool forceDefenderRefresh = false)
    {
        var checkedAt = DateTimeOffset.UtcNow;
        // One checkedAt instant is shared by every evaluator and probe-age check, so all areas are
        // judged against the same time.
        var audit = ProtectionStatusEvaluator.Audit(await WindowsAuditPolicyStateStore.LoadAsync(ct), checkedAt);
        var ransomwareState = ProtectionStatusEvaluator.Ransomware(await RansomwareProtectionStateStore.LoadAsync(ct), checkedAt);
        IReadOnlyCollection<TemporaryIpBlock> blocks = [];
        string? blocksError = null;
        try
        {
            // IO and JSON errors become blocksError for the evaluator; other exception types
            // propagate and fail the whole cycle.
            if (File.Exists(_blocksPath))
            {
                var json = await File.ReadAllTextAsync(_blocksPath, ct);
                blocks = JsonSerializer.Deserialize<List<TemporaryIpBlock>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            blocksError = Sanitize(ex.Message);
        }
        var blocking = ProtectionStatusEvaluator.IpBlocking(blocks, checkedAt, blocksError);
        var blockProbe = NativeFirewallManager.LastIpBlockWriteProbe;
        // A probe result is only applied when it is at most 10 minutes older than checkedAt. A
        // success appends to the summary. A failure replaces the summary and forces critical
        // status.
        if (blockProbe is not null && checkedAt - blockProbe.CheckedAt <= TimeSpan.FromMinutes(10))
        {
            blocking = blockProbe.Succeeded
                ? blocking with { Summary = $"{blocking.Summary} 네이티브 규칙 생성·검증·삭제가 정상입니다." }
                : blocking with { Status = "critical", Summary = "네이티브 IP 차단 규칙 쓰기 자체검사에 실패했습니다.", LastError = Sanitize(blockProbe.Error ?? "알 수 없는 오류") };
        }

        var validatedPolicy = await ValidatedPolicyStore.LoadAsync(cancellationToken: ct);
        // Fail closed for Firewall too: an expired policy may not provide Enforce even if
        // the previously valid envelope did.
        var mode = validatedPolicy?.EffectiveMode ?? _fallback.Mode;
        // These defaults (0 rules, no runtime state) go to the evaluator together with
        // firewallError when the snapshot read throws.
        var firewallRuleCount = 0;
        string? firewallError = null;
        FirewallRuntimeState? firewallRuntime = null;
        try
        {
            var firewallSnapshot = await ExternalFileSharingFirewallWorker.ReadAuditSnapshotAsync(ct);
            firewallRuntime = firewallSnapshot.Runtime;
            firewallRuleCount = firewallSnapshot.ValidRules;
        }
        catch (Exception ex)
        {
            // Any exception type is caught here, unlike the block and outbox reads, so a firewall
            // read failure never aborts the cycle.
            firewallError = Sanitize(ex.Message);
        }
        var firewallPolicy = validatedPolicy?.Envelope.Policy.Firewall;
        var firewall = ProtectionStatusEvaluator.Firewall(
            mode,
            firewallRuleCount,
            ExternalFileSharingFirewallWorker.RequiredRules.Length,
            checkedAt,
            firewallError,
            firewallPolicy,
            firewallRuntime?.ServiceRunning,
            firewallRuntime?.DomainEnabled,
            firewallRuntime?.PrivateEnabled,
            firewallRuntime?.PublicEnabled);
        var shadowComparison = NativeFirewallShadowProbe.LastComparison;
        // The shadow comparison is appended only within the same 10-minute window. "mismatch"
        // shows native versus PowerShell rule counts; any unrecognized status shows its error
        // text.
        if (shadowComparison is not null && checkedAt - shadowComparison.CheckedAt <= TimeSpan.FromMinutes(10))
        {
            var shadowSummary = shadowComparison.Status switch
            {
                "native" => $"네이티브 검사 정상 {shadowComparison.NativeRules}/{ExternalFileSharingFirewallWorker.RequiredRules.Length}",
                "matched" => $"네이티브 비교 일치 {shadowComparison.NativeRules}/{ExternalFileSharingFirewallWorker.RequiredRules.Length}",
                "mismatch" => $"네이티브 비교 불일치 {shadowComparison.NativeRules}/{shadowComparison.PowerShellRules}",
                _ => $"네이티브 비교 오류: {shadowComparison.Error}"
            };
            firewall = firewall with { Summary = $"{firewall.Summary} {shadowSummary}" };
        }
        // Unlike the IP blocking section above, this check applies no age limit, so any recorded
        // probe affects the firewall status.
        if (blockProbe is not null)
        {
            var blockProbeSummary = blockProbe.Succeeded
                ? "네이티브 IP 차단 규칙 쓰기 자체검사 정상"
                : $"네이티브 IP 차단 규칙 쓰기 자체검사 실패: {Sanitize(blockProbe.Error ?? "알 수 없는 오류")}";
            firewall = blockProbe.Succeeded
                ? firewall with { Summary = $"{firewall.Summary} {blockProbeSummary}" }
                : firewall with { Status = "critical", Summary = $"{firewall.Summary} {blockProbeSummary}", LastError = Sanitize(blockProbe.Error ?? "알 수 없는 오류") };
        }

        var defenderPolicy = validatedPolicy?.Envelope.Policy.Defender;
        // The caller's flag is passed through here; after a remediation attempt the status is
        // re-read with forceRefresh set, so the snapshot reflects the post-remediation state.
        var defender = ProtectionTelemetryCollector.ReadDefenderStatus(forceDefenderRefresh);
        var remediation = await DefenderRemediationStateStore.LoadAsync(ct);
        var remediationAttempted = false;
        // The stored remediation state is a one-shot operation outcome. Once policy is no
        // longer fully enforceable (Off, invalid envelope, or fail-closed expiration), clear
        // that outcome so a later renewed Enforce policy can retry instead of reporting it forever.
        if (defenderPolicy?.Mode != ProtectionManagementMode.Enforce)
        {
            DefenderRemediationStateStore.Clear();
            remediation = null;
        }
        var bootStarted = NativeDefenderRemediator.CurrentBootStartedAt();
        // When an attempt is made, its outcome is saved before the re-read, so the next cycle sees
        // the stored state even if later steps throw.
        if (DefenderRemediationDecision.ShouldAttempt(defender, defenderPolicy, remediation, checkedAt, bootStarted))
        {
            remediationAttempted = true;
            remediation = await NativeDefenderRemediator.ApplyAsync(defenderPolicy!, defender, ct);
            await DefenderRemediationStateStore.SaveAsync(remediation, ct);
            defender = ProtectionTelemetryCollector.ReadDefenderStatus(forceRefresh: true);
            logger.Log(remediation.Status == "succeeded" ? LogLevel.Information : LogLevel.Warning,
                "Defender remediation completed. Status={Status}, RestartRequired={RestartRequired}, Message={Message}",
                remediation.Status, remediation.RestartRequired, remediation.Message);
        }
        else if (defenderPolicy is not null && DefenderRemediationDecision.IsCompliant(defender, defenderPolicy))
        {
            DefenderRemediationStateStore.Clear();
            remediation = null;
        }

        var defenderSnapshot = ProtectionStatusEvaluator.Defender(defender, defenderPolicy, checkedAt);
        // Precedence is restart-required, then failed, then succeeded. A succeeded outcome only
        // rewrites the summary when the evaluator already rated Defender normal.
        if (remediation is not null && remediation.RestartRequired)
        {
            defenderSnapshot = defenderSnapshot with { Status = "critical", Summary = "Microsoft Defender 복구를 적용했으며 서버 재부팅이 필요합니다.", LastError = remediation.Message };
        }
        else if (remediation is not null && remediation.Status == "failed")
        {
            defenderSnapshot = defenderSnapshot with { Status = "critical", Summary = "Microsoft Defender 자동 복구에 실패했습니다.", LastError = remediation.Message };
        }
        else if (remediation is not null && remediation.Status == "succeeded" && defenderSnapshot.Status == "normal")
        {
            defenderSnapshot = defenderSnapshot with { Summary = "Microsoft Defender가 자동 복구되어 정상 작동 중입니다." };
        }

        IReadOnlyCollection<PendingSecurityAlert> pendingAlerts = [];
        string? outboxError = null;
        // Only IO, invalid-data and JSON errors are reported in the outbox status; other
        // exceptions abort the cycle.
        try { pendingAlerts = await SecurityAlertOutbox.LoadAsync(cancellationToken: ct); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException) { outboxError = Sanitize(ex.Message); }
        var outbox = ProtectionStatusEvaluator.Outbox(pendingAlerts, checkedAt, outboxError);

        var rdpState = await RdpProtectionStateStore.LoadAsync(ct);
        var rdpPolicy = validatedPolicy?.Envelope.Policy.Rdp;
        var rdp = ProtectionStatusEvaluator.Rdp(rdpState, rdpPolicy, checkedAt);

        // The snapshot is saved before any call to central management, so a network failure
        // afterwards does not lose this cycle's status.
        await ProtectionStatusSnapshotStore.SaveAsync(
            ProtectionStatusEvaluator.Combine(checkedAt, audit, blocking, ransomwareState, firewall, outbox, defenderSnapshot, rdp), ct);

        var registration = await ManagementRegistrationStore.LoadAsync(cancellationToken: ct);
        // The restart alert is sent only in the cycle that actually ran remediation, not on later
        // cycles that merely load a stored restart-required outcome.
        if (registration is not null && remediationAttempted && remediation?.RestartRequired == true)
        {
            await central.SendAlertAsync(registration, CreateDefenderRestartRequiredAlert(remediation), ct);
        }

        var notificationPolicy = validatedPolicy?.Envelope.Policy.ProtectionNotifications;
        // Notifications cover only firewall, Defender and RDP. They need both a registration and a
        // notification policy in the validated envelope.
        if (registration is not null && notificationPolicy is not null)
        {
            await ProtectionComplianceNotifier.EvaluateAndNotifyAsync(firewall, notificationPolicy, registration, central, ct);
            await ProtectionComplianceNotifier.EvaluateAndNotifyAsync(defenderSnapshot, notificationPolicy, registration, central, ct);
            await ProtectionComplianceNotifier.EvaluateAndNotifyAsync(rdp, notificationPolicy, registration, central, ct);
        }
    }

    /// <summary>
    /// Builds a warning-level alert; the remediation message is sanitized before being appended to
    /// the body.
    /// </summary>
    internal static AgentSecurityAlert CreateDefenderRestartRequiredAlert(DefenderRemediationState remediation) => new(
        "warning",
        "Microsoft Defender 복구 후 재부팅 필요",
        "Defender 복구 작업은 적용됐지만 Windows 재부팅이 필요합니다.\nServer Guard는 서버를 자동 재부팅하지 않습니다. 매장 운영 시간을 확인한 뒤 관리자가 직접 재부팅해 주세요.\n복구 내용: " + Sanitize(remediation.Message),
        null);

    /// <summary>
    /// Replaces CR and LF with spaces and trims, so probe, exception and remediation messages stay
    /// on one line.
    /// </summary>
    private static string Sanitize(string value) => value.Replace('\r', ' ').Replace('\n', ' ').Trim();
}
