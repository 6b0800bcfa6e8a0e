/*
 * Decides whether an IPv4 address may be blocked. CanBlock refuses private, loopback, link-local,
 * multicast and reserved addresses, the host's own addresses, and anything that Contains matches
 * against an allowlist of single addresses or CIDR ranges.
 */
using System.Net;
using System.Net.Sockets;

namespace TorvaRix.ServerGuard.Core;

public static class GuardIpSafety
{
    public static bool CanBlock(string value, IReadOnlyList<string> allowedRanges, IReadOnlyCollection<string>? localAddresses = null)
    {
        // IPv6 and unparsable input return false, so only IPv4 addresses can be blocked.
        if (!IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        if (b[0] is 0 or 10 or 127 || b[0] >= 224) return false;
        if (b[0] == 169 && b[1] == 254) return false;
        if (b[0] == 172 && b[1] is >= 16 and <= 31) return false;
        if (b[0] == 192 && b[1] == 168) return false;
        if (localAddresses is not null && localAddresses.Any(x => IPAddress.TryParse(x, out var local) && local.Equals(address))) return false;
        return !allowedRanges.Any(x => Contains(x, address));
    }

    public static bool Contains(string range, IPAddress address)
    {
        if (string.IsNullOrWhiteSpace(range)) return false;
        var parts = range.Trim().Split('/', 2);
        if (!IPAddress.TryParse(parts[0], out var network) || network.AddressFamily != address.AddressFamily) return false;
        if (parts.Length == 1) return network.Equals(address);
        if (!int.TryParse(parts[1], out var prefix) || prefix is < 0 or > 32) return false;
        var left = network.GetAddressBytes(); var right = address.GetAddressBytes();
        for (var i = 0; i < 4; i++)
        {
            // Gets the number of prefix bits that fall in byte i. For /20, bytes 0 and 1 get 8,
            // byte 2 gets 4, giving mask 0xF0, and byte 3 gets 0, so it is not compared.
            var bits = Math.Clamp(prefix - i * 8, 0, 8);
            var mask = bits == 0 ? 0 : (byte)(0xFF << (8 - bits));
            if ((left[i] & mask) != (right[i] & mask)) return false;
        }
        return true;
    }
}
