using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Отчёты: сервис выводит данные, табличка готова к печати и выгрузке, колонки — по типу значения.
/// Каждый метод работает с короткоживущим контекстом: отчёт открывают раз и читают в случайный момент,
/// отдавать ему чужой долгоживущий контекст нельзя — тот может уйти в Dispose во время чтения.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Динамика по кассам за период: остаток на начало, пришло, ушло, на конец.
    /// Пришло и ушло — не только оплаты, но и перемещения между кассами: иначе смена кассы по наряду
    /// выглядела бы расходом без прихода, как будто деньги исчезли.
    /// С <paramref name="byKind"/> — приход и расход по видам операций за период, по кассам.</summary>
    public async Task<ReportTable> CashbookByPeriodAsync(DateTime from, DateTime to, bool byKind)
    {
        // start and end bound a half-open range. The queries below keep Date >= start and Date <
        // end.
        var (start, end) = Range(from, to);
        if (!byKind)
        {
            var table = new ReportTable("Движение денег по кассам", Period(from, to),
                new ReportColumn("Касса", ReportColumnKind.Text),
                new ReportColumn("Вид", ReportColumnKind.Text),
                new ReportColumn("На начало, ₽", ReportColumnKind.Money),
                new ReportColumn("Пришло, ₽", ReportColumnKind.Money),
                new ReportColumn("Ушло, ₽", ReportColumnKind.Money),
                new ReportColumn("На конец, ₽", ReportColumnKind.Money));

            foreach (var row in await _money.PeriodAsync(from, to))
                table.Add(row.Account.Name, AuditFormatter.EnumCaption(row.Account.Type),
                    row.Opening, row.In, row.Out, row.Closing);

            // null leaves the "Вид" column empty on the totals row.
            table.AddTotals("Итого", null, table.Sum(2), table.Sum(3), table.Sum(4), table.Sum(5));
            table.Notes.Add("Пришло и ушло — все движения, включая перемещения между кассами "
                            + "(в итоге по всем кассам они взаимно гасятся). Удалённые операции не учитываются.");
            return table;
        }
        else
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Canceled payments and canceled operations are left out of both lists.
            var payments = await db.Payments.AsNoTracking()
                .Where(p => !p.IsCanceled && p.CashAccountId != null && p.Date >= start && p.Date < end)
                .Select(p => new { p.CashAccountId, p.Kind, p.Amount }).ToListAsync();
            var operations = await db.CashOperations.AsNoTracking()
                .Where(o => !o.IsCanceled && o.Date >= start && o.Date < end)
                .Select(o => new { o.CashAccountId, o.Kind, o.Amount }).ToListAsync();
            // IgnoreQueryFilters also loads accounts hidden by query filters, so operations on
            // them still show the account's name.
            var accounts = await db.CashAccounts.AsNoTracking().IgnoreQueryFilters()
                .ToDictionaryAsync(a => a.Id);

            // Приход — Amount > 0, расход — Amount < 0.
            var rows = payments.Select(p => (p.CashAccountId, Kind: PaymentCaption(p.Kind), p.Amount))
                .Concat(operations.Select(o => (o.CashAccountId, Kind: AuditFormatter.EnumCaption(o.Kind), o.Amount)))
                .ToList();

            var table = new ReportTable("Движение денег по видам операций", Period(from, to),
                new ReportColumn("Касса", ReportColumnKind.Text),
                new ReportColumn("Вид операции", ReportColumnKind.Text),
                new ReportColumn("Операций", ReportColumnKind.Number),
                new ReportColumn("Пришло, ₽", ReportColumnKind.Money),
                new ReportColumn("Ушло, ₽", ReportColumnKind.Money));

            // Accounts without a cashbox are listed last because false sorts before true. The rest
            // are sorted by account type, then by name ignoring case. An id missing from the
            // dictionary falls back to "Касса № id" so the row still sorts and prints.
            foreach (var account in rows.GroupBy(r => r.CashAccountId)
                         .OrderBy(g => g.Key == null)
                         .ThenBy(g => g.Key != null && accounts.TryGetValue(g.Key.Value, out var a) ? a.Type : 0)
                         .ThenBy(g => g.Key != null && accounts.TryGetValue(g.Key.Value, out var a) ? a.Name
                             : $"Касса № {g.Key}", StringComparer.CurrentCultureIgnoreCase))
            {
                var name = account.Key == null ? "Безнал (вне касс)"
                    : accounts.GetValueOrDefault(account.Key.Value)?.Name ?? $"Касса № {account.Key}";
                // Expenses are stored as negative amounts. The minus sign makes the "Ушло" column
                // a positive number, for example −500 and −200 show as 700.
                foreach (var kind in account.GroupBy(r => r.Kind).OrderBy(k => k.Key, StringComparer.CurrentCultureIgnoreCase))
                    table.Add(name, kind.Key, kind.Count(),
                        kind.Where(i => i.Amount > 0).Sum(i => i.Amount),
                        -kind.Where(i => i.Amount < 0).Sum(i => i.Amount));
                // The group row repeats the kind rows' rule over all of the account's rows, so its
                // count and sums match those rows added together.
                table.AddGroup($"Итого: {name}", null, account.Count(),
                    account.Where(i => i.Amount > 0).Sum(i => i.Amount),
                    -account.Where(i => i.Amount < 0).Sum(i => i.Amount));
            }

            table.AddTotals("Итого по всем", null, table.Sum(2), table.Sum(3), table.Sum(4));
            table.Notes.Add("«Безнал (вне касс)» — оплаты поставщикам безналом: они записаны для сверки, но в остатки касс не входят. "
                            + "Зачёт аванса в наряд деньги не двигает и здесь не показан. Остатки на начало и конец — в «Итоги по кассам».");
            return table;
        }
    }
}
