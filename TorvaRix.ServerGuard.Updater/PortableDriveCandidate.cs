/*
 * Immutable value record for one drive root: free space, an existing-portable-folder flag and a
 * current-drive flag.
 */
namespace TorvaRix.ServerGuard.Updater;

internal sealed record PortableDriveCandidate(
    string Root,
    long AvailableFreeSpace,
    bool HasExistingPortableFolder,
    bool IsCurrentDrive);
