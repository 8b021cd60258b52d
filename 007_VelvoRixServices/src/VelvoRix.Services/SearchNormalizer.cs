using System.Text;

namespace VelvoRix.Services;

/// <summary>
/// Нормализация для поиска — одно правило для всех мест.
///
/// Номер и VIN встречаются в разных раскладках: «А123ВС77» ищут, набрав
/// «A123BC77», VIN набирают вперемешку латиницей и кириллицей.
/// Приводим к одному виду: верхний регистр, оставляем только буквы и цифры,
/// латинские буквы-«двойники» приводим к кириллице.
/// </summary>
public static class SearchNormalizer
{
    // В этих буквах вводят одно и то же место как латиницей, так и кириллицей.
    private const string LatinLookalikes = "ABEKMHOPCTYX";
    private const string CyrillicLookalikes = "АВЕКМНОРСТУХ";

    public static string Key(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";

        var sb = new StringBuilder(text.Length);
        var upper = text.ToUpperInvariant();
        for (var i = 0; i < upper.Length; i++)
        {
            var c = upper[i];
            if (!char.IsLetterOrDigit(c)) continue;

            var mapped = c == 'Ё' ? 'Е' : c;

            var li = LatinLookalikes.IndexOf(mapped);
            sb.Append(li >= 0 ? CyrillicLookalikes[li] : mapped);
        }
        return sb.ToString();
    }

    /// <summary>Транслит латиницы у «клиентских» полей (ФИО, марка, модель,
    /// организация): «Nissan» находится как «ниссан».</summary>
    public static string? Transliterate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var low = text.ToLowerInvariant();
        var sb = new StringBuilder(low.Length + 4);

        for (var i = 0; i < low.Length;)
        {
            var m = Digraphs.FirstOrDefault(d => string.CompareOrdinal(low, i, d.From, 0, d.From.Length) == 0);
            if (m.From is not null)
            {
                sb.Append(m.To);
                i += m.From.Length;
                continue;
            }

            var c = low[i++];
            sb.Append(c is >= 'a' and <= 'z' ? LatinToCyrillic[c - 'a'] : c.ToString());
        }
        return sb.ToString();
    }

    /// <summary>Ключи нескольких полей через «|» — каждое поле своим ключом,
    /// чтобы поиск не находил совпадение на стыке двух полей.</summary>
    public static string Combine(params string?[] fields)
        => string.Join("|", fields.Select(Key).Where(k => k.Length > 0));

    /// <summary>
    /// Ключ строки ПОИСКА. Больше десяти цифр подряд — телефон,
    /// тогда берём последние десять: клиент помнит номер целиком или хвост,
    /// а не префикс. Иначе это номер или VIN, обрезать нельзя.
    /// </summary>
    public static string QueryKey(string? text)
    {
        var key = Key(text);
        return key.Length > 10 && key.All(char.IsAsciiDigit)
            ? key[^10..]
            : key;
    }

    /// <summary>Ключ номера; для пустого — null.</summary>
    public static string? Plate(string? text)
    {
        var key = Key(text);
        return key.Length == 0 ? null : key;
    }

    /// <summary>VIN в ключевом виде (буквы-двойники только к латинице) — иначе VIN,
    /// набранный по-русски или распознанный вперемешку, никогда не совпадёт.
    /// Пробелы уходят: копию VIN из талона вставляют с пробелами между группами.</summary>
    public static string? Vin(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var sb = new StringBuilder();
        var upper = text.Trim().ToUpperInvariant();
        for (var i = 0; i < upper.Length; i++)
        {
            var c = upper[i];
            if (char.IsWhiteSpace(c)) continue;
            var ci = CyrillicLookalikes.IndexOf(c);
            sb.Append(ci >= 0 ? LatinLookalikes[ci] : c);
        }
        return sb.ToString();
    }

    /// <summary>Транслит «буква за буквой», для слов без своих правил.</summary>
    private static readonly string[] LatinToCyrillic =
    {
        "а", "б", "к", "д", "е", "ф", "г", "х", "и", "дж", "к", "л", "м", "н", "о",
        "п", "к", "р", "с", "т", "у", "в", "в", "кс", "и", "з",
    };

    // «sch» стоит первым — раньше «sh» и «ch».
    private static readonly (string From, string To)[] Digraphs =
    {
        ("sch", "ш"), ("sh", "ш"), ("ch", "ч"), ("zh", "ж"), ("kh", "х"),
        ("ts", "ц"), ("ph", "ф"), ("th", "т"), ("ck", "к"), ("ya", "я"),
        ("yu", "ю"), ("oo", "у"), ("ee", "и"),
    };
}
