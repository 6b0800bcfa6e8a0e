/*
 * Holds the fixed install path and migration constants, and tests whether a path resolves to that
 * directory, ignoring case and trailing separators.
 */
namespace TorvaRix.ServerGuard.Core;

public static class PortableInstallLayout
{
    public const string CanonicalInstallDirectory = @"D:\ELVATRO\TorvaRix\serverguard";
    public const int MigrationSchemaVersion = 3;
    public const string MigrationSelectionMode = "canonicalPath";

    public static bool IsCanonicalInstallDirectory(string path)
        => string.Equals(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), CanonicalInstallDirectory, StringComparison.OrdinalIgnoreCase);
}
