using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class ProductVersionStateStoreTests
{
    [Fact]
    public async Task ApplyRunsEachMigrationOnceAndRecordsIt()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ledger.json");
        var runs = 0;
        (string, Func<CancellationToken, Task>)[] migrations = [("m1", _ => { runs++; return Task.CompletedTask; })];
        await ProductVersionStateStore.ApplyAsync(migrations, path);
        var state = await ProductVersionStateStore.ApplyAsync(migrations, path);
        Assert.Equal(1, runs);
        Assert.Equal(["m1"], state.AppliedMigrations);
        Assert.True(File.Exists(path + ".bak"));
    }
}
