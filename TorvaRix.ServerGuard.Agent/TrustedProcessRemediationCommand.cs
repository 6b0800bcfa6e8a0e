/*
 * Declares immutable records that carry a remediation command for a rule, its result, and the
 * state and release status of quarantine evidence.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Only rule, policy version and stage are required; the detail, release statuses and evidence ID
/// default to null.
/// </summary>
internal sealed record TrustedProcessResult(
    string RuleId,
    string PolicyVersion,
    string Stage,
    string? Detail = null,
    string? QuarantineReleaseStatus = null,
    string? FirewallReleaseStatus = null,
    string? EvidenceId = null);

/// <summary>
/// RequestedAt is kept as a string, so no date parsing happens here, and EvidenceIds is exposed
/// only through a read-only list interface.
/// </summary>
internal sealed record TrustedProcessRemediationCommand(
    string Id,
    string RuleId,
    string Action,
    IReadOnlyList<string> EvidenceIds,
    string IdempotencyKey,
    string Reason,
    string RequestedAt);

/// <summary>
/// Only Status is required; the other fields default to null.
/// </summary>
internal sealed record TrustedProcessRemediationResult(
    string Status,
    string? Detail = null,
    string? QuarantineReleaseStatus = null,
    string? FirewallReleaseStatus = null);

/// <summary>
/// ProcessId is nullable, so an evidence report can exist without a process ID.
/// </summary>
internal sealed record QuarantineEvidenceReport(
    string EvidenceId,
    string ProcessPath,
    string Sha256,
    int? ProcessId,
    string Reason,
    DateTimeOffset QuarantinedAt,
    string FirewallRuleName,
    bool Active);

/// <summary>
/// Unlike the remediation result, every field here is required.
/// </summary>
internal sealed record QuarantineEvidenceStatusReport(
    bool Active,
    string QuarantineReleaseStatus,
    string FirewallReleaseStatus,
    string Detail,
    DateTimeOffset OccurredAt);
