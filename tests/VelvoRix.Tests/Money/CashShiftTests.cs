/*
 * Tests a cash shift that opens with nothing in the desk and takes one cash payment. It then hands
 * over with less counted than expected and records the shortfall as an open cash difference.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;

namespace VelvoRix.Tests.Money;

public sealed class CashShiftTests
{
    [Fact]
    public async Task Shift_opens_takes_payments_and_hands_over_with_its_difference()
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        var shifts = shop.Get<CashShiftService>();
        await shifts.OpenAsync(0, null);
        var order = await shop.Get<WorkOrderService>().AddWorkAsync(null, shop.ClientId, null, "Шиномонтаж", 120000);
        await shop.Get<PaymentService>().AddAsync(order.Id, 120000, await shop.DeskAsync(CashAccountType.Cash), null);

        // 110000 is counted against the 120000 expected from the single cash payment, so the
        // difference is 110000 − 120000 = −10000.
        var closed = await shifts.CloseAsync(110000, "не хватает");

        Assert.Equal((120000L, -10000L), (closed.ClosingExpected!.Value, closed.ClosingDifference!.Value));
        var open = Assert.Single(await shop.Get<CashDifferenceService>().OpenAsync());
        Assert.Equal((-10000L, true, shop.MasterId), (open.Operation.Amount, open.AtHandover, open.HandedOverBy!.Id));
        // After the handover the expected amount is the counted 110000. A shift that is already
        // closed cannot be closed again.
        Assert.Equal(110000, (await shifts.StateAsync()).Expected);
        await Assert.ThrowsAsync<ServiceException>(() => shifts.CloseAsync(110000, null));
    }
}
