namespace VelvoRix.Licensing;

/// <summary>
/// Пакеты дополнений — как продаются в прайсе (раздел «Пакеты дополнений»).
/// Каждый пакет объединяет несколько модулей (<see cref="LicenseModules"/>).
/// </summary>
public static class LicensePackages
{
    /// <summary>Пакеты в порядке показа, каждый — со своим составом модулей.</summary>
    public static readonly IReadOnlyList<LicensePackage> All =
    [
        new LicensePackage("plus", "Модуль Плюс", ["tires", "photos", "messages"]),
        new LicensePackage("accounting", "Модуль Бухгалтерия", ["fleet", "kkt"]),
    ];

    /// <summary>Пакет по идентификатору.</summary>
    public static LicensePackage? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>К какому пакету относится модуль (<c>null</c>, если модуль неизвестен прайсу).</summary>
    public static LicensePackage? Of(string? module) => All.FirstOrDefault(p => p.Modules.Contains(module ?? ""));

    /// <summary>Пакеты, входящие в набор модулей <b>целиком</b>.</summary>
    public static IReadOnlyList<LicensePackage> In(IEnumerable<string> modules) =>
        All.Where(p => p.IsIn(modules)).ToList();

    /// <summary>
    /// Пакеты, которых <b>коснулся</b> набор модулей: хоть один модуль пакета есть. Пустой набор или
    /// <c>null</c> — пустой список.
    /// </summary>
    public static IReadOnlyList<LicensePackage> Touched(IEnumerable<string> modules)
    {
        var m = modules?.ToHashSet() ?? [];
        return All.Where(p => p.Modules.Any(m.Contains)).ToList();
    }

    /// <summary>Названия пакетов через запятую.</summary>
    public static string Names(IEnumerable<LicensePackage> packages) =>
        string.Join(", ", packages.Select(p => p.Name));

    /// <summary>
    /// Пакеты по их названиям, через запятую. В названии может идти продление в скобках: «Модуль Плюс
    /// (продление пакета с ключом 999)» — его пакет совпадает с «Модуль Плюс».
    /// </summary>
    public static IReadOnlyList<LicensePackage> ByNames(string? text)
    {
        string[] names = (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return All.Where(p => names.Any(n =>
                string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase)
                || n.StartsWith(p.Name + " ", StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }
}
