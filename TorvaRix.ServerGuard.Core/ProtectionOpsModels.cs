/*
 * Immutable records for a protection health report, pairing an overall status and check time with
 * per-component snapshots.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record ProtectionComponentSnapshot(
    string Key,
    string Status,
    string Summary,
    DateTimeOffset CheckedAt,
    string? LastError = null,
    IReadOnlyList<string>? ObservedRemoteAddresses = null);

/// <summary>
/// Defender and Rdp default to null, so callers may omit them; the other five components are
/// required.
/// </summary>
public sealed record ProtectionStatusSnapshot(
    string OverallStatus,
    DateTimeOffset CheckedAt,
    ProtectionComponentSnapshot AuditPolicy,
    ProtectionComponentSnapshot IpBlocking,
    ProtectionComponentSnapshot Ransomware,
    ProtectionComponentSnapshot Firewall,
    ProtectionComponentSnapshot AlertOutbox,
    ProtectionComponentSnapshot? Defender = null,
    ProtectionComponentSnapshot? Rdp = null);
