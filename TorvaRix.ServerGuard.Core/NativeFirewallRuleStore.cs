/*
 * Reads, checks and deletes Windows Firewall rules through the HNetCfg.FwPolicy2 COM object,
 * creating a fresh policy object on each call and releasing the COM references it holds in finally
 * blocks. ReadAll turns each rule into a NativeFirewallRuleInfo with readable direction, action,
 * profile and protocol text, sorted by name. RemoveByPrefixes uses ReadAll to collect matching
 * names and then deletes each one through RemoveExact, which confirms with Exists that the rule is
 * gone.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TorvaRix.ServerGuard.Core;

public static class NativeFirewallRuleStore
{
    public static IReadOnlyList<NativeFirewallRuleInfo> ReadAll()
    {
        // On platforms other than Windows an empty list is returned without touching COM.
        if (!OperatingSystem.IsWindows()) return [];
        object? policy = null, rules = null;
        var list = new List<NativeFirewallRuleInfo>();
        try
        {
            policy = CreateCom("HNetCfg.FwPolicy2");
            rules = ((dynamic)policy).Rules;
            foreach (var rule in (System.Collections.IEnumerable)rules)
            {
                // A failure reading any property propagates and ends the whole read; the finally
                // below still releases that rule.
                try
                {
                    var item = (dynamic)rule;
                    // Direction 1 maps to Inbound and any other value to Outbound; Action 0 maps
                    // to Block and any other value to Allow.
                    list.Add(new NativeFirewallRuleInfo(Text(item.Name), Text(item.Description), (bool)item.Enabled, ((int)item.Direction) == 1 ? "Inbound" : "Outbound", ((int)item.Action) == 0 ? "Block" : "Allow", Profiles((int)item.Profiles), Text(item.LocalAddresses), Text(item.RemoteAddresses), Protocol((int)item.Protocol), Text(item.LocalPorts), Text(item.RemotePorts), Text(item.ApplicationName), Text(item.ServiceName), Text(item.Grouping)));
                }
                finally { Release(rule); }
            }
            return list.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        finally
        {
            Release(rules);
            Release(policy);
        }
    }

    public static bool Exists(string name)
    {
        ValidateName(name);
        object? policy = null, rules = null, rule = null;
        try
        {
            policy = CreateCom("HNetCfg.FwPolicy2");
            rules = ((dynamic)policy).Rules;
            // Item throws for an unknown name; IsMissing turns that case into false while other
            // COM errors propagate.
            try { rule = ((dynamic)rules).Item(name); return rule is not null; }
            catch (Exception ex) when (IsMissing(ex)) { return false; }
        }
        finally { Release(rule); Release(rules); Release(policy); }
    }

    public static bool RemoveExact(string name)
    {
        ValidateName(name);
        object? policy = null, rules = null;
        try
        {
            policy = CreateCom("HNetCfg.FwPolicy2");
            rules = ((dynamic)policy).Rules;
            try { ((dynamic)rules).Remove(name); }
            catch (Exception ex) when (IsMissing(ex)) { return false; }
        }
        finally { Release(rules); Release(policy); }
        // Runs after the COM objects above are released, and Exists opens its own policy object; a
        // rule still present raises instead of returning true.
        if (Exists(name)) throw new InvalidOperationException("Windows Firewall rule remained after removal: " + name);
        return true;
    }

    public static int RemoveByPrefixes(params string[] prefixes)
    {
        var accepted = prefixes.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (accepted.Length == 0) return 0;
        // A name matched by several prefixes, or repeated with different case, is taken once;
        // prefixes "App" and "AppX" both match "AppX Web", which counts once.
        var names = ReadAll().Select(x => x.Name).Where(name => accepted.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A false result from RemoveExact, when the rule vanished in the meantime, is ignored, so
        // the returned count is names found rather than names removed.
        foreach (var name in names) RemoveExact(name);
        return names.Length;
    }

    private static void ValidateName(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.Contains('\0')) throw new ArgumentException("Invalid Windows Firewall rule name.", nameof(value));
    }

    private static string Text(object value) => Convert.ToString(value)?.Trim() ?? string.Empty;

    /// <summary>
    /// 6 and 17 are the IP protocol numbers for TCP and UDP; 256 is shown as Any; other values
    /// print as the number.
    /// </summary>
    private static string Protocol(int value) => value switch { 6 => "TCP", 17 => "UDP", 256 => "Any", _ => value.ToString() };

    /// <summary>
    /// Bit flags: value 3 yields "Domain, Private", and 0 yields an empty string.
    /// </summary>
    private static string Profiles(int value)
    {
        var result = new List<string>();
        if ((value & 0x1) != 0) result.Add("Domain");
        if ((value & 0x2) != 0) result.Add("Private");
        if ((value & 0x4) != 0) result.Add("Public");
        return string.Join(", ", result);
    }

    /// <summary>
    /// 0x80070002 is the HRESULT form of the Win32 file-not-found error.
    /// </summary>
    private static bool IsMissing(Exception error) => error is FileNotFoundException || error is COMException { HResult: unchecked((int)0x80070002) };

    private static object CreateCom(string progId)
    {
        var type = Type.GetTypeFromProgID(progId, throwOnError: true)!;
        return Activator.CreateInstance(type) ?? throw new InvalidOperationException("Windows Firewall COM object was not created: " + progId);
    }

    private static void Release(object? value)
    {
        // FinalReleaseComObject drops every runtime reference at once; an object already separated
        // from its COM instance is ignored.
        if (value is not null && Marshal.IsComObject(value)) { try { Marshal.FinalReleaseComObject(value); } catch (InvalidComObjectException) { } }
    }
}
