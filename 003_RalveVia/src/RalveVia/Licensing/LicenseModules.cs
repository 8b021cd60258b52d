namespace VelvoRix.Licensing;

/// <summary>Дополнительный модуль лицензии: идентификатор в ключе, название и что он даёт.</summary>
public sealed record LicenseModule(string Id, string Name, string Summary);

/// <summary>
/// Модули, которые включаются ключом лицензии. Продаются пакетами (<see cref="LicensePackages"/>).
/// </summary>
public static class LicenseModules
{
    /// <summary>Модули в порядке показа.</summary>
    public static readonly IReadOnlyList<LicenseModule> All =
    [
        new LicenseModule("tires", "Хранение шин", "Приём шин на сезонное хранение, квитанции и выдача."),
        new LicenseModule("photos", "Фотофиксация", "Снимки машины при приёмке — в заказ-наряде."),
        new LicenseModule("messages", "Сообщения клиентам", "Сообщения о готовности и записи через бота МАКС."),
        new LicenseModule("fleet", "Автопарки и договоры", "Договоры автопарков с отсрочкой оплаты и закрывающие документы за месяц."),
        new LicenseModule("kkt", "Онлайн-касса и терминал", "Чеки на онлайн-кассе и оплата картой через терминал."),
    ];

    /// <summary>Модуль по идентификатору (<c>null</c>, если такого нет).</summary>
    public static LicenseModule? Find(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>Модуль только для организаций и ИП: закрывающие документы и чеки выдаются на ИНН.</summary>
    public static bool ForCompaniesOnly(string id) => id is "fleet" or "kkt";

    /// <summary>Известные модули из набора — без повторов, в порядке <see cref="All"/>. <c>null</c> — пустой список.</summary>
    public static IReadOnlyList<string> Known(IEnumerable<string>? modules)
    {
        var m = modules?.ToHashSet() ?? [];
        return All.Where(x => m.Contains(x.Id)).Select(x => x.Id).ToList();
    }

    /// <summary>Названия известных модулей через запятую; нет модулей — пустая строка.</summary>
    public static string Names(IEnumerable<string>? modules) =>
        string.Join(", ", Known(modules).Select(id => Find(id)!.Name));

    /// <summary>Модули по их названиям через запятую — обратное <see cref="Names"/>.</summary>
    public static IReadOnlyList<string> ByNames(string? text)
    {
        string[] names = (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return All.Where(m => names.Contains(m.Name, StringComparer.OrdinalIgnoreCase)).Select(m => m.Id).ToList();
    }
}
