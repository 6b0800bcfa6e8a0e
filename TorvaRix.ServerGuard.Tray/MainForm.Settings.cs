/*
 * Manages the tray window's local security settings: validating and adding allowed IPv4 ranges,
 * previewing RDP changes, and loading and saving the settings file. Each new range is normalized
 * to its network address and prefix, then checked against the list for duplicates, broader ranges
 * that already cover it, and narrower entries it replaces. Saving writes to a uniquely named
 * temporary file, flushes it to disk, re-reads and compares it, and only then moves it over the
 * real file, so a failed save leaves the old file untouched. None of these paths change the actual
 * RDP port or firewall. Closing the window with its X button hides it to the tray instead of
 * ending the program.
 */
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tray;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Fixed RGB palette for the form's dark navy look, with green, amber and red status shades;
    /// static readonly, so every instance shares it.
    /// </summary>
    private static readonly Color Navy = Color.FromArgb(9, 24, 43);
    private static readonly Color Navy2 = Color.FromArgb(15, 36, 61);
    private static readonly Color Card = Color.FromArgb(20, 44, 72);
    private static readonly Color Line = Color.FromArgb(45, 72, 101);
    private static readonly Color Blue = Color.FromArgb(33, 137, 228);
    private static readonly Color TextPrimary = Color.FromArgb(239, 246, 255);
    private static readonly Color TextMuted = Color.FromArgb(159, 181, 205);
    private static readonly Color StatusNormal = Color.FromArgb(74, 222, 128);
    private static readonly Color StatusWarning = Color.FromArgb(251, 191, 36);
    private static readonly Color StatusCritical = Color.FromArgb(248, 113, 113);

    private void AddAllowedRange(TextBox input)
    {
        // Existing entries are passed as their raw list strings so that covered entries can later
        // be removed from the list by exact text.
        var existing = _allowed.Items.Cast<string>().ToList();
        var validation = ValidateAllowedRange(input.Text, existing);
        if (!validation.IsValid)
        {
            MessageBox.Show(
                validation.Error ?? "IP 또는 CIDR 값을 확인해 주세요.",
                "허용 범위 입력 오류",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            input.Focus();
            return;
        }

        // An exact match takes priority over coverage, because the validator sets IsCovered only
        // when there is no exact match.
        if (validation.IsDuplicate || validation.IsCovered)
        {
            MessageBox.Show(
                validation.IsDuplicate
                    ? "이미 같은 허용 범위가 등록되어 있습니다."
                    : "이미 등록된 더 넓은 허용 범위에 포함됩니다.",
                "중복 허용 범위",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The warning needs an explicit Yes; closing the dialog or answering No aborts the add.
        if (validation.RequiresWarning && MessageBox.Show(
                validation.Normalized + "은(는) " + validation.Category + " 범위입니다.\n" +
                "과도하게 넓은 허용 범위는 외부 접근 방어를 약화할 수 있습니다. 그래도 추가하시겠습니까?",
                "넓은 허용 범위 경고",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        foreach (var covered in validation.CoveredExisting)
        {
            _allowed.Items.Remove(covered);
        }

        _allowed.Items.Add(validation.Normalized);
        input.Clear();
    }

    /// <summary>
    /// Returns a validation record without touching the UI, so it can be called on its own without
    /// the list box. Existing entries that fail to parse are ignored for the duplicate and coverage
    /// checks.
    /// </summary>
    internal static AllowedRangeValidation ValidateAllowedRange(
        string value,
        IReadOnlyCollection<string> existing)
    {
        // Invalid input yields the unknown category, no normalized value and no covered entries.
        if (!TryNormalizeIpv4Range(value, out var normalized, out var network, out var prefix))
        {
            return new AllowedRangeValidation(
                false,
                null,
                "알 수 없음",
                "IPv4 또는 IPv4 CIDR 형식으로 입력해 주세요. 예: 192.168.0.0/24",
                false,
                false,
                Array.Empty<string>(),
                false);
        }

        var parsedExisting = existing
            .Select(x => (Raw: x, Valid: TryNormalizeIpv4Range(x, out var item, out var itemNetwork, out var itemPrefix), Normalized: item, Network: itemNetwork, Prefix: itemPrefix))
            .Where(x => x.Valid)
            .ToList();
        var exact = parsedExisting.Any(x => x.Normalized.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        // An existing entry covers the new one when its prefix is no longer and its network
        // contains the new network address. An equal range also matches here, which is why
        // IsCovered is later masked by exact.
        var covered = parsedExisting.Any(x => x.Prefix <= prefix && NetworkContains(x.Network, x.Prefix, network));
        // The reverse case: existing entries with a strictly longer prefix that fall inside the
        // new range.
        var coveredEntries = parsedExisting
            .Where(x => prefix < x.Prefix && NetworkContains(network, prefix, x.Network))
            .Select(x => x.Raw)
            .ToList();
        // Categories come from the masked network address: 10/8, 172.16/12 and 192.168/16 are
        // private, 127 is loopback, and anything else is public.
        var networkBytes = network.GetAddressBytes();
        var category = networkBytes[0] == 10
                       || (networkBytes[0] == 172 && networkBytes[1] is >= 16 and <= 31)
                       || (networkBytes[0] == 192 && networkBytes[1] == 168)
                       ? "사설망"
                       : networkBytes[0] == 127 ? "로컬 루프백" : "공인망";
        var requiresWarning = prefix < 16 || category == "공인망" || category == "로컬 루프백";
        return new AllowedRangeValidation(
            true,
            normalized,
            category,
            null,
            exact,
            !exact && covered,
            coveredEntries,
            requiresWarning);
    }

    /// <summary>
    /// Accepts "a.b.c.d" or "a.b.c.d/n" with optional spaces around each part. A missing prefix
    /// means /32. Only IPv4 addresses are accepted, and n must be between 0 and 32.
    /// </summary>
    private static bool TryNormalizeIpv4Range(
        string value,
        out string normalized,
        out IPAddress network,
        out int prefix)
    {
        normalized = string.Empty;
        network = IPAddress.None;
        prefix = 32;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Splitting into at most two parts makes a second slash part of the prefix text, which
        // then fails int parsing.
        var parts = value.Trim().Split('/', 2).Select(part => part.Trim()).ToArray();
        if (!IPAddress.TryParse(parts[0], out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix is < 0 or > 32))
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        var bits = prefix;
        for (var i = 0; i < bytes.Length; i++)
        {
            var octetBits = Math.Clamp(bits, 0, 8);
            bytes[i] = (byte)(bytes[i] & (octetBits == 0 ? 0 : (byte)(0xFF << (8 - octetBits))));
            bits -= 8;
        }
        network = new IPAddress(bytes);
        normalized = prefix == 32 ? network.ToString() : $"{network}/{prefix}";
        return true;
    }

    private static bool NetworkContains(IPAddress network, int prefix, IPAddress candidate)
    {
        // Rebuilds CIDR text from the parts and defers the containment test to the core library.
        return GuardIpSafety.Contains($"{network}/{prefix}", candidate);
    }

    private void PreviewRdp()
    {
        // Counts categories by validating each entry alone. Entries that fail to parse fall into
        // the unknown category and count only toward the total.
        var current = ReadRdpPort();
        var parsedRanges = _allowed.Items
            .Cast<string>()
            .Select(x => ValidateAllowedRange(x, Array.Empty<string>()))
            .ToList();
        var privateCount = parsedRanges.Count(x => x.Category == "사설망");
        var publicCount = parsedRanges.Count(x => x.Category == "공인망");
        var loopbackCount = parsedRanges.Count(x => x.Category == "로컬 루프백");
        // Compares the live registry port with the number box; nothing is written.
        var changed = current != (int)_rdpPort.Value;
        MessageBox.Show($"현재 RDP 포트: {current}\n" +
                        $"변경 예정 포트: {(int)_rdpPort.Value} ({(changed ? "변경 예정" : "변경 없음")})\n\n" +
                        $"허용 범위: {_allowed.Items.Count}개\n  사설망 {privateCount} · 공인망 {publicCount} · 로컬 {loopbackCount}\n" +
                        $"중앙 IP 변경 자동 적용: {(_centralIp.Checked ? "허용" : "감사만 수행")}\n" +
                        $"중앙 RDP 변경: {(_centralRdp.Checked ? "허용" : "차단")}\n\n" +
                        "이 화면에서는 현재값과 변경 예정값만 비교합니다. 실제 RDP/방화벽 적용은 수행하지 않습니다.",
            "보안 설정 변경 미리보기", MessageBoxButtons.OK,
            publicCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    private static int ReadRdpPort()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
        // Falls back to 3389 when the RDP-Tcp key or its PortNumber value is absent.
        return Convert.ToInt32(key?.GetValue("PortNumber") ?? 3389);
    }

    private void LoadSettings()
    {
        // With no settings file, only the port box is filled, from the registry; the other
        // controls keep their current values.
        if (!File.Exists(SettingsPath))
        {
            _rdpPort.Value = ReadRdpPort();
            return;
        }

        try
        {
            // 기존 로컬 설정 파일을 기준 화면으로 표시합니다. 읽기만 수행하며
            // RDP 포트 변경이나 방화벽 적용은 여기서 실행하지 않습니다.
            var json = File.ReadAllText(SettingsPath);
            // A JSON null deserializes to null and is turned into an exception, so it takes the
            // same fallback path as a parse error.
            var settings = JsonSerializer.Deserialize<LocalSecuritySettings>(
                               json,
                               new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                           ?? throw new InvalidDataException("설정 내용이 비어 있습니다.");

            _allowed.Items.Clear();
            foreach (var range in settings.AllowedRanges)
            {
                _allowed.Items.Add(range);
            }

            // Clamps the stored port into the valid TCP range before assigning it to the number
            // box.
            _rdpPort.Value = Math.Clamp(settings.ProposedRdpPort, 1, 65535);
            _centralIp.Checked = settings.AllowCentralIpChanges;
            _centralRdp.Checked = settings.AllowCentralRdpChanges;
        }
        catch (Exception ex)
        {
            // On any read failure, the port box shows the registry value again and the user is
            // told why.
            TrayDiagnostics.Write("로컬 보안 설정 읽기 실패", ex);
            _rdpPort.Value = ReadRdpPort();
            MessageBox.Show(
                "기존 보안 설정을 읽지 못해 현재 시스템 값을 표시합니다.\n\n" + ex.Message,
                "설정 읽기 실패",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void SaveSettings()
    {
        var settings = new LocalSecuritySettings(
            _allowed.Items.Cast<string>().ToList(),
            (int)_rdpPort.Value,
            _centralIp.Checked,
            _centralRdp.Checked);
        // On failure, the existing file is left as it was, because the write goes to a temporary
        // file first.
        var result = SaveLocalSettingsAtomically(SettingsPath, settings);
        if (!result.Success)
        {
            TrayDiagnostics.Write("로컬 보안 설정 저장 실패", new IOException(result.Detail));
            MessageBox.Show(
                "기존 설정은 변경하지 않았습니다.\n\n" + result.Detail,
                "설정 저장 실패",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        MessageBox.Show("로컬 설정을 안전하게 저장하고 재검증했습니다. RDP 포트와 방화벽은 아직 변경되지 않았습니다."
                        + "\n\n" + result.Detail, "설정 저장", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The additionalValidation callback adds a check on the re-read copy, and inspectAcl = false
    /// skips the directory permission check.
    /// </summary>
    internal static SettingsSaveResult SaveLocalSettingsAtomically(
        string path,
        LocalSecuritySettings settings,
        Func<LocalSecuritySettings, bool>? additionalValidation = null,
        bool inspectAcl = true)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return new SettingsSaveResult(false, "설정 디렉터리를 확인할 수 없습니다.");
        }

        string? temporaryPath = null;
        try
        {
            Directory.CreateDirectory(directory);
            // The directory permission check runs before any file is created, so an unsafe
            // directory receives no file at all.
            if (inspectAcl)
            {
                var acl = InspectSettingsDirectoryAcl(directory);
                if (!acl.Success)
                {
                    return acl;
                }
            }
            // A GUID suffix with FileMode.CreateNew gives each save its own new file, so it never
            // opens an existing one.
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       4096,
                       FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                writer.Write(json);
                writer.Flush();
                // Flushes the writer, then forces the file stream to disk, so the re-read below
                // sees the bytes that will be moved into place.
                stream.Flush(flushToDisk: true);
            }

            var reread = JsonSerializer.Deserialize<LocalSecuritySettings>(
                File.ReadAllText(temporaryPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Compares every field of the re-read copy with what was meant to be saved, including
            // the range order. Any mismatch throws into the general catch.
            if (reread is null
                || reread.ProposedRdpPort != settings.ProposedRdpPort
                || reread.AllowCentralIpChanges != settings.AllowCentralIpChanges
                || reread.AllowCentralRdpChanges != settings.AllowCentralRdpChanges
                || !reread.AllowedRanges.SequenceEqual(settings.AllowedRanges)
                || additionalValidation is not null && !additionalValidation(reread))
            {
                throw new InvalidDataException("임시 설정 파일 재검증에 실패했습니다.");
            }

            // Replaces the target in one move. Clearing temporaryPath stops the finally block from
            // deleting the file now at the target path.
            File.Move(temporaryPath, path, overwrite: true);
            temporaryPath = null;
            return new SettingsSaveResult(true, "임시 저장·재읽기·원자 교체 완료, 보호 ACL 확인 완료");
        }
        catch (UnauthorizedAccessException)
        {
            return new SettingsSaveResult(
                false,
                "보호된 설정 디렉터리에 쓸 권한이 없습니다. 관리자 권한으로 실행하거나 설치 복구로 ACL을 확인해 주세요.");
        }
        catch (Exception ex)
        {
            return new SettingsSaveResult(false, ex.Message);
        }
        finally
        {
            // On every failure path, the temporary file is removed on a best-effort basis; errors
            // while deleting are swallowed.
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); } catch { }
            }
        }
    }

    internal static SettingsSaveResult InspectSettingsDirectoryAcl(string directory)
    {
        // Outside Windows the check passes without inspecting anything.
        if (!OperatingSystem.IsWindows())
        {
            return new SettingsSaveResult(true, "Windows 외 테스트 환경");
        }

        try
        {
            var acl = new DirectoryInfo(directory).GetAccessControl(AccessControlSections.Access);
            // Everyone, built-in Users and Authenticated Users are the groups that must not be
            // able to write.
            var unsafeSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                new SecurityIdentifier(WellKnownSidType.WorldSid, null).Value,
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Value,
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null).Value
            };
            const FileSystemRights writeRights = FileSystemRights.WriteData | FileSystemRights.AppendData
                | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
            // Both explicit and inherited rules are read as SIDs. The check fails if any Allow
            // rule gives one of those groups any listed write, delete, permission or ownership
            // right.
            var hasUnsafeWrite = acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>()
                .Any(rule => rule.AccessControlType == AccessControlType.Allow
                             && unsafeSids.Contains(((SecurityIdentifier)rule.IdentityReference).Value)
                             && (rule.FileSystemRights & writeRights) != 0);
            return hasUnsafeWrite
                ? new SettingsSaveResult(false, "설정 디렉터리에 일반 사용자 쓰기 권한이 있어 저장을 중단했습니다. 설치 복구로 ACL을 정상화해 주세요.")
                : new SettingsSaveResult(true, "보호 ACL 확인 완료");
        }
        catch (Exception ex)
        {
            // If the permissions cannot be read, the save is stopped rather than allowed.
            return new SettingsSaveResult(false, "설정 디렉터리 ACL을 확인하지 못했습니다: " + ex.Message);
        }
    }

    private void HandleFormClosing(object? sender, FormClosingEventArgs e)
    {
        // X 버튼은 프로그램을 종료하지 않고 트레이로 숨깁니다.
        if (!_previewMode && !_allowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
    }
    /// <summary>
    /// Marks the form as closed and stops the periodic refresh timer.
    /// </summary>
    private void HandleFormClosed(object? sender, FormClosedEventArgs e) { _formClosed = true; _refreshTimer.Stop(); }
    /// <summary>
    /// The forced refresh passes true to the shared refresh routine; the normal refresh uses its
    /// default.
    /// </summary>
    private async void HandleForcedRefresh(object? sender, EventArgs e) => await RefreshAllSafelyAsync(true);
    private async void HandleRefresh(object? sender, EventArgs e) => await RefreshAllSafelyAsync();

    /// <summary>
    /// Pairs a success flag with a detail message.
    /// </summary>
    internal sealed record FirewallRemovalResult(bool Success, string Detail);
}
