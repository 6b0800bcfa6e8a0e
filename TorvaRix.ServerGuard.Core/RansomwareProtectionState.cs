/*
 * Persists three kinds of agent state as JSON files in the directory given by
 * ManagementRegistrationStore.DefaultDirectory: one protection-state record, a list of quarantined
 * processes and a list of completed remediations. Every save writes the whole value to a uniquely
 * named temporary file and then moves it over the target, so the target holds either the old
 * content or the new content, never a partial write. Loads treat a missing file as no data: null
 * for the single record, an empty list for the lists. Property names are matched
 * case-insensitively on load.
 */
namespace TorvaRix.ServerGuard.Core;

using System.Text.Json;

public sealed record RansomwareProtectionState(string Status, IReadOnlyList<string> ProtectedFolders, int ChangesInWindow,
    DateTimeOffset CheckedAt, DateTimeOffset? LastDetectionAt, string Detail);

public static class RansomwareProtectionStateStore
{
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "ransomware-protection-state.json");

    public static async Task SaveAsync(RansomwareProtectionState state, CancellationToken ct = default)
    {
        // GetDirectoryName cannot return null here because DefaultPath is a directory combined
        // with a file name. CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        // The "N" format gives 32 hex digits with no hyphens, so each save gets its own temporary
        // file. Two concurrent saves therefore never write the same temporary file, and whichever
        // move runs last wins.
        var temporary = $"{DefaultPath}.{Guid.NewGuid():N}.tmp";
        // UTF8Encoding(false) writes no byte order mark.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false), ct);
        // If the write above throws or is cancelled, this move never runs. The target keeps its
        // previous content, though a temporary file may be left behind.
        File.Move(temporary, DefaultPath, true);
    }

    public static async Task<RansomwareProtectionState?> LoadAsync(CancellationToken ct = default)
    {
        // A file removed after this check makes the read throw, which the catch below turns into
        // null.
        if (!File.Exists(DefaultPath)) return null;
        // Corrupt or unreadable content gives null, the same as a missing file; cancellation is
        // passed on.
        try { return JsonSerializer.Deserialize<RansomwareProtectionState>(await File.ReadAllTextAsync(DefaultPath, ct), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (Exception exception) when (exception is not OperationCanceledException) { return null; }
    }
}

public sealed record QuarantinedProcess(string Id, string ProcessPath, string Sha256, int ProcessId, string Reason,
    DateTimeOffset QuarantinedAt, string FirewallRuleName, bool Active);

public static class QuarantinedProcessStore
{
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "quarantined-processes.json");

    public static async Task<IReadOnlyList<QuarantinedProcess>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(DefaultPath)) return Array.Empty<QuarantinedProcess>();
        // A file holding the JSON literal null gives an empty list, not null. Only corrupt content
        // reads as empty: a locked or unreadable file and cancellation are passed on, so no caller
        // saves an empty list over the records.
        try { return JsonSerializer.Deserialize<List<QuarantinedProcess>>(await File.ReadAllTextAsync(DefaultPath, ct), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []; }
        catch (JsonException) { return Array.Empty<QuarantinedProcess>(); }
    }

    /// <summary>
    /// The file is replaced by exactly the entries given, so any stored entry not in the sequence
    /// is dropped. An empty sequence saves an empty JSON array.
    /// </summary>
    public static async Task SaveAsync(IEnumerable<QuarantinedProcess> entries, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        var temporary = $"{DefaultPath}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false), ct);
        File.Move(temporary, DefaultPath, true);
    }
}

public sealed record CompletedTrustedProcessRemediation(string IdempotencyKey, string CommandId, DateTimeOffset CompletedAt);

public static class TrustedProcessRemediationStateStore
{
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "trusted-process-remediations.json");

    public static async Task<IReadOnlyList<CompletedTrustedProcessRemediation>> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(DefaultPath)) return Array.Empty<CompletedTrustedProcessRemediation>();
        // As with the quarantine records, only corrupt content reads as empty.
        try { return JsonSerializer.Deserialize<List<CompletedTrustedProcessRemediation>>(await File.ReadAllTextAsync(DefaultPath, ct), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []; }
        catch (JsonException) { return Array.Empty<CompletedTrustedProcessRemediation>(); }
    }

    /// <summary>
    /// Uses the same create-directory, temporary-write and overwrite-move sequence as the other
    /// stores, so a failed save leaves the previous list intact.
    /// </summary>
    public static async Task SaveAsync(IEnumerable<CompletedTrustedProcessRemediation> entries, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        var temporary = $"{DefaultPath}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false), ct);
        File.Move(temporary, DefaultPath, true);
    }
}
