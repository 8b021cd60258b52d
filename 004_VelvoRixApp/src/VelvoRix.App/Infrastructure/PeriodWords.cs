using System.Globalization;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Период словами для строк итогов: «за сегодня», «за октябрь 2025», «с 01.10.2025».
/// С большой буквы — начало фразы; иначе — продолжение, через пробел. Без границ — пусто.
/// </summary>
public static class PeriodWords
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    public static string Of(DateTime? from, DateTime? to, DateTime today, bool upper)
    {
        var words = Words(from?.Date, to?.Date, today.Date);
        if (words.Length == 0) return "";
        return upper ? char.ToUpper(words[0], Russian) + words[1..] : " " + words;
    }

    private static string Words(DateTime? from, DateTime? to, DateTime today)
    {
        if (from is not { } a) return to is { } end ? $"по {end:dd.MM.yyyy}" : "";
        if (to is not { } b) return $"с {a:dd.MM.yyyy}";
        if (a == b) return a == today ? "за сегодня" : a == today.AddDays(-1) ? "за вчера" : $"за {a:dd.MM.yyyy}";
        if (a.Day == 1 && b == a.AddMonths(1).AddDays(-1)) return "за " + a.ToString("MMMM yyyy", Russian).ToLower(Russian);
        return a.Year != b.Year ? $"за {a:dd.MM.yy} – {b:dd.MM.yy}" : $"за {a:dd.MM} – {b:dd.MM}";
    }
}
