using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

/// <summary>The interactive logons the Agent last saw, and those the policy does not allow.</summary>
public sealed record InteractiveAccountState(
    IReadOnlyList<InteractiveSessionAccount> ActiveSessions,
    IReadOnlyList<InteractiveSessionAccount> UnauthorizedSessions,
    DateTimeOffset CheckedAt);

/// Shares the Agent's interactive logon check with the Tray's safety scan.
public static class InteractiveAccountStateStore
{
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "interactive-account-state.json");

    public static async Task SaveAsync(InteractiveAccountState state, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        var temporary = DefaultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false), cancellationToken);
        File.Move(temporary, DefaultPath, true);
    }

    /// <summary>A missing or unreadable file gives null, which the safety scan reports.</summary>
    public static async Task<InteractiveAccountState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(DefaultPath)) { return null; }
        try
        {
            return JsonSerializer.Deserialize<InteractiveAccountState>(await File.ReadAllTextAsync(DefaultPath, cancellationToken), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }
}
