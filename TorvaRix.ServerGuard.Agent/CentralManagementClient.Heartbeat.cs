using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// The calls CentralManagementWorker makes each beat: heartbeat, signed policy, account commands,
/// and the portable self-enrollment that comes before any registration exists.
/// </summary>
internal sealed partial class CentralManagementClient
{
    internal async Task<HeartbeatResponse?> SendHeartbeatAsync(ManagementRegistration registration, AgentHeartbeat heartbeat, CancellationToken ct)
    {
        using var response = await SendAsync(registration, HttpMethod.Post, "heartbeat", heartbeat, ct);
        return await response.Content.ReadFromJsonAsync<HeartbeatResponse>(JsonOptions, ct);
    }

    /// <summary>Null when the organization has published no policy.</summary>
    internal Task<SignedGuardPolicy?> GetPolicyAsync(ManagementRegistration registration, CancellationToken ct)
        => GetOrNoneAsync<SignedGuardPolicy>(registration, "policy", ct);

    internal Task<DeviceAccountCommand?> GetNextAccountCommandAsync(ManagementRegistration registration, CancellationToken ct)
        => GetOrNoneAsync<DeviceAccountCommand>(registration, "account-commands/next", ct);

    internal async Task ReportAccountCommandAsync(ManagementRegistration registration, string commandId, DeviceAccountCommandResult result, CancellationToken ct)
    {
        using var response = await SendAsync(registration, HttpMethod.Post, $"account-commands/{Uri.EscapeDataString(commandId)}/result", result, ct);
    }

    /// <summary>
    /// No device id or credential exists yet, so this call carries neither. A refusal surfaces as
    /// HttpRequestException with the server's message, which the runtime state then shows.
    /// </summary>
    internal async Task<DeviceEnrollmentResponse> EnrollPortableAsync(string apiBaseUrl, PortableDeviceEnrollmentRequest request, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            new Uri(new Uri(apiBaseUrl.TrimEnd('/') + "/"), "api/v1/server-guard/portable/enroll"), request, JsonOptions, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            string? message = null;
            try
            {
                using var document = JsonDocument.Parse(body);
                message = (document.RootElement.TryGetProperty("message", out var value) ||
                           document.RootElement.TryGetProperty("error", out value)) ? value.GetString() : null;
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException) { }
            throw new HttpRequestException($"Portable enrollment answered {(int)response.StatusCode} {response.StatusCode}: {message ?? "no message"}", null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<DeviceEnrollmentResponse>(JsonOptions, ct)
            ?? throw new HttpRequestException("Portable enrollment answered with an empty body.");
    }
}
