/*
 * Keeps security audit event records as indented JSON next to the registration store's files.
 * SaveAsync writes a uniquely named temporary file and then moves it over the target with
 * overwrite enabled. LoadAsync returns an empty list when the file is missing or cannot be read or
 * parsed.
 */
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

/// A Windows security event retained on the host.
public sealed record SecurityAuditEventRecord(
    string Source,
    long RecordId,
    int EventId,
    string Severity,
    string Title,
    string Message,
    DateTimeOffset OccurredAt);

/// Bounded crash-safe buffer for Windows Security log events. Trimming keeps the newest events.
public static class SecurityAuditEventStore
{
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "security-audit-events.json");

    public static async Task SaveAsync(IReadOnlyCollection<SecurityAuditEventRecord> events, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        var temporary = DefaultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // For example, 350 events keep the 300 with the latest OccurredAt, and the file stores
        // them newest first.
        var bounded = events.OrderByDescending(x => x.OccurredAt).Take(300);
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(bounded, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false), cancellationToken);
        File.Move(temporary, DefaultPath, true);
    }

    public static async Task<IReadOnlyList<SecurityAuditEventRecord>> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(DefaultPath)) { return []; }
        try
        {
            // A JSON null maps to an empty list through ??, and any exception, including
            // cancellation, also yields an empty list.
            return JsonSerializer.Deserialize<List<SecurityAuditEventRecord>>(await File.ReadAllTextAsync(DefaultPath, cancellationToken), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch { return []; }
    }
}
