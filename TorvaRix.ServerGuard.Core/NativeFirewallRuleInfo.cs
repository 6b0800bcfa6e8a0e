/*
 * Immutable description of one firewall rule; apart from the Enabled flag, every field, including
 * ports and addresses, is held as text.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record NativeFirewallRuleInfo(
    string Name,
    string Description,
    bool Enabled,
    string Direction,
    string Action,
    string Profiles,
    string LocalAddresses,
    string RemoteAddresses,
    string Protocol,
    string LocalPorts,
    string RemotePorts,
    string Program,
    string Service,
    string Group);
