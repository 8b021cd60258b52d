using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Services;

namespace VelvoRix.Tests.Stock;

/// <summary>Службы, собранные как в программе (AddVelvoRixCore), над новой базой SQLite во временной папке.</summary>
public sealed class Shop : IAsyncDisposable
{
    private readonly ServiceProvider _services;

    private Shop()
    {
        Directory.CreateDirectory(Dir);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddVelvoRixCore(new AppPaths(Dir));
        _services = services.BuildServiceProvider();
    }

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), $"velvorix-stock-{Guid.NewGuid():N}");

    public static async Task<Shop> OpenAsync()
    {
        var shop = new Shop();
        await shop.Get<DatabaseInitializer>().InitializeAsync();
        await shop.Get<DefaultDataSeeder>().SeedAsync();
        return shop;
    }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Записывает строку в базу напрямую (справочники, которых тест не проверяет); возвращает её Id.</summary>
    public async Task<int> AddAsync<T>(T row) where T : class
    {
        await using var db = await Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        db.Add(row);
        await db.SaveChangesAsync();
        return (int)db.Entry(row).Property("Id").CurrentValue!;
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
