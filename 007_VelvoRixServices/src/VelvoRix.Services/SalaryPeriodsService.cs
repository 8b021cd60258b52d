using System.Globalization;
using System.Text.Json;
using VelvoRix.Data;

namespace VelvoRix.Services;

/// <summary>
/// Сроки выдачи зарплаты; хранятся в настройке <c>Salary.Periods</c> — список с датой вступления (строки <c>yyyy-MM-dd</c>).
/// </summary>
public sealed class SalaryPeriodsService(SettingsService settings, IClock clock)
{
    /// <summary>Начало расчётного окна, к которому относится <paramref name="day"/>
    /// (по периоду, действующему в этот день).</summary>
    public async Task<DateTime> PartStartAsync(DateTime? day = null)
    {
        var date = (day ?? clock.Now).Date;
        var calendar = await CalendarAsync();
        return calendar.At(date).PartOf(date).Item1;
    }

    /// <summary>Календарь расчётных периодов — список с датой вступления. Битое/пустое значение даёт
    /// пустой календарь.</summary>
    public async Task<SalaryCalendar> CalendarAsync()
    {
        var raw = await settings.GetAsync("Salary.Periods");
        if (string.IsNullOrWhiteSpace(raw))
            return new SalaryCalendar([]);
        try
        {
            var stored = JsonSerializer.Deserialize<List<Stored>>(raw) ?? [];
            List<SalaryCalendar.Rule> rules = [];
            foreach (var entry in stored)
            {
                var periods = new SalaryPeriods(entry.Monthly, entry.Start, entry.SecondStart, entry.ByServiceMonth);
                periods.Validate();
                rules.Add(new SalaryCalendar.Rule(
                    entry.Since != null
                        ? DateTime.ParseExact(entry.Since, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : null,
                    periods));
            }

            return new SalaryCalendar(rules);
        }
        catch (Exception ex) when (ex is JsonException or ServiceException or FormatException)
        {
            return new SalaryCalendar([]);
        }
    }

    /// <summary>Текущее действующее расчётное окно (последний вступивший период).</summary>
    public async Task<SalaryPeriods> GetAsync() => (await CalendarAsync()).Current;

    /// <summary>
    /// Сохраняет период. Ещё не вступившие правила календаря отбрасываются. Если месяцы совпадают с последним
    /// правилом — оно заменяется; иначе новый период вступает со дня после конца текущего расчётного окна.
    /// Возвращает дату вступления или null, если период записан без даты вступления.
    /// </summary>
    /// <param name="fromStart">С самого начала — прежний календарь отбрасывается целиком.</param>
    public async Task<DateTime?> SaveAsync(SalaryPeriods periods, bool fromStart = false)
    {
        periods.Validate();
        var today = clock.Now.Date;
        var rules = fromStart
            ? []
            : (await CalendarAsync()).Rules.Where(r => r.Since == null || r.Since <= today).ToList();
        DateTime? since = null;
        if (rules.Count == 0)
            rules.Add(new SalaryCalendar.Rule(null, periods));
        else if (rules[^1].Periods.SameMonths(periods))
            rules[^1] = rules[^1] with { Periods = periods };
        else
        {
            var (_, oldTo) = rules[^1].Periods.PartOf(today);
            since = oldTo.AddDays(1);
            rules.Add(new SalaryCalendar.Rule(since, periods));
        }

        await settings.SetAsync("Salary.Periods", JsonSerializer.Serialize(rules.Select(r => new Stored(
            r.Since?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.Periods.Monthly,
            r.Periods.Start,
            r.Periods.SecondStart,
            r.Periods.ByServiceMonth))));
        return since;
    }

    private sealed record Stored(string? Since, bool Monthly, int Start, int SecondStart, bool ByServiceMonth);
}
