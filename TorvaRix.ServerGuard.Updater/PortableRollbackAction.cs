/*
 * Lists the steps of a portable rollback, numbered from zero in declaration order.
 */
namespace TorvaRix.ServerGuard.Updater;

internal enum PortableRollbackAction
{
    TerminateRecoveryProcesses,
    StopService,
    StopInstallProcesses,
    RestoreFiles,
    RestartService,
    RestartLauncher
}
