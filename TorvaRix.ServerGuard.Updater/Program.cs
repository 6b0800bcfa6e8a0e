/*
 * Updates an installed agent and its tray app from a signed zip package, either headless with
 * progress written to the log (--automatic) or behind a progress form; --portable hands off to
 * PortableUpdater. The managed path prepares the log folder, then downloads into a per-run temp
 * folder, checks the package's SHA-256 and signature against the installed settings, and checks
 * that the payload has the files it needs. It then stops the service and tray, backs up each file
 * it overwrites, copies the payload over, and restarts both. Any failure after the stop restores
 * the backup, removes newly added files and restarts the service. The temp folder is removed at
 * the end in every case.
 */
using TorvaRix.ServerGuard.Core;
using System.IO.Compression;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TorvaRix.ServerGuard.Updater; internal static class Program
{
    /// <summary>
    /// Windows service name passed to every sc.exe stop/start call, both when applying and when
    /// rolling back.
    /// </summary>
    private const string ServiceName = "TorvaRixServerGuardAgent";
    /// <summary>
    /// Product folder handed to ProductLogPaths.Append for each updater log line; stays null until
    /// SetLogProductDirectory runs.
    /// </summary>
    private static string? _logProductDirectory;

    /// <summary>
    /// Windows Forms needs an STA thread for the progress form and the message boxes shown on
    /// completion or failure.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Headless run: InlineProgress turns every progress report into a log line, and the
        // update's 0/1 result becomes the process exit code.
        if (args.Contains("--automatic", StringComparer.OrdinalIgnoreCase))
        {
            return RunUpdateAsync(args, new InlineProgress()).GetAwaiter().GetResult();
        }

        // Interactive run: the form receives the raw arguments, and its ExitCode becomes the
        // process exit code once the form closes.
        using var form = new UpdateProgressForm(args);
        Application.Run(form);
        return form.ExitCode;
    }

    internal static async Task<int> RunUpdateAsync(
        string[] args, IProgress<UpdateProgress> progress)
    {
        if (args.Contains("--portable", StringComparer.OrdinalIgnoreCase))
        {
            return await PortableUpdater.RunAsync(args, progress);
        }

        // work and backup are declared outside the try so that the catch can roll back from backup
        // and the finally can delete work.
        string? installDirectory = null, work = null, backup = null;
        // Install paths that had no earlier file; rollback deletes these, since the backup folder
        // holds no copy of them.
        var added = new List<string>();
        // Set just before the service is stopped, so failures during download, verification or
        // extraction skip rollback and leave the running service alone.
        var stopped = false;
        var filesChanged = false;
        try
        {
            var url = Required(args, "--url");
            // Uppercased because Convert.ToHexString in VerifyPackageAsync produces uppercase hex
            // and the two are compared with ordinal equality.
            var expected = Required(args, "--sha256").ToUpperInvariant();
            var expectedSignature = Required(args, "--signature");
            var expectedSigningKeyId = Required(args, "--signing-key-id");
            installDirectory = Path.GetFullPath(Required(args, "--install-directory"));
            SetLogProductDirectory(installDirectory);
            // Runs before any progress is reported; a nonzero icacls exit throws here, before any
            // temp folder exists.
            await ConfigureManagedLogDirectoryAsync(installDirectory);
            ProductLogPaths.MigrateManagedLegacyLogs(
                installDirectory);
            progress.Report(new UpdateProgress(2, "업데이트 준비 중", "배포 정보를 확인하고 있습니다."));
            // A new GUID per run keeps parallel or leftover runs apart; CleanupUpdateWorkDirectory
            // deletes the shared parent only once it is empty.
            work = Path.Combine(Path.GetTempPath(), "TorvaRixServerGuardUpdate", Guid.NewGuid().ToString("N"));
            backup = Path.Combine(work, "backup");
            var package = Path.Combine(work, "package.zip");
            var extracted = Path.Combine(work, "package");
            Directory.CreateDirectory(work);
            Directory.CreateDirectory(backup);

            // Infinite client timeout, because DownloadWithRetryAsync applies its own 60-second
            // limit to each attempt.
            using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            {
                await DownloadWithRetryAsync(http, new Uri(url), package, progress: progress);
            }

            await VerifyPackageAsync(package, expected, expectedSignature, expectedSigningKeyId, installDirectory, progress);

            progress.Report(new UpdateProgress(74, "패키지 무결성 확인 완료", "중앙 배포 정보의 SHA-256과 일치합니다."));
            progress.Report(new UpdateProgress(76, "압축 해제 중", "업데이트 파일을 안전한 임시 폴더에 풀고 있습니다."));
            ZipFile.ExtractToDirectory(package, extracted);
            // Throws before anything is stopped if a required file is missing, so a bad package
            // never interrupts the service.
            var payload = ResolvePayload(extracted);

            progress.Report(new UpdateProgress(84, "보호 서비스 전환 중", "Agent와 트레이를 안전하게 종료하고 있습니다."));
            stopped = true;
            // sc.exe's exit code is ignored here; the process wait below is the real check, and
            // its TimeoutException leads to rollback.
            await Run("sc.exe", ["stop", ServiceName]);
            await WaitForProcessExitAsync("TorvaRix.ServerGuard.Agent", TimeSpan.FromSeconds(30));
            await Run("taskkill.exe", ["/IM", "TorvaRix.ServerGuard.Tray.exe", "/T", "/F"]);
            await WaitForProcessExitAsync("TorvaRix.ServerGuard.Tray", TimeSpan.FromSeconds(15));

            // Only top-level files of the payload are copied; subfolders inside it are not
            // applied.
            var files = Directory.GetFiles(payload);
            for (var i = 0; i < files.Length; i++)
            {
                var source = files[i];
                var name = Path.GetFileName(source);
                // Spreads file progress over 88–95: with 4 files, i=0 gives 88+round(1.75)=90 and
                // i=3 gives 95.
                progress.Report(new UpdateProgress(88 + (int)Math.Round((i + 1d) / files.Length * 7), "새 버전 적용 중", name));
                var target = Path.Combine(installDirectory, name);
                // Existing files are backed up before being overwritten, so the backup folder
                // holds exactly the previous versions of replaced files.
                if (File.Exists(target)) File.Copy(target, Path.Combine(backup, name), true);
                else added.Add(target);
                File.Copy(source, target, true);
                filesChanged = true;
            }

            progress.Report(new UpdateProgress(97, "보호 서비스 시작 중", "새 Agent 서비스를 시작하고 있습니다."));
            var start = await Run("sc.exe", ["start", ServiceName]);
            const int serviceAlreadyRunning = 1056;
            // A start that reports the service is already running counts as success; any other
            // nonzero code throws and triggers rollback.
            if (start is not 0 and not serviceAlreadyRunning)
            {
                throw new InvalidOperationException($"Agent 시작 실패: {start}");
            }

            StartTray(Path.Combine(installDirectory, "TorvaRix.ServerGuard.Tray.exe"));
            progress.Report(new UpdateProgress(100, "업데이트 완료", "새 버전으로 보호 서비스를 시작했습니다."));
            if (!IsAutomatic(args))
            {
                MessageBox.Show(
                    "TorvaRix Server Guard 업데이트가 완료되었습니다.",
                    "업데이트 완료",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                WriteAutomaticLog("자동 업데이트가 완료되었습니다.");
            }
            return 0;
        }
        catch (Exception ex)
        {
            var restore = "";
            progress.Report(new UpdateProgress(null, "업데이트 복구 중", "기존 보호 서비스를 복구하고 있습니다."));
            // Rollback only runs once the stop stage was reached; backup can be empty if the
            // failure came before any file was copied.
            if (stopped && installDirectory != null && backup != null && Directory.Exists(backup))
            {
                try
                {
                    await Run("sc.exe", ["stop", ServiceName]);
                    // The backup is copied only once the agent process has exited and released its files.
                    await WaitForProcessExitAsync("TorvaRix.ServerGuard.Agent", TimeSpan.FromSeconds(30));
                    foreach (var source in Directory.GetFiles(backup))
                    {
                        File.Copy(source, Path.Combine(installDirectory, Path.GetFileName(source)), true);
                    }

                    foreach (var file in added)
                    {
                        if (File.Exists(file)) File.Delete(file);
                    }

                    await Run("sc.exe", ["start", ServiceName]);
                    StartTray(Path.Combine(installDirectory, "TorvaRix.ServerGuard.Tray.exe"));
                    // filesChanged picks the message: true means files were overwritten and
                    // restored, false means only the service was restarted.
                    restore = filesChanged
                        ? "\n\n이전 버전으로 복원했습니다."
                        : "\n\nAgent 서비스를 다시 시작했습니다.";
                }
                catch (Exception restoreException)
                {
                    restore = $"\n\n자동 복구 실패: {restoreException.Message}";
                }
            }
            // Both branches return 1; the message carries the original error plus the outcome of
            // the restore, or its own failure text.
            if (!IsAutomatic(args))
            {
                MessageBox.Show(
                    ex.Message + restore,
                    "TorvaRix Server Guard 업데이트 실패",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                WriteAutomaticLog("자동 업데이트 실패: " + ex.Message + restore);
            }
            return 1;
        }
        finally
        {
            // Failures in the cleanup are logged and not thrown, so the return value or exception
            // of the try and catch is kept.
            CleanupUpdateWorkDirectory(work);
        }
    }

    /// <summary>
    /// Shared by the managed and portable updates. installDirectory is the installed folder whose
    /// appsettings.json and public key check the signature (for a portable root, its runtime).
    /// </summary>
    internal static async Task VerifyPackageAsync(string package, string expected, string expectedSignature,
        string expectedSigningKeyId, string installDirectory, IProgress<UpdateProgress> progress)
    {
        // installDirectory is the currently installed folder, so the old version's settings and
        // key decide whether the new package is trusted.
        progress.Report(new UpdateProgress(70, "파일 검증 중", "다운로드한 패키지의 SHA-256을 확인하고 있습니다."));
        using (var stream = File.OpenRead(package))
        {
            var digest = await SHA256.HashDataAsync(stream);
            var actual = Convert.ToHexString(digest);
            if (actual != expected)
            {
                throw new InvalidDataException($"SHA-256가 일치하지 않습니다.\n예상: {expected}\n실제: {actual}");
            }

            // The signature is checked against the uppercase hex digest string, not the raw file
            // bytes.
            VerifyReleaseSignature(installDirectory, actual, expectedSignature, expectedSigningKeyId);
        }
    }

    internal static string ResolvePayload(string extracted)
    {
        // Prefers an InstallerFiles folder and falls back to payload; if neither exists, the file
        // check below throws.
        var payload = Directory.Exists(Path.Combine(extracted, "InstallerFiles"))
            ? Path.Combine(extracted, "InstallerFiles") : Path.Combine(extracted, "payload");
        string[] required = ["TorvaRix.ServerGuard.Agent.exe", "TorvaRix.ServerGuard.Tray.exe",
            "TorvaRix.ServerGuard.Updater.exe", "TorvaRix.ServerGuard.Uninstall.exe", "appsettings.json"];
        if (required.Any(x => !File.Exists(Path.Combine(payload, x))))
        {
            throw new InvalidDataException("업데이트 패키지에 필수 파일이 없습니다.");
        }
        return payload;
    }

    /// <summary>
    /// Null or blank means the run failed before the work folder was created, so there is nothing
    /// to delete.
    /// </summary>
    internal static void CleanupUpdateWorkDirectory(string? work)
    {
        if (string.IsNullOrWhiteSpace(work)) return;
        try
        {
            var fullWork = Path.GetFullPath(work);
            if (!Directory.Exists(fullWork)) return;
            Directory.Delete(fullWork, true);
            var parent = Path.GetDirectoryName(fullWork);
            // Removes the shared TorvaRixServerGuardUpdate parent only when no other run's folder
            // remains inside it.
            if (parent != null
                && Directory.Exists(parent)
                && !Directory.EnumerateFileSystemEntries(parent).Any())
            {
                Directory.Delete(parent);
            }
        }
        catch (Exception e)
        {
            WriteAutomaticLog("업데이트 임시 폴더 정리 실패: " + e.Message);
        }
    }

    internal static bool IsAutomatic(string[] args) => args.Contains("--automatic", StringComparer.OrdinalIgnoreCase);

    private sealed class InlineProgress : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value)
        {
            // A null percent, as sent during retries and recovery, is logged as "-".
            WriteAutomaticLog($"{value.Percent?.ToString() ?? "-"}% {value.Status} - {value.Detail}");
        }
    }

    private static void StartTray(string trayPath)
    {
        var directory = Path.GetDirectoryName(trayPath);
        // Session 0 or a non-interactive process cannot show UI on a user desktop, so the tray is
        // launched into each active session through InteractiveSessionLauncher.
        if (Process.GetCurrentProcess().SessionId == 0 || !Environment.UserInteractive)
        {
            var sessions = InteractiveSessionLauncher.GetActiveSessionIds();
            // Counts successful launches so the log can report, for example, 1 of 2 sessions
            // started.
            var started = sessions.Count(sessionId => InteractiveSessionLauncher.TryStart(
                sessionId,
                trayPath,
                "--installed",
                directory));
            WriteAutomaticLog(
                sessions.Count == 0
                    ? "활성 사용자 세션이 없어 다음 로그온 때 Tray가 시작됩니다."
                    : $"Tray 재시작: 활성 세션 {sessions.Count}개 중 {started}개 성공");
        }
        else
        {
            Process.Start(new ProcessStartInfo(trayPath, "--installed")
            {
                UseShellExecute = true, WorkingDirectory = directory
            });
        }
    }

    internal static void SetLogProductDirectory(string productDirectory)
    {
        _logProductDirectory = Path.GetFullPath(productDirectory);
    }

    private static async Task ConfigureManagedLogDirectoryAsync(string installDirectory)
    {
        var directory = Path.Combine(installDirectory, "Logs");
        Directory.CreateDirectory(directory);
        // Re-enables inheritance and grants the given group SID modify rights on Logs, inherited
        // by subfolders (CI) and files (OI).
        var exit = await Run("icacls.exe", [directory, "/inheritance:e",
            "/grant", "*S-1-5-32-545:(OI)(CI)M"]);
        if (exit != 0) throw new InvalidOperationException($"로그 폴더 권한 설정 실패: {exit}");
    }

    internal static void WriteAutomaticLog(string message)
    {
        var now = DateTimeOffset.Now;
        ProductLogPaths.Append("updater",
            $"[{now:yyyy-MM-dd HH:mm:ss zzz}] {message}", _logProductDirectory);
    }

    internal static async Task DownloadWithRetryAsync(
        HttpClient http, Uri url, string destination,
        CancellationToken ct = default, IProgress<UpdateProgress>? progress = null)
    {
        _ = Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("다운로드 대상 폴더를 확인할 수 없습니다.", nameof(destination));

        // Keeps the last failure so the final IOException can carry it as its inner exception.
        Exception? last = null;
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Linked to the caller's token, and the 60-second limit covers the whole attempt,
                // headers and body reads included, not just the connection.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(60));
                using var response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                // File.Create truncates, so a retry starts the file from zero instead of appending
                // to a partial download.
                using var output = File.Create(destination);
                var buffer = new byte[81920];
                long read = 0, lastProgress = 0;
                while (true)
                {
                    var bytes = await input.ReadAsync(buffer, timeout.Token);
                    if (bytes == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, bytes), timeout.Token);
                    read += bytes;
                    // Reports at most about once per MiB and always on the last chunk; it stays
                    // silent when the server sends no Content-Length.
                    if (total > 0 && (read == total || read - lastProgress >= 1024 * 1024))
                    {
                        lastProgress = read;
                        // Maps the download onto 10–55 percent: a completed read gives 10+45=55,
                        // and 3 MB of 10 MB gives 10+round(13.5)=24.
                        progress?.Report(new UpdateProgress(
                            10 + (int)Math.Round(read * 45d / total.Value),
                            "업데이트 파일 다운로드 중",
                            $"{FormatBytes(read)} / {FormatBytes(total.Value)}"));
                    }
                }
                return;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                last = new TimeoutException("다운로드 시간이 초과되었습니다.", ex);
                if (attempt < 5)
                {
                    progress?.Report(new UpdateProgress(
                        null, "다운로드 재시도 중", $"시도 {attempt + 1}/5"));
                    // Backoff grows linearly: 2.5, 5, 7.5 and 10 seconds after attempts 1 to 4.
                    await Task.Delay(attempt * 2500);
                }
            }
            catch (Exception ex) when (attempt < 5 && ex is HttpRequestException or IOException or TaskCanceledException)
            {
                last = ex;
                progress?.Report(new UpdateProgress(
                    null, "다운로드 재시도 중", $"시도 {attempt + 1}/5"));
                await Task.Delay(attempt * 2500, ct);
            }
        }
        throw new IOException("다운로드를 5회 시도했지만 실패했습니다.", last);
    }

    private static string FormatBytes(long bytes)
    {
        // Example: 1,572,864 bytes is below 1 GiB but at least 1 MiB, so it prints as 1.5 MB.
        return bytes >= 1024 * 1024 * 1024
            ? $"{bytes / 1024d / 1024 / 1024:0.0} GB"
            : bytes >= 1024 * 1024
                ? $"{bytes / 1024d / 1024:0.0} MB"
                : $"{bytes / 1024d:0.0} KB";
    }
    internal static string Required(string[] args, string name)
    {
        // Matches the flag name case-insensitively at its first occurrence and returns the element
        // after it, so a value cannot follow in the same argument.
        var index = Array.FindIndex(args, x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length) throw new ArgumentException(name + " 인수가 필요합니다.");
        return args[index + 1];
    }

    internal static void VerifyReleaseSignature(
        string installDirectory, string sha256, string signature, string signingKeyId)
    {
        var settingsPath = Path.Combine(installDirectory, "appsettings.json");
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settingsPath));
        if (!document.RootElement.TryGetProperty("UpdateSecurity", out var security))
        {
            throw new InvalidDataException("설치된 업데이트 보안 설정이 없습니다.");
        }

        // GetProperty throws if either key is missing, so an incomplete UpdateSecurity section
        // also fails verification.
        var trustedKeyId = security.GetProperty("TrustedSigningKeyId").GetString();
        var publicKeyFile = security.GetProperty("PublicKeyFile").GetString();
        if (string.IsNullOrWhiteSpace(trustedKeyId)
            || !string.Equals(trustedKeyId, signingKeyId, StringComparison.Ordinal))
        {
            throw new CryptographicException("신뢰하지 않는 업데이트 서명 Key ID입니다.");
        }

        // Allows only a bare file name, so the key file is always read from the install folder
        // itself.
        if (string.IsNullOrWhiteSpace(publicKeyFile) || Path.GetFileName(publicKeyFile) != publicKeyFile)
        {
            throw new InvalidDataException("업데이트 공개키 파일 설정이 올바르지 않습니다.");
        }

        var publicKeyPath = Path.Combine(installDirectory, publicKeyFile);
        if (!File.Exists(publicKeyPath))
        {
            throw new FileNotFoundException("업데이트 서명 검증 공개키가 없습니다.", publicKeyPath);
        }

        if (!ReleasePackageSignature.VerifyHash(
            sha256, signature, File.ReadAllText(publicKeyPath)))
        {
            throw new CryptographicException("업데이트 패키지 서명이 올바르지 않습니다.");
        }
    }

    private static async Task WaitForProcessExitAsync(string processName, TimeSpan timeout)
    {
        // Polls every 300 ms until no process has the name; the Process objects from each poll are
        // disposed, whether it returns or waits again.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var processes = Process.GetProcessesByName(processName);
            try
            {
                if (processes.Length == 0) return;
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }

            await Task.Delay(300);
        }

        throw new TimeoutException(processName + " 프로세스가 제한 시간 안에 종료되지 않았습니다.");
    }

    /// <summary>
    /// Returns the child's exit code without checking it, so callers decide what a nonzero code
    /// means; a run over 60 seconds kills the process tree and throws TimeoutException.
    /// </summary>
    internal static async Task<int> Run(string file, IEnumerable<string> args)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true }
        };
        foreach (var arg in args) process.StartInfo.ArgumentList.Add(arg);
        process.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException(file + " 실행 시간이 초과되었습니다.");
        }

        return process.ExitCode;
    }
}
