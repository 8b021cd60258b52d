using System.Globalization;

namespace VelvoRix.Services;

/// <summary>
/// Деньги в базе стоят целыми копейками (long) — ни тебе округлений,
/// ни ошибок сложения дробных чисел. На экране и для пользователя — рубли.
/// </summary>
public static class Money
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// The cap keeps rubles * 100 within long: at most 100 000 000 000 kopecks.
    /// </summary>
    private const decimal MaxRubles = 1_000_000_000m;

    /// <summary>«1 500 065,05» — всегда с копейками.</summary>
    public static string Format(long kopecks)
        => (kopecks / 100m).ToString("#,0.00", Ru);

    /// <summary>«1 500 065,05 ₽».</summary>
    public static string FormatRub(long kopecks) => Format(kopecks) + " ₽";

    /// <summary>«1 500» — без копеек, если их нет.</summary>
    public static string FormatShort(long kopecks)
    {
        var rub = kopecks / 100m;
        // A negative remainder is still non-zero, so negative amounts with kopecks keep both
        // digits.
        return rub.ToString(kopecks % 100 == 0 ? "#,0" : "#,0.00", Ru);
    }

    /// <summary>«1 500 ₽».</summary>
    public static string FormatRubShort(long kopecks) => FormatShort(kopecks) + " ₽";

    /// <summary>В поле ввода — без знака валюты и символов тысяч.</summary>
    public static string ToInput(long kopecks)
    {
        var rub = kopecks / 100m;
        return rub.ToString(kopecks % 100 == 0 ? "0" : "0.00", Ru);
    }

    /// <summary>«1500», «1500,05», «1 500,05», «1500.05», «2500 руб.», «1500 ₽».</summary>
    public static bool TryParse(string? text, out long kopecks)
    {
        kopecks = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Убираем пробелы тысяч и обозначения рубля; точка — как запятая.
        var cleaned = new string(text.Where(c => !char.IsWhiteSpace(c) && c is not '₽')
                .ToArray())
            .Replace("руб.", "")
            .Replace("р.", "")
            .Replace('.', ',');

        // AllowDecimalPoint takes no sign or group separator, so negative input fails. ru-RU uses
        // a comma as the decimal mark, which is why dots become commas above.
        if (!decimal.TryParse(cleaned, NumberStyles.AllowDecimalPoint, Ru, out var rubles)
            || rubles > MaxRubles)
        {
            return false;
        }

        // Fractions of a kopeck round away from zero, so 12,345 becomes 1235 kopecks.
        kopecks = (long)Math.Round(rubles * 100, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>Сумма из поля ввода; не разобралась — ошибка с именем поля.</summary>
    public static long Parse(string? text, string field)
    {
        if (!TryParse(text, out var kopecks))
        {
            throw new ServiceException($"{field}: введите сумму в рублях, например 1500 или 1 500,50.");
        }
        return kopecks;
    }

    /// <summary>
    /// Blank input means no amount (null), not an error.
    /// </summary>
    public static long? ParseOptional(string? text, string field)
        => string.IsNullOrWhiteSpace(text) ? null : Parse(text, field);
}
