/*
 * Reconciles receipts that await delivery with the order statuses a supplier's API reports.
 * RefreshAsync runs only when the license allows and no other run holds the semaphore or the named
 * lease. It groups awaiting receipts by supplier, fetches that supplier's orders once per group,
 * hands each receipt to Apply and saves, then settles unsure drafts in a second context and runs
 * the cheaper-reorder check. A supplier whose fetch throws ServiceException is logged and skipped,
 * so its receipts keep their state and their check time. Apply is the shared step that copies line
 * statuses and closes a receipt once every line with a supplier article is delivered or cancelled.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Фоновое «Отслеживание»: статусы заказов у поставщиков с API. Берёт ожидаемые приёмки с
/// внешним номером и сравнивает с тем, что сообщил поставщик; когда все позиции доставлены
/// или отменены, приёмка переходит в <see cref="ReceiptDelivery.Delivered"/>.
/// </summary>
public sealed class SupplierTrackingService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly SupplierApiService _api;
    private readonly LeaseService _leases;
    private readonly IClock _clock;
    private readonly ILogger<SupplierTrackingService> _logger;
    private readonly LicenseGate _license;
    private readonly CheaperReorderService _cheaper;
    /// <summary>
    /// One slot: a concurrent RefreshAsync returns 0 at once instead of queuing behind the running
    /// one.
    /// </summary>
    private readonly SemaphoreSlim _running = new(1, 1);

    public SupplierTrackingService(IDbContextFactory<AppDbContext> dbFactory, SupplierApiService api, LeaseService leases,
        IClock clock, ILogger<SupplierTrackingService> logger, LicenseGate license, CheaperReorderService cheaper)
    {
        _dbFactory = dbFactory;
        _api = api;
        _leases = leases;
        _clock = clock;
        _logger = logger;
        _license = license;
        _cheaper = cheaper;
    }

    /// <summary>Обновляет статусы; число изменившихся приёмок. Повторный вызов во время работы — 0.</summary>
    public async Task<int> RefreshAsync(CancellationToken cancel = default)
    {
        // WaitAsync(0) does not wait; the return sits before try, so finally never releases a slot
        // that was not taken.
        if (_license.Refusal != null || !await _running.WaitAsync(0, cancel)) { return 0; }

        try
        {
            // If the lease is not granted, nothing runs and 0 is returned; finally still frees the
            // semaphore.
            if (!await _leases.TryTakeAsync("SupplierTracking", TimeSpan.FromMinutes(20))) { return 0; }

            await using var db = await _dbFactory.CreateDbContextAsync();
            // Only awaiting receipts that have an external order number and a supplier with some
            // API kind are candidates.
            var candidates = await db.Receipts.Include(r => r.Lines).Include(r => r.Supplier)
                .Where(r => r.Delivery == ReceiptDelivery.Awaiting && r.ExternalOrderId != null && r.Supplier.ApiKind != SupplierApiKind.None)
                .ToListAsync(cancel);

            var changed = 0;
            foreach (var group in candidates.GroupBy(r => r.SupplierId))
            {
                // Window starts one day before the earliest order day, using OrderedAt when set
                // and Date otherwise, so an order placed on day D is fetched from D−1.
                var from = group.Min(r => (r.OrderedAt ?? r.Date).Date).AddDays(-1);
                // One ExternalOrderId may carry several numbers; Distinct asks the supplier about
                // each number once per group.
                var numbers = group.SelectMany(r => SupplierApiService.Numbers(r.ExternalOrderId)).Distinct().ToList();

                IReadOnlyList<SupplierOrder> orders;
                try { orders = await _api.FetchFollowedAsync(group.Key, numbers, from, cancel); }
                catch (ServiceException e)
                {
                    _logger.LogWarning("Статусы заказов у «{Supplier}» не получены: {Message}", group.First().Supplier?.Name, e.Message);
                    continue;
                }

                foreach (var receipt in group)
                {
                    if (Apply(receipt, orders, _clock.Now)) { changed++; }
                    // The check time is stamped on every receipt whose supplier answered, whether
                    // or not Apply changed it.
                    receipt.DeliveryCheckedAt = _clock.Now;
                }
            }

            // Saved before settling drafts, because SettleUnsureAsync reads and writes through its
            // own context.
            await db.SaveChangesAsync(cancel);

            changed += await SettleUnsureAsync(cancel);

            // A failed cheaper-reorder check is only logged, keeping the count already gathered.
            try { changed += await _cheaper.CheckFollowedAsync(cancel); }
            catch (ServiceException e) { _logger.LogWarning("Выгодный перезаказ не проверен: {Message}", e.Message); }
            return changed;
        }
        finally
        {
            _running.Release();
        }
    }

    private async Task<int> SettleUnsureAsync(CancellationToken cancel)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var drafts = await SupplierApiService.UnsureDraftsAsync(db, null, _clock.Now, false);
        var settled = 0;

        // Drafts with no supplier or a supplier without an API are left alone.
        foreach (var group in drafts.Where(d => d.Supplier?.ApiKind is not (null or SupplierApiKind.None)).GroupBy(d => d.SupplierId))
        {
            var mine = group.ToList();
            List<SupplierOrder> orders;
            try
            {
                orders = await _api.FetchOrdersAsync(group.Key, mine.Min(d => (d.OrderedAt ?? d.Date).Date).AddDays(-1), false, cancel);
            }
            catch (ServiceException e)
            {
                _logger.LogWarning("Заказы «{Supplier}» для сверки не получены: {Message}", mine[0].Supplier?.Name, e.Message);
                continue;
            }

            // Order numbers already on any of this supplier's receipts are excluded, compared
            // without regard to case, so no order gets tied to two receipts.
            var known = (await db.Receipts.AsNoTracking().Where(r => r.SupplierId == group.Key && r.ExternalOrderId != null)
                    .Select(r => r.ExternalOrderId!).ToListAsync(cancel))
                .SelectMany(SupplierApiService.Numbers).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var pool = orders.Where(o => !known.Contains(o.Number)).ToList();

            foreach (var draft in mine)
            {
                // A draft claims an order only when UnsureFor picks this very draft object for it.
                var claimed = pool.Where(o => ReferenceEquals(SupplierApiService.UnsureFor(mine, o), draft)).ToList();
                // Exactly one claimed order ties the draft to it; zero or several leave it untied.
                if (claimed.Count == 1)
                {
                    SupplierApiService.Attach(draft, claimed[0], _clock.Now);
                    Apply(draft, claimed, _clock.Now);
                    // Removed from the pool so no later draft in this group can claim the same
                    // order.
                    pool.Remove(claimed[0]);
                    settled++;
                }
                else if (draft.Delivery == ReceiptDelivery.Sending)
                {
                    // A sending draft with no single match becomes unsure and is counted as
                    // settled.
                    draft.Delivery = ReceiptDelivery.Unsure;
                    foreach (var line in draft.Lines) { line.SupplierStatus = "неизвестно, принят ли заказ"; }
                    settled++;
                }
            }
        }

        await db.SaveChangesAsync(cancel);
        return settled;
    }

    /// <summary>
    /// Переносит статусы строк из ответа поставщика в приёмку. Когда все строки с артикулом
    /// поставщика доставлены или отменены, приёмка отмечается доставленной.
    /// </summary>
    internal static bool Apply(Receipt receipt, IReadOnlyList<SupplierOrder> orders, DateTime now)
    {
        var numbers = SupplierApiService.Numbers(receipt.ExternalOrderId).ToHashSet();
        var lines = orders.Where(o => numbers.Contains(o.Number)).SelectMany(o => o.Lines).ToList();
        // No supplier lines for this receipt's numbers: nothing is touched and false is returned.
        if (lines.Count == 0) { return false; }

        var changed = false;
        foreach (var line in receipt.Lines.Where(l => !string.IsNullOrWhiteSpace(l.SupplierArticle)))
        {
            var article = SearchNormalizer.Key(line.SupplierArticle);
            var brand = SearchNormalizer.Key(line.SupplierBrand);
            // Keys are normalized; article plus brand is preferred, then article alone; the first
            // hit wins.
            var match = lines.FirstOrDefault(l => SearchNormalizer.Key(l.Article) == article && SearchNormalizer.Key(l.Brand) == brand)
                        ?? lines.FirstOrDefault(l => SearchNormalizer.Key(l.Article) == article);
            if (match == null) { continue; }

            var delivered = match.HandedOver;
            // Delivery outranks cancellation; the supplier's explicit flag is used when present,
            // otherwise the status text decides.
            var cancelled = !delivered && (match.Cancelled ?? SupplierParsing.LooksCancelled(match.Status));
            // The change flag rises only when a value really differs, so unchanged receipts are
            // not counted.
            if (line.SupplierStatus != match.Status || line.IsDelivered != delivered || line.IsCancelled != cancelled)
            {
                line.SupplierStatus = match.Status;
                line.IsDelivered = delivered;
                line.IsCancelled = cancelled;
                changed = true;
            }
        }

        var withArticle = receipt.Lines.Where(l => !string.IsNullOrWhiteSpace(l.SupplierArticle)).ToList();
        // Needs at least one line with a supplier article; lines without one are ignored when
        // deciding delivery.
        if (withArticle.Count > 0 && withArticle.All(l => l.IsDelivered || l.IsCancelled))
        {
            receipt.Delivery = ReceiptDelivery.Delivered;
            receipt.DeliveredAt = now;
            changed = true;
        }

        return changed;
    }
}
