/*
 * Builds the cash-box movement report for a day range. It loads the non-archived boxes, then every
 * non-card payment, expense and cash operation dated before the range end, because opening
 * balances come from all earlier records. For each box, plus a trailing no-box row when any record
 * lacks a box, it takes the opening balance from Analyzer.CashLedger. It then adds either one
 * summary row or one row per operation kind. The local Add writes each row and adds its money
 * cells into totalsRow at matching indexes, so every box must be added before AddTotals reads the
 * sums.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>Движение денег по кассам за период: остаток на начало, приход, расход, остаток на конец.</summary>
    public async Task<ReportTable> CashFlowAsync(DateTime from, DateTime to, bool byKind)
    {
        var (start, end) = Range(from, to);
        await using var db = await _dbFactory.CreateDbContextAsync();

        var boxes = await db.CashBoxes.AsNoTracking().Where(c => !c.IsArchived).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
        var payments = await db.Payments.AsNoTracking().Where(p => !p.IsCard && p.At < end).ToListAsync();
        var expenses = await db.Expenses.AsNoTracking().Where(e => e.At < end).ToListAsync();
        var operations = await db.CashOperations.AsNoTracking().Where(o => o.At < end).ToListAsync();

        var columns = new List<ReportColumn> { new("Касса") };
        if (byKind)
            columns.Add(new("Операция"));
        columns.AddRange(
        [
            new("На начало", ReportColumnKind.Money),
            new("Пришло", ReportColumnKind.Money),
            new("Ушло", ReportColumnKind.Money),
            new("На конец", ReportColumnKind.Money)
        ]);
        // Mirrors the column layout: in the per-kind layout index 1 is the kind column and money
        // sits at 2–5, otherwise money sits at 1–4.
        var totalsRow = byKind ? new object?[] { "Итого", "", 0m, 0m, 0m, 0m } : new object?[] { "Итого", 0m, 0m, 0m, 0m };

        // Вид наличной операции — по тому же признаку, что в ведомости сдачи кассы.
        static string Kind(PaymentKind kind) => kind switch
        {
            PaymentKind.Prepayment => "Авансы клиентов",
            PaymentKind.PrepaymentRefund => "Возвраты авансов",
            PaymentKind.WorkPayment => "Оплаты нарядов",
            _ => "Возвраты оплат"
        };

        var table = new ReportTable("Движение денег по кассам", Period(from, to), [.. columns]);

        // A null boxId selects the records that have no cash box, which is how the no-box row is
        // built.
        void AddBox(string title, long? boxId)
        {
            // Остаток на начало и деньги в пути — от той же поверки, что ведомость сдачи кассы.
            var rows = Analyzer.CashLedger.Rows([.. payments.Where(p => p.CashBoxId == boxId)],
                [.. expenses.Where(e => e.CashBoxId == boxId)], [.. operations.Where(o => o.CashBoxId == boxId)]);
            var opening = Analyzer.CashLedger.Opening(rows, start);
            decimal delivery = 0m, pickup = 0m;
            // Collection deliveries and pickups inside the period are summed on every call but
            // shown only in the per-kind view. The summary view takes its movement from the ledger
            // credits and debits instead.
            foreach (var op in operations.Where(o => o.CashBoxId == boxId && o.At >= start && o.At < end))
                if (op.Kind == CashOperationKind.CollectionDelivered) delivery += op.TotalAmount;
                else if (op.Kind == CashOperationKind.CollectionReceived) pickup += op.TotalAmount;

            // The closing balance is begin + income − outcome, for example 1 000 + 500 − 200 = 1
            // 300. Every money cell is then added into totalsRow at the same index, so totals
            // accumulate across all boxes.
            void Add(string title, decimal begin, decimal income, decimal outcome, string kind = "")
            {
                var row = new List<object?> { title };
                if (byKind) row.Add(kind);
                row.AddRange([begin, income, outcome, begin + income - outcome]);
                table.Add([.. row]);
                foreach (var (i, c) in columns.Select((c, i) => (i, c)).Where(x => x.c.Kind == ReportColumnKind.Money))
                    totalsRow[i] = Num(totalsRow[i]) + Convert.ToDecimal(row[i]);
            }

            if (byKind)
            {
                // По видам — как в ведомости: обороты наличные, доставка и приём на кассовый доход и расход.
                var turnover = new Dictionary<string, (decimal Income, decimal Outcome)>();
                // Sums income and outcome per kind label, starting from zero the first time a
                // label appears.
                void Turn(string kind, decimal income, decimal outcome)
                {
                    var t = turnover.TryGetValue(kind, out var value) ? value : (0m, 0m);
                    turnover[kind] = (t.Item1 + income, t.Item2 + outcome);
                }

                // Prepayments and work payments count as income, and their refunds as outcome. Any
                // other kind is filed under the refunds label by Kind, with zero in both
                // directions.
                foreach (var p in payments.Where(p => p.CashBoxId == boxId && !p.IsCard && p.At >= start && p.At < end))
                    Turn(Kind(p.Kind), p.Kind == PaymentKind.Prepayment || p.Kind == PaymentKind.WorkPayment ? p.Amount : 0m,
                        p.Kind is PaymentKind.PrepaymentRefund or PaymentKind.WorkRefund ? p.Amount : 0m);
                foreach (var e in expenses.Where(e => e.CashBoxId == boxId && !e.IsCard && e.At >= start && e.At < end))
                    Turn("Расходы", 0m, e.Amount);
                // Only deposits add income and only withdrawals add outcome. Collection operations
                // give zero here and appear in the separate delivery and pickup rows.
                foreach (var op in operations.Where(o => o.CashBoxId == boxId && o.At >= start && o.At < end))
                    Turn("Сдача / приём кассы", op.Kind == CashOperationKind.Deposit ? op.TotalAmount : 0,
                        op.Kind == CashOperationKind.Withdrawal ? op.TotalAmount : 0);

                // ended carries a running balance, and each kind row opens at the previous row's
                // closing. Example: opening 1 000 with advances +300 gives 1 000 → 1 300; the
                // refund, payment and refund rows stay at 1 300; expenses of 100 then give 1 300 →
                // 1 200.
                decimal ended = opening;
                // All six kinds always get a row, even with zero turnover. These labels must match
                // the ones produced by Kind and Turn, or the amounts are silently read as zero.
                foreach (var kind in new[] { "Авансы клиентов", "Возвраты авансов", "Оплаты нарядов", "Возвраты оплат", "Расходы",
                    "Сдача / приём кассы" })
                {
                    decimal income = turnover.TryGetValue(kind, out var t) ? t.Income : 0m;
                    decimal outcome = turnover.TryGetValue(kind, out var k) ? k.Outcome : 0m;
                    Add(title, ended, income, outcome, kind);
                    ended += income - outcome;
                }
                // Delivery and pickup rows appear only when non-zero, and they come after the six
                // kinds, continuing the same running balance.
                if (delivery != 0m)
                {
                    Add(title, ended, delivery, 0m, "Доставка");
                    ended += delivery;
                }
                if (pickup != 0m)
                {
                    Add(title, ended, 0m, pickup, "Приём");
                    ended -= pickup;
                }
                return;
            }

            // The summary view uses one row per box: the ledger opening, then the ledger credits
            // and debits between start and end.
            Add(title, opening, Analyzer.CashLedger.Credits(rows, start, end), Analyzer.CashLedger.Debits(rows, start, end));
        }

        foreach (var box in boxes)
            AddBox(box.Name, box.Id);
        // The no-box row is added if any loaded record before the range end has no box, even when
        // none of its turnover falls inside the period.
        if (payments.Any(p => p.CashBoxId == null) || expenses.Any(e => e.CashBoxId == null) || operations.Any(o => o.CashBoxId == null))
            AddBox("Без кассы", null);

        // По видам остатки на начало и на конец не складываются — итог только по оборотам.
        if (!byKind)
            table.AddTotals(["Итого", Num(totalsRow[1]), Num(totalsRow[2]), Num(totalsRow[3]), Num(totalsRow[4])]);
        else
            table.AddTotals(["Итого", "", null, Num(totalsRow[3]), Num(totalsRow[4]), null]);
        if (byKind)
            table.Notes.Add("Каждый вид — отдельно: наличные, доставка, приём. Наличные суммы банковского терминала в кассу не входят.");
        else
            table.Notes.Add("Остаток на начало — по бухгалтерским оборотам: оплаты и авансы, возвраты, расходы, доставка и приём денег в пути. " +
                            "«Пришло» и «Ушло» — наличные за период. Наличные суммы банковского терминала в кассу не входят.");
        return table;
    }
}
