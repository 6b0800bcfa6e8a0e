/*
 * Pairs a signed policy envelope with its effective mode and validation outcome.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record ValidatedPolicyState(
    SignedGuardPolicy Envelope,
    EnforcementMode EffectiveMode,
    DateTimeOffset ValidatedAt,
    string ValidationResult);
