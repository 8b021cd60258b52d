using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Maintenance;

/// <summary>
/// История машины и график обслуживания. Выполненное берём из работ нарядов и из отметок
/// «сделано в другом месте»; рекомендации — из нарядов вместе с их отметками. По этому
/// считаем по каждой позиции регламента, когда она делалась и что с ней сейчас.
/// </summary>
public sealed class CarHistoryService
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IClock _clock;

    public CarHistoryService(IDbContextFactory<AppDbContext> dbFactory, IClock clock)
    {
        _dbFactory = dbFactory;
        _clock = clock;
    }

    /// <param name="currentOrderId">
    /// Открытый наряд по этой машине: в историю он не входит, его работы передаются
    /// через <paramref name="currentWorks"/>.
    /// </param>
    /// <param name="mileageNow">
    /// Нынешний пробег машины. Не задан — пробег оцениваем по известным пробегам и
    /// прошедшему с них времени.
    /// </param>
    /// <param name="currentWorks">
    /// Работы, которые мастер сейчас вводит в открытом наряде, — считаются выполненными.
    /// </param>
    public async Task<CarHistory> ForCarAsync(int carId, int? currentOrderId = null,
                                               int? mileageNow = null,
                                               IReadOnlyCollection<string>? currentWorks = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Наряды по машине, кроме открытого.
        var orders = await db.WorkOrders.AsNoTracking()
            .Where(o => o.CarId == carId && o.Id != (currentOrderId ?? 0))
            .Select(o => new
            {
                o.Id, o.Date, o.Mileage, o.Recommendations,
                // Работы наряда по порядку.
                Works = o.Works.OrderBy(w => w.SortOrder).Select(w => w.Name).ToList()
            })
            .ToListAsync();
        // Sorting by date and then id fixes the order that the later code relies on. LastOrDefault
        // picks the newest order, FirstOrDefault the oldest, and Reverse lists recommendations
        // newest first. Orders on the same date fall back to id order.
        orders = [.. orders.OrderBy(o => o.Date).ThenBy(o => o.Id)];

        var items = await db.MaintenanceItems.AsNoTracking()
            .Where(i => i.IsActive)
            .OrderBy(i => i.SortOrder).ThenBy(i => i.Id)
            .ToListAsync();

        var elsewhere = await db.CarMaintenanceMarks.AsNoTracking()
            .Where(m => m.CarId == carId)
            .ToListAsync();

        var orderIds = orders.Select(o => o.Id).ToList();
        // Marks are loaded only for the listed orders, so marks on the open order are left out.
        var marks = await db.RecommendationMarks.AsNoTracking()
            .Where(m => orderIds.Contains(m.WorkOrderId))
            .ToListAsync();

        var now = _clock.Now;

        // Известные пробеги по датам — для оценки пробега на сегодня.
        var history = orders.Where(o => o.Mileage is > 0)
            .Select(o => (o.Date, Mileage: o.Mileage!.Value))
            .Concat(elsewhere.Where(m => m.Mileage is > 0)
                .Select(m => (m.Date, Mileage: m.Mileage!.Value)));
        // The estimate is made only when no mileage is passed. A non-null estimate sets the
        // "estimated" flag in the result.
        var estimated = mileageNow is null
            ? MaintenanceSchedule.EstimateMileage(history, now)
            : (int?)null;
        var currentMileage = mileageNow ?? estimated;

        var rows = new List<MaintenanceRow>();
        foreach (var item in items)
        {
            // Что мастер вводит прямо сейчас в открытом наряде — считается выполненным.
            var active = currentWorks is not null
                && currentWorks.Any(w => MaintenanceMatcher.Matches(w, item.Keywords));
            // Последний наряд, в котором есть работа по этой позиции.
            var fromOrder = orders
                .LastOrDefault(o => o.Works.Any(w => MaintenanceMatcher.Matches(w, item.Keywords)));
            // Последняя по дате отметка «сделано в другом месте» по этой позиции.
            var fromOther = elsewhere.Where(m => m.MaintenanceItemId == item.Id)
                .MaxBy(m => m.Date);
            // An elsewhere mark wins only when it is strictly later. On the same date the work
            // order wins and keeps its id and work name.
            if (fromOther is not null && (fromOrder is null || fromOther.Date > fromOrder.Date))
                rows.Add(MaintenanceSchedule.Evaluate(item, now, currentMileage,
                    fromOther.Date, fromOther.Mileage, null, true, fromOther.Comment, active));
            else
                rows.Add(MaintenanceSchedule.Evaluate(item, now, currentMileage,
                    fromOrder?.Date, fromOrder?.Mileage, fromOrder?.Id, false,
                    fromOrder?.Works.FirstOrDefault(w => MaintenanceMatcher.Matches(w, item.Keywords)),
                    active));
        }

        // Рекомендации — от последних нарядов к первым.
        var rec = new List<RecommendationRow>();
        foreach (var o in orders.AsEnumerable().Reverse())
        {
            foreach (var line in RecommendationLines.Split(o.Recommendations))
            {
                // The key must come from the same RecommendationLines.Key as in the mark and
                // unmark methods. Otherwise saved marks stop matching their lines.
                var k = RecommendationLines.Key(line);
                var m = marks.FirstOrDefault(m => m.WorkOrderId == o.Id && m.TextKey == k);
                // The time shown is the last update, or the creation time when the mark was never
                // updated.
                rec.Add(new RecommendationRow(o.Id, o.Date, o.Mileage, line,
                    m?.State, m?.DoneOrderId, m?.UpdatedAt ?? m?.CreatedAt));
            }
        }

        var last = orders.LastOrDefault();
        var first = orders.FirstOrDefault();
        var lastVisit = last is null ? null
            : new CarVisit(last.Id, last.Date, last.Mileage, last.Works);

        return new CarHistory(orders.Count, first?.Date, lastVisit,
            currentMileage, estimated is not null, rows, rec);
    }

    /// <summary>
    /// Рекомендация отмечена как сделанная/отказ в другом месте/не нужно. Повторная отметка
    /// по той же строке обновляет запись, а не множит их: ключ — id наряда + нормализованный
    /// текст.
    /// </summary>
    public async Task MarkRecommendationAsync(int orderId, string text, RecommendationState state,
                                               int? doneOrderId = null)
    {
        var key = RecommendationLines.Key(text);
        await using var db = await _dbFactory.CreateDbContextAsync();

        var mark = await db.RecommendationMarks
            .FirstOrDefaultAsync(m => m.WorkOrderId == orderId && m.TextKey == key);

        // The order's existence is checked only when creating a mark. An existing mark is updated
        // without the check.
        if (mark is null)
        {
            // Новая отметка — только для существующего наряда.
            if (!await db.WorkOrders.AnyAsync(o => o.Id == orderId))
                throw new ServiceException($"Наряд № {orderId} не найден.");
            mark = db.RecommendationMarks.Add(new RecommendationMark { WorkOrderId = orderId, TextKey = key }).Entity;
        }

        // This is reached for both new and existing marks, so a repeat call overwrites text and
        // state.
        mark.Text = text.Trim();
        mark.State = state;
        // Привязка к наряду — только для «сделано здесь же».
        mark.DoneOrderId = state == RecommendationState.DoneHere ? doneOrderId : null;
        await db.SaveChangesAsync();
    }

    /// <summary>Снимает отметку — возвращает строку в «ожидает».</summary>
    public async Task UnmarkRecommendationAsync(int orderId, string text)
    {
        var key = RecommendationLines.Key(text);
        await using var db = await _dbFactory.CreateDbContextAsync();

        var mark = await db.RecommendationMarks
            .FirstOrDefaultAsync(m => m.WorkOrderId == orderId && m.TextKey == key);
        // A missing mark is a no-op, not an error.
        if (mark is not null)
        {
            db.RecommendationMarks.Remove(mark);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Позиция из графика обслуживания сделана в другом месте: дата и пробег (пробег можно
    /// не указывать). Дата позднее сегодняшней — не сохраняем.
    /// </summary>
    public Task MarkDoneElsewhereAsync(int carId, int itemId, DateTime date, int? mileage,
                                        string? comment) =>
        MarkDoneElsewhereAsync(carId, [new DoneElsewhere(itemId, date, mileage)], comment);

    /// <summary>
    /// Пакет «сделано в другом месте»: несколько позиций графика с общим комментарием.
    /// На каждую позицию — новая запись.
    /// </summary>
    public async Task MarkDoneElsewhereAsync(int carId, IReadOnlyList<DoneElsewhere> done, string? comment)
    {
        if (done.Count == 0)
            throw new ServiceException("Отметьте, что сделали.");
        // Only date parts are compared, so any time today passes. The time is dropped again on
        // save.
        if (done.Any(d => d.Date.Date > _clock.Now.Date))
            throw new ServiceException("Дата — не позже сегодняшней.");
        // A null mileage passes, since null < 0 is false.
        if (done.Any(d => d.Mileage < 0))
            throw new ServiceException("Пробег — не меньше нуля.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (!await db.Cars.AnyAsync(c => c.Id == carId))
            throw new ServiceException("Машина не найдена.");

        // Distinct keeps duplicate item ids from breaking the count check. Each duplicate still
        // gets its own record below.
        var ids = done.Select(d => d.ItemId).Distinct().ToList();
        if (await db.MaintenanceItems.CountAsync(i => ids.Contains(i.Id)) != ids.Count)
            throw new ServiceException("Позиция регламента не найдена.");

        // A blank comment is stored as null.
        var c = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        foreach (var d in done)
            db.CarMaintenanceMarks.Add(new CarMaintenanceMark
            {
                CarId = carId,
                MaintenanceItemId = d.ItemId,
                Date = d.Date.Date,
                Mileage = d.Mileage,
                Comment = c
            });
        // One SaveChanges call, so the whole batch is written in a single save.
        await db.SaveChangesAsync();
    }
}
