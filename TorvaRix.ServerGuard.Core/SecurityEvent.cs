/*
 * Immutable security event record; the optional Properties defaults to null rather than an empty
 * dictionary.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record SecurityEvent(
    string EventType,
    SecuritySeverity Severity,
    string Title,
    string Message,
    DateTimeOffset OccurredAt,
    IReadOnlyDictionary<string, string>? Properties = null);
