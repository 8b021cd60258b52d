/*
 * Checks the rules behind ordering and reordering on hand-built values: which offer Fastest picks
 * and what SupplierOrderOptions.Missing reports. One more test opens its own stand and overwrites
 * a stored secret with a value the AES protector cannot read.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;

namespace VelvoRix.Tests.Suppliers;

/// <summary>Правила, на которых стоят заказ у поставщика и перезаказ.</summary>
public sealed class SupplierRuleTests
{
    private static readonly DateTime Today = new(2026, 12, 1);

    /// <summary>
    /// Every offer is for 1000, and stock defaults to null, which counts as covering.
    /// </summary>
    private static OfferChoice Offer(long price, int days, long? available = null, bool substandard = false)
        => new("OC 90", "KNECHT", new SupplierOffer("id", price, available, days, null, 1000, "склад", substandard));

    [Fact]
    public void Fastest_offer_skips_substandard_and_short_stock_unless_nothing_else_covers()
    {
        // The substandard 50000 is skipped, and 60000 has only 1000 for a need of 2000, so 90000
        // wins despite taking 3 days.
        Assert.Equal(90000, SupplierOrderingService.Fastest([Offer(50000, 1, substandard: true), Offer(90000, 3), Offer(60000, 2, 1000)], 2000, Today)!.Offer.Price);
        // Neither offer covers 2000, so the fallback picks the faster one, 60000 at 2 days.
        Assert.Equal(60000, SupplierOrderingService.Fastest([Offer(70000, 5, 1000), Offer(60000, 2, 1000)], 2000, Today)!.Offer.Price);
    }

    [Theory]
    [InlineData(null, null, null, "способ доставки, плательщик")]
    [InlineData("1", "Доставка", null, "адрес доставки, плательщик")]
    [InlineData("2", "Самовывоз со склада", "A1", null)]
    public void Order_options_name_what_the_supplier_needs(string? delivery, string? deliveryName, string? requisite, string? missing)
    {
        var needs = new SupplierOrderingNeeds(Address: true, Payment: false, Requisite: true, Contact: false);
        // Address and requisite are required. Pickup needs no address, so the third case reports
        // nothing.
        Assert.Equal(missing, new SupplierOrderOptions(DeliveryId: delivery, DeliveryName: deliveryName, RequisiteId: requisite)
            .Missing(SupplierPaymentMethod.Cashless, needs));
    }

    [Fact]
    public async Task Keys_saved_on_another_computer_are_not_read_and_the_user_is_told_to_enter_them_again()
    {
        await using var stand = await SupplierStand.StartAsync();
        var supplier = await stand.SupplierAsync("Шате-М", SupplierApiKind.ShateM);
        // The secret is written straight into the base, bypassing SupplierApiService.
        await using (var db = await stand.OpenAsync())
            await db.Suppliers.Where(s => s.Id == supplier).ExecuteUpdateAsync(s => s.SetProperty(x => x.ApiSecret1, "dpapi1:AAAA"));

        var e = await Assert.ThrowsAsync<ServiceException>(() => stand.Get<SupplierApiService>().TestAsync(supplier, "Шате-М", stand.Form(SupplierApiKind.ShateM, null, null)));
        Assert.StartsWith("Сохранённые ключи API не читаются", e.Message);
    }
}
