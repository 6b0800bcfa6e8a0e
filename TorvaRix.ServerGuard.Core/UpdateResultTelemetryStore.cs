/*
 * Keeps a single update result as indented JSON and lets a caller flag it as reported. SaveAsync
 * and TryMarkReportedAsync both run under an exclusively opened sibling ".lock" file, so their
 * writes to the same path are serialized. LoadAsync reads without that lock. Each write goes to a
 * uniquely named temporary file that is then moved over the target, so the target is only ever
 * replaced by a fully written file. A missing, unreadable or malformed file loads as null rather
 * than throwing.
 */
using System.Text;
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Persists the update result telemetry row and records when it has been reported.
/// </summary>
public static class UpdateResultTelemetryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string PathForPortableRoot(string root) =>
        Path.Combine(Path.GetFullPath(root), "State", "update-status.json");

    public static async Task SaveAsync(
        UpdateResultTelemetry value,
        string path,
        CancellationToken cancellationToken = default)
    {
        await WithWriteLockAsync(path, cancellationToken, async () =>
        {
            await SaveUnlockedAsync(value, path, cancellationToken);
        });
    }

    public static async Task<bool> TryMarkReportedAsync(
        UpdateResultTelemetry expected,
        string path,
        DateTimeOffset reportedAt,
        CancellationToken cancellationToken = default)
    {
        var updated = false;
        await WithWriteLockAsync(path, cancellationToken, async () =>
        {
            // The reload happens inside the lock, so the comparison and the rewrite cannot
            // interleave with another locked writer.
            var current = await LoadAsync(path, cancellationToken);
            // Only the row the caller read earlier is marked. If a newer result was saved in the
            // meantime, ObservedAt, Status or TargetVersion differ, and the method returns false
            // without writing. ErrorCode, Stage and Message are not compared.
            if (current is null ||
                current.ObservedAt != expected.ObservedAt ||
                !string.Equals(current.Status, expected.Status, StringComparison.Ordinal) ||
                !string.Equals(current.TargetVersion, expected.TargetVersion, StringComparison.Ordinal))
            {
                return;
            }

            await SaveUnlockedAsync(current with { ReportedAt = reportedAt }, path, cancellationToken);
            updated = true;
        });

        return updated;
    }

    public static async Task<UpdateResultTelemetry?> LoadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            // Property names are matched case-insensitively here. A file containing the JSON
            // literal null also yields null.
            return JsonSerializer.Deserialize<UpdateResultTelemetry>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }
    }

    public static void Delete(string path)
    {
        try
        {
            // IO and permission errors are swallowed, so deletion is best effort.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static async Task SaveUnlockedAsync(
        UpdateResultTelemetry value,
        string path,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The Guid in "N" format adds 32 hex digits, which keeps concurrent temporary names apart.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(
                temporary,
                JsonSerializer.Serialize(value, JsonOptions),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file no longer exists. This cleanup only
                // matters when the write or the move failed or was cancelled.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    private static async Task WithWriteLockAsync(
        string path,
        CancellationToken cancellationToken,
        Func<Task> action)
    {
        var parent = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(parent);
        var lockPath = path + ".lock";

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // FileShare.None makes a second open fail with IOException while the lock is held,
                // and DeleteOnClose removes the file on dispose. An IOException thrown by the
                // action itself is caught the same way, so the action may run again.
                using var writeLock = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.DeleteOnClose);
                await action();
                return;
            }
            catch (IOException) when (attempt < 40)
            {
                // Attempts 0 through 39 each wait 50 ms before retrying, about two seconds in
                // total. A failure on attempt 40 propagates.
                await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken);
            }
        }
    }
}
