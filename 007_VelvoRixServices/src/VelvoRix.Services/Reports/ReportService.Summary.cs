/*
 * Builds the dashboard summary for a date period: totals of the orders returned by
 * PostedOrdersAsync, counts of currently open orders, tomorrow's appointments, top works and
 * mechanics, and optionally the same figures for a comparison period. The queries treat end as
 * exclusive (Date < end). The comparison figures come from a recursive call with withPrevious off,
 * so recursion stops after one level.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>Итоговые показатели по заказ-нарядам, созданным за период.</summary>
    public async Task<SummaryFigures> SummaryAsync(DateTime from, DateTime to, bool withPrevious, (DateTime From, DateTime To)? before = null)
    {
        var (start, end) = Range(from, to);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var orders = await PostedOrdersAsync(db, start, end, true);
        var costs = await PartsCostByOrderAsync(orders.Select(o => o.Id), db);

        // Covers every non-closed order regardless of the period; it feeds the open, shortage,
        // paid and unpaid-balance figures.
        var statuses = await db.WorkOrders.AsNoTracking()
            .Where(o => o.Status != WorkOrderStatus.Closed)
            .Select(o => new { o.Status, o.HasShortage, o.Total, o.PaidTotal })
            .ToListAsync();

        // Counts every order dated in the period, independently of the filtering done by
        // PostedOrdersAsync.
        var created = await db.WorkOrders.AsNoTracking()
            .CountAsync(o => o.Date >= start && o.Date < end);

        var tomorrow = Today.AddDays(1);
        var planned = await db.Appointments.AsNoTracking()
            .CountAsync(a => !a.IsCanceled && a.Start >= tomorrow && a.Start < tomorrow.AddDays(1));

        var cashIn = await db.CashOperations.AsNoTracking()
            .Where(o => !o.IsCanceled && o.Kind == CashOperationKind.Expense && o.Date >= start && o.Date < end)
            .SumAsync(o => (long?)o.Amount) ?? 0;

        // Groups by the catalog work name, falling back to the line's own name, and keeps the top
        // five by count, then amount.
        var works = orders.SelectMany(o => o.Works).GroupBy(w => w.Work?.Name ?? w.Name)
            .Select(g => new SummaryLine(g.Key, g.Count(), g.Sum(w => Qty.Sum(w.Quantity, w.Price))))
            .OrderByDescending(l => l.Count).ThenByDescending(l => l.Amount).Take(5).ToList();

        // IgnoreQueryFilters lets employees hidden by query filters still resolve to names;
        // unknown ids show "—".
        var employees = await db.Employees.AsNoTracking().IgnoreQueryFilters().ToDictionaryAsync(e => e.Id, e => e.FullName);
        // Each executor gets SharePercent of the line sum; Count is the number of work lines they
        // shared.
        var mechanics = orders.SelectMany(o => o.Works.SelectMany(w => w.Executors
                .Select(e => (e.EmployeeId, Sum: Pct(Qty.Sum(w.Quantity, w.Price), e.SharePercent)))))
            .GroupBy(s => s.EmployeeId)
            .Select(g => new SummaryLine(employees.GetValueOrDefault(g.Key, "—"),
                g.Count(),
                g.Sum(s => s.Sum)))
            .OrderByDescending(l => l.Amount).Take(6).ToList();

        SummaryFigures? previous = null;
        // Caps the range at tomorrow so only elapsed days are compared: a month starting on the
        // 1st, viewed on the 10th, gives complete = the 11th and compares against the previous
        // month's 1st–10th.
        var complete = end > Today.AddDays(1) ? Today.AddDays(1) : end;
        if (withPrevious && complete > start)
        {
            var length = (end - start).Days;
            // With an explicit range, the comparison covers the same number of elapsed days from
            // its start, without passing its last day; otherwise a one-day period uses the same
            // weekday a week earlier, whole months shift by one month, and other ranges shift back
            // by their own length.
            var (prevFrom, prevTo) = before is { } range
                ? (range.From.Date, new[] { range.From.Date.AddDays((complete - start).Days), range.To.Date.AddDays(1) }.Min())
                : length == 1 ? (start.AddDays(-7), complete.AddDays(-7))
                : start.Day == 1 && end.Day == 1 ? (start.AddMonths(-1), complete.AddMonths(-1))
                : (start.AddDays(-length), complete.AddDays(-length));
            previous = await SummaryAsync(prevFrom, prevTo.AddDays(-1), false);
        }

        return new SummaryFigures(
            start, end.AddDays(-1),
            orders.Count, orders.Sum(o => o.WorksTotal), orders.Sum(o => o.PartsTotal),
            orders.Sum(o => o.DiscountTotal), orders.Sum(o => o.Total),
            orders.Sum(o => costs.GetValueOrDefault(o.Id)),
            orders.Count(o => o.DiscountTotal > 0),
            await _money.PeriodAsync(start, end.AddDays(-1)),
            -cashIn,
            statuses.Count, statuses.Count(o => o.HasShortage), statuses.Count(o => o.Status == WorkOrderStatus.Paid),
            created,
            statuses.Where(o => o.Total > o.PaidTotal).Sum(o => o.Total - o.PaidTotal),
            statuses.Count(o => o.Total > o.PaidTotal),
            planned,
            works, mechanics, previous);
    }
}
