/*
 * Immutable record identifying one device within an organization, including its fingerprint.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed record DeviceIdentity(
    string OrganizationId,
    string DeviceId,
    string MachineName,
    string Fingerprint);
