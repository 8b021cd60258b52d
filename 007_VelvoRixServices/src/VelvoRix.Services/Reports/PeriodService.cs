namespace VelvoRix.Services.Reports;

/// <summary>Счёт по датам визитов клиента.</summary>
public static class PeriodService
{
    /// <summary>Раз в сколько дней приезжает: средний промежуток между разными днями визитов,
    /// по возрастанию дат. Меньше двух дней визитов — пусто.</summary>
    public static int? ComingIn(IReadOnlyList<DateTime> visits)
    {
        var days = visits.Select(v => v.Date).Distinct().ToList();
        if (days.Count < 2) return null;
        // Expects visits sorted ascending, since first and last are taken by position. Days 1, 4
        // and 10 give 9/2 = 4.5, which rounds to 5.
        return (int)Math.Round((days[^1] - days[0]).TotalDays / (days.Count - 1), MidpointRounding.AwayFromZero);
    }
}
