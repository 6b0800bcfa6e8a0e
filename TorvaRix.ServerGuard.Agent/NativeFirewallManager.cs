using System.Runtime.InteropServices;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Inbound IP block rules written and checked through the Windows Firewall COM API, so no
/// netsh or PowerShell process is started per block.
/// </summary>
internal static class NativeFirewallManager
{
    private const string SelfTestRuleName = "TorvaRix Server Guard - Audit Block - Self-Test";
    // TEST-NET-1 is reserved for documentation, so the short-lived self-test rule can never block
    // a real peer.
    private const string SelfTestAddress = "192.0.2.1";
    private const int InboundDirection = 1, BlockAction = 0, AllProfiles = 0x7FFFFFFF;
    private static IpBlockWriteProbe? _lastProbe;

    internal static IpBlockWriteProbe? LastIpBlockWriteProbe => Volatile.Read(ref _lastProbe);

    /// <summary>
    /// Creates, verifies and removes a throwaway rule, records the outcome for the status page and
    /// rethrows a failure, so no real block is attempted without write access.
    /// </summary>
    internal static void VerifyIpBlockWriteAccess()
    {
        try
        {
            EnsureIpBlockRule(SelfTestRuleName, SelfTestAddress);
            if (!IpBlockRuleIsValid(SelfTestRuleName, SelfTestAddress))
                throw new InvalidOperationException("The self-test IP block rule could not be verified after it was written.");
            RemoveIpBlockRule(SelfTestRuleName);
            Volatile.Write(ref _lastProbe, new IpBlockWriteProbe(DateTimeOffset.UtcNow, true, null));
        }
        catch (Exception exception)
        {
            Volatile.Write(ref _lastProbe, new IpBlockWriteProbe(DateTimeOffset.UtcNow, false, exception.Message));
            throw;
        }
    }

    /// <summary>
    /// Returns true when the rule was missing or wrong and has been written again.
    /// </summary>
    internal static bool EnsureIpBlockRule(string ruleName, string ipAddress)
    {
        if (IpBlockRuleIsValid(ruleName, ipAddress)) return false;
        RemoveIpBlockRule(ruleName);
        WithRules(rules =>
        {
            object? rule = null;
            try
            {
                rule = CreateCom("HNetCfg.FWRule");
                dynamic value = rule;
                value.Name = ruleName;
                value.Description = "TorvaRix Server Guard audit defense block";
                value.Direction = InboundDirection;
                value.Action = BlockAction;
                value.Profiles = AllProfiles;
                value.RemoteAddresses = ipAddress;
                value.Enabled = true;
                rules.Add(rule);
            }
            finally { Release(rule); }
            return 0;
        });
        return true;
    }

    internal static bool IpBlockRuleIsValid(string ruleName, string ipAddress) => WithRules(rules =>
    {
        object? rule = null;
        try
        {
            try { rule = rules.Item(ruleName); }
            catch (Exception exception) when (IsMissing(exception)) { return false; }
            if (rule is null) return false;
            dynamic value = rule;
            return (bool)value.Enabled && (int)value.Direction == InboundDirection && (int)value.Action == BlockAction
                && RemoteAddressesContain((string)value.RemoteAddresses, ipAddress);
        }
        finally { Release(rule); }
    });

    internal static void RemoveIpBlockRule(string ruleName) => WithRules(rules =>
    {
        // Remove deletes one rule per call and duplicate names are possible, so it repeats until
        // the name is gone; a rule that stays means removal is not allowed.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            object? rule = null;
            try { rule = rules.Item(ruleName); }
            catch (Exception exception) when (IsMissing(exception)) { return 0; }
            finally { Release(rule); }
            rules.Remove(ruleName);
        }
        throw new InvalidOperationException("Windows Firewall rule remained after removal: " + ruleName);
    });

    /// <summary>
    /// COM reports single addresses with a mask, e.g. 192.0.2.1/255.255.255.255.
    /// </summary>
    internal static bool RemoteAddressesContain(string remoteAddresses, string ipAddress) =>
        (remoteAddresses ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(entry => entry.Split('/')[0].Equals(ipAddress, StringComparison.OrdinalIgnoreCase)
                && (!entry.Contains('/') || entry.EndsWith("/255.255.255.255", StringComparison.Ordinal) || entry.EndsWith("/32", StringComparison.Ordinal)));

    private static T WithRules<T>(Func<dynamic, T> action)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows Firewall COM API requires Windows.");
        object? policy = null, rules = null;
        try
        {
            policy = CreateCom("HNetCfg.FwPolicy2");
            rules = ((dynamic)policy).Rules;
            return action(rules!);
        }
        finally
        {
            Release(rules);
            Release(policy);
        }
    }

    private static object CreateCom(string progId) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(progId, throwOnError: true)!)
        ?? throw new InvalidOperationException("Windows Firewall COM object was not created: " + progId);

    /// <summary>
    /// 0x80070002 (file not found) is how Item and Remove report an unknown rule name.
    /// </summary>
    private static bool IsMissing(Exception exception) =>
        exception is FileNotFoundException || exception is COMException { HResult: unchecked((int)0x80070002) };

    private static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value))
        {
            try { Marshal.FinalReleaseComObject(value); } catch (InvalidComObjectException) { }
        }
    }
}
