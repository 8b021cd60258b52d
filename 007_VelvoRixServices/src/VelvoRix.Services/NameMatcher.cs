namespace VelvoRix.Services;

/// <summary>
/// Сверка набранного с именами справочника (марки, модели): без учёта регистра, пробелов, дефисов
/// и точек, с прощением опечаток.
/// </summary>
public static class NameMatcher
{
    /// <summary>
    /// Насколько имя похоже на набранное: 0 — то же имя, 1 — имя начинается с набранного, 2 — содержит его,
    /// дальше — 1 + число опечаток (не больше трети набранного). Не похоже — null.
    /// </summary>
    public static int? Score(string name, string typed)
    {
        var n = Key(name);
        var t = Key(typed);
        if (t.Length == 0 || n.Length == 0) return null;
        if (n == t) return 0;
        if (n.StartsWith(t, StringComparison.Ordinal)) return 1;
        if (n.Contains(t, StringComparison.Ordinal)) return 2;
        // The prefix distance lets a typo near the start of a long name still match: name
        // "mercedes", typed "mers" is 1 edit from "merc", while the full distance is 4.
        var typos = Math.Min(Distance(n, t), n.Length > t.Length ? Distance(n[..t.Length], t) : int.MaxValue);
        // Integer division: typed keys of 1–2 characters allow no typos, 3–5 allow one, 6–8 allow
        // two.
        return typos <= t.Length / 3 ? 1 + typos : null;
    }

    /// <summary>Имя из списка, написанное так же (без учёта регистра, пробелов и знаков); нет — null.</summary>
    public static string? Exact(IEnumerable<string> names, string? typed)
    {
        var t = Key(typed);
        return t.Length == 0 ? null : names.FirstOrDefault(n => Key(n) == t);
    }

    /// <summary>Подсказки: самые похожие имена первыми; без набранного — первые имена списка.</summary>
    public static List<string> Suggest(IEnumerable<string> names, string? typed, int limit)
    {
        if (string.IsNullOrWhiteSpace(typed)) return names.Distinct().Take(limit).ToList();
        return names.Distinct()
            .Select(n => (Name: n, Score: Score(n, typed)))
            .Where(x => x.Score is not null)
            .OrderBy(x => x.Score)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(limit)
            .Select(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// Null becomes an empty key; "Mercedes-Benz" and "mercedes benz" give the same key, and ё
    /// counts as е.
    /// </summary>
    private static string Key(string? text) =>
        new((text ?? "").ToLowerInvariant().Replace('ё', 'е').Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Число правок (вставка, удаление, замена) из одной строки в другую.</summary>
    private static int Distance(string a, string b)
    {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            // Keeps the previous row's j−1 value before row[j] is overwritten.
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var above = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return row[b.Length];
    }
}
