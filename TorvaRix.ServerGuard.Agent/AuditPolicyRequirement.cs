/*
 * Holds a named audit policy entry, identified by GUID, with success and failure flags.
 */
namespace TorvaRix.ServerGuard.Agent;

internal sealed record AuditPolicyRequirement(string Name, string Guid, bool Success, bool Failure);
