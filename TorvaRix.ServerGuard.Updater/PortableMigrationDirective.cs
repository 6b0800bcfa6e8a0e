/*
 * Immutable value record pairing a schema version with a target directory, selection mode and
 * folder name.
 */
namespace TorvaRix.ServerGuard.Updater;

internal sealed record PortableMigrationDirective(
    int SchemaVersion,
    string TargetDirectory,
    string SelectionMode,
    string FolderName);
