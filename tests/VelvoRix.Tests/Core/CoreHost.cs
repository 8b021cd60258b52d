/*
 * Builds the program's core services for one test on a fresh data folder under the temp directory,
 * with a settable clock and in-memory license marks in place of the real ones. StartAsync runs the
 * startup steps in program order and returns the host for chaining. DisposeAsync drops a server
 * base if one was used, disposes the services, releases SQLite connections and deletes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;

namespace VelvoRix.Tests.Core;

/// <summary>Часы теста: время переводится рукой.</summary>
public sealed class TestClock : IClock
{
    /// <summary>
    /// A fixed start time lets tests compute every later day from a known point.
    /// </summary>
    public DateTime Now { get; set; } = new(2026, 3, 2, 9, 0, 0);
}

/// <summary>
/// Службы, собранные как в программе (<see cref="ServiceCollectionExtensions.AddVelvoRixCore"/>), на новой базе
/// в своей папке данных; часы — тестовые, метки лицензии — в памяти (реестра здесь нет).
/// </summary>
public sealed class CoreHost : IAsyncDisposable
{
    private readonly ServiceProvider _services;

    public CoreHost(string? server = null)
    {
        // A GUID-named folder per host keeps parallel tests apart; a server connection string,
        // when given, is passed on to AppPaths.
        Paths = new AppPaths(Path.Combine(Path.GetTempPath(), "velvorix-" + Guid.NewGuid().ToString("N")), server);
        Paths.EnsureCreated();
        // The clock and the license marks are registered after AddVelvoRixCore; in Microsoft DI
        // the last registration wins for a single resolve, so these replace any core ones.
        _services = new ServiceCollection()
            .AddLogging()
            .AddVelvoRixCore(Paths)
            .AddSingleton<IClock>(Clock)
            .AddSingleton<ILicenseMarks, MemoryLicenseMarks>()
            .BuildServiceProvider();
    }

    public AppPaths Paths { get; }

    /// <summary>
    /// Property initializers run before the constructor body, so Clock already exists when the
    /// constructor registers it.
    /// </summary>
    public TestClock Clock { get; } = new();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Начало запуска программы: база, справочники, лицензия.</summary>
    public async Task<CoreHost> StartAsync()
    {
        // The base must exist before seeding, and the license is refreshed last over the seeded
        // base.
        await Get<DatabaseInitializer>().InitializeAsync();
        await Get<DefaultDataSeeder>().SeedAsync();
        await Get<LicenseService>().RefreshAsync();
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        if (Paths.IsServerBase)
        {
            // Pooled connections are cleared first, because PostgreSQL refuses to drop a database
            // that still has open connections.
            NpgsqlConnection.ClearAllPools();
            await using var db = await Get<Microsoft.EntityFrameworkCore.IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
            await db.Database.EnsureDeletedAsync();
        }
        await _services.DisposeAsync();
        // SQLite pools are cleared after the services are disposed, so no pooled connection still
        // holds the base file when the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Paths.DataDir, true);
    }
}
