/*
 * Declares three immutable records: a rule describing a trusted executable, the evidence gathered
 * about one process, and the outcome of checking that evidence. They hold data only.
 */
namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Only the first five parameters are required; the signer, date and account lists default to null,
/// and the three flags default to false.
/// </summary>
public sealed record TrustedProcessRule(
    string RuleId,
    string DisplayName,
    string FileName,
    IReadOnlyList<string> AllowedPathSuffixes,
    IReadOnlyList<string> Sha256Hashes,
    IReadOnlyList<string>? SignerThumbprints = null,
    DateTimeOffset? ValidFrom = null,
    DateTimeOffset? ExpiresAt = null,
    bool AllowCanaryAccess = false,
    bool AllowScheduledTask = false,
    IReadOnlyList<string>? AllowedScheduledTaskNames = null,
    IReadOnlyList<string>? AllowedRunAsAccounts = null,
    bool InheritTrustToChildProcesses = false);

public sealed record TrustedProcessEvidence(
    string ProcessPath,
    string Sha256,
    string? SignerThumbprint = null,
    string? ScheduledTaskName = null,
    string? RunAsAccount = null);

/// <summary>
/// RuleId is nullable, so a result can give a Reason without naming any rule.
/// </summary>
public sealed record TrustedProcessEvaluation(
    bool Trusted,
    string? RuleId,
    string Reason);
