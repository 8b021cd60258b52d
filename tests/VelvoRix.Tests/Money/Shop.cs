/*
 * Gives each money test its own running program with seeded data and a signed-in master, and owns
 * the stub register those tests assert against. Instances must come from OpenAsync, since the host
 * is set only there. Disposing stops the host first and then the stub.
 */
using KkmServer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Licensing;

namespace VelvoRix.Tests.Money;

/// <summary>Программа на новой базе в своём каталоге, как её поднимает App: база, начальные данные, лицензия (проба),
/// реквизиты, клиент, вошедший мастер; касса этого компьютера — замена KkmServer.</summary>
public sealed class Shop : IAsyncDisposable
{
    /// <summary>
    /// Set only in OpenAsync, so Get and Db would throw on an instance made any other way.
    /// </summary>
    private TestHost _host = null!;

    public KkmStub Kkm { get; } = new();
    public int MasterId { get; private set; }
    public int ClientId { get; private set; }

    public T Get<T>() where T : notnull => _host.Get<T>();

    public static async Task<Shop> OpenAsync(bool kkt = true)
    {
        var shop = new Shop();
        shop._host = await TestHost.StartAsync();

        await using (var db = shop.Db())
        {
            db.Organizations.Add(new Organization { Name = "ИП Петров", Inn = "500100732259", VatMode = VatMode.None });
            // The PIN is stored as a hash, and the sign-in below passes the same PIN in plain
            // form.
            var master = db.Employees.Add(new Employee { FullName = "Петров Пётр", CanLogin = true, PinHash = PinHasher.Hash("2580") }).Entity;
            var client = db.Clients.Add(new Client { Name = "Иванов Иван", Type = ClientType.Person, Phone = "+79161234567" }).Entity;
            await db.SaveChangesAsync();
            (shop.MasterId, shop.ClientId) = (master.Id, client.Id);
        }

        // The signed-in master is the one the cash shift test expects as handing over.
        await shop.Get<AuthService>().SignInAsync(shop.MasterId, "2580");
        // With kkt set, the stub is registered as this computer's register and card terminal.
        if (kkt)
            await shop.Get<KktService>().SaveHereAsync(shop.Kkm.Url, null, null, KkmStub.Kkt, KkmStub.Terminal, "Касса");
        return shop;
    }

    public AppDbContext Db() => _host.Db();

    /// <summary>Касса из начальных данных по её виду.</summary>
    public async Task<int> DeskAsync(CashAccountType type)
    {
        await using var db = Db();
        return await db.CashAccounts.Where(c => c.Type == type).Select(c => c.Id).FirstAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _host.DisposeAsync();
        Kkm.Dispose();
    }
}
