using VelvoRix.Data;
using VelvoRix.Data.Entities;

using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>
/// Affecting a work order's demand even though it consumes no stock yet (called
/// резерв). One<see cref="PartReservation"/>per (demand, batch), summing to
/// <see cref="WorkOrderPart.Secured"/>; naming the batch is what lets the waybill that
/// delivers the part know exactly which one it improves. SKU-level by design: any
/// arrival's batch still qualifies. Spare stock only — whatever is here is never the
/// same pieces that are sitting in a bay.
/// </summary>
internal static class Reservations
{
    /// <summary>
    /// Reconcile a line's demand with its reservations: release down to the quantity
    /// when demand shrank, otherwise take what is now free, oldest first. It never
    /// releases because stock is short elsewhere — a reserved piece is not taken back
    /// just because another line needs it.
    /// </summary>
    public static async Task SyncLineAsync(AppDbContext db, WorkOrderPart line)
    {
        var secured = line.Reservations.Sum(r => r.Quantity);

        if (secured > line.Quantity)
        {
            Release(db, line, secured - line.Quantity);
        }
        else if (secured < line.Quantity)
        {
            await AllocateAsync(db, line, line.Quantity - secured);
        }

        line.Secured = line.Reservations.Sum(r => r.Quantity);
    }

    /// <summary>
    /// Give every reservation back — the cancellation path. The demand is expected to
    /// be about to become zero; this way of saying it does not trust the caller to
    /// have done it first. Clears <see cref="WorkOrderPart.Secured"/> too.
    /// </summary>
    public static void ReleaseAll(AppDbContext db, WorkOrderPart line)
    {
        db.PartReservations.RemoveRange(line.Reservations);
        line.Reservations.Clear();
        line.Secured = 0;
    }

    /// <summary>
    /// Secure whatever is now free against waiting demand, oldest work order first —
    /// so a freed batch going to an arrival is how a due repair gets its parts without
    /// anyone noticing. Returns the work orders that gained something, so a caller can
    /// reflow and recalculate them. Price is filled only on a line's first amount, and
    /// only when the user never set it.
    /// </summary>
    public static async Task<List<WorkOrder>> FillShortagesAsync(
        AppDbContext db,
        IReadOnlyCollection<int> productIds)
    {
        var waiting = await db.WorkOrderParts
            .Include(p => p.Reservations)
            .Include(p => p.Product)
            .Include(p => p.WorkOrder)
            .Where(p => productIds.Contains(p.ProductId)
                && p.Secured < p.Quantity
                && p.WorkOrder.Status != WorkOrderStatus.Closed
                && !p.WorkOrder.IsDeleted)
            .OrderBy(p => p.WorkOrder.Date)
            .ThenBy(p => p.WorkOrderId)
            .ThenBy(p => p.Id)
            .ToListAsync();

        if (waiting.Count == 0)
        {
            return [];
        }

        var rules = await db.MarkupRules.AsNoTracking().ToListAsync();
        var touched = new List<WorkOrder>();

        foreach (var line in waiting)
        {
            var wasEmpty = line.Secured == 0;
            var added = await AllocateAsync(db, line, line.Quantity - line.Secured);

            if (added == 0)
            {
                continue;
            }

            line.Secured += added;

            if (wasEmpty && !line.PriceIsManual)
            {
                // Price ⊆ reservation, so the batch we are about to read is still
                // there two lines away.
                var batch = await db.Batches.FindAsync(line.Reservations.First().BatchId);
                line.Price = line.Product.ManualPrice
                    ?? MarkupService.SalePrice(batch!.PurchasePrice, rules);
            }

            if (!touched.Contains(line.WorkOrder))
            {
                touched.Add(line.WorkOrder);
            }
        }

        return touched;
    }

    /// <summary>
    /// An arrival whose batch turned out smaller than the stock it stands behind
    /// ("Принято 4 из 5"): reservations are trimmed newest first until what remains
    /// standing is no more than what is now on hand, and the work orders that took
    /// from it are flagged. The ledgers stay true; where they shift is the user's
    /// concern — standing orders, never pieces that already left.
    /// </summary>
    public static async Task TrimToStockAsync(
        AppDbContext db,
        IReadOnlyCollection<int> productIds)
    {
        var batches = await db.Batches
            .Where(b => productIds.Contains(b.ProductId))
            .ToListAsync();

        foreach (var batch in batches)
        {
            var reserved = await db.PartReservations
                .Include(r => r.WorkOrderPart).ThenInclude(p => p.WorkOrder)
                .Where(r => r.BatchId == batch.Id)
                .OrderByDescending(r => r.Id)
                .ToListAsync();

            // What stands on this batch; what is on hand is QuantityLeft, which what
            // was just issued or sold already reduced.
            var excess = reserved.Sum(r => r.Quantity) - batch.QuantityLeft;

            foreach (var reservation in reserved)
            {
                if (excess <= 0)
                {
                    break;
                }

                var cut = Math.Min(excess, reservation.Quantity);

                reservation.Quantity -= cut;
                reservation.WorkOrderPart.Secured -= cut;
                reservation.WorkOrderPart.WorkOrder.HasShortage = true;
                excess -= cut;

                if (reservation.Quantity == 0)
                {
                    db.PartReservations.Remove(reservation);
                }
            }
        }
    }

    /// <summary>
    /// Reserve free stock behind a line, matching batches in arrival order (the same
    /// order an issue consumes in, so the reservation names what office stock would
    /// be given). Returns what was actually secured, which may be less than asked.
    /// </summary>
    private static async Task<long> AllocateAsync(AppDbContext db, WorkOrderPart line, long needed)
    {
        var batches = await db.Batches
            .Where(b => b.ProductId == line.ProductId && b.QuantityLeft > 0)
            .OrderBy(b => b.Date)
            .ThenBy(b => b.Id)
            .ToListAsync();

        var reservedBy = await StockLedger.ReservedByBatchAsync(db, batches.Select(b => b.Id));
        long added = 0;

        foreach (var batch in batches)
        {
            if (added == needed)
            {
                break;
            }

            var free = batch.QuantityLeft - reservedBy.GetValueOrDefault(batch.Id);
            var take = Math.Min(free, needed - added);

            if (take <= 0)
            {
                continue;
            }

            db.Touch(batch);
            var reservation = new PartReservation
            {
                WorkOrderPart = line, BatchId = batch.Id, Quantity = take
            };
            line.Reservations.Add(reservation);
            db.PartReservations.Add(reservation);

            reservedBy[batch.Id] = reservedBy.GetValueOrDefault(batch.Id) + take;
            added += take;
        }

        return added;
    }

    private static void Release(AppDbContext db, WorkOrderPart line, long quantity)
    {
        foreach (var reservation in line.Reservations.OrderByDescending(r => r.Id == 0 ? int.MaxValue : r.Id).ToList())
        {
            if (quantity <= 0)
            {
                break;
            }

            var give = Math.Min(quantity, reservation.Quantity);

            reservation.Quantity -= give;
            quantity -= give;

            if (reservation.Quantity == 0)
            {
                line.Reservations.Remove(reservation);
                db.PartReservations.Remove(reservation);
            }
        }
    }
}
