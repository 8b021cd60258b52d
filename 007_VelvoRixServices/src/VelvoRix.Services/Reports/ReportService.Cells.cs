using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

/// <summary>Неликвид и мелкие помощники ячеек, которыми пользуются отчёты.</summary>
public sealed partial class ReportService
{
    /// <summary>Товар на складе, который не продавался по нарядам <paramref name="days"/> дней и больше.</summary>
    public async Task<ReportTable> DeadStockAsync(int days)
    {
        // Zero or a negative count would list every product with stock, so the count must be at
        // least 1.
        if (days < 1)
            throw new ServiceException("Укажите число дней без продаж — от 1.");

        var today = Today;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only batches with stock left count, so a product with no remaining batch never shows up,
        // however long it went unsold.
        var batches = await db.Batches.AsNoTracking().Where(b => b.QuantityLeft > 0)
            .Select(b => new { b.ProductId, b.Date, b.QuantityLeft, b.PurchasePrice }).ToListAsync();
        var products = await ProductsAsync(db, batches.Select(b => b.ProductId));
        var ids = products.Keys.ToList();
        // A sale is a work-order movement with a negative quantity. Positive work-order movements
        // are left out, so they never move the last-sale date.
        var lastSales = await db.StockMovements.AsNoTracking()
            .Where(m => m.DocumentType == StockDocumentType.WorkOrder && m.Quantity < 0 && ids.Contains(m.ProductId))
            .GroupBy(m => m.ProductId)
            .Select(g => new { g.Key, Last = g.Max(m => m.Date) })
            .ToDictionaryAsync(x => x.Key, x => x.Last);
        var reserved = await db.PartReservations.AsNoTracking()
            .Where(r => ids.Contains(r.Batch.ProductId))
            .GroupBy(r => r.Batch.ProductId)
            .Select(g => new { g.Key, Quantity = g.Sum(r => r.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity);

        var rows = batches.GroupBy(b => b.ProductId).Select(g =>
            {
                DateTime? last = lastSales.TryGetValue(g.Key, out var sale) ? sale : null;
                var since = g.Min(b => b.Date);
                // The count starts from the later of the last sale and the oldest remaining batch.
                // Example: last sale 1 March, oldest batch in on 10 March, today 30 March gives 20
                // days.
                var start = last is { } l && l > since ? l : since;
                return (Product: products[g.Key], Left: g.Sum(b => b.QuantityLeft),
                    Bought: g.Sum(b => StockLedger.CostOf(b.QuantityLeft, b.PurchasePrice)), Since: since, Last: last,
                    NoSales: (today - start.Date).Days);
            })
            .Where(r => r.NoSales >= days)
            .OrderByDescending(r => r.Bought).ToList();

        var table = new ReportTable("Неликвид", $"Не продавалось {days} дн. и больше — на {today:dd.MM.yyyy}",
            new ReportColumn("Артикул"), new ReportColumn("Бренд"), new ReportColumn("Наименование"), new ReportColumn("Группа"),
            new ReportColumn("Остаток", ReportColumnKind.Quantity), new ReportColumn("Ед."),
            new ReportColumn("В резерве", ReportColumnKind.Quantity), new ReportColumn("Сумма по закупке, ₽", ReportColumnKind.Money),
            new ReportColumn("На складе с", ReportColumnKind.Date), new ReportColumn("Последняя продажа", ReportColumnKind.Date),
            new ReportColumn("Дней без продаж", ReportColumnKind.Number));
        foreach (var r in rows)
            table.Add(r.Product.Article, r.Product.Brand, r.Product.Name, r.Product.ProductGroup?.Name, r.Left, r.Product.Unit?.Name,
                reserved.TryGetValue(r.Product.Id, out var held) ? held : null, r.Bought, r.Since, r.Last, r.NoSales);
        // Index 7 is the purchase-cost column, counted from zero. Only that column gets a total.
        table.AddTotals("Итого", null, null, null, null, null, null, table.Sum(7), null, null, null);
        table.Notes.Add("Дней без продаж — с последней продажи по наряду, а если самая старая партия на складе пришла позже — с её прихода. «Последняя продажа» пустая — товар ни разу не продавался.");
        return table;
    }

    /// <summary>Нормо-часы из тысячных долей часа — в часы.</summary>
    static decimal HoursOf(long thousandths) => thousandths / 1000m;

    /// <summary>Часы из минут, с десятыми.</summary>
    static decimal Hours(double minutes) => Math.Round((decimal)minutes / 60, 1, MidpointRounding.AwayFromZero);

    /// <summary>Доля в процентах; при нулевом целом — пусто.</summary>
    static decimal? Percent(double part, double whole) =>
        whole <= 0 ? null : Math.Round((decimal)(part * 100 / whole), 1, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns null for zero so the cell shows empty.
    /// </summary>
    static long? NullIfZero(long value) => value == 0 ? null : value;

    /// <summary>Название группы строк отчёта; пустое — «Не указан».</summary>
    static string GroupOf(string? name) => NameOr(name, "Не указан");

    /// <summary>Сумма прихода по накладной.</summary>
    static long ReceiptTotal(Receipt receipt) => receipt.Lines.Sum(l => Qty.Sum(l.Quantity, l.Price));
}
