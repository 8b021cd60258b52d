using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;

namespace VelvoRix.Tests;

/// <summary>
/// The program's services on a new SQLite base in a temporary data folder, started as App.OnStartup starts them:
/// AddVelvoRixCore, DatabaseInitializer, DefaultDataSeeder, LicenseService (a new base runs in the program's trial).
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    private TestHost(AppPaths paths, ServiceProvider services)
    {
        Paths = paths;
        Services = services;
    }

    public AppPaths Paths { get; }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public AppDbContext Db() => Get<IDbContextFactory<AppDbContext>>().CreateDbContext();

    /// <summary>Записывает строку в базу напрямую (справочники, которых тест не проверяет); возвращает её Id.</summary>
    public async Task<int> AddAsync<T>(T row) where T : class
    {
        await using var db = Db();
        db.Add(row);
        await db.SaveChangesAsync();
        // The Id is read after SaveChanges, once the database has assigned it. The cast throws for
        // an entity whose key is not an int.
        return (int)db.Entry(row).Property("Id").CurrentValue!;
    }

    /// <param name="configure">What a test adds or replaces after AddVelvoRixCore (stand-ins' addresses and the like).</param>
    public static async Task<TestHost> StartAsync(Action<IServiceCollection>? configure = null)
    {
        // Each host gets its own temp folder, so tests never share a base.
        var paths = new AppPaths(Directory.CreateTempSubdirectory("velvorix-test-").FullName);
        paths.EnsureCreated();
        var services = new ServiceCollection().AddLogging().AddVelvoRixCore(paths);
        // This runs after AddVelvoRixCore so that later registrations replace the program's own.
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        // The schema must exist before seeding, and the license check needs the seeded base.
        await provider.GetRequiredService<DatabaseInitializer>().InitializeAsync();
        await provider.GetRequiredService<DefaultDataSeeder>().SeedAsync();
        await provider.GetRequiredService<LicenseService>().RefreshAsync();
        return new TestHost(paths, provider);
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // Pooled SQLite connections keep the base file open, and the folder could not be deleted
        // without clearing them.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Paths.DataDir, true); }
        catch (IOException) { }
    }
}
