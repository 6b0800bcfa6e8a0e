/*
 * Keeps pending security alerts in a JSON file so their delivery can be retried. Each public
 * method first takes one shared semaphore, then loads the list, changes it, and saves it back, so
 * these steps never interleave within the process. Saves write a temp file, move it over the
 * target, then copy the result to a ".bak" file. Reads fall back to that backup when the main file
 * can't be read or parsed. Callers drop delivered alerts by id or record failed attempts against
 * them.
 */
using System.Text;
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Durable local queue for security alert delivery.
/// </summary>
public static class SecurityAlertOutbox
{
    /// <summary>Default outbox path beside the management registration.</summary>
    public static string DefaultPath =>
        Path.Combine(ManagementRegistrationStore.DefaultDirectory, "security-alert-outbox.json");

    /// <summary>Persist an alert locally.</summary>
    public static async Task EnqueueAsync(
        AgentSecurityAlert alert,
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var values = await LoadCoreAsync(path, cancellationToken);
            values.Add(new PendingSecurityAlert(
                Guid.NewGuid().ToString("N"),
                alert,
                DateTimeOffset.UtcNow));
            // Caps the queue at 2,000 entries by keeping the newest by CreatedAt, so with 2,001
            // entries the oldest is dropped; the saved list then runs newest first instead of in
            // insertion order.
            if (values.Count > 2_000) values = values.OrderByDescending(x => x.CreatedAt).Take(2_000).ToList();
            await SaveCoreAsync(path, values, cancellationToken);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Read pending alerts.</summary>
    public static async Task<IReadOnlyList<PendingSecurityAlert>> LoadAsync(
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        await Gate.WaitAsync(cancellationToken);
        try { return await LoadCoreAsync(path, cancellationToken); }
        finally { Gate.Release(); }
    }

    /// <summary>Atomically replace the pending alert set and refresh the backup.</summary>
    public static async Task ReplaceAsync(
        IReadOnlyCollection<PendingSecurityAlert> values,
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        await Gate.WaitAsync(cancellationToken);
        try { await SaveCoreAsync(path, values, cancellationToken); }
        finally { Gate.Release(); }
    }

    /// <summary>Remove one delivered alert.</summary>
    public static async Task RemoveAsync(string id, string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var values = await LoadCoreAsync(path, cancellationToken);
            // An unknown id removes nothing, but the file is still rewritten and the backup
            // refreshed.
            values.RemoveAll(x => x.Id.Equals(id, StringComparison.Ordinal));
            await SaveCoreAsync(path, values, cancellationToken);
        }
        finally { Gate.Release(); }
    }

    /// <summary>Record a failed delivery attempt without deleting the alert.</summary>
    public static async Task MarkFailedAsync(
        string id,
        string error,
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var values = await LoadCoreAsync(path, cancellationToken);
            var index = values.FindIndex(x => x.Id.Equals(id, StringComparison.Ordinal));
            // If the id is not found, the list is saved back unchanged.
            if (index >= 0)
                values[index] = values[index] with
                {
                    Attempts = values[index].Attempts + 1,
                    LastAttemptAt = DateTimeOffset.UtcNow,
                    LastError = error
                };
            await SaveCoreAsync(path, values, cancellationToken);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// One permit, shared by every path, so any two calls on this class run one after the other
    /// even when they target different files.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static async Task<List<PendingSecurityAlert>> LoadCoreAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // A missing main file yields an empty list without consulting the backup, because this
        // check runs before the fallback.
        if (!File.Exists(path)) return [];
        // Any read or parse failure switches to the backup when one exists; otherwise the original
        // exception propagates to the caller.
        try { return await ReadCoreAsync(path, cancellationToken); }
        catch when (File.Exists(path + ".bak"))
        {
            return await ReadCoreAsync(path + ".bak", cancellationToken);
        }
    }

    private static async Task<List<PendingSecurityAlert>> ReadCoreAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // A file containing JSON null deserializes to null and is turned into an exception so that
        // the backup path is tried.
        return JsonSerializer.Deserialize<List<PendingSecurityAlert>>(
                await File.ReadAllTextAsync(path, cancellationToken),
                JsonOptions) ??
            throw new JsonException("The security alert outbox is empty.");
    }

    private static async Task SaveCoreAsync<T>(
        string path,
        T value,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name means a partly written file never replaces the live one, and
        // concurrent writers never share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(
            temp,
            JsonSerializer.Serialize(value, JsonOptions),
            new UTF8Encoding(false),
            cancellationToken);
        File.Move(temp, path, true);
        // The backup is copied only after a successful move, so it matches the last completed
        // save; a failure between these two steps leaves the previous backup in place.
        File.Copy(path, path + ".bak", true);
    }
}

/// <summary>
/// One queued alert; Attempts and LastError change only through MarkFailedAsync, and Id is the
/// 32-hex-digit GUID given on enqueue.
/// </summary>
public sealed record PendingSecurityAlert(
    string Id,
    AgentSecurityAlert Alert,
    DateTimeOffset CreatedAt,
    int Attempts = 0,
    DateTimeOffset? LastAttemptAt = null,
    string? LastError = null);
