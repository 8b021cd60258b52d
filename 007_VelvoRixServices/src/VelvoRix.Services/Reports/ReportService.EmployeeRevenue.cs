/*
 * Builds a month-by-month plan-versus-actual table of master revenue. It splits the requested
 * range into salary-calendar months, loads posted orders for the whole span in one query, and
 * collects the distinct revenue plans from master-salary positions. Each month then gives one row
 * per plan group, and these rows share that month's actual revenue and forecast.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>План/факт мастеров отделения за месяц: план — из должности каждого, факт — выручка по
    /// работам за закрытые месяцы, как в выплате процента сверх плана. Можно и для нескольких месяцев:
    /// тогда факт — по каждому своему, а план — тот, действующий сегодня.</summary>
    public async Task<ReportTable> EmployeeRevenueAsync(DateTime from, DateTime to)
    {
        Range(from, to);
        var calendar = await _periods.CalendarAsync();
        var months = new List<SalaryCalendar.Month>();
        // Each step starts the day after the last month found, so months need not follow calendar
        // boundaries. The loop stops once the next month would start after the end date.
        for (var day = from.Date; day <= to.Date; day = months[^1].LastDay.AddDays(1))
        {
            months.Add(calendar.MonthOf(day));
        }

        // If any month fails this check, the notes also describe how the calendar defines a month.
        var wholeMonths = months.All(m => m.From.Day == 1 && m.FirstDay == m.From && m.LastDay == m.To);

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Выручка — по закрытию, а не по посадке: иначе месяц «выполняемостью плана мастера» не описать.
        var orders = await PostedOrdersAsync(db, months[0].FirstDay, months[^1].LastDay.AddDays(1));
        // Positions that share a plan value merge into one row. For example, two positions both
        // planned at 500000 give a single row that lists both names, sorted case-insensitively.
        var plans = (await db.Positions.AsNoTracking().Where(p => p.PayScheme == PayScheme.MasterSalary && p.RevenuePlan != null
            && p.RevenuePlan > 0).ToListAsync())
            .GroupBy(p => p.RevenuePlan!.Value).OrderBy(g => g.Key)
            .Select(g => ((long?)g.Key, string.Join(", ", g.Select(p => p.Name).Order(StringComparer.CurrentCultureIgnoreCase))))
            .ToList();
        // With no plan at all, one row without a plan still shows each month's actual revenue.
        if (plans.Count == 0)
        {
            plans.Add(((long?)null, "план не задан"));
        }

        // Today is read once so every row, forecast and caption uses the same date.
        var today = Today;

        var r = new ReportTable("План / факт", MonthCaption(months[0]) + (months.Count == 1 ? ""
            : " — " + MonthCaption(months[^1])), new[]
        {
            new ReportColumn("Месяц"), new ReportColumn("План из должности"), new ReportColumn("План, ₽", ReportColumnKind.Money),
            new ReportColumn("Факт, ₽", ReportColumnKind.Money), new ReportColumn("Выполнено", ReportColumnKind.Percent),
            new ReportColumn("Сверх плана, ₽", ReportColumnKind.Money), new ReportColumn("Прогноз на месяц, ₽", ReportColumnKind.Money)
        });
        foreach (var month in months)
        {
            var fact = orders.Where(o => month.Covers(o.ClosedAt!.Value)).Sum(o => o.WorksTotal);
            var days = (int)(month.LastDay - month.FirstDay).TotalDays + 1;
            // Months that have not started get no actual, percent, excess or forecast.
            var past = month.FirstDay <= today;
            // The current month is extrapolated, so 100000 after 10 of 30 days gives 300000.
            // Finished months forecast their actual revenue.
            var now = past ? (long?)(month.Covers(today)
                ? (long)Math.Round((decimal)fact * days / ((today - month.FirstDay).Days + 1), MidpointRounding.AwayFromZero)
                : fact) : default;
            foreach (var (plan, names) in plans)
            {
                r.Add(MonthCaption(month), names, plan, past ? fact : null, past && plan.HasValue ? Share(fact, plan.Value) : null,
                    past && plan.HasValue ? fact - plan.Value : null, now);
            }
        }

        r.Notes.Add("Факт — выручка сервиса по работам за весь месяц по полной цене (без скидок), как в расчёте процента мастера сверх плана."
            + (wholeMonths ? "" : " Месяц — как у оклада и плана мастера в настройках: " + calendar.Current.Describe() + "."));
        r.Notes.Add("«Сверх плана» с минусом — сколько не хватает до плана. План — текущий из должности мастера (Справочники → Должности). Прогноз текущего месяца = факт на сегодня / прошедшие дни × дней в месяце.");
        return r;

        string MonthCaption(SalaryCalendar.Month month)
        {
            // The caption gets a today or yesterday prefix when the month's payment date is today
            // or yesterday.
            var tag = month.PaidOn is { } p
                ? today == p ? "сегодня, " : today == p.AddDays(-1) ? "вчера, " : "" : "";
            return tag + month.Title;
        }
    }
}
