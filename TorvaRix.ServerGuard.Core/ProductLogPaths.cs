/*
 * Resolves the product's log directory and appends each component's lines to daily files there,
 * with size rollover and pruning. Append runs every write under one lock. It picks
 * component-yyyyMMdd.log, or the first numbered overflow file still under 10 MiB, appends the
 * message, and trims the directory at most once an hour per process. MigrateManagedLegacyLogs
 * moves older logs from the ProgramData location into the product's Logs folder.
 */
namespace TorvaRix.ServerGuard.Core;

public static class ProductLogPaths
{
    private static readonly object Sync = new();
    private static DateTime _lastCleanupUtc = DateTime.MinValue;
    private const long MaxFileBytes = 10 * 1024 * 1024;
    private const long MaxDirectoryBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Recomputed from AppContext.BaseDirectory on every read.
    /// </summary>
    public static string ProductDirectory => ResolveProductDirectory();
    public static string LogDirectory => Path.Combine(ProductDirectory, "Logs");

    public static void MigrateManagedLegacyLogs(string productDirectory)
    {
        var source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ServerGuard", "Logs");
        var destination = Path.Combine(Path.GetFullPath(productDirectory), "Logs");
        if (!Directory.Exists(source) || source.Equals(destination, StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source, "*.log"))
        {
            var name = Path.GetFileName(file);
            var target = Path.Combine(destination, "legacy-" + name);
            var number = 1;
            // On a name clash, numbering starts at 001: if legacy-agent.log exists,
            // legacy-agent-001.log is tried, then legacy-agent-002.log.
            while (File.Exists(target))
            {
                target = Path.Combine(destination, $"legacy-{Path.GetFileNameWithoutExtension(name)}-{number++:000}.log");
            }
            // The source is deleted only after the copy succeeds; copying with overwrite off means
            // an existing target throws instead of being replaced.
            File.Copy(file, target, false);
            File.Delete(file);
        }
        // The old folder is removed only once it is empty, so non-log files keep it in place.
        if (!Directory.EnumerateFileSystemEntries(source).Any())
        {
            Directory.Delete(source);
        }
    }

    public static void Append(string component, string message, string? productDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // Every failure inside is swallowed, so a log write never throws into the caller.
        try
        {
            lock (Sync)
            {
                var logs = Path.Combine(productDirectory ?? ProductDirectory, "Logs");
                Directory.CreateDirectory(logs);
                var baseName = $"{SafeName(component)}-{DateTime.Now:yyyyMMdd}";
                var path = Path.Combine(logs, baseName + ".log");
                // The size is checked only before appending, so a file may grow past 10 MiB by its
                // last message; overflow files -001, -002 and so on are tried until one is absent
                // or under the limit.
                if (File.Exists(path) && new FileInfo(path).Length >= MaxFileBytes)
                {
                    var number = 1;
                    do
                    {
                        path = Path.Combine(logs, $"{baseName}-{number++:000}.log");
                    }
                    while (File.Exists(path) && new FileInfo(path).Length >= MaxFileBytes);
                }

                File.AppendAllText(path, message + Environment.NewLine, new System.Text.UTF8Encoding(false));
                // _lastCleanupUtc starts at DateTime.MinValue, so the first append in a process
                // always runs cleanup.
                if (DateTime.UtcNow - _lastCleanupUtc > TimeSpan.FromHours(1))
                {
                    Cleanup(logs);
                    _lastCleanupUtc = DateTime.UtcNow;
                }
            }
        }
        catch
        {
        }
    }

    private static string ResolveProductDirectory()
    {
        var baseDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // When running from a runtime subfolder beside the portable executable, the parent folder
        // is the product directory; otherwise the base directory itself is used.
        if (Path.GetFileName(baseDirectory).Equals("runtime", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Directory.GetParent(baseDirectory)?.FullName;
            if (parent is not null && File.Exists(Path.Combine(parent, "TorvaRix.ServerGuard.Portable.exe")))
            {
                return parent;
            }
        }

        return baseDirectory;
    }
    private static string SafeName(string value)
        => new(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray());

    private static void Cleanup(string directory)
    {
        var files = new DirectoryInfo(directory).GetFiles("*.log").OrderByDescending(file => file.LastWriteTimeUtc).ToList();
        // Logs older than 30 days go first; a file leaves the list only if its delete succeeds.
        foreach (var file in files.Where(file => file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30)).ToArray())
        {
            try { file.Delete(); files.Remove(file); } catch { }
        }
        var total = files.Sum(file => file.Exists ? file.Length : 0);
        // The rest are deleted oldest first until the total is at most 100 MiB; a file that fails
        // to delete stays counted in the total.
        foreach (var file in files.OrderBy(file => file.LastWriteTimeUtc))
        {
            if (total <= MaxDirectoryBytes) return;
            try
            {
                var size = file.Length;
                file.Delete();
                total -= size;
            }
            catch { }
        }
    }
}
