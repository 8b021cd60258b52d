/*
 * Builds the product-movement report for a period, either per product in units or per product
 * group by purchase value. Two no-tracking queries do the work: one sums all movements before the
 * period into opening balances, and one loads the period's movements grouped by product.
 * Everything else is computed in memory by the local Flows function, which splits one product's
 * period movements by document type. The per-group branch returns early. The per-product branch
 * runs only when byGroup is false.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Единая прослойка расчётов отчётов. На стороне базы только выборки (фильтр по дате) — без загрузки
/// всей таблицы.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Движение товара за период: по товарам или по группам товаров (по закупке).</summary>
    public async Task<ReportTable> ProductMovementAsync(DateTime from, DateTime to, bool byGroup = false)
    {
        // Movements are taken as start <= Date < end, so end is exclusive and the opening balance
        // covers everything strictly before start.
        var (start, end) = Range(from, to);

        // The context is disposed when the method returns, but Flows uses only the already-loaded
        // dictionary and lookup, so it does not touch the database.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Начальные остатки: количество и стоимость по закупке на начало периода.
        var opening = await db.StockMovements.AsNoTracking()
            .Where(m => m.Date < start)
            .GroupBy(m => m.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Quantity = g.Sum(m => m.Quantity),
                Cost = g.Sum(m => m.Cost)
            })
            .ToDictionaryAsync(x => x.ProductId, x => (x.Quantity, x.Cost));

        // Only the four fields Flows needs are projected, so full movement rows are not loaded.
        var moves = await db.StockMovements.AsNoTracking()
            .Where(m => m.Date >= start && m.Date < end)
            .Select(m => new { m.ProductId, m.Quantity, m.Cost, m.DocumentType })
            .ToListAsync();
        // A lookup returns an empty sequence for a product with no movements, so Flows sums to
        // zero instead of failing.
        var byProduct = moves.ToLookup(m => m.ProductId);

        // По группам — сводка по товарам с движением или остатком, только по закупке.
        var movedIds = moves.Select(m => m.ProductId).ToHashSet();
        // Per product, only products that moved in the period are listed. Per group, products with
        // a nonzero opening quantity or cost are added, so idle stock still counts toward its
        // group's opening and closing values.
        var takenIds = byGroup
            ? movedIds.Concat(opening.Where(o => o.Value.Quantity != 0 || o.Value.Cost != 0).Select(o => o.Key)).ToHashSet()
            : movedIds;
        var products = await ProductsAsync(db, takenIds);

        if (byGroup)
        {
            var groupTable = new ReportTable("Движение товара по группам (по закупке)", Period(from, to),
                new ReportColumn("Группа товаров"), new ReportColumn("На начало, ₽", ReportColumnKind.Money),
                new ReportColumn("Приход, ₽", ReportColumnKind.Money), new ReportColumn("Продано, ₽", ReportColumnKind.Money),
                new ReportColumn("Списано, ₽", ReportColumnKind.Money), new ReportColumn("Возврат поставщику, ₽", ReportColumnKind.Money),
                new ReportColumn("Инвентаризация, ₽", ReportColumnKind.Money), new ReportColumn("На конец, ₽", ReportColumnKind.Money));
            // NameOr supplies the fallback label for products without a group name. Groups are
            // then ordered case-insensitively by current-culture rules.
            foreach (var group in products.Values.GroupBy(p => NameOr(p.ProductGroup?.Name, "Без группы")).OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                var rows = group.Select(p => Flows(p.Id, byPurchase: true)).ToList();
                groupTable.Add(group.Key, rows.Sum(f => f.Opening), rows.Sum(f => f.Receipt), rows.Sum(f => f.Sold), rows.Sum(f => f.WrittenOff),
                    rows.Sum(f => f.Returned), rows.Sum(f => f.Inventory), rows.Sum(f => f.Closing));
            }

            // Columns 1 to 7 are the money columns after the group-name column, so all of them are
            // totalled.
            groupTable.AddTotals("Итого", groupTable.Sum(1), groupTable.Sum(2), groupTable.Sum(3), groupTable.Sum(4), groupTable.Sum(5), groupTable.Sum(6), groupTable.Sum(7));
            groupTable.Notes.Add("Продано — по проведённым нарядам; переоткрытый наряд возвращает товар и уменьшает «Продано». Распроведённый приход уменьшает «Приход».");
            groupTable.Notes.Add("Инвентаризация: + излишек, − недостача.");
            return groupTable;
        }

        var table = new ReportTable("Движение товара", Period(from, to),
            new ReportColumn("Артикул"), new ReportColumn("Бренд"), new ReportColumn("Наименование"),
            new ReportColumn("Ед."), new ReportColumn("На начало", ReportColumnKind.Quantity),
            new ReportColumn("Приход", ReportColumnKind.Quantity), new ReportColumn("Продано", ReportColumnKind.Quantity),
            new ReportColumn("Списано", ReportColumnKind.Quantity), new ReportColumn("Возврат поставщику", ReportColumnKind.Quantity),
            new ReportColumn("Инвентаризация (±)", ReportColumnKind.Quantity), new ReportColumn("На конец", ReportColumnKind.Quantity),
            new ReportColumn("На конец по закупке, ₽", ReportColumnKind.Money));

        foreach (var p in ByName(products.Values, p => p))
        {
            // Example: opening movements total 10 units, then the period has a receipt of +5 and a
            // work order of -3. Flows gives Opening 10, Receipt 5, Sold 3.
            var qty = Flows(p.Id, byPurchase: false);
            // Zero flows are blanked by NullIfZero, while the opening and closing values are
            // always shown.
            table.Add(p.Article, p.Brand, p.Name, p.Unit?.Name,
                qty.Opening, NullIfZero(qty.Receipt), NullIfZero(qty.Sold), NullIfZero(qty.WrittenOff), NullIfZero(qty.Returned), NullIfZero(qty.Inventory),
                qty.Closing, Flows(p.Id, byPurchase: true).Closing);
        }

        // Only column 11, the closing purchase value, is totalled. The quantity columns get null.
        table.AddTotals("Итого", null, null, null, null, null, null, null, null, null, null, table.Sum(11));
        table.Notes.Add("Продано — по проведённым нарядам; переоткрытый наряд возвращает товар и уменьшает «Продано». Распроведённый приход уменьшает «Приход».");
        table.Notes.Add("Инвентаризация: + излишек, − недостача.");
        return table;

        // Движение одного товара за период по видам документов: в штуках или по закупке.
        Flow Flows(int productId, bool byPurchase)
        {
            // The same movement set is summed either by Cost or by Quantity, depending on
            // byPurchase.
            long Sum(StockDocumentType type) =>
                byProduct[productId].Where(m => m.DocumentType == type).Sum(m => byPurchase ? m.Cost : m.Quantity);
            var start = opening.GetValueOrDefault(productId);
            // Sold, written-off and supplier-return sums are negated. Receipt and inventory keep
            // their sign, so inventory shows a surplus as plus and a shortage as minus.
            return new Flow(byPurchase ? start.Cost : start.Quantity, Sum(StockDocumentType.Receipt), -Sum(StockDocumentType.WorkOrder),
                -Sum(StockDocumentType.WriteOff), -Sum(StockDocumentType.SupplierReturn), Sum(StockDocumentType.Inventory));
        }
    }
}
