namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Whether the guard policy acts or only watches. Enforce blocks and repairs; audit reports what it
/// finds without changing machine-wide state.
/// </summary>
public enum EnforcementMode
{
    /// <summary>
    /// Audit is declared first, so it is the default value.
    /// </summary>
    Audit,
    Enforce
}
