using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Stock;

/// <summary>
/// Товары, у которых нужно <b>пополнить</b> запас:
/// <br/>
/// <b>Недостаёт</b> — в нарядах в работе позиций больше, чем за ними закреплено, и ожидаемые
/// поставки этого не покрывают.
/// <br/>
/// <b>Пополнить до нормы</b> — товар встретился в <see cref="WatchOrders"/> и более нарядах за
/// последние <see cref="WatchDays"/> дней. Если свободного запаса меньше, чем уходит за
/// <see cref="ShortDays"/> дней, заказывается до запаса на <see cref="CoverDays"/> дней.
/// </summary>
public sealed class ReorderService(IDbContextFactory<AppDbContext> dbFactory, IClock clock)
{
    /// <summary>За сколько дней назад смотреть историю расходов.</summary>
    public const int WatchDays = 60;

    /// <summary>В скольких нарядах позиция должна встретиться, чтобы за ней следили.</summary>
    public const int WatchOrders = 3;

    /// <summary>
    /// Если свободного запаса меньше, чем уходит за столько дней, товар нужно пополнить.
    /// </summary>
    public const int ShortDays = 7;

    /// <summary>До запаса на столько дней заказывается пополнение.</summary>
    public const int CoverDays = 14;

    public async Task<List<ReorderItem>> ListAsync()
    {
        await using var ctx = await dbFactory.CreateDbContextAsync().ConfigureAwait(false);

        // ── Сколько по нарядам в работе не хватает сверх закреплённого ──────────
        var shortage = await ctx.WorkOrderParts.AsNoTracking()
            .Where(p => p.Secured < p.Quantity && p.WorkOrder.Status != WorkOrderStatus.Closed && !p.WorkOrder.IsDeleted)
            .Select(p => new { p.ProductId, p.WorkOrderId, Missing = p.Quantity - p.Secured })
            .ToListAsync();

        // ── Что скоро придёт по непроведённым поступлениям ──────────────────────
        var arriving = await ctx.ReceiptLines.AsNoTracking()
            .Where(l => !l.Receipt.IsPosted && l.Receipt.Delivery != ReceiptDelivery.Delivered && !l.IsCancelled)
            .Select(l => new { l.ProductId, l.Quantity }).ToListAsync();
        var incoming = arriving.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

        // ── За последние 60 дней по каким пошло ───────────────────────────────────
        var since = clock.Now.Date.AddDays(-WatchDays);
        var usages = await ctx.WorkOrderParts.AsNoTracking()
            .Where(p => !p.WorkOrder.IsDeleted && p.WorkOrder.Date >= since)
            .Select(p => new { p.ProductId, p.WorkOrderId, p.Quantity }).ToListAsync();
        var watched = usages.GroupBy(p => p.ProductId)
            .Select(g => (id: g.Key,
                orders: g.Select(p => p.WorkOrderId).Distinct().Count(),
                total: g.Sum(p => p.Quantity)))
            .Where(u => u.orders >= WatchOrders)
            .ToDictionary(u => u.id);

        // ── Сколько осталось в партиях у отслеживаемых товаров ──────────────────
        // Одним запросом на все товары, а не по одному на каждый
        var usage = watched.Keys.ToList();
        var owned = await ctx.Batches.AsNoTracking().Where(b => usage.Contains(b.ProductId) && b.QuantityLeft > 0)
            .Select(b => new { b.ProductId, b.QuantityLeft }).ToListAsync();
        var inStock = owned.GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.Sum(b => b.QuantityLeft));

        // ── Резервы по партиям этих товаров ─────────────────────────────────────
        // Забронированное под наряды лежит на складе, но свободным запасом не считается
        var reserved = await ctx.PartReservations.AsNoTracking()
            .Where(r => usage.Contains(r.Batch.ProductId))
            .Select(r => new { r.Batch.ProductId, r.Quantity }).ToListAsync();
        var blocked = reserved.GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));

        // ── Считаем ───────────────────────────────────────────────────────────────
        // Какие позиции вообще попали в расчёт: и у которых чего-то не хватает, и ушедшие
        // за последние 60 дней
        var ids = shortage.Select(l => l.ProductId).Concat(usage).Distinct().ToList();
        var byId = await ctx.Products.AsNoTracking().Include(p => p.Unit).Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var list = new List<ReorderItem>();
        foreach (var id in ids)
        {
            if (!byId.TryGetValue(id, out var product)) continue;

            var lack = shortage.Where(l => l.ProductId == id).ToList();
            var missing = lack.Sum(l => l.Missing);

            // Ожидаемая поставка сначала закрывает недостачу по нарядам, остаток идёт в запас
            var coming = incoming.GetValueOrDefault(id);
            var uncovered = Math.Max(0, missing - coming);
            var spare = Math.Max(0, coming - missing);

            long reorder = 0;
            string? why = null;
            if (watched.TryGetValue(id, out var u))
            {
                var free = Math.Max(0, inStock.GetValueOrDefault(id) - blocked.GetValueOrDefault(id));
                // Две цели — недельный запас и двухнедельный. Заказ нужен, когда свободного меньше
                // недельного, и делается до двухнедельного. Обе цели переводятся в целые единицы
                // независимо, а длинная не бывает меньше короткой.
                var shortTarget = WholeUnits(u.total * ShortDays / WatchDays);
                var longTarget = Math.Max(shortTarget, WholeUnits(u.total * CoverDays / WatchDays));

                if (free + spare < shortTarget)
                {
                    // заказываем до длинной цели
                    reorder = longTarget - free - spare;
                    why = $"за {WatchDays} дней ушло {Qty.Format(u.total)} (нарядов: {u.orders}), свободно {Qty.Format(free)}";
                }
            }

            if (uncovered + reorder > 0)
                list.Add(new ReorderItem(product, uncovered, reorder,
                    uncovered > 0 ? string.Join(", ", lack.Select(l => $"№ {l.WorkOrderId}").Distinct()) : null,
                    why));
        }

        return list.OrderBy(i => i.Product.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Сколько позиций нужно пополнить.</summary>
    public async Task<int> CountAsync() => (await ListAsync()).Count;

    /// <summary>
    /// Переводит <paramref name="thousandths"/> тысячных в целое число единиц с округлением вверх,
    /// но не меньше одной единицы. Результат — в тех же тысячных.
    /// </summary>
    private static long WholeUnits(long thousandths)
        => Math.Max(1, (thousandths + 1000 - 1) / 1000) * 1000;
}
