using Microsoft.Win32;

namespace TorvaRix.ServerGuard.Core;

public static class InstalledProductRegistration
{
    public const string UninstallerFileName = "TorvaRix.ServerGuard.Uninstall.exe";
    public const string RegistryKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TorvaRixServerGuard";

    public static void Register(string installDirectory, string version)
    {
        // Trimming makes "C:\App\" become "C:\App", so InstallLocation has the same form however
        // the directory was given.
        var normalized = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var uninstaller = Path.Combine(normalized, UninstallerFileName);
        // The installer first publishes the runtime files and only then copies the
        // dedicated uninstaller. Do not register a half-installed product, or Windows
        // reports ERROR_FILE_NOT_FOUND when the user clicks Add/Remove Programs.
        if (!File.Exists(uninstaller))
        {
            return;
        }

        // Writing under HKLM needs elevation. CreateSubKey opens an existing key, so registering
        // again overwrites the values.
        using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath, true)
            ?? throw new InvalidOperationException("프로그램 제거 정보를 등록할 수 없습니다.");
        key.SetValue("DisplayName", "TorvaRix Server Guard", RegistryValueKind.String);
        key.SetValue("DisplayVersion", version, RegistryValueKind.String);
        key.SetValue("Publisher", "Northwind Software", RegistryValueKind.String);
        key.SetValue("InstallLocation", normalized, RegistryValueKind.String);
        key.SetValue("DisplayIcon", uninstaller, RegistryValueKind.String);
        // The quotes keep install paths that contain spaces in one piece.
        key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall", RegistryValueKind.String);
        key.SetValue("QuietUninstallString", $"\"{uninstaller}\" --uninstall --quiet", RegistryValueKind.String);
        // No Change or Repair handler is registered, so both actions are hidden.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// A missing key is not an error, so removal can be repeated.
    /// </summary>
    public static void Remove() => Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyPath, throwOnMissingSubKey: false);
}
