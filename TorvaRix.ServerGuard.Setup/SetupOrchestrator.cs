using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Setup;

internal sealed record SetupOrchestrationResult(SetupRegistrationResult Registration, SetupInstallationResult Installation);

/// <summary>
/// Registration first, then the installation. The form and the unattended runner both go through
/// here, so they install the same way.
/// </summary>
internal sealed class SetupOrchestrator
{
    public async Task<SetupOrchestrationResult> InstallAsync(
        SetupRegistrationInput input,
        string? payloadDirectory = null,
        string? installDirectory = null,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The input and then the payload are checked before registering, so a Setup without its
        // files does not use up a device slot of the key.
        SetupRegistrationWorkflow.Validate(input);
        var payload = SetupInstallationWorkflow.ResolvePayloadDirectory(payloadDirectory);
        var registration = await new SetupRegistrationWorkflow().RegisterAsync(input, progress, cancellationToken);
        var installation = await SetupInstallationWorkflow.InstallAsync(
            payload, installDirectory ?? SetupInstallationWorkflow.DefaultInstallDirectory, progress, cancellationToken);
        return new SetupOrchestrationResult(registration, installation);
    }

    /// <summary>
    /// Keeps the registration already saved (no key needed) and installs the files and service again.
    /// </summary>
    public async Task<SetupOrchestrationResult> RepairExistingAsync(
        string? installDirectory = null,
        Action<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var payload = SetupInstallationWorkflow.ResolvePayloadDirectory(null);
        progress?.Invoke("저장된 서버 등록 정보를 확인합니다.");
        var registration = await ManagementRegistrationStore.LoadAsync(cancellationToken: cancellationToken)
            ?? throw new InvalidOperationException("저장된 서버 등록 정보가 없습니다. 매장 설치키로 먼저 등록하세요.");
        var installation = await SetupInstallationWorkflow.InstallAsync(
            payload, installDirectory ?? SetupInstallationWorkflow.DefaultInstallDirectory, progress, cancellationToken);
        return new SetupOrchestrationResult(
            new SetupRegistrationResult(registration.OrganizationId, registration.DeviceId, registration.MachineName, null, null),
            installation);
    }
}
