/*
 * Settings classes with defaults: polling intervals in seconds, an automatic update switch with a
 * delay in minutes, and policy version and key settings; portable monitoring has an on/off switch
 * and an API base URL.
 */
namespace TorvaRix.ServerGuard.Agent;

internal sealed class CentralManagementOptions
{
    public int HeartbeatSeconds { get; set; } = 60;
    public int PolicyRefreshSeconds { get; set; } = 300;
    public bool AutomaticUpdatesEnabled { get; set; } = true;
    public int AutomaticUpdateDelayMinutes { get; set; } = 5;
    public string BuiltInPolicyVersion { get; set; } = "builtin-enforce-1";
    public string PolicyPublicKeyFile { get; set; } = "policy-public-key.pem";
    public string TrustedPolicyKeyId { get; set; } = "";
}

internal sealed class PortableMonitoringOptions
{
    /// <summary>
    /// Defaults to false, so portable monitoring stays off unless set.
    /// </summary>
    public bool Enabled { get; set; }
    public string ApiBaseUrl { get; set; } = "https://www.agent-api.example";
}
