/*
 * Loads and checks an enrollment JSON document, normalizes setup input, and registers this server
 * with the management API. RegisterAsync validates the input, gathers a device fingerprint, the
 * assembly version and local IPv4 addresses, posts them to the enroll endpoint, protects the
 * returned device credential and saves a registration record, then may delete the enrollment file.
 * Progress text goes to an optional callback between steps. Every failure throws, so the record is
 * saved only after a successful response, and the file is deleted only after the save completes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Setup;

internal sealed class SetupRegistrationWorkflow
{
    /// <summary>
    /// Case-insensitive property matching, shared by document loading, the enrollment response and
    /// error parsing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Throws if the file is missing, deserializes to null, names another product (compared
    /// case-insensitively), or has a blank API URL or token; otherwise returns the document
    /// unchanged.
    /// </summary>
    public static EnrollmentDocument LoadEnrollmentDocument(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("설치키 JSON 파일을 찾을 수 없습니다.", path);
        var document = JsonSerializer.Deserialize<EnrollmentDocument>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("설치키 문서를 읽을 수 없습니다.");
        if (!document.Product.Equals("TorvaRix Server Guard", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("TorvaRix Server Guard 설치키 문서가 아닙니다.");
        if (string.IsNullOrWhiteSpace(document.ApiBaseUrl) || string.IsNullOrWhiteSpace(document.EnrollmentToken))
            throw new InvalidDataException("ProductOps 주소 또는 설치키가 비어 있습니다.");
        return document;
    }

    public static SetupRegistrationInput Validate(SetupRegistrationInput input)
    {
        if (!Uri.TryCreate(input.ApiBaseUrl.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp)))
            throw new ArgumentException("ProductOps 주소는 HTTPS 주소여야 합니다.");
        // The trimmed token must start with "SGI_" (case-sensitive) and be at least 20 characters
        // long.
        if (!input.EnrollmentToken.Trim().StartsWith("SGI_", StringComparison.Ordinal) || input.EnrollmentToken.Trim().Length < 20)
            throw new ArgumentException("올바른 매장 설치키가 아닙니다.");
        if (string.IsNullOrWhiteSpace(input.MachineName) || input.MachineName.Trim().Length > 120)
            throw new ArgumentException("서버 이름은 1~120자로 입력해야 합니다.");
        // Returns a trimmed copy; Uri.ToString adds a "/" after a bare host, which TrimEnd removes
        // so the stored URL has no trailing slash.
        return input with
        {
            ApiBaseUrl = uri.ToString().TrimEnd('/'),
            EnrollmentToken = input.EnrollmentToken.Trim(),
            MachineName = input.MachineName.Trim()
        };
    }

    public async Task<SetupRegistrationResult> RegisterAsync(
        SetupRegistrationInput rawInput,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var input = Validate(rawInput);
        progress?.Invoke("Windows 장치 정보를 확인합니다.");
        var fingerprint = DeviceFingerprint.Create();
        // Formats as major.minor.build, falling back to "1.0.0" when the assembly has no version.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        progress?.Invoke("ProductOps에 서버를 등록합니다.");
        // The client is disposed when the method ends. Because the request path below starts with
        // "/", it resolves from the root of the base address, replacing any path in the base URL.
        using var http = new HttpClient { BaseAddress = new Uri(input.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(45) };
        var response = await http.PostAsJsonAsync(
            "/api/v1/server-guard/enroll",
            new DeviceEnrollmentRequest(input.EnrollmentToken, input.MachineName, fingerprint, version, LocalNetworkAddress.GetIpv4Addresses()),
            cancellationToken);
        // A non-success status throws, with the message taken from the response body where
        // possible.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await ReadErrorAsync(response, cancellationToken));
        var enrollment = await response.Content.ReadFromJsonAsync<ExtendedEnrollmentResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("ProductOps 등록 응답이 올바르지 않습니다.");
        progress?.Invoke("서버별 장치 인증키를 암호화해 저장합니다.");
        // The credential is protected before it is written, so the saved record never holds the
        // raw value returned by the server.
        var protectedCredential = DeviceCredentialProtection.Protect(enrollment.DeviceCredential);
        await ManagementRegistrationStore.SaveAsync(new ManagementRegistration(
            input.ApiBaseUrl,
            enrollment.OrganizationId,
            enrollment.DeviceId,
            input.MachineName,
            fingerprint,
            protectedCredential,
            DateTimeOffset.UtcNow,
            "managed"), cancellationToken: cancellationToken);
        // Deletion needs both the user's choice and the server's flag, plus a non-blank path that
        // still exists.
        if (input.DeleteEnrollmentFile && enrollment.DeleteEnrollmentFile && !string.IsNullOrWhiteSpace(input.EnrollmentFile) && File.Exists(input.EnrollmentFile))
        {
            progress?.Invoke("사용한 로컬 설치키 문서를 삭제합니다.");
            File.Delete(input.EnrollmentFile);
        }
        progress?.Invoke("서버 등록이 완료되었습니다.");
        return new SetupRegistrationResult(enrollment.OrganizationId, enrollment.DeviceId, input.MachineName,
            enrollment.RegisteredDevices, enrollment.MaximumDevices);
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Prefers Message, then Error, then the numeric status code; any exception while reading
        // the body also falls back to the status code.
        try { var error = await response.Content.ReadFromJsonAsync<ApiError>(JsonOptions, cancellationToken); return error?.Message ?? error?.Error ?? $"등록 요청 실패 ({(int)response.StatusCode})"; }
        catch { return $"등록 요청 실패 ({(int)response.StatusCode})"; }
    }

    private sealed record ExtendedEnrollmentResponse(
        string DeviceId,
        string DeviceCredential,
        string OrganizationId,
        bool DeleteEnrollmentFile,
        int? RegisteredDevices,
        int? MaximumDevices);

    private sealed record ApiError(string? Message, string? Error);
}
