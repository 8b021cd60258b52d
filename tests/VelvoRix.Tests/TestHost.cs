using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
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

    /// <param name="configure">What a test adds or replaces after AddVelvoRixCore (stand-ins' addresses and the like).</param>
    public static async Task<TestHost> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var paths = new AppPaths(Directory.CreateTempSubdirectory("velvorix-test-").FullName);
        paths.EnsureCreated();
        var services = new ServiceCollection().AddLogging().AddVelvoRixCore(paths);
        configure?.Invoke(services);
        var provider = services.BuildServiceProvider();
        await provider.GetRequiredService<DatabaseInitializer>().InitializeAsync();
        await provider.GetRequiredService<DefaultDataSeeder>().SeedAsync();
        await provider.GetRequiredService<LicenseService>().RefreshAsync();
        return new TestHost(paths, provider);
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Paths.DataDir, true); }
        catch (IOException) { }
    }
}
