/*
 * Keeps a FIFO stock ledger on an EF Core context: receipts add a batch with a positive movement,
 * and each outgoing path lowers QuantityLeft on tracked batches and adds a negative movement
 * priced from the batch. Free quantity is a batch's remaining stock minus its reservations,
 * counting both saved reservations and ones still pending in the context. ReverseOutgoingAsync
 * undoes a document's earlier outgoing movements batch by batch, and the query methods read stock
 * levels and last prices. Nothing here saves; the caller must call SaveChanges so the whole
 * document is written at once.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>
/// Учётная модель склада — ТОЛЬКО FIFO.
///   Приёмка создаёт партию (цена + дата) и строку движения «Приход».
///   Продажа / списание идут по партиям от самой старой, цена себестоимости — из партии.
///   Остаток товара = сумма остатков его партий.
///
/// Все методы работают с изменениями контекста, а сохраняет их вызывающий — так каждый
/// документ склада проводится одной транзакцией целиком.
/// </summary>
internal static class StockLedger
{
    /// <summary>
    /// Multiplies in decimal so quantity × price cannot overflow long, then divides by 1000 and
    /// rounds halves away from zero; e.g. 1500 × 2333 = 3,499,500, /1000 = 3499.5, which becomes
    /// 3500.
    /// </summary>
    public static long CostOf(long quantity, long price) => (long)Math.Round((decimal)quantity * price / 1000m,
        MidpointRounding.AwayFromZero);

    /// <summary>Приходная партия и строка движения «Приход» товара по этой партии.</summary>
    public static Batch AddBatch(AppDbContext db, StockDocument document, DateTime date, int productId,
        long quantity, long price, int? supplierId, StockMovementType type,
        ReceiptLine? receiptLine = null, long? invoicePrice = null)
    {
        // A new batch starts with all of its quantity remaining, and the invoice price falls back
        // to the purchase price when none is given.
        var batch = new Batch
        {
            ProductId = productId,
            Date = date,
            PurchasePrice = price,
            InvoicePrice = invoicePrice ?? price,
            QuantityIn = quantity,
            QuantityLeft = quantity,
            SupplierId = supplierId,
            ReceiptLine = receiptLine
        };
        db.Batches.Add(batch);
        // The movement references the batch object rather than an Id, because the batch has no key
        // until it is saved.
        db.StockMovements.Add(Movement(document, date, productId, batch, quantity,
            CostOf(quantity, price), type));
        return batch;
    }

    /// <summary>Списывает количество со склада товара по партиям FIFO; возвращает себестоимость.</summary>
    public static async Task<long> ConsumeFifoAsync(AppDbContext db, StockDocument document,
        DateTime date, int productId, long quantity, StockMovementType type, bool keepReserved = true)
    {
        // Ordering by date, with Id as the tiebreak for equal dates, gives the FIFO order. The
        // query runs against the database, so batches added but not yet saved are not seen.
        var batches = await db.Batches
            .Where(b => b.ProductId == productId && b.QuantityLeft > 0L)
            .OrderBy(b => b.Date).ThenBy(b => b.Id)
            .ToListAsync();
        // With keepReserved false, no reservation lookup is done and every batch's whole
        // QuantityLeft counts as free.
        var reserved = keepReserved ? await ReservedByBatchAsync(db, batches.Select(b => b.Id)) : new Dictionary<int, long>();

        // The check runs before any batch is touched, so a shortfall throws without leaving
        // partial changes in the context.
        var available = batches.Sum(b => b.QuantityLeft - reserved.GetValueOrDefault(b.Id));
        if (available < quantity)
        {
            // IgnoreQueryFilters lets the product title be read for the message even when a global
            // filter would hide that product.
            var product = await db.Products.IgnoreQueryFilters().FirstAsync(p => p.Id == productId);
            // Whatever is left over after taking away the free quantity is held by reservations,
            // and the message reports it.
            var stuck = batches.Sum(b => b.QuantityLeft) - available;
            throw new ServiceException(
                $"Не хватает на складе: «{product.Title}» — свободно {Qty.Format(available)}, нужно {Qty.Format(quantity)}." +
                (stuck > 0 ? $" Ещё {Qty.Format(stuck)} в резерве под заказ-наряды." : ""));
        }

        // Example: batch A has 5 left with 2 reserved, batch B has 10 left, and 6 are needed. A
        // gives min(6, 3) = 3, then B gives 3.
        var left = quantity;
        var total = 0L;
        foreach (var batch in batches)
        {
            if (left == 0) break;
            var take = Math.Min(left, batch.QuantityLeft - reserved.GetValueOrDefault(batch.Id));
            // Batches that are fully reserved give zero or less and are skipped.
            if (take <= 0) continue;

            batch.QuantityLeft -= take;
            left -= take;

            // Cost is rounded per batch, so the total is a sum of rounded parts.
            var cost = CostOf(take, batch.PurchasePrice);
            total += cost;
            db.StockMovements.Add(Movement(document, date, productId, batch, -take, -cost, type));
        }
        return total;
    }

    /// <summary>Возвращает партию из резерва (ЗН): снимает количество с остатка и записывает расход.</summary>
    public static long ConsumeReserved(AppDbContext db, StockDocument document, DateTime date,
        Batch batch, long quantity)
    {
        // Only the batch's remaining stock is checked. The quantity passed in is the reserved
        // amount itself, so reservations are not subtracted, and the movement is always typed
        // WorkOrder.
        if (batch.QuantityLeft < quantity)
            throw new ServiceException("Остаток партии меньше резерва — проведите инвентаризацию.");

        batch.QuantityLeft -= quantity;
        var cost = CostOf(quantity, batch.PurchasePrice);
        db.StockMovements.Add(Movement(document, date, batch.ProductId, batch, -quantity, -cost,
            StockMovementType.WorkOrder));
        return cost;
    }

    /// <summary>Списывает количество одной указанной партии; возвращает себестоимость.</summary>
    public static async Task<long> ConsumeBatchAsync(AppDbContext db, StockDocument document,
        DateTime date, Batch batch, long quantity, StockMovementType type)
    {
        // Pending reservations in the context count as well, so a reservation made earlier in the
        // same document already blocks this quantity.
        var reserved = (await ReservedByBatchAsync(db, [batch.Id])).GetValueOrDefault(batch.Id);
        var free = batch.QuantityLeft - reserved;
        if (free < quantity)
        {
            throw new ServiceException(
                $"В партии свободно {Qty.Format(free)}, а нужно {Qty.Format(quantity)}." +
                (free < batch.QuantityLeft ? " Остальное в резерве под заказ-наряды." : ""));
        }
        batch.QuantityLeft -= quantity;
        var cost = CostOf(quantity, batch.PurchasePrice);
        db.StockMovements.Add(Movement(document, date, batch.ProductId, batch, -quantity, -cost, type));
        return cost;
    }

    /// <summary>Отменяет прежние расходные движения документа: возвращает количество в партии.</summary>
    public static async Task ReverseOutgoingAsync(AppDbContext db, StockDocument document, DateTime date)
    {
        // Only saved movements with a batch are loaded.
        var previous = await db.StockMovements
            .Where(m => m.DocumentType == document.Type && m.DocumentId == document.Id && m.BatchId != null)
            .ToListAsync();
        foreach (var group in previous.GroupBy(m => m.BatchId!.Value))
        {
            var net = group.Sum(m => m.Quantity);
            // A batch whose movements net to zero or more, such as one already reversed, is
            // skipped, so running this again after a save restores nothing twice. Example: −4 and
            // −3 give a net of −7, so +7 is added back.
            if (net >= 0) continue;

            var netCost = group.Sum(m => m.Cost);
            // FindAsync checks tracked entities before going to the database.
            var batch = await db.Batches.FindAsync(group.Key)
                ?? throw new ServiceException("Партия, из которой списан товар, не найдена — отмена невозможна.");
            batch.QuantityLeft += -net;
            db.StockMovements.Add(Movement(document, date, batch.ProductId, batch, -net, -netCost,
                StockMovementType.Reversal));
        }
    }

    /// <summary>Остаток по товару = сумма остатков партий. Кеш StockOnHand считается из него.</summary>
    public static async Task<Dictionary<int, long>> StockAsync(AppDbContext db,
        IEnumerable<int>? productIds = null)
    {
        // Empty batches are excluded, so a product with no stock is missing from the result rather
        // than mapped to 0. Reservations are not subtracted here.
        var query = db.Batches.Where(b => b.QuantityLeft > 0L);
        if (productIds != null)
        {
            var ids = productIds.ToList();
            query = query.Where(b => ids.Contains(b.ProductId));
        }
        return await query.GroupBy(b => b.ProductId)
            .Select(g => new { ProductId = g.Key, Quantity = g.Sum(b => b.QuantityLeft) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Quantity);
    }

    /// <summary>Количество по каждой из партий, зарезервированное резервами.</summary>
    public static async Task<Dictionary<int, long>> ReservedByBatchAsync(AppDbContext db,
        IEnumerable<int> batchIds)
    {
        // The ids are materialised once so the Contains can be translated into the query and
        // reused in the loop below.
        var ids = batchIds.ToList();
        var reserved = await db.PartReservations
            .Where(r => ids.Contains(r.BatchId))
            .GroupBy(r => r.BatchId)
            .Select(g => new { BatchId = g.Key, Quantity = g.Sum(r => r.Quantity) })
            .ToDictionaryAsync(x => x.BatchId, x => x.Quantity);

        // Резервы, добавленные в контекст и ещё не сохранённые
        foreach (var entry in db.ChangeTracker.Entries<PartReservation>()
            .Where(e => e.State == EntityState.Added))
        {
            // Pending reservations for batches outside the requested set are ignored.
            if (ids.Contains(entry.Entity.BatchId))
                reserved[entry.Entity.BatchId] = reserved.GetValueOrDefault(entry.Entity.BatchId) + entry.Entity.Quantity;
        }
        return reserved;
    }

    /// <summary>Приходная цена последней партии товара (партии из приёмки в приоритете).</summary>
    /// <param name="byInvoice">true — цена накладной, false — чистая себестоимость партии.</param>
    public static async Task<Dictionary<int, long>> LastPurchasePricesAsync(AppDbContext db,
        IEnumerable<int>? productIds = null, bool byInvoice = false)
    {
        // All batches are included, even empty ones, so a product sold out still has a last price.
        var query = db.Batches.AsQueryable();
        if (productIds != null)
        {
            var ids = productIds.ToList();
            query = query.Where(b => ids.Contains(b.ProductId));
        }
        // Only the needed columns are loaded; grouping and picking the price happen in memory.
        var rows = await query
            .Select(b => new { b.ProductId, b.Date, b.Id, FromReceipt = b.ReceiptLineId != null, Price = byInvoice ? b.InvoicePrice : b.PurchasePrice })
            .ToListAsync();
        return rows.GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g =>
            {
                // Batches from a receipt line win when a product has any; otherwise all of its
                // batches are candidates.
                var receipts = g.Any(r => r.FromReceipt) ? g.Where(r => r.FromReceipt) : g;
                // Only the calendar day is compared, so the time of day is ignored and batches
                // from the same day are ranked by the higher Id.
                return receipts.OrderByDescending(r => r.Date.Date).ThenByDescending(r => r.Id).First().Price;
            });
    }

    /// <summary>
    /// Every movement copies the document's type and Id, which is what ReverseOutgoingAsync filters
    /// on to find them again.
    /// </summary>
    private static StockMovement Movement(StockDocument document, DateTime date, int productId,
        Batch batch, long quantity, long cost, StockMovementType type) => new StockMovement
        {
            Date = date,
            ProductId = productId,
            Batch = batch,
            Quantity = quantity,
            Cost = cost,
            Type = type,
            DocumentType = document.Type,
            DocumentId = document.Id,
            Document = document.Caption,
            EmployeeId = document.EmployeeId
        };
}
