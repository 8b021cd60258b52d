/*
 * Tests the fiscal register service against the stub register from Shop. It covers finding
 * devices, a register shift with its reports, and reprinting a check that failed while the
 * register was out of reach. It also covers recovering a check whose answer was lost, checking a
 * marking code, and refusing a payment above what the order still owes.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Orders;

namespace VelvoRix.Tests.Money;

public sealed class KktTests
{
    [Fact]
    public async Task Kkt_is_found_and_its_shift_opens_reports_and_closes()
    {
        await using var shop = await Shop.OpenAsync();
        var kkt = shop.Get<KktService>();

        var devices = await kkt.DevicesAsync(shop.Kkm.Url, null, null);
        // The stub offers two devices: the register first and the card terminal second.
        Assert.Equal([false, true], devices.Select(d => d.IsTerminal));

        await kkt.OpenShiftAsync();
        await kkt.XReportAsync();
        await kkt.SettlementAsync();
        // The first 17 characters of the state text give the shift number and say that the shift
        // is open.
        Assert.Equal("Смена № 1 открыта", (await kkt.StateAsync())!.Text[..17]);
        await kkt.CloseShiftAsync();

        Assert.False((await kkt.StateAsync())!.ShiftOpen);
        // Once the shift is closed, an X report is refused.
        await Assert.ThrowsAsync<KktException>(kkt.XReportAsync);
    }

    [Fact]
    public async Task Check_unprinted_while_KkmServer_is_down_is_printed_once_it_is_back()
    {
        await using var shop = await Shop.OpenAsync();
        var kkt = shop.Get<KktService>();
        var url = shop.Kkm.Url;
        // Pointing the register at an address the stub does not serve makes the print fail. The
        // payment itself still goes through and leaves a check in Failed state.
        await kkt.SaveHereAsync("http://localhost:1", null, null, KkmServer.KkmStub.Kkt, null, null);
        var order = await shop.Get<WorkOrderService>().AddWorkAsync(null, shop.ClientId, null, "Развал-схождение", 250000);
        await shop.Get<PaymentService>().AddAsync(order.Id, 250000, await shop.DeskAsync(CashAccountType.Cash), null);
        var unprinted = Assert.Single(await kkt.UnprintedAsync());
        Assert.Equal(FiscalCheckState.Failed, unprinted.State);

        // Back on the stub's own address, printing the same stored check succeeds and gets the
        // stub's first number.
        await kkt.SaveHereAsync(url, null, null, KkmServer.KkmStub.Kkt, null, null);
        var printed = await kkt.PrintAsync(unprinted.Id);

        Assert.Equal((FiscalCheckState.Done, 1), (printed.State, printed.Number));
        Assert.Empty(await kkt.UnprintedAsync());
        Assert.Single(shop.Kkm.Checks);
    }

    [Fact]
    public async Task Check_whose_answer_was_lost_is_asked_about_and_not_printed_twice()
    {
        await using var shop = await Shop.OpenAsync();
        var order = await shop.Get<WorkOrderService>().AddWorkAsync(null, shop.ClientId, null, "Замена антифриза", 70000);
        var payment = await shop.Get<PaymentService>().AddAsync(order.Id, 70000, await shop.DeskAsync(CashAccountType.Cash), null);
        int id;
        await using (var db = shop.Db())
        {
            // Касса пробила, а ответ до программы не дошёл.
            var check = await db.FiscalChecks.SingleAsync(c => c.PaymentId == payment.Id);
            (check.State, check.Number, id) = (FiscalCheckState.Failed, null, check.Id);
            await db.SaveChangesAsync();
        }

        // The stub already holds this check from the payment. A successful print that still leaves
        // one check in the stub shows the number was got without printing again.
        var printed = await shop.Get<KktService>().PrintAsync(id);

        Assert.Equal((FiscalCheckState.Done, 1), (printed.State, printed.Number));
        Assert.Single(shop.Kkm.Checks);
    }

    [Theory]
    [InlineData("0104600439931256215Qbag!", null)]
    [InlineData("4600439931256", "код не распознан как код маркировки")]
    public async Task Marking_code_is_checked_by_the_kkt(string code, string? bad)
    {
        await using var shop = await Shop.OpenAsync();
        Assert.Equal(bad, await shop.Get<KktService>().CheckCodeAsync(code, "Масло моторное 5W-30"));
    }

    [Fact]
    public async Task Payment_with_a_check_above_what_is_left_is_refused()
    {
        await using var shop = await Shop.OpenAsync();
        var order = await shop.Get<WorkOrderService>().AddWorkAsync(null, shop.ClientId, null, "Замена ремня ГРМ", 90000);

        var cash = await shop.DeskAsync(CashAccountType.Cash);

        // With a register set up, the payment itself is refused and no check reaches the stub. The
        // overpayment test in PaymentTests runs without a register and accepts such a payment.
        var ex = await Assert.ThrowsAsync<ServiceException>(() => shop.Get<PaymentService>().AddAsync(order.Id, 100000, cash, null));
        Assert.StartsWith("По наряду осталось оплатить", ex.Message);
        Assert.Empty(shop.Kkm.Checks);
    }
}
