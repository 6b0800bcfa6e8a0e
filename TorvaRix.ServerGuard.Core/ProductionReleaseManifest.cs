/*
 * Defines release and heartbeat response records, plus a store that keeps the trusted organization
 * IP strings as JSON under the management registration directory. Saving writes a temporary file
 * and then moves it over the target. Loading returns an empty list when the file is missing,
 * corrupt or unreadable.
 */
using System.Text.Json;

namespace TorvaRix.ServerGuard.Core;

public sealed record CentralRelease(string AppVersion, string PolicyVersion, string DownloadUrl, string Sha256, string ReleaseNotes, DateTimeOffset? UpdatedAt, string Signature = null, string SigningKeyId = null, string SignatureAlgorithm = null);
public sealed record HeartbeatResponse(string Status, CentralRelease Release, IReadOnlyList<string> TrustedOrganizationIps = null);

public static class TrustedOrganizationIpStore
{
 private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
 public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "trusted-organization-ips.json");
 public static async Task SaveAsync(IReadOnlyCollection<string> values, CancellationToken cancellationToken = default)
 {
  Directory.CreateDirectory(Path.GetDirectoryName(DefaultPath));
  string temporaryPath = DefaultPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
  await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(values.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase), JsonOptions), new System.Text.UTF8Encoding(false), cancellationToken);
  File.Move(temporaryPath, DefaultPath, true);
 }
 public static async Task<IReadOnlyList<string>> LoadAsync(CancellationToken cancellationToken = default)
 {
  if (!File.Exists(DefaultPath)) return Array.Empty<string>();
  // A file holding the JSON literal null deserializes to null, which becomes an empty list.
  try { return JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(DefaultPath, cancellationToken)) ?? new List<string>(); }
  catch (JsonException) { return Array.Empty<string>(); } catch (IOException) { return Array.Empty<string>(); }
 }
}
