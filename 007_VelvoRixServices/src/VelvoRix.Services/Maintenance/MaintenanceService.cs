/*
 * Keeps the maintenance schedule table, where each item has a name, a mileage interval, a month
 * interval or both, matching keywords and an active flag. Every method opens its own short-lived
 * context from the factory, so no tracked state is shared between calls. SaveAsync validates input
 * and checks name uniqueness against all loaded rows. It then either updates the existing row or
 * appends a new one at the end of the sort order. MatchingWorksAsync pairs keyword text with
 * active work names through MaintenanceMatcher, and the records below carry visit, done-elsewhere
 * and recommendation data.
 */
namespace VelvoRix.Services.Maintenance;

using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

/// <summary>Справочник регламента: как часто что менять.</summary>
public sealed class MaintenanceService(IDbContextFactory<AppDbContext> dbFactory)
{
    public async Task<List<MaintenanceItem>> ListAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Id breaks ties between equal SortOrder values, so the order stays the same from call to
        // call; AsNoTracking fits because the rows are returned, not edited here.
        return await db.MaintenanceItems.AsNoTracking().OrderBy(i => i.SortOrder).ThenBy(i => i.Id).ToListAsync();
    }

    public async Task<MaintenanceItem> SaveAsync(MaintenanceItemData data)
    {
        if (string.IsNullOrWhiteSpace(data.Name))
            throw new ServiceException("Укажите название.");
        var name = data.Name.Trim();
        // These property patterns match only non-null values, so a null interval passes this
        // check; for example, IntervalKm 0 fails, while IntervalKm null with IntervalMonths 12
        // passes both checks.
        if (data.IntervalKm is <= 0 || data.IntervalMonths is <= 0)
            throw new ServiceException("Интервал — больше нуля (или пусто, если по нему не меняют).");
        if (data.IntervalKm is null && data.IntervalMonths is null)
            throw new ServiceException("Укажите, через сколько километров или месяцев менять.");

        await using var db = await dbFactory.CreateDbContextAsync();
        // All rows are loaded because the duplicate check below uses a culture-aware,
        // case-insensitive comparison done in memory, and the same list gives the next SortOrder.
        var items = await db.MaintenanceItems.ToListAsync();
        // Excluding the item's own Id lets an existing item be saved under its unchanged name, or
        // with only the letter case changed.
        if (items.Any(i => i.Id != data.Id && string.Equals(i.Name, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new ServiceException($"Позиция «{name}» уже есть.");

        // Id 0 means a new item, whose SortOrder is one above the current maximum: orders 1, 2 and
        // 5 give 6, and an empty table gives 1. A nonzero Id that is not among the loaded rows is
        // an error.
        var entity = data.Id != 0
            ? items.FirstOrDefault(i => i.Id == data.Id) ?? throw new ServiceException("Позиция регламента не найдена.")
            : db.MaintenanceItems.Add(new MaintenanceItem { SortOrder = items.Count == 0 ? 1 : items.Max(i => i.SortOrder) + 1 }).Entity;
        entity.Name = name;
        entity.IntervalKm = data.IntervalKm;
        entity.IntervalMonths = data.IntervalMonths;
        // Keywords are normalized before storing, so they differ from the input only in line and
        // space layout.
        entity.Keywords = CleanKeywords(data.Keywords);
        entity.IsActive = data.IsActive;
        await db.SaveChangesAsync();
        return entity;
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // FindAsync looks up by primary key, and a missing id raises ServiceException instead of
        // silently deleting nothing.
        var entity = await db.MaintenanceItems.FindAsync(id) ?? throw new ServiceException("Позиция регламента не найдена.");
        db.MaintenanceItems.Remove(entity);
        await db.SaveChangesAsync();
    }

    /// <summary>Названия активных работ справочника, которые подходят под ключевые слова.</summary>
    public async Task<List<string>> MatchingWorksAsync(string? keywords)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var names = await db.Works.AsNoTracking().Where(w => w.IsActive).Select(w => w.Name).ToListAsync();
        // Names are fetched from the database first and filtered in memory, because
        // MaintenanceMatcher.Matches runs as ordinary C# code.
        return names.Where(n => MaintenanceMatcher.Matches(n, keywords)).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Splits on newlines, drops blank lines, trims each line and collapses runs of spaces inside
    /// it; for example, "  масл   двс \n\n фильтр " becomes "масл двс\nфильтр". Null or
    /// whitespace-only input gives an empty string, not null.
    /// </summary>
    public static string? CleanKeywords(string? keywords) =>
        string.Join('\n', (keywords ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => string.Join(' ', l.Split(' ', StringSplitOptions.RemoveEmptyEntries))));

    /// <summary>Первоначальный регламент.</summary>
    public static readonly IReadOnlyList<MaintenanceItemData> Defaults =
    [
        new(0, "Масло ДВС и масляный фильтр", 10_000, 12, "масл двс\nмасл двиг\nмоторн масл\nмасл мотор"),
        new(0, "Воздушный фильтр", 20_000, 24, "фильтр воздуш\nвоздушн фильтр"),
        new(0, "Салонный фильтр", 15_000, 12, "фильтр салон\nсалонн фильтр"),
        new(0, "Топливный фильтр", 40_000, 36, "фильтр топлив\nтопливн фильтр"),
        new(0, "Свечи зажигания", 30_000, 36, "свеч -накал"),
        new(0, "Тормозная жидкость", null, 24, "тормозн жидк\nпрокачк тормоз"),
        new(0, "Охлаждающая жидкость", 60_000, 48, "антифриз\nтосол\nохлажд жидк"),
        new(0, "Ремень ГРМ", 60_000, 48, "ремн грм\nремен грм\nкомплект грм"),
        new(0, "Приводной ремень", 60_000, 48, "ремн привод\nремен привод\nприводн ремн\nприводн ремен\nремн генерат\nремен генерат\nремн навесн\nремен навесн"),
        new(0, "Масло МКПП", 60_000, 60, "масл мкпп\nмасл кпп -акпп\nмасл механ"),
        new(0, "Масло АКПП и вариатора", 60_000, 60, "масл акпп\nмасл вариат\nмасл автомат"),
        new(0, "Жидкость ГУР", 60_000, 48, "жидк гур\nмасл гур"),
        new(0, "Щётки стеклоочистителя", null, 12, "щетк стекл\nщетк дворн\nдворник"),
    ];
}

/// <summary>Посещение автомобиля для регламента.</summary>
/// <param name="OrderId">Заказ-наряд, с которого посещение.</param>
/// <param name="Date">Дата посещения.</param>
/// <param name="Mileage">Пробег при посещении.</param>
/// <param name="Works">Формулировки работ посещения.</param>
public sealed record CarVisit(int OrderId, DateTime Date, int? Mileage, IReadOnlyList<string> Works);

/// <summary>Позиция регламента, отмеченная выполненной в другом месте.</summary>
/// <param name="ItemId">Позиция регламента.</param>
/// <param name="Date">Дата, которой она указана выполненной.</param>
/// <param name="Mileage">Пробег при этом.</param>
public sealed record DoneElsewhere(int ItemId, DateTime Date, int? Mileage);

/// <summary>Строка таблицы: рекомендация из заказ-наряда.</summary>
/// <param name="State">Ответ на рекомендацию; <c>null</c> — по ней ещё нет ответа.</param>
/// <param name="DoneOrderId">Заказ, по которому рекомендация отмечена исполненной.</param>
/// <param name="MarkedAt">Когда рекомендация отмечена.</param>
public sealed record RecommendationRow(int OrderId, DateTime OrderDate, int? OrderMileage, string Text,
    RecommendationState? State, int? DoneOrderId, DateTime? MarkedAt)
{
    /// <summary>
    /// A recommendation counts as open only while no answer State has been recorded; DoneOrderId
    /// and MarkedAt are not consulted.
    /// </summary>
    public bool IsOpen => State is null;
}
