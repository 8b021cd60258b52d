/*
 * Builds a parts status for each open, non-deleted work order, plus a flat list of undelivered
 * parts for one order. StatesAsync loads the orders' parts and pending receipt lines, then hands
 * pending stock to short parts in queue order. It turns each part into a text row and picks one
 * headline state per order. Short parts use that simulated allocation. Fully secured parts use
 * their reservations' receipt lines. NotArrivedAsync reads only reservations.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Статус запчастей заказ-наряда — за один вход на весь список заказов.
/// По расходнику: вся сумма покрыта назначениями на партии — смотрим строки прихода этих партий;
/// иначе не хватает, и смотрим непроведённые строки прихода, которые это покроют
/// (по очереди заказов). Отменённая поставщиком позиция видна отдельно, а не
/// скрыта в остальных.
/// </summary>
internal static class PartsDelivery
{
    /// <summary>
    /// Secured is the amount already covered by batch assignments, so the shortfall is Quantity
    /// minus Secured.
    /// </summary>
    private sealed record Part(int Id, int OrderId, DateTime OrderDate, int ProductId, string Title, long Quantity, long Secured);

    /// <summary>
    /// One reservation on a batch that came from a receipt line whose receipt tracks delivery.
    /// </summary>
    private sealed record Tracked(int PartId, bool Delivered, bool Cancelled, string Status, DateTime? Expected, string Supplier);

    /// <summary>
    /// A line of an unposted receipt. Delivered is set when the whole receipt is delivered or the
    /// line itself is flagged.
    /// </summary>
    private sealed record Draft(int ReceiptId, int ProductId, long Quantity, bool Delivered, string Status, DateTime? Expected, string Supplier, DateTime? OrderedAt);

    public static async Task<Dictionary<int, PartsState>> StatesAsync(AppDbContext db, IReadOnlyCollection<int> orderIds)
    {
        var parts = await PartsAsync(db, p => orderIds.Contains(p.WorkOrderId));
        // No matching parts means an empty result with no further queries.
        if (parts.Count == 0)
            return new Dictionary<int, PartsState>();

        var tracked = await TrackedAsync(db, parts.Select(p => p.Id).ToList());

        // Expected falls back to the receipt's date when the line has none.
        var reservable = await db.ReceiptLines.AsNoTracking()
            .Where(l => !l.Receipt.IsPosted && l.Receipt.Delivery != ReceiptDelivery.None && !l.IsCancelled)
            .Select(l => new Draft(l.ReceiptId, l.ProductId, l.Quantity,
                l.Receipt.Delivery == ReceiptDelivery.Delivered || l.IsDelivered,
                l.SupplierStatus, l.ExpectedDate ?? l.Receipt.ExpectedDate,
                l.Receipt.Supplier.Name, l.Receipt.OrderedAt))
            .ToListAsync();
        var reserved = new Dictionary<int, Draft>();
        if (reservable.Count > 0)
        {
            var products = reservable.Select(d => d.ProductId).Distinct().ToList();
            // Parts of every open order that needs these products join the queue, not only the
            // requested orders. Requested parts therefore get only what earlier orders leave.
            var needing = await PartsAsync(db, p => products.Contains(p.ProductId) && p.Secured < p.Quantity);
            // Queue order: work order date, then order id, then part id.
            var left = needing.OrderBy(p => p.OrderDate).ThenBy(p => p.OrderId).ThenBy(p => p.Id).ToList();
            foreach (var group in reservable.GroupBy(d => d.ProductId))
            {
                // Oldest receipt is consumed first; a null OrderedAt sorts before any date.
                var receipts = group.OrderBy(d => d.OrderedAt).ToList();
                // Remaining quantities are shared by all parts of the product, so stock taken by
                // one part isn't offered again.
                var avail = receipts.Select(d => d.Quantity).ToArray();
                var i = 0;
                foreach (var part in left.Where(p => p.ProductId == group.Key))
                {
                    var need = part.Quantity - part.Secured;
                    Draft? draft = null;
                    // Example: receipts of 5 and 3, part needs 6. It takes 5 (first now 0, i=1),
                    // then 1 (second left 2), and draft is the second receipt. A next part needing
                    // 4 takes those 2 and ends short, so it is not recorded.
                    while (need > 0 && i < receipts.Count)
                    {
                        var take = Math.Min(avail[i], need);
                        avail[i] -= take;
                        need -= take;
                        // The receipt that completes the coverage is the one reported.
                        draft = receipts[i];
                        if (avail[i] == 0)
                            i++;
                    }

                    // Only fully covered parts are marked; a partial take still consumes stock.
                    if (need == 0 && draft is not null)
                        reserved[part.Id] = draft;
                }
            }
        }

        var states = new Dictionary<int, PartsState>();

        foreach (var order in parts.GroupBy(p => p.OrderId))
        {
            var notBought = new List<string>();
            var coming = new List<(string Row, DateTime? Expected)>();
            var arriving = new List<string>();
            // SortedSet drops repeated receipt numbers and keeps them ascending for the headline.
            var arrived = new SortedSet<int>();

            foreach (var part in order)
            {
                if (part.Secured < part.Quantity)
                {
                    if (!reserved.TryGetValue(part.Id, out var draft))
                    {
                        notBought.Add($"{part.Title} — не хватает {Qty.Format(part.Quantity - part.Secured)}, не заказано");
                        continue;
                    }

                    if (draft.Delivered)
                    {
                        arriving.Add($"{part.Title} — поступила ({draft.Supplier}), проведите приход № {draft.ReceiptId}");
                        arrived.Add(draft.ReceiptId);
                        continue;
                    }

                    coming.Add(($"{part.Title} — заказано у {draft.Supplier}{Status(draft.Status)}{Until(draft.Expected)}", draft.Expected));
                    continue;
                }

                // Each reservation gives its own row. A secured part without tracked reservations
                // adds nothing.
                foreach (var t in tracked.Where(t => t.PartId == part.Id))
                {
                    if (t.Cancelled)
                        notBought.Add($"{part.Title} — {t.Supplier} отменил позицию ({t.Status}): проверьте приход");
                    else if (t.Delivered)
                        arriving.Add($"{part.Title} — поступила ({t.Supplier})");
                    else
                        coming.Add(($"{part.Title} — едет от {t.Supplier}{Status(t.Status)}{Until(t.Expected)}", t.Expected));
                }
            }

            // Rows are listed in the order not bought, coming, arrived, and identical rows are
            // dropped.
            var full = string.Join("\n", notBought.Concat(coming.Select(c => c.Row)).Concat(arriving).Distinct());
            PartsState? state = null;
            // Priority: missing parts, then on the way, then arrived with receipts to post, then
            // arrived otherwise.
            if (notBought.Count > 0)
                state = new("ждёт запчастей", PartsTone.Waiting, full);
            else if (coming.Count > 0)
            {
                // Max skips null dates and is null only when no row has an expected date.
                var eta = coming.Max(c => c.Expected);
                state = new(eta == null ? "едет" : $"едет, ждём {eta:dd.MM}", PartsTone.Coming, full);
            }
            else if (arrived.Count > 0)
                state = new("поступили — проведите приход № " + string.Join(", ", arrived), PartsTone.Arrived, full);
            else if (arriving.Count > 0)
                state = new("Поступили запчасти", PartsTone.Arrived, full);

            // Orders with no rows get no entry.
            if (state is not null)
                states[order.Key] = state;
        }

        return states;
    }

    /// <summary>
    /// Запчасти одного заказ-наряда, которые ещё не поступили: поставщик и либо
    /// отмена позиции, либо статус и ожидаемая дата.
    /// </summary>
    public static async Task<List<string>> NotArrivedAsync(AppDbContext db, int orderId)
    {
        var parts = await PartsAsync(db, p => p.WorkOrderId == orderId);
        // Only reservations are checked here. Cancelled lines still appear with their supplier
        // status unless flagged delivered.
        return (await TrackedAsync(db, parts.Select(p => p.Id).ToList()))
            .Where(t => !t.Delivered)
            .Select(t => $"{parts.First(p => p.Id == t.PartId).Title} — {t.Supplier}" + (t.Cancelled ? $": отменено ({t.Status})" : Status(t.Status) + Until(t.Expected)))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Empty or whitespace status adds nothing; otherwise ", «status»".
    /// </summary>
    private static string Status(string status) => string.IsNullOrWhiteSpace(status) ? "" : $", «{status}»";

    /// <summary>
    /// No date adds nothing; otherwise the day and month.
    /// </summary>
    private static string Until(DateTime? date) => date is { } d ? $", ждём {d:dd.MM}" : "";

    /// <summary>
    /// Every query shares the open, non-deleted order filter. The title joins article, brand and
    /// name, skipping blank parts, after the rows are loaded.
    /// </summary>
    private static async Task<List<Part>> PartsAsync(AppDbContext db, System.Linq.Expressions.Expression<Func<WorkOrderPart, bool>> which) =>
        (await db.WorkOrderParts.AsNoTracking()
            .Where(p => p.WorkOrder.Status != WorkOrderStatus.Closed && !p.WorkOrder.IsDeleted)
            .Where(which)
            .Select(p => new { p.Id, p.WorkOrderId, p.WorkOrder.Date, p.ProductId, p.Product.Article, p.Product.Brand, p.Product.Name, p.Quantity, p.Secured })
            .ToListAsync())
        .Select(p => new Part(p.Id, p.WorkOrderId, p.Date, p.ProductId,
            string.Join(" ", new[] { p.Article, p.Brand, p.Name }.Where(s => !string.IsNullOrWhiteSpace(s))), p.Quantity, p.Secured))
        .ToList();

    private static async Task<List<Tracked>> TrackedAsync(AppDbContext db, List<int> partIds)
    {
        // An empty id list skips the database round trip.
        if (partIds.Count == 0)
            return [];

        // A line counts as delivered when it is flagged delivered, or when its receipt is
        // delivered and the line is not cancelled.
        return await db.PartReservations.AsNoTracking()
            .Where(r => partIds.Contains(r.WorkOrderPartId) && r.Batch.ReceiptLineId != null
                && r.Batch.ReceiptLine!.Receipt.Delivery != ReceiptDelivery.None)
            .Select(r => new Tracked(r.WorkOrderPartId,
                r.Batch.ReceiptLine!.IsDelivered || (r.Batch.ReceiptLine.Receipt.Delivery == ReceiptDelivery.Delivered && !r.Batch.ReceiptLine.IsCancelled),
                r.Batch.ReceiptLine.IsCancelled, r.Batch.ReceiptLine.SupplierStatus,
                r.Batch.ReceiptLine.ExpectedDate ?? r.Batch.ReceiptLine.Receipt.ExpectedDate,
                r.Batch.ReceiptLine.Receipt.Supplier.Name))
            .ToListAsync();
    }
}
