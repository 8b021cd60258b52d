using System.Globalization;

namespace VelvoRix.Services;

/// <summary>
/// Время работы в нормо-часах: десятичная доля часа («1,5») с шагом 6 минут —
/// одна десятая часа. В базе хранится целое, в тысячных долях часа (1500).
/// </summary>
public static class NormHours
{
    /// <summary>Шаг ввода длительности: 100 тысячных доли = 0,1 часа = 6 минут.</summary>
    public const long Step = 100;

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Цена работы в копейках: часы, умноженные на ставку, округлённые до целого рубля —
    /// цена всегда кратна 100 копейкам.
    /// </summary>
    public static long PriceOf(long hours, long hourRate)
    {
        long hundredths = (long)Math.Round(hours * (decimal)hourRate / 1000 / 100,
            MidpointRounding.AwayFromZero);
        return hundredths * Step;
    }

    /// <summary>
    /// Норма для работы по цене: часы по ставке, округлённые до 0,1 часа.
    /// По ней переводят прайс из рублей в нормо-часы.
    /// </summary>
    public static long HoursOf(long price, long hourRate)
        => hourRate > 0
            ? (long)Math.Round(price * 1000m / hourRate / 100, MidpointRounding.AwayFromZero) * Step
            : 0;

    /// <summary>Часы с десятичной долей: 1500 → «1,5».</summary>
    public static string Format(long hours)
        => (hours / 1000m).ToString("0.##", Ru);

    /// <summary>
    /// Разбирает поле ввода в тысячные доли часа. Вводят запятой или точкой доли часа
    /// («1,5»), минуты заранее не переводят. Число с точностью до 0,1 и не больше
    /// десяти тысяч часов; больше десятичных знаков, чем можно записать без потери долей, —
    /// ошибка, а не молчаливое округление.
    /// </summary>
    public static long Parse(string? text, string field = "Норма, ч")
    {
        var cleaned = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray())
            .Replace('.', ',');

        if (!decimal.TryParse(cleaned, NumberStyles.AllowDecimalPoint, Ru, out var hours)
            || hours > 10000)
            throw new ServiceException($"{field}: введите число часов, например 1,5.");

        if (decimal.Round(hours, 1) != hours)
            throw new ServiceException($"{field}: с точностью до 0,1 часа (6 минут), например 1,5 — это 1 ч 30 мин.");

        return (long)(hours * 1000);
    }

    /// <summary>
    /// Пересчитывает работу по ставке. Работе с фиксированной ценой или без нормы
    /// норма выводится из цены; иначе цена выводится из нормы.
    /// </summary>
    public static void Apply(Data.Entities.Work work, long hourRate)
    {
        if (work.FixedPrice || work.NormHours is null)
        {
            work.NormHours = HoursOf(work.Price, hourRate);
            return;
        }

        work.Price = PriceOf(work.NormHours.Value, hourRate);
    }
}

/// <summary>
/// Настройки учёта нормо-часов. ByHours — учёт по нормо-часам включён; HourRate — стоимость
/// нормо-часа в копейках, из него выводится цена работы. Работа с фиксированной ценой
/// по-прежнему считается по ней. Ставка группы (Entities.WorkGroup.HourRate) перекрывает общую.
/// </summary>
public sealed record NormHoursSettings(bool ByHours, long HourRate)
{
    /// <summary>Стоимость нормо-часа данной группы: её собственная ставка или общая.</summary>
    public long RateFor(Data.Entities.WorkGroup? group)
        => group?.HourRate ?? HourRate;
}
