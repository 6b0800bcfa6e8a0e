/*
 * Immutable records carrying setup registration input and the registration result. Every result
 * field is nullable, and DeleteEnrollmentFile defaults to true.
 */
namespace TorvaRix.ServerGuard.Setup;

internal sealed record SetupRegistrationInput(
    string ApiBaseUrl,
    string EnrollmentToken,
    string MachineName,
    string? EnrollmentFile = null,
    bool DeleteEnrollmentFile = true);

internal sealed record SetupRegistrationResult(
    string? OrganizationId,
    string? DeviceId,
    string? MachineName,
    int? RegisteredDevices,
    int? MaximumDevices);
