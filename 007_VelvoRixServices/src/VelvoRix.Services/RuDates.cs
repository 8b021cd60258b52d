using System.Globalization;

namespace VelvoRix.Services;

/// <summary>
/// Даты по-русски для выгрузок и отчётов. Генитив месяца задаём явно —
/// «19 мая 2026 г.», а не именительный «19 Май».
/// </summary>
public static class RuDates
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Первое число месяца — начало отчётного периода.</summary>
    public static DateTime MonthStart(DateTime date) => new(date.Year, date.Month, 1);

    /// <summary>Месяц и год, например «май 2026».</summary>
    public static string Month(DateTime month) =>
        $"{Russian.DateTimeFormat.MonthNames[month.Month - 1]} {month.Year}";

    /// <summary>«Май 2026» — с заглавной.</summary>
    public static string MonthTitle(DateTime month) =>
        $"{Russian.TextInfo.ToTitleCase(Russian.DateTimeFormat.MonthNames[month.Month - 1])} {month.Year}";

    /// <summary>«19 мая 2026 г.»</summary>
    public static string Long(DateTime date) =>
        $"{date.Day} {Russian.DateTimeFormat.MonthGenitiveNames[date.Month - 1]} {date.Year} г.";

    /// <summary>««19» мая 2026 г.»</summary>
    public static string Quoted(DateTime date) =>
        $"«{date.Day:00}» {Russian.DateTimeFormat.MonthGenitiveNames[date.Month - 1]} {date.Year} г.";
}
