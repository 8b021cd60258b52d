namespace VelvoRix.Licensing;

/// <summary>Пакет дополнений из прайса: идентификатор, название и модули, которые в него входят.</summary>
public sealed record LicensePackage(string Id, string Name, IReadOnlyList<string> Modules)
{
    /// <summary>Состав пакета — названия его модулей через запятую.</summary>
    public string Contents => LicenseModules.Names(Modules);

    /// <summary>Пакет только для организаций и ИП: все его модули — для них.</summary>
    public bool ForCompaniesOnly => Modules.All(LicenseModules.ForCompaniesOnly);

    /// <summary>Входит ли пакет в набор модулей целиком.</summary>
    public bool IsIn(IEnumerable<string>? modules) => Modules.All(m => modules?.Contains(m) == true);
}
