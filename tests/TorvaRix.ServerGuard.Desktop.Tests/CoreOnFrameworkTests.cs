using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Desktop.Tests;

public sealed class CoreOnFrameworkTests
{
    [Fact]
    public async Task ProductVersionLedgerFallsBackToBackupOnFramework()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ledger.json");
        await ProductVersionStateStore.SaveAsync(ProductVersionStateStore.Current(["m1"]), path);
        File.WriteAllText(path, "{broken");
        var state = await ProductVersionStateStore.LoadAsync(path);
        Assert.Equal(["m1"], state.AppliedMigrations);
    }
}
