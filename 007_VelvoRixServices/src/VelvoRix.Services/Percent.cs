using System.Globalization;

namespace VelvoRix.Services;

/// <summary>
/// Наценки и комиссии храним в процентах (30 — это 30 %).
/// На экране и в печати — те же проценты.
/// </summary>
public static class Percent
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <param name="percent">Процент из базы; <c>null</c> — процента нет вовсе.</param>
    /// <remarks>Без суффикса «%».</remarks>
    public static string Format(decimal? percent) =>
        percent is null ? "" : percent.Value.ToString("0.##", Ru);

    /// <summary>«30», «30,5», «30%» — процент. Сверх <paramref name="max"/> — ошибка.</summary>
    public static decimal Parse(string? text, string field, decimal max = 100m)
    {
        // Null or blank text ends up empty, so Parse always throws on it.
        var cleaned = new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c is not '%')
                .ToArray())
            .Replace('.', ',');

        // No sign is accepted, so the lower bound of 0 holds without a check.
        if (!decimal.TryParse(cleaned, NumberStyles.AllowDecimalPoint, Ru, out var value)
            || value > max)
        {
            throw new ServiceException(
                $"{field}: введите процент от 0 до {max:0}, например 30 или 12,5.");
        }

        // Больше двух знаков после запятой не храним.
        return Math.Round(value, 2);
    }

    public static decimal? ParseOptional(string? text, string field, decimal max = 100m)
        => string.IsNullOrWhiteSpace(text) ? null : Parse(text, field, max);
}
