/*
 * Starts the tray process. It reads command-line switches and lets only one instance per mode run
 * through a named mutex. UI-thread, app-domain and task exceptions are routed to TrayDiagnostics,
 * then either a preview MainForm or a TrayContext message loop runs. The portable data path must
 * be in the environment before either is built.
 */
using TorvaRix.ServerGuard.Tray;

namespace TorvaRix.ServerGuard.Tray;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var uiPreview = args.Contains("--ui-preview", StringComparer.OrdinalIgnoreCase);
        var portableDataDirectory = ArgumentValue(args, "--portable-data-directory");
        if (!string.IsNullOrWhiteSpace(portableDataDirectory))
        {
            // Apply the explicit portable data root before any service/UI object reads paths.
            Environment.SetEnvironmentVariable(
                "TORVARIX_SERVERGUARD_DATA_DIRECTORY",
                Path.GetFullPath(portableDataDirectory));
        }

        // Preview and normal runs use different mutex names, so a preview can run beside the tray,
        // while a second instance of the same mode returns at once without showing anything.
        using var mutex = new Mutex(true, uiPreview ? @"Local\TorvaRixServerGuardTrayPreview" : @"Local\TorvaRixServerGuardTray", out var createdNew);
        if (!createdNew)
        {
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, eventArgs) =>
            TrayDiagnostics.Write("UI 처리 중 예외", eventArgs.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            TrayDiagnostics.Write("처리되지 않은 예외", eventArgs.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            TrayDiagnostics.Write("비동기 작업 예외", eventArgs.Exception);
            // Marking the exception observed after logging keeps the runtime from treating it as
            // unhandled.
            eventArgs.SetObserved();
        };

        try
        {
            if (uiPreview)
            {
                // The preview form gets a callback that does nothing and completes immediately.
                Application.Run(new MainForm(_ => Task.CompletedTask, forceFirstRun: false, previewMode: true));
                return;
            }

            Application.Run(new TrayContext(args.Contains("--installed", StringComparer.OrdinalIgnoreCase), args.Contains("--portable", StringComparer.OrdinalIgnoreCase)));
        }
        catch (Exception exception)
        {
            TrayDiagnostics.Write("Tray 프로세스 종료 예외", exception);
        }
    }

    private static string? ArgumentValue(string[] arguments, string name)
    {
        var index = Array.FindIndex(arguments, value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Gives null when the switch is absent or is the last argument, so
        // "--portable-data-directory" with nothing after it leaves the data path unchanged.
        return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
    }
}
