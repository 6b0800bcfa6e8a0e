using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Device calls to the central API. The address is the saved registration's ApiBaseUrl and every
/// call carries the device id and its unprotected credential. Transport and HTTP failures surface
/// as HttpRequestException, which is what the workers catch.
/// </summary>
internal sealed partial class CentralManagementClient(ILogger<CentralManagementClient> logger)
{
    private const string DevicePath = "api/v1/server-guard/devices/";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The alert is queued in the outbox first, so it survives a missing registration or an
    /// unreachable server; then every pending alert is sent oldest first with its outbox Id as the
    /// delivery id, which lets the server drop repeats of a retried alert.
    /// </summary>
    internal async Task SendAlertAsync(ManagementRegistration? registration, AgentSecurityAlert alert, CancellationToken ct = default)
    {
        await SecurityAlertOutbox.EnqueueAsync(alert, cancellationToken: ct);
        if (registration is null) return;
        await DeliverPendingAlertsAsync(registration, ct);
    }

    /// <summary>
    /// Also called on every heartbeat, so alerts queued while the server was unreachable go out
    /// once it answers again.
    /// </summary>
    internal async Task DeliverPendingAlertsAsync(ManagementRegistration registration, CancellationToken ct = default)
    {
        foreach (var pending in (await SecurityAlertOutbox.LoadAsync(cancellationToken: ct)).OrderBy(x => x.CreatedAt))
        {
            try
            {
                using var response = await SendAsync(registration, HttpMethod.Post, "alerts", pending.Alert with { DeliveryId = pending.Id }, ct);
                await SecurityAlertOutbox.RemoveAsync(pending.Id, cancellationToken: ct);
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                await SecurityAlertOutbox.MarkFailedAsync(pending.Id, exception.Message, cancellationToken: ct);
                logger.LogWarning(exception, "Security alert delivery failed; the alert stays in the Outbox. Id={Id}", pending.Id);
                // The rest wait for the next send, so one outage costs one timeout, not one each.
                break;
            }
        }
    }

    internal Task<TrustedProcessRemediationCommand?> GetNextTrustedProcessRemediationAsync(ManagementRegistration registration, CancellationToken ct)
        => GetOrNoneAsync<TrustedProcessRemediationCommand>(registration, "trusted-process-remediations/next", ct);

    /// <summary>204 means there is nothing to hand out, which is null here.</summary>
    private async Task<T?> GetOrNoneAsync<T>(ManagementRegistration registration, string path, CancellationToken ct) where T : class
    {
        using var response = await SendAsync(registration, HttpMethod.Get, path, null, ct);
        return response.StatusCode == HttpStatusCode.NoContent ? null : await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
    }

    internal async Task ReportTrustedProcessRemediationAsync(ManagementRegistration registration, string commandId, TrustedProcessRemediationResult result, CancellationToken ct)
    {
        using var response = await SendAsync(registration, HttpMethod.Post, $"trusted-process-remediations/{Uri.EscapeDataString(commandId)}/result", result, ct);
    }

    internal async Task ReportQuarantineEvidenceAsync(ManagementRegistration registration, QuarantineEvidenceReport report, CancellationToken ct)
    {
        using var response = await SendAsync(registration, HttpMethod.Post, "quarantine-evidence", report, ct);
    }

    internal async Task ReportQuarantineEvidenceStatusAsync(ManagementRegistration registration, string evidenceId, QuarantineEvidenceStatusReport report, CancellationToken ct)
    {
        using var response = await SendAsync(registration, HttpMethod.Post, $"quarantine-evidence/{Uri.EscapeDataString(evidenceId)}/status", report, ct);
    }

    /// <summary>
    /// Returns only a successful response; the caller disposes it.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(ManagementRegistration registration, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(new Uri(registration.ApiBaseUrl.TrimEnd('/') + "/"), DevicePath + path));
        request.Headers.Add("X-Device-Id", registration.DeviceId);
        string credential;
        // A credential that cannot be unprotected means no call can be made, so callers treat it
        // like an unreachable server instead of failing their whole cycle.
        try { credential = DeviceCredentialProtection.Unprotect(registration.ProtectedDeviceCredential); }
        catch (Exception exception) { throw new HttpRequestException("Device credential could not be unprotected: " + exception.Message, exception); }
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        var response = await _http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return response;
        var status = response.StatusCode;
        response.Dispose();
        throw new HttpRequestException($"Central API {method} {path} answered {(int)status} {status}.", null, status);
    }
}
