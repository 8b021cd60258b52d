using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Сайт поставщика на платформе ABCP: вид загрузки, название, адрес API по умолчанию
/// (<c>null</c> — адрес даёт менеджер поставщика) и личный кабинет.
/// </summary>
public sealed record AbcpSite(SupplierApiKind Kind, string Name, string? DefaultAddress, string? Cabinet)
{
    public static readonly IReadOnlyList<AbcpSite> All =
    [
        new(SupplierApiKind.Autorus, "Авторусь", AbcpClient.AutorusAddress, "https://b2b.autorus.ru"),
        new(SupplierApiKind.Stparts, "STparts", null, null),
        new(SupplierApiKind.Motexc, "МоТехС", null, null),
        new(SupplierApiKind.Abcp, "Поставщик на ABCP", null, null),
    ];

    /// <summary>Сайт на ABCP для вида загрузки; <c>null</c> — поставщик не на ABCP.</summary>
    public static AbcpSite? Of(SupplierApiKind kind) => All.FirstOrDefault(s => s.Kind == kind);
}
