/*
 * Immutable records that bundle security settings, a status display, an event row, a range check
 * and a save outcome, each passed as one value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace TorvaRix.ServerGuard.Tray;

/// <summary>
/// Record equality compares AllowedRanges by reference, so two settings holding equal but separate
/// lists are unequal, and the shared list stays mutable.
/// </summary>
internal sealed record LocalSecuritySettings(
    List<string> AllowedRanges,
    int ProposedRdpPort,
    bool AllowCentralIpChanges,
    bool AllowCentralRdpChanges);

internal sealed record ProtectionConnectionDisplay(
    string ProtectionText,
    Color ProtectionColor,
    string HeaderText,
    Color HeaderColor,
    string CentralText,
    bool LocalProtectionRunning,
    bool CentralOnline);

internal sealed record SecurityEventViewRow(
    DateTimeOffset OccurredAt,
    string Severity,
    string Category,
    string Account,
    string RemoteIp,
    string Result,
    string Title,
    string Message,
    int EventId,
    string Source);

internal sealed record AllowedRangeValidation(
    bool IsValid,
    string Normalized,
    string Category,
    string Error,
    bool IsDuplicate,
    bool IsCovered,
    IReadOnlyList<string> CoveredExisting,
    bool RequiresWarning);

internal sealed record SettingsSaveResult(bool Success, string Detail);
