/*
 * Builds the salary sheet and the salary breakdown as report tables from one period view fetched
 * from `_salary`, and holds shared helpers for product loading, sorting, the summary overload and
 * stock flow. Both salary reports call `PeriodAsync` for the same dates and share a subtitle. The
 * sheet folds each employee's lines into one row per line kind. The breakdown lists every line on
 * its own row, linking rows that carry a work order.
 */
namespace VelvoRix.Services.Reports;

using System.Globalization;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

/// <summary>Все отчёты. Каждый строит <see cref="ReportTable"/> — а как его печатать и выгружать,
/// решает интерфейс.</summary>
public sealed partial class ReportService
{
    private static readonly TimeSpan LaterContact = TimeSpan.FromDays(7);

    /// <summary>Зарплатная ведомость за период: строка за сотрудником, начисления по видам — разными
    /// колонками, выплаты за период и долг на конец.</summary>
    public async Task<ReportTable> SalarySheetAsync(DateTime from, DateTime to)
    {
        var view = await _salary.PeriodAsync(from, to);
        // Column indices matter below: 0 is the employee, 1 is the position, and 2 through 11 are
        // money columns in the order they are declared here.
        var table = new ReportTable("Зарплата: ведомость", SalarySubtitle(view),
            new ReportColumn("Сотрудник"), new ReportColumn("Должность"),
            new ReportColumn("Работы, ₽", ReportColumnKind.Money),
            new ReportColumn("Особая оплата, ₽", ReportColumnKind.Money),
            new ReportColumn("Доплата до минимума, ₽", ReportColumnKind.Money),
            new ReportColumn("Оклад, ₽", ReportColumnKind.Money),
            new ReportColumn("% сверх плана, ₽", ReportColumnKind.Money),
            new ReportColumn("% с запчастей, ₽", ReportColumnKind.Money),
            new ReportColumn("Удержания, ₽", ReportColumnKind.Money),
            new ReportColumn("Начислено, ₽", ReportColumnKind.Money),
            new ReportColumn("Выплачено за период, ₽", ReportColumnKind.Money),
            new ReportColumn("Долг на конец периода, ₽", ReportColumnKind.Money));

        foreach (var row in view.Rows)
        {
            // Sums all lines of one kind and turns a zero total into null, so the cell stays
            // empty. For example, lines of 500 and −500 give 0, which shows as a blank cell.
            long? Amount(SalaryLineKind kind)
            {
                var sum = row.Lines.Where(l => l.Kind == kind).Sum(l => l.Amount);
                return sum == 0 ? null : sum;
            }

            // The arguments must follow the column order in the header, or values land under the
            // wrong captions.
            table.Add(row.Employee.FullName, row.Terms.PositionName,
                Amount(SalaryLineKind.Works), Amount(SalaryLineKind.SpecialPay),
                Amount(SalaryLineKind.ShiftMinimum), Amount(SalaryLineKind.Salary),
                Amount(SalaryLineKind.RevenueBonus), Amount(SalaryLineKind.PartsBonus),
                Amount(SalaryLineKind.ShortageDeduction),
                row.Total, row.PaidInPeriod, row.DebtAtEnd);
        }

        // The label goes in column 0 and null skips the position column. Every money column from 2
        // to 11 is summed, so these indices must change if columns are added or moved.
        table.AddTotals("Итого", null, table.Sum(2), table.Sum(3), table.Sum(4), table.Sum(5), table.Sum(6),
            table.Sum(7), table.Sum(8), table.Sum(9), table.Sum(10), table.Sum(11));
        // The per-hour wording goes into the note only when at least one employee in the period is
        // paid by the hour.
        var hours = view.Rows.Any(r => r.Terms.Scheme == PayScheme.PerHour);
        table.Notes.Add("Как на странице «Зарплата»: механикам — % с их доли работ по полной цене" +
                        (hours ? " (или их доля нормо-часов × ставка за час)" : "") +
                        " и доплата до минимума за смены по графику; мастерам — оклад по дням, % с выручки " +
                        "сверх плана и % с дохода от запчастей.");
        table.Notes.Add("«Особая оплата» — свой процент или своя сумма за отдельные работы в нарядах, " +
                        "разница с обычной оплатой; подробно — отчёт «Особая оплата в нарядах».");
        table.Notes.Add("Долг на конец периода = всё начисленное с начала работы программы − все выплаты " +
                        "и авансы. Отрицательный — сотрудник получил больше.");
        return table;
    }

    /// <summary>«Зарплата: расшифровка» — что пошло в ведомость: каждая строка начислений по дням.
    /// Двойной щелчок по строке с нарядом открывает наряд.</summary>
    public async Task<ReportTable> SalaryDetailsAsync(DateTime from, DateTime to)
    {
        var view = await _salary.PeriodAsync(from, to);
        var table = new ReportTable("Зарплата: расшифровка", SalarySubtitle(view),
            new ReportColumn("Сотрудник"), new ReportColumn("Вид"), new ReportColumn("День", ReportColumnKind.Date),
            new ReportColumn("Расшифровка"), new ReportColumn("База, ₽", ReportColumnKind.Money),
            new ReportColumn("%", ReportColumnKind.Percent), new ReportColumn("Сумма, ₽", ReportColumnKind.Money));
        foreach (var row in view.Rows)
            foreach (var line in row.Lines)
            {
                // The base is left empty for hour-based lines (`Hours` not null), since their
                // amount does not come from a money base. The array order matches the seven
                // columns.
                object?[] values = [row.Employee.FullName, line.KindCaption, line.Day, line.Text,
                    line.Hours is null ? line.Base : null, line.Percent, line.Amount];
                // Rows tied to a work order are added through `AddOrder`, which is what the
                // double-click note relies on. Other lines are added as plain rows.
                if (line.WorkOrderId is { } order) table.AddOrder(order, values);
                else table.Add(values);
            }
        // Only the Amount column (index 6) is totalled. Columns 1 to 5 get nulls.
        table.AddTotals("Итого", null, null, null, null, null, table.Sum(6));
        table.Notes.Add("Двойной щелчок по строке с нарядом открывает наряд.");
        return table;
    }

    /// <summary>Шапка отчётов по зарплате.</summary>
    private static string SalarySubtitle(SalaryPeriodView view) =>
        "За " + view.Caption + (!view.IsUnfinished ? ""
            : view.AccruedTill < view.From ? " (период ещё не начался)"
            : $" (начислено по {view.AccruedTill:dd.MM.yyyy} — по сегодня)");

    /// <summary>Товары отчёта — includeDeleted, чтобы в истории отображались удалённые позиции.</summary>
    private static async Task<Dictionary<int, Product>> ProductsAsync(AppDbContext db, IEnumerable<int> ids)
    {
        // `Distinct` drops repeated ids, and `ToList` gives the query a fixed collection for
        // `Contains`.
        var list = ids.Distinct().ToList();
        // `IgnoreQueryFilters` brings back products the default filters would hide, and
        // `AsNoTracking` keeps the read-only entities out of the change tracker. Unit and group
        // are loaded with each product for the report columns.
        return await db.Products.IgnoreQueryFilters().AsNoTracking().Include(p => p.Unit).Include(p => p.ProductGroup)
            .Where(p => list.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
    }

    /// <summary>Сортировка по наименованию, затем по артикулу.</summary>
    private static IOrderedEnumerable<T> ByName<T>(IEnumerable<T> rows, Func<T, Product> product) =>
        rows.OrderBy(r => product(r).Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => product(r).Article, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Сводка за период.</summary>
    public Task<SummaryFigures> SummaryAsync(DateTime from, DateTime to,
        (DateTime From, DateTime To)? before = null) => SummaryAsync(from, to, true, before);

    /// <summary>Изменение остатка по позиции за период.</summary>
    private sealed record Flow(long Opening, long Receipt, long Sold, long WrittenOff, long Returned, long Inventory)
    {
        /// <summary>
        /// Inventory is added as a signed adjustment. For example, 10 opening + 5 received − 3 sold
        /// − 1 written off − 0 returned + (−2) inventory gives 9.
        /// </summary>
        public long Closing => Opening + Receipt - Sold - WrittenOff - Returned + Inventory;
    }
}
