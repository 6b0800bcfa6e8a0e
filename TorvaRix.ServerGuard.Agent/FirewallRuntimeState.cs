/*
 * Records hold the firewall service state, its start mode and each profile's enable flag, plus a
 * count of valid rules.
 */
namespace TorvaRix.ServerGuard.Agent;

internal sealed record FirewallRuntimeState(
    bool ServiceRunning,
    bool DomainEnabled,
    bool PrivateEnabled,
    bool PublicEnabled,
    string ServiceStartMode = "Unknown");

/// <summary>
/// The snapshot adds when the state was observed; the payload leaves that time out.
/// </summary>
internal sealed record FirewallAuditSnapshot(
    FirewallRuntimeState Runtime,
    int ValidRules,
    DateTimeOffset ObservedAt);

internal sealed record FirewallAuditPayload(
    FirewallRuntimeState Runtime,
    int ValidRules);
