/*
 * Builds two report tables from posted work orders: works sold, and parts sold with margin. Both
 * methods load the orders with PostedOrdersAsync, flatten them into per-line records and group
 * those records in memory. They then fill a ReportTable with rows, a totals row and explanatory
 * notes. WorksAsync turns each work into an anonymous line, and PartSalesAsync turns each part
 * into a PartSale produced by PartSales, which spreads the order's parts discount across the part
 * lines.
 */
using ExcelDataReader;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>
    /// Работы из нарядов за период, только проведённых по дате проведения — сводно по группам либо
    /// построчно. Работы без ссылки на прайс собраны в одну строку «Не из прайса»: вписанное в наряд
    /// вручную наименование может быть написано по-разному, а отчёт строят по работам из прайса. Цена —
    /// по нарядам, скидка на наряд в отчёте не учитывается.
    /// </summary>
    public async Task<ReportTable> WorksAsync(DateTime from, DateTime to, bool byGroup)
    {
        var (start, end) = Range(from, to);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await PostedOrdersAsync(db, start, end, true);

        // Each work of each order becomes one line, and an order with no works adds nothing here.
        // The Key is "#" plus the id for price-list works, or "~" plus the trimmed, lower-cased
        // name for hand-typed ones. The prefixes stop an id and a name from ever sharing a key,
        // and in the itemized view hand-typed works differing only in case or outer spaces merge
        // into one row. Hours divide by 1000, so 2 norm hours at quantity 1500 give 3, rounded
        // away from zero.
        var lines = orders.SelectMany(o => o.Works.Select(w => new
        {
            OrderId = o.Id,
            Key = w.WorkId is { } wid ? $"#{wid}" : "~" + w.Name.Trim().ToLowerInvariant(),
            Name = w.Work?.Name ?? w.Name,
            Group = w.Work?.WorkGroup?.Name ?? (w.WorkId is null ? "Не из прайса" : "Без группы"),
            w.Quantity,
            Sum = Qty.Sum(w.Quantity, w.Price),
            Hours = w.NormHours is { } n ? (long)Math.Round((decimal)n * w.Quantity / 1000, MidpointRounding.AwayFromZero) : 0,
        })).ToList();

        // Grand total of the work sums; every row's share column and the 100% in the totals row
        // are measured against it.
        var total = lines.Sum(l => l.Sum);
        // Столбец нормо-часов нужен, только если часы есть хотя бы у одной работы.
        bool byHours = lines.Any(l => l.Hours > 0);

        ReportTable table;
        if (byGroup)
        {
            // Groups run from the largest sum down. Equal sums are ordered by name, ignoring case,
            // so rows with the same sum come out in a fixed order.
            var groups = lines.GroupBy(l => l.Group)
                .OrderByDescending(g => g.Sum(l => l.Sum))
                .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase).ToList();

            table = new ReportTable("Работы по группам", Period(from, to),
                [new ReportColumn("Группа работ", ReportColumnKind.Text),
                 new ReportColumn("Количество", ReportColumnKind.Quantity),
                 .. HoursColumn(byHours),
                 new ReportColumn("Нарядов", ReportColumnKind.Number),
                 new ReportColumn("Сумма, ₽", ReportColumnKind.Money),
                 new ReportColumn("Доля", ReportColumnKind.Percent)]);
            // The order count uses Distinct because one order can hold several works of the same
            // group, and it must be counted only once.
            foreach (var group in groups)
                table.Add([group.Key, group.Sum(l => l.Quantity), .. Cell(byHours, HoursOf(group.Sum(l => l.Hours))), group.Select(l => l.OrderId).Distinct().Count(),
                    group.Sum(l => l.Sum), Share(group.Sum(l => l.Sum), total)]);
            // The quantity total is left empty. The order count in the totals counts orders that
            // have any work, so an order that appears in several groups is counted once, not once
            // per group. When the total is 0 no 100% is shown.
            table.AddTotals(["Итого", null,
                .. Cell(byHours, HoursOf(lines.Sum(l => l.Hours))), orders.Count(o => o.Works.Count > 0), total, total == 0 ? null : 100m]);
        }
        else
        {
            // Rows are keyed by work (id or normalized name), not by group. Name and group come
            // from the first line of each key.
            var groups = lines.GroupBy(l => l.Key)
                .OrderByDescending(g => g.Sum(l => l.Sum))
                .ThenBy(g => g.First().Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            table = new ReportTable("Работы", Period(from, to),
                [new ReportColumn("Работа", ReportColumnKind.Text),
                 new ReportColumn("Группа", ReportColumnKind.Text),
                 new ReportColumn("Количество", ReportColumnKind.Quantity),
                 .. HoursColumn(byHours),
                 new ReportColumn("Нарядов", ReportColumnKind.Number),
                 new ReportColumn("Сумма, ₽", ReportColumnKind.Money),
                 new ReportColumn("Средняя цена, ₽", ReportColumnKind.Money),
                 new ReportColumn("Доля", ReportColumnKind.Percent)]);
            foreach (var group in groups)
            {
                var qty = group.Sum(l => l.Quantity);
                var sum = group.Sum(l => l.Sum);
                // Average price multiplies by 1000 before dividing by quantity, to match the scale
                // used for hours. For example, a sum of 3000 at quantity 1500 gives 2000. It is
                // null when the quantity is 0, which avoids dividing by zero.
                table.Add([group.First().Name, group.First().Group, qty, .. Cell(byHours, HoursOf(group.Sum(l => l.Hours))),
                    group.Select(l => l.OrderId).Distinct().Count(), sum,
                    qty == 0 ? null : (long)Math.Round((decimal)sum * 1000 / qty, MidpointRounding.AwayFromZero), Share(sum, total)]);
            }
            table.AddTotals(["Итого", null, null,
                .. Cell(byHours, HoursOf(lines.Sum(l => l.Hours))), orders.Count(o => o.Works.Count > 0), total, null, total == 0 ? null : 100m]);
        }
        // The hours sentence is added only when the hours column is present.
        table.Notes.Add("Учтены проведённые наряды — по дате проведения. Сумма — по ценам работ в нарядах, без учёта скидки на наряд. «Не из прайса» — работы, вписанные в наряд вручную."
            + (byHours ? " Нормо-часы — часы работ × количество (наряды, оформленные по ценам, часов не имеют)." : ""));
        return table;
    }

    /// <summary>
    /// Детализированные продажи запчастей по проведённым нарядам. Сумма строки — сумма минус её доля
    /// скидки на запчасти (<see cref="PartsDiscount"/>); себестоимость — FIFO (<see cref="WorkOrderPart.Cost"/>).
    /// </summary>
    public async Task<ReportTable> PartSalesAsync(DateTime from, DateTime to, int option)
    {
        var (start, end) = Range(from, to);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await PostedOrdersAsync(db, start, end, true);

        // Revenue in each line is already net of its share of the parts discount, so totals and
        // shares below use discounted figures.
        var lines = orders.SelectMany(PartSales).ToList();
        var total = lines.Sum(l => l.Revenue);

        ReportTable table;
        // Option 0 gives one row per product. Any other value aggregates the rows: option 1 groups
        // by product group, and every other value groups by brand.
        if (option == 0)
        {
            table = new ReportTable("Продажи запчастей", Period(from, to), [
                new ReportColumn("Артикул", ReportColumnKind.Text), new ReportColumn("Бренд", ReportColumnKind.Text),
                new ReportColumn("Наименование", ReportColumnKind.Text), new ReportColumn("Группа", ReportColumnKind.Text), new ReportColumn("Количество", ReportColumnKind.Quantity),
                new ReportColumn("Ед.", ReportColumnKind.Text), new ReportColumn("Выручка, ₽", ReportColumnKind.Money), new ReportColumn("Закупка, ₽", ReportColumnKind.Money),
                new ReportColumn("Маржа, ₽", ReportColumnKind.Money), new ReportColumn("Наценка", ReportColumnKind.Percent), new ReportColumn("Доля", ReportColumnKind.Percent)]);
            // Products are grouped by Id. Article, brand, name, group and unit come from the first
            // line of each group.
            foreach (var group in lines.GroupBy(l => l.Product.Id).OrderByDescending(g => g.Sum(l => l.Revenue)))
            {
                var product = group.First().Product;
                var revenue = group.Sum(l => l.Revenue);
                var purchase = group.Sum(l => l.Purchase);
                // Markup is margin relative to purchase. Share is revenue relative to the grand
                // revenue total.
                table.Add([product.Article, product.Brand, product.Name, product.ProductGroup?.Name, group.Sum(l => l.Quantity), product.Unit?.Name,
                    revenue, purchase, revenue - purchase, Share(revenue - purchase, purchase), Share(revenue, total)]);
            }
            // The indexes 7 and 8 passed to table.Sum are the zero-based positions of the purchase
            // and margin columns above. If a column is added or moved, these indexes must change
            // with it.
            table.AddTotals(["Итого", null, null, null, null, null, total, table.Sum(7), table.Sum(8), Share(table.Sum(8), table.Sum(7)), total == 0 ? null : 100m]);
        }
        else
        {
            // Only 1 means product groups, so any option other than 0 or 1 falls through to
            // brands.
            bool byGroup = option == 1;
            table = new ReportTable(byGroup ? "Продажи запчастей по группам" : "Продажи запчастей по брендам", Period(from, to), [
                new ReportColumn(byGroup ? "Группа товаров" : "Бренд", ReportColumnKind.Text), new ReportColumn("Товаров", ReportColumnKind.Number),
                new ReportColumn("Выручка, ₽", ReportColumnKind.Money), new ReportColumn("Закупка, ₽", ReportColumnKind.Money),
                new ReportColumn("Маржа, ₽", ReportColumnKind.Money), new ReportColumn("Наценка", ReportColumnKind.Percent), new ReportColumn("Доля", ReportColumnKind.Percent)]);
            // Products with no group or no brand are collected under a shared placeholder label,
            // so a null is never used as a grouping key.
            string Key(PartSale l) => byGroup ? l.Product.ProductGroup?.Name ?? "Без группы" : l.Product.Brand ?? "Без бренда";
            foreach (var group in lines.GroupBy(Key).OrderByDescending(g => g.Sum(l => l.Revenue)))
            {
                var revenue = group.Sum(l => l.Revenue);
                var purchase = group.Sum(l => l.Purchase);
                table.Add([group.Key, group.Select(l => l.Product.Id).Distinct().Count(), revenue, purchase, revenue - purchase, Share(revenue - purchase, purchase), Share(revenue, total)]);
            }
            // Here 3 and 4 are the purchase and margin columns of this layout. The product count
            // takes distinct ids across all lines, so a product is counted only once in the
            // totals.
            table.AddTotals(["Итого", lines.Select(l => l.Product.Id).Distinct().Count(), total, table.Sum(3), table.Sum(4), Share(table.Sum(4), table.Sum(3)), total == 0 ? null : 100m]);
        }
        table.Notes.Add("Учтены проведённые наряды — по дате проведения. Выручка — со скидкой на запчасти (скидка наряда разложена по строкам пропорционально их сумме).");
        table.Notes.Add("Закупка — стоимость списанных партий (FIFO). Маржа = выручка − закупка, наценка = маржа / закупка.");
        return table;
    }

    /// <summary>
    /// One part line of an order: the product, its quantity, its revenue after its share of the
    /// discount, and its FIFO purchase cost (0 when Cost is null).
    /// </summary>
    private sealed record PartSale(Product Product, long Quantity, long Revenue, long Purchase)
    {
    }

    /// <summary>Строки запчастей наряда с суммой за вычетом доли скидки на запчасти.</summary>
    private static IEnumerable<PartSale> PartSales(WorkOrder order)
    {
        // parts, sums and discounts are matched by index, so all three must be built from this one
        // ordered list. Sorting by SortOrder, then Id, fixes the order in which Allocate sees the
        // lines.
        var parts = order.Parts.OrderBy(p => p.SortOrder).ThenBy(p => p.Id).ToList();
        // A missing price counts as 0, so such a line has a zero sum before the discount.
        var sums = parts.Select(p => Qty.Sum(p.Quantity, p.Price ?? 0)).ToList();
        var discounts = Allocate(PartsDiscount(order), sums);
        // Revenue is the line sum minus the discount amount that Allocate gave to the same index.
        return parts.Select((p, i) => new PartSale(p.Product, p.Quantity, sums[i] - discounts[i], p.Cost ?? 0));
    }
}
