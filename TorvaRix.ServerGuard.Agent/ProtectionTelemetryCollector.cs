/*
 * Gathers protection telemetry for the agent: active IP blocks read from a JSON file, Microsoft
 * Defender status from a native provider, and named fields from event XML. Defender results live
 * in shared static fields guarded by one lock, and error results expire sooner so failures are
 * retried quickly. Calling InvalidateDefenderCache makes the next status read query again. Listed
 * query exceptions become an "error" record with a one-line description instead of propagating.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics.Eventing.Reader;
using System.Text.Json;
using Microsoft.Extensions.Options;
using System.Management;
using System.Threading.Channels;
using System.Xml.Linq;
using TorvaRix.ServerGuard.Core;


namespace TorvaRix.ServerGuard.Agent;

internal static class ProtectionTelemetryCollector
{
    internal static readonly TimeSpan DefenderCacheDuration = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan DefenderQueryTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan DefenderErrorCacheDuration = TimeSpan.FromMinutes(1);
    private static readonly object DefenderCacheSync = new();
    private static DefenderProtectionTelemetry? _cachedDefender;
    /// <summary>
    /// MinValue together with a null cached value means nothing is reused until a query has stored
    /// a result.
    /// </summary>
    private static DateTimeOffset _cachedDefenderAt = DateTimeOffset.MinValue;

    internal static async Task<IReadOnlyList<ActiveIpBlockTelemetry>> ReadActiveBlocksAsync(string path, CancellationToken ct)
    {
        // A missing file and malformed JSON both yield an empty list, but other read errors
        // propagate to the caller.
        if (!File.Exists(path)) return Array.Empty<ActiveIpBlockTelemetry>();
        try
        {
            var blocks = JsonSerializer.Deserialize<List<TemporaryIpBlock>>(await File.ReadAllTextAsync(path, ct)) ?? [];
            var now = DateTimeOffset.UtcNow;
            // Keeps blocks whose rule was verified, that are permanent or still unexpired, and
            // that the display policy counts as recent. Permanent blocks report a null expiry, and
            // output is sorted by address ignoring case.
            return blocks.Where(x => x.RuleVerified && (x.IsPermanent || x.ExpiresAt > now) && IpBlockDisplayPolicy.IsRecent(x, now))
                .Select(x => new ActiveIpBlockTelemetry(
                    x.IpAddress,
                    x.BlockedAt,
                    x.IsPermanent ? null : x.ExpiresAt,
                    x.StrikeCount,
                    x.IsPermanent,
                    x.BlockReason,
                    x.LogonType,
                    x.Accounts,
                    x.EvidenceRecordId,
                    x.FailureStatus,
                    x.CredentialValidationMatched))
                .OrderBy(x => x.IpAddress, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (JsonException) { return Array.Empty<ActiveIpBlockTelemetry>(); }
    }

    internal static DefenderProtectionTelemetry ReadDefenderStatus(bool forceRefresh = false)
    {
        // Non-Windows hosts get "unavailable" with every other field null, and the cache is never
        // touched.
        if (!OperatingSystem.IsWindows()) return new DefenderProtectionTelemetry("unavailable", null, null, null, null, null, null, null, null);
        lock (DefenderCacheSync)
        {
            // Reuses a result for 10 minutes, or 1 minute if its status is "error", so an error
            // cached 90 seconds ago is queried again; forceRefresh skips this check.
            if (!forceRefresh && _cachedDefender is not null
                && DateTimeOffset.UtcNow - _cachedDefenderAt < (_cachedDefender.Status == "error" ? DefenderErrorCacheDuration : DefenderCacheDuration))
                return _cachedDefender;
        }
        // The lock is not held during the query, so concurrent callers may each query, and
        // whichever stores last wins.
        try
        {
            // Blocks for up to 15 seconds, and the TimeoutException is handled below.
            var telemetry = Task.Run(NativeDefenderStatusProvider.Read).WaitAsync(DefenderQueryTimeout).GetAwaiter().GetResult();
            lock (DefenderCacheSync)
            {
                _cachedDefender = telemetry;
                _cachedDefenderAt = DateTimeOffset.UtcNow;
            }
            return telemetry;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ManagementException or UnauthorizedAccessException or COMException or TimeoutException)
        {
            var telemetry = new DefenderProtectionTelemetry("error", null, null, null, null, null, null, null, DescribeDefenderError(exception));
            lock (DefenderCacheSync)
            {
                _cachedDefender = telemetry;
                _cachedDefenderAt = DateTimeOffset.UtcNow;
            }
            return telemetry;
        }
    }

    internal static void InvalidateDefenderCache()
    {
        lock (DefenderCacheSync)
        {
            _cachedDefender = null;
            _cachedDefenderAt = DateTimeOffset.MinValue;
        }
    }

    internal static string DescribeDefenderError(Exception exception)
    {
        var kind = exception.GetType().Name;
        var code = exception is ManagementException managementException ? $" ({managementException.ErrorCode})" : string.Empty;
        var message = (exception.Message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces and the text is cut to 240 characters so it stays one line; an
        // empty message yields just the type name and code.
        if (message.Length > 240) message = message[..240];
        return string.IsNullOrWhiteSpace(message) ? kind + code : $"{kind}{code}: {message}";
    }

    /// <summary>
    /// Maps every element locally named Data with a Name attribute, case-insensitively, and the
    /// first value wins for duplicate names; malformed XML throws from Parse.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ParseEventFields(string xml)
        => XDocument.Parse(xml).Descendants()
            .Where(x => x.Name.LocalName == "Data" && x.Attribute("Name") is not null)
            .GroupBy(x => x.Attribute("Name")!.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First().Value, StringComparer.OrdinalIgnoreCase);
}
