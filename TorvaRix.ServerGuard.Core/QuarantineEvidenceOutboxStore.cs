/*
 * Keeps a JSON file on disk as an outbox of quarantine evidence items: items are enqueued, read
 * back, and removed once marked delivered. One process-wide semaphore serializes every load and
 * every read-modify-write, so concurrent Enqueue and MarkDelivered calls in this process don't
 * overwrite each other's changes. Each save writes a temporary file and then moves it over the
 * target. Loading validates every item and reports parse or validation failures as
 * InvalidDataException instead of returning an empty list, so a corrupt outbox is never silently
 * replaced.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TorvaRix.ServerGuard.Core;

public sealed record QuarantineEvidenceOutboxItem(
    string DeliveryId,
    string EventType,
    string EvidenceId,
    string ProcessPath,
    string Sha256,
    int? ProcessId,
    string Reason,
    DateTimeOffset OccurredAt,
    string FirewallRuleName,
    bool Active,
    string? QuarantineReleaseStatus = null,
    string? FirewallReleaseStatus = null,
    string? Detail = null);

public static class QuarantineEvidenceOutboxStore
{
    /// <summary>
    /// A single permit shared by every public method and every path; LoadCoreAsync and
    /// SaveCoreAsync rely on the caller already holding it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "quarantine-evidence-outbox.json");

    public static async Task<IReadOnlyList<QuarantineEvidenceOutboxItem>> LoadAsync(string? path = null, CancellationToken ct = default)
    {
        path ??= DefaultPath;
        await Gate.WaitAsync(ct);

        try
        {
            return await LoadCoreAsync(path, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task EnqueueAsync(QuarantineEvidenceOutboxItem item, string? path = null, CancellationToken ct = default)
    {
        Validate(item);
        path ??= DefaultPath;
        await Gate.WaitAsync(ct);

        try
        {
            var entries = (await LoadCoreAsync(path, ct)).ToList();
            // A DeliveryId already present (ordinal, case-sensitive match) makes the call a no-op,
            // so retrying the same item doesn't add a duplicate.
            if (entries.Any(entry => entry.DeliveryId.Equals(item.DeliveryId, StringComparison.Ordinal)))
            {
                return;
            }

            // At 10,000 entries the call throws instead of dropping old entries, so stored
            // evidence is kept and the caller must handle the failure.
            if (entries.Count >= 10_000)
            {
                throw new InvalidOperationException("Quarantine evidence outbox is full; evidence cannot be discarded.");
            }

            entries.Add(item);
            await SaveCoreAsync(entries, path, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task MarkDeliveredAsync(string deliveryId, string? path = null, CancellationToken ct = default)
    {
        path ??= DefaultPath;
        await Gate.WaitAsync(ct);

        try
        {
            // Removes every entry with that id; an unknown id still rewrites the file unchanged,
            // and a missing file ends up written as an empty list.
            var entries = (await LoadCoreAsync(path, ct))
                .Where(entry => !entry.DeliveryId.Equals(deliveryId, StringComparison.Ordinal))
                .ToArray();
            await SaveCoreAsync(entries, path, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<IReadOnlyList<QuarantineEvidenceOutboxItem>> LoadCoreAsync(string path, CancellationToken ct)
    {
        // A missing file is treated as an empty outbox, not as an error.
        if (!File.Exists(path))
        {
            return Array.Empty<QuarantineEvidenceOutboxItem>();
        }

        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            // A file whose content is the JSON literal null deserializes to null and is rejected
            // here, like malformed JSON.
            var items = JsonSerializer.Deserialize<List<QuarantineEvidenceOutboxItem>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Quarantine evidence outbox is empty or invalid.");
            // One bad item fails the whole load, and since Enqueue and MarkDelivered load first,
            // they fail too until the file is repaired.
            foreach (var item in items)
            {
                Validate(item);
            }

            return items;
        }
        catch (OperationCanceledException)
        {
            // Passes cancellation through unchanged so it is never reported as corruption.
            throw;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            // Wraps both JSON errors and Validate failures; I/O errors such as access denied
            // propagate as they are.
            throw new InvalidDataException("Quarantine evidence outbox is corrupt; refusing to discard evidence.", exception);
        }
    }

    private static void Validate(QuarantineEvidenceOutboxItem item)
    {
        if (string.IsNullOrWhiteSpace(item.DeliveryId) || item.DeliveryId.Length > 256 ||
            string.IsNullOrWhiteSpace(item.EvidenceId) || item.EvidenceId.Length > 191)
        {
            throw new InvalidDataException("Quarantine evidence identifiers are invalid.");
        }

        // Only "created" and "status" are accepted; "created" needs full process details, while
        // "status" only bounds Detail.
        if (item.EventType is not ("created" or "status"))
        {
            throw new InvalidDataException("Unsupported quarantine evidence event type.");
        }

        // A null ProcessId passes the is < 0 test; Sha256 must be exactly 64 hex digits in either
        // case.
        if (item.EventType == "created" &&
            (!IsExactLocalWindowsPath(item.ProcessPath) ||
             item.ProcessPath.Length > 1024 ||
             string.IsNullOrWhiteSpace(item.Sha256) ||
             item.Sha256.Length != 64 ||
             !item.Sha256.All(Uri.IsHexDigit) ||
             item.ProcessId is < 0 ||
             string.IsNullOrWhiteSpace(item.Reason) ||
             item.Reason.Length > 1024 ||
             string.IsNullOrWhiteSpace(item.FirewallRuleName) ||
             item.FirewallRuleName.Length > 512))
        {
            throw new InvalidDataException("Created quarantine evidence is incomplete.");
        }

        // A null Detail yields null for the comparison, which counts as false and passes.
        if (item.EventType == "status" && item.Detail?.Length > 2048)
        {
            throw new InvalidDataException("Quarantine evidence status detail is too long.");
        }
    }

    private static bool IsExactLocalWindowsPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Trimming and slash conversion apply only to this check, not to the stored path; for
        // example " \\?\C:/Tools/a.exe " becomes "C:\Tools\a.exe" and passes.
        var normalized = value.Trim().Replace('/', '\\');
        if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            normalized = normalized[4..];
        }

        // Rejects relative drive paths like "C:a.exe", UNC shares, any "..", wildcards, and a
        // colon after the drive such as "C:\a.exe:s".
        return normalized.Length >= 4 &&
               char.IsAsciiLetter(normalized[0]) &&
               normalized[1] == ':' &&
               normalized[2] == '\\' &&
               !normalized[3..].Contains(':') &&
               !normalized.Contains("..", StringComparison.Ordinal) &&
               normalized.IndexOfAny(['*', '?']) < 0;
    }

    private static async Task SaveCoreAsync(IEnumerable<QuarantineEvidenceOutboxItem> entries, string path, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The unique temp name sits beside the target, so a failed write leaves the old file
        // intact, possibly with a leftover .tmp file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writes UTF-8 without a byte order mark.
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false), ct);
        File.Move(temporaryPath, path, true);
    }
}
