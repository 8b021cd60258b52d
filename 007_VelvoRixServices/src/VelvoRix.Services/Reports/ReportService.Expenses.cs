/*
 * Builds the expenses-by-item report for a period. It loads expenses dated at or after start and
 * before end whose operation kind is Expense, then groups them by operation name. It emits either
 * one summary row per item or one row per expense, followed by a totals row and a note.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>Расходы по статьям за период. Корректирующие операции не выводятся — они не расходы,
    /// а исправления прошлого.</summary>
    public async Task<ReportTable> ExpensesAsync(DateTime from, DateTime to, bool byOperation)
    {
        var (start, end) = Range(from, to);
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Include loads Operation so the in-memory grouping below can read its name.
        var rows = await db.Expenses.AsNoTracking()
            .Include(e => e.Operation)
            .Where(e => e.At >= start && e.At < end && e.Operation.Kind == ExpenseOperationKind.Expense)
            .OrderBy(e => e.At)
            .ToListAsync();

        var table = new ReportTable("Расходы по статьям", Period(from, to), [new ReportColumn("Статья"), new ReportColumn("Сумма", ReportColumnKind.Money), new ReportColumn("Чек", ReportColumnKind.Money), new ReportColumn("Наличными", ReportColumnKind.Money), new ReportColumn("Операций", ReportColumnKind.Number)]);
        // The date column goes first only in per-operation mode, matching the leading date value
        // in those rows.
        if (byOperation)
            table.Columns.Insert(0, new ReportColumn("Дата", ReportColumnKind.Date));

        var totals = new[] { 0m, 0m, 0m, 0m, 0m };
        foreach (var group in rows.GroupBy(r => r.Operation.Name).OrderBy(g => g.Key))
        {
            // Cash counts only non-card amounts: 100 by card plus 50 in cash gives Сумма 150 and
            // Наличными 50.
            var values = new object?[] { group.Key, group.Sum(r => r.Amount), group.Sum(r => r.CheckAmount), group.Sum(r => r.IsCard ? 0 : r.Amount), group.Count() };
            if (byOperation)
            {
                // Per-operation rows carry a running number within the item in place of the count.
                int i = 0;
                foreach (var r in group.OrderBy(r => r.At))
                    table.Add(r.At, group.Key, r.Amount, r.CheckAmount, r.IsCard ? 0 : r.Amount, ++i);
            }
            else
                table.Add(values);
            // This skips the name in values[0], so totals[0..3] collect the sums and totals[4] the
            // count in both modes.
            for (int i = 0; i < values.Length - 1; i++)
                totals[i] += Convert.ToDecimal(values[i + 1]);
        }
        table.AddTotals("Итого", totals[0], totals[1], totals[2], totals[3], totals[4]);
        if (byOperation)
            table.Notes.Add("Корректирующие операции — не расходы, их смотрите в «Движение денег по кассам».");
        else
            table.Notes.Add("Корректирующие операции — не расходы, их смотрите в «Движение денег по кассам».");
        return table;
    }
}
