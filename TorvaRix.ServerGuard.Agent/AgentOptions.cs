using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Audit defense settings used only while no validated central policy is saved. The defaults are
/// the built-in policy's (builtin-enforce-1) and match what the Tray shows when it has no policy.
/// </summary>
internal sealed class ProtectionOptions
{
    public EnforcementMode Mode { get; set; } = EnforcementMode.Enforce;
    public int AuditFailureThreshold { get; set; } = 10;
    public int AuditFailureWindowMinutes { get; set; } = 5;
    public int TemporaryBlockHours { get; set; } = 24;
}

/// <summary>
/// Ransomware watch settings. The worker clamps WindowSeconds, ChangeThreshold and
/// BurstObservationRecoverySeconds to safe ranges, so the values here are only starting points.
/// </summary>
internal sealed class RansomwareProtectionOptions
{
    public bool Enabled { get; set; } = true;
    public string[] ProtectedFolders { get; set; } = [];
    public bool AutoDiscoverFixedDrives { get; set; } = true;
    // The product and its patch tool live under this vendor folder on each fixed drive.
    public string[] ProtectedFolderNames { get; set; } = ["ELVATRO"];
    public string CanaryFileName { get; set; } = "~TorvaRixServerGuard.canary.txt";
    public bool TerminateOnCanaryAccess { get; set; } = true;
    public string[] AllowedProcessNames { get; set; } = [];
    public int WindowSeconds { get; set; } = 30;
    public int ChangeThreshold { get; set; } = 200;
    public int BurstObservationRecoverySeconds { get; set; } = 300;
}

/// <summary>
/// One failed remote logon read from the Security log. RecordId is 0 when the event has none.
/// </summary>
internal sealed record AuditFailureObservation(
    long RecordId,
    DateTimeOffset OccurredAt,
    string IpAddress,
    string? UserName,
    string? LogonType,
    string? Status,
    bool CredentialValidationMatched);

/// <summary>
/// Outcome of the last create/verify/remove self-test of a native IP block rule.
/// </summary>
internal sealed record IpBlockWriteProbe(DateTimeOffset CheckedAt, bool Succeeded, string? Error);

/// <summary>
/// What the native Windows Firewall read found for the required file sharing rules.
/// </summary>
internal sealed record NativeFirewallShadowSnapshot(FirewallRuntimeState Runtime, int MatchingRuleShapes, int FoundRules);

/// <summary>
/// Status is native (only the native read succeeded), matched, mismatch or error.
/// </summary>
internal sealed record NativeFirewallShadowComparison(string Status, int NativeRules, int PowerShellRules, string? Error, DateTimeOffset CheckedAt);
