/*
 * Immutable progress record: Percent is nullable, so a status and detail can be reported without
 * any percentage.
 */
namespace TorvaRix.ServerGuard.Updater;

internal sealed record UpdateProgress(int? Percent, string Status, string Detail);
