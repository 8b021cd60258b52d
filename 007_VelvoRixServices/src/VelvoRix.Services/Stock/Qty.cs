using System.Globalization;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Stock;

/// <summary>
/// Количества и деньги. <c>Qty</c> хранится как <c>long</c>×1000 (запчасти
/// дробятся до тысячных), <c>Sum</c> — копейки (<see cref="Money"/>,
/// <see cref="StockLedger.CostOf"/>).
/// </summary>
public static class Qty
{
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Тысячных в одной единице учёта: целое количество делится на него без остатка.</summary>
    public const long Scale = 1000;

    /// <summary>Показать: 12_500 → «12,5», 3_000 → «3».</summary>
    public static string Format(long thousandths) => (thousandths / 1000m).ToString("0.###", Ru);

    /// <summary>
    /// Перевод количества в единицах учёта в тысячные:
    /// масло 0,93 л → 930, деталь целым числом.
    /// </summary>
    public static long FromUnits(decimal units) => (long)Math.Round(units * 1000m, MidpointRounding.AwayFromZero);

    /// <summary>Сумма строки: количество × цена за единицу. Делегирует в <c>StockLedger.CostOf</c> — единственное место правила.</summary>
    public static long Sum(long quantity, long unitPrice) => StockLedger.CostOf(quantity, unitPrice);

    /// <summary>
    /// Разбор количества из текстового поля: пробелы отбрасываются, точка и запятая принимаются,
    /// дробная часть длиннее трёх знаков — ошибка, у штучной единицы дробной быть не может.
    /// Результат — тысячные.
    /// </summary>
    public static long Parse(string? text, Unit? unit, string field = "Количество")
    {
        // Dots become commas because ru-RU uses a comma as the decimal separator. Removing
        // whitespace turns "1 000" into 1000. The style allows no sign, so "-1" fails to parse.
        var cleaned = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('.', ',');
        if (!decimal.TryParse(cleaned, NumberStyles.AllowDecimalPoint, Ru, out var value) || value <= 0)
            throw new ServiceException(field + ": введите число больше нуля.");

        // Rejects values such as "1,2345" instead of silently rounding them.
        if (decimal.Round(value, 3) != value)
            throw new ServiceException(field + ": не больше трёх знаков после запятой.");

        // With a null unit, any fraction is accepted.
        if (unit is not null && !unit.IsFractional && value != decimal.Truncate(value))
            throw new ServiceException(field + ": «" + unit.Name + "» — только целое количество.");

        return FromUnits(value);
    }

    /// <summary>
    /// Факт при инвентаризации: «0» — пересчитали и ничего не нашли.
    /// </summary>
    public static long ParseCount(string? text, Unit? unit, string field = "Факт")
    {
        var cleaned = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('.', ',');
        // Only an exact "0" gives zero. "0,0" or "00" go to Parse and are rejected as not above
        // zero.
        return cleaned is "0" ? 0 : Parse(cleaned, unit, field);
    }
}
