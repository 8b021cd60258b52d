using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Аналитика: средний чек и клиенты.
/// </summary>
public sealed partial class ReportService
{
    // ── Средний чек и клиенты ────────────────────────────────────────────────

    /// <summary>
    /// Средний чек и активность клиентов за период: по горизонтам выручка, число нарядов, средний
    /// чек, сколько всего клиентов было активно, сколько пришли впервые и сколько вернулись.
    /// «Новый» — у клиента первый проведённый наряд попал в эту строку; «вернувшийся» — проведённые
    /// наряды были и раньше.
    /// </summary>
    public async Task<ReportTable> CheckAndClientsAsync(DateTime from, DateTime to, TimeGrouping grouping)
    {
        var (start, end) = Range(from, to);
        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await PostedOrdersAsync(db, start, end, false);

        // первый проведённый наряд каждого клиента — по всей истории, без учёта скрытия по объекту
        var clientIds = orders.Select(o => o.ClientId).Distinct().ToList();
        // Closed orders over all history, with query filters ignored; ClosedAt counts as the
        // posting date and must be set for these rows.
        var firsts = await db.WorkOrders.IgnoreQueryFilters()
            .Where(o => !o.IsDeleted && o.Status == WorkOrderStatus.Closed && clientIds.Contains(o.ClientId))
            .GroupBy(o => o.ClientId)
            .Select(g => new { g.Key, First = g.Min(o => o.ClosedAt) })
            .ToDictionaryAsync(x => x.Key, x => x.First!.Value);

        var table = new ReportTable("Средний чек и клиенты", $"{Period(from, to)}, {GroupingCaption(grouping)}",
            new ReportColumn("Период", ReportColumnKind.Text), new ReportColumn("Нарядов", ReportColumnKind.Number),
            new ReportColumn("Выручка, ₽", ReportColumnKind.Money), new ReportColumn("Средний чек, ₽", ReportColumnKind.Money),
            new ReportColumn("Клиентов", ReportColumnKind.Number), new ReportColumn("Новых", ReportColumnKind.Number),
            new ReportColumn("Вернувшихся", ReportColumnKind.Number));

        // lowerBound is the row's start, clipped to the report start. A client is new when their
        // first closed order is on or after it; the totals row passes start, so there it means
        // first ever within the period.
        void add(bool total, string label, List<WorkOrder> bucket, DateTime lowerBound)
        {
            var n = bucket.Count;
            var revenue = bucket.Sum(o => o.Total);
            var clients = bucket.Select(o => o.ClientId).Distinct().ToList();
            // первый проведённый наряд попал в эту строку, а не раньше — иначе «вернулся», а не «новый»
            var fresh = clients.Count(id => firsts.TryGetValue(id, out var f) && f >= lowerBound);
            // An empty bucket leaves revenue and average blank instead of dividing by zero; 3
            // orders totalling 10000 give an average of 3333.33.
            object?[] values = [label, n, n == 0 ? null : revenue, n == 0 ? null : (decimal)revenue / n, clients.Count, fresh, clients.Count - fresh];
            if (total) table.AddTotals(values); else table.Add(values);
        }

        // end is exclusive, hence the −1 day; rows stop at today so future buckets are not listed.
        var lastDay = (end.AddDays(-1) < Today ? end.AddDays(-1) : Today);
        if (lastDay >= start)
            foreach (var bucketStart in Buckets(start, lastDay, grouping))
                add(false, BucketCaption(bucketStart, grouping, start, lastDay),
                    [.. orders.Where(o => BucketOf(o.ClosedAt!.Value.Date, grouping) == bucketStart)],
                    bucketStart < start ? start : bucketStart);
        // The totals row is added only when there is at least one order.
        if (orders.Count > 0)
            add(true, "", orders, start);

        table.Notes.Add("Учтены проведённые наряды — по дате проведения. Средний чек = выручка (со скидками) / число нарядов.");
        table.Notes.Add("Новый клиент — его первый проведённый наряд попал в эту строку; вернувшийся — проведённые наряды у него были и раньше.");
        return table;
    }
}
