/*
 * An optional list of trusted process rules; the list defaults to null.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record TrustedProcessPolicy(IReadOnlyList<TrustedProcessRule>? Rules = null);
