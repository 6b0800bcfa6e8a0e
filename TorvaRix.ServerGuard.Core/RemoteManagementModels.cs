/*
 * Immutable records for device enrollment: one holds an enrollment token with its API base URL and
 * optional limits, the other presents a token with machine details.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record EnrollmentDocument(
    string Product,
    string ApiBaseUrl,
    string EnrollmentToken,
    string? OrganizationId,
    string? StoreName,
    DateTimeOffset? ExpiresAt,
    int? MaximumDevices);

/// <summary>
/// Only LocalIpAddress may be omitted; it then defaults to null.
/// </summary>
public sealed record DeviceEnrollmentRequest(
    string EnrollmentToken,
    string MachineName,
    string DeviceFingerprint,
    string AppVersion,
    string? LocalIpAddress = null);
