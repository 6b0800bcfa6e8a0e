using System.Globalization;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Setup;

/// <summary>
/// Setup is shipped under several names (Setup, Uninstall, Portable.Setup, Portable.Uninstall).
/// Every program that starts a copy passes the switch of the task it wants, so the switches alone
/// choose the task. With no switch and no bundled setup-policy.json the installer window opens; any
/// other arguments are the unattended install's.
/// </summary>
internal static class Program
{
    private const string Title = "TorvaRix Server Guard 설치";

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 0 && !File.Exists(Path.Combine(AppContext.BaseDirectory, SetupPolicy.AutomaticFileName)))
        {
            Application.Run(new SetupForm());
            return 0;
        }
        return Run(args);
    }

    /// <summary>
    /// Returns the exit code the callers check: 0 for success, UnattendedSetup's codes for the
    /// unattended install, 1 for any other failure. With --quiet no message box is shown.
    /// </summary>
    internal static int Run(string[] args)
    {
        var quiet = Has(args, "--quiet") || Has(args, "/quiet") || Has(args, "/qn");
        var helperDirectory = AppContext.BaseDirectory;
        try
        {
            if (Has(args, "--install-portable-service"))
            {
                var source = Value(args, "--source-directory") ?? throw new ArgumentException("--source-directory 값이 필요합니다.");
                // --legacy-upgrade needs no branch of its own: the install finds the legacy service
                // and its marked folder, migrates the data and retires it.
                Wait(() => Has(args, "--migrate-fixed-disk-auto")
                    ? PortableInstallationWorkflow.MigrateAsync(source, PortableInstallationWorkflow.ResolveAutomaticFixedDiskInstallDirectory(source))
                    : PortableInstallationWorkflow.InstallAsync(source, source));
                return Done(quiet, "포터블 보호 서비스 설치를 완료했습니다.");
            }
            if (Has(args, "--restart-portable-service"))
            {
                Wait(() => PortableInstallationWorkflow.RestartServiceAsync());
                return 0;
            }
            if (Has(args, "--uninstall-portable") || Has(args, "--uninstall"))
            {
                // Quiet removal keeps registration and operational data; only a person can choose to
                // delete them.
                var purge = false;
                if (!quiet)
                {
                    var choice = MessageBox.Show(
                        "TorvaRix Server Guard를 제거합니다.\n\n[예] 프로그램과 로컬 운영 데이터를 모두 삭제\n[아니요] 프로그램만 삭제하고 등록 정보·정책 기록은 보존\n[취소] 제거하지 않음",
                        Title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                    if (choice == DialogResult.Cancel) return 1;
                    purge = choice == DialogResult.Yes;
                }
                // The uninstaller copies live in the folder they remove.
                Wait(() => Has(args, "--uninstall-portable")
                    ? PortableInstallationWorkflow.UninstallAsync(helperDirectory, purge)
                    : UninstallWorkflow.UninstallAsync(helperDirectory, purge));
                return Done(quiet, "프로그램 제거를 시작했습니다.");
            }
            if (Has(args, "--start-agent-service") || Has(args, "--stop-agent-service") || Has(args, ServiceWatchdogRegistration.WatchdogSwitch))
            {
                var service = Value(args, "--service-name") ?? throw new ArgumentException("--service-name 값이 필요합니다.");
                if (Has(args, ServiceWatchdogRegistration.WatchdogSwitch))
                {
                    Wait(() => ServiceWatchdogRegistration.RunAsync(service, helperDirectory, DateTimeOffset.UtcNow, CancellationToken.None));
                }
                else if (Has(args, "--start-agent-service"))
                {
                    ServiceMaintenanceStop.Clear(helperDirectory, service);
                    Wait(() => PortableInstallationWorkflow.RunRequiredAsync("sc.exe", ["start", service], CancellationToken.None, [0, 1056]));
                }
                else
                {
                    // Saved before the stop, so a watchdog run in between does not start it again.
                    if (Value(args, "--minutes") is { } minutes)
                        ServiceMaintenanceStop.Save(helperDirectory, new ServiceMaintenanceStop(
                            service, DateTimeOffset.UtcNow.AddMinutes(int.Parse(minutes, CultureInfo.InvariantCulture))));
                    // 1062: the service was not running.
                    Wait(() => PortableInstallationWorkflow.RunRequiredAsync("sc.exe", ["stop", service], CancellationToken.None, [0, 1062]));
                }
                return 0;
            }
            if (Value(args, "--remove-firewall-rule") is { } rule)
            {
                // Removed now or already absent: either way the rule is gone, which the Tray reads
                // from exit code 0.
                _ = NativeFirewallRuleStore.RemoveExact(rule);
                return 0;
            }
            return RunUnattended(args, quiet);
        }
        catch (Exception exception)
        {
            if (!quiet) MessageBox.Show(exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static int RunUnattended(string[] args, bool quiet)
    {
        UnattendedSetupOptions options;
        try
        {
            options = UnattendedSetupOptions.Parse(args);
        }
        catch (Exception exception)
        {
            // A refused switch or an unreadable policy comes before any log file is known.
            if (!quiet) MessageBox.Show(exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return UnattendedSetup.InvalidArguments;
        }
        var code = Wait(() => UnattendedSetup.RunAsync(options));
        if (!options.Quiet)
        {
            MessageBox.Show(code == UnattendedSetup.Success ? "설치가 완료되었습니다." : $"설치에 실패했습니다. (코드 {code})\n\n로그: {options.LogFile}",
                Title, MessageBoxButtons.OK, code == UnattendedSetup.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }
        return code;
    }

    private static int Done(bool quiet, string message)
    {
        if (!quiet) MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    // Workflows run on the thread pool: a message box installs the Windows Forms synchronization
    // context on this thread, and awaits resuming on it would deadlock while it blocks here.
    private static void Wait(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();
    private static T Wait<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    private static bool Has(string[] args, string name) => args.Contains(name, StringComparer.OrdinalIgnoreCase);

    private static string? Value(string[] args, string name)
    {
        var index = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
