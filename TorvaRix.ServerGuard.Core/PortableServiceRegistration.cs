/*
 * Records where the portable agent service is installed, using a JSON marker file in the install
 * directory, and manages the service's uninstall entry. WriteMarker stores the normalized
 * directory and a UTC timestamp. IsInstalledAt accepts a directory only when its marker names that
 * same directory, so a folder copied or moved elsewhere is rejected. FindLegacyInstallDirectory
 * reads the service's ImagePath from the services key. ResolveLegacyInstallDirectory derives a
 * directory from that path and confirms it through the marker. RegisterUninstall and
 * RemoveUninstall use the same uninstall key as PortableProductRegistration, but point the
 * commands at the portable main executable with --uninstall-service.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// The record is written and read with default serializer options, so its JSON property names must
/// match InstallDirectory and InstalledAt exactly, including case.
/// </summary>
public sealed record PortableServiceMarker(string InstallDirectory, DateTimeOffset InstalledAt);

public static class PortableServiceRegistration
{
    public const string ServiceName = "TorvaRixServerGuardAgent";
    public const string ServiceDisplayName = "TorvaRix Server Guard Portable Agent";
    public const string MarkerFileName = "portable-service.json";
    public const string TrayRunValueName = "TorvaRix Server Guard Portable Tray";
    public const string TrayTaskName = "TorvaRix Server Guard Portable Tray";
    public const string RegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TorvaRixServerGuardPortable";

    public static string MarkerPath(string installDirectory)
        => Path.Combine(Path.GetFullPath(installDirectory), MarkerFileName);

    public static bool IsInstalledAt(string installDirectory)
    {
        try
        {
            // Both this path and the marker's stored path are trimmed of a trailing backslash, so
            // D:\x\ and D:\x compare equal.
            var normalized = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var marker = ReadMarker(normalized);
            return marker is not null
                && Path.GetFullPath(marker.InstallDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(normalized, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure, including a malformed marker that makes Deserialize throw, counts as
            // not installed.
            return false;
        }
    }

    public static PortableServiceMarker? ReadMarker(string installDirectory)
    {
        var path = MarkerPath(installDirectory);
        // A file containing the JSON literal null yields a null marker, the same as a missing
        // file.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<PortableServiceMarker>(File.ReadAllText(path))
            : null;
    }

    public static string? FindLegacyInstallDirectory()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}", false);
            return ResolveLegacyInstallDirectory(key?.GetValue("ImagePath") as string);
        }
        catch
        {
            // A missing service key reaches here as null through key?, not as an exception.
            return null;
        }
    }

    /// <summary>
    /// Example: "\"C:\App\runtime\TorvaRix.ServerGuard.Agent.exe\" --service" yields C:\App, but
    /// only if C:\App holds a matching marker.
    /// </summary>
    public static string? ResolveLegacyInstallDirectory(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        var expanded = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        string executable;
        if (expanded.StartsWith('"'))
        {
            var end = expanded.IndexOf('"', 1);
            // end < 2 rejects an unterminated quote (IndexOf gives -1) and an empty pair ""
            // (IndexOf gives 1).
            if (end < 2) return null;
            executable = expanded[1..end];
        }
        else
        {
            // An unquoted path is cut after the first ".exe", so
            // C:\App\runtime\TorvaRix.ServerGuard.Agent.exe --service keeps only the executable
            // path.
            var token = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (token < 0) return null;
            executable = expanded[..(token + 4)];
        }

        if (!Path.GetFileName(executable).Equals("TorvaRix.ServerGuard.Agent.exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var runtimeDirectory = Path.GetDirectoryName(Path.GetFullPath(executable));
        // The agent must sit in a folder named runtime; its parent is then taken as the install
        // directory.
        if (runtimeDirectory is null || !Path.GetFileName(runtimeDirectory).Equals("runtime", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var candidate = Directory.GetParent(runtimeDirectory)?.FullName;
        // The candidate is returned only if its own marker confirms it.
        return candidate is not null && IsInstalledAt(candidate) ? candidate : null;
    }

    public static void WriteMarker(string installDirectory)
    {
        var normalized = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var marker = new PortableServiceMarker(normalized, DateTimeOffset.UtcNow);
        // The marker stores the normalized path so that IsInstalledAt compares like with like; any
        // existing marker is overwritten.
        File.WriteAllText(MarkerPath(normalized), JsonSerializer.Serialize(marker, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void RegisterUninstall(string installDirectory, string version)
    {
        var normalized = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // The portable main executable serves as both the icon and the uninstall command for this
        // entry.
        var uninstaller = Path.Combine(normalized, "TorvaRix.ServerGuard.Portable.exe");
        using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath, true)
            ?? throw new InvalidOperationException("포터블 버전 제거 정보를 등록할 수 없습니다.");
        key.SetValue("DisplayName", "TorvaRix Server Guard 포터블 보호 버전", RegistryValueKind.String);
        key.SetValue("DisplayVersion", version, RegistryValueKind.String);
        key.SetValue("Publisher", "Northwind Labs", RegistryValueKind.String);
        key.SetValue("InstallLocation", normalized, RegistryValueKind.String);
        key.SetValue("DisplayIcon", uninstaller, RegistryValueKind.String);
        key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall-service", RegistryValueKind.String);
        key.SetValue("QuietUninstallString", $"\"{uninstaller}\" --uninstall-service --quiet", RegistryValueKind.String);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public static void RemoveUninstall()
        => Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyPath, false);
}
