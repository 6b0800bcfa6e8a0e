/*
 * Immutable positional record holding one service's names, status, start mode and binary path.
 */
namespace TorvaRix.ServerGuard.Agent;

internal sealed record DatabaseServiceCandidate(
    string ServiceName,
    string DisplayName,
    string Status,
    string StartMode,
    string BinaryPath);
