using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

internal sealed class RansomwareProtectionWorker : BackgroundService
{
    internal static readonly TimeSpan SupplementalAuditInterval = TimeSpan.FromSeconds(5);
    private readonly RansomwareProtectionOptions _options;
    private readonly FileChangeBurstTracker _tracker = new();
    private readonly ConcurrentQueue<(string Path, DateTimeOffset At)> _changes = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly ILogger<RansomwareProtectionWorker> _logger;
    private readonly CentralManagementClient _central;
    private readonly ActivePolicyProvider _activePolicy;
    private readonly HashSet<long> _seenAuditRecords = [];
    private readonly string[] _operationalExclusions;
    private List<QuarantinedProcess> _quarantined = [];
    private const string FileSystemAuditGuid = "{0CCE921D-69AE-11D9-BED3-505054503030}";
    private const string RulePrefix = "TorvaRix Server Guard - Quarantine - ";
    private DateTimeOffset _lastAlertAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastFileChangeAt = DateTimeOffset.MinValue;
    private bool _burstObservationActive;
    private bool _criticalDetectionActive;
    private DateTimeOffset _nextCentralRemediationPollAt = DateTimeOffset.MinValue;
    private DateTimeOffset _nextEvidenceFlushAt = DateTimeOffset.MinValue;
    private List<CompletedTrustedProcessRemediation> _completedRemediations = [];
    private const string ApprovedSuPatchSha256 =
        "E91B94BA7E718D16F6A6D329D702DCDF89385C7C9BC8C8EBE075793F492283D3";

    public RansomwareProtectionWorker(
        ILogger<RansomwareProtectionWorker> logger,
        CentralManagementClient central,
        ActivePolicyProvider activePolicy,
        IOptions<RansomwareProtectionOptions> options)
    { _logger = logger; _central = central; _activePolicy = activePolicy; _options = options.Value;
        _operationalExclusions = BuildOperationalExclusions(
            ProductLogPaths.ProductDirectory,
            ManagementRegistrationStore.DefaultDirectory,
            AppContext.BaseDirectory);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled) return;
        string[] folders = [];
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                folders = DiscoverProtectedFolders(_options, GetFixedDriveRoots(), Directory.Exists);
                _quarantined = [.. await QuarantinedProcessStore.LoadAsync(stoppingToken)];
                _completedRemediations = [.. await TrustedProcessRemediationStateStore.LoadAsync(stoppingToken)];
                await ReleaseBootstrapSuPatchQuarantinesAsync(stoppingToken);
                await EnsureQuarantineEvidenceQueuedAsync(stoppingToken);
                if (folders.Length > 0) await EnableFileAuditingAsync(stoppingToken);
                foreach (string folder in folders) StartWatcher(folder);
                await SaveStateAsync(
                    folders,
                    folders.Length == 0 ? "unconfigured" : "protected",
                    0,
                    null,
                    folders.Length == 0
                        ? "보호할 폴더가 존재하지 않습니다. 설정에서 보호 폴더를 지정하세요."
                        : "보호 폴더 실시간 감시 및 프로세스 격리 준비 완료",
                    stoppingToken);
                break;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ransomware protection initialization failed; retrying.");
                foreach (FileSystemWatcher watcher in _watchers) watcher.Dispose();
                _watchers.Clear();
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ProcessCanaryAuditEventsAsync(folders, stoppingToken);
                if (DateTimeOffset.UtcNow >= _nextCentralRemediationPollAt)
                {
                    _nextCentralRemediationPollAt = DateTimeOffset.UtcNow.AddSeconds(15);
                    await ProcessCentralRemediationAsync(stoppingToken);
                }
                if (DateTimeOffset.UtcNow >= _nextEvidenceFlushAt)
                {
                    _nextEvidenceFlushAt = DateTimeOffset.UtcNow.AddSeconds(15);
                    await FlushQuarantineEvidenceOutboxAsync(stoppingToken);
                }
                await EnforceQuarantineAsync(stoppingToken);
                while (_changes.TryDequeue(out (string Path, DateTimeOffset At) change))
                {
                    int count = _tracker.Record(change.At, TimeSpan.FromSeconds(Math.Clamp(_options.WindowSeconds, 5, 300)));
                    if (count >= Math.Clamp(_options.ChangeThreshold, 10, 10000))
                    {
                        await ReportBurstObservationAsync(folders, change.Path, count, "단시간 대량 파일 변경", false, null, stoppingToken);
                        _tracker.Clear();
                    }
                }
                if (_burstObservationActive
                    && !_criticalDetectionActive
                    && ShouldRecoverBurst(
                        _lastFileChangeAt,
                        DateTimeOffset.UtcNow,
                        TimeSpan.FromSeconds(Math.Clamp(_options.BurstObservationRecoverySeconds, 30, 3600))))
                {
                    _burstObservationActive = false;
                    await SaveStateAsync(
                        folders,
                        "protected",
                        0,
                        null,
                        "대량 파일 변경이 멈춰 정상 감시 상태로 자동 복구되었습니다.",
                        stoppingToken);
                }
                if (_seenAuditRecords.Count > 10000) _seenAuditRecords.Clear();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogError(ex, "Ransomware protection cycle failed."); }
            // A stop during the pause still reaches the watcher disposal below.
            try { await Task.Delay(SupplementalAuditInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
        foreach (FileSystemWatcher watcher in _watchers) watcher.Dispose();
    }

    internal static string[] DiscoverProtectedFolders(
        RansomwareProtectionOptions options,
        IEnumerable<string> fixedDriveRoots,
        Func<string, bool> directoryExists)
    {
        List<string> candidates = options.ProtectedFolders
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(Path.GetFullPath)
            .ToList();
        if (options.AutoDiscoverFixedDrives)
        {
            string[] names = options.ProtectedFolderNames
                .Where(IsSafeFolderName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            foreach (string root in fixedDriveRoots.Where(x => !string.IsNullOrWhiteSpace(x)))
                foreach (string name in names)
                    candidates.Add(Path.Combine(root, name));
        }
        return candidates.Where(directoryExists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static IEnumerable<string> GetFixedDriveRoots() => DriveInfo.GetDrives()
        .Where(x => x.DriveType == DriveType.Fixed && x.IsReady)
        .Select(x => x.RootDirectory.FullName);

    private static bool IsSafeFolderName(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':']) < 0
        && value != "." && value != "..";

    private void StartWatcher(string folder)
    {
        string canary = Path.Combine(folder, _options.CanaryFileName);
        if (!File.Exists(canary))
            File.WriteAllText(canary, "TorvaRix Server Guard ransomware detection file. Do not edit or delete.");
        ConfigureCanaryAudit(canary);
        FileSystemWatcher watcher = new(folder)
        {
            IncludeSubdirectories = true, EnableRaisingEvents = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        watcher.Changed += OnChange; watcher.Created += OnChange; watcher.Deleted += OnChange;
        watcher.Renamed += (_, e) => Queue(e.FullPath);
        watcher.Error += (_, e) => _logger.LogError(e.GetException(), "Ransomware folder watcher failed. Folder={Folder}", folder);
        _watchers.Add(watcher);
    }

    private static void ConfigureCanaryAudit(string path)
    {
        // Use SACL/resource auditing only.
        FileInfo info = new(path);
        FileSecurity security = info.GetAccessControl(AccessControlSections.Audit);
        SecurityIdentifier everyone = new(WellKnownSidType.WorldSid, null);
        // Raise only mutation events.
        security.AddAuditRule(new FileSystemAuditRule(
            everyone,
            FileSystemRights.CreateFiles | FileSystemRights.AppendData
                | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete,
            AuditFlags.Success));
        info.SetAccessControl(security);
    }

    private async Task ProcessCanaryAuditEventsAsync(string[] folders, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows() || folders.Length == 0) return;
        EventLogQuery query = new(
            "Security",
            PathType.LogName,
            "*[System[(EventID=4663)]]")
        { ReverseDirection = true };
        using EventLogReader reader = new(query);
        for (int i = 0; i < 200; i++)
        {
            using EventRecord? record = reader.ReadEvent();
            if (record?.TimeCreated is null) break;
            DateTimeOffset created = new(record.TimeCreated.Value);
            if (created < DateTimeOffset.Now.AddMinutes(-2)) break;
            long id = record.RecordId ?? 0;
            if (!_seenAuditRecords.Add(id)) continue;
            Dictionary<string, string> fields = ParseEventFields(record.ToXml());
            if (!fields.TryGetValue("ObjectName", out string? objectName)
                || !Path.GetFileName(objectName).Equals(_options.CanaryFileName, StringComparison.OrdinalIgnoreCase))
                continue;
            fields.TryGetValue("ProcessName", out string? processPath);
            fields.TryGetValue("ProcessId", out string? processIdText);
            int processId = ParseProcessId(processIdText);
            // A failed handling is read again in the next cycle instead of counting as seen.
            try { await HandleCanaryAccessAsync(folders, objectName, processPath, processId, ct); }
            catch { _seenAuditRecords.Remove(id); throw; }
        }
    }

    private async Task HandleCanaryAccessAsync(string[] folders, string canary, string? processPath, int processId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(processPath) || IsAllowedByName(processPath)) return;
        // A process that has already exited (or whose PID now belongs to another program) is not
        // killed, but its executable is still quarantined and reported.
        bool liveProcessMatches = VerifyLiveProcess(processId, processPath);
        string sha = await HashAsync(processPath, ct);
        // Resolve the complete policy decision before applying any process
        // termination or firewall enforcement.
        if (await IsTrustedProcessAsync(processPath, sha, ct)) return;
        bool terminated = false;
        if (_options.TerminateOnCanaryAccess && liveProcessMatches)
        {
            using Process process = Process.GetProcessById(processId);
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(ct);
            terminated = true;
        }
        string rule = RulePrefix + Guid.NewGuid().ToString("N");
        await RunNetshAsync($"advfirewall firewall add rule name=\"{rule}\" dir=out action=block program=\"{processPath}\" enable=yes profile=any", ct);
        QuarantinedProcess quarantine = new(
            Guid.NewGuid().ToString("N"),
            processPath,
            sha,
            processId,
            "미끼 파일 변조",
            DateTimeOffset.UtcNow,
            rule,
            true);
        _quarantined.Add(quarantine);
        await QuarantinedProcessStore.SaveAsync(_quarantined, ct);
        await QuarantineEvidenceOutboxStore.EnqueueAsync(new(
            "quarantine-created-" + quarantine.Id,
            "created",
            quarantine.Id,
            quarantine.ProcessPath,
            quarantine.Sha256,
            quarantine.ProcessId,
            quarantine.Reason,
            quarantine.QuarantinedAt,
            quarantine.FirewallRuleName,
            true), ct: ct);
        _criticalDetectionActive = true;
        await ReportDetectionAsync(folders, canary, 1, "미끼 파일 변조", terminated, $"{processPath} (PID {processId}, SHA-256 {sha})", ct);
    }

    private bool IsAllowedByName(string processPath)
    {
        var name = Path.GetFileName(processPath);
        if (_options.AllowedProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
        var self = Environment.ProcessPath;
        return self is not null && Path.GetFullPath(self).Equals(Path.GetFullPath(processPath), StringComparison.OrdinalIgnoreCase);
    }

    // The patch agent is trusted only by its exact SHA-256 together with
    // its install location under the vendor folder on a local drive.
    internal static bool IsApprovedSuPatch(string processPath, string sha256) =>
        sha256.Equals(ApprovedSuPatchSha256, StringComparison.OrdinalIgnoreCase)
        && IsApprovedSuPatchPath(processPath);

    internal static bool IsApprovedSuPatchPath(string processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath)
            || !Path.GetFileName(processPath).Equals("SU-Patch.exe", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            string path = Path.GetFullPath(processPath).Replace('/', '\\');
            string? root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                return false; // Network (UNC) paths are rejected.
            string remainder = path[root.Length..];
            return remainder.StartsWith(@"ELVATRO\", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> IsTrustedProcessAsync(string processPath, string sha256, CancellationToken ct)
    {
        TrustedProcessEvaluation evaluation =
            await EvaluateTrustedProcessAsync(processPath, sha256, ct);
        if (!evaluation.Trusted)
            return false;
        _logger.LogInformation(
            "Canary access allowed by trusted-process policy. RuleId={RuleId}, Path={Path}, Sha256={Sha256}",
            evaluation.RuleId,
            processPath,
            sha256);
        return true;
    }

    private async Task<TrustedProcessEvaluation> EvaluateTrustedProcessAsync(
        string processPath,
        string sha256,
        CancellationToken ct)
    {
        TrustedProcessEvaluation evaluation = await _activePolicy.EvaluateAsync(
            processPath,
            sha256,
            ct: ct);
        if (evaluation.Trusted)
            return evaluation;

        return IsApprovedSuPatch(processPath, sha256)
            ? new TrustedProcessEvaluation(
                true, "bootstrap-su-patch-sha", "bootstrap-rule-match")
            : evaluation;
    }

    private async Task ReleaseBootstrapSuPatchQuarantinesAsync(CancellationToken ct)
    {
        QuarantinedProcess[] approved = [.. _quarantined
            .Where(entry => IsApprovedSuPatch(entry.ProcessPath, entry.Sha256))];
        if (approved.Length == 0)
            return;

        foreach (QuarantinedProcess entry in approved)
        {
            await QuarantineEvidenceOutboxStore.EnqueueAsync(new(
                "quarantine-created-" + entry.Id,
                "created",
                entry.Id,
                entry.ProcessPath,
                entry.Sha256,
                entry.ProcessId,
                entry.Reason,
                entry.QuarantinedAt,
                entry.FirewallRuleName,
                entry.Active), ct: ct);
            await DeleteFirewallRuleIfPresentAsync(entry.FirewallRuleName, ct);
            await QuarantineEvidenceOutboxStore.EnqueueAsync(new(
                "quarantine-status-bootstrap-release-" + entry.Id,
                "status",
                entry.Id,
                null,
                null,
                null,
                null,
                DateTimeOffset.UtcNow,
                null,
                false,
                "released",
                "released",
                "고정 SHA 부트스트랩 오탐 자동 복구"), ct: ct);
            _quarantined.Remove(entry);
            _logger.LogWarning(
                "Released bootstrap false-positive SU-Patch quarantine. Path={Path}, Sha256={Sha256}",
                entry.ProcessPath,
                entry.Sha256);
        }
        await QuarantinedProcessStore.SaveAsync(_quarantined, ct);
    }

    private async Task ProcessCentralRemediationAsync(CancellationToken ct)
    {
        ManagementRegistration? registration =
            await ManagementRegistrationStore.LoadAsync(cancellationToken: ct);
        if (registration is null) return;
        TrustedProcessRemediationCommand? command;
        try
        {
            using CancellationTokenSource pollTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            pollTimeout.CancelAfter(TimeSpan.FromSeconds(3));
            command = await _central.GetNextTrustedProcessRemediationAsync(registration, pollTimeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug("Trusted process remediation poll timed out.");
            return;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "Trusted process remediation poll is unavailable.");
            return;
        }
        if (command is null) return;
        if (string.IsNullOrWhiteSpace(command.Id) || string.IsNullOrWhiteSpace(command.IdempotencyKey))
        {
            _logger.LogWarning("Rejected malformed trusted process remediation command.");
            return;
        }
        if (_completedRemediations.Any(entry => entry.IdempotencyKey.Equals(command.IdempotencyKey, StringComparison.Ordinal)))
        {
            try
            {
                using CancellationTokenSource resultTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                resultTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                await _central.ReportTrustedProcessRemediationAsync(
                    registration, command.Id,
                    new("succeeded", "이미 적용된 멱등 명령입니다.", "already-applied", "already-applied"),
                    resultTimeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (HttpRequestException) { }
            return;
        }
        try
        {
            if (command.Action is not ("release-quarantine" or "release-firewall" or "release-both"))
                throw new InvalidDataException("지원하지 않는 복구 명령입니다.");
            IReadOnlyList<string> evidenceIds = command.EvidenceIds ?? [];
            if (evidenceIds.Count == 0 || evidenceIds.Count > 100
                || evidenceIds.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException("복구 명령에는 정확한 격리 증거 ID가 필요합니다.");
            QuarantinedProcess[] candidates = [.. _quarantined
                .Where(entry => evidenceIds.Contains(entry.Id, StringComparer.OrdinalIgnoreCase))];
            List<QuarantinedProcess> matched = [];
            foreach (QuarantinedProcess entry in candidates)
            {
                TrustedProcessEvaluation evaluation =
                    await _activePolicy.EvaluateAsync(entry.ProcessPath, entry.Sha256, ct: ct);
                if (evaluation.Trusted
                    && evaluation.RuleId.Equals(command.RuleId, StringComparison.OrdinalIgnoreCase))
                    matched.Add(entry);
            }
            bool releaseFirewall = command.Action is "release-firewall" or "release-both";
            bool releaseQuarantine = command.Action is "release-quarantine" or "release-both";
            if (releaseFirewall)
                foreach (QuarantinedProcess entry in matched)
                    await DeleteFirewallRuleIfPresentAsync(entry.FirewallRuleName, ct);
            if (releaseQuarantine)
            {
                foreach (QuarantinedProcess entry in matched) _quarantined.Remove(entry);
                await QuarantinedProcessStore.SaveAsync(_quarantined, ct);
            }
            foreach (QuarantinedProcess entry in matched)
                await QuarantineEvidenceOutboxStore.EnqueueAsync(new(
                    "quarantine-status-" + command.Id + "-" + entry.Id,
                    "status",
                    entry.Id,
                    null,
                    null,
                    null,
                    null,
                    DateTimeOffset.UtcNow,
                    null,
                    !releaseQuarantine,
                    releaseQuarantine ? "released" : "not-requested",
                    releaseFirewall ? "released" : "not-requested",
                    "중앙 복구 명령 " + command.Id + " 처리"), ct: ct);
            _completedRemediations.Add(new(
                command.IdempotencyKey,
                command.Id,
                DateTimeOffset.UtcNow));
            _completedRemediations = [.. _completedRemediations
                .Where(entry => entry.CompletedAt > DateTimeOffset.UtcNow.AddDays(-90))
                .OrderByDescending(entry => entry.CompletedAt)
                .Take(500)];
            await TrustedProcessRemediationStateStore.SaveAsync(_completedRemediations, ct);
            try
            {
                using CancellationTokenSource resultTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                resultTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                await _central.ReportTrustedProcessRemediationAsync(
                    registration, command.Id,
                    new("succeeded", matched.Count == 0
                            ? "일치하는 활성 격리 증거가 없어 멱등 성공으로 처리했습니다."
                            : $"서명 정책과 일치하는 격리 {matched.Count}건을 처리했습니다.",
                        releaseQuarantine ? "released" : "not-requested",
                        releaseFirewall ? "released" : "not-requested"),
                    resultTimeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("Trusted process remediation succeeded locally but result reporting timed out. CommandId={CommandId}", command.Id);
            }
            catch (HttpRequestException resultEx)
            {
                _logger.LogWarning(
                    resultEx,
                    "Trusted process remediation succeeded locally but result reporting failed. CommandId={CommandId}",
                    command.Id);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Trusted process remediation failed. CommandId={CommandId}", command.Id);
            try
            {
                using CancellationTokenSource resultTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                resultTimeout.CancelAfter(TimeSpan.FromSeconds(3));
                await _central.ReportTrustedProcessRemediationAsync(
                    registration, command.Id,
                    new("failed", ex.Message, "failed", "failed"),
                    resultTimeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (Exception resultEx)
            {
                _logger.LogWarning(
                    resultEx,
                    "Trusted process remediation failure could not be reported. CommandId={CommandId}",
                    command.Id);
            }
        }
    }

    private async Task EnsureQuarantineEvidenceQueuedAsync(CancellationToken ct)
    {
        foreach (QuarantinedProcess entry in _quarantined)
            await QuarantineEvidenceOutboxStore.EnqueueAsync(new(
                "quarantine-created-" + entry.Id,
                "created",
                entry.Id,
                entry.ProcessPath,
                entry.Sha256,
                entry.ProcessId,
                entry.Reason,
                entry.QuarantinedAt,
                entry.FirewallRuleName,
                entry.Active), ct: ct);
    }

    private async Task FlushQuarantineEvidenceOutboxAsync(CancellationToken ct)
    {
        ManagementRegistration? registration =
            await ManagementRegistrationStore.LoadAsync(cancellationToken: ct);
        if (registration is null) return;
        IReadOnlyList<QuarantineEvidenceOutboxItem> outbox =
            await QuarantineEvidenceOutboxStore.LoadAsync(ct: ct);
        QuarantineEvidenceOutboxItem? item = outbox
            .OrderBy(entry => entry.OccurredAt)
            .FirstOrDefault();
        if (item is null) return;
        try
        {
            using CancellationTokenSource sendTimeout =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            sendTimeout.CancelAfter(TimeSpan.FromSeconds(3));
            if (item.EventType == "created")
            {
                await _central.ReportQuarantineEvidenceAsync(
                    registration,
                    new(
                        item.EvidenceId,
                        item.ProcessPath!,
                        item.Sha256!,
                        item.ProcessId,
                        item.Reason!,
                        item.OccurredAt,
                        item.FirewallRuleName!,
                        item.Active),
                    sendTimeout.Token);
            }
            else
            {
                await _central.ReportQuarantineEvidenceStatusAsync(
                    registration,
                    item.EvidenceId,
                    new(
                        item.Active,
                        item.QuarantineReleaseStatus!,
                        item.FirewallReleaseStatus!,
                        item.Detail,
                        item.OccurredAt),
                    sendTimeout.Token);
            }
            await QuarantineEvidenceOutboxStore.MarkDeliveredAsync(item.DeliveryId, ct: ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug("Quarantine evidence delivery timed out.");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "Quarantine evidence endpoint is unavailable.");
        }
    }

    private static async Task DeleteFirewallRuleIfPresentAsync(string ruleName, CancellationToken ct)
    {
        var show = await RunProcessAsync(
            "netsh.exe", $"advfirewall firewall show rule name=\"{ruleName}\"", ct);
        if (show.ExitCode != 0)
        {
            if (IsFirewallRuleNotFound(show.StdOut, show.StdErr))
                return;
            throw new InvalidOperationException(
                "방화벽 격리 규칙 상태 확인 실패: " + show.StdErr);
        }
        await RunNetshAsync($"advfirewall firewall delete rule name=\"{ruleName}\"", ct);
        var verify = await RunProcessAsync(
            "netsh.exe", $"advfirewall firewall show rule name=\"{ruleName}\"", ct);
        if (verify.ExitCode == 0
            || !IsFirewallRuleNotFound(verify.StdOut, verify.StdErr))
            throw new InvalidOperationException("방화벽 격리 규칙 삭제를 확인하지 못했습니다.");
    }

    internal static bool IsFirewallRuleNotFound(string output, string error)
    {
        string combined = output + "\n" + error;
        return combined.Contains("No rules match", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("No rule matches", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("일치하는 규칙이 없습니다", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("규칙이 없습니다", StringComparison.OrdinalIgnoreCase);
    }

    private static bool VerifyLiveProcess(int pid, string expectedPath)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            return process.MainModule?.FileName.Equals(expectedPath, StringComparison.OrdinalIgnoreCase) == true;
        }
        catch { return false; }
    }

    private async Task EnforceQuarantineAsync(CancellationToken ct)
    {
        QuarantinedProcess[] active = [.. _quarantined.Where(x => x.Active)];
        if (active.Length == 0) return;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
            string? path;
            try { path = process.MainModule?.FileName; }
            catch { continue; }
            if (path is null) continue;
            QuarantinedProcess[] matches = [.. active.Where(x => x.ProcessPath.Equals(path, StringComparison.OrdinalIgnoreCase))];
            if (matches.Length == 0) continue;
            string hash = await HashAsync(path, ct);
            QuarantinedProcess[] matchingHashes = [.. matches.Where(x => x.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase))];
            if (matchingHashes.Length == 0) continue;
            if (await IsTrustedProcessAsync(path, hash, ct)) continue;
            if (matchingHashes.Length != 0)
                try { process.Kill(entireProcessTree: true); }
                catch (Exception ex) { _logger.LogWarning(ex, "Quarantined process could not be stopped. PID={Pid}", process.Id); }
            }
        }
    }

    private async Task ReportDetectionAsync(string[] folders, string path, int count, string reason, bool terminated, string? evidence, CancellationToken ct)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string message = $"{reason}: {path}{(evidence is null ? "" : " | " + evidence)}";
        await SaveStateAsync(folders, "detected", count, now, message, ct);
        _logger.LogCritical("Possible ransomware activity. Reason={Reason}, Path={Path}, Count={Count}", reason, path, count);
        if (now - _lastAlertAt < TimeSpan.FromMinutes(1)) return;
        _lastAlertAt = now;
        ManagementRegistration? registration = await ManagementRegistrationStore.LoadAsync(cancellationToken: ct);
        if (registration is not null)
            await _central.SendAlertAsync(registration, new("critical",
                terminated ? "랜섬웨어 의심 프로세스 자동 격리" : "랜섬웨어 의심 행위 감지",
                $"원인: {reason}\n경로: {path}\n변경 수: {count}\n프로세스 종료: {(terminated ? "완료" : "미수행")}\n증거: {evidence ?? "파일 변경 이벤트"}"), ct);
    }

    private async Task ReportBurstObservationAsync(
        string[] folders,
        string path,
        int count,
        string reason,
        bool terminated,
        string? evidence,
        CancellationToken ct)
    {
        _burstObservationActive = true;
        evidence ??= await FindActiveSuPatchEvidenceAsync(path, ct);
        string message =
            $"정상 패치일 수 있는 단시간 대량 파일 변경을 관찰 중입니다: {path} | 변경 수: {count}"
            + (evidence is null
                ? string.Empty
                : " | 패치 실행 연관 확인(직접 파일 I/O 증명 아님): " + evidence);
        await SaveStateAsync(
            folders, "observed", count, DateTimeOffset.UtcNow, message, ct);
        if (evidence is null)
            _logger.LogWarning(
                "High-volume file change observed without canary/process evidence. Path={Path}, Count={Count}",
                path,
                count);
        else
            _logger.LogInformation(
                "High-volume file change correlated with active approved SU-Patch process. Path={Path}, Count={Count}, Evidence={Evidence}",
                path,
                count,
                evidence);
    }

    private async Task<string?> FindActiveSuPatchEvidenceAsync(
        string changedPath,
        CancellationToken ct)
    {
        if (!changedPath.Replace('/', '\\').Contains(
                @"\Su-Patch\", StringComparison.OrdinalIgnoreCase))
            return null;
        foreach (Process process in Process.GetProcessesByName("SU-Patch"))
        {
            using (process)
            {
            try
            {
                string? processPath = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
                    continue;
                string hash = await HashAsync(processPath, ct);
                TrustedProcessEvaluation evaluation =
                    await EvaluateTrustedProcessAsync(processPath, hash, ct);
                if (!evaluation.Trusted)
                    continue;
                return $"SU-Patch.exe PID {process.Id}, "
                    + $"승인 규칙 {evaluation.RuleId}, "
                    + $"SHA-256 {hash[..Math.Min(12, hash.Length)]}..., "
                    + $"실행 경로 {processPath}";
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or IOException
                or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                // The probe is advisory. A process may exit or be protected
                // while enumerating; continue with the remaining candidates.
                _logger.LogDebug(
                    ex,
                    "Active SU-Patch correlation probe could not inspect PID={Pid}.",
                    process.Id);
            }
        }
        }
        return null;
    }

    internal static bool ShouldRecoverBurst(
        DateTimeOffset lastChange,
        DateTimeOffset now,
        TimeSpan quietPeriod) =>
        lastChange != DateTimeOffset.MinValue && now - lastChange >= quietPeriod;

    internal static Dictionary<string, string> ParseEventFields(string xml) => XDocument.Parse(xml)
        .Descendants().Where(x => x.Name.LocalName == "Data" && x.Attribute("Name") is not null)
        .ToDictionary(x => x.Attribute("Name")!.Value, x => x.Value, StringComparer.OrdinalIgnoreCase);

    internal static int ParseProcessId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return -1;
        return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(value[2..], 16)
            : int.TryParse(value, out int parsed) ? parsed : -1;
    }

    private void OnChange(object sender, FileSystemEventArgs e)
    {
        if (Path.GetFileName(e.FullPath).Equals(_options.CanaryFileName, StringComparison.OrdinalIgnoreCase)) return;
        Queue(e.FullPath);
    }

    private void Queue(string path)
    {
        if (IsExcludedOperationalPath(path, _operationalExclusions)) return;
        var now = DateTimeOffset.UtcNow; _lastFileChangeAt = now; _changes.Enqueue((path, now));
    }

    internal static string[] BuildOperationalExclusions(
        string productDirectory,
        string stateDirectory,
        string runtimeDirectory)
    {
        // Only exclude directories whose writes always occur because this
        // agent is performing maintenance.
        return new[]
        {
            Path.Combine(Path.GetFullPath(productDirectory), "Logs"),
            Path.GetFullPath(stateDirectory),
            Path.GetFullPath(runtimeDirectory),
        }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static bool IsExcludedOperationalPath(
        string path,
        IEnumerable<string> excludedRoots)
    {
        string fullPath = Path.GetFullPath(path);
        return excludedRoots.Any(root =>
            IsSameOrDescendant(fullPath, Path.GetFullPath(root)));
    }

    private static bool IsSameOrDescendant(string path, string root)
    {
        string normalizedRoot = root.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return path.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(
                normalizedRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(
                normalizedRoot + Path.AltDirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true);
        byte[] hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash);
    }

    private static async Task EnableFileAuditingAsync(CancellationToken ct)
    {
        var result = await RunProcessAsync("auditpol.exe", $"/set /subcategory:{FileSystemAuditGuid} /success:enable", ct);
        if (result.ExitCode != 0) throw new InvalidOperationException("파일 시스템 감사 활성화 실패: " + result.StdErr);
    }
    private static async Task RunNetshAsync(string arguments, CancellationToken ct)
    {
        var result = await RunProcessAsync("netsh.exe", arguments, ct);
        if (result.ExitCode != 0) throw new InvalidOperationException("프로세스 네트워크 격리 실패: " + result.StdErr);
    }
    private static async Task<(int ExitCode, string StdOut, string StdErr)> RunProcessAsync(string file, string arguments, CancellationToken ct)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }) ?? throw new InvalidOperationException(file + "을 시작할 수 없습니다.");
        var output = process.StandardOutput.ReadToEndAsync(ct); var error = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct); return (process.ExitCode, await output, await error);
    }
    private static Task SaveStateAsync(string[] folders, string status, int count, DateTimeOffset? detection, string detail, CancellationToken ct) =>
        RansomwareProtectionStateStore.SaveAsync(new RansomwareProtectionState(status, folders, count, DateTimeOffset.UtcNow, detection, detail), ct);
}
