namespace TorvaRix.ServerGuard.Core;

/// <summary>Guard policy document applied to the local server.</summary>
public sealed record GuardPolicyDocument(
    string Version,
    EnforcementMode Mode,
    IReadOnlyList<string> AllowedManagementIps,
    IReadOnlyList<int> ProtectedTcpPorts,
    int AuditFailureThreshold,
    int AuditFailureWindowMinutes,
    int TemporaryBlockHours,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt,
    bool AutoRemediateAuditPolicy = false,
    IReadOnlyList<string>? AllowedInteractiveAccountSids = null,
    bool AlertOnUnauthorizedInteractiveLogon = true,
    int PolicySchemaVersion = 1,
    FirewallProtectionPolicy? Firewall = null,
    DefenderProtectionPolicy? Defender = null,
    ProtectionNotificationPolicy? ProtectionNotifications = null,
    RdpProtectionPolicy? Rdp = null,
    TrustedProcessPolicy? TrustedProcesses = null);
