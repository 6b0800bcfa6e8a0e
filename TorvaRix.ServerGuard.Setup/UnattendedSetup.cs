/*
 * Runs a non-interactive install and returns a numeric exit code. It takes the enrollment URL and
 * token from a document file, or from the options when no file is given. It then hands them, with
 * the payload and install directories, to SetupOrchestrator.InstallAsync. Progress and the final
 * outcome are appended to options.LogFile. The exception type decides which exit code is returned.
 */
namespace TorvaRix.ServerGuard.Setup;

internal static class UnattendedSetup
{
    /// <summary>
    /// Exit codes returned by RunAsync: 0 on success, 10 for an ArgumentException, 30 for a
    /// SetupInstallationException, and 20 for any other exception.
    /// </summary>
    public const int Success = 0;
    public const int InvalidArguments = 10;
    public const int RegistrationFailed = 20;
    public const int InstallationFailed = 30;

    public static async Task<int> RunAsync(UnattendedSetupOptions options, CancellationToken cancellationToken = default)
    {
        try
        {
            // The log directory must exist before the first append. A log path with no directory
            // part fails here with an ArgumentException, which becomes exit code 10.
            Directory.CreateDirectory(Path.GetDirectoryName(options.LogFile)
                ?? throw new ArgumentException("로그 파일 경로가 올바르지 않습니다."));
            await Log(options.LogFile, "무인 설치 등록을 시작합니다.");
            EnrollmentDocumentData data;
            if (!string.IsNullOrWhiteSpace(options.EnrollmentFile))
            {
                // The path is made absolute before it is loaded, and that absolute form is what
                // reaches the orchestrator as EnrollmentFile.
                var path = Path.GetFullPath(options.EnrollmentFile);
                var document = SetupRegistrationWorkflow.LoadEnrollmentDocument(path);
                data = new EnrollmentDocumentData(document.ApiBaseUrl, document.EnrollmentToken, path);
            }
            else
            {
                // Without a file, both the URL and the token must be non-blank. In that case
                // FilePath stays null, so no file is passed on.
                if (string.IsNullOrWhiteSpace(options.ApiBaseUrl) || string.IsNullOrWhiteSpace(options.EnrollmentToken))
                    throw new ArgumentException("--enrollment-file이 필요합니다. 자격 증명은 명령행 인수로 전달할 수 없습니다.");
                data = new EnrollmentDocumentData(options.ApiBaseUrl, options.EnrollmentToken, null);
                await Log(options.LogFile, "주의: 설치키 명령줄 입력은 프로세스 목록에 노출될 수 있어 JSON 파일 방식을 권장합니다.");
            }
            var orchestrator = new SetupOrchestrator();
            // The progress callback blocks on each append, so every message is written before the
            // orchestrator continues.
            var result = await orchestrator.InstallAsync(new SetupRegistrationInput(
                ApiBaseUrl: data.ApiBaseUrl,
                EnrollmentToken: data.EnrollmentToken,
                MachineName: options.MachineName,
                EnrollmentFile: data.FilePath,
                DeleteEnrollmentFile: options.DeleteEnrollmentFile),
                options.PayloadDirectory,
                options.InstallDirectory,
                message => Log(options.LogFile, message).GetAwaiter().GetResult(),
                cancellationToken);
            await Log(
                options.LogFile,
                $"설치 완료: organization={result.Registration.OrganizationId}, "
                + $"device={result.Registration.DeviceId}, machine={result.Registration.MachineName}, "
                + $"path={result.Installation.InstallDirectory}");
            return Success;
        }
        catch (ArgumentException exception)
        {
            await SafeLog(options.LogFile, "인수 오류: " + exception.Message);
            return InvalidArguments;
        }
        catch (SetupInstallationException exception)
        {
            // The full exception text, including its stack trace, is logged here, while argument
            // errors log only Message.
            await SafeLog(options.LogFile, "설치 실패: " + exception);
            return InstallationFailed;
        }
        catch (Exception exception)
        {
            await SafeLog(options.LogFile, "등록 실패: " + exception);
            return RegistrationFailed;
        }
    }

    /// <summary>
    /// Each line starts with a round-trip ("O") local timestamp. The text is written as UTF-8
    /// without a byte order mark.
    /// </summary>
    private static Task Log(string path, string message) =>
        File.AppendAllTextAsync(
            path,
            $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}",
            new System.Text.UTF8Encoding(false));

    /// <summary>
    /// The directory is recreated here because the failure may have happened before the first
    /// CreateDirectory call succeeded.
    /// </summary>
    private static async Task SafeLog(string path, string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            await Log(path, message);
        }
        catch
        {
            // 로그 실패가 원래의 종료 코드를 숨기지 않도록 한다.
        }
    }

    private sealed record EnrollmentDocumentData(
        string ApiBaseUrl,
        string EnrollmentToken,
        string? FilePath);
}
