/*
 * Tests how a fleet contract limits and pays for the orders of a company client. A contract limit
 * either forbids or only warns when an order goes past it, and money paid onto a contract pays an
 * order when that order is closed. Each test adds the company straight through the database
 * context before it uses the fleet services.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;
using VelvoRix.Services.Orders;

namespace VelvoRix.Tests.Money;

public sealed class FleetTests
{
    [Theory]
    [InlineData(FleetLimitMode.Forbid, false)]
    [InlineData(FleetLimitMode.Warn, true)]
    public async Task Contract_limit_stops_an_order_past_it(FleetLimitMode mode, bool canOverride)
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        int companyId;
        await using (var db = shop.Db())
        {
            var company = db.Clients.Add(new Client { Name = "ООО «Грузовичок»", Type = ClientType.Company, Inn = "7707083893" }).Entity;
            await db.SaveChangesAsync();
            companyId = company.Id;
        }

        var fleet = shop.Get<FleetService>();
        await fleet.SaveSettingsAsync(FleetSettings.Default with { Limit = mode });
        var contract = await fleet.SaveAsync(new ContractData(0, companyId, "17/2026", DateTime.Today, 30, 100000, true, ""));
        var car = await fleet.AddCarAsync(contract.Id, new CarData(0, "ГАЗ", "Газель Next", 2021, "А123ВС777", "", "", "", ""));
        var orders = shop.Get<WorkOrderService>();
        // An order of 150000 against a contract limit of 100000 is past it, so closing it must
        // throw in both modes.
        var order = await orders.AddWorkAsync(null, companyId, car.Id, "Замена сцепления", 150000);

        var ex = await Assert.ThrowsAsync<FleetLimitException>(() => orders.CloseAsync(order.Id));

        Assert.Equal(canOverride, ex.CanOverride);
        if (canOverride)
        {
            // In Warn mode the close goes through once overLimit is passed.
            await orders.CloseAsync(order.Id, overLimit: true);
            Assert.Equal(WorkOrderStatus.Closed, (await orders.GetAsync(order.Id)).Status);
        }
    }

    [Fact]
    public async Task Prepayment_pays_a_contract_order_when_it_is_posted()
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        int companyId;
        await using (var db = shop.Db())
        {
            var company = db.Clients.Add(new Client { Name = "ООО «Вектор»", Type = ClientType.Company, Inn = "7707083893" }).Entity;
            await db.SaveChangesAsync();
            companyId = company.Id;
        }

        var fleet = shop.Get<FleetService>();
        var contract = await fleet.SaveAsync(new ContractData(0, companyId, "5", DateTime.Today, 10, null, true, ""));
        // The money goes onto the contract before any order exists, and no payment is ever added
        // to the order itself.
        await fleet.PayAsync(contract.Id, 100000, await shop.DeskAsync(CashAccountType.Bank), DateTime.Today, "41");
        var car = await fleet.AddCarAsync(contract.Id, new CarData(0, "Lada", "Largus", 2020, "В456ОР750", "", "", "", ""));
        var orders = shop.Get<WorkOrderService>();
        var order = await orders.AddWorkAsync(null, companyId, car.Id, "ТО-2", 60000);

        await orders.CloseAsync(order.Id);

        // Closing takes 60000 of the 100000 paid onto the contract. That leaves 100000 − 60000 =
        // 40000 as the company's balance.
        Assert.Equal(60000, (await orders.GetAsync(order.Id)).PaidTotal);
        Assert.Equal(40000, await shop.Get<PaymentService>().ClientBalanceAsync(companyId));
    }
}
