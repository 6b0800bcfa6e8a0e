/*
 * Persists the outcome of the last Defender remediation attempt as indented JSON in the management
 * data directory. DefenderRemediationDecision reads this state back to throttle retries across
 * agent runs and reboots.
 */
using System.Text.Json;

namespace TorvaRix.ServerGuard.Agent;

internal sealed record DefenderRemediationState(
    string Status, bool RestartRequired, string Message,
    DateTimeOffset AttemptedAt, DateTimeOffset BootStartedAt);

internal static class DefenderRemediationStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true
    };

    internal static string DefaultPath => Path.Combine(
        TorvaRix.ServerGuard.Core.ManagementRegistrationStore.DefaultDirectory,
        "defender-remediation-state.json");

    internal static async Task SaveAsync(
        DefenderRemediationState value, CancellationToken cancellationToken)
    {
        var path = DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The state is written to a uniquely named temporary file and then moved over the target.
        // Readers therefore see either the previous file or a complete new one, never a partial
        // write.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(
            temporary, JsonSerializer.Serialize(value, JsonOptions),
            new System.Text.UTF8Encoding(false), cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    internal static async Task<DefenderRemediationState?> LoadAsync(
        CancellationToken cancellationToken)
    {
        var path = DefaultPath;
        // A missing file means no previous attempt is known, so ShouldAttempt will allow one.
        if (!File.Exists(path)) return null;
        try
        {
            var raw = await File.ReadAllTextAsync(path, cancellationToken);
            return JsonSerializer.Deserialize<DefenderRemediationState>(raw, JsonOptions);
        }
        catch (Exception exception) when (
            exception is IOException or JsonException) { return null; }
    }

    internal static void Clear()
    {
        // File.Delete does not throw for a missing file. I/O and access errors are ignored, so a
        // stale state file may remain.
        try { File.Delete(DefaultPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
