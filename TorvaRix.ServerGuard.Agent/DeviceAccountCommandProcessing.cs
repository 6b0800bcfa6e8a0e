/*
 * Records carry a local-account command, with its encrypted password, logoff mode, idempotency key
 * and time window, plus the command's outcome.
 */
namespace TorvaRix.ServerGuard.Agent;

internal sealed record DeviceAccountCommand(
    string Id,
    string Action,
    string LocalUserName,
    string EncryptedPassword,
    string Algorithm,
    string LogoffMode,
    string IdempotencyKey,
    DateTimeOffset RequestedAt,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Only Detail may be omitted; it defaults to null.
/// </summary>
internal sealed record DeviceAccountCommandResult(
    string Status,
    string PasswordResetStatus,
    string LogoffStatus,
    int LoggedOffSessionCount,
    string? Detail = null);
