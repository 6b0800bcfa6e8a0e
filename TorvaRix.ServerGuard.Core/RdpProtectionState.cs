using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Minimal local state displayed by the tray and PWA after a protection operation.
/// </summary>
public sealed record RdpProtectionState(
    string Status,
    DateTimeOffset CheckedAt,
    int CurrentPort,
    int? DesiredPort = null,
    IReadOnlyList<string>? AllowedSourceRanges = null,
    string? PendingPolicyVersion = null,
    DateTimeOffset? RollbackDeadline = null,
    bool RestartRequired = false,
    int? PreviousPort = null,
    IReadOnlyList<string>? PreviousAllowedSourceRanges = null,
    string? FailedPolicyVersion = null,
    string? LastError = null,
    string? AuditedPolicyVersion = null,
    IReadOnlyList<string>? ObservedRemoteAddresses = null);

/// <summary>
/// Loads and persists the minimal local state shown by the tray and PWA.
/// </summary>
public static class RdpProtectionStateStore
{
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "rdp-protection-state.json");

    public static async Task<RdpProtectionState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(DefaultPath))
        {
            return null;
        }

        // A missing, malformed or unreadable file all yield null, so callers treat it as no
        // recorded state rather than failing.
        try
        {
            // Case-insensitive matching lets files with differently cased property names still
            // load.
            return JsonSerializer.Deserialize<RdpProtectionState>(
                await File.ReadAllTextAsync(DefaultPath, cancellationToken),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
    }

    public static async Task SaveAsync(RdpProtectionState state, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        // A unique temporary name beside the target keeps concurrent saves from sharing a file,
        // and staying in the same directory keeps the final move a rename on one volume.
        var temporary = DefaultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Written as UTF-8 without a byte-order mark.
        await File.WriteAllTextAsync(
            temporary,
            JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }),
            new System.Text.UTF8Encoding(false),
            cancellationToken);
        // A rename keeps the previous state intact if the command crashes mid-write.
        File.Move(temporary, DefaultPath, overwrite: true);
    }
}
