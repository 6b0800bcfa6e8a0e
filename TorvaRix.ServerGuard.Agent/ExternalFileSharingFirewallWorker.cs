/*
 * Every five minutes the worker loads the validated policy and reads the three inbound block rules
 * through a PowerShell audit script. The same script also reports the firewall service and profile
 * state. When fewer rules than required are valid and the policy allows it, a second script
 * rewrites them all and the audit runs again. The audit's rule count is then compared with a
 * native probe snapshot, and the result is published every cycle. The only state kept across
 * cycles is the last logged payload, so the state is logged only when it changes.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Keeps inbound file sharing (SMB and NetBIOS) closed to addresses outside private networks. Each
/// cycle reads the rules through the NetSecurity PowerShell module, writes them again when the
/// policy asks and any is missing or wrong, and compares the result with a native COM read.
/// </summary>
internal sealed class ExternalFileSharingFirewallWorker(
    ILogger<ExternalFileSharingFirewallWorker> logger,
    IOptions<ProtectionOptions> fallbackOptions) : BackgroundService
{
    /// <summary>
    /// Both scripts find rules by this exact display name. Changing the prefix leaves rules written
    /// under the old name in place, and the audit would count zero until the new names are written.
    /// </summary>
    private const string RulePrefix = "TorvaRix Server Guard - External File Sharing Block - ";
    /// <summary>
    /// The delay runs after every cycle, including cycles that failed.
    /// </summary>
    internal static readonly TimeSpan CycleInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Passed to the probe on each comparison; a run that exceeds it is handled as a probe failure.
    /// </summary>
    private static readonly TimeSpan NativeProbeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Every IPv4 unicast address except loopback, link-local and the private ranges, so store
    /// networks keep their file sharing.
    /// </summary>
    internal const string ExternalRemoteAddresses =
        "1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255," +
        "172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255";

    /// <summary>
    /// The audit adds at most one per entry, so ValidRules ranges from 0 to 3. It reaches
    /// RequiredRules.Length only when every entry has at least one matching rule.
    /// </summary>
    internal static readonly ExternalFirewallRule[] RequiredRules =
    [
        new(RulePrefix + "TCP 445", "TCP", "445"),
        new(RulePrefix + "TCP 139", "TCP", "139"),
        new(RulePrefix + "UDP 137-138", "UDP", "137,138"),
    ];

    /// <summary>
    /// One probe instance is kept for the worker's lifetime, so every cycle goes through it.
    /// </summary>
    private readonly SingleFlightNativeProbe<NativeFirewallShadowSnapshot> _nativeProbe = new(NativeFirewallShadowProbe.Read);
    /// <summary>
    /// Stays null until the first successful audit, so the first cycle always logs the state. A
    /// failed audit leaves it unchanged.
    /// </summary>
    private FirewallAuditPayload? _lastAudit;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // When the store returns null, the configured mode is used and the firewall policy
                // is null, which ShouldEnsureRules treats as ensuring the rules under Enforce.
                var validated = await ValidatedPolicyStore.LoadAsync(cancellationToken: stoppingToken);
                var mode = validated?.EffectiveMode ?? fallbackOptions.Value.Mode;
                FirewallAuditSnapshot? audit = null;
                string? auditError = null;
                // This inner try lets the native comparison still run when the audit or the
                // rewrite throws. In that case audit is either null or the snapshot taken before
                // the rewrite, and the message is carried into the comparison.
                try
                {
                    audit = await ReadAuditSnapshotAsync(stoppingToken);
                    // Example: two of three rules valid, Enforce mode and no firewall section. 2 <
                    // 3, so all three rules are rewritten, not only the missing one.
                    if (audit.ValidRules < RequiredRules.Length && ShouldEnsureRules(mode, validated?.Envelope.Policy.Firewall))
                    {
                        await RunPowerShellAsync(BuildEnsureScript(), stoppingToken);
                        logger.LogWarning("External file sharing firewall rules were written again. ValidBefore={Valid}/{Required}", audit.ValidRules, RequiredRules.Length);
                        // Reads again so that the logged and compared count reflects the rewritten
                        // rules.
                        audit = await ReadAuditSnapshotAsync(stoppingToken);
                    }
                    // The payload leaves out the observation time, so only a real change is logged.
                    var payload = new FirewallAuditPayload(audit.Runtime, audit.ValidRules);
                    if (payload != _lastAudit)
                        logger.LogInformation("External file sharing firewall state: {Runtime}, ValidRules={Valid}/{Required}", payload.Runtime, payload.ValidRules, RequiredRules.Length);
                    _lastAudit = payload;
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    auditError = exception.Message;
                    logger.LogWarning(exception, "External file sharing firewall rule check failed.");
                }
                // Runs every cycle whether or not the audit succeeded. With a null audit, the
                // status is "native" and the PowerShell count is 0.
                var comparison = await CompareWithNativeAsync(audit, auditError, stoppingToken);
                NativeFirewallShadowProbe.PublishComparison(comparison);
                // "matched" and "native" are published without a warning.
                if (comparison.Status is "mismatch" or "error")
                    logger.LogWarning("Firewall native shadow comparison {Status}. Native={Native}, PowerShell={PowerShell}, Error={Error}", comparison.Status, comparison.NativeRules, comparison.PowerShellRules, comparison.Error);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception exception) { logger.LogError(exception, "External file sharing firewall cycle failed."); }
            // Task.Delay sits outside the try, so cancelling stoppingToken throws out of the loop
            // and ends ExecuteAsync.
            await Task.Delay(CycleInterval, stoppingToken);
        }
    }

    /// <summary>
    /// Rules are written only under an effective Enforce policy; a policy without a firewall section
    /// keeps the built-in behaviour of ensuring them.
    /// </summary>
    internal static bool ShouldEnsureRules(EnforcementMode mode, FirewallProtectionPolicy? policy) =>
        mode == EnforcementMode.Enforce
        && (policy is null || (policy.Mode == ProtectionManagementMode.Enforce && policy.EnsureExternalFileSharingRules));

    /// <summary>
    /// Any failure of the native probe becomes an "error" comparison instead of propagating, so the
    /// publish step always gets a result.
    /// </summary>
    private async Task<NativeFirewallShadowComparison> CompareWithNativeAsync(FirewallAuditSnapshot? audit, string? auditError, CancellationToken ct)
    {
        try
        {
            var native = await _nativeProbe.RunAsync(NativeProbeTimeout, "Windows 방화벽 네이티브 검사", ct);
            return Compare(native, audit, DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // The native count is 0 and the PowerShell count comes from the audit, or 0 without
            // one. When the audit also failed, both messages are joined as "probe / audit".
            return new NativeFirewallShadowComparison("error", 0, audit?.ValidRules ?? 0, auditError is null ? exception.Message : $"{exception.Message} / {auditError}", DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Pure apart from the supplied time. MatchesPowerShell alone decides between matched and
    /// mismatch, and MatchingRuleShapes is reported as the native count either way.
    /// </summary>
    internal static NativeFirewallShadowComparison Compare(NativeFirewallShadowSnapshot native, FirewallAuditSnapshot? audit, DateTimeOffset now) =>
        audit is null
            ? new("native", native.MatchingRuleShapes, 0, null, now)
            : new(NativeFirewallShadowProbe.MatchesPowerShell(native, audit) ? "matched" : "mismatch", native.MatchingRuleShapes, audit.ValidRules, null, now);

    /// <summary>
    /// Counts required rules that are enabled, inbound, blocking, on the expected protocol and
    /// ports and not open to every address, together with the firewall service and profiles.
    /// </summary>
    internal static async Task<FirewallAuditSnapshot> ReadAuditSnapshotAsync(CancellationToken ct)
    {
        // Throws when PowerShell exits non-zero, which the caller treats as an audit failure.
        var output = await RunPowerShellAsync(BuildAuditScript(), ct);
        return ParseAuditSnapshot(output, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Expects one JSON object holding ValidRules, ServiceRunning, StartType and the three profile
    /// booleans. A missing property or a wrong value kind throws from GetProperty or the typed
    /// getter.
    /// </summary>
    internal static FirewallAuditSnapshot ParseAuditSnapshot(string json, DateTimeOffset observedAt)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Any StartType text other than these three maps to Unknown.
        var startMode = root.GetProperty("StartType").GetString() switch
        {
            "Automatic" => "Auto", "Manual" => "Manual", "Disabled" => "Disabled", _ => "Unknown"
        };
        return new FirewallAuditSnapshot(
            new FirewallRuntimeState(root.GetProperty("ServiceRunning").GetBoolean(), root.GetProperty("Domain").GetBoolean(),
                root.GetProperty("Private").GetBoolean(), root.GetProperty("Public").GetBoolean(), startMode),
            root.GetProperty("ValidRules").GetInt32(),
            observedAt);
    }

    /// <summary>
    /// For each required rule, the script looks up rules by exact display name and keeps the
    /// enabled inbound Block rules. Of those, it keeps rules whose port filter has the same
    /// protocol and the same sorted port list, and whose remote addresses are non-empty and exclude
    /// "Internet". If any survive, it increments $valid once. Doubled braces in the interpolated
    /// text become the literal braces of the script blocks.
    /// </summary>
    private static string BuildAuditScript() =>
        "$ErrorActionPreference='Stop';$valid=0;" +
        string.Concat(RequiredRules.Select(rule =>
            $"$r=@(Get-NetFirewallRule -DisplayName '{Quote(rule.Name)}' -ErrorAction SilentlyContinue|Where-Object {{$_.Enabled -eq 'True' -and $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block'}}|Where-Object {{" +
            $"$p=$_|Get-NetFirewallPortFilter;$a=@(($_|Get-NetFirewallAddressFilter).RemoteAddress);" +
            $"$p.Protocol -eq '{rule.Protocol}' -and ((@($p.LocalPort)|Sort-Object) -join ',') -eq '{CanonicalPorts(rule.Ports)}' -and $a.Count -gt 0 -and -not ($a -contains 'Internet')}});if($r.Count -gt 0){{$valid++}};")) +
        "$s=Get-Service MpsSvc;$f=@{};Get-NetFirewallProfile|ForEach-Object{$f[[string]$_.Name]=[string]$_.Enabled -eq 'True'};" +
        "[pscustomobject]@{ValidRules=$valid;ServiceRunning=([string]$s.Status -eq 'Running');StartType=[string]$s.StartType;" +
        "Domain=[bool]$f['Domain'];Private=[bool]$f['Private'];Public=[bool]$f['Public']}|ConvertTo-Json -Compress";

    /// <summary>
    /// Deletes every rule with each name before creating it, so duplicates or altered copies do not
    /// remain. The ports are expanded into a PowerShell array, so the UDP entry becomes -LocalPort
    /// @('137','138') on all profiles.
    /// </summary>
    private static string BuildEnsureScript() =>
        "$ErrorActionPreference='Stop';$remote=@('" + string.Join("','", ExternalRemoteAddresses.Split(',')) + "');" +
        string.Concat(RequiredRules.Select(rule =>
            $"Get-NetFirewallRule -DisplayName '{Quote(rule.Name)}' -ErrorAction SilentlyContinue|Remove-NetFirewallRule;" +
            $"New-NetFirewallRule -DisplayName '{Quote(rule.Name)}' -Direction Inbound -Action Block -Enabled True -Profile Any " +
            $"-Protocol {rule.Protocol} -LocalPort @('{string.Join("','", rule.Ports.Split(','))}') -RemoteAddress $remote|Out-Null;"));

    /// <summary>
    /// Splits, trims, drops empty entries and sorts, so " 138,137" and "137,138" both give
    /// "137,138". That is the form the audit script compares against its sorted, comma-joined
    /// LocalPort list.
    /// </summary>
    private static string CanonicalPorts(string ports) =>
        string.Join(",", ports.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Doubles single quotes, the escape inside PowerShell single-quoted strings, so a name
    /// containing an apostrophe stays one literal.
    /// </summary>
    private static string Quote(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    private static async Task<string> RunPowerShellAsync(string script, CancellationToken ct)
    {
        // Output is captured and no window is created. ArgumentList passes the whole script as one
        // separately quoted -Command argument.
        var start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("powershell.exe could not be started.");
        // Both streams are read concurrently before waiting for exit, so a full stderr or stdout
        // pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        // A non-zero exit throws with the trimmed stderr. On success, stdout is returned untrimmed
        // for JSON parsing.
        if (process.ExitCode != 0) throw new InvalidOperationException($"PowerShell firewall command failed ({process.ExitCode}): {(await error).Trim()}");
        return await output;
    }
}
