/*
 * Records for supplier search results and checkout choices: a part with its offers, each offer
 * with price, stock, timing and place, plus id/name lists for delivery, address, payment and
 * requisites.
 */
namespace VelvoRix.Services.Suppliers;

/// <summary>Предложение одного поставщика на деталь.</summary>
public sealed record SupplierOffer(
    string StockId,
    long Price,
    long? Available,
    int? Days,
    DateTime? Date,
    long Multiplicity,
    string Place,
    bool Substandard = false)
{
    public DateTime? Arrives(DateTime today)
    {
        // An explicit Date wins and loses its time of day; otherwise today plus Days, e.g. the
        // 10th with Days 3 gives the 13th; with neither, null.
        if (Date is { } date) return date.Date;
        return Days is { } d ? today.Date.AddDays(d) : null;
    }
}

public sealed record SupplierPart(
    string Article,
    string Brand,
    string Name,
    IReadOnlyList<SupplierOffer> Offers);

public sealed record SupplierChoice(string Id, string Name);

public sealed record SupplierCheckoutLists(
    IReadOnlyList<SupplierChoice> Deliveries,
    IReadOnlyList<SupplierChoice> Addresses,
    IReadOnlyList<SupplierChoice> Payments,
    IReadOnlyList<SupplierChoice> Requisites);
