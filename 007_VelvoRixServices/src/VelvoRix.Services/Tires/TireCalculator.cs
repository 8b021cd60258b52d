using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Tires;

/// <summary>Как хранение задано в параметрах.</summary>
public enum TireStorageMode { Seasons, Days }

/// <summary>Шаг просрочки: день или месяц.</summary>
public enum TireOverdueStep { Day, Month, Week }

/// <summary>
/// Прайс хранения: в диапазоне диаметра — без дисков и с дисками.
/// </summary>
public sealed record TirePrice(
    int DiameterFrom, int DiameterTo,
    long WithoutRims, long OnRims,
    long OverdueWithoutRims, long OverdueOnRims);

/// <summary>Стеллаж склада: название, число секций и мест в каждой секции.</summary>
public sealed record TireRack(string Name, int Shelves, int Places);

/// <summary>
/// Правила хранения шин из параметров магазина.
/// </summary>
/// <param name="Mode">Сезоны или дни.</param>
/// <param name="SummerFrom">Первый месяц сезона лета (1–12).</param>
/// <param name="SummerTo">Последний месяц сезона лета (1–12).</param>
/// <param name="DefaultMonths">Срок по умолчанию, месяцев.</param>
/// <param name="Step">Шаг просрочки: день или месяц.</param>
/// <param name="Prices">Прайс хранения по диаметрам.</param>
/// <param name="Racks">Стеллажи склада.</param>
public sealed record TireSettings(
    TireStorageMode Mode,
    int SummerFrom, int SummerTo,
    int DefaultMonths,
    TireOverdueStep Step,
    IReadOnlyList<TirePrice> Prices,
    IReadOnlyList<TireRack> Racks)
{
    /// <summary>
    /// Defaults are used when nothing is stored or the stored text cannot be read. Summer runs from
    /// month 5 to month 10, so winter runs from November to April. The default term is six months
    /// and overdue counts by month. There are no price rows, so every quote has HasPrice false and
    /// a price of 0. There are no racks, so there are no places.
    /// </summary>
    public static readonly TireSettings Default = new(
        TireStorageMode.Seasons, 5, 10, 6, TireOverdueStep.Month,
        System.Array.Empty<TirePrice>(), System.Array.Empty<TireRack>());

    /// <summary>Adres-miqyosi turgan barcha yacheyka tartib raqamlari.</summary>
    public IEnumerable<string> Places => Racks.SelectMany(r =>
        Enumerable.Range(1, r.Shelves).SelectMany(s =>
            Enumerable.Range(1, r.Places).Select(p => $"{r.Name}-{s}-{p:00}")));

    /// <summary>Цена хранения по диаметру; null — цены в диапазоне нет.</summary>
    public TirePrice? PriceFor(int diameter) =>
        Prices.FirstOrDefault(p => diameter >= p.DiameterFrom && diameter <= p.DiameterTo);

    /// <summary>Сезон лета строкой: «май — октябрь».</summary>
    public string SummerText => Month(SummerFrom) + " — " + Month(SummerTo);

    /// <summary>Сезон зимы: сразу за летом — ноябрь — апрель.</summary>
    public string WinterText => Month(SummerTo % 12 + 1) + " — " + Month((SummerFrom + 10) % 12 + 1);

    /// <summary>Название месяца по номеру.</summary>
    public static string Month(int month) =>
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.MonthNames[month - 1];
}

/// <summary>
/// Срок хранения и стоимость комплекта шин.
/// </summary>
/// <param name="Until">Срок хранения до этой даты.</param>
/// <param name="Price">Стоимость хранения, сумы.</param>
/// <param name="Term">Срок словами.</param>
/// <param name="Line">Подпись в карточке.</param>
/// <param name="HasPrice">Цена по диаметру найдена в прайсе.</param>
public sealed record TireQuote(
    DateTime Until, long Price, string Term, string Line, bool HasPrice);

/// <summary>
/// Строка таблицы хранения: комплект, клиент, состояние и просрочка.
/// </summary>
public sealed record TireStorageRow(
    TireStorage Storage, string Client, string? Phone, string Car, string? Plate,
    TireState State, int OverdueSteps, long OverdueFee)
{
    /// <summary>Текст просрочки для строки таблицы.</summary>
    public string? OverdueText { get; init; }
}
