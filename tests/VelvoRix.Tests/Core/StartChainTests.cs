/*
 * Follows the program's start chain through CoreHost. It covers first-run setup of an organization
 * and a master with a PIN, then PIN sign-in. It also covers a PostgreSQL base created through
 * migrations and the move of this PC's base to a server. Finally it checks the refusal when a
 * newer program has touched the base. The PgFact tests run only when VELVORIX_TEST_PG is set.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Tests.Data;
using VelvoRix.Tests.Money;

namespace VelvoRix.Tests.Core;

public sealed class StartChainTests
{
    [Fact]
    public async Task New_base_is_set_up_and_the_first_master_signs_in_with_his_pin()
    {
        await using var host = await new CoreHost().StartAsync();
        var organizations = host.Get<OrganizationService>();
        var employees = host.Get<EmployeeService>();
        // A fresh base has no organization and no master, which is the first-run state.
        Assert.Null(await organizations.GetAsync());
        Assert.False(await employees.AnyMasterAsync());

        // Как мастер первого запуска: реквизиты, затем мастер с PIN.
        await organizations.SaveAsync(new Organization { IsPrivate = true, Name = "Гараж", OwnerName = "Иванов Иван", Phone = "+79000000000" });
        var master = await employees.AddMasterAsync("Иванов Иван Иванович", "+79000000000", "4321");
        Assert.True(await employees.AnyMasterAsync());

        var auth = host.Get<AuthService>();
        // A wrong PIN returns false and leaves the session signed out.
        Assert.False(await auth.SignInAsync(master.Id, "1111"));
        Assert.False(host.Get<UserSession>().IsSignedIn);
        Assert.True(await auth.SignInAsync(master.Id, "4321"));
        Assert.Equal(master.Id, host.Get<UserSession>().EmployeeId);
    }

    [PgFact]
    public async Task Server_base_comes_up_through_migrations()
    {
        // A unique database name per run, and a host that is not started, so the base is still
        // missing and needs an update.
        await using var host = new CoreHost($"{TestBase.PgServer};Database=velvorix_test_{Guid.NewGuid():N}");
        var initializer = host.Get<DatabaseInitializer>();
        Assert.True(await initializer.NeedsUpdateAsync());

        await initializer.InitializeAsync();

        // After initialization no migration is pending, and the base state does not report the
        // program as outdated.
        Assert.False(await initializer.NeedsUpdateAsync());
        Assert.False((await host.Get<BaseStateService>().CheckAsync()).ProgramOutdated);
    }

    [PgFact]
    public async Task Base_of_this_pc_moves_to_the_server_and_opens_there()
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        // A work order with one job priced 150000 is added for the shop's client on this PC's
        // base.
        var order = await shop.Get<WorkOrderService>().AddWorkAsync(null, shop.ClientId, null, "Замена масла", 150000);
        // The target database takes the server settings from PgServer with a fresh name; a missing
        // password is passed as an empty string.
        var pg = new NpgsqlConnectionStringBuilder(TestBase.PgServer) { Database = $"velvorix_test_{Guid.NewGuid():N}" };
        var server = new ServerConnection(pg.Host!, pg.Port, pg.Database, pg.Username!, pg.Password ?? "");
        await using var there = new CoreHost(server.ConnectionString);

        // Файл подключения шифрует DPAPI — его пишут только на Windows, уже после переноса.
        var error = await Record.ExceptionAsync(() => shop.Get<ServerTransferService>().MoveAsync(server));
        // The move counts as done whether it returns or throws PlatformNotSupportedException; any
        // other error fails the test with its text.
        Assert.True(error is null or PlatformNotSupportedException, error?.ToString());

        // The server host starts only after the move, so it opens the moved data.
        await there.StartAsync();
        var moved = await there.Get<WorkOrderService>().GetAsync(order.Id);
        Assert.Equal(("Иванов Иван", "Замена масла", 150000L), (moved.Client.Name, moved.Works.Single().Name, moved.Works.Single().Price));
    }

    [Fact]
    public async Task Base_changed_by_a_newer_program_is_refused()
    {
        await using var host = await new CoreHost().StartAsync();
        // Adds a migration id dated far in the future to EF Core's history table, which is a
        // migration this program does not know.
        await using (var db = await host.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
            await db.Database.ExecuteSqlRawAsync(
                "INSERT INTO \"__EFMigrationsHistory\" (\"MigrationId\", \"ProductVersion\") VALUES ('29991231000000_Future', '10.0.0')");

        // The initializer must refuse the base instead of trying to migrate it.
        await Assert.ThrowsAsync<BaseNewerThanProgramException>(host.Get<DatabaseInitializer>().InitializeAsync);
    }

    [Fact]
    public async Task Base_stamped_by_a_newer_program_asks_to_update_the_program()
    {
        await using var host = await new CoreHost().StartAsync();
        // The program version stamped into the base's settings is set higher than this program's
        // version.
        await host.Get<SettingsService>().SetAsync("Base.ProgramVersion", "999.0.0");

        var outdated = await Assert.ThrowsAsync<ProgramOutdatedException>(host.Get<DatabaseInitializer>().InitializeAsync);
        // The exception carries the version read from the base.
        Assert.Equal("999.0.0", outdated.BaseVersion);
    }
}
