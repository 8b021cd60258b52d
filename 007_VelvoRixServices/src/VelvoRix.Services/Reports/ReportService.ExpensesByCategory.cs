/*
 * Builds the expense report for a period from the cash operations table, either as one row per
 * expense operation or grouped by expense category. One base query of non-cancelled operations in
 * the period feeds two fetches: expense rows for the table, and other cash payouts summed by kind
 * into a note under it. A separate helper sums part costs per work order for other reports.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    // Отчёт по расходам за период — по статьям либо по операциям.
    public async Task<ReportTable> ExpensesAsync(DateTime from, DateTime to, bool byOperation)
    {
        var (start, end) = Range(from, to);

        // The context is disposed when the method returns, so both queries on operations must
        // finish before then.
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // Глобальные фильтры сняты: отменённые операции отсекаются здесь,
        // конец периода в выборку не входит.
        var operations = ctx.CashOperations.IgnoreQueryFilters().AsNoTracking()
            .Where(o => !o.IsCanceled && o.Date >= start && o.Date < end);

        // Date then Id gives a stable order when several operations share a timestamp.
        var list = await operations
            .Where(o => o.Kind == CashOperationKind.Expense)
            .Include(o => o.ExpenseCategory)
            .Include(o => o.CashAccount)
            .Include(o => o.Employee)
            .OrderBy(o => o.Date).ThenBy(o => o.Id)
            .ToListAsync();

        // Expense amounts are summed and then negated so they print as positive figures; each row
        // and group negates its own amount the same way.
        var total = -list.Sum(o => o.Amount);
        ReportTable table;

        if (byOperation)
        {
            table = new ReportTable(
                "Расходы по операциям",
                Period(from, to),
                new ReportColumn("Дата", ReportColumnKind.DateTime),
                new ReportColumn("Статья", ReportColumnKind.Text),
                new ReportColumn("Касса", ReportColumnKind.Text),
                new ReportColumn("Сотрудник", ReportColumnKind.Text),
                new ReportColumn("Комментарий", ReportColumnKind.Text),
                new ReportColumn("Сумма, ₽", ReportColumnKind.Money));

            // Operations with no category are shown under a fallback name, not dropped.
            foreach (var o in list)
                table.Add(o.Date, NameOr(o.ExpenseCategory?.Name, "Без статьи"), o.CashAccount?.Name,
                    o.Employee?.FullName, o.Comment, -o.Amount);

            table.AddTotals("Итого", null, null, null, null, total);
        }
        else
        {
            table = new ReportTable(
                "Расходы по статьям",
                Period(from, to),
                new ReportColumn("Статья расходов", ReportColumnKind.Text),
                new ReportColumn("Операций", ReportColumnKind.Number),
                new ReportColumn("Сумма, ₽", ReportColumnKind.Money),
                new ReportColumn("Доля", ReportColumnKind.Percent));

            // Статьи без расходов за период не печатаются.
            foreach (var group in list
                .GroupBy(o => NameOr(o.ExpenseCategory?.Name, "Без статьи"))
                .OrderByDescending(g => g.Sum(o => -o.Amount)))
            {
                // Groups come from the display name, sorted by descending positive sum, so the
                // largest category comes first.
                var sum = -group.Sum(o => o.Amount);
                table.Add(group.Key, group.Count(), sum, Share(sum, total));
            }

            // Column 1 is the operation-count column. When total is 0 the share column stays empty
            // instead of showing 100.
            table.AddTotals("Итого", table.Sum(1), total, total == 0 ? null : 100m);
        }

        // Остальные выплаты из кассы — отдельной строкой в примечаниях, чтобы
        // в списке расходов остался только расход.
        var others = await operations
            .Where(o => o.Kind == CashOperationKind.Withdrawal || o.Kind == CashOperationKind.SupplierPayment
                || o.Kind == CashOperationKind.SalaryPayout || o.Kind == CashOperationKind.SalaryAdvance)
            .Select(o => new { o.Kind, o.Amount })
            .ToListAsync();

        // Sums over the already loaded list, with no further database call. Kinds that have no
        // operations give 0.
        long OthersSum(params CashOperationKind[] kinds) =>
            others.Where(o => kinds.Contains(o.Kind)).Sum(o => o.Amount);

        table.Notes.Add(
            "Кроме расходов по статьям, за период: выплаты зарплаты и авансы — "
            + Money.FormatRub(OthersSum(CashOperationKind.SalaryPayout, CashOperationKind.SalaryAdvance))
            + "; оплата поставщикам — " + Money.FormatRub(OthersSum(CashOperationKind.SupplierPayment))
            + "; изъятия денег — " + Money.FormatRub(OthersSum(CashOperationKind.Withdrawal)) + ".");

        return table;
    }

    /// <summary>Стоимость запчастей по каждой заявке.</summary>
    private static async Task<Dictionary<int, long>> PartsCostByOrderAsync(IEnumerable<int> orderIds, AppDbContext db)
    {
        // The ids are copied to a list so the query's Contains filter receives a fixed set. An
        // empty input gives an empty dictionary.
        var ids = orderIds.ToList();

        // Orders without parts get no key at all. A null cost counts as 0, so parts costing 500
        // and null total 500.
        return await db.WorkOrderParts.AsNoTracking()
            .Where(p => ids.Contains(p.WorkOrderId))
            .GroupBy(p => p.WorkOrderId)
            .Select(g => new { g.Key, Cost = g.Sum(p => p.Cost ?? 0L) })
            .ToDictionaryAsync(x => x.Key, x => x.Cost);
    }
}
