/*
 * Lists the portable start steps (setup, service, launcher), numbered from zero in declaration
 * order.
 */
namespace TorvaRix.ServerGuard.Updater;

internal enum PortableStartAction
{
    RunSetup,
    StartService,
    StartLauncher
}
