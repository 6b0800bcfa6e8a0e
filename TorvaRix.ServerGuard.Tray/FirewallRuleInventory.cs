using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

/// <summary>One Windows Firewall rule as the safety scan weighs it.</summary>
internal sealed record FirewallRuleInventoryItem(
    string Name,
    bool IsEnabled,
    bool IsAllow,
    string Direction,
    string Protocol,
    string LocalPort,
    string RemoteAddress,
    string Program,
    string Service);

internal static class FirewallRuleInventory
{
    /// <summary>
    /// Reads the rules through the firewall COM API off the UI thread; off Windows the list is
    /// empty, so the scan reports no broad RDP rule.
    /// </summary>
    public static Task<IReadOnlyList<FirewallRuleInventoryItem>> LoadAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<FirewallRuleInventoryItem>>(() => NativeFirewallRuleStore.ReadAll()
            .Select(rule => new FirewallRuleInventoryItem(rule.Name, rule.Enabled, rule.Action == "Allow", rule.Direction,
                rule.Protocol, rule.LocalPorts, rule.RemoteAddresses, rule.Program, rule.Service))
            .ToArray(), cancellationToken);
}
