/*
 * Manages supplier receipts of goods through draft editing, posting to stock, unposting and
 * deletion, and keeps a supplier payment record tied to each receipt. Each method creates its own
 * context from the factory and disposes it in a finally block, so no tracked entities are shared
 * between calls. SaveAsync edits only unposted drafts. PostAsync turns every line into a stock
 * batch through StockLedger, records a payment, then lets Reservations fill work-order shortages
 * from the new stock and stores per line how much was reserved. UnpostAsync undoes this only while
 * no batch has been touched or reserved, and every write method first calls the session's
 * DemandReception check.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace VelvoRix.Services.Stock;

/// <summary>
/// Приходы товара: черновик, проведение и движения по складу.
/// </summary>
public sealed class ReceiptService
{
    /// <summary>
    /// Gives each call a fresh context; no context is kept on the instance.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    /// <summary>
    /// Used for the permission check and for the employee id stamped on stock documents and payment
    /// cancellations.
    /// </summary>
    private readonly UserSession _session;

    /// <summary>
    /// Timestamps supplier payments and their cancellation.
    /// </summary>
    private readonly IClock _clock;

    public ReceiptService(IDbContextFactory<AppDbContext> dbFactory, UserSession session, IClock clock)
    {
        this._dbFactory = dbFactory;
        this._session = session;
        this._clock = clock;
    }

    /// <summary>
    /// Returns receipts whose Date lies in the inclusive range from..to, newest first, with ties
    /// ordered by higher Id. The query brings back each line's quantity and price, and the totals
    /// are summed in memory with StockLedger.CostOf.
    /// </summary>
    public async Task<List<ReceiptListItem>> ListAsync(DateTime from, DateTime to)
    {
        AppDbContext db = await this._dbFactory.CreateDbContextAsync();
        try
        {
            var rows = await db.Receipts.AsNoTracking()
                .Where((Receipt r) => r.Date >= from && r.Date <= to)
                .OrderByDescending((Receipt r) => r.Date).ThenByDescending((Receipt r) => r.Id)
                .Select((Receipt r) => new
                {
                    Receipt = r,
                    Supplier = r.Supplier.Name,
                    Lines = r.Lines.Count,
                    Items = r.Lines.Select((ReceiptLine l) => new { l.Quantity, l.Price }).ToList(),
                    Cancelled = r.Lines.Any((ReceiptLine l) => l.IsCancelled),
                }).ToListAsync();
            return rows.Select((r) =>
            {
                // The status text and alarm flag are derived from the receipt together with
                // whether any of its lines is cancelled.
                var (text, red) = ReceiptListItem.DeliveryOf(r.Receipt, r.Cancelled);
                return new ReceiptListItem(r.Receipt, r.Supplier, r.Lines,
                    r.Items.Sum((i) => StockLedger.CostOf(i.Quantity, i.Price)))
                { DeliveryText = text, DeliveryAlarm = red };
            })
            .ToList();
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Loads one receipt untracked, with supplier, cash account, lines, products and units.
    /// AsSplitQuery runs the includes as separate queries instead of one join repeated for every
    /// line. Because the result is untracked, changes made to it are not saved by this service. An
    /// unknown id throws ServiceException.
    /// </summary>
    public async Task<Receipt> GetAsync(int id)
    {
        AppDbContext db = await this._dbFactory.CreateDbContextAsync();
        try
        {
            return await db.Receipts.AsNoTracking()
                .Include((Receipt r) => r.Supplier)
                .Include((Receipt r) => r.CashAccount)
                .Include((Receipt r) => r.Lines)
                .ThenInclude((ReceiptLine l) => l.Product)
                .ThenInclude((Product p) => p.Unit)
                .AsSplitQuery()
                .FirstOrDefaultAsync((Receipt r) => r.Id == id)
                ?? throw new ServiceException("Приход не найден.");
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Creates a draft when data.Id is 0 and otherwise rewrites an existing draft. Checks run in
    /// order: the supplier exists, every quantity is above zero, no price is negative, and all
    /// products exist. An empty Lines list passes every check and saves a receipt with no lines,
    /// which PostAsync later rejects.
    /// </summary>
    public async Task<Receipt> SaveAsync(ReceiptData data)
    {
        this._session.DemandReception("оформлять приходы");
        AppDbContext db = await this._dbFactory.CreateDbContextAsync();
        try
        {
            if ((await db.Suppliers.FindAsync(data.SupplierId)) == null)
            {
                throw new ServiceException("Выберите поставщика.");
            }
            foreach (ReceiptLineData l in data.Lines)
            {
                if (l.Quantity <= 0)
                {
                    throw new ServiceException("Количество в каждой строке должно быть больше нуля.");
                }
                if (l.Price < 0)
                {
                    throw new ServiceException("Цена не может быть отрицательной.");
                }
            }
            // Duplicates are dropped before counting. For products [5, 5, 7], two distinct ids
            // remain, so the query must find exactly two products.
            List<int> productIds = data.Lines.Select((l) => l.ProductId).Distinct().ToList();
            if (await db.Products.CountAsync((Product p) => productIds.Contains(p.Id)) != productIds.Count)
            {
                throw new ServiceException("В приходе есть товар, которого нет в номенклатуре.");
            }
            Receipt receipt;
            // New receipts always get the Manual source. Existing ones are loaded tracked together
            // with their lines so the lines can be replaced.
            if (data.Id == 0)
            {
                receipt = db.Receipts.Add(new Receipt
                {
                    Source = ReceiptSource.Manual
                }).Entity;
            }
            else
            {
                receipt = await db.Receipts.Include((Receipt r) => r.Lines)
                    .FirstOrDefaultAsync((Receipt r) => r.Id == data.Id)
                    ?? throw new ServiceException("Приход не найден.");
            }
            // The posted check covers both branches, so a posted receipt can be edited only after
            // UnpostAsync.
            if (receipt.IsPosted)
            {
                throw new ServiceException("Проведённый приход менять нельзя. Сначала распроведите его.");
            }
            // A line carrying a unit id changes the product's own UnitId, so the choice affects
            // the product itself and not just this receipt. The product was confirmed to exist
            // above.
            foreach (ReceiptLineData ld in data.Lines.Where((ReceiptLineData l) => l.UnitId != null))
            {
                Unit? unit = await db.Units.FindAsync(ld.UnitId);
                if (unit == null)
                {
                    throw new ServiceException("Такой единицы измерения нет — выберите другую.");
                }
                Product product = await db.Products.FindAsync(ld.ProductId);
                product.UnitId = (int)ld.UnitId!;
            }
            receipt.Date = data.Date;
            receipt.SupplierId = data.SupplierId;
            // Blank document numbers and comments are stored as null; any other value is trimmed.
            receipt.SupplierDocNumber = string.IsNullOrWhiteSpace(data.SupplierDocNumber) ? null : data.SupplierDocNumber.Trim();
            receipt.Comment = string.IsNullOrWhiteSpace(data.Comment) ? null : data.Comment.Trim();

            // The old lines are copied before deletion so each new line can inherit supplier
            // article, brand, status, delivery flags and expected date from an old line with the
            // same product. Each matched old line is removed from the copy. If two old lines have
            // product 5, the first new line for product 5 takes the first one and the second new
            // line takes the second.
            List<ReceiptLine> old = receipt.Lines.ToList();
            // Every existing line is deleted and new rows are inserted, so line ids change on each
            // save.
            db.ReceiptLines.RemoveRange(receipt.Lines);
            receipt.Lines = data.Lines.Select((ReceiptLineData l) =>
            {
                ReceiptLine? existing = old.FirstOrDefault((ReceiptLine o) => o.ProductId == l.ProductId);
                if (existing != null)
                {
                    old.Remove(existing);
                }
                return new ReceiptLine
                {
                    ProductId = l.ProductId,
                    Quantity = l.Quantity,
                    Price = l.Price,
                    SupplierArticle = existing?.SupplierArticle,
                    SupplierBrand = existing?.SupplierBrand,
                    SupplierStatus = existing?.SupplierStatus,
                    IsDelivered = existing?.IsDelivered ?? false,
                    IsCancelled = existing?.IsCancelled ?? false,
                    ExpectedDate = existing?.ExpectedDate
                };
            })
            .ToList();
            await db.SaveChangesAsync();
            return receipt;
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Everything runs inside one transaction. An exception before CommitAsync leaves it
    /// uncommitted, and disposing an uncommitted transaction rolls it back, so stock, payment and
    /// reservations are written together or not at all.
    /// </summary>
    public async Task PostAsync(int id, SupplierPaymentData payment)
    {
        this._session.DemandReception("оформлять приходы");
        AppDbContext db = await this._dbFactory.CreateDbContextAsync();
        try
        {
            IDbContextTransaction transaction = await db.BeginWorkAsync();
            try
            {
                Receipt receipt = await db.Receipts.Include((Receipt r) => r.Lines)
                    .Include((Receipt r) => r.Supplier)
                    .FirstOrDefaultAsync((Receipt r) => r.Id == id)
                    ?? throw new ServiceException("Приход не найден.");
                if (receipt.IsPosted)
                {
                    throw new ServiceException("Приход уже проведён.");
                }
                if (receipt.Lines.Count == 0)
                {
                    throw new ServiceException("В приходе нет ни одной строки.");
                }
                List<ReceiptLine> lines = receipt.Lines;
                // own is the amount actually paid. For any method other than cash it stays equal
                // to the full receipt total.
                long total = lines.Sum((ReceiptLine l) => StockLedger.CostOf(l.Quantity, l.Price));
                long own = total;
                receipt.PaymentMethod = payment.Method;
                // The account is cleared first so that only the cash branch sets it.
                receipt.CashAccountId = null;
                // Cash needs an active cash-type account. payment.Amount may differ from the
                // total, and null means the total. CheckRounding returns an error message or null.
                if (payment.Method == SupplierPaymentMethod.Cash)
                {
                    CashAccount? account = await db.CashAccounts
                        .FindAsync(payment.CashAccountId ?? 0);
                    if (account == null || !account.IsActive
                        || account.Type != CashAccountType.Cash)
                    {
                        throw new ServiceException("Выберите кассу с наличными, из которой "
                            + "платите поставщику.");
                    }
                    receipt.CashAccountId = account.Id;
                    own = payment.Amount ?? total;
                    if (own <= 0)
                    {
                        throw new ServiceException(
                            "Сумма, отданная наличными, должна быть больше нуля.");
                    }
                    string? rounding = SupplierPaymentData.CheckRounding(total, own);
                    if (rounding != null)
                    {
                        throw new ServiceException(rounding);
                    }
                }
                // When a non-cash receipt totals zero, no payment is recorded. The amount is
                // stored negative as an outflow, and PaidAsync negates it back. When the paid sum
                // differs from the total, the comment appends the receipt total.
                if (own > 0)
                {
                    CashOperation operation = new CashOperation
                    {
                        Date = _clock.Now,
                        CashAccountId = receipt.CashAccountId,
                        Kind = CashOperationKind.SupplierPayment,
                        Amount = -own,
                        ReceiptId = receipt.Id,
                        Comment = receipt.Supplier?.Name + ", " + receipt.Title
                    + (receipt.SupplierDocNumber == null ? "" : ", накладная № "
                        + receipt.SupplierDocNumber)
                    + (own == total ? "" : " (по приходу " + Money.FormatRub(total) + ")")
                    };
                    db.CashOperations.Add(operation);
                }
                StockDocument document = new StockDocument(StockDocumentType.Receipt, receipt.Id,
                    receipt.Title, this._session.EmployeeId);
                foreach (ReceiptLine l in receipt.Lines)
                {
                    // When the paid sum equals the total, or the total is zero, the batch cost is
                    // the line price. Otherwise the price is scaled by own/total and rounded half
                    // away from zero. For price 1000, total 10000 and own 9500, the cost is 950.
                    // For price 333, total 1000 and own 995, 331.335 becomes 331.
                    long cost = own == total || total == 0
                        ? l.Price
                        : (long)Math.Round(
                            (decimal)l.Price * (decimal)own / (decimal)total,
                            MidpointRounding.AwayFromZero);
                    // The receipt line is passed along with both the scaled cost and the original
                    // price. Batches are later found through their ReceiptLineId.
                    StockLedger.AddBatch(db, document, receipt.Date, l.ProductId, l.Quantity, cost,
                        receipt.SupplierId, StockMovementType.Receipt, l, l.Price);
                }
                receipt.IsPosted = true;
                // This save writes the batches so that FillShortagesAsync and the reservation
                // query below can see them in the database.
                await db.SaveChangesAsync();

                // Orders whose shortages were filled get their Works and Parts loaded before
                // WorkOrderMath recalculates them.
                List<WorkOrder> repaired = await Reservations.FillShortagesAsync(db,
                    receipt.Lines.Select((ReceiptLine l) => l.ProductId).Distinct().ToList());
                foreach (WorkOrder repairedOrder in repaired)
                {
                    await db.Entry(repairedOrder).Collection((WorkOrder o) => o.Works).LoadAsync();
                    await db.Entry(repairedOrder).Collection((WorkOrder o) => o.Parts).LoadAsync();
                    WorkOrderMath.Recalculate(repairedOrder);
                }
                await db.SaveChangesAsync();

                // Сколько из каждой строки прихода сразу ушло в резерв под заказ-наряды.
                List<int> lineIds = receipt.Lines.Select((ReceiptLine l) => l.Id).ToList();
                // Sums the reserved quantity per receipt line across that line's batches. Lines
                // with no reservations get 0, so a posted line always holds a number while
                // UnpostAsync resets it to null.
                Dictionary<int, long> taken = (await db.PartReservations
                    .Where((PartReservation r) => r.Batch.ReceiptLineId != null
                        && lineIds.Contains(r.Batch.ReceiptLineId!.Value))
                    .GroupBy((PartReservation r) => r.Batch.ReceiptLineId!.Value)
                    .Select((g) => new { Line = g.Key, Quantity = g.Sum((PartReservation r) => r.Quantity) })
                    .ToListAsync()).ToDictionary((g) => g.Line, (g) => g.Quantity);
                foreach (ReceiptLine line in receipt.Lines)
                {
                    line.ForOrders = taken.TryGetValue(line.Id, out var q) ? q : 0;
                }
                await db.SaveChangesAsync();

                await transaction.CommitAsync();
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Reverses posting inside one transaction. It is refused when any batch from the receipt has
    /// QuantityLeft different from QuantityIn, or when any reservation points at one of its
    /// batches, so unposting never removes stock that is already in use.
    /// </summary>
    public async Task UnpostAsync(int id)
    {
        this._session.DemandReception("оформлять приходы");
        AppDbContext db = await this._dbFactory.CreateDbContextAsync();
        try
        {
            IDbContextTransaction transaction = await db.BeginWorkAsync();
            try
            {
                Receipt receipt = await db.Receipts.Include((Receipt r) => r.Lines)
                    .FirstOrDefaultAsync((Receipt r) => r.Id == id)
                    ?? throw new ServiceException("Приход не найден.");
                if (!receipt.IsPosted)
                {
                    throw new ServiceException("Приход и так не проведён.");
                }
                List<int> lineIds = receipt.Lines.Select((ReceiptLine l) => l.Id).ToList();
                List<Batch> batches = await db.Batches.Where((Batch b) => b.ReceiptLineId != null && lineIds.Contains(b.ReceiptLineId!.Value)).ToListAsync();
                if (batches.Any((Batch b) => b.QuantityLeft != b.QuantityIn))
                {
                    throw new ServiceException("Часть товара из этого прихода уже списана, "
                        + "продана или возвращена — отменить проведение нельзя.");
                }
                List<int> batchIds = batches.Select((Batch b) => b.Id).ToList();
                if (await db.PartReservations.AnyAsync((PartReservation r) => batchIds.Contains(r.BatchId)))
                {
                    throw new ServiceException("Товар из этого прихода зарезервирован под заказ-наряды — отменить проведение нельзя.");
                }
                // The receipt's stock movements are found by document type and receipt id, then
                // deleted together with its batches.
                List<StockMovement> moves = await db.StockMovements.Where((StockMovement m) => m.DocumentType == StockDocumentType.Receipt && m.DocumentId == id).ToListAsync();
                db.StockMovements.RemoveRange(moves);
                db.Batches.RemoveRange(batches);
                receipt.IsPosted = false;
                foreach (ReceiptLine l in receipt.Lines)
                {
                    l.ForOrders = null;
                }

                // Оплата поставщику не удаляется, а помечается отменённой.
                List<CashOperation> operations = await db.CashOperations.Where((CashOperation o) =>
                    o.ReceiptId == id && !o.IsCanceled).ToListAsync();
                foreach (CashOperation operation in operations)
                {
                    operation.IsCanceled = true;
                    operation.CancelReason = "Приход распроведён";
                    operation.CanceledAt = _clock.Now;
                    operation.CanceledById = _session.EmployeeId;
                }
                // Clearing the method and account makes the next PostAsync choose the payment
                // again.
                receipt.PaymentMethod = null;
                receipt.CashAccountId = null;
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            finally
            {
                if (transaction != null)
                {
                    await transaction.DisposeAsync();
                }
            }
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>Сколько по приходу уплачено поставщику; null, если оплат нет.</summary>
    public async Task<long?> PaidAsync(int id)
    {
        AppDbContext db = await this._dbFactory.CreateDbContextAsync();
        try
        {
            List<long> sums = await db.CashOperations.Where((CashOperation o) =>
                o.ReceiptId == id && !o.IsCanceled).Select((CashOperation o) => o.Amount)
                .ToListAsync();
            // Only uncancelled payments count, and they are stored negative. For operations -9500
            // and -500 the result is 10000. A receipt whose only payments were cancelled by
            // UnpostAsync returns null.
            return sums.Count == 0 ? null : -sums.Sum();
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Only unposted receipts can be deleted. The receipt is looked up with FindAsync, without
    /// loading its lines.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        this._session.DemandReception("оформлять приходы");
        AppDbContext db = await this._dbFactory.CreateDbContextAsync();
        try
        {
            Receipt entity = await db.Receipts.FindAsync(id) ?? throw new ServiceException("Приход не найден.");
            if (entity.IsPosted)
            {
                throw new ServiceException("Проведённый приход удалить нельзя. Сначала распроведите его.");
            }
            db.Receipts.Remove(entity);
            await db.SaveChangesAsync();
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }
}
