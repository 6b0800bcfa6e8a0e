namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Management state of one optional protection integration.
/// </summary>
public enum ProtectionManagementMode
{
    /// <summary>
    /// Integration is selected and should be continuously repaired to the correct state.
    /// </summary>
    Enforce,

    /// <summary>
    /// Integration is selected, readiness is verified, but the host change remains manual and observable.
    /// </summary>
    Audit,

    /// <summary>
    /// Product support may exist, but ServerGuard does not own this host integration.
    /// </summary>
    Unmanaged,

    /// <summary>
    /// Integration is intentionally turned off and must not be counted as protection.
    /// </summary>
    Disabled
}

/// <summary>
/// Stable component health values used by local snapshots, API responses, and dashboard policy.
/// Critical must be reserved for states that indicate the selected integration has failed or disappeared;
/// optional gaps remain warning or informational, never emergency.
/// </summary>
public static class ProtectionComponentStates
{
    /// <summary>
    /// These are stable lowercase strings carried in snapshots and API responses, so changing the
    /// text changes what consumers receive.
    /// </summary>
    public const string Normal = "normal";
    public const string Warning = "warning";
    public const string Critical = "critical";
    /// <summary>
    /// Unknown is reported when health could not be determined.
    /// </summary>
    public const string Unknown = "unknown";
}
