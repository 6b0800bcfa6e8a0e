namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Whether the shared local TorvaRix LSP broker is selected or merely optional.
/// Enforcement repairs registration; audit reports absence without changing machine-wide winsock state.
/// </summary>
public enum EnforcementMode
{
    /// <summary>
    /// Audit is declared first, so it is the default value.
    /// </summary>
    Audit,
    Enforce
}
