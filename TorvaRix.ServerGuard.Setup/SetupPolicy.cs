/*
 * Reads a JSON setup policy, accepts only schema version 1, and normalizes its values. Environment
 * variables are expanded, and the enrollment and log paths are made absolute relative to the
 * policy file's folder.
 */
namespace TorvaRix.ServerGuard.Setup;

internal sealed record SetupPolicyDocument(
    int SchemaVersion = 1,
    bool Unattended = true,
    string? ApiBaseUrl = null,
    string? EnrollmentFile = null,
    string? MachineName = null,
    string? InstallDirectory = null,
    bool DeleteEnrollmentFile = true,
    string? LogFile = null);

internal static class SetupPolicy
{
    public const string AutomaticFileName = "setup-policy.json";

    public static SetupPolicyDocument? Load(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Setup 정책 파일을 찾을 수 없습니다.", fullPath);
        }

        var json = File.ReadAllText(fullPath);
        // Property names match case-insensitively. A JSON literal null deserializes to null and
        // throws here, so Load never actually returns null.
        var document = System.Text.Json.JsonSerializer.Deserialize<SetupPolicyDocument>(
            json,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Setup 정책 파일을 읽을 수 없습니다.");
        // A missing schemaVersion takes the record default of 1 and passes this check.
        if (document.SchemaVersion != 1)
        {
            throw new InvalidDataException($"지원하지 않는 Setup 정책 버전입니다: {document.SchemaVersion}");
        }

        var baseDirectory = Path.GetDirectoryName(fullPath)!;

        // InstallDirectory and MachineName are only expanded, not resolved, so a relative install
        // directory stays relative. ApiBaseUrl is left unchanged.
        return document with
        {
            EnrollmentFile = Resolve(baseDirectory, document.EnrollmentFile),
            InstallDirectory = Expand(document.InstallDirectory),
            LogFile = Resolve(baseDirectory, document.LogFile),
            MachineName = Expand(document.MachineName)
        };
    }

    /// <summary>
    /// Example: "logs\setup.log" with the policy at C:\cfg\setup-policy.json gives
    /// C:\cfg\logs\setup.log. A rooted value is only normalized.
    /// </summary>
    private static string? Resolve(string baseDirectory, string? value)
    {
        value = Expand(value);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return Path.IsPathRooted(value)
            ? Path.GetFullPath(value)
            : Path.GetFullPath(Path.Combine(baseDirectory, value));
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null. Unknown variable references stay as written.
    /// </summary>
    private static string? Expand(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : Environment.ExpandEnvironmentVariables(value.Trim());
    }
}
