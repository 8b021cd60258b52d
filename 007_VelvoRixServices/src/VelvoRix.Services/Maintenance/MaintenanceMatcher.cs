using System.Text;

namespace VelvoRix.Services.Maintenance;

/// <summary>
/// Распознавание выполненной регламентной работы по её названию.
///
/// Шаблон — строки, каждая проверяется отдельно; внутри строки все слова должны найтись в названии
/// (по началу слова), а «-слово» в шаблоне — <b>явный ноль</b>: такого слова в названии быть не должно.
/// </summary>
public static class MaintenanceMatcher
{
    /// <summary>
    /// Похоже ли название работы из наряда на шаблон регламентной позиции. <paramref name="keywords"/> —
    /// шаблон, строки независимы: достаточно совпадения любой из них.
    /// </summary>
    public static bool Matches(string workName, string keywords)
    {
        if (string.IsNullOrWhiteSpace(workName) || string.IsNullOrWhiteSpace(keywords)) return false;
        var words = Words(workName);
        foreach (var line in keywords.Split('\n'))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => (Absent: p.StartsWith('-'), Word: Normalize(p.TrimStart('-')))).Where(p => p.Word.Length > 0).ToList();
            if (parts.Count == 0) continue;
            // строка из одних «-слов» ничего не распознаёт
            if (parts.All(p => p.Absent)) continue;
            if (parts.All(p => p.Absent
                ? !words.Any(w => w.StartsWith(p.Word, StringComparison.Ordinal))
                : words.Any(w => w.StartsWith(p.Word, StringComparison.Ordinal))))
                return true;
        }
        return false;
    }

    private static List<string> Words(string text) =>
        Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Слова — маленькими буквами, «ё» как «е», между словами одиночные пробелы; всё, что не буква и не цифра, — разделитель.
    /// </summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        var gap = false;
        foreach (var c in text.ToLowerInvariant().Replace('ё', 'е'))
        {
            if (char.IsLetterOrDigit(c))
            {
                if (gap && sb.Length > 0) sb.Append(' ');
                sb.Append(c);
                gap = false;
            }
            else gap = true;
        }
        return sb.ToString();
    }
}
