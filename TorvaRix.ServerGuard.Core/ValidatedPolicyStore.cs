/*
 * Persists a ValidatedPolicyState as indented JSON and reads it back, by default from
 * active-policy.json in the registration store's directory. A missing file loads as null.
 */
using System.Text;
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

public static class ValidatedPolicyStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "active-policy.json");

    public static async Task SaveAsync(ValidatedPolicyState state, string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("정책 파일 경로가 올바르지 않습니다."));
        // The JSON is written to a uniquely named temporary file next to the target and then moved
        // over the target with overwrite. This replaces the file in one move instead of writing it
        // in place.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, JsonOptions), new UTF8Encoding(false), cancellationToken);
        File.Move(temporary, path, true);
    }

    public static async Task<ValidatedPolicyState?> LoadAsync(string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        if (!File.Exists(path)) return null;
        // The state is saved with default property names, and reading here ignores case, so
        // differently cased names still load. Malformed JSON throws.
        return JsonSerializer.Deserialize<ValidatedPolicyState>(
            await File.ReadAllTextAsync(path, cancellationToken),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }
}
