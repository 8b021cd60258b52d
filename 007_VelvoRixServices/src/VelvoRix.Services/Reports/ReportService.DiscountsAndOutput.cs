/*
 * Builds two report tables from posted work orders in a date range: discounts given, and
 * mechanics' output. Each method opens its own database context from the factory and loads orders
 * through PostedOrdersAsync. It then shapes rows and a totals row into a ReportTable. Optional
 * norm-hour columns are added through HoursColumn, with matching cells from Cell, so headers and
 * values stay aligned. Rows and totals pass values in column order, and totals sum earlier rows by
 * column index.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Отчёты из журнала нарядов. Считаются по проведённым нарядам (<c>ClosedAt</c>) —
/// всё остальное живёт в черновике и в итогах не стоит.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Скидки: по нарядам (option 0), по клиентам (1) или по мастерам (2).</summary>
    public async Task<ReportTable> DiscountsAsync(DateTime from, DateTime to, int option)
    {
        (DateTime start, DateTime end) = Range(from, to);
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();

        // Только наряды, в которых скидка правда была.
        List<WorkOrder> orders = (await PostedOrdersAsync(db, start, end, false))
            .Where(o => o.WorksDiscountAmount > 0 || o.PartsDiscountAmount > 0)
            .ToList();

        // Only 0 gives the per-order layout. Every other value goes to the grouped layout below.
        if (option == 0)
        {
            ReportTable table = new("Скидки по нарядам", Period(from, to),
                new ReportColumn("№ наряда", ReportColumnKind.Number),
                new ReportColumn("Проведён", ReportColumnKind.DateTime),
                new ReportColumn("Клиент", ReportColumnKind.Text),
                new ReportColumn("Мастер", ReportColumnKind.Text),
                new ReportColumn("Скидка на работы", ReportColumnKind.Text),
                new ReportColumn("Скидка на запчасти", ReportColumnKind.Text),
                new ReportColumn("На работы, ₽", ReportColumnKind.Money),
                new ReportColumn("На запчасти, ₽", ReportColumnKind.Money),
                new ReportColumn("Сумма без скидки, ₽", ReportColumnKind.Money),
                new ReportColumn("Скидка, ₽", ReportColumnKind.Money));

            // The count of money arguments must match the four Money columns. Totals read them
            // back by index 6–9.
            foreach (WorkOrder o in orders)
            {
                table.AddOrder(o.Id, o.Id, o.ClosedAt, o.Client?.Name, o.Master?.FullName,
                    WorkOrderMath.DiscountText(o.WorksDiscountPercent, o.WorksDiscountAmount),
                    WorkOrderMath.DiscountText(o.PartsDiscountPercent, o.PartsDiscountAmount),
                    WorksDiscount(o), PartsDiscount(o), o.WorksTotal + o.PartsTotal, o.DiscountTotal);
            }

            // The order count goes in column 2, under the client header. Columns 6–9 sum the
            // per-order amounts already added.
            table.AddTotals("Итого", null, $"{orders.Count} шт.", null, null, null,
                table.Sum(6), table.Sum(7), table.Sum(8), table.Sum(9));
            table.Notes.Add("Учтены проведённые наряды — по дате проведения. Мастер — кто открыл наряд. Скидки на зарплату не влияют: проценты считаются с полной цены.");
            return table;
        }

        // Only 1 groups by client, so 2 and any other non-zero option group by master.
        bool byClient = option == 1;
        ReportTable grouped = new(byClient ? "Скидки по клиентам" : "Скидки по мастерам", Period(from, to),
            new ReportColumn(byClient ? "Клиент" : "Мастер", ReportColumnKind.Text),
            new ReportColumn("Нарядов со скидкой", ReportColumnKind.Number),
            new ReportColumn("Сумма без скидки, ₽", ReportColumnKind.Money),
            new ReportColumn("Скидка, ₽", ReportColumnKind.Money),
            new ReportColumn("Скидка в среднем", ReportColumnKind.Percent));

        // Groups are ordered so the largest total discount comes first. GroupOf turns the client
        // or master name into the group key.
        foreach (var g in orders
                     .GroupBy(o => byClient ? GroupOf(o.Client?.Name) : GroupOf(o.Master?.FullName))
                     .OrderByDescending(g => g.Sum(o => o.DiscountTotal)))
        {
            // The base is the price before discount, summed over works and parts for every order
            // in the group.
            long original = g.Sum(o => o.WorksTotal + o.PartsTotal);
            grouped.Add(g.Key, g.Count(), original, g.Sum(o => o.DiscountTotal), Share(g.Sum(o => o.DiscountTotal), original));
        }

        // The average in the totals row is taken from the summed columns, so it is weighted by
        // amount. For example, groups at 100 of 1000 and 500 of 2000 give 600 of 3000, which is
        // 20% rather than the 17.5% mean of 10% and 25%.
        grouped.AddTotals("Итого", grouped.Sum(1), grouped.Sum(2), grouped.Sum(3), Share(grouped.Sum(3), grouped.Sum(2)));
        grouped.Notes.Add("Учтены проведённые наряды — по дате проведения. Мастер — кто открыл наряд. Скидки на зарплату не влияют: проценты считаются с полной цены.");
        return grouped;
    }

    /// <summary>Процент от суммы с округлением от нуля.</summary>
    private static long Pct(long amount, decimal percent)
        => (long)Math.Round(amount * percent / 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns zero or one column. It is spread into the column list, and Cell must use the same
    /// flag so every row has as many cells as the header.
    /// </summary>
    private static IEnumerable<ReportColumn> HoursColumn(bool shown) => shown
        ? [new ReportColumn("Нормо-часы", ReportColumnKind.Hours)]
        : [];

    /// <summary>Ячейка необязательной колонки: пусто, если колонки в отчёте нет.</summary>
    private static IEnumerable<object?> Cell(bool shown, object? value) => shown ? [value] : [];

    /// <summary>Выработка механиков: по сотрудникам или по работам, в зависимости от <paramref name="byWork"/>.</summary>
        /// <returns>Выработка механиков — по работам или по механикам.</returns>
    public async Task<ReportTable> OutputAsync(DateTime from, DateTime to, bool byWork)
    {
        (DateTime start, DateTime end) = Range(from, to);
        // Unlike the discount report, orders are loaded with the flag set to true.
        await using AppDbContext db = await _dbFactory.CreateDbContextAsync();

        List<WorkOrder> orders = await PostedOrdersAsync(db, start, end, true);
        // Global query filters are bypassed, so an executor id still resolves to a name and
        // position even if a filter would hide that employee.
        Dictionary<int, Employee> employees = await db.Employees
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Include(e => e.Position)
            .ToDictionaryAsync(e => e.Id);

        // Одна строка — доля одного исполнителя в одной работе. Работа без исполнителей
        // идёт одной строкой без сотрудника.
        List<(int? Id, int OrderId, DateTime Date, string Work, long Qty, long Out, long Hours)> shares = orders
            .SelectMany(o => o.Works.SelectMany(w =>
            {
                // The full price of the work is used, with no discount, and is split among
                // executors below.
                long sum = Qty.Sum(w.Quantity, w.Price);
                // Norm hours default to 0 when missing. They are multiplied by quantity, divided
                // by 1000 and rounded away from zero.
                long hours = (long)Math.Round((decimal)(w.NormHours ?? 0) * w.Quantity / 1000,
                    MidpointRounding.AwayFromZero);
                // The catalog work's name takes precedence over the name stored on the order line.
                string name = w.Work?.Name ?? w.Name;

                // A work with no executors keeps its whole amount and hours under a null employee
                // id. Its output still counts toward the total and the shares.
                if (w.Executors.Count == 0)
                    return [((int?)null, o.Id, o.ClosedAt!.Value.Date, name, w.Quantity, sum, hours)];

                // Each executor gets Pct of the amount and the same percentage of the hours,
                // rounded separately. For example, 1000 at 40% gives 400.
                return w.Executors.Select(e => ((int?)e.EmployeeId, o.Id, o.ClosedAt!.Value.Date, name,
                    w.Quantity, Pct(sum, e.SharePercent), (long)Math.Round(hours * e.SharePercent / 100,
                        MidpointRounding.AwayFromZero)));
            }))
            .ToList();

        // The total includes rows with no executor, and the "Доля" column and the 100% in the
        // totals row use it as their base.
        long total = shares.Sum(s => s.Out);
        // Колонка нормо-часов — только если часы есть хотя бы у одной работы: наряды, оформленные по ценам, часов не имеют.
        bool byHours = shares.Any(s => s.Hours > 0);
        // The position in StaffOrder's ordering becomes a sort rank per employee id. Place uses it
        // to order rows.
        Dictionary<int, int> places = StaffOrder.ByPosition(employees.Values).Select((e, place) => (e.Id, place))
            .ToDictionary(x => x.Id, x => x.place);

        ReportTable table;
        if (byWork)
        {
            table = new("Выработка по работам", Period(from, to),
                [new ReportColumn("Сотрудник", ReportColumnKind.Text),
                 new ReportColumn("Работа", ReportColumnKind.Text),
                 new ReportColumn("Количество", ReportColumnKind.Quantity),
                 .. HoursColumn(byHours),
                 new ReportColumn("Нарядов", ReportColumnKind.Number),
                 new ReportColumn("Выработка, ₽", ReportColumnKind.Money)]);

            // Rows are per employee and work name. The order count is the number of share rows in
            // the group. Rows are sorted by staff rank, then by name ignoring case, then by
            // output, highest first.
            foreach (var r in shares
                         .GroupBy(s => (s.Id, s.Work))
                         .Select(g => (g.Key.Id, Name: EmployeeName(g.Key.Id), g.Key.Work, Qty: g.Sum(s => s.Qty),
                             Hours: g.Sum(s => s.Hours), Orders: g.Count(), Out: g.Sum(s => s.Out)))
                         .OrderBy(r => Place(r.Id))
                         .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(r => r.Out))
            {
                table.Add([r.Name, r.Work, r.Qty, .. Cell(byHours, r.Hours),
                    r.Orders, r.Out]);
            }

            // The order count here is the number of orders that have at least one work, not a sum
            // of the rows.
            table.AddTotals(["Итого", null, null, .. Cell(byHours, shares.Sum(s => s.Hours)),
                orders.Count(o => o.Works.Count > 0), total]);
        }
        else
        {
            table = new("Выработка механиков", Period(from, to),
                [new ReportColumn("Сотрудник", ReportColumnKind.Text),
                 new ReportColumn("Должность", ReportColumnKind.Text),
                 new ReportColumn("Нарядов", ReportColumnKind.Number),
                 new ReportColumn("Работ", ReportColumnKind.Number),
                 .. HoursColumn(byHours),
                 new ReportColumn("Дней с работами", ReportColumnKind.Number),
                 new ReportColumn("Выработка, ₽", ReportColumnKind.Money),
                 new ReportColumn("В среднем за день, ₽", ReportColumnKind.Money),
                 new ReportColumn("Доля", ReportColumnKind.Percent)]);

            // Rows sort by staff rank, then by output, highest first. The null-employee group and
            // unknown ids get int.MaxValue and come last.
            foreach (var r in shares.GroupBy(s => s.Id).OrderBy(g => Place(g.Key))
                         .ThenByDescending(g => g.Sum(s => s.Out)))
            {
                // Dates are the day of posting, so several orders on one day count as one working
                // day.
                int days = r.Select(s => s.Date).Distinct().Count();
                long output          = r.Sum(s => s.Out);

                // Orders are distinct order ids, and works are share rows. The daily average uses
                // integer division, so 1000 over 3 days gives 333.
                table.Add([EmployeeName(r.Key),
                    r.Key is int id ? employees.GetValueOrDefault(id)?.Position?.Name : null,
                    r.Select(s => s.OrderId).Distinct().Count(), r.Count(),
                    .. Cell(byHours, r.Sum(s => s.Hours)),
                    days, output, days == 0 ? null : (long?)(output / days), Share(output, total)]);
            }

            // table.Sum(3) adds up the works column. The days and average cells stay empty. The
            // share is 100% unless there was no output at all.
            table.AddTotals(["Итого", null, orders.Count(o => o.Works.Count > 0), table.Sum(3),
                .. Cell(byHours, shares.Sum(s => s.Hours)), null, total, null, total == 0 ? null : (decimal?)100]);
        }

        // The sentence about norm hours is added only when the hours column is present.
        table.Notes.Add(
            "Учтены проведённые наряды — по дате проведения. Выработка — доля исполнителя в каждой работе по полной цене (скидки не уменьшают), как база зарплаты механика." +
            (byHours ? " Нормо-часы — его доля часов работ (наряды, оформленные по ценам, часов не имеют)." : ""));
        return table;

        // Used for sorting. A null id or an id missing from the staff ordering ranks after
        // everyone else.
        int Place(int? employeeId)
            => employeeId is int key && places.TryGetValue(key, out int place) ? place : int.MaxValue;

        // Returns null for the group with no executor and for ids with no loaded employee.
        string? EmployeeName(int? employeeId)
            => employeeId is int key ? employees.GetValueOrDefault(key)?.FullName : null;
    }
}
