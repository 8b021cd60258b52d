namespace VelvoRix.Services;

/// <summary>Имена для подписей под роспись на бумаге.</summary>
/// <remarks>
/// ФИО в базе полное; в подписях его сокращают до «Фамилия И. О.».
/// </remarks>
public static class PersonNames
{
    /// <summary>«Фамилия Имя Отчество» → «Фамилия И. О.».</summary>
    public static string Short(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is not (2 or 3) || !parts.All(p => p.Length > 1 && char.IsUpper(p[0])))
            return name;                                // уже сокращено или записано чужим стилем

        return $"{parts[0]} {string.Join(" ", parts.Skip(1).Select(p => $"{p[0]}."))}";
    }

    /// <summary>«Фамилия Имя Отчество» → «Имя Отчество».</summary>
    public static string Polite(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is not (2 or 3) || !parts.All(p => p.Length > 1 && char.IsUpper(p[0])))
            return name;

        return string.Join(" ", parts.Skip(1));
    }
}
