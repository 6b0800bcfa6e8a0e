/*
 * Persists the combined protection status snapshot as JSON in the management directory and reads
 * it back. SaveAsync writes to a fresh temporary file, forces it to disk, and only then moves it
 * over the previous snapshot, so the stored file is always a whole snapshot. LoadAsync returns
 * null when the file is missing or when reading or parsing fails.
 */
using System.Text;
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

public static class ProtectionStatusSnapshotStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "protection-status.json");

    public static async Task SaveAsync(ProtectionStatusSnapshot state, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        // A new GUID per save keeps concurrent saves from sharing a temporary file.
        var temporary = DefaultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file. FileShare.None keeps other
            // handles off the file until the write completes.
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(state, Options));
                await stream.WriteAsync(bytes, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flush(true) pushes operating-system buffers to disk before the move, so the
                // renamed file holds complete data.
                stream.Flush(true);
            }
            File.Move(temporary, DefaultPath, overwrite: true);
        }
        finally
        {
            // The temporary file remains only when writing or moving failed or was cancelled.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public static async Task<ProtectionStatusSnapshot?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(DefaultPath))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(DefaultPath, cancellationToken);
            // Only JSON and IO errors are turned into null; an access-denied error reaches the
            // caller, unlike in the refresh request store.
            return JsonSerializer.Deserialize<ProtectionStatusSnapshot>(json, Options);
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }
    }
}
