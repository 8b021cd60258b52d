/*
 * Builds the owner's report on special pay for work order executors in a period, meaning pay set
 * as a percent or a fixed amount, and compares it with the pay their position would normally give.
 * One query loads the marked executors with their employee, position, setter, work, order and car.
 * Each executor becomes one row with its normal pay, the set pay and the difference. Totals and
 * explanatory notes are added after the rows.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

/// <summary>Отчёты владельца.</summary>
public sealed partial class ReportService
{
    /// <summary>
    /// Особая оплата в нарядах за период: у кого, по какой работе и насколько она отличается
    /// от обычной.
    /// </summary>
    public async Task<ReportTable> SpecialPay(DateTime from, DateTime to)
    {
        (DateTime start, DateTime end) = Range(from, to);

        // The context is disposed when the method returns, and everything is read before that.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();

        // Only executors with PayPercent or PayAmount set are kept. Closed orders are filtered by
        // ClosedAt and all other orders by Date, with the period end exclusive.
        List<WorkOrderExecutor> marked = await db.WorkOrderExecutors.AsNoTracking()
            .Include(e => e.Employee).ThenInclude(e => e.Position)
            .Include(e => e.PaySetBy)
            .Include(e => e.WorkOrderWork).ThenInclude(w => w.WorkOrder).ThenInclude(o => o.Car)
            .Where(e => e.PayPercent != null || e.PayAmount != null)
            .Where(e => e.WorkOrderWork.WorkOrder.Status == WorkOrderStatus.Closed
                ? e.WorkOrderWork.WorkOrder.ClosedAt >= start && e.WorkOrderWork.WorkOrder.ClosedAt < end
                : e.WorkOrderWork.WorkOrder.Date >= start && e.WorkOrderWork.WorkOrder.Date < end)
            .ToListAsync();
        // The order of these columns must match the argument order of AddOrder and AddTotals
        // below.
        var table = new ReportTable("Особая оплата в нарядах", Period(from, to),
        [
            new ReportColumn("Дата", ReportColumnKind.Date),
            new ReportColumn("Наряд", ReportColumnKind.Text),
            new ReportColumn("Автомобиль", ReportColumnKind.Text),
            new ReportColumn("Работа", ReportColumnKind.Text),
            new ReportColumn("Сотрудник", ReportColumnKind.Text),
            new ReportColumn("Цена работы, ₽", ReportColumnKind.Money),
            new ReportColumn("Доля", ReportColumnKind.Percent),
            new ReportColumn("Обычно, ₽", ReportColumnKind.Money),
            new ReportColumn("Особая оплата", ReportColumnKind.Text),
            new ReportColumn("Начислено, ₽", ReportColumnKind.Money),
            new ReportColumn("Разница, ₽", ReportColumnKind.Money),
            new ReportColumn("Причина", ReportColumnKind.Text),
            new ReportColumn("Поставил(а)", ReportColumnKind.Text),
            new ReportColumn("Когда", ReportColumnKind.DateTime),
        ]);

        // Rows go by the same date the filter used, and ties are broken by work order id so one
        // order's rows stay together.
        foreach (WorkOrderExecutor executor in marked
            .OrderBy(e => e.WorkOrderWork.WorkOrder.ClosedAt ?? e.WorkOrderWork.WorkOrder.Date)
            .ThenBy(e => e.WorkOrderWork.WorkOrderId))
        {
            WorkOrderWork work = executor.WorkOrderWork;
            WorkOrder order = work.WorkOrder;
            long full = Qty.Sum(work.Quantity, work.Price);
            long share = Pct(full, executor.SharePercent);
            Position? position = executor.Employee?.Position;
            // A position whose scheme is not PercentOfWorks gets a work percent of 0.
            decimal workPercent = position is { PayScheme: PayScheme.PercentOfWorks } ? position.WorkPercent ?? 0 : 0;
            // The employee's own hourly rate comes before the position's. Null means the position
            // is not paid per hour.
            long? hourPay = position is { PayScheme: PayScheme.PerHour }
                ? executor.Employee!.HourPay ?? position.HourPay ?? 0 : null;
            // Traced example: NormHours 1500, Quantity 2000 and SharePercent 50 give 1500 × 2000 /
            // 1000 × 50 / 100 = 1500. A work without norm hours gives 0.
            long regular = work.NormHours is { } hours
                ? (long)Math.Round((decimal)hours * work.Quantity / 1000m * executor.SharePercent / 100,
                    MidpointRounding.AwayFromZero)
                : 0;
            // For per-hour pay, regular 1500 at rate 60000 gives 1500 × 60000 / 1000 = 90000.
            // Otherwise the position's work percent is applied to the share.
            long normal = hourPay is { } rate
                ? (long)Math.Round((decimal)regular * rate / 1000m, MidpointRounding.AwayFromZero)
                : Pct(share, workPercent);
            string normalText = hourPay is { } pay
                ? $"{NormHours.Format(regular)} ч × {Money.FormatRub(pay)}"
                : $"{workPercent:0.##} %";
            // PayPercent takes precedence over PayAmount. The percent is applied to the share, not
            // to the full price.
            long set = executor.PayPercent is { } percent ? Pct(share, percent) : executor.PayAmount ?? 0;

            // Closed orders show their closing day and open orders their order date, the same
            // dates the filter used.
            table.AddOrder(order.Id, order.Status == WorkOrderStatus.Closed ? order.ClosedAt!.Value.Date : order.Date.Date,
                $"№ {order.Id}{(order.Status == WorkOrderStatus.Closed ? "" : " (не проведён)")}",
                order.Car?.Title, work.Name, executor.Employee?.FullName,
                full, executor.SharePercent,
                normal, executor.PayPercent is { } percentSet ? $"{percentSet:0.##} % вместо {normalText}"
                    : $"своя сумма вместо {normalText}", set, set - normal,
                executor.PayReason, executor.PaySetBy?.FullName, executor.PaySetAt);
        }

        // Sum indexes are zero-based, so 7, 9 and 10 total the normal, the charged and the
        // difference columns.
        table.AddTotals("Итого", null, null, null, null, null, null, table.Sum(7), null,
            table.Sum(9), table.Sum(10), null, null, null);
        table.Notes.Add("Проведённые наряды — по дню проведения (так они попадают в зарплату), непроведённые — по дате наряда: в зарплату они войдут после «Провести».");
        // The per-hour remark is added only when at least one loaded executor has a PerHour
        // position.
        table.Notes.Add("«Обычно» — доля сотрудника в полной цене работы × процент его должности сейчас"
            + (marked.Any(e => e.Employee?.Position is { PayScheme: PayScheme.PerHour })
                ? " (у механика «за нормо-час» — его доля нормо-часов × его ставка)" : "")
            + ". «Разница» входит в зарплату строкой «Особая оплата». Двойной щелчок — открыть наряд.");
        return table;
    }
}
