/*
 * Builds three stock and cash reports as ReportTable objects: slow-moving stock, goods sold
 * through sales orders, and a cash ledger with a running balance. Each method checks its
 * arguments, opens its own short-lived no-tracking context from _dbFactory and loads the rows it
 * needs. It then aggregates in memory and fills a table with fixed columns, a totals row and
 * sometimes notes. Slow and Sold look up product details through the shared ProductsAsync helper,
 * keyed by product id. No state is shared between calls beyond the injected factory and settings.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>
    /// Lists products that have stock left and have not sold for at least the given number of days,
    /// with the most purchase value first.
    /// </summary>
    public async Task<ReportTable> Slow(int days)
    {
        if (days < 1)
            throw new ServiceException("Укажите число дней без продаж — от 1.");

        var today = Today;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Only batches that still hold stock take part, so products with nothing left never appear
        // in the report.
        var parts = await db.Batches.AsNoTracking().Where(b => b.QuantityLeft > 0)
            .Select(b => new { b.ProductId, b.Date, b.QuantityLeft, b.PurchasePrice }).ToListAsync();
        var products = await ProductsAsync(db, parts.Select(b => b.ProductId));
        // Later queries are limited to the ids that ProductsAsync returned.
        var ids = products.Keys.ToList();
        // Takes the latest date of a sales-order movement with negative quantity for each product;
        // a product with no such movement has no entry.
        var lastSales = await db.StockMovements.AsNoTracking()
            .Where(m => m.DocumentType == DocumentType.SalesOrder && m.Quantity < 0 && ids.Contains(m.ProductId))
            .GroupBy(m => m.ProductId)
            .Select(g => new { g.Key, Last = g.Max(m => m.Date) })
            .ToDictionaryAsync(x => x.Key, x => x.Last);
        // Sums reserved quantity per product across all of its batches through the batch's product
        // id.
        var reservedSums = await db.PartReservations.AsNoTracking()
            .Where(r => ids.Contains(r.Batch.ProductId))
            .GroupBy(r => r.Batch.ProductId)
            .Select(g => new { g.Key, Quantity = g.Sum(r => r.Quantity) })
            .ToDictionaryAsync(x => x.Key, x => x.Quantity);
        var rows = parts.GroupBy(b => b.ProductId).Select(g =>
        {
            var product = products[g.Key];
            var left = g.Sum(b => b.QuantityLeft);
            // Value at purchase price of the stock still on hand, not of what was originally
            // bought.
            var bought = g.Sum(b => b.PurchasePrice * b.QuantityLeft);
            lastSales.TryGetValue(product.Id, out var last);
            var since = g.Min(b => b.Date);
            // Counts from the later of the oldest remaining batch's arrival and the last sale.
            // With no sale it counts from the arrival. Example: arrival 10 Jan, last sale 1 Mar,
            // today 31 Mar gives a start of 1 Mar and 30 days without sales.
            var start = last == default ? since : (since > last ? since : last);
            var noSales = (today - start.Date).Days;
            return (product, left, bought, since, last: last == default ? (DateTime?)null : last, noSales);
        })
            .Where(r => r.noSales >= days)
            .OrderByDescending(r => r.bought).ToList();

        var table = new ReportTable("Неликвид", $"Не продавалось {days} дн. и больше — на {today:dd.MM.yyyy}", new[]
        {
            new ReportColumn("Артикул", ReportColumnKind.Text),
            new ReportColumn("Бренд", ReportColumnKind.Text),
            new ReportColumn("Наименование", ReportColumnKind.Text),
            new ReportColumn("Группа", ReportColumnKind.Text),
            new ReportColumn("Остаток", ReportColumnKind.Quantity),
            new ReportColumn("Ед.", ReportColumnKind.Text),
            new ReportColumn("В резерве", ReportColumnKind.Quantity),
            new ReportColumn("Сумма по закупке, ₽", ReportColumnKind.Money),
            new ReportColumn("На складе с", ReportColumnKind.Date),
            new ReportColumn("Последняя продажа", ReportColumnKind.Date),
            new ReportColumn("Дней без продаж", ReportColumnKind.Number)
        });
        foreach (var r in rows)
            table.Add(r.product.Article, r.product.Brand, r.product.Name, r.product.ProductGroup?.Name, r.left,
                r.product.Unit?.Name, reservedSums.TryGetValue(r.product.Id, out var reserved) ? reserved : default(long?), r.bought,
                r.since, r.last, r.noSales);
        // Column indexes are zero-based, so index 7 is the purchase-value column, and only that
        // column gets a total.
        table.AddTotals("Итого", null, null, null, null, null, null, table.Sum(7), null, null, null);
        table.Notes.Add("Дней без продаж — с последней продажи по наряду, а если самая старая партия на складе пришла позже — с её прихода. «Последняя продажа» пустая — товар ни разу не продавался.");
        return table;
    }

    /// <summary>
    /// Reports sales-order stock issues in a period, grouped per product and per order, or per
    /// workspace when byOperation is false.
    /// </summary>
    public async Task<ReportTable> Sold(DateTime from, DateTime to, bool byOperation)
    {
        // Both bounds are inclusive in the query below, so from equal to to is allowed.
        if (to < from)
            throw new ServiceException("Конец периода раньше начала.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var query = db.StockMovements.AsNoTracking()
            .Where(m => m.Date >= from && m.Date <= to && m.DocumentType == DocumentType.SalesOrder && m.Quantity < 0);
        var products = await ProductsAsync(db, query.Select(m => m.ProductId));
        // Each movement's production order must have its workspace and client loaded, because
        // grouping and the row labels read them.
        var movements = await query.Include(m => m.ProductionOrder!).ThenInclude(o => o!.Workspace)
            .Include(m => m.ProductionOrder!).ThenInclude(o => o!.Client).ToListAsync();
        var rows = movements
            .GroupBy(m => (Document: byOperation ? m.ProductionOrder!.Id : m.ProductionOrder!.Workspace!.Id,
                Product: m.ProductId))
            .Select(g =>
            {
                var order = g.First().ProductionOrder!;
                var qty = -g.Sum(m => m.Quantity);
                return (order, product: products[g.Key.Product], qty,
                    revenue: g.Sum(m => m.Quantity * (-1L) * m.Price), cost: g.Sum(m => m.Quantity * (-1L) * m.CostPrice), n: g.Count());
            })
            .OrderByDescending(r => r.revenue).ToList();
        var table = new ReportTable(byOperation ? "Реализация товаров" : "Продажи товаров — продано товаров", $"За {OfPeriod(from, to)}. По нарядам на закрытие заказа. Выручка — по цене продажи, себестоимость и прибыль — по закупочной", new[]
        {
            new ReportColumn("Документ", ReportColumnKind.Text),
            new ReportColumn("Карта", ReportColumnKind.Text),
            new ReportColumn("Сотрудник", ReportColumnKind.Text),
            new ReportColumn("Артикул", ReportColumnKind.Text),
            new ReportColumn("Бренд", ReportColumnKind.Text),
            new ReportColumn("Наименование", ReportColumnKind.Text),
            new ReportColumn("Группа", ReportColumnKind.Text),
            new ReportColumn("Ед.", ReportColumnKind.Text),
            new ReportColumn("Кол-во", ReportColumnKind.Quantity),
            new ReportColumn("Выручка, ₽", ReportColumnKind.Money),
            new ReportColumn("Себестоимость, ₽", ReportColumnKind.Money),
            new ReportColumn("Прибыль, ₽", ReportColumnKind.Money),
            new ReportColumn("Валовая прибыль, %", ReportColumnKind.Percent)
        });
        foreach (var r in rows)
            table.Add($"Расходный кассовый ордер {r.order.Date:dd.MM.yyyy} № {r.order.Number}".Trim(), r.order.Workspace?.Name, r.order.Client?.Name, r.product.Article, r.product.Brand, r.product.Name,
                r.product.ProductGroup?.Name, r.product.Unit?.Name,
                r.qty, r.revenue, r.cost, r.revenue - r.cost, r.revenue == 0 ? null : (decimal?)(r.revenue - r.cost) / r.revenue);
        // The totals row's margin is computed from the summed columns 11 and 9, not averaged from
        // row margins.
        table.AddTotals(null, null, null, null, null, null, null, null, table.Sum(8), table.Sum(9), table.Sum(10), table.Sum(11), table.Sum(9) == 0 ? null : (decimal?)table.Sum(11) / table.Sum(9));
        return table;
    }

    /// <summary>
    /// Lists cash operations in the period in date and number order, starting from the opening
    /// balance and carrying a running balance; byOperation only changes the title.
    /// </summary>
    public async Task<ReportTable> Cash(DateTime from, DateTime to, bool byOperation)
    {
        if (to < from)
            throw new ServiceException("Конец периода раньше начала.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        IQueryable<CashOperation> operations = db.CashOperations.AsNoTracking().Where(o => o.Date >= from && o.Date <= to);
        var rows = await operations.OrderBy(o => o.Date).ThenBy(o => o.Number).ToListAsync();
        long income = rows.Where(o => o.Kind == CashOperationKind.Income).Sum(o => o.Sum);
        long outcome = rows.Where(o => o.Kind == CashOperationKind.Outcome).Sum(o => o.Sum);
        // The opening balance comes from every operation dated before from, summed per kind in the
        // database.
        var opening = await db.CashOperations.AsNoTracking().Where(o => o.Date < from)
            .GroupBy(o => o.Kind).Select(g => new { Kind = g.Key, Sum = g.Sum(o => o.Sum) }).ToListAsync();
        // Every kind other than Outcome is added and Outcome is subtracted.
        long balance = opening.Where(g => g.Kind != CashOperationKind.Outcome).Sum(g => g.Sum) - opening.Where(g => g.Kind == CashOperationKind.Outcome).Sum(g => g.Sum);
        var table = new ReportTable(byOperation ? "Движение денег по кассе" : "Касса — все операции", $"{Settings.AppName} · {OfPeriod(from, to)}", new[]
        {
            new ReportColumn("Дата", ReportColumnKind.Date),
            new ReportColumn("№", ReportColumnKind.Date),
            new ReportColumn("Тип", ReportColumnKind.Text),
            new ReportColumn("Основание", ReportColumnKind.Text),
            new ReportColumn("Корреспондирующий счет", ReportColumnKind.Text),
            new ReportColumn("Приход, ₽", ReportColumnKind.Money),
            new ReportColumn("Расход, ₽", ReportColumnKind.Money),
            new ReportColumn("Остаток, ₽", ReportColumnKind.Money),
            new ReportColumn("Комментарий", ReportColumnKind.Text)
        });
        // The first row carries the opening balance so that the running balance column continues
        // from it.
        table.Add("", "", "", $"Остаток на начало периода {from:dd.MM.yyyy}", "", "", "", balance, "");
        foreach (var o in rows)
        {
            // Income adds to the balance and any other kind subtracts. Example: an opening balance
            // of 5000, income of 2000 and then an outcome of 500 show 7000 and then 6500.
            balance += o.Kind == CashOperationKind.Income ? o.Sum : -o.Sum;
            table.Add(o.Date.Date, o.Number, o.Kind.GetDescription(), o.Basis, null, o.Kind == CashOperationKind.Income ? o.Sum : null,
                o.Kind == CashOperationKind.Outcome ? o.Sum : null, balance, o.Comment);
        }
        // The totals row shows the period's net change (income minus outcome), not the closing
        // balance.
        table.AddTotals("", "", "", "Итого за период", "", income, outcome, income - outcome, "");
        return table;
    }
}
