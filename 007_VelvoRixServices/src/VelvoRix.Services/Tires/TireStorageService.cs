/*
 * Keeps the records of customers' tire sets stored on numbered rack places, along with the storage
 * settings: per-diameter tariffs, the summer season months and the rack layout. Settings are
 * stored as JSON and reread by each operation that needs them, so states and overdue fees always
 * follow the current tariffs. Acceptance and issue charge money by adding a work line to a work
 * order through WorkOrderService. The two cancel methods undo that by removing the order when it
 * holds nothing else. Each method opens its own short-lived context from the factory.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Tires;

/// <summary>Учёт хранения шин клиентов и настройки тарифов.</summary>
public sealed partial class TireStorageService(IDbContextFactory<AppDbContext> dbFactory, SettingsService settings,
    WorkOrderService orders, UserSession session, LicenseGate license, IClock clock)
{
    /// <summary>
    /// Row marks a stored set as EndingSoon when 0 to 14 days remain. Expiry day itself counts as
    /// 0, because OverdueSteps only starts counting after the until date.
    /// </summary>
    public const int SoonDays = 14;      // «Заканчивается» — за столько дней до срока

    // ── Настройки ──

    /// <summary>Настройки хранения шин из таблицы settings (ключ «Tires.Settings»).</summary>
    public async Task<TireSettings> GetSettingsAsync()
    {
        var json = await settings.GetAsync("Tires.Settings");
        // Missing or blank settings fall back to the defaults without touching storage.
        if (string.IsNullOrWhiteSpace(json))
            return TireSettings.Default;

        // Настройки из более ранних версий: радиусы стали диаметрами (диаметр = радиус × 2).
        json = json.Replace("\"RadiusFrom\"", "\"DiameterFrom\"")
                   .Replace("\"RadiusTo\"", "\"DiameterTo\"");

        // A literal JSON null deserializes to null and also falls back to the defaults.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<TireSettings>(json) ?? TireSettings.Default;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON, already with the keys renamed, is handed to KeepBrokenAsync under
            // the same key. Defaults are returned instead of throwing, so the tire pages still
            // open.
            await settings.KeepBrokenAsync("Tires.Settings", json);
            return TireSettings.Default;
        }
    }

    /// <summary>
    /// Checks every rule before the single write; any violation throws ServiceException and nothing
    /// is stored.
    /// </summary>
    public async Task SaveSettingsAsync(TireSettings value)
    {
        // Summer is limited to months 2–11, so winter always keeps at least December and January.
        // Quote relies on this: SummerFrom − 1 is always a valid month.
        if (value.SummerFrom is < 2 or > 11 || value.SummerTo is < 2 or > 11 || value.SummerFrom > value.SummerTo)
            throw new ServiceException("Летний сезон хранения — с февраля по ноябрь, начало не позже конца; зимний — остальные месяцы.");
        // Same 1–24 range that AcceptAsync enforces for an explicit month count.
        if (value.DefaultMonths is < 1 or > 24)
            throw new ServiceException("Месяцев хранения по умолчанию — от 1 до 24.");

        foreach (var p in value.Prices)
        {
            // Same 10–30 range that DiameterOf accepts for a bare number.
            if (p.DiameterFrom is < 10 or > 30 || p.DiameterTo is < 10 or > 30 || p.DiameterFrom > p.DiameterTo)
                throw new ServiceException("Диаметр в ценах — от 10 до 30 дюймов, «от» не больше «до».");
            if (p.WithoutRims < 0 || p.OnRims < 0 || p.OverdueWithoutRims < 0 || p.OverdueOnRims < 0)
                throw new ServiceException("Цены не могут быть отрицательными.");
        }
        // Each price row is expanded into every diameter it covers. For example, rows 13–15 and
        // 15–17 give seven values but only five distinct ones, so the overlap on 15 is rejected.
        // Gaps between rows are not rejected.
        var covered = value.Prices.SelectMany(p => Enumerable.Range(p.DiameterFrom, p.DiameterTo - p.DiameterFrom + 1)).ToList();
        if (covered.Count != covered.Distinct().Count())
            throw new ServiceException("Диаметры в строках цен пересекаются — у каждого диаметра одна цена.");

        foreach (var r in value.Racks)
        {
            if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Contains('-'))
                throw new ServiceException("У стеллажа — название без дефиса: «А», «Б», «2».");
            if (r.Shelves is < 1 or > 20 || r.Places is < 1 or > 99)
                throw new ServiceException($"Стеллаж «{r.Name}»: полок — от 1 до 20, мест на полке — от 1 до 99.");
        }
        // Names are compared trimmed and upper-cased, so "а" and " А" count as the same rack.
        if (value.Racks.Select(r => r.Name.Trim().ToUpperInvariant()).Distinct().Count() != value.Racks.Count)
            throw new ServiceException("Названия стеллажей повторяются.");

        // Stores a copy with rows sorted by starting diameter and rack names trimmed; the passed
        // object itself is not modified.
        var cleaned = value with
        {
            Prices = value.Prices.OrderBy(p => p.DiameterFrom).ToList(),
            Racks = value.Racks.Select(r => r with { Name = r.Name.Trim() }).ToList()
        };
        await settings.SetAsync("Tires.Settings", System.Text.Json.JsonSerializer.Serialize(cleaned));
    }

    // ── Срок и цена хранения ──

    /// <summary>Срок и цена хранения шин, принятых <paramref name="accepted"/>.</summary>
    public static TireQuote Quote(TireSettings s, TireSeason season, int diameter, bool onRims, DateTime accepted,
        int? months = null)
    {
        // Only the calendar day matters; the time of acceptance is dropped.
        var day = accepted.Date;
        var tariff = s.PriceFor(diameter);
        // A diameter with no tariff prices at 0. The last TireQuote argument then reports false,
        // so callers can tell that no price row matched.
        var price = tariff is null ? 0 : (onRims ? tariff.OnRims : tariff.WithoutRims);
        var what = $"Хранение шин R{diameter} {(onRims ? "на дисках" : "без дисков")}";

        // Days mode charges the monthly price times the month count, ending the day before the
        // same date n months later. Example: accepted 15.03.2024 for 6 months at 500 gives until
        // 14.09.2024 and 3000.
        if (s.Mode == TireStorageMode.Days)
        {
            var n = months ?? s.DefaultMonths;
            var expiry = day.AddMonths(n);
            var until = expiry.AddDays(-1);
            var span = $"{n} мес.";
            return new TireQuote(until, price * n, $"{span}, до {until:dd.MM.yyyy}", what + ", " + span, tariff is not null);
        }

        // Зимние шины хранятся летом, летние — зимой; всесезонные — по месяцу приёма.
        var summerMonth = day.Month >= s.SummerFrom && day.Month <= s.SummerTo;
        // isSummer means the set is kept through the summer season. Winter tires take that period,
        // summer tires take the winter, and all-season tires take the season of the acceptance
        // month.
        var isSummer = season switch
        {
            TireSeason.WinterNonStudded or TireSeason.WinterStudded => true,
            TireSeason.Summer => false,
            _ => summerMonth
        };
        // Season mode charges one flat price per season, whatever the acceptance date.
        if (isSummer)
        {
            // Летний — до конца месяца SummerTo этого года, а если шины пришли позже — следующего.
            var year = day.Month <= s.SummerTo ? day.Year : day.Year + 1;
            // Example with SummerFrom 4 and SummerTo 10: winter tires accepted 20.11.2024 are past
            // October, so they are kept until 31.10.2025.
            var until = new DateTime(year, s.SummerTo, DateTime.DaysInMonth(year, s.SummerTo));
            return new TireQuote(until, price, $"летний сезон хранения ({s.SummerText}), до {until:dd.MM.yyyy}", $"{what}, лето {year}", tariff is not null);
        }

        // Зимний — до конца месяца перед SummerFrom ближайшей весны.
        var firstYear = day.Month < s.SummerFrom ? day.Year : day.Year + 1;
        var lastMonth = s.SummerFrom - 1;
        var untilWinter = new DateTime(firstYear, lastMonth, DateTime.DaysInMonth(firstYear, lastMonth));
        return new TireQuote(untilWinter, price, $"зимний сезон хранения ({s.WinterText}), до {untilWinter:dd.MM.yyyy}", $"{what}, зима {firstYear - 1}/{firstYear % 100:00}", tariff is not null);
    }

    /// <summary>
    /// Counts overdue billing steps between the until date and today, ignoring time of day. The
    /// result is 0 on or before the until date.
    /// </summary>
    public static int OverdueSteps(TireOverdueStep step, DateTime until, DateTime today)
    {
        var u = until.Date;
        var t = today.Date;
        if (t <= u) return 0;
        // Example for 8 days late: Week gives (8+6)/7 = 2, Day gives 8, and Month gives 1.
        return step switch
        {
            TireOverdueStep.Week => (t - u).Days is var d ? (d + 6) / 7 : 0,   // округление вверх
            TireOverdueStep.Day => (t - u).Days,
            _ => Month()
        };
        // Uses AddMonths, which clips to the month's last day. Example: until 31.01.2024 and today
        // 01.03.2024: one month gives 29.02, which is still before today; two months give 31.03,
        // so the result is 2.
        int Month()
        {
            // Начатые месяцы просрочки: сколько месяцев прибавить к сроку, чтобы дойти до сегодня.
            var steps = 1;
            while (u.AddMonths(steps) < t) steps++;
            return steps;
        }
    }

    /// <summary>Расшифровка просрочки для клиента: «3 недели», «2 месяца», «10 дней».</summary>
    public static string StepsText(TireOverdueStep step, int steps) => step switch
    {
        TireOverdueStep.Week => $"{steps} {RuWords.Plural(steps, "неделя", "недели", "недель")}",
        TireOverdueStep.Day => $"{steps} {RuWords.Plural(steps, "день", "дня", "дней")}",
        _ => $"{steps} {RuWords.Plural(steps, "месяц", "месяца", "месяцев")}"
    };

    /// <summary>Доплата за просрочку по текущему тарифу.</summary>
    public static long OverdueFee(TireSettings s, TireStorage storage, int steps)
    {
        // Zero steps short-circuit before the tariff lookup.
        if (steps == 0) return 0;
        var tariff = s.PriceFor(storage.Diameter);
        // The rate comes from the current tariff for the stored diameter, not from the one in
        // force at acceptance. A missing tariff means no fee.
        return tariff is null ? 0 : steps * (storage.OnRims ? tariff.OverdueOnRims : tariff.OverdueWithoutRims);
    }

    /// <summary>Диаметр в дюймах из произвольного размера: рабочий вид, вид «две дроби» или голый диаметр; иначе null.</summary>
    public static int? DiameterOf(string size)
    {
        // Falls back to the trimmed raw text when normalization yields null; null input becomes an
        // empty string.
        var normalized = TireSizes.Normalize(size) ?? (size ?? "").Trim();
        var m = DiameterPattern().Match(normalized);
        // The first R (Latin or Cyrillic, either case) followed by two digits wins. For example,
        // "205/55 R16" yields 16; this path does not range-check the value.
        if (m.Success)
            return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // NumberStyles.None rejects signs and separators, so only a plain integer such as "16" in
        // 10–30 is accepted here.
        return int.TryParse(normalized, NumberStyles.None, CultureInfo.InvariantCulture, out var d) && d is >= 10 and <= 30
            ? d : null;
    }

    /// <summary>
    /// Optional spaces are allowed between the letter and the digits, as in "R 16".
    /// </summary>
    [GeneratedRegex(@"[RrРр]\s*(\d{2})")]
    private static partial Regex DiameterPattern();

    public static string SeasonText(TireSeason season) => season switch
    {
        TireSeason.Summer => "летние",
        TireSeason.WinterStudded => "зимние шипованные",
        TireSeason.WinterNonStudded => "зимние нешипованные",
        _ => "всесезонные"
    };

    /// <summary>
    /// Only the two winter kinds count; all-season tires are not winter.
    /// </summary>
    public static bool IsWinter(TireSeason season) => season is TireSeason.WinterNonStudded or TireSeason.WinterStudded;

    /// <summary>Подсказки имён и размеров шин по всей базе хранения.</summary>
    public async Task<TireNames> NamesAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Query filters are ignored so suggestions come from every storage record. Brand/model
        // pairs are distinct, and pairs with no brand are skipped.
        var brands = await db.TireStorages.IgnoreQueryFilters()
            .Where(t => t.TireBrand != null)
            .Select(t => new { t.TireBrand, t.TireModel })
            .Distinct().ToListAsync();
        // Sizes come from the same unfiltered set, de-duplicated by the database.
        var sizes = await db.TireStorages.IgnoreQueryFilters()
            .Select(t => t.Size)
            .Distinct().ToListAsync();
        return new TireNames(brands.Select(t => (t.TireBrand!, t.TireModel)).ToList(), sizes);
    }

    // ── Чтение ──

    /// <summary>Строки хранения по состоянию; поиск — по номеру квитанции, клиенту, телефону и госномеру.</summary>
    public async Task<List<TireStorageRow>> ListAsync(TireState? state = null, string? search = null)
    {
        // Settings and today are read once, so every row in the list is judged against the same
        // tariffs and date.
        var s = await GetSettingsAsync();
        var today = clock.Now.Date;
        await using var db = await dbFactory.CreateDbContextAsync();

        // Фильтры запросов не применяются: видны все хранения.
        var query = db.TireStorages.IgnoreQueryFilters().AsNoTracking()
            .Include(t => t.Client).Include(t => t.Car).AsQueryable();
        // Issued selects issued sets only. Every other value, including null and Active, selects
        // sets still in storage.
        query = state == TireState.Issued
            ? query.Where(t => t.IssuedAt != null)
            : query.Where(t => t.IssuedAt == null);

        // Строки собираются тут: просрочка считается от текущих настроек (шаг и тарифы).
        var rows = (await query.ToListAsync()).Select(t => Row(s, t, today));
        // EndingSoon and Overdue depend on today and the settings, so they are filtered in memory
        // after Row. Active is not narrowed further.
        if (state is TireState.EndingSoon or TireState.Overdue)
            rows = rows.Where(r => r.State == state);   // фильтр по состоянию — уже посчитанному

        // An empty search key leaves the rows unfiltered. Otherwise the key must occur in the
        // combined text of the receipt number, client, phone, plate, car make, car model and
        // tires.
        var key = SearchNormalizer.QueryKey(search);
        if (key.Length > 0)
            rows = rows.Where(r => SearchNormalizer.Combine(
                r.Storage.Id.ToString(CultureInfo.InvariantCulture), r.Client, r.Phone, r.Plate,
                r.Storage.Car?.Make, r.Storage.Car?.Model, r.Storage.Tires).Contains(key));

        // Issued sets are listed newest issue first. Stored sets are listed by nearest until date,
        // with Id breaking ties.
        return state == TireState.Issued
            ? [.. rows.OrderByDescending(r => r.Storage.IssuedAt)]
            : [.. rows.OrderBy(r => r.Storage.Until).ThenBy(r => r.Storage.Id)];
    }

    private static TireStorageRow Row(TireSettings s, TireStorage t, DateTime today)
    {
        // Issued sets are never overdue, whatever their until date.
        var overdue = t.IssuedAt is null ? OverdueSteps(s.Step, t.Until, today) : 0;
        // States are checked in order: issued, then overdue, then at most SoonDays left, otherwise
        // active.
        var state = t.IssuedAt is not null ? TireState.Issued
            : overdue > 0 ? TireState.Overdue
            : (t.Until.Date - today).Days <= SoonDays ? TireState.EndingSoon
            : TireState.Active;
        // Joins only the non-blank make and model, so a car with only a make shows just that. No
        // car yields null.
        var vehicle = t.Car is null ? null : string.Join(" ", new[] { t.Car.Make, t.Car.Model }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        // Fee and step text are computed from the current settings; OverdueText stays null when
        // nothing is overdue.
        return new TireStorageRow(t, t.Client.Name, t.Client.Phone, vehicle, t.Car?.PlateNumber, state, overdue,
            OverdueFee(s, t, overdue))
        { OverdueText = overdue > 0 ? StepsText(s.Step, overdue) : null };
    }

    public async Task<TireStorageRow> GetAsync(int id)
    {
        var s = await GetSettingsAsync();
        await using var db = await dbFactory.CreateDbContextAsync();
        // Like ListAsync, ignores query filters so any record can be opened by Id.
        var t = await db.TireStorages.IgnoreQueryFilters().AsNoTracking()
                    .Include(t => t.Client).Include(t => t.Car)
                    .FirstOrDefaultAsync(t => t.Id == id)
                ?? throw new ServiceException("Хранение не найдено.");
        return Row(s, t, clock.Now.Date);
    }

    /// <summary>Счётчики по состояниям и свободных мест для главной страницы.</summary>
    public async Task<TireCounters> CountersAsync()
    {
        var s = await GetSettingsAsync();
        // ListAsync with no arguments returns only sets still in storage, so Stored counts
        // occupied sets.
        var rows = await ListAsync();
        var places = s.Places.ToList();
        // Places are compared case-insensitively, matching the check in ValidateAsync. Occupied
        // places missing from the rack settings do not reduce FreePlaces.
        var taken = rows.Select(r => r.Storage.Place)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new TireCounters(
            Stored: rows.Count,
            EndingSoon: rows.Count(r => r.State == TireState.EndingSoon),
            Overdue: rows.Count(r => r.State == TireState.Overdue),
            FreePlaces: places.Count(p => !taken.Contains(p)),
            Places: places.Count);
    }

    /// <summary>Есть ли хранящиеся шины — для подсказки об импорте.</summary>
    public async Task<bool> AnyStoredAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Unlike the listing methods, this query keeps the context's query filters.
        return await db.TireStorages.AnyAsync(t => t.IssuedAt == null);
    }

    /// <summary>Свободные места из настроек стеллажей; <paramref name="except"/> — свой комплект при смене места.</summary>
    public async Task<List<string>> FreePlacesAsync(int except = 0)
    {
        var s = await GetSettingsAsync();
        await using var db = await dbFactory.CreateDbContextAsync();
        // The set given by except is left out, so its own current place is offered as free when
        // moving it.
        var taken = (await db.TireStorages
            .Where(t => t.IssuedAt == null && t.Id != except).Select(t => t.Place).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return s.Places.Where(p => !taken.Contains(p)).ToList();
    }

    // ── Приём ──

    /// <summary>
    /// Принять шины на хранение и выдать квитанцию. Оплата — доходом наряда:
    /// в <paramref name="data"/> указанный наряд машины или новый (<see cref="TireStorageData.OrderId"/> = null),
    /// пустой новый не создаётся. <see cref="TireStorageData.Price"/> = 0 — бесплатный комплект, наряда нет.
    /// </summary>
    public async Task<TireStorage> AcceptAsync(TireStorageData data)
    {
        // Licence and role checks run before any validation or data access.
        license.DemandModule("tires");
        session.DemandReception("принимать шины на хранение");
        if (data.Price < 0)
            throw new ServiceException("Цена хранения не может быть отрицательной.");
        // A null month count passes this check, because relational patterns do not match null;
        // Quote then uses DefaultMonths.
        if (data.Months is < 1 or > 24)
            throw new ServiceException("Месяцев хранения — от 1 до 24.");
        // A paid set without an existing order would open a new order that is paid at once, which
        // a limited session may not do.
        if (data.OrderId is null && data.Price > 0 && session.IsLimited)
            throw new ServiceException("При урезанном входе нельзя принимать оплату, а хранение в новом наряде оплачивается сразу. Выберите открытый наряд машины или войдите полностью.");

        // Validation uses its own context, disposed before the order is touched.
        await using (var check = await dbFactory.CreateDbContextAsync())
            await ValidateAsync(check, data);     // владение автомобилем и свободное место

        var s = await GetSettingsAsync();
        var now = clock.Now;
        // ValidateAsync has already rejected sizes without a diameter, so Value cannot fail here.
        var diameter = DiameterOf(data.Size)!.Value;
        // Only the quote's end date and work line are used. The charged amount is data.Price as
        // entered, not the quoted price.
        var q = Quote(s, data.Season, diameter, data.OnRims, now, data.Months);
        // An explicit end date from the form overrides the computed one but may not be earlier
        // than today.
        var until = data.Until?.Date ?? q.Until;
        if (until < now.Date)
            throw new ServiceException("Срок хранения не может быть раньше сегодняшнего дня.");

        // Оплата входит в квитанцию наряда; бесплатное хранение — без наряда.
        int? orderId = null;
        if (data.Price > 0)
        {
            // The quote's work line becomes the order work, charged at data.Price. Orders are only
            // touched for paid sets.
            var order = await orders.AddWorkAsync(data.OrderId, data.ClientId, data.CarId, q.Line, data.Price);
            orderId = order.Id;
        }

        await using var db = await dbFactory.CreateDbContextAsync();
        var storage = new TireStorage
        {
            AcceptedAt = now, Until = until,
            Months = s.Mode == TireStorageMode.Days ? (data.Months ?? s.DefaultMonths) : null,
            Price = data.Price, WorkOrderId = orderId
        };
        Apply(storage, data, diameter);
        db.TireStorages.Add(storage);
        await db.SaveChangesAsync();
        return storage;
    }

    /// <summary>
    /// Changes only descriptive fields through Apply; the end date, price and linked order stay as
    /// accepted.
    /// </summary>
    public async Task<TireStorage> UpdateAsync(TireStorageData data)
    {
        session.DemandReception("менять хранение шин");
        await using var db = await dbFactory.CreateDbContextAsync();
        var storage = await db.TireStorages.FirstOrDefaultAsync(t => t.Id == data.Id)
                      ?? throw new ServiceException("Хранение не найдено.");
        if (storage.IssuedAt is not null)
            throw new ServiceException("Шины уже выданы — запись хранения не меняется.");
        // data.Id excludes this record from the busy-place check, so keeping the same place
        // passes.
        await ValidateAsync(db, data);
        Apply(storage, data, DiameterOf(data.Size)!.Value);
        await db.SaveChangesAsync();
        return storage;
    }

    /// <summary>
    /// Выдача шин. С просрочкой доплата добавляется работой в указанный наряд или в новый.
    /// Выдача и доплата — одна операция.
    /// </summary>
    public async Task<TireStorage> IssueAsync(int id, int? orderId)
    {
        session.DemandReception("выдавать шины с хранения");
        // GetAsync computes the fee from today's date and the current tariffs.
        var row = await GetAsync(id);
        if (row.Storage.IssuedAt is not null)
            throw new ServiceException($"Шины № {id} уже выданы {row.Storage.IssuedAt:dd.MM.yyyy}.");
        if (row.OverdueFee > 0 && orderId is null && session.IsLimited)
            throw new ServiceException("При урезанном входе нельзя принимать оплату, а доплата в новом наряде оплачивается сразу. Выберите открытый наряд машины или войдите полностью.");

        int? feeOrder = null;
        if (row.OverdueFee > 0)
        {
            // The fee is added as a work before the set is marked issued; the work line includes
            // the receipt number and the overdue text.
            var order = await orders.AddWorkAsync(orderId, row.Storage.ClientId, row.Storage.CarId,
                $"Доплата за просрочку хранения шин № {id}: {row.OverdueText}", row.OverdueFee);
            feeOrder = order.Id;
        }

        await using var db = await dbFactory.CreateDbContextAsync();
        var storage = await db.TireStorages.FirstAsync(t => t.Id == id);
        storage.IssuedAt = clock.Now;
        // A zero fee is stored as null rather than 0.
        storage.OverdueFee = row.OverdueFee > 0 ? row.OverdueFee : null;
        storage.IssueOrderId = feeOrder;
        await db.SaveChangesAsync();
        return storage;
    }

    /// <summary>
    /// Отменить ошибочный приём: запись хранения удаляется вместе с нарядом оплаты,
    /// если в нём больше ничего нет и он не оплачен.
    /// </summary>
    public async Task CancelAcceptAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var storage = await db.TireStorages.FirstOrDefaultAsync(t => t.Id == id)
                      ?? throw new ServiceException("Хранение не найдено.");
        if (storage.IssuedAt is not null)
            throw new ServiceException($"Шины № {id} уже выданы — приём не отменить.");

        // DropOrderAsync throws before anything is saved, so a paid or shared order leaves the
        // storage record untouched. A payment order that no longer exists does not block
        // cancellation.
        if (storage.WorkOrderId is { } orderId)
            await DropOrderAsync(db, orderId);

        db.TireStorages.Remove(storage);
        // The record removal and any order removal are saved together in one SaveChanges.
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Отменить ошибочную выдачу: шины снова числятся на хранении,
    /// наряд доплаты удаляется, если в нём больше ничего нет и он не оплачен.
    /// </summary>
    public async Task CancelIssueAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var storage = await db.TireStorages.FirstOrDefaultAsync(t => t.Id == id)
                      ?? throw new ServiceException("Хранение не найдено.");
        // Cancelling a set that is not issued does nothing and does not throw.
        if (storage.IssuedAt is null) return;
        if (storage.IssueOrderId is { } orderId)
            await DropOrderAsync(db, orderId);
        // All three issue fields are cleared, so the set counts as stored again with its original
        // until date.
        storage.IssuedAt = null;
        storage.OverdueFee = null;
        storage.IssueOrderId = null;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Only marks the order for removal; the caller's SaveChanges applies it.
    /// </summary>
    private static async Task DropOrderAsync(AppDbContext db, int orderId)
    {
        var order = await db.WorkOrders.Include(o => o.Works).Include(o => o.Parts)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        if (order is null) return;
        // Payments marked as canceled do not block removal.
        if (await db.Payments.AnyAsync(p => p.WorkOrderId == orderId && !p.IsCanceled))
            throw new ServiceException($"По наряду № {orderId} уже есть оплата — отменять нельзя.");
        // An order may be removed only while open and holding exactly one work (the storage line)
        // and no parts.
        if (order.Status == WorkOrderStatus.Closed || order.Works.Count != 1 || order.Parts.Count > 0)
            throw new ServiceException($"В наряде № {orderId} уже есть и другое — отменять нельзя.");
        db.WorkOrders.Remove(order);
    }

    // ── Проверки и разнесение ──

    private static async Task ValidateAsync(AppDbContext db, TireStorageData data)
    {
        if (!await db.Clients.AnyAsync(c => c.Id == data.ClientId))
            throw new ServiceException("Выберите клиента.");
        // The car must belong to the client through an ownership with no end date.
        if (data.CarId is { } carId
            && !await db.CarOwnerships.AnyAsync(o => o.CarId == carId && o.ClientId == data.ClientId && o.To == null))
            throw new ServiceException("Этот автомобиль не принадлежит выбранному клиенту.");
        if (data.WheelCount is < 1 or > 10)
            throw new ServiceException("Колёс — от 1 до 10.");
        // The error message shows the trimmed input; a null size prints as empty.
        if (DiameterOf(data.Size) is null)
            throw new ServiceException($"Не понятен размер «{data.Size?.Trim()}». Пишите как удобно: 205/55 R16, 205 55 16, 205\\55 16 — или выберите из списка ▾.");
        var place = data.Place?.Trim();
        if (string.IsNullOrEmpty(place))
            throw new ServiceException("Укажите место хранения.");

        // Occupied places are loaded into memory so they can be compared trimmed and
        // case-insensitively. The record being edited is left out.
        var busy = await db.TireStorages
            .Where(t => t.IssuedAt == null && t.Id != data.Id)
            .Select(t => new { t.Id, t.Place }).ToListAsync();
        if (busy.FirstOrDefault(t => string.Equals(t.Place, place, StringComparison.OrdinalIgnoreCase)) is { } occupied)
            throw new ServiceException($"Место {place} занято комплектом № {occupied.Id}.");
    }

    /// <summary>
    /// The diameter is passed in already parsed. All free-text fields are trimmed, and blank ones
    /// become null.
    /// </summary>
    private static void Apply(TireStorage storage, TireStorageData data, int diameter)
    {
        storage.ClientId = data.ClientId;
        storage.CarId = data.CarId;
        storage.WheelCount = data.WheelCount;
        storage.OnRims = data.OnRims;
        storage.TireBrand = Clean(data.TireBrand);
        storage.TireModel = Clean(data.TireModel);
        // Stores the normalized size when normalization succeeds, otherwise the trimmed input.
        storage.Size = TireSizes.Normalize(data.Size) ?? data.Size.Trim();
        storage.Diameter = diameter;
        storage.Season = data.Season;
        storage.Tread = Clean(data.Tread);
        storage.Defects = Clean(data.Defects);
        storage.WithBolts = data.WithBolts;
        storage.WithCaps = data.WithCaps;
        storage.WithLocks = data.WithLocks;
        // ValidateAsync has already ensured the trimmed place is not empty.
        storage.Place = data.Place.Trim();
        storage.Comment = Clean(data.Comment);
    }

    /// <summary>
    /// Whitespace-only text is stored as null, so empty fields stay uniform.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
