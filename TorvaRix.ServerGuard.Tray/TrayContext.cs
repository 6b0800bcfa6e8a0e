/*
 * Runs the notification-area icon and context menu for the guard, in either an installed or a
 * portable layout. The constructor builds the menu, two timers and the icon; most menu actions go
 * through RunGuardedAsync, which logs failures and can show them in a message box. Service
 * control, updates and portable install or uninstall work by launching helper executables, often
 * elevated, or sc.exe, and checking their exit codes. Update, install and uninstall hand-offs end
 * with RequestExit, whose ExitThread call leads to ExitThreadCore, where timers, icon, menu and
 * window are released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal sealed class TrayContext : ApplicationContext
{
    /// <summary>
    /// Tray icon whose Icon and Text are swapped by RefreshPortableServiceUi and whose visibility
    /// is toggled to re-register it.
    /// </summary>
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Executable's own icon, kept so the icon can be restored after the error icon was shown for a
    /// stopped service.
    /// </summary>
    private readonly Icon _normalIcon;
    /// <summary>
    /// Created only in portable mode; stays null otherwise, which RefreshPortableServiceUi checks
    /// before touching it.
    /// </summary>
    private readonly ToolStripMenuItem? _portableServiceMenu;
    private readonly System.Windows.Forms.Timer _updateTimer;
    private readonly System.Windows.Forms.Timer _heartbeatTimer;
    /// <summary>
    /// Session ID of this process; the heartbeat record is written and deleted under it.
    /// </summary>
    private readonly int _sessionId = Process.GetCurrentProcess().SessionId;
    /// <summary>
    /// Gets RecreateTrayIcon as its callback and is disposed in ExitThreadCore.
    /// </summary>
    private readonly TaskbarRecoveryWindow _taskbarRecovery;
    private readonly bool _portable;
    /// <summary>
    /// Null until first opened, and reset to null when the form closes, so OpenWindow builds a new
    /// one next time.
    /// </summary>
    private MainForm? _window;

    /// <summary>
    /// When installed is true a welcome balloon is shown and the window opens right away; portable
    /// switches menu entries, tooltip text and update handling.
    /// </summary>
    public TrayContext(bool installed, bool portable)
    {
        _portable = portable;
        var menu = new ContextMenuStrip();
        menu.Items.Add("보호 상태 열기", null, (_, _) => OpenWindow());
        menu.Items.Add("보호 진단 열기", null, (_, _) => OpenWindow("대시보드"));
        menu.Items.Add("최근 로그", null, (_, _) => OpenWindow("로그"));
        if (!portable) menu.Items.Add("허용 IP · RDP 설정", null, (_, _) => OpenWindow("설정"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("업데이트 확인", null, async (_, _) => await RunGuardedAsync(() => CheckUpdateAsync(false), "업데이트 확인", true));
        menu.Items.Add("지금 업데이트", null, async (_, _) => await RunGuardedAsync(() => CheckUpdateAsync(true), "수동 업데이트", true));
        menu.Items.Add(new ToolStripSeparator());
        if (!portable)
        {
            menu.Items.Add("Agent 서비스 다시 시작", null, async (_, _) => await RunGuardedAsync(RestartAgentAsync, "Agent 서비스 재시작", true));
        }
        else if (PortableServiceExists())
        {
            menu.Items.Add("포터블 Agent 서비스 다시 시작", null, async (_, _) => await RunGuardedAsync(RestartPortableAgentAsync, "포터블 Agent 서비스 재시작", true));
            menu.Items.Add("포터블 버전 제거", null, (_, _) => StartPortableUninstall());
        }
        else if (File.Exists(PortableSetupPath()))
        {
            menu.Items.Add("Windows 서비스로 설치", null, (_, _) => StartPortableInstall());
        }
        menu.Items.Add("로그 폴더 열기", null, (_, _) => OpenLogs());
        menu.Items.Add("프로그램 종료", null, (_, _) => RequestExit());
        // Maintenance stop needs a service to stop, so in portable mode it appears only when the
        // portable service is registered.
        if (!portable || PortableServiceExists())
            menu.Items.Add("Agent 감시 1시간 중지", null, async (_, _) => await RunGuardedAsync(() => StopAgentForMaintenanceAsync(portable), "Agent maintenance stop", true));

        if (portable)
        {
            // Index of the last separator, the one after the update entries; items after it are
            // trimmed until at most three follow it. Example with the portable service present:
            // after the separator at 6 come restart, uninstall, logs, exit and stop (12 items);
            // two removals at index 7 leave logs, exit and stop, and the service item is inserted
            // at 7.
            int serviceInsertIndex = menu.Items.Cast<ToolStripItem>()
                .Select((item, index) => (item, index))
                .Where(x => x.item is ToolStripSeparator)
                .Select(x => x.index).Last();
            while (menu.Items.Count > serviceInsertIndex + 4) menu.Items.RemoveAt(serviceInsertIndex + 1);
            _portableServiceMenu = new ToolStripMenuItem();
            // One item whose action depends on the service state at click time; see
            // HandlePortableServiceMenuAsync.
            _portableServiceMenu.Click += async (_, _) => await RunGuardedAsync(HandlePortableServiceMenuAsync, "포터블 Agent 서비스 제어", true);
            menu.Items.Insert(serviceInsertIndex + 1, _portableServiceMenu);
        }

        // Falls back to the stock shield icon when no icon can be taken from the executable.
        _normalIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Shield;
        _icon = new NotifyIcon
        {
            Icon = _normalIcon,
            Text = portable ? "TorvaRix Server Guard 모니터링" : "TorvaRix Server Guard",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Refreshing on Opening makes the service item text match the state at the moment the menu
        // is shown, not only at the last heartbeat tick.
        menu.Opening += (_, _) => RefreshPortableServiceUi();
        _icon.DoubleClick += (_, _) => OpenWindow();
        _taskbarRecovery = new TaskbarRecoveryWindow(RecreateTrayIcon);

        _updateTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        _updateTimer.Tick += async (_, _) =>
        {
            // First tick comes 30 s after start; the interval is set to 21,600,000 ms (6 h) before
            // awaiting, so later checks run every six hours.
            _updateTimer.Interval = 21_600_000;
            // No showError flag, so a failed automatic check is only logged.
            await RunGuardedAsync(AutomaticUpdateCheckAsync, "자동 업데이트 확인");
        };
        _updateTimer.Start();
        // Every 10 s the heartbeat is rewritten and the portable service status is re-read.
        _heartbeatTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        _heartbeatTimer.Tick += (_, _) =>
        {
            WriteHeartbeat();
            RefreshPortableServiceUi();
        };
        _heartbeatTimer.Start();
        // Written once now so a heartbeat exists before the first 10 s tick.
        WriteHeartbeat();
        RefreshPortableServiceUi();
        if (installed)
        {
            _icon.ShowBalloonTip(5000, "TorvaRix Server Guard",
                portable ? "포터블 모니터링을 시작했습니다. 중앙 등록은 자동으로 처리됩니다." : "설치가 완료되었으며 서버 보호 감시를 시작했습니다.",
                ToolTipIcon.Info);
            OpenWindow();
        }
    }

    /// <summary>
    /// Hiding and showing the NotifyIcon registers it with the shell again; the heartbeat is
    /// rewritten at the same time.
    /// </summary>
    private void RecreateTrayIcon()
    {
        try
        {
            _icon.Visible = false;
            _icon.Visible = true;
            WriteHeartbeat();
            TrayDiagnostics.Write("Windows 탐색기 재시작 후 트레이 아이콘을 복구했습니다.");
        }
        catch (Exception ex)
        {
            TrayDiagnostics.Write("트레이 아이콘 재등록 실패", ex);
        }
    }

    /// <summary>
    /// Heartbeat failures are logged and swallowed so a timer tick never throws.
    /// </summary>
    private void WriteHeartbeat()
    {
        try { TrayHeartbeatStore.Write(_sessionId); }
        catch (Exception ex) { TrayDiagnostics.Write("트레이 상태 기록 실패", ex); }
    }

    /// <summary>
    /// Only raises a balloon; installing is left to the menu's manual update entry.
    /// </summary>
    private async Task AutomaticUpdateCheckAsync()
    {
        if (_portable)
        {
            var portable = await PortableUpdateManager.CheckAsync();
            if (portable.Available)
                _icon.ShowBalloonTip(8000, "TorvaRix Server Guard 포터블 업데이트",
                    portable.LatestVersion + " 버전을 사용할 수 있습니다.\n우클릭 → 지금 업데이트에서 관리자 승인을 완료하세요.", ToolTipIcon.Info);
            return;
        }
        var state = await Tray.MainForm.LoadRuntimeStateAsync();
        // The nullable compare also covers a null state: null != true returns early.
        if (state?.UpdateAvailable != true || state.LatestRelease is null) return;
        _icon.ShowBalloonTip(8000, "TorvaRix Server Guard 업데이트",
            state.LatestRelease.AppVersion + " 버전을 사용할 수 있습니다.\n우클릭 → 지금 업데이트에서 적용하세요.", ToolTipIcon.Info);
    }

    /// <summary>
    /// Catches every exception from the action, logs it under the operation label, and shows
    /// ex.Message only when showError is true.
    /// </summary>
    private static async Task RunGuardedAsync(Func<Task> action, string operation, bool showError = false)
    {
        try { await action(); }
        catch (Exception ex)
        {
            TrayDiagnostics.Write(operation, ex);
            if (showError)
                MessageBox.Show(ex.Message, "TorvaRix Server Guard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenWindow(string? tab = null)
    {
        if (_window is null || _window.IsDisposed)
        {
            // Update callback handed to the window: in portable mode its argument is ignored and a
            // manual portable update runs; otherwise the given state goes to StartUpdateAsync.
            _window = new MainForm(_portable ? _ => CheckUpdateAsync(true) : StartUpdateAsync, _portable);
            _window.FormClosed += (_, _) => _window = null;
        }
        // Page names are passed as given, for example the dashboard, log or settings tab from the
        // menu.
        if (tab is not null) _window.SelectPage(tab);
        _window.Show();
        _window.WindowState = FormWindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// install false only reports what is available; install true asks for confirmation and hands
    /// off to an updater. A portable hand-off exits the tray right after starting.
    /// </summary>
    private async Task CheckUpdateAsync(bool install)
    {
        if (_portable)
        {
            var portable = await PortableUpdateManager.CheckAsync();
            if (!portable.Available)
            {
                MessageBox.Show("현재 최신 포터블 버전입니다. (" + portable.CurrentVersion + ")", "업데이트");
                return;
            }
            if (!install)
            {
                MessageBox.Show("새 포터블 버전 " + portable.LatestVersion + "을 사용할 수 있습니다.", "업데이트 가능");
                return;
            }
            if (MessageBox.Show(portable.LatestVersion + " 버전으로 업데이트할까요?", "TorvaRix Server Guard 포터블 업데이트", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            PortableUpdateManager.Start(portable, automatic: false);
            RequestExit();
            return;
        }
        var state = await Tray.MainForm.LoadRuntimeStateAsync();
        // A missing state or missing release info means nothing to compare against, so that case
        // is reported before the UpdateAvailable check.
        if (state?.LatestRelease is null)
        {
            MessageBox.Show("아직 중앙 업데이트 정보를 받지 못했습니다.", "업데이트");
            return;
        }
        if (!state.UpdateAvailable)
        {
            MessageBox.Show("현재 최신 버전입니다. (" + state.AppVersion + ")", "업데이트");
            return;
        }
        if (!install)
        {
            MessageBox.Show("새 버전 " + state.LatestRelease.AppVersion + "\n\n" + state.LatestRelease.ReleaseNotes, "업데이트 가능");
            return;
        }
        await StartUpdateAsync(state);
    }

    /// <summary>
    /// Any failure, including an exception from Process.Start such as a declined elevation prompt,
    /// is caught and shown as a start-failure dialog instead of reaching RunGuardedAsync.
    /// </summary>
    private async Task StartUpdateAsync(AgentRuntimeState state)
    {
        try
        {
                var release = state.LatestRelease ?? throw new InvalidOperationException("업데이트 정보가 없습니다.");
                if (MessageBox.Show(release.AppVersion + " 버전으로 업데이트할까요?\n\n" + release.ReleaseNotes,
                    "TorvaRix Server Guard 업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            // Trailing separator removed so the --install-directory argument has none.
            var installDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var helper = Path.Combine(installDirectory, "TorvaRix.ServerGuard.Updater.exe");
            // The updater is started from a copy with a GUID-based name in the temp folder rather
            // than from the install directory it is given.
            var tempUpdater = Path.Combine(Path.GetTempPath(), $"TorvaRix.ServerGuard.Updater-{Guid.NewGuid():N}.exe");
            File.Copy(helper, tempUpdater, true);
            // Loaded before the URL check, so a missing registration stops the update even when
            // the release URL is absolute.
            var registration = await ManagementRegistrationStore.LoadAsync() ?? throw new InvalidOperationException("ProductOps 장치 등록정보가 없습니다.");
                // A relative URL is resolved against ApiBaseUrl with exactly one slash: a base
                // ending in /v1 gets a trailing slash and /files/a.zip loses its leading one,
                // giving /v1/files/a.zip; without the trailing slash Uri resolution would replace
                // the v1 segment.
                var downloadUrl = Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var absolute)
                    ? absolute : new Uri(new Uri(registration.ApiBaseUrl.TrimEnd('/') + "/"), release.DownloadUrl.TrimStart('/'));
                var startInfo = new ProcessStartInfo(tempUpdater)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // Null signature fields become empty strings so every flag keeps a value after it.
                foreach (var argument in new[]
                {
                    "--url", downloadUrl.ToString(), "--sha256", release.Sha256,
                    "--signature", release.Signature ?? string.Empty,
                    "--signing-key-id", release.SigningKeyId ?? string.Empty,
                    "--install-directory", installDirectory
                })
                    startInfo.ArgumentList.Add(argument);
                if (Process.Start(startInfo) is null)
                    throw new InvalidOperationException("Updater를 시작하지 못했습니다.");
                // Runs only after the updater process started; the tray closes while the updater
                // runs.
                RequestExit();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "업데이트 시작 실패", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Stops timers, removes the heartbeat, hides the icon and closes menu and window, then
    /// ExitThread runs ExitThreadCore for disposal.
    /// </summary>
    private void RequestExit()
    {
        _updateTimer.Stop();
        _heartbeatTimer.Stop();
        TrayHeartbeatStore.Delete(_sessionId);
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Close();
        _window?.CloseForExit();
        ExitThread();
    }

    private static async Task RestartAgentAsync()
    {
        // Starts with an elevated helper call that sends --start-agent-service for the agent
        // service and throws on a nonzero helper exit; the sc.exe stop and start below then run
        // without elevation.
        await RunElevatedAgentCommandAsync(Path.Combine(AppContext.BaseDirectory,
            "TorvaRix.ServerGuard.Uninstall.exe"), "--start-agent-service", "TorvaRixServerGuardAgent");
        // RunAsync throws on a nonzero exit code, so a failing sc.exe stop or start (no rights, or
        // still stop-pending) is shown by RunGuardedAsync instead of the completion message.
        await RunAsync("sc.exe", ["stop", "TorvaRixServerGuardAgent"]);
        // Gives the service 1.5 s after the stop request before start is sent.
        await Task.Delay(1500);
        await RunAsync("sc.exe", ["start", "TorvaRixServerGuardAgent"]);
        MessageBox.Show("Agent 서비스 재시작 요청을 완료했습니다.", "TorvaRix Server Guard");
    }

    /// <summary>
    /// Nothing runs unless the user answers Yes; the helper gets the duration as --minutes 60.
    /// </summary>
    private static async Task StopAgentForMaintenanceAsync(bool portable)
    {
        if (MessageBox.Show("이 서버의 보안 감시를 1시간 동안 중지합니다.\n\n중지 중에는 공격 감지와 자동 차단이 작동하지 않습니다. 계속할까요?",
                "Agent maintenance stop", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // Portable mode uses the portable setup program and portable service name; installed mode
        // uses the uninstall helper from the app folder.
        var helper = portable ? PortableSetupPath() : Path.Combine(AppContext.BaseDirectory, "TorvaRix.ServerGuard.Uninstall.exe");
        var service = portable ? "TorvaRixServerGuardPortableAgent" : "TorvaRixServerGuardAgent";
        await RunElevatedAgentCommandAsync(helper, "--stop-agent-service", service, "60");
        MessageBox.Show("Agent 감시를 1시간 동안 중지했습니다. 만료되면 자동으로 다시 시작됩니다.", "TorvaRix Server Guard", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Builds arguments as command, --service-name, service, --quiet, plus --minutes N when given;
    /// waits for the elevated helper and throws on a nonzero exit code so RunGuardedAsync reports
    /// it.
    /// </summary>
    private static async Task RunElevatedAgentCommandAsync(string helper, string command, string service, string? minutes = null)
    {
        var startInfo = new ProcessStartInfo(helper) { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppContext.BaseDirectory };
        foreach (var argument in new[] { command, "--service-name", service, "--quiet" }) startInfo.ArgumentList.Add(argument);
        if (minutes is not null) { startInfo.ArgumentList.Add("--minutes"); startInfo.ArgumentList.Add(minutes); }
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Agent service control could not be started.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Agent service command failed: {process.ExitCode}");
    }

    /// <summary>
    /// Runs the portable setup program elevated from the portable root and treats a nonzero exit
    /// code as failure.
    /// </summary>
    private static async Task RestartPortableAgentAsync()
    {
        var startInfo = new ProcessStartInfo(PortableSetupPath())
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = PortableRoot()
        };
        startInfo.ArgumentList.Add("--restart-portable-service");
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("포터블 서비스 관리 화면을 시작하지 못했습니다.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"포터블 Agent 서비스 재시작에 실패했습니다. 코드: {process.ExitCode}");
    }

    /// <summary>
    /// Running restarts, Stopped starts, and any other state (Missing) launches the service
    /// install, which also exits the tray.
    /// </summary>
    private async Task HandlePortableServiceMenuAsync()
    {
        var state = GetPortableServiceState();
        if (state == PortableServiceState.Running) await RestartPortableAgentAsync();
        else if (state == PortableServiceState.Stopped) await StartPortableAgentAsync();
        else StartPortableInstall();
    }

    /// <summary>
    /// Sends the same --restart-portable-service argument as RestartPortableAgentAsync; only the
    /// error texts differ.
    /// </summary>
    private static async Task StartPortableAgentAsync()
    {
        var startInfo = new ProcessStartInfo(PortableSetupPath())
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = PortableRoot()
        };
        startInfo.ArgumentList.Add("--restart-portable-service");
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("포터블 Agent 서비스 시작 화면을 열지 못했습니다.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"포터블 Agent 서비스 시작에 실패했습니다. 코드: {process.ExitCode}");
    }

    /// <summary>
    /// Any state other than Running, including Missing, turns the menu item red, shows the error
    /// icon and changes the tooltip.
    /// </summary>
    private void RefreshPortableServiceUi()
    {
        if (!_portable || _portableServiceMenu is null) return;
        var state = GetPortableServiceState();
        _portableServiceMenu.Text = PortableServiceMenuText(state);
        bool stopped = state != PortableServiceState.Running;
        _portableServiceMenu.ForeColor = stopped ? Color.Red : SystemColors.ControlText;
        _icon.Icon = stopped ? SystemIcons.Error : _normalIcon;
        _icon.Text = stopped ? "TorvaRix Server Guard - Agent 서비스 확인 필요" : "TorvaRix Server Guard 모니터링";
    }

    /// <summary>
    /// The default arm covers Missing, the state returned when the service cannot be queried.
    /// </summary>
    internal static string PortableServiceMenuText(PortableServiceState state) => state switch
    {
        PortableServiceState.Running => "포터블 Agent 서비스 다시 시작",
        PortableServiceState.Stopped => "포터블 Agent 서비스 시작",
        _ => "포터블 Agent 서비스 시작(복구)"
    };

    internal static PortableServiceState GetPortableServiceState()
    {
        try
        {
            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child process.
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            process.StartInfo.ArgumentList.Add("query");
            process.StartInfo.ArgumentList.Add("TorvaRixServerGuardPortableAgent");
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(3000);
            // A nonzero sc exit code maps to Missing; otherwise RUNNING anywhere in the output,
            // case-insensitive, means Running and anything else Stopped. Any exception, including
            // reading ExitCode from a process that has not exited after 3 s, also gives Missing.
            return process.ExitCode != 0 ? PortableServiceState.Missing
                : output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)
                    ? PortableServiceState.Running : PortableServiceState.Stopped;
        }
        catch { return PortableServiceState.Missing; }
    }

    /// <summary>
    /// Only the sc query exit code is used: zero means the service is registered.
    /// </summary>
    private static bool PortableServiceExists()
    {
        try
        {
            var startInfo = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, Arguments = "query TorvaRixServerGuardPortableAgent" };
            using var process = Process.Start(startInfo); if (process is null) return false; process.WaitForExit(3000); return process.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// The trailing separator is trimmed because GetParent of a path ending in a separator returns
    /// that same folder; for an app folder \Guard\app\ the root becomes \Guard.
    /// </summary>
    private static string PortableRoot() => Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName
        ?? throw new InvalidOperationException("포터블 실행 폴더를 확인할 수 없습니다.");

    private static string PortableSetupPath() => Path.Combine(PortableRoot(), "TorvaRix.ServerGuard.Portable.Setup.exe");

    /// <summary>
    /// Passes the portable root both as working directory and as --source-directory, then exits the
    /// tray once the elevated setup has started.
    /// </summary>
    private void StartPortableInstall()
    {
        var root = PortableRoot();
        var startInfo = new ProcessStartInfo(PortableSetupPath())
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = root,
            ArgumentList = { "--install-portable-service", "--source-directory", root }
        };
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("포터블 서비스 설치 화면을 시작하지 못했습니다.");
        RequestExit();
    }

    /// <summary>
    /// Checks that the uninstall program exists before starting it; a missing file throws, and
    /// RunGuardedAsync does not wrap this menu action.
    /// </summary>
    private void StartPortableUninstall()
    {
        var root = PortableRoot();
        var helper = Path.Combine(root, "TorvaRix.ServerGuard.Portable.Uninstall.exe");
        if (!File.Exists(helper))
            throw new FileNotFoundException("포터블 제거 프로그램이 없습니다.", helper);
        var startInfo = new ProcessStartInfo(helper)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = root,
            ArgumentList = { "--uninstall-portable" }
        };
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("포터블 제거 프로그램을 시작하지 못했습니다.");
        RequestExit();
    }

    /// <summary>
    /// Runs a tool without a window or elevation and throws with the full command line and exit
    /// code when the exit code is nonzero.
    /// </summary>
    private static async Task RunAsync(string file, IEnumerable<string> args)
    {
        using var p = new Process { StartInfo = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true } };
        foreach (var arg in args) p.StartInfo.ArgumentList.Add(arg);
        p.Start();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(" ", args)} 실패: {p.ExitCode}");
    }

    private static void OpenLogs()
    {
        var dir = ProductLogPaths.LogDirectory;
        // Creating the folder first lets Explorer open it even before any log exists; quotes keep
        // paths with spaces as one argument.
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Called when ExitThread runs, including from RequestExit; disposes everything RequestExit
    /// only stopped or hid, then lets the base class end the message loop.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _updateTimer.Stop();
        _updateTimer.Dispose();
        _heartbeatTimer.Stop();
        _heartbeatTimer.Dispose();
        TrayHeartbeatStore.Delete(_sessionId);
        _taskbarRecovery.Dispose();
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _window?.CloseForExit();
        _window?.Dispose();
        base.ExitThreadCore();
    }
}
