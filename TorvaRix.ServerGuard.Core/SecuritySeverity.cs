/*
 * Four severity levels in declared order, Information through Emergency, valued 0 to 3.
 */
namespace TorvaRix.ServerGuard.Core;

public enum SecuritySeverity
{
    Information,
    Warning,
    Critical,
    Emergency
}
