/*
 * Immutable records for enrollment: the request with fingerprint and optional IP, the reply with
 * device ID and credential, and the registration saved as JSON.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record DeviceEnrollmentResponse(
    string DeviceId,
    string DeviceCredential,
    string OrganizationId,
    bool DeleteEnrollmentFile);

public sealed record PortableDeviceEnrollmentRequest(
    string MachineName,
    string DeviceFingerprint,
    string AppVersion,
    string? LocalIpAddress = null);

public sealed record ManagementRegistration(
    string ApiBaseUrl,
    string OrganizationId,
    string DeviceId,
    string MachineName,
    string Fingerprint,
    string ProtectedDeviceCredential,
    DateTimeOffset EnrolledAt,
    string RegistrationMode = "managed");
