/*
 * Builds a stock-on-date report from stock movements summed per product up to the end of the
 * chosen day. Rows with any nonzero quantity or cost are kept, then joined with product data, last
 * purchase prices and markup rules, so PriceZone.OnDate can give each product a sale price and
 * Qty.Sum a sale amount. The same rows then feed one of two layouts: per product group or per
 * product, each with a totals row and two notes.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

/// <summary>Отчёты по остаткам. Стоимость — по методу FIFO (фактическим партиям).</summary>
public sealed partial class ReportService
{
    /// <summary>Остатки на конец выбранного дня (ненулевые по количеству или стоимости).</summary>
    public async Task<ReportTable> StockAtDateAsync(DateTime date, bool byGroup)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // End is the next midnight and the filter is strict, so the whole chosen day counts
        // whatever its time part: 05.03 14:30 gives end 06.03 00:00.
        DateTime end = date.Date.AddDays(1);
        var raw = await db.StockMovements.AsNoTracking()
            .Where(m => m.Date < end)
            .GroupBy(m => m.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Quantity = g.Sum(m => m.Quantity),
                Cost = g.Sum(m => m.Cost)
            })
            .ToListAsync();

        // A product whose quantity nets to zero but still carries cost (or the reverse) stays in
        // the report.
        var stock = raw.Where(s => s.Quantity != 0 || s.Cost != 0).ToList();
        Dictionary<int, Product> products = await ProductsAsync(db, stock.Select(s => s.ProductId));
        Dictionary<int, long> lastPrices = await StockLedger.LastPurchasePricesAsync(db, products.Keys, false);
        List<MarkupRule> rules = await db.MarkupRules.AsNoTracking().ToListAsync();

        var rows = stock.Select(s =>
        {
            products.TryGetValue(s.ProductId, out Product? product);
            // The price can be null; then the sale sum below is null too.
            long? price = PriceZone.OnDate(product, lastPrices, rules, date);
            // The sale sum is computed only when a price exists, via Qty.Sum on quantity and
            // price.
            return (product: product!, s.Quantity, s.Cost, price, sum: price is long p ? Qty.Sum(s.Quantity, p) : (long?)null);
        }).ToList();

        string period = $"На конец дня {date:dd.MM.yyyy}";

        if (byGroup)
        {
            var report = new ReportTable("Остатки по группам", period,
                new ReportColumn("Группа товаров"),
                new ReportColumn("Товаров", ReportColumnKind.Number),
                new ReportColumn("Сумма по закупке, ₽", ReportColumnKind.Money),
                new ReportColumn("Сумма по продаже, ₽", ReportColumnKind.Money));
            // Products without a group fall under one shared "Без группы" key; groups are sorted
            // by current-culture order ignoring case.
            foreach (var g in rows.GroupBy(r => NameOr(r.product.ProductGroup?.Name, "Без группы"))
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
                report.Add(g.Key, g.Count(), g.Sum(r => r.Cost), g.Sum(r => r.sum.GetValueOrDefault()));
            // Totals add columns 1 to 3: product count, purchase sum and sale sum.
            report.AddTotals("Итого", report.Sum(1), report.Sum(2), report.Sum(3));
            report.Notes.Add("Сумма по закупке — фактическая стоимость партий, что лежали на складе (FIFO). Товар в резерве под наряды — тоже на складе.");
            report.Notes.Add("Цена продажи — текущая: ручная цена товара или по шкале наценки от последней закупки.");
            return report;
        }
        else
        {
            var report = new ReportTable("Остатки на дату", period,
                new ReportColumn("Артикул"),
                new ReportColumn("Бренд"),
                new ReportColumn("Наименование"),
                new ReportColumn("Группа"),
                new ReportColumn("Количество", ReportColumnKind.Quantity),
                new ReportColumn("Ед."),
                new ReportColumn("Сумма по закупке, ₽", ReportColumnKind.Money),
                new ReportColumn("Цена продажи, ₽", ReportColumnKind.Money),
                new ReportColumn("Сумма по продаже, ₽", ReportColumnKind.Money));
            // Rows are ordered through ByName, keyed by each row's product.
            foreach (var r in ByName(rows, r => r.product))
                report.Add(r.product.Article, r.product.Brand, r.product.Name, r.product.ProductGroup?.Name,
                    r.Quantity, r.product.Unit?.Name, r.Cost, r.price, r.sum);
            // The nine arguments match the nine columns; purchase sum is column 6, and the sale
            // total is summed from the rows, with missing sums as zero.
            report.AddTotals("Итого", null, null, null, null, null, report.Sum(6), null, rows.Sum(r => r.sum.GetValueOrDefault()));
            report.Notes.Add("Сумма по закупке — фактическая стоимость партий, что лежали на складе (FIFO). Товар в резерве под наряды — тоже на складе.");
            report.Notes.Add("Цена продажи — текущая: ручная цена товара или по шкале наценки от последней закупки.");
            return report;
        }
    }
}
