/*
 * Declares immutable telemetry records built with positional syntax. Only the update result record
 * and its optional report time are read or written by the store in this document.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record DatabaseServiceTelemetry(
    string Engine,
    string Role,
    string ServiceName,
    string DisplayName,
    string Status,
    string StartMode,
    string BinaryPath,
    string Assessment,
    string Reason,
    DateTimeOffset CheckedAt);

/// <summary>
/// ReportedAt stays null until TryMarkReportedAsync saves a copy carrying a report time.
/// ObservedAt, Status and TargetVersion together identify which saved row that call may mark.
/// </summary>
public sealed record UpdateResultTelemetry(
    string Status,
    string ErrorCode,
    string TargetVersion,
    string Stage,
    string Message,
    DateTimeOffset ObservedAt,
    DateTimeOffset? ReportedAt = null);

/// <summary>Small state snapshot of an active IP block.</summary>
public sealed record ActiveIpBlockTelemetry(
    string IpAddress,
    DateTimeOffset BlockedAt,
    DateTimeOffset? ExpiresAt,
    int StrikeCount,
    bool IsPermanent,
    string? BlockReason = null,
    string? LogonType = null,
    IReadOnlyList<string>? Accounts = null,
    long? EvidenceRecordId = null,
    string? FailureStatus = null,
    bool CredentialValidationMatched = false);
