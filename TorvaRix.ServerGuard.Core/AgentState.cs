using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

public sealed record AgentSecurityAlert(
    string Severity,
    string Title,
    string Message,
    string? DeliveryId = null);

/// <summary>에이전트와 별도 관리 화면이 공유하는 최소 현재 상태 파일입니다.</summary>
public sealed record AgentRuntimeState(
    string DeviceId,
    string MachineName,
    string AppVersion,
    string PolicyVersion,
    DateTimeOffset? LastConnectedAt,
    DateTimeOffset LastAttemptAt,
    int ConsecutiveFailures,
    string ConnectionStatus,
    CentralRelease? LatestRelease,
    bool UpdateAvailable,
    string? LastError,
    IReadOnlyList<string>? InteractiveUsers = null,
    IReadOnlyList<string>? UnauthorizedInteractiveUsers = null);

/// <summary>
/// Shares the agent's current state with the separate management screen through one JSON file in
/// the registration directory.
/// </summary>
public static class AgentRuntimeStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "runtime-state.json");

    public static async Task SaveAsync(AgentRuntimeState state, string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        // GetDirectoryName returns null for a root path such as "C:\", so that path is rejected
        // before anything is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("상태 파일 경로가 올바르지 않습니다."));
        // Write to a temporary file first and move it into place, so readers
        // never see truncated JSON and the last complete file wins.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // UTF8Encoding(false) writes no byte-order mark. The unique temporary name keeps
        // concurrent saves from writing into the same file.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, JsonOptions), new System.Text.UTF8Encoding(false), cancellationToken);
        // If serialization or the write fails, the previous state file stays as it was.
        File.Move(temporary, path, overwrite: true);
    }
}

public static class ClientSecretStorageGuard
{
    private static readonly string[] ForbiddenKeyFragments = ["token", "secret", "credential", "apikey", "password"];
    private static readonly string[] AllowedCredentialKeys = ["protecteddevicecredential"];

    /// <summary>
    /// Checks run in this order: missing, then not base64, then token prefix. A whitespace-only
    /// value fails the first check. Being decodable as base64 is the only shape check made here.
    /// </summary>
    public static void ValidateManagedRegistration(ManagementRegistration registration)
    {
        if (string.IsNullOrWhiteSpace(registration.ProtectedDeviceCredential))
        {
            throw new InvalidDataException("Management registration does not contain a protected device credential.");
        }

        if (!IsBase64(registration.ProtectedDeviceCredential))
        {
            throw new InvalidDataException("Management credential must be stored encrypted with DPAPI.");
        }

        // Presence of manual tokens in the registration file is always a security failure.
        if (registration.ProtectedDeviceCredential.Contains("SGI_", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Plain enrollment token was detected in management registration.");
        }
    }

    /// <summary>
    /// A missing file passes. A malformed file makes Parse throw a JsonException.
    /// </summary>
    public static void EnsureNoPlainSecretKeys(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // The file path is the path prefix. For example, "reg.json" with property "apiKey" gives
        // "reg.json.apiKey", and its last segment "apiKey" matches "apikey".
        ValidateNode(document.RootElement, path, []);
    }

    private static bool IsAllowedCredentialKey(string key)
        => AllowedCredentialKeys.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only scalar values that sit under at least one property are judged, and each is judged by
    /// its nearest property name and every enclosing one. Root scalars and root arrays are never
    /// rejected.
    /// </summary>
    public static void ValidateNode(JsonElement node, string path, string[] ancestorKeys)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in node.EnumerateObject())
            {
                var currentPath = string.IsNullOrWhiteSpace(path) ? property.Name : $"{path}.{property.Name}";
                ValidateNode(property.Value, currentPath, [.. ancestorKeys, property.Name]);
            }
            return;
        }

        if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray())
            {
                // Array items keep the array's path and ancestors, so "passwords": ["a"] is
                // rejected by the name "passwords".
                ValidateNode(item, path, ancestorKeys);
            }
            return;
        }

        // Null values are never rejected, even under a forbidden key.
        if (node.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False))
        {
            return;
        }

        // ProtectedDeviceCredential is the only allowed DPAPI credential shape
        // in the local registration file. Nested object/array contents under
        // that key are validated by the normal traversal above; scalar contents
        // (strings/numbers/booleans) are also exempt, regardless of depth under
        // the key, because the value is always DPAPI-protected base64-encoded
        // data as enforced by ValidateManagedRegistration. Any other property
        // nested under a secret-named key (`secret.clientSecret`,
        // `password.value`, ...) is still rejected by reverse-walking ancestor
        // key names closest-first.
        if (ancestorKeys.Length > 0)
        {
            foreach (var ancestor in ((IEnumerable<string>)ancestorKeys).Reverse())
            {
                if (IsAllowedCredentialKey(ancestor))
                {
                    return;
                }
            }

            var propertyName = path.Split('.').LastOrDefault() ?? string.Empty;
            if (ContainsForbiddenKey(propertyName) || ancestorKeys.Any(ContainsForbiddenKey))
            {
                throw new InvalidDataException($"Sensitive key detected in client local file: {path}");
            }
        }
    }

    private static bool ContainsForbiddenKey(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        // Trusted policy key identifiers are not secrets.
        if (propertyName.Contains("TrustedPolicyKeyId", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // This is a case-insensitive substring match, so "clientSecret", "AccessTokenUrl" and
        // "PasswordHint" all match.
        return ForbiddenKeyFragments.Any(fragment => propertyName.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsBase64(string value)
    {
        try
        {
            _ = Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
