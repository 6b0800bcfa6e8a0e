/*
 * Selects which rule permission Evaluate checks, AllowCanaryAccess or AllowScheduledTask.
 */
namespace TorvaRix.ServerGuard.Core;

public enum TrustedProcessPurpose
{
    CanaryAccess,
    ScheduledTask
}
