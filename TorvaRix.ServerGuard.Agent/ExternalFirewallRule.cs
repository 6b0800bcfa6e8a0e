/*
 * Names a firewall rule, carrying its protocol and ports as text.
 */
namespace TorvaRix.ServerGuard.Agent;

internal sealed record ExternalFirewallRule(string Name, string Protocol, string Ports);
