/*
 * Immutable policy with enforcement mode, allowed management IPs, protected TCP ports and a
 * signature.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record GuardPolicy(
    string Version,
    EnforcementMode Mode,
    IReadOnlyList<string> AllowedManagementIps,
    IReadOnlyList<int> ProtectedTcpPorts,
    DateTimeOffset IssuedAt,
    string Signature);
