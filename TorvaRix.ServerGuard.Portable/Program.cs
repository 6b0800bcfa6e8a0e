/*
 * Starts the portable edition of Server Guard and decides how it should run on this machine. A
 * per-session mutex lets only one launcher proceed. The code first checks for an existing portable
 * service, then a managed service, then leftover managed registration data. Depending on the
 * result, it opens the installed tray, runs the elevated setup to install or move the service, or
 * refuses to start. Only with the standalone flag does it run the agent and tray itself. In that
 * mode it watches the agent until the tray closes, restarts the agent when it dies or goes stale,
 * and stops both at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Portable;

internal static class Program
{
    /// <summary>
    /// Both names are probed with sc.exe, and the portable service is checked first, so a machine
    /// with both is treated as portable.
    /// </summary>
    private const string ManagedServiceName = "TorvaRixServerGuardAgent";
    private const string PortableServiceName = "TorvaRixServerGuardPortableAgent";

    [STAThread]
    private static void Main(string[] args)
    {
        // The Local\ prefix scopes the mutex to the current session; ownsMutex is false when
        // another launcher in this session already created it.
        var instanceMutex = new Mutex(initiallyOwned: true, @"Local\TorvaRixServerGuardPortable", out var ownsMutex);
        try
        {
            ApplicationConfiguration.Initialize();
            if (!ownsMutex)
            {
                // Only an interactive launch with no arguments gets a notice; a launch with
                // arguments exits silently.
                if (args.Length == 0)
                {
                    MessageBox.Show(
                        "TorvaRix Server Guard 포터블 실행 요청이 이미 처리 중입니다.\n잠시 후 알림 영역의 Server Guard 아이콘을 확인해 주세요.",
                        "TorvaRix Server Guard",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return;
            }

            Process? agent = null;
            Process? tray = null;
            try
            {
                // AppContext.BaseDirectory normally ends with a separator, and trimming it gives
                // the setup and the path comparison a clean folder path.
                var root = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // The executables live in a runtime subfolder when one exists; otherwise they are
                // expected next to the launcher.
                var runtime = Directory.Exists(Path.Combine(root, "runtime")) ? Path.Combine(root, "runtime") : root;
                var agentPath = Path.Combine(runtime, "TorvaRix.ServerGuard.Agent.exe");
                var trayPath = Path.Combine(runtime, "TorvaRix.ServerGuard.Tray.exe");
                var stateDirectory = Path.Combine(root, "State");
                Directory.CreateDirectory(stateDirectory);
                if (!File.Exists(agentPath) || !File.Exists(trayPath))
                {
                    throw new FileNotFoundException("포터블 필수 파일이 없습니다. 압축을 모두 푼 다음 실행해 주세요.");
                }

                var setupPath = Path.Combine(root, PortableProductRegistration.SetupFileName);
                if (ServiceExists(PortableServiceName))
                {
                    var registeredInstallLocation = PortableProductRegistration.GetInstallLocation();
                    // A missing recorded location, or one that differs from this folder, makes the
                    // setup re-register the service from here instead of just starting it.
                    if (RequiresInPlaceMigration(root, registeredInstallLocation))
                    {
                        if (!File.Exists(setupPath))
                        {
                            throw new FileNotFoundException("현재 폴더로 포터블 서비스를 이전할 Setup 파일이 없습니다.", setupPath);
                        }

                        StartPortableSetup(setupPath, root, legacyUpgrade: false, quiet: ShouldUseQuietSetup(args));
                        return;
                    }
                    // The confirmation box appears only for a launch without arguments, matching
                    // the quiet rule used for setup.
                    StartInstalledPortable(root, showConfirmation: args.Length == 0);
                    return;
                }
                if (ServiceExists(ManagedServiceName))
                {
                    // A managed service is tolerated only when a legacy portable install directory
                    // is found, and then the setup runs with legacyUpgrade true.
                    if (PortableServiceRegistration.FindLegacyInstallDirectory() is null)
                    {
                        throw new InvalidOperationException(
                            "이 서버에는 설치형 TorvaRix Server Guard가 이미 있습니다.\n" +
                            "서비스 등록 충돌을 막기 위해 포터블 버전을 함께 실행할 수 없습니다.");
                    }

                    if (!File.Exists(setupPath))
                    {
                        throw new FileNotFoundException("기존 포터블 서비스를 새 전용 서비스로 이전할 설치 파일이 없습니다.", setupPath);
                    }

                    StartPortableSetup(setupPath, root, true, quiet: ShouldUseQuietSetup(args));
                    return;
                }
                if (HasManagedRegistration())
                {
                    throw new InvalidOperationException(
                        "이 서버에 기존 설치형 장치 등록정보가 남아 있습니다.\n" +
                        "기존 설치형을 다시 사용하거나 관리자에게 등록정보 정리를 요청하세요.");
                }

                // Without the explicit flag, the default is to install the portable service
                // through the elevated setup rather than run from the folder.
                if (!ShouldRunStandaloneFolderMode(args))
                {
                    if (!File.Exists(setupPath))
                    {
                        throw new FileNotFoundException("포터블 서비스를 자동 설치할 파일이 없습니다.", setupPath);
                    }
                    StartPortableSetup(setupPath, root, legacyUpgrade: false, quiet: ShouldUseQuietSetup(args));
                    return;
                }

                // The agent starts first, and StartAgent already waits 1.5 seconds and throws if
                // the agent died, so the tray never starts beside a dead agent.
                agent = StartAgent(agentPath, runtime, stateDirectory, root);
                var lastAgentStart = DateTimeOffset.UtcNow;
                tray = StartTray(trayPath, runtime, stateDirectory);
                // The loop polls once a second and ends only when the tray exits; the finally
                // block then stops the agent.
                while (!tray.WaitForExit(1000))
                {
                    // The staleness check runs only after a 5-minute grace period since the last
                    // start. For example, an agent started at minute 0 whose state was last
                    // written at minute 1 is left alone at minute 4.5. At minute 5.1 the grace
                    // period is over, and minute 1 is more than 3 minutes old, so the agent is
                    // restarted.
                    if (agent.HasExited ||
                        (DateTimeOffset.UtcNow - lastAgentStart > TimeSpan.FromMinutes(5) &&
                         IsRuntimeStateStale(stateDirectory, DateTimeOffset.UtcNow)))
                    {
                        // -1 is logged when the agent is still alive and is being replaced only
                        // for staleness.
                        WriteLog(root, $"Agent 응답이 중단되어 자동 재시작합니다. ExitCode={(agent.HasExited ? agent.ExitCode : -1)}");
                        // Errors are swallowed because the agent may exit between the HasExited
                        // check and Kill.
                        try { if (!agent.HasExited) { agent.Kill(true); agent.WaitForExit(5000); } } catch { }
                        agent.Dispose();
                        Thread.Sleep(3000);
                        // If the new agent dies within 1.5 seconds, StartAgent throws, the loop
                        // ends through the catch, and the tray is then stopped.
                        agent = StartAgent(agentPath, runtime, stateDirectory, root);
                        lastAgentStart = DateTimeOffset.UtcNow;
                    }
                }
            }
            catch (Exception exception)
            {
                // Every failure on any path, including a refusal to run, ends here as an error box
                // and then cleanup.
                MessageBox.Show(exception.Message, "TorvaRix Server Guard 포터블", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // On the setup and installed-service paths both variables are still null, so
                // nothing is stopped there; the tray is stopped before the agent.
                TryStop(tray);
                tray?.Dispose();
                TryStop(agent);
                agent?.Dispose();
            }
        }
        finally
        {
            instanceMutex?.Dispose();
        }
    }

    private static Process StartAgent(string agentPath, string runtime, string stateDirectory, string root)
    {
        // Both output streams are redirected, so the agent's console lines reach the
        // portable-console log. The environment variable points the agent's data at the State
        // folder.
        var process = Process.Start(new ProcessStartInfo(agentPath)
        {
            WorkingDirectory = runtime,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["TORVARIX_SERVERGUARD_DATA_DIRECTORY"] = stateDirectory }
        }) ?? throw new InvalidOperationException("모니터링 프로세스를 시작하지 못했습니다.");
        process.OutputDataReceived += (_, eventArgs) => WriteLog(root, eventArgs.Data);
        process.ErrorDataReceived += (_, eventArgs) => WriteLog(root, eventArgs.Data);
        // Reading is asynchronous; each line arrives through the handlers above, which must be
        // attached before reading begins.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Thread.Sleep(1500);
        if (process.HasExited)
        {
            process.Dispose();
            throw new InvalidOperationException("모니터링 프로세스가 시작 직후 종료되었습니다. Logs 폴더를 확인하세요.");
        }
        return process;
    }

    private static Process StartTray(string trayPath, string runtime, string stateDirectory)
    {
        // Only the tray's Process object is returned; its output is not captured, and the flags
        // tell it that it runs in portable mode with this data directory.
        return Process.Start(new ProcessStartInfo(trayPath)
        {
            WorkingDirectory = runtime,
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "--installed", "--portable", "--portable-data-directory", stateDirectory },
            Environment = { ["TORVARIX_SERVERGUARD_DATA_DIRECTORY"] = stateDirectory }
        }) ?? throw new InvalidOperationException("트레이 화면을 시작하지 못했습니다.");
    }

    private static void StartInstalledPortable(string currentRoot, bool showConfirmation)
    {
        // 트레이만 열리는 일이 없도록 서비스 시작을 먼저 요청합니다.
        var startInfo = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            Arguments = $"start {PortableServiceName}"
        };
        using (var sc = Process.Start(startInfo))
        {
            // The exit code is not read, so a service that is already running, or fails to start,
            // does not prevent the tray from opening; the wait is capped at 5 seconds.
            sc?.WaitForExit(5000);
        }

        var installLocation = PortableProductRegistration.GetInstallLocation();
        // When the registry has no location, or the folder no longer exists, the tray is taken
        // from the folder the launcher was run from.
        var root = !string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation)
            ? installLocation
            : currentRoot;
        var runtime = Path.Combine(root, "runtime");
        var stateDirectory = Path.Combine(root, "State");
        var trayPath = Path.Combine(runtime, "TorvaRix.ServerGuard.Tray.exe");
        if (!File.Exists(trayPath))
        {
            throw new FileNotFoundException("등록된 포터블 트레이 파일을 찾을 수 없습니다.", trayPath);
        }

        // The returned process is not tracked, so the tray keeps running after the launcher
        // returns.
        StartTray(trayPath, runtime, stateDirectory);
        if (showConfirmation)
        {
            MessageBox.Show(
                "보호 Agent 서비스를 시작하고 트레이 화면을 열었습니다.\n" +
                "트레이 아이콘이 보이지 않으면 작업 표시줄의 숨겨진 아이콘을 확인해 주세요.",
                "TorvaRix Server Guard",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    private static void StartPortableSetup(
        string setupPath,
        string sourceDirectory,
        bool legacyUpgrade,
        bool automaticMigration = false,
        bool quiet = true)
    {
        // Shell execute with the runas verb is what triggers the elevation prompt; the launcher
        // does not wait for the setup to finish.
        var info = new ProcessStartInfo(setupPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = sourceDirectory
        };
        info.ArgumentList.Add("--install-portable-service");
        info.ArgumentList.Add("--source-directory");
        info.ArgumentList.Add(sourceDirectory);
        if (quiet)
        {
            info.ArgumentList.Add("--quiet");
        }

        if (automaticMigration)
        {
            info.ArgumentList.Add("--migrate-fixed-disk-auto");
        }

        if (legacyUpgrade)
        {
            info.ArgumentList.Add("--legacy-upgrade");
        }
        if (Process.Start(info) is null)
        {
            throw new InvalidOperationException("포터블 서비스 설치 화면을 시작하지 못했습니다.");
        }
    }

    internal static bool HasPendingAutomaticMigration(string root) => false;

    /// <summary>
    /// A file that is missing, unreadable or null, or any exception, counts as stale, so a broken
    /// state file also leads to a restart.
    /// </summary>
    private static bool IsRuntimeStateStale(string stateDirectory, DateTimeOffset now)
    {
        try
        {
            var path = Path.Combine(stateDirectory, "runtime-state.json");
            if (!File.Exists(path))
            {
                return true;
            }

            var state = JsonSerializer.Deserialize<AgentRuntimeState>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // With now at minute 10, a LastAttemptAt earlier than minute 7 is stale.
            return state is null || state.LastAttemptAt < now.AddMinutes(-3);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The flag must match a whole argument, ignoring case.
    /// </summary>
    internal static bool ShouldRunStandaloneFolderMode(string[] args) =>
        args.Contains("--standalone-folder-mode", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any argument at all makes the setup quiet, so a double-click shows the setup UI and a
    /// scripted call does not.
    /// </summary>
    internal static bool ShouldUseQuietSetup(string[] args) => args.Length > 0;


    /// <summary>
    /// A null or blank registered location always requires migration. Otherwise both paths are made
    /// absolute, trimmed and compared ignoring case, so C:\Guard\ and c:\guard count as the same
    /// folder and return false.
    /// </summary>
    internal static bool RequiresInPlaceMigration(string currentRoot, string? registeredRoot)
    {
        if (string.IsNullOrWhiteSpace(registeredRoot))
        {
            return true;
        }

        return !Path.GetFullPath(currentRoot).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(Path.GetFullPath(registeredRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The service counts as existing only when sc query exits with code 0.
    /// </summary>
    private static bool ServiceExists(string serviceName)
    {
        try
        {
            var info = new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = $"query {serviceName}"
            };
            using var process = Process.Start(info);
            if (process is null)
            {
                return false;
            }

            // If sc.exe is still running after 3 seconds, reading ExitCode throws and the catch
            // reports false.
            process.WaitForExit(3000);
            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Finds registration data left by a managed install in the machine-wide ProgramData folder.
    /// </summary>
    private static bool HasManagedRegistration()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TorvaRix",
                "ServerGuard",
                "management.json");
            if (!File.Exists(path))
            {
                return false;
            }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // The result is true when the mode property is absent in both casings, or when its
            // value is anything other than portable-monitor; a non-string value throws and the
            // catch also returns true.
            return !(document.RootElement.TryGetProperty("RegistrationMode", out var mode) ||
                     document.RootElement.TryGetProperty("registrationMode", out mode)) ||
                   !string.Equals(mode.GetString(), "portable-monitor", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable or malformed file is treated as a managed registration, which blocks
            // the portable launch.
            return true;
        }
    }

    private static void TryStop(Process? process)
    {
        try
        {
            // Kill(true) ends the whole process tree, and errors are ignored because the process
            // may exit at any moment.
            if (process is not null && !process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(5000);
            }
        }
        catch { }
    }

    private static void WriteLog(string productDirectory, string message)
    {
        // Blank lines are dropped, including the null Data the output events send when a stream
        // closes.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        ProductLogPaths.Append(
            "portable-console",
            $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {message}",
            productDirectory);
    }
}
