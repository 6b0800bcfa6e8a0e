namespace TorvaRix.ServerGuard.Setup;

internal sealed record SetupRegistrationInput(
    string ApiBaseUrl,
    string EnrollmentToken,
    string MachineName,
    string? EnrollmentFile,
    bool DeleteEnrollmentFile);

/// <summary>
/// Every field is nullable, so readers must handle any value being absent.
/// </summary>
internal sealed record SetupRegistrationResult(
    string? OrganizationId,
    string? DeviceId,
    string? MachineName,
    int? RegisteredDevices,
    int? MaximumDevices);
