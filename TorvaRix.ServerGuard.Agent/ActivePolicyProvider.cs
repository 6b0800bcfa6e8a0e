using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Answers trusted-process questions from the validated active policy on disk, read on each call so
/// a policy saved by the sync takes effect at once.
/// </summary>
internal sealed class ActivePolicyProvider
{
    internal async Task<TrustedProcessEvaluation> EvaluateAsync(string processPath, string sha256, CancellationToken ct = default)
    {
        var validated = await ValidatedPolicyStore.LoadAsync(cancellationToken: ct);
        // No saved policy evaluates as an empty rule list, which denies.
        return TrustedProcessPolicyEvaluator.Evaluate(
            validated?.Envelope.Policy.TrustedProcesses,
            new TrustedProcessEvidence(processPath, sha256),
            TrustedProcessPurpose.CanaryAccess,
            DateTimeOffset.UtcNow);
    }
}
