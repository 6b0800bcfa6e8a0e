/*
 * Checks ProductLogPaths.Append, which adds one line per call to a per-component daily file under
 * Logs in the given product directory. It skips blank lines, turns characters not allowed in file
 * names into underscores, and moves to the first numbered file with room once a file is full. Each
 * test uses its own temporary product directory, which Dispose deletes.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class CoreProductLogPathsTests : IDisposable
{
    private readonly string _product = Path.Combine(Path.GetTempPath(), "sg-logs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_product)) Directory.Delete(_product, true);
    }

    [Fact]
    public void LinesGoToTheDailyComponentLogUnderLogs()
    {
        ProductLogPaths.Append("agent", " ", _product);
        ProductLogPaths.Append("agent", "first", _product);
        ProductLogPaths.Append("agent", "second", _product);
        // Both the slash and the null character become underscores, giving "tray_ui_".
        ProductLogPaths.Append("tray/ui\0", "third", _product);

        // Append names files by the local date, so the test must build the name from DateTime.Now
        // as well.
        var day = DateTime.Now.ToString("yyyyMMdd");
        Assert.Equal(["first", "second"], File.ReadAllLines(Path.Combine(_product, "Logs", $"agent-{day}.log")));
        Assert.Equal(["third"], File.ReadAllLines(Path.Combine(_product, "Logs", $"tray_ui_-{day}.log")));
        // Without a product directory, logs go to Logs under the application base directory.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "Logs"), ProductLogPaths.LogDirectory);
    }

    [Fact]
    public void AFullDailyLogMovesWritingToTheFirstNumberedFileWithRoom()
    {
        var logs = Path.Combine(_product, "Logs");
        var baseName = "updater-" + DateTime.Now.ToString("yyyyMMdd");
        Directory.CreateDirectory(logs);
        foreach (var name in new[] { baseName, baseName + "-001" })
        {
            using var full = File.Create(Path.Combine(logs, name + ".log"));
            // Both files are padded to 10 MiB, so the base file and -001 both count as full and
            // the line goes to -002.
            full.SetLength(10 * 1024 * 1024);
        }

        ProductLogPaths.Append("updater", "rolled", _product);

        Assert.Equal(["rolled"], File.ReadAllLines(Path.Combine(logs, baseName + "-002.log")));
    }
}
