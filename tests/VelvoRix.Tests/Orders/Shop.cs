using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Services;

namespace VelvoRix.Tests.Orders;

/// <summary>Службы, собранные как в программе (AddVelvoRixCore), над новой базой SQLite во временной папке.</summary>
public sealed class Shop : IAsyncDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"velvorix-shop-{Guid.NewGuid():N}");
    private readonly ServiceProvider _services;

    private Shop()
    {
        Directory.CreateDirectory(_dir);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddVelvoRixCore(new AppPaths(_dir));
        _services = services.BuildServiceProvider();
    }

    public static async Task<Shop> OpenAsync()
    {
        var shop = new Shop();
        await shop.Get<DatabaseInitializer>().InitializeAsync();
        await shop.Get<DefaultDataSeeder>().SeedAsync();
        return shop;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
