/*
 * Exercises the migration ledger that records which named migrations have already run. ApplyAsync
 * loads the ledger, runs migrations it does not yet list, and saves after each success. A ".bak"
 * copy lets LoadAsync recover when the main file is unreadable or gone.
 */
using TorvaRix.ServerGuard.Core;

namespace TorvaRix.ServerGuard.Tests;

public sealed class ProductVersionStateStoreTests
{
    [Fact]
    public async Task ApplyRunsEachMigrationOnceAndRecordsIt()
    {
        // A fresh, not-yet-existing directory per test, so ApplyAsync must create it and no ledger
        // leaks between tests.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ledger.json");
        var runs = 0;
        (string, Func<CancellationToken, Task>)[] migrations = [("m1", _ => { runs++; return Task.CompletedTask; })];
        await ProductVersionStateStore.ApplyAsync(migrations, path);
        // The second pass finds "m1" already listed and skips it, so runs stays 1.
        var state = await ProductVersionStateStore.ApplyAsync(migrations, path);
        Assert.Equal(1, runs);
        Assert.Equal(["m1"], state.AppliedMigrations);
        Assert.True(File.Exists(path + ".bak"));
    }

    [Fact]
    public async Task MissingLedgerIsAFreshInstallAndAnUnreadableOneFallsBackToItsBackup()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ledger.json");
        Assert.Equal(ProductVersionStateStore.CurrentStateSchemaVersion, (await ProductVersionStateStore.LoadAsync(path)).StateSchemaVersion);
        Assert.Empty((await ProductVersionStateStore.LoadAsync(path)).AppliedMigrations);

        await ProductVersionStateStore.SaveAsync(ProductVersionStateStore.Current(["m1"]), path);
        // The literal "null" is valid JSON but no state object, so loading must fall back to the
        // backup.
        await File.WriteAllTextAsync(path, "null");
        Assert.Equal(["m1"], (await ProductVersionStateStore.LoadAsync(path)).AppliedMigrations);

        File.Delete(path);
        Assert.Equal(["m1"], (await ProductVersionStateStore.LoadAsync(path)).AppliedMigrations);
    }

    [Fact]
    public async Task AFailedMigrationIsNotRecordedAndRunsAgain()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ledger.json");
        var attempts = 0;
        (string, Func<CancellationToken, Task>)[] migrations =
        [
            ("b-first", _ => Task.CompletedTask),
            ("a-second", _ => ++attempts == 1 ? throw new IOException("locked") : Task.CompletedTask)
        ];

        // "b-first" is saved before "a-second" throws, so its success survives the failure.
        await Assert.ThrowsAsync<IOException>(() => ProductVersionStateStore.ApplyAsync(migrations, path));
        Assert.Equal(["b-first"], (await ProductVersionStateStore.LoadAsync(path)).AppliedMigrations);

        var state = await ProductVersionStateStore.ApplyAsync(migrations, path);
        Assert.Equal(2, attempts);
        // Migrations run in listed order, but the recorded list comes back in ordinal sort order.
        Assert.Equal(["a-second", "b-first"], state.AppliedMigrations);
    }
}
