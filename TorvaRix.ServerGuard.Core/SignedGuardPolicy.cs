/*
 * Immutable policy records with defaults for firewall, Defender, notification and RDP protection,
 * and a record carrying a policy document with its signing details.
 */
using System.Collections.Generic;

namespace TorvaRix.ServerGuard.Core;

/// <summary>
/// Mode starts at Audit and every flag defaults off except EnsureExternalFileSharingRules.
/// </summary>
public sealed record FirewallProtectionPolicy(
    ProtectionManagementMode Mode = ProtectionManagementMode.Audit,
    bool EnsureServiceRunning = false,
    bool EnsureDomainProfileEnabled = false,
    bool EnsurePrivateProfileEnabled = false,
    bool EnsurePublicProfileEnabled = false,
    bool EnsureExternalFileSharingRules = true);

public sealed record DefenderProtectionPolicy(
    ProtectionManagementMode Mode = ProtectionManagementMode.Audit,
    bool RequireAntivirusEnabled = true,
    bool RequireRealtimeProtection = true,
    bool AllowThirdPartyAntivirus = false);

/// <summary>
/// Defaults are three confirmations at thirty-second intervals and a sixty-minute repeat; no range
/// checks happen here.
/// </summary>
public sealed record ProtectionNotificationPolicy(
    int ConfirmationCount = 3,
    int ConfirmationIntervalSeconds = 30,
    int RepeatMinutes = 60,
    bool NotifyRecovery = true);

/// <summary>
/// AllowedSourceRanges defaults to null, not an empty list.
/// </summary>
public sealed record RdpProtectionPolicy(
    ProtectionManagementMode Mode = ProtectionManagementMode.Audit,
    int DesiredPort = 33891,
    IReadOnlyList<string>? AllowedSourceRanges = null,
    int RollbackMinutes = 10,
    bool ApplyImmediately = true,
    bool ConfirmApplied = false,
    bool RollbackRequested = false);

/// <summary>
/// The record only carries the signature; no verification happens in it.
/// </summary>
public sealed record SignedGuardPolicy(
    string KeyId,
    string Algorithm,
    GuardPolicyDocument Policy,
    string Signature);
