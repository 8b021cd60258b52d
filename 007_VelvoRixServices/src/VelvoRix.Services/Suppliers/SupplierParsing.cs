using System.Globalization;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Разбор ответов API поставщиков. Общие части вынесены сюда: суммы и количества приходят
/// строками в разных форматах («1 234.50», «1,5», «-3»), даты — то в одном формате, то в
/// другом.
/// </summary>
public static class SupplierParsing
{
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK",
        "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy",
    ];

    /// <summary>Число из строки: пробелы убираются, запятая — как десятичная черта.</summary>
    public static decimal? Number(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return null; }

        // Removes every kind of whitespace, so "1 234,50" becomes "1234.50".
        var digits = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace(',', '.');
        return decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>Сумма поставщика (десятичная) — в копейки приходной цены.</summary>
    public static long? Kopecks(string? text)
    {
        var value = Number(text);
        // Rounds half away from zero: "12,345" gives 1234.5, which becomes 1235.
        return value == null ? null : (long)Math.Round(value.Value * 100m, MidpointRounding.AwayFromZero);
    }

    /// <summary>Количество поставщика: бывает дробным («1.5», «0,25»), складу берётся сотыми.</summary>
    public static long? Quantity(string? text)
    {
        var value = Number(text);
        return value == null ? null : Qty.FromUnits(value.Value);
    }

    /// <summary>Номер детали из составного кода вида «артикул@...»: всё до первого «@».</summary>
    public static string PlainArticle(string article)
    {
        var at = article.IndexOf('@');
        // A leading "@" or no "@" leaves the article unchanged; "ABC @x" gives "ABC".
        return at > 0 ? article[..at].TrimEnd() : article;
    }

    /// <summary>Дата в местном часовом поясе: время без пояса считается местным.</summary>
    public static DateTime? Date(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return null; }

        text = text.Trim();
        if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var exact))
        {
            // A UTC result is shifted to local time so this path never returns a UTC value.
            return exact.Kind == DateTimeKind.Utc ? exact.ToLocalTime() : exact;
        }

        // Only ten-digit values pass, read as Unix seconds; millisecond timestamps and shorter
        // numbers fall through to the culture parse.
        if (long.TryParse(text, out var unix) && unix > 1_000_000_000 && unix < 10_000_000_000)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        }

        // The last resort uses ru-RU rules, so ambiguous dates are read day first.
        return DateTime.TryParse(text, CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.AssumeLocal, out var any)
            ? any
            : null;
    }

    /// <summary>
    /// Адрес сайта поставщика из настройки администратора: полный адрес, адрес без схемы
    /// или пустое значение (тогда берётся адрес по умолчанию) — всё сводится к scheme://host.
    /// </summary>
    public static Uri Server(string? address, string fallback, string scheme = "https")
    {
        var text = string.IsNullOrWhiteSpace(address) ? fallback : address.Trim();
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = scheme + "://" + text;
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            // The message shows the raw setting, not the text built from it.
            throw new ServiceException($"Адрес API «{address}» не похож на адрес сайта. Пример: " + fallback);
        }

        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    /// <summary>
    /// Статус «деталь доставлена» по словам поставщика: ищутся слова «передан … клиент»,
    /// «выдан», «вручен» или «получен клиент».
    /// </summary>
    public static bool LooksDelivered(string? status)
    {
        if (status == null) { return false; }

        bool Has(string word) => status.Contains(word, StringComparison.CurrentCultureIgnoreCase);
        return (Has("передан") && Has("клиент")) || Has("выдан") || Has("вручен") || Has("получен клиент");
    }

    /// <summary>
    /// Статус «заказ отменён» по словам поставщика: отказ, отмена, снятие, аннулирование,
    /// отсутствие в наличии, просрочка или возврат. Отклонённый возврат отменой не считается.
    /// </summary>
    public static bool LooksCancelled(string? status)
    {
        if (status == null) { return false; }

        bool Has(string word) => status.Contains(word, StringComparison.CurrentCultureIgnoreCase);
        // This check must come before the list below, because "возврат" is in that list and a
        // rejected return would otherwise count as cancelled.
        if (Has("возврат") && Has("отклон")) { return false; }

        return new[] { "отказ", "отмен", "снят", "аннул", "нет в наличии", "просроч", "возврат", "возвращ", "cancel", "reject" }
            .Any(Has);
    }
}
