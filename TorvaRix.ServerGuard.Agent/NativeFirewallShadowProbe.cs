/*
 * Reads the local Windows Firewall through the HNetCfg.FwPolicy2 COM object and turns it into a
 * snapshot that can be checked against a PowerShell audit. Read looks up each required rule by
 * name, counts how many exist and how many have the expected shape, then adds the MpsSvc service
 * status, its registry start mode and the domain, private and public profile flags.
 * MatchesPowerShell compares the two snapshots, and the latest comparison is shared across threads
 * through LastComparison and PublishComparison.
 */
namespace TorvaRix.ServerGuard.Agent;

using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

internal static class NativeFirewallShadowProbe
{
    /// <summary>
    /// Accessed only through Volatile, so a reader on another thread sees the most recently
    /// published reference without a lock.
    /// </summary>
    private static NativeFirewallShadowComparison _lastComparison;
    /// <summary>
    /// These match the Windows NET_FW constants: profile bit values used to index FirewallEnabled,
    /// inbound direction 1 and block action 0.
    /// </summary>
    private const int DomainProfile = 0x01, PrivateProfile = 0x02, PublicProfile = 0x04,
        InboundDirection = 1, BlockAction = 0;
    internal static NativeFirewallShadowComparison LastComparison
        => Volatile.Read(ref _lastComparison);
    internal static void PublishComparison(NativeFirewallShadowComparison value)
        => Volatile.Write(ref _lastComparison, value);
    internal static NativeFirewallShadowSnapshot Read()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Windows Firewall COM API requires Windows.");
        object policy = null;
        object rules = null;
        try
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true);
            policy = Activator.CreateInstance(type) ??
                throw new InvalidOperationException("Windows Firewall policy COM object was not created.");
            dynamic dynamicPolicy = policy;
            rules = dynamicPolicy.Rules;
            dynamic dynamicRules = rules;
            int found = 0;
            int matches = 0;
            // Any COMException from the lookup or a property read skips that rule; if the lookup
            // throws, the rule is not counted as found.
            foreach (var required in ExternalFileSharingFirewallWorker.RequiredRules)
            {
                object rule = null;
                try
                {
                    rule = dynamicRules.Item(required.Name);
                    if (rule is null) continue;
                    found++;
                    dynamic dynamicRule = rule;
                    var enabled = (bool)dynamicRule.Enabled;
                    var direction = (int)dynamicRule.Direction;
                    var action = (int)dynamicRule.Action;
                    var protocol = (int)dynamicRule.Protocol;
                    string localPorts = dynamicRule.LocalPorts;
                    string remoteAddresses = dynamicRule.RemoteAddresses;
                    if (RuleShapeMatches(enabled, direction, action, protocol,
                        localPorts, remoteAddresses, required))
                    {
                        matches++;
                    }
                }
                catch (COMException)
                {
                    // If a property read fails after found++, the rule still counts as found but
                    // not as matching.
                    continue;
                }
                finally { Release(rule); }
            }
            var service = new ServiceController("MpsSvc");
            try
            {
            // This yields null when the key or value is absent, and null or any value other than
            // 2, 3 or 4 is reported as "Unknown".
            var firewallRegistryStart = (int?)Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\MpsSvc",
                "Start", null);
            var serviceRunning = service.Status == ServiceControllerStatus.Running;
            // FirewallEnabled is an indexed COM property keyed by the profile bit, so each profile
            // is read separately.
            var domain = (bool)dynamicPolicy.FirewallEnabled[DomainProfile];
            var privateProfile = (bool)dynamicPolicy.FirewallEnabled[PrivateProfile];
            var publicProfile = (bool)dynamicPolicy.FirewallEnabled[PublicProfile];
            var runtime = new FirewallRuntimeState(serviceRunning, domain,
                privateProfile, publicProfile, firewallRegistryStart switch
                {
                    2 => "Auto", 3 => "Manual", 4 => "Disabled", _ => "Unknown"
                });
            return new NativeFirewallShadowSnapshot(runtime, matches, found);
            }
            finally
            {
                service?.Dispose();
            }
        }
        finally
        {
            // The rules collection is released before the policy object it came from.
            Release(rules);
            Release(policy);
        }
    }
    /// <summary>
    /// Only the matching-rule count is compared with ValidRules; the found count does not take part
    /// in the comparison.
    /// </summary>
    internal static bool MatchesPowerShell(
        NativeFirewallShadowSnapshot native, FirewallAuditSnapshot powerShell)
        => native.Runtime == powerShell.Runtime && native.MatchingRuleShapes == powerShell.ValidRules;
    internal static bool RuleShapeMatches(
        bool enabled, int direction, int action, int protocol,
        string localPorts, string remoteAddresses, ExternalFirewallRule expected)
    {
        // 6 and 17 are the IP protocol numbers, so any value other than "TCP", including lowercase
        // "tcp", is expected to be UDP.
        var expectedProtocol = expected.Protocol == "TCP" ? 6 : 17; // FirewallProtocol.TCP/UDP.
        // Both port lists are canonicalised so that order and spacing do not matter; for example
        // "445, 139" and "139,445" both become ["139","445"].
        var actualPorts = Canonical(localPorts);
        var expectedPorts = Canonical(expected.Ports);
        // The remote address list must be non-blank and must not be exactly "Internet" in any
        // letter case.
        return enabled && direction == InboundDirection && action == BlockAction &&
            protocol == expectedProtocol && actualPorts.SequenceEqual(expectedPorts) &&
            !string.IsNullOrWhiteSpace(remoteAddresses) &&
            !string.Equals(remoteAddresses, "Internet", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A null input becomes an empty array, so a rule with no local ports matches only an
    /// expectation that also lists none.
    /// </summary>
    private static string[] Canonical(string values) => (values ?? string.Empty)
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    private static void Release(object value)
    {
        // Only runtime COM wrappers are released; an InvalidComObjectException from a wrapper that
        // is already detached is ignored.
        if (value is not null && Marshal.IsComObject(value))
        {
            // The value is obtained from a dynamic interface and released
            // immediately; no interface method is used after release.
            try
            {
                Marshal.FinalReleaseComObject(value);
            }
            catch (InvalidComObjectException)
            {
            }
        }
    }
}
