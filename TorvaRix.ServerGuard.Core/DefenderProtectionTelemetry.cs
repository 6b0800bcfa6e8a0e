/*
 * Stores a Defender reminder state record as indented JSON in a file under the management
 * registration directory, next to a telemetry record describing protection status. Saving writes a
 * uniquely named temporary file and then moves it over the target, so the target is replaced in
 * one step rather than left half written. Loading returns null when the file is absent, holds
 * invalid JSON or cannot be read. Clear deletes the file and ignores IO and access errors.
 */
namespace TorvaRix.ServerGuard.Core;

using System.Text.Json;

public sealed record DefenderProtectionTelemetry(string Status, string ThreatName, int? EventId, DateTimeOffset? ObservedAt, string Resource,
 bool? AntivirusEnabled = null, bool? RealtimeProtectionEnabled = null, bool? ServiceRunning = null, string HealthError = null);
public sealed record DefenderReminderState(string Fingerprint, DateTimeOffset DetectedAt, DateTimeOffset? LastReminderAt, int ReminderCount);
public static class DefenderReminderStateStore
{
 private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
 public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "defender-reminder-state.json");
 public static async Task SaveAsync(DefenderReminderState value, string path = null, CancellationToken cancellationToken = default)
 {
  // The GUID suffix keeps concurrent saves from sharing a temporary file; the encoding omits the
  // UTF-8 byte order mark.
  path ??= DefaultPath; Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
  await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, JsonOptions), new System.Text.UTF8Encoding(false), cancellationToken); File.Move(temp, path, true);
 }
 public static async Task<DefenderReminderState> LoadAsync(string path = null, CancellationToken cancellationToken = default)
 { path ??= DefaultPath; if (!File.Exists(path)) return null; try { return JsonSerializer.Deserialize<DefenderReminderState>(await File.ReadAllTextAsync(path, cancellationToken), JsonOptions); } catch (JsonException) { return null; } catch (IOException) { return null; } }
 public static void Clear(string path = null)
 { path ??= DefaultPath; try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
