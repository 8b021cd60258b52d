using System.Text.Json.Serialization;

namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Каталог работ по клиенту (для подставки цен в workshop-заказы). Phone-видимый
/// срез WorkCatalogService: активные, 1С-/услуг-позиции. Ответ на
/// GET /api/phone/clients/{id}/work-catalog.
/// </summary>
public sealed record WorkCatalogDto(
    IReadOnlyList<WorkPickDto> Works,
    /// <summary>Сервер-лимит срезал длинный каталог — UI дисклеймит.</summary>
    bool Truncated);

/// <summary>Позиция справочника в пикере телефона.
/// Цены ведёт 1С-«Сайт» (silver); Free — остаток, Price — продажная цена
/// НОУ (null = позиция не продаётся/не экспортируется).</summary>
public sealed record ProductPickDto(
    int Id,
    string Name,
    string? Article,
    string? Brand,
    string? Unit,
    bool Fractional,
    long Free,
    long? Price);

public sealed record ClientListItemDto(
    int Id,
    string Name,
    string? Phone,
    string? Cars);   // строка «Госномер · Алкзамены» для подзаголовка; UI собирает

public sealed record CarDto(
    int Id,
    string Name,                          // марка/модель
    int? Year,
    string? Plate,
    string? Vin);

public sealed record ClientDto(
    int Id,
    string Name,
    bool IsCompany,
    string? Phone,
    string? Phone2,
    string? Email,
    string? Comment,
    IReadOnlyList<CarDto> Cars,
    /// <summary>Заказы по договорённой схеме: последние 10, свежие сверху (фронт API-first).
    /// У машины из UI = cars.length (уже пришли); у клиента = из API — чинит «машина 0 заказов».</summary>
    IReadOnlyList<OrderListItemDto> Orders);
