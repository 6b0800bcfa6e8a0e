/*
 * Writes, reads and deletes the portable product's uninstall entry under HKEY_LOCAL_MACHINE.
 * Register fills the entry only when the uninstaller executable is already in the install
 * directory, and points both uninstall commands at it with --uninstall-portable.
 * GetInstallLocation reads back the stored directory, and Remove deletes the whole key. The key
 * path is the same string PortableServiceRegistration uses, so each class overwrites or removes
 * the other's entry.
 */
using Microsoft.Win32;

namespace TorvaRix.ServerGuard.Core;

public static class PortableProductRegistration
{
    public const string SetupFileName = "TorvaRix.ServerGuard.Portable.Setup.exe";
    public const string UninstallerFileName = "TorvaRix.ServerGuard.Portable.Uninstall.exe";
    public const string RegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TorvaRixServerGuardPortable";

    public static void Register(string installDirectory, string version)
    {
        var directory = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var uninstaller = Path.Combine(directory, UninstallerFileName);
        // A missing uninstaller makes Register return silently, so no entry is written that has
        // nothing to run.
        if (!File.Exists(uninstaller))
        {
            return;
        }

        using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath, true)
            ?? throw new InvalidOperationException("포터블 제거 정보를 등록할 수 없습니다.");
        key.SetValue("DisplayName", "TorvaRix Server Guard 포터블 보호", RegistryValueKind.String);
        key.SetValue("DisplayVersion", version, RegistryValueKind.String);
        key.SetValue("Publisher", "Northwind Labs", RegistryValueKind.String);
        key.SetValue("InstallLocation", directory, RegistryValueKind.String);
        key.SetValue("DisplayIcon", Path.Combine(directory, "TorvaRix.ServerGuard.Portable.exe"), RegistryValueKind.String);
        key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall-portable", RegistryValueKind.String);
        key.SetValue("QuietUninstallString", $"\"{uninstaller}\" --uninstall-portable --quiet", RegistryValueKind.String);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public static string? GetInstallLocation()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, false);
        return key?.GetValue("InstallLocation") as string;
    }

    /// <summary>
    /// Passing false lets removal succeed quietly when the key does not exist.
    /// </summary>
    public static void Remove()
        => Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyPath, false);
}
