using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// <summary>Одна строка перевода прайса: старая цена и её норма-час при выбранной ставке.</summary>
public sealed record NormConversionRow(
    int WorkId, string? GroupName, string Name,
    long OldPrice, long Hours, long NewPrice, long HourRate)
{
    /// <summary>Меняет ли перевод цену: округление нормы до 0,1 часа может её сдвинуть.</summary>
    public bool PriceChanges => NewPrice != OldPrice;
}

/// <summary>
/// Перевод учёта работ между ценой за работу и нормо-часами и стоимость нормо-часа —
/// общая и по группам работ; ставка группы заменяет общую для её работ.
/// </summary>
public sealed class NormHoursService(IDbContextFactory<AppDbContext> dbFactory)
{
    /// <summary>Значение настройки Works.Pricing при учёте по нормо-часам.</summary>
    private const string Hours = "hours";

    /// <summary>Текущие настройки учёта.</summary>
    public async Task<NormHoursSettings> GetAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await ReadAsync(db);
    }

    // Читает настройки учёта из Works.Pricing и Works.HourRate.
    public static async Task<NormHoursSettings> ReadAsync(AppDbContext db)
    {
        var settings = await db.Settings.AsNoTracking()
            .Where(s => s.Key == "Works.Pricing" || s.Key == "Works.HourRate")
            .ToDictionaryAsync(s => s.Key, s => s.Value);

        var rate = long.TryParse(settings.GetValueOrDefault("Works.HourRate"), out var r) ? r : 0;
        return new NormHoursSettings(
            settings.GetValueOrDefault("Works.Pricing") == Hours && rate > 0,
            rate);
    }

    /// <summary>
    /// Предпросмотр перевода прайса: у каждой работы норма, выведенная из её цены по
    /// ставке её группы или заданной, и цена, которая из неё получится.
    /// </summary>
    public async Task<List<NormConversionRow>> PreviewAsync(long hourRate)
    {
        Validate(hourRate);
        await using var db = await dbFactory.CreateDbContextAsync();
        var works = await db.Works.AsNoTracking().Include(w => w.WorkGroup).ToListAsync();

        return works.Select(w =>
        {
            var rate = w.WorkGroup?.HourRate ?? hourRate;
            var hours = NormHours.HoursOf(w.Price, rate);
            return new NormConversionRow(
                w.Id, w.WorkGroup?.Name, w.Name, w.Price, hours,
                NormHours.PriceOf(hours, rate), rate);
        }).OrderBy(r => r.GroupName ?? "", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Переводит работы на нормо-часы: норма выводится из цены по ставке группы или общей,
    /// и по этой норме цена пересчитывается заново; <paramref name="keepPrice"/> — работы,
    /// которые сохраняют свою цену как фиксированную. Тем же шагом сохраняются ставка и
    /// учёт по нормо-часам.
    /// </summary>
    public async Task SwitchToHoursAsync(long hourRate, IReadOnlySet<int> keepPrice)
    {
        Validate(hourRate);
        await using var db = await dbFactory.CreateDbContextAsync();
        var works = await db.Works.Include(w => w.WorkGroup).ToListAsync();

        foreach (var work in works)
        {
            var rate = work.WorkGroup?.HourRate ?? hourRate;
            work.FixedPrice = keepPrice.Contains(work.Id);
            work.NormHours = NormHours.HoursOf(work.Price, rate);
            NormHours.Apply(work, rate);
        }

        await SetAsync(db, "Works.HourRate", hourRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        await SetAsync(db, "Works.Pricing", Hours);
        await db.SaveChangesAsync();
    }

    /// <summary>Названия должностей с почасовой оплатой, по алфавиту.</summary>
    public async Task<List<string>> HourPositionsAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var names = await db.Positions.AsNoTracking()
            .Where(p => p.PayScheme == Data.Entities.PayScheme.PerHour)
            .Select(p => p.Name).ToListAsync();
        return names.Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Возвращает учёт по фиксированной цене, цены работ не меняются.</summary>
    public async Task SwitchToPricesAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await SetAsync(db, "Works.Pricing", null);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Меняет стоимость нормо-часа — общую, для работ без ставки группы. При учёте по
    /// нормо-часам работы без ставки группы пересчитываются по новой ставке; работы со
    /// ставкой группы не меняются.
    /// </summary>
    public async Task SetHourRateAsync(long hourRate)
    {
        Validate(hourRate);
        await using var db = await dbFactory.CreateDbContextAsync();

        var settings = await ReadAsync(db);
        if (settings.ByHours)
            foreach (var work in await db.Works.Where(w => w.WorkGroup == null || w.WorkGroup.HourRate == null).ToListAsync())
                NormHours.Apply(work, hourRate);

        await SetAsync(db, "Works.HourRate", hourRate.ToString(System.Globalization.CultureInfo.InvariantCulture));
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Ставка группы — отдельная, null снимает её и группа снова берёт общую. При учёте
    /// по нормо-часам работы группы пересчитываются по её ставке или, если она снята, по общей.
    /// </summary>
    public async Task SetGroupRateAsync(int groupId, long? hourRate)
    {
        if (hourRate is { } rate)
            Validate(rate);

        await using var db = await dbFactory.CreateDbContextAsync();
        var group = await db.WorkGroups.FirstOrDefaultAsync(g => g.Id == groupId)
            ?? throw new ServiceException("Группа не найдена.");
        group.HourRate = hourRate;

        var settings = await ReadAsync(db);
        if (settings.ByHours)
            foreach (var work in await db.Works.Where(w => w.WorkGroupId == groupId).ToListAsync())
                NormHours.Apply(work, settings.RateFor(group));

        await db.SaveChangesAsync();
    }

    private static void Validate(long hourRate)
    {
        if (hourRate <= 0)
            throw new ServiceException("Укажите стоимость нормо-часа, например 2000.");
        if (hourRate % 100 != 0)
            throw new ServiceException("Стоимость нормо-часа — в целых рублях.");
    }

    /// <summary>Создаёт или обновляет настройку по ключу; сохраняет изменения вызывающий.</summary>
    private static async Task SetAsync(AppDbContext db, string key, string? value)
    {
        var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == key);
        if (setting is null)
            db.Settings.Add(new AppSetting { Key = key, Value = value });
        else
            setting.Value = value;
    }
}
