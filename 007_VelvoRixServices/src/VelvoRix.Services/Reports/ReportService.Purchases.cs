/*
 * Builds a purchases report for a date range, either one row per posted receipt or one row per
 * supplier. Posted receipts in the range are loaded with their supplier and lines; then
 * non-canceled supplier payments tied to those receipts are fetched and reduced to receipt id,
 * paid amount and a cash flag. The per-receipt branch shows what was paid against each receipt.
 * The per-supplier branch also loads non-canceled supplier returns in the range and subtracts them
 * from the invoiced totals. Both branches end with a totals row and explanatory notes.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>
    /// Закупки за период: в разрезе приходов или в разрезе поставщиков.
    /// В разрезе приходов:
    /// - номер и дата прихода;
    /// - поставщик;
    /// - номер документа поставщика;
    /// - сумма по накладной;
    /// - сколько отдали за этот приход, и как - наличными или безналом.
    /// В разрезе поставщиков:
    /// - сколько по приходам всего (сумма по накладным);
    /// - сколько оплачено наличными, сколько безналом;
    /// - сколько было возвращено поставщику - иначе сумма закупок выглядит
    ///   больше, чем реально оплачено.
    /// </summary>
    public async Task<ReportTable> PurchasesAsync(DateTime from, DateTime to, bool byReceipt)
    {
        // Both queries treat these bounds as a half-open interval: start is included, end is
        // excluded.
        var (start, end) = Range(from, to);

        await using var db = await _dbFactory.CreateDbContextAsync();

        // IgnoreQueryFilters bypasses any global filters on receipts, so only IsPosted and the
        // date range decide which receipts appear.
        var receipts = await db.Receipts.IgnoreQueryFilters().AsNoTracking()
            .Include(r => r.Supplier)
            .Include(r => r.Lines)
            .Where(r => r.IsPosted && r.Date >= start && r.Date < end)
            .OrderBy(r => r.Date).ThenBy(r => r.Id)
            .ToListAsync();

        var ids = receipts.Select(r => r.Id).ToList();

        // Payments are matched by receipt id, not by date, so a payment made outside the period
        // still counts for a receipt inside it. Amount is negated, so a payment stored as -5000
        // becomes Paid = 5000. A payment with a cash account counts as cash; any other payment
        // counts as non-cash.
        var outs = await db.CashOperations.AsNoTracking()
            .Where(o => !o.IsCanceled
                && o.Kind == CashOperationKind.SupplierPayment
                && o.ReceiptId != null && ids.Contains(o.ReceiptId.Value))
            .Select(o => new { ReceiptId = o.ReceiptId.Value, Paid = -o.Amount, Cash = o.CashAccountId != null })
            .ToListAsync();

        ReportTable table;

        if (byReceipt)
        {
            table = new ReportTable("Закупки по приходам", Period(from, to),
                new ReportColumn("Дата", ReportColumnKind.Date),
                new ReportColumn("Приход №", ReportColumnKind.Number),
                new ReportColumn("Поставщик"),
                new ReportColumn("№ документа поставщика"),
                new ReportColumn("Позиций", ReportColumnKind.Number),
                new ReportColumn("Сумма по накладной, ₽", ReportColumnKind.Money),
                new ReportColumn("Оплата"),
                new ReportColumn("Отдали, ₽", ReportColumnKind.Money));

            foreach (var receipt in receipts)
            {
                // A receipt with no matching payments gets a paid sum of 0, not an empty cell.
                table.Add(
                    receipt.Date,
                    receipt.Id,
                    receipt.Supplier?.Name,
                    receipt.SupplierDocNumber,
                    receipt.Lines.Count,
                    ReceiptTotal(receipt),
                    receipt.PaymentMethod is { } payment ? AuditFormatter.EnumCaption(payment) : null,
                    outs.Where(p => p.ReceiptId == receipt.Id).Sum(p => p.Paid));
            }

            // Sum indexes are zero-based: 4 is the line count, 5 the invoice total and 7 the paid
            // amount. The receipt count goes under the receipt number column.
            table.AddTotals("Итого", $"{receipts.Count} шт.",
                null, null,
                table.Sum(4),
                table.Sum(5),
                null,
                table.Sum(7));

            table.Notes.Add("Отдали — сколько ушло поставщику по этому приходу (наличными из кассы или безналом); может отличаться от накладной при округлении.");
        }
        else
        {
            var returns = await db.SupplierReturns.IgnoreQueryFilters().AsNoTracking()
                .Include(r => r.Supplier)
                .Include(r => r.Lines)
                .Where(r => !r.IsCanceled && r.Date >= start && r.Date < end)
                .ToListAsync();

            table = new ReportTable("Закупки по поставщикам", Period(from, to),
                new ReportColumn("Поставщик"),
                new ReportColumn("Приходов", ReportColumnKind.Number),
                new ReportColumn("Сумма по накладным, ₽", ReportColumnKind.Money),
                new ReportColumn("Оплачено наличными, ₽", ReportColumnKind.Money),
                new ReportColumn("Оплачено безналом, ₽", ReportColumnKind.Money),
                new ReportColumn("Возвращено поставщику, ₽", ReportColumnKind.Money),
                new ReportColumn("Закупка за вычетом возвратов, ₽", ReportColumnKind.Money));

            // Suppliers come from both receipts and returns, so a supplier with only returns in
            // the period still gets a row, with zero receipts. DistinctBy keeps the first name
            // seen for each supplier id.
            var suppliers = receipts
                .Select(r => (r.SupplierId, Name: r.Supplier?.Name))
                .Concat(returns.Select(r => (r.SupplierId, Name: r.Supplier?.Name)))
                .DistinctBy(s => s.SupplierId)
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase);

            foreach (var (supplierId, name) in suppliers)
            {
                var mine = receipts.Where(r => r.SupplierId == supplierId).ToList();
                // Links each payment to this supplier through its receipts, not through a supplier
                // field on the payment.
                var paid = outs.Where(p => mine.Any(r => r.Id == p.ReceiptId)).ToList();

                var received = mine.Sum(r => ReceiptTotal(r));
                // Each return line is valued with Qty.Sum of quantity and purchase price.
                var returned = returns.Where(r => r.SupplierId == supplierId)
                    .Sum(r => r.Lines.Sum(l => Qty.Sum(l.Quantity, l.Price)));

                table.Add(
                    name,
                    mine.Count,
                    received,
                    paid.Where(p => p.Cash).Sum(p => p.Paid),
                    paid.Where(p => !p.Cash).Sum(p => p.Paid),
                    returned == 0 ? null : returned,
                    received - returned);
            }

            // Column 0 holds the supplier name, so the sums cover columns 1 through 6.
            table.AddTotals("Итого",
                table.Sum(1),
                table.Sum(2),
                table.Sum(3),
                table.Sum(4),
                table.Sum(5),
                table.Sum(6));

            table.Notes.Add("Возвращено — товар, возвращённый поставщику за период, по цене закупки.");
        }

        // This note is added in both branches.
        table.Notes.Add("Учтены проведённые приходы по дате прихода; черновики не входят.");

        return table;
    }
}
