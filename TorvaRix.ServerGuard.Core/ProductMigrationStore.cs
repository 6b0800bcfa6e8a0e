/*
 * Persists a JSON ledger of schema versions and applied migration ids, and runs the migrations not
 * yet recorded there. ApplyAsync loads the ledger, skips recorded ids, and saves a fresh Current
 * state after each migration, so an interruption leaves earlier finished migrations recorded.
 * SaveAsync writes through a temporary file and then refreshes a .bak copy, which LoadAsync falls
 * back to when the main file cannot be read.
 */
using System.Text.Json;
using System.Text;

namespace TorvaRix.ServerGuard.Core;

public sealed record ProductVersionState(
    int InstallerSchemaVersion,
    int ExecutableSchemaVersion,
    int ConfigurationSchemaVersion,
    int StateSchemaVersion,
    IReadOnlyList<string> AppliedMigrations);

public static partial class ProductVersionStateStore
{
    public const int CurrentInstallerSchemaVersion = 1;
    public const int CurrentExecutableSchemaVersion = 1;
    public const int CurrentConfigurationSchemaVersion = 1;
    public const int CurrentStateSchemaVersion = 2;

    /// <summary>
    /// Reading is case-insensitive, so a ledger edited with differently cased property names still
    /// loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, "product-version-state.json");

    /// <summary>
    /// The version fields always take the current constants, so saving any state stamps the ledger
    /// at the current schema versions.
    /// </summary>
    public static ProductVersionState Current(IReadOnlyList<string>? applied = null)
        => new(CurrentInstallerSchemaVersion, CurrentExecutableSchemaVersion, CurrentConfigurationSchemaVersion, CurrentStateSchemaVersion, applied ?? []);

    public static async Task SaveAsync(ProductVersionState value, string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name keeps concurrent saves from clobbering each other's partial file
        // before the overwriting move.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false), cancellationToken);
        File.Move(temporary, path, true);
        // The backup is refreshed only after the move succeeds, so .bak always holds a complete
        // save.
        File.Copy(path, path + ".bak", true);
    }

    /// <summary>
    /// A missing ledger is a fresh install. A ledger that cannot be read falls back to the .bak
    /// copy of the latest complete save.
    /// </summary>
    public static async Task<ProductVersionState> LoadAsync(string? path = null, CancellationToken cancellationToken = default)
    {
        path ??= DefaultPath;
        // If only .bak exists, reading the main path throws FileNotFoundException, which is an
        // IOException, so the fallback below reads .bak.
        if (!File.Exists(path) && !File.Exists(path + ".bak")) return Current();
        try
        {
            return await ReadCoreAsync(path, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A failure reading .bak is not caught here and propagates to the caller.
            return await ReadCoreAsync(path + ".bak", cancellationToken);
        }
    }

    private static async Task<ProductVersionState> ReadCoreAsync(string path, CancellationToken cancellationToken)
        => JsonSerializer.Deserialize<ProductVersionState>(await File.ReadAllTextAsync(path, cancellationToken), JsonOptions)
           ?? throw new JsonException("The product migration ledger is empty.");

    public static async Task<ProductVersionState> ApplyAsync(
        IEnumerable<(string Id, Func<CancellationToken, Task> Run)> migrations,
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        var state = await LoadAsync(path, cancellationToken);
        var applied = state.AppliedMigrations.ToHashSet(StringComparer.Ordinal);
        foreach (var migration in migrations)
        {
            // An id repeated in the migrations sequence runs only once, because it is added to the
            // set after its first run.
            if (applied.Contains(migration.Id)) continue;
            await migration.Run(cancellationToken);
            applied.Add(migration.Id);
            // Ids are sorted ordinally so the saved file is the same whatever order the migrations
            // ran in.
            state = Current(applied.OrderBy(x => x, StringComparer.Ordinal).ToArray());
            await SaveAsync(state, path, cancellationToken);
        }
        // With nothing pending, the loaded state is returned unchanged and nothing is saved.
        return state;
    }
}
