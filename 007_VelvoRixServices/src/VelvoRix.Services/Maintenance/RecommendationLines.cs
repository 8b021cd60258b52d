namespace VelvoRix.Services.Maintenance;

/// <summary>
/// Позиции рекомендации, как их видно глазу: <c>1) фильтр масляный</c>, <c>2. свечи</c>, <c>- проверить</c>,
/// <c>• ремень</c> — по одной на строку, без нумерации и маркеров списка, без повторов.
/// </summary>
public static class RecommendationLines
{
    /// <summary>Позиции, без маркеров и номеров списка.</summary>
    public static List<string> Split(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var result = new List<string>();
        foreach (var source in text.Split('\n'))
        {
            var line = source.Trim().TrimStart('-', '•', '*', '–', '—', '·').Trim();
            var number = 0;
            while (number < line.Length && char.IsDigit(line[number])) number++;
            if (number > 0 && number < line.Length && (line[number] == ')' || line[number] == '.'))
                line = line[(number + 1)..].Trim();
            if (line.Length > 0 && !result.Any(l => Key(l) == Key(line))) result.Add(line);
        }
        return result;
    }

    /// <summary>Ключ сравнения позиций: нормализованный текст.</summary>
    public static string Key(string line) => MaintenanceMatcher.Normalize(line);
}
