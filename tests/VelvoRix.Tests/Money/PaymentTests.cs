/*
 * Tests payments on work orders and their checks. It covers a cash payment printed in full, an
 * overpayment refused at closing, and a card refund through the terminal with a return check. It
 * also covers the order in which a payment and its refund may be canceled, and an advance taken
 * and offset against an order.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;

namespace VelvoRix.Tests.Money;

public sealed class PaymentTests
{
    /// <summary>
    /// Creates a one-line work order for the shared client at the given price, in hundredths.
    /// </summary>
    private static async Task<WorkOrder> OrderAsync(Shop shop, long price) =>
        await shop.Get<WorkOrderService>().AddWorkAsync(null, shop.ClientId, null, "Замена масла в двигателе", price);

    [Fact]
    public async Task Cash_payment_prints_its_check_and_closes_the_debt()
    {
        await using var shop = await Shop.OpenAsync();
        var order = await OrderAsync(shop, 150000);

        var payment = await shop.Get<PaymentService>().AddAsync(order.Id, 150000, await shop.DeskAsync(CashAccountType.Cash), null);

        await using var db = shop.Db();
        var check = await db.FiscalChecks.SingleAsync(c => c.PaymentId == payment.Id);
        Assert.Equal((FiscalCheckState.Done, FiscalCheckKind.Full, 1, 150000L), (check.State, check.Kind, check.Number, check.Cash));
        // This test opens no shift, so the open shift on the stub comes from printing the
        // payment's check.
        Assert.True(shop.Kkm.ShiftOpen);
        var paidOrder = await shop.Get<WorkOrderService>().GetAsync(order.Id);
        Assert.Equal(paidOrder.Total, paidOrder.PaidTotal);
    }

    [Fact]
    public async Task Overpayment_is_refused_when_the_order_is_posted_unless_allowed()
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        var order = await OrderAsync(shop, 100000);
        // Without a register this payment of 130000 on a 100000 order is accepted. The refusal
        // only comes at closing.
        await shop.Get<PaymentService>().AddAsync(order.Id, 130000, await shop.DeskAsync(CashAccountType.Cash), null);

        var ex = await Assert.ThrowsAsync<OverpaidException>(() => shop.Get<WorkOrderService>().CloseAsync(order.Id));
        // Extra is the overpaid part: 130000 − 100000 = 30000.
        Assert.Equal(30000, ex.Extra);

        await shop.Get<WorkOrderService>().CloseAsync(order.Id, overpaid: true);
        Assert.Equal(WorkOrderStatus.Closed, (await shop.Get<WorkOrderService>().GetAsync(order.Id)).Status);
    }

    [Fact]
    public async Task Card_refund_goes_back_through_the_terminal_with_a_return_check()
    {
        await using var shop = await Shop.OpenAsync();
        var order = await OrderAsync(shop, 200000);
        var payments = shop.Get<PaymentService>();
        var paid = await payments.AddAsync(order.Id, 200000, await shop.DeskAsync(CashAccountType.Card), null);

        var refund = await payments.RefundAsync(paid.Id, "клиент отказался от работ");

        // The terminal gets the 200000 payment as 2000 and the refund as −2000, a hundredth of the
        // stored amounts.
        Assert.Equal([2000m, -2000m], shop.Kkm.CardOperations);
        Assert.Equal(-200000, refund.Amount);
        await using var db = shop.Db();
        var checks = await db.FiscalChecks.OrderBy(c => c.Id).ToListAsync();
        Assert.Equal([FiscalCheckKind.Full, FiscalCheckKind.Return], checks.Select(c => c.Kind));
        Assert.All(checks, c => Assert.Equal(FiscalCheckState.Done, c.State));
        // The return check points at the full check it reverses.
        Assert.Equal(checks[0].Id, checks[1].ReturnOfId);
        Assert.Equal(0, (await db.WorkOrders.SingleAsync()).PaidTotal);
    }

    [Fact]
    public async Task Refunded_payment_is_deleted_only_after_its_refund()
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        var order = await OrderAsync(shop, 100000);
        var payments = shop.Get<PaymentService>();
        var paid = await payments.AddAsync(order.Id, 100000, await shop.DeskAsync(CashAccountType.Cash), null);
        var refund = await payments.RefundAsync(paid.Id, "клиент отказался от работ");

        // A payment cannot be canceled while its refund stands, and a failed cancel leaves the
        // order's paid total as it was.
        await Assert.ThrowsAsync<ServiceException>(() => payments.CancelAsync(paid.Id, "ошиблись при вводе"));
        Assert.Equal(0, (await shop.Get<WorkOrderService>().GetAsync(order.Id)).PaidTotal);

        // Canceling the refund first lets the payment be canceled, and the paid total ends at zero
        // after both.
        await payments.CancelAsync(refund.Id, "возврат по ошибке");
        await payments.CancelAsync(paid.Id, "ошиблись при вводе");
        Assert.Equal(0, (await shop.Get<WorkOrderService>().GetAsync(order.Id)).PaidTotal);
    }

    [Fact]
    public async Task Advance_is_taken_with_its_check_and_offset_against_an_order()
    {
        await using var shop = await Shop.OpenAsync();
        var payments = shop.Get<PaymentService>();
        await payments.AddAdvanceAsync(shop.ClientId, 50000, await shop.DeskAsync(CashAccountType.Cash), null);
        var order = await OrderAsync(shop, 80000);

        // Offsetting moves all 50000 of the client's advance onto the 80000 order. That leaves
        // 50000 paid and a zero balance.
        await payments.OffsetAdvanceAsync(order.Id, 50000);

        Assert.Equal(0, await payments.ClientBalanceAsync(shop.ClientId));
        Assert.Equal(50000, (await shop.Get<WorkOrderService>().GetAsync(order.Id)).PaidTotal);
        await using var db = shop.Db();
        // Only the advance check exists, so the offset prints no check of its own.
        Assert.Equal((FiscalCheckKind.Advance, FiscalCheckState.Done), await db.FiscalChecks.Select(c => ValueTuple.Create(c.Kind, c.State)).SingleAsync());
        // Nothing is left to offset, so even 1 more is refused.
        await Assert.ThrowsAsync<ServiceException>(() => payments.OffsetAdvanceAsync(order.Id, 1));
    }
}
