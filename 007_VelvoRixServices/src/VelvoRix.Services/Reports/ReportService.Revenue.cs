/*
 * Builds two profit reports from closed, non-deleted work orders whose close time falls in a
 * half-open period: one with a row per time bucket, one with a row per order. Both load the orders
 * through PostedOrdersAsync, fetch the parts purchase cost per order, and compute profit as the
 * order total minus that cost. Margin comes from Share. Each totals row is built by summing table
 * columns by position, so those indices must follow the column list. Allocate splits an amount in
 * proportion to weights without losing the rounding remainder.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    // ── выручка и прибыль ────────────────────────────────────────────

    public async Task<ReportTable> RevenueAsync(DateTime from, DateTime to, TimeGrouping grouping)
    {
        var (start, end) = Range(from, to);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await PostedOrdersAsync(db, start, end);
        // The costs are keyed by order id, as the lookups below use them, and only for the orders
        // just loaded.
        var costs = await PartsCostByOrderAsync(orders.Select(o => o.Id), db);

        var table = new ReportTable("Выручка и прибыль",
            $"{Period(from, to)}, {GroupingCaption(grouping)}",
            new ReportColumn("Период", ReportColumnKind.Text),
            new ReportColumn("Нарядов", ReportColumnKind.Number),
            new ReportColumn("Работы, ₽", ReportColumnKind.Money),
            new ReportColumn("Запчасти, ₽", ReportColumnKind.Money),
            new ReportColumn("Скидки, ₽", ReportColumnKind.Money),
            new ReportColumn("Выручка, ₽", ReportColumnKind.Money),
            new ReportColumn("Закупка запчастей, ₽", ReportColumnKind.Money),
            new ReportColumn("Прибыль, ₽", ReportColumnKind.Money),
            new ReportColumn("Рентабельность", ReportColumnKind.Percent));

        // End is exclusive, so the last reported day is the day before end, capped at today;
        // buckets lying wholly in the future are not listed.
        var lastDay = end.AddDays(-1) < Today ? end.AddDays(-1) : Today;
        // ClosedAt is non-null here because the query filtered on it. A lookup returns an empty
        // sequence for a missing key, so empty buckets need no special handling.
        var byBucket = orders.ToLookup(o => BucketOf(o.ClosedAt!.Value, grouping));
        // If the whole period starts after today, no bucket rows are added and only the totals row
        // remains.
        if (lastDay >= start)
        {
            foreach (var bucket in Buckets(start, lastDay, grouping))
            {
                var group = byBucket[bucket].ToList();
                var caption = BucketCaption(bucket, grouping, start, lastDay);
                if (group.Count == 0)
                {
                    // Empty periods still get a row, with a zero count and blank amounts.
                    table.Add(caption, 0, null, null, null, null, null, null, null);
                    continue;
                }

                var revenue = group.Sum(o => o.Total);
                // An order with no cost entry counts as zero cost, so its whole revenue shows as
                // profit.
                var cost = group.Sum(o => costs.GetValueOrDefault(o.Id));
                table.Add(caption, group.Count,
                    group.Sum(o => o.WorksTotal), group.Sum(o => o.PartsTotal), group.Sum(o => o.DiscountTotal),
                    revenue, cost, revenue - cost, Share(revenue - cost, revenue));
            }
        }

        // Indices count columns from zero, so 5 is revenue and 7 is profit. The total margin is
        // computed from the totals rather than averaged over the rows.
        var totalRevenue = table.Sum(5);
        var totalProfit = table.Sum(7);
        table.AddTotals("Итого",
            table.Sum(1), table.Sum(2), table.Sum(3), table.Sum(4),
            totalRevenue, table.Sum(6), totalProfit, Share(totalProfit, totalRevenue));
        table.Notes.Add("Учтены проведённые наряды — по дате проведения. Работы и запчасти — по ценам в нарядах, выручка — за вычетом скидок (сколько заплатил клиент).");
        table.Notes.Add("Прибыль = выручка − закупочная стоимость проданных запчастей (по партиям FIFO). Зарплата и расходы не вычитаются.");
        return table;
    }

    public async Task<ReportTable> OrderProfitAsync(DateTime from, DateTime to)
    {
        var (start, end) = Range(from, to);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await PostedOrdersAsync(db, start, end);
        var costs = await PartsCostByOrderAsync(orders.Select(o => o.Id), db);

        var table = new ReportTable("Прибыль по нарядам", Period(from, to),
            new ReportColumn("№ наряда", ReportColumnKind.Number),
            new ReportColumn("Проведён", ReportColumnKind.DateTime),
            new ReportColumn("Клиент", ReportColumnKind.Text),
            new ReportColumn("Автомобиль", ReportColumnKind.Text),
            new ReportColumn("Мастер", ReportColumnKind.Text),
            new ReportColumn("Работы, ₽", ReportColumnKind.Money),
            new ReportColumn("Запчасти, ₽", ReportColumnKind.Money),
            new ReportColumn("Скидка, ₽", ReportColumnKind.Money),
            new ReportColumn("Выручка, ₽", ReportColumnKind.Money),
            new ReportColumn("Закупка запчастей, ₽", ReportColumnKind.Money),
            new ReportColumn("Прибыль, ₽", ReportColumnKind.Money),
            new ReportColumn("Рентабельность", ReportColumnKind.Percent));

        foreach (var order in orders)
        {
            // A missing cost entry gives zero, which makes profit equal to the order total.
            var cost = costs.GetValueOrDefault(order.Id);
            // The leading order id is passed apart from the cell values; the note below says a
            // double click on a row opens that order.
            table.AddOrder(order.Id,
                order.Id, order.ClosedAt, order.Client?.Name,
                CarText(order.Car), order.Master?.FullName,
                order.WorksTotal, order.PartsTotal, order.DiscountTotal, order.Total,
                cost, order.Total - cost, Share(order.Total - cost, order.Total));
        }

        // The indices shift by the five leading columns: 8 is revenue and 10 is profit. The order
        // count goes into the "Проведён" column.
        table.AddTotals("Итого",
            null, $"{orders.Count} шт.", null, null,
            table.Sum(5), table.Sum(6), table.Sum(7), table.Sum(8),
            table.Sum(9), table.Sum(10), Share(table.Sum(10), table.Sum(8)));
        table.Notes.Add("Учтены проведённые наряды — по дате проведения. Прибыль = выручка − закупочная стоимость запчастей наряда. Двойной щелчок по строке открывает наряд.");
        return table;
    }

    // ── общие ───────────────────────────────────────────────────────

    /// <summary>Проведённые за период наряды с нужными для отчётов навигациями (без удалённых).</summary>
    private static async Task<List<WorkOrder>> PostedOrdersAsync(AppDbContext db, DateTime start, DateTime end, bool lines = false)
    {
        // IgnoreQueryFilters drops the context's global filters, so deleted orders are excluded
        // explicitly in the Where clause.
        IQueryable<WorkOrder> q = db.WorkOrders.AsNoTracking().IgnoreQueryFilters()
            .Include(o => o.Client)
            .Include(o => o.Car)
            .Include(o => o.Master)
            .Where(o => !o.IsDeleted && o.Status == WorkOrderStatus.Closed
                        && o.ClosedAt >= start && o.ClosedAt < end);
        if (lines)
        {
            // Works and Parts are included twice each so that separate ThenInclude paths can be
            // loaded. AsSplitQuery loads the collections in separate queries instead of one joined
            // result.
            q = q.Include(o => o.Works).ThenInclude(w => w.Work).ThenInclude(w => w!.WorkGroup)
                .Include(o => o.Works).ThenInclude(w => w.Executors)
                .Include(o => o.Parts).ThenInclude(p => p.Product).ThenInclude(p => p!.ProductGroup)
                .Include(o => o.Parts).ThenInclude(p => p.Product).ThenInclude(p => p!.Unit)
                .AsSplitQuery();
        }
        // Ordering happens in memory after loading. Id breaks ties between orders closed at the
        // same moment.
        return (await q.ToListAsync()).OrderBy(o => o.ClosedAt).ThenBy(o => o.Id).ToList();
    }

    private static long WorksDiscount(WorkOrder order) => WorkOrderMath.WorksDiscount(order);

    private static long PartsDiscount(WorkOrder order) => WorkOrderMath.PartsDiscount(order);

    /// <summary>Делит сумму пропорционально весам; остаток от округления получает позиция с наибольшим весом, так что доли сходятся до копейки.</summary>
    internal static long[] Allocate(long amount, IReadOnlyList<long> weights)
    {
        var result = new long[weights.Count];
        var sum = weights.Sum();
        // A zero amount, zero total weight or empty weight list returns all zeros and avoids
        // division by zero.
        if (amount == 0 || sum == 0) return result;
        for (var i = 0; i < weights.Count; i++)
            result[i] = (long)Math.Round((decimal)amount * weights[i] / sum, MidpointRounding.AwayFromZero);
        var rest = amount - result.Sum();
        if (rest != 0)
        {
            var max = 0;
            // The comparison is strict, so among equal weights the first one receives the
            // remainder.
            for (var i = 1; i < weights.Count; i++)
                if (weights[i] > weights[max]) max = i;
            result[max] += rest;
        }
        return result;
    }

    /// <summary>
    /// A null car or a null title both give an empty string.
    /// </summary>
    private static string CarText(Car? car) => car?.Title ?? "";

    /// <summary>
    /// The fallback replaces null, empty or whitespace-only names; any other name is trimmed.
    /// </summary>
    private static string NameOr(string? name, string fallback) => string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
}
