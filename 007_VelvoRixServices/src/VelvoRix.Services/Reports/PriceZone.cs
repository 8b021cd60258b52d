using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Reports;

/// <summary>Цена продажи товара для отчётов по складу.</summary>
public static class PriceZone
{
    /// <summary>Цена продажи на дату отчёта — текущая: ручная цена товара или по шкале наценки
    /// от последней закупки; пусто, если нет ни той, ни другой.</summary>
    public static long? OnDate(Product? product, IReadOnlyDictionary<int, long> lastPrices,
        IReadOnlyCollection<MarkupRule> rules, DateTime date)
    {
        if (product is null) return null;
        // A manual price wins even when a purchase price exists; with neither the result is null.
        return product.ManualPrice
               ?? (lastPrices.TryGetValue(product.Id, out var purchase) ? MarkupService.SalePrice(purchase, rules) : null);
    }
}
