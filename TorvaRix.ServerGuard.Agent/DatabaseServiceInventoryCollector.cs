/*
 * Inventories database engines and their support services on a Windows host so that each one can
 * be reported for review. Installed services are read from the Service Control Manager, and their
 * start mode and image path come from the registry. Every candidate is matched against known
 * engine signatures. Running processes whose executable name is not already covered by a matched
 * service binary are added as unregistered engines. The combined list is sorted, capped and cached
 * in static fields under a lock, and this cache is shared by all callers of Read.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Security;
using Microsoft.Win32;
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Agent;

internal static class DatabaseServiceInventoryCollector
{
    /// <summary>
    /// Callers within this window get the cached list unless they pass forceRefresh.
    /// </summary>
    internal static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    private static readonly object CacheSync = new();
    /// <summary>
    /// This stays null until the first collection finishes, so the first Read always collects.
    /// </summary>
    private static IReadOnlyList<DatabaseServiceTelemetry>? _cached;
    private static DateTimeOffset _cachedAt;

    internal static IReadOnlyList<DatabaseServiceTelemetry> Read(bool forceRefresh = false)
    {
        // On other platforms Read returns an empty array without collecting and without touching
        // the cache.
        if (!OperatingSystem.IsWindows()) return Array.Empty<DatabaseServiceTelemetry>();
        lock (CacheSync)
        {
            if (!forceRefresh && _cached is not null &&
                DateTimeOffset.UtcNow - _cachedAt < CacheDuration) return _cached;
        }
        // The lock is held only while checking and storing the cache, not while collecting.
        // Concurrent callers with a stale cache can each run a full scan, and the last one to
        // finish overwrites _cached.
        IReadOnlyList<DatabaseServiceTelemetry> collected;
        try
        {
            var checkedAt = DateTimeOffset.UtcNow;
            // Each service becomes a candidate, which Classify turns into telemetry or null. Only
            // services that match a known engine signature survive the filter.
            var results = ServiceController.GetServices()
                .Select(ReadCandidate)
                .Select(candidate => Classify(candidate, checkedAt))
                .Where(item => item is not null)
                .Cast<DatabaseServiceTelemetry>()
                .ToList();

            // Process names are compared by file name only, case-insensitively. For example, a
            // matched service with image path C:\pg\bin\postgres.exe suppresses every running
            // postgres.exe process, even one started from another folder.
            var serviceBinaries = results
                .Select(item => Path.GetFileName(item.BinaryPath))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var process in Process.GetProcesses())
                using (process)
                {
                    var processName = SafeProcessName(process);
                    // A process whose name cannot be read (for example, one that has exited) is
                    // skipped.
                    if (processName is null || serviceBinaries.Contains(processName)) continue;
                    var item = ClassifyProcess(processName, SafeProcessId(process),
                        SafeProcessPath(process), checkedAt);
                    if (item is not null) results.Add(item);
                }

            // Rows are ordered by engine, then by service name, before the cap of 64 is applied.
            // Rows beyond the 64th are dropped rather than reported.
            collected = results.OrderBy(item => item.Engine, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.ServiceName, StringComparer.OrdinalIgnoreCase)
                .Take(64)
                .ToArray();
        }
        catch (InvalidOperationException)
        {
            // A failed scan is still stored in the cache below, so an empty list is returned until
            // CacheDuration passes or a forced refresh runs.
            collected = Array.Empty<DatabaseServiceTelemetry>();
        }
        catch (UnauthorizedAccessException)
        {
            collected = Array.Empty<DatabaseServiceTelemetry>();
        }
        lock (CacheSync)
        {
            _cached = collected;
            _cachedAt = DateTimeOffset.UtcNow;
        }
        return collected;
    }

    internal static DatabaseServiceTelemetry? Classify(
        DatabaseServiceCandidate candidate, DateTimeOffset checkedAt)
    {
        // Name, display name and image path are lowercased into one string, so that Identify can
        // use literal lowercase Contains checks on all three at once.
        var evidence = $"{candidate.ServiceName} {candidate.DisplayName} {candidate.BinaryPath}"
            .ToLowerInvariant();
        var (engine, role) = Identify(evidence, candidate.ServiceName);
        if (engine is null) return null;
        var active = candidate.Status.Equals("Running", StringComparison.OrdinalIgnoreCase);
        var automatic = candidate.StartMode.StartsWith("Automatic", StringComparison.OrdinalIgnoreCase);
        // A service is flagged for review when it is running, or when its start mode begins with
        // "Automatic", because it could then run after a reboot. Only a stopped service that is
        // not set to automatic start is reported as normal.
        var status = active || automatic ? "review-required" : "normal";

        string message;
        if (active)
        {
            message = $"{engine} {DescribeRole(role)} 서비스가 실행 중입니다. " +
                "Server Guard는 매장 서버의 로컬 DB를 사용하지 않으므로 사용 목적 확인이 필요합니다.";
        }
        else if (automatic)
        {
            message = $"{engine} {DescribeRole(role)} 서비스가 자동 시작으로 설정되어 있어 " +
                "재부팅 후 실행될 수 있습니다.";
        }
        else
        {
            message = $"{engine} {DescribeRole(role)} 서비스가 설치되어 있지만 현재 실행 중이 아닙니다.";
        }
        // Text fields are cut to 128, 256, 32 and 32 characters, and the path is normalized and
        // cut to 1024.
        return new DatabaseServiceTelemetry(
            engine, role, Limit(candidate.ServiceName, 128), Limit(candidate.DisplayName, 256),
            Limit(candidate.Status, 32), Limit(candidate.StartMode, 32),
            NormalizeExecutablePath(candidate.BinaryPath), status, message, checkedAt);
    }

    /// <summary>
    /// 서비스로 등록되지 않은 DB 엔진 프로세스를 프로세스명만으로 분류한다.
    /// 보조 구성 요소는 제외하고 엔진만 잡는다.
    /// </summary>
    internal static DatabaseServiceTelemetry? ClassifyProcess(
        string processName, int processId, string? executablePath, DateTimeOffset checkedAt)
    {
        // The name is used both as evidence and as the service name, so rules that match on
        // service-name prefixes can also fire. For example, "SQLAgent" becomes "SQLAgent.exe",
        // matches the SQL Server support rule, and is then rejected by the role check.
        var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName : $"{processName}.exe";
        var (engine, role) = Identify(name.ToLowerInvariant(), name);
        // Only engine processes are reported. Support components yield null here, even though
        // Classify reports them when they are installed as services.
        if (engine is null || role != "engine") return null;
        return new DatabaseServiceTelemetry(
            engine, "engine", $"process:{processId}", name, "Running", "NotRegistered",
            NormalizeExecutablePath(executablePath), "review-required",
            $"{engine} DB 엔진이 Windows 서비스 등록 없이 실행 중입니다. " +
            "Server Guard는 매장 서버의 로컬 DB를 사용하지 않으므로 사용 목적 확인이 필요합니다.",
            checkedAt);
    }

    /// <summary>
    /// If the registry key cannot be opened or read, the start mode stays "Unknown" and the path
    /// stays null. Any values read before the failure are kept.
    /// </summary>
    private static DatabaseServiceCandidate ReadCandidate(ServiceController service)
    {
        var serviceName = service.ServiceName;
        var displayName = service.DisplayName;
        var status = service.Status.ToString();
        var startMode = "Unknown";
        string? binaryPath = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{serviceName}", writable: false);
            binaryPath = Convert.ToString(key?.GetValue("ImagePath"));
            // The registry Start value maps 0 to 4 onto Boot, System, Automatic, Manual and
            // Disabled. Any other number gives "Unknown". A value that cannot be converted to an
            // integer throws FormatException, which is caught below.
            startMode = Convert.ToInt32(key?.GetValue("Start", -1)) switch
            {
                0 => "Boot",
                1 => "System",
                2 => "Automatic",
                3 => "Manual",
                4 => "Disabled",
                _ => "Unknown"
            };
        }
        catch (SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (FormatException) { }
        return new DatabaseServiceCandidate(serviceName, displayName, status, startMode, binaryPath);
    }

    /// <summary>
    /// Rules are tested in order and the first match wins, which is why the SQL Server engine check
    /// comes before the SQL Server support check. Service-name tests ignore case, while evidence
    /// tests rely on the caller having lowercased the evidence.
    /// </summary>
    private static (string? Engine, string Role) Identify(string evidence, string serviceName)
    {
        if (serviceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ||
            serviceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("sqlservr.exe")) return ("Microsoft SQL Server", "engine");
        if (serviceName.StartsWith("SQLAgent", StringComparison.OrdinalIgnoreCase) ||
            serviceName.Equals("SQLBrowser", StringComparison.OrdinalIgnoreCase) ||
            serviceName.Equals("SQLWriter", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("sql server agent") ||
            evidence.Contains("sql server browser") ||
            evidence.Contains("sql server vss writer")) return ("Microsoft SQL Server", "support");
        if (serviceName.StartsWith("MySQL", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("mysqld.exe")) return ("MySQL", "engine");
        if (serviceName.StartsWith("MariaDB", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("mariadbd.exe")) return ("MariaDB", "engine");
        if (serviceName.StartsWith("postgresql", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("postgres.exe")) return ("PostgreSQL", "engine");
        if (serviceName.StartsWith("MongoDB", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("mongod.exe")) return ("MongoDB", "engine");
        if (serviceName.StartsWith("OracleService", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("oracle.exe")) return ("Oracle Database", "engine");
        // Any occurrence of "firebird" in the name, display name or path counts as the Firebird
        // engine.
        if (serviceName.Contains("Firebird", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("fbserver.exe") ||
            evidence.Contains("firebird")) return ("Firebird", "engine");
        if (serviceName.StartsWith("Redis", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("redis-server.exe")) return ("Redis", "engine");
        if (serviceName.StartsWith("DB2", StringComparison.OrdinalIgnoreCase) ||
            evidence.Contains("db2syscs.exe")) return ("IBM Db2", "engine");
        // A null engine tells both callers to drop the item.
        return (null, "unknown");
    }

    /// <summary>
    /// Reduces a service ImagePath or process path to the bare executable path, after expanding
    /// environment variables. It returns null for blank input.
    /// </summary>
    internal static string? NormalizeExecutablePath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var expanded = Environment.ExpandEnvironmentVariables(raw.Trim());
        string candidate;
        if (expanded.StartsWith('"'))
        {
            var end = expanded.IndexOf('"', 1);
            // For quoted input, the text between the first two quotes is kept. For example,
            // "\"C:\\My DB\\mysqld.exe\" --opt" gives C:\My DB\mysqld.exe. If there is no closing
            // quote, or the quotes enclose nothing, all quotes are trimmed from the whole string
            // instead.
            candidate = end > 1 ? expanded[1..end] : expanded.Trim('"');
        }
        else
        {
            var exe = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // For unquoted input, the text is cut just after the first ".exe". For example,
            // "C:\\pg\\pg_ctl.exe runservice" gives C:\pg\pg_ctl.exe. Without ".exe", the first
            // space-separated token is used.
            candidate = exe >= 0 ? expanded[..(exe + 4)] : expanded.Split(' ', 2)[0];
        }
        return Limit(candidate.Trim(), 1024);
    }

    private static string? SafeProcessName(Process process)
    {
        try
        {
            // The ".exe" suffix is appended so the name can be compared with the service binary
            // file names collected in Read.
            return $"{process.ProcessName}.exe";
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static int SafeProcessId(Process process)
    {
        try
        {
            return process.Id;
        }
        catch (InvalidOperationException)
        {
            // Zero is used when the id cannot be read. It then appears as "process:0" in the
            // service name.
            return 0;
        }
    }

    private static string? SafeProcessPath(Process process)
    {
        try
        {
            // Reading MainModule can fail for processes that the agent cannot open, or that have
            // already exited. Each such case yields null, so the row is reported without a path.
            return process.MainModule?.FileName;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    private static string DescribeRole(string role) => role == "engine" ? "DB 엔진" : "DB 보조";
    private static string Limit(string value, int max) => value.Length <= max ? value : value[..max];
}
