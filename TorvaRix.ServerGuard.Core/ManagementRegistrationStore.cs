/*
 * Builds a stable machine fingerprint, protects a device credential with machine-scope DPAPI,
 * summarises local IPv4 addresses and saves or loads the management registration as JSON.
 * DeviceFingerprint hashes the registry MachineGuid together with an installation GUID kept in a
 * file under ManagementRegistrationStore.DefaultDirectory, so both classes depend on that
 * directory and its environment override. DeviceCredentialProtection turns a credential into
 * base64 DPAPI text and back. ManagementRegistrationStore passes every registration through
 * ClientSecretStorageGuard.ValidateManagedRegistration, before writing it and after reading it.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorvaRix.ServerGuard.Core;

public static class DeviceFingerprint
{
    /// <summary>
    /// The file lives in the data directory and holds the installation GUID in 32-digit "N" form.
    /// </summary>
    private const string InstallationIdFileName = "device-installation-id";

    public static string Create()
    {
        // A missing key or value yields null and ends in InvalidOperationException; a successful
        // call also creates the installation ID file if absent.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new InvalidOperationException("Windows MachineGuid를 읽을 수 없습니다.");
        }

        return CreateFromMachineGuidAndInstallationId(machineGuid, GetOrCreateInstallationId());
    }

    /// <summary>
    /// Hashes only the trimmed, upper-cased MachineGuid, so for the same machine it gives a
    /// different value than Create.
    /// </summary>
    public static string CreateFromMachineGuid(string machineGuid)
    {
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new ArgumentException("MachineGuid가 비어 있습니다.", nameof(machineGuid));
        }

        var normalized = machineGuid.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    public static string CreateFromMachineGuidAndInstallationId(string machineGuid, string installationId)
    {
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new ArgumentException("MachineGuid가 비어 있습니다.", nameof(machineGuid));
        }

        if (string.IsNullOrWhiteSpace(installationId))
        {
            throw new ArgumentException("설치 장치 ID가 비어 있습니다.", nameof(installationId));
        }

        // GUID-shaped IDs are rewritten to "N" form, so "{AB12...}" and "ab12..." give the same
        // fingerprint; anything else is used trimmed as is.
        var normalizedInstallationId = Guid.TryParse(
                installationId.Trim(),
                out var parsedInstallationId)
            ? parsedInstallationId.ToString("N")
            : installationId.Trim();
        // The result is 64 upper-case hex digits: the SHA-256 of the UTF-8 text
        // "MACHINEGUID|INSTALLATIONID".
        var source = machineGuid.Trim().ToUpperInvariant()
            + "|" + normalizedInstallationId.ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }

    private static string GetOrCreateInstallationId()
    {
        var directory = ManagementRegistrationStore.DefaultDirectory;
        var path = Path.Combine(directory, InstallationIdFileName);
        Directory.CreateDirectory(directory);

        // An unparsable file falls through; the later Move then fails because the file exists, and
        // the catch throws InvalidDataException rather than replacing it.
        if (File.Exists(path)
            && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
        {
            return existing.ToString("N");
        }

        var value = Guid.NewGuid().ToString("N");
        // Writing to a uniquely named temporary file first means the ID file appears complete or
        // not at all.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, value, new UTF8Encoding(false));
        try
        {
            // With overwrite false, a file created meanwhile by another process makes Move throw,
            // and that process's ID is returned instead.
            File.Move(temporary, path, overwrite: false);
            return value;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another startup won the race; never replace an established ID.
            File.Delete(temporary);
            if (Guid.TryParse(File.ReadAllText(path).Trim(), out var winner))
            {
                return winner.ToString("N");
            }

            throw new InvalidDataException("기존 설치 장치 ID 파일이 손상되었습니다.");
        }
    }
}

public static class LocalNetworkAddress
{
    public static string? GetIpv4Addresses()
    {
        try
        {
            var addresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(static item =>
                    item.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && item.NetworkInterfaceType
                        is not System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                        and not System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                .SelectMany(static item => item.GetIPProperties().UnicastAddresses)
                .Select(static item => item.Address)
                .Where(static item => item.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !System.Net.IPAddress.IsLoopback(item)
                    && !item.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(static item => item.ToString())
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .Take(8);
            var result = string.Join(", ", addresses);
            // No qualifying address, or any exception while enumerating, yields null rather than
            // an empty string.
            return result.Length == 0 ? null : result;
        }
        catch
        {
            return null;
        }
    }
}

public static class DeviceCredentialProtection
{
    public static string Protect(string credential)
    {
        if (string.IsNullOrWhiteSpace(credential))
        {
            throw new ArgumentException("장치 인증키가 비어 있습니다.", nameof(credential));
        }

        var bytes = Encoding.UTF8.GetBytes(credential);
        // LocalMachine scope lets any account on this machine unprotect the blob, and the blob
        // cannot be unprotected on another machine.
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        // Only the byte copy is cleared; the credential string itself stays in memory.
        CryptographicOperations.ZeroMemory(bytes);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string protectedCredential)
    {
        // Invalid base64 throws FormatException, and a blob from another machine makes Unprotect
        // throw.
        var protectedBytes = Convert.FromBase64String(protectedCredential);
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
        try
        {
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}

public static class ManagementRegistrationStore
{
    /// <summary>
    /// Setting this variable moves both the registration file and the installation ID file.
    /// </summary>
    public const string DataDirectoryEnvironmentVariable =
        "TORVARIX_SERVERGUARD_DATA_DIRECTORY";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string DefaultDirectory
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(
                DataDirectoryEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(configured))
            {
                // A relative value is resolved against the current working directory.
                return Path.GetFullPath(configured);
            }

            var common = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(common, "TorvaRix", "ServerGuard");
        }
    }

    public static string DefaultPath => Path.Combine(DefaultDirectory, "management.json");

    public static async Task SaveAsync(
        ManagementRegistration registration,
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any disk access, so a rejected registration leaves the existing
        // file untouched.
        ClientSecretStorageGuard.ValidateManagedRegistration(registration);
        path ??= DefaultPath;
        Directory.CreateDirectory(
            Path.GetDirectoryName(path) ?? throw new InvalidOperationException("등록 파일 경로가 올바르지 않습니다."));
        // The temporary file sits beside the target, and Move with overwrite true replaces it in
        // one step, so readers see the old or the new content.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var json = JsonSerializer.Serialize(registration, JsonOptions);
        await File.WriteAllTextAsync(temporary, json, new UTF8Encoding(false), cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    public static async Task<ManagementRegistration?> LoadAsync(string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        // A missing file yields null, like a file whose JSON is the literal null, and neither case
        // is validated.
        if (!File.Exists(path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);
        // Property names match case-insensitively here, unlike the save options, so keys written
        // in other casing still load.
        var loaded = JsonSerializer.Deserialize<ManagementRegistration>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (loaded is not null)
        {
            ClientSecretStorageGuard.ValidateManagedRegistration(loaded);
        }
        return loaded;
    }
}
