/*
 * Records returns of purchased goods to a supplier, lists them by period and cancels them, each
 * call working in its own database context. Creation validates input, opens a transaction, saves
 * the return header first so it has an Id, then takes stock out of each chosen batch through
 * StockLedger under that return's stock document and adds a line priced at the batch purchase
 * price. When the refund money comes out positive, it also adds a supplier-refund cash operation.
 * Cancellation reverses the ledger postings for the same document and marks the return's open cash
 * operations canceled. AvailableAsync supplies the batches a caller can pick from.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>Возвраты товара поставщику.
///
/// Строка берёт товар из своей партии (<see cref="StockLedger.ConsumeBatchAsync"/>).
/// Расход проводим <see cref="StockMovementType.SupplierReturn"/>, не списанием.
///
/// Отменить — проводку обратно (<see cref="StockLedger.ReverseOutgoingAsync"/>).</summary>
public sealed class SupplierReturnService(
    IDbContextFactory<AppDbContext> dbFactory,
    UserSession session,
    IClock clock)
{
    private readonly IDbContextFactory<AppDbContext> dbFactory = dbFactory;
    private readonly UserSession session = session;
    private readonly IClock clock = clock;

    public const string OnAccountCaption = "На счету у поставщика";

    /// <summary>Возвраты за период.
    ///
    /// Сумма считается по проведённым строкам (<see cref="SupplierReturnLine.Price"/>).</summary>
    public async Task<List<DocumentListItem>> ListAsync(DateTime from, DateTime to)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Line quantities and prices are loaded with each row so the total can be summed in memory
        // with StockLedger.CostOf; canceled returns keep their total and carry the IsCanceled flag
        // separately.
        var rows = await db.SupplierReturns.AsNoTracking()
            .Where(r => r.Date >= from && r.Date <= to)
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.Id)
            .Select(r => new
            {
                r.Id,
                r.Date,
                r.IsCanceled,
                Supplier = r.Supplier.Name,
                Lines = r.Lines.Count,
                Items = r.Lines.Select(l => new { l.Quantity, l.Price }).ToList(),
                Employee = r.Employee == null ? null : r.Employee.FullName,
                r.RefundMethod,
            })
            .ToListAsync();

        // The description joins the supplier and line count, then adds the employee and the
        // lower-cased refund method only when they are present.
        return rows.Select(r => new DocumentListItem(
                r.Id,
                r.Date,
                $"Возврат № {r.Id}",
                $"{r.Supplier} · позиций: {r.Lines}"
                    + (r.Employee == null ? "" : " · вернул " + r.Employee)
                    + (r.RefundMethod is { } m ? " · " + AuditFormatter.EnumCaption(m).ToLowerInvariant() : ""),
                r.Items.Sum(i => StockLedger.CostOf(i.Quantity, i.Price)),
                r.IsCanceled,
                true)).ToList();
    }

    /// <summary>Партии поставщика, которые можно ещё вернуть: остаток за вычетом
    /// зарезервированного (<see cref="StockLedger.ReservedByBatchAsync"/>).
    ///
    /// Свободный остаток — <see cref="ReturnableBatch.QuantityLeft"/>, цена —
    /// <see cref="Batch.PurchasePrice"/>. Свежие партии вперёд.</summary>
    public async Task<List<ReturnableBatch>> AvailableAsync(int supplierId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // Only this supplier's batches with a positive remaining quantity are loaded, newest
        // first, with product, unit and receipt line for display.
        var rows = await db.Batches.AsNoTracking()
            .Include(b => b.Product).ThenInclude(p => p.Unit)
            .Include(b => b.ReceiptLine)
            .Where(b => b.SupplierId == supplierId && b.QuantityLeft > 0)
            .OrderByDescending(b => b.Date).ThenByDescending(b => b.Id)
            .ToListAsync();

        // Reservations are subtracted per batch, and a batch with no entry counts as zero
        // reserved. For example, 10 left with 10 reserved gives 0, so the filter below drops that
        // batch.
        var reserved = await StockLedger.ReservedByBatchAsync(db, rows.Select(b => b.Id));

        return rows.Select(b => new ReturnableBatch(
            b.Id,
            b.Product,
            b.Date,
            b.ReceiptLine == null ? "" : "Приход № " + b.ReceiptLine.ReceiptId,
            b.PurchasePrice,
            b.QuantityLeft - reserved.GetValueOrDefault(b.Id))).Where(b => b.QuantityLeft > 0).ToList();
    }

    /// <summary>Проверки ввода до открытия транзакции; <see cref="CreateAsync"/> вызывает их же.</summary>
    public static void Validate(int? supplierId, int? employeeId, IReadOnlyList<ReturnLineData> lines)
    {
        // An empty list, or one whose quantities are all zero or negative, fails the last check.
        if (supplierId == null)
            throw new ServiceException("Выберите поставщика.");
        if (employeeId == null)
            throw new ServiceException("Укажите, кто вернул товар поставщику.");
        if (!lines.Any(l => l.Quantity > 0))
            throw new ServiceException("Укажите, сколько чего возвращаете.");
    }

    /// <summary>Провести возврат: цена позиции — закупочная цена партии
    /// (<see cref="Batch.PurchasePrice"/>).</summary>
    public async Task<SupplierReturn> CreateAsync(
        int supplierId, DateTime date, string? comment,
        IReadOnlyList<ReturnLineData> lines, int? employeeId, SupplierRefundData refund)
    {
        // The permission check runs before any validation or database work.
        session.DemandReception("возвращать товар поставщику");

        Validate(supplierId, employeeId, lines);

        // Lines with zero or negative quantity are dropped silently instead of raising an error.
        var wanted = lines.Where(l => l.Quantity > 0).ToList();

        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        var supplier = await db.Suppliers.FindAsync(supplierId)
            ?? throw new ServiceException("Выберите поставщика.");

        // Validate has already ensured employeeId is not null; the employee must also still be
        // active.
        var employee = await db.Employees.FindAsync(employeeId);

        if (employee == null || !employee.IsActive)
            throw new ServiceException("Сотрудник, который вернул товар, не найден или уже не работает.");

        CashAccount? cash = null;

        // Only the cash method needs an account, which must exist, be active and be of cash type;
        // for other methods cash stays null.
        if (refund.Method == SupplierRefundMethod.Cash)
        {
            cash = await db.CashAccounts.FindAsync(refund.CashAccountId ?? 0);

            if (cash == null || !cash.IsActive || cash.Type != CashAccountType.Cash)
                throw new ServiceException("Выберите кассу, в которую положили наличные от поставщика.");
        }

        var doc = db.SupplierReturns.Add(new SupplierReturn
        {
            Date = date,
            SupplierId = supplierId,
            Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
            EmployeeId = employeeId,
            RefundMethod = refund.Method,
            CashAccountId = cash?.Id,
        }).Entity;

        // This first save gives the return its Id, which the stock document, the lines and the
        // cash operation below all use.
        await db.SaveChangesAsync();

        // CancelAsync builds a stock document with the same type and Id before it reverses the
        // postings.
        var document = new StockDocument(Data.Entities.StockDocumentType.SupplierReturn, doc.Id, doc.Title, session.EmployeeId);

        foreach (var line in wanted)
        {
            // Any exception from here on leaves the transaction uncommitted, so nothing is
            // committed for a partly processed return.
            var batch = await db.Batches.FindAsync(line.BatchId)
                ?? throw new ServiceException("Партия не найдена.");

            if (batch.SupplierId != supplierId)
                throw new ServiceException("Эта партия пришла от другого поставщика.");

            // The stock leaves as a supplier return, not as a write-off.
            await StockLedger.ConsumeBatchAsync(db, document, date, batch, line.Quantity, StockMovementType.SupplierReturn);

            doc.Lines.Add(new SupplierReturnLine
            {
                BatchId = batch.Id,
                ProductId = batch.ProductId,
                Quantity = line.Quantity,
                Price = batch.PurchasePrice,
            });
        }

        var cost = doc.Lines.Sum(l => StockLedger.CostOf(l.Quantity, l.Price));
        // A cash refund takes the entered amount, or falls back to the batch cost when none is
        // entered; every other method uses the cost. For example, a cost of 460 with 400 entered
        // as cash gives 400.
        var money = refund.Method == SupplierRefundMethod.Cash ? refund.Amount ?? cost : cost;

        // A zero or negative amount is rejected only for cash; with other methods a non-positive
        // amount just skips the cash operation.
        if (money <= 0 && refund.Method == SupplierRefundMethod.Cash)
            throw new ServiceException("Сумма, полученная наличными, должна быть больше нуля.");

        if (money > 0)
        {
            // The operation is dated with the current clock time, not the return date, and has no
            // account unless the refund was cash. Its comment adds the return cost when the money
            // differs from it, and a note when the money stays on account.
            db.CashOperations.Add(new CashOperation
            {
                Date = clock.Now,
                CashAccountId = cash?.Id,
                Kind = CashOperationKind.SupplierRefund,
                Amount = money,
                SupplierReturnId = doc.Id,
                Comment = supplier.Name + ", " + doc.Title + (money == cost ? "" : " (по возврату " + Money.FormatRub(cost) + ")") + (refund.Method == SupplierRefundMethod.OnAccount ? " — остались на счету у поставщика" : ""),
            });
        }

        // Lines, ledger changes and the cash operation are saved together before the commit.
        await db.SaveChangesAsync();
        await transaction.CommitAsync();

        return doc;
    }

    /// <summary>Отменить возврат: проводка обратно (<see cref="StockLedger.ReverseOutgoingAsync"/>),
    /// денежные операции по возврату отменяются.</summary>
    public async Task CancelAsync(int id)
    {
        session.DemandReception("возвращать товар поставщику");
        await using var db = await dbFactory.CreateDbContextAsync();
        await using var transaction = await db.BeginWorkAsync();

        var doc = await db.SupplierReturns.FindAsync(id)
            ?? throw new ServiceException("Возврат не найден.");

        // A return can be canceled only once.
        if (doc.IsCanceled)
            throw new ServiceException("Возврат уже отменён.");

        var document = new StockDocument(Data.Entities.StockDocumentType.SupplierReturn, doc.Id, doc.Title, session.EmployeeId);

        // The reversal is posted on the original return date.
        await StockLedger.ReverseOutgoingAsync(db, document, doc.Date);

        doc.IsCanceled = true;

        // Only operations not yet canceled are touched, and each one records the reason, the time
        // and who canceled it.
        foreach (var op in await db.CashOperations.Where(o => o.SupplierReturnId == id && !o.IsCanceled).ToListAsync())
        {
            op.IsCanceled = true;
            op.CancelReason = "Возврат поставщику отменён";
            op.CanceledAt = clock.Now;
            op.CanceledById = session.EmployeeId;
        }

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }
}
