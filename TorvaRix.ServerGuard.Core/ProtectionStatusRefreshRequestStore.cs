/*
 * Keeps at most one pending request to refresh protection status, stored as a small JSON file
 * holding a random id and the UTC request time. RequestAsync writes a temporary file and moves it
 * over any unconsumed earlier request, replacing it. ConsumeAsync reads the request and deletes
 * the file so it is handled once, and returns null when there is none or it cannot be read.
 */
using System.Text;
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

public sealed record ProtectionStatusRefreshRequest(string Id, DateTimeOffset RequestedAt);

public static class ProtectionStatusRefreshRequestStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string DefaultPath => Path.Combine(
        ManagementRegistrationStore.DefaultDirectory,
        "protection-status-refresh-request.json");

    public static async Task<ProtectionStatusRefreshRequest> RequestAsync(CancellationToken cancellationToken = default)
    {
        // The "N" format gives 32 hex digits without dashes, which also keeps the temporary file
        // name plain.
        var request = new ProtectionStatusRefreshRequest(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        // The temporary name includes the request id, so concurrent requesters never write to the
        // same file.
        var temporary = DefaultPath + "." + request.Id + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(request, Options), new UTF8Encoding(false), cancellationToken);
            // The move replaces the target in one step, so a reader sees either the old request or
            // the complete new one, never partial JSON.
            File.Move(temporary, DefaultPath, overwrite: true);
            return request;
        }
        finally
        {
            // The temporary file is left here only when the write or the move failed or was
            // cancelled.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public static async Task<ProtectionStatusRefreshRequest?> ConsumeAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(DefaultPath))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(DefaultPath, cancellationToken);
            var value = JsonSerializer.Deserialize<ProtectionStatusRefreshRequest>(json, Options);
            // The file is deleted only after a successful parse, so the same request is not
            // returned twice.
            File.Delete(DefaultPath);
            return value;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
