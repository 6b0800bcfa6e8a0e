using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.ServiceProcess;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

/// <summary>
/// Reads Microsoft Defender's state from its WMI provider, its service and its operational log.
/// WMI and log failures are thrown to ProtectionTelemetryCollector, which turns them into an
/// error status (InvalidClass there means Defender's WMI provider is gone).
/// </summary>
internal static class NativeDefenderStatusProvider
{
    private const string OperationalLog = "Microsoft-Windows-Windows Defender/Operational";
    private static readonly TimeSpan ThreatLookback = TimeSpan.FromDays(1);

    internal static DefenderProtectionTelemetry Read()
    {
        bool serviceRunning;
        // A missing WinDefend service reads as not running.
        try { using var service = new ServiceController("WinDefend"); serviceRunning = service.Status == ServiceControllerStatus.Running; }
        catch (InvalidOperationException) { serviceRunning = false; }

        bool? antivirus = null, realtime = null;
        using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT AntivirusEnabled, RealTimeProtectionEnabled FROM MSFT_MpComputerStatus"))
        {
            foreach (var item in searcher.Get())
            {
                using (item)
                {
                    antivirus = item["AntivirusEnabled"] as bool?;
                    realtime = item["RealTimeProtectionEnabled"] as bool?;
                }
            }
        }

        // The newest detection event decides: 1116 (detected) with no later 1117 (action taken)
        // is an open threat, and 1118/1119 are failed actions.
        try
        {
            var query = new EventLogQuery(OperationalLog, PathType.LogName, "*[System[(EventID=1116 or EventID=1117 or EventID=1118 or EventID=1119)]]") { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            using var record = reader.ReadEvent();
            if (record?.TimeCreated is { } created && DateTimeOffset.Now - new DateTimeOffset(created) <= ThreatLookback && record.Id != 1117)
            {
                var fields = ProtectionTelemetryCollector.ParseEventFields(record.ToXml());
                fields.TryGetValue("Threat Name", out var threat);
                fields.TryGetValue("Path", out var resource);
                return new DefenderProtectionTelemetry(record.Id == 1116 ? "detected" : "remediation-failed", threat!, record.Id, new DateTimeOffset(created), resource!, antivirus, realtime, serviceRunning);
            }
        }
        catch (EventLogException exception)
        {
            throw new InvalidOperationException("Defender operational log could not be read: " + exception.Message, exception);
        }
        return new DefenderProtectionTelemetry("normal", null!, null, null, null!, antivirus, realtime, serviceRunning);
    }
}
