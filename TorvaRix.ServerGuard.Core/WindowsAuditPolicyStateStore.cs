/*
 * Saves and loads one WindowsAuditPolicyState as indented JSON in the registration store's
 * directory. Saving writes to a uniquely named temporary file and then moves it over the target.
 * Loading returns null when the file is absent or cannot be read or parsed.
 */
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

/// Persists the audit policy applied to the host.
public static class WindowsAuditPolicyStateStore
{
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "audit-policy-state.json");

    public static async Task SaveAsync(WindowsAuditPolicyState state, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath)!);
        var temporary = DefaultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // UTF8Encoding(false) writes the text without a byte-order mark.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false), cancellationToken);
        File.Move(temporary, DefaultPath, true);
    }

    public static async Task<WindowsAuditPolicyState?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(DefaultPath)) { return null; }
        try
        {
            // Property names match regardless of casing, and a JSON null literal also comes back
            // as null.
            return JsonSerializer.Deserialize<WindowsAuditPolicyState>(await File.ReadAllTextAsync(DefaultPath, cancellationToken), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }
}
