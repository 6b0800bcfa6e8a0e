/*
 * Immutable record bundling the agent's version and status text with optional telemetry; only the
 * first three values are required, and the rest default to null.
 */
namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Record equality compares members by value, but the list members compare by reference, not by
/// their contents.
/// </summary>
public sealed record AgentHeartbeat(
    string AppVersion,
    string PolicyVersion,
    string TelegramStatus,
    string? LocalIpAddress = null,
    string? AuditPolicyStatus = null,
    string? RansomwareProtectionStatus = null,
    IReadOnlyList<string>? InteractiveUsers = null,
    IReadOnlyList<ActiveIpBlockTelemetry>? ActiveIpBlocks = null,
    DefenderProtectionTelemetry? DefenderStatus = null,
    UpdateResultTelemetry? UpdateStatus = null,
    ProtectionStatusSnapshot? ProtectionStatus = null,
    IReadOnlyList<DatabaseServiceTelemetry>? DatabaseServices = null,
    string? DeviceCommandPublicKey = null);
