using System.Globalization;
using System.Text.Json;

namespace VelvoRix.Services.Orders;

/// <summary>Рабочие часы на один день недели.</summary>
public sealed record DaySchedule(DayOfWeek Day, bool IsWorking, TimeSpan Open, TimeSpan Close);

/// <summary>
/// Часы работы автосервиса — одни на весь сервис, не на специалиста.
/// </summary>
public sealed class WorkingHours
{
    /// <summary>Начало и конец дня по умолчанию — для дней без сохранённых часов и для календаря.</summary>
    public static readonly TimeSpan DefaultOpen = TimeSpan.FromHours(9);
    public static readonly TimeSpan DefaultClose = TimeSpan.FromHours(20);

    public static readonly IReadOnlyList<DayOfWeek> WeekOrder = new[]
    { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
      DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };

    public static WorkingHours Default { get; } = new(Array.Empty<DaySchedule>());

    public WorkingHours(IEnumerable<DaySchedule> days)
    {
        var byDay = days.ToDictionary(d => d.Day);
        Days = WeekOrder
            .Select(d => byDay.GetValueOrDefault(d) ?? new DaySchedule(d, true, DefaultOpen, DefaultClose))
            .ToList();
    }

    public IReadOnlyList<DaySchedule> Days { get; }

    public DaySchedule For(DateTime date) =>
        Days.First(d => d.Day == date.DayOfWeek);

    /// <summary>
    /// С какого момента нового клиента можно записать: с текущего времени, но не
    /// раньше открытия, округлён вверх до четверти часа. Если сегодня уже поздно или
    /// выходной — с открытия ближайшего рабочего дня в пределах двух недель.
    /// </summary>
    public DateTime SuggestStart(DateTime now)
    {
        var round = now.Date + TimeSpan.FromMinutes(Math.Ceiling(now.TimeOfDay.TotalMinutes / 15.0) * 15);
        for (var date = now.Date; date < now.Date.AddDays(14); date = date.AddDays(1))
        {
            var day = For(date);
            if (!day.IsWorking) continue;
            var from = date == now.Date && round > date + day.Open ? round : date + day.Open;
            if (from < date + day.Close) return from;
        }
        return round;
    }

    /// <summary>
    /// Самый широкий день — по нему строят недельную сетку в календаре записей.
    /// Если рабочих дней нет, берутся часы по умолчанию.
    /// </summary>
    public (TimeSpan Open, TimeSpan Close) Widest()
    {
        var working = Days.Where(d => d.IsWorking).ToList();
        return working.Count == 0
            ? (DefaultOpen, DefaultClose)
            : (working.Min(d => d.Open), working.Max(d => d.Close));
    }

    public static string Format(TimeSpan time) => $"{(int)time.TotalHours:00}:{time.Minutes:00}";

    /// <summary>
    /// Время из настроек: ЧЧ:мм или ЧЧ.мм, а также «930» и «9».
    /// </summary>
    public static TimeSpan ParseTime(string text, string field)
    {
        var normalized = (text ?? "").Trim().Replace('.', ':');
        if (!normalized.Contains(':') && normalized.Length is 3 or 4)
            normalized = normalized[..^2] + ":" + normalized[^2..];
        var parts = normalized.Split(':');
        if (parts.Length <= 2 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours))
        {
            var minutes = 0;
            if (parts.Length == 1 || int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
                if (minutes < 60 && hours * 60 + minutes <= 24 * 60)
                    return new TimeSpan(hours, minutes, 0);
        }
        throw new ServiceException(field + ": время вида 09:00.");
    }
}

/// <summary>Сохранение часов работы в настройках.</summary>
public sealed class WorkingHoursService
{
    private sealed record StoredDay(int Day, bool Working, string Open, string Close);

    private readonly SettingsService _settings;
    public WorkingHoursService(SettingsService settings) => _settings = settings;

    public async Task<WorkingHours> GetAsync()
    {
        var raw = await _settings.GetAsync("Calendar.WorkingHours");
        if (string.IsNullOrWhiteSpace(raw)) return WorkingHours.Default;
        try
        {
            var days = JsonSerializer.Deserialize<List<StoredDay>>(raw) ?? new();
            return new(days.Select(s => new DaySchedule(
                (DayOfWeek)s.Day, s.Working,
                WorkingHours.ParseTime(s.Open, "Открытие"),
                WorkingHours.ParseTime(s.Close, "Закрытие"))));
        }
        // Испорченные настройки не должны выключать всю запись на прием.
        catch (Exception ex) when (ex is JsonException or ServiceException) { return WorkingHours.Default; }
    }

    public async Task SaveAsync(IEnumerable<DaySchedule> days)
    {
        var week = new WorkingHours(days);
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        foreach (var d in week.Days.Where(d => d.IsWorking))
            if (d.Close <= d.Open)
                throw new ServiceException(culture.TextInfo.ToTitleCase(culture.DateTimeFormat.GetDayName(d.Day)) +
                    ": закрытие должно быть позже открытия.");

        var stored = week.Days.Select(d => new StoredDay(
            (int)d.Day, d.IsWorking, WorkingHours.Format(d.Open), WorkingHours.Format(d.Close)));
        await _settings.SetAsync("Calendar.WorkingHours", JsonSerializer.Serialize(stored));
    }
}
