/*
 * Starts the program's services on a fresh base through TestHost, with AesSecretProtector
 * registered as ISecretProtector. It also runs a loopback supplier server whose shops play the
 * suppliers' sites. SupplierAsync sets suppliers up through the program's own services,
 * ProductAsync adds products, and OpenAsync reads results back. Disposal stops the server before
 * the host.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SecretProtector;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Stock;
using VelvoRix.Services.Suppliers;

namespace VelvoRix.Tests.Suppliers;

/// <summary>Службы программы, как их собирает AddVelvoRixCore, на новой базе в temp и со стендом поставщиков на loopback.</summary>
public sealed class SupplierStand : IAsyncDisposable
{
    private readonly TestHost _host;

    private SupplierStand(TestHost host) => _host = host;

    /// <summary>
    /// The shops are shared by all suppliers of one kind within a stand.
    /// </summary>
    public SupplierServer.Server Server { get; } = new();
    public T Get<T>() where T : notnull => _host.Get<T>();

    public static async Task<SupplierStand> StartAsync()
    {
        // The AES protector replaces the core registration for secrets.
        return new SupplierStand(await TestHost.StartAsync(s => s.AddSingleton<ISecretProtector, AesSecretProtector>()));
    }

    public async Task<AppDbContext> OpenAsync() => await Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();

    /// <summary>Поставщик, подключённый к стенду через карточку: ключи сохраняет SupplierApiService.</summary>
    public async Task<int> SupplierAsync(string name, SupplierApiKind kind, string? login = "client", string secret = "secret")
    {
        await using var db = await OpenAsync();
        // Saved first so that the supplier has an Id for the key and option calls.
        var supplier = db.Suppliers.Add(new Supplier { Name = name }).Entity;
        await db.SaveChangesAsync();
        // Autotrade is given the stand shop's password instead of the secret argument.
        await Get<SupplierApiService>().SaveAsync(supplier.Id, Form(kind, login, kind == SupplierApiKind.Autotrade ? Server.Autotrade.Password : secret));
        // Autotrade gets delivery "2:1" and every other kind gets "1". The address, requisite and
        // contact are filled in so that ordering does not stop on missing options.
        await Get<SupplierOrderingService>().SaveOptionsAsync(supplier.Id,
            new SupplierOrderOptions(DeliveryId: kind == SupplierApiKind.Autotrade ? "2:1" : "1", AddressId: "7", CashPaymentId: "-", CashlessPaymentId: "-",
                RequisiteId: "A1", ContactName: "Иван", ContactPhone: "+79990000000"));
        return supplier.Id;
    }

    /// <summary>Склад стенда, который отвечает клиенту этого вида.</summary>
    public SupplierServer.Shop Shop(SupplierApiKind kind) => kind switch
    {
        SupplierApiKind.Armtek => Server.Armtek,
        SupplierApiKind.Autotrade => Server.Autotrade,
        SupplierApiKind.ShateM => Server.ShateM,
        SupplierApiKind.Rossko => Server.Rossko,
        SupplierApiKind.Autopiter => Server.Autopiter,
        SupplierApiKind.FourTochki => Server.FourTochki,
        SupplierApiKind.ForumAuto => Server.ForumAuto,
        _ => Server.Abcp,
    };

    /// <summary>У Росско оба ключа, KEY1 и KEY2, — один и тот же пароль склада стенда.</summary>
    public SupplierApiForm Form(SupplierApiKind kind, string? login, string? secret)
        => new(kind, Server.Address, login!, secret!, kind == SupplierApiKind.Rossko ? secret! : null!);

    public async Task<Product> ProductAsync(string article, string brand, string name)
    {
        await using var db = await OpenAsync();
        // Products use the "шт" unit, so it must exist in the base before a product is saved.
        var unit = await db.Units.FirstAsync(u => u.Name == "шт");
        return await Get<ProductService>().SaveAsync(new ProductData(0, article, brand, name, unit.Id, null, null, null));
    }

    public async ValueTask DisposeAsync()
    {
        // The server is stopped before the host and its data folder are released.
        Server.Dispose();
        await _host.DisposeAsync();
    }
}
