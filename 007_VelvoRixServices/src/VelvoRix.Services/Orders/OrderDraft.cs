namespace VelvoRix.Services.Orders;

/// <summary>Черновик строки работы: id таблицы или null для новой строки, ввод пользователя как текст.</summary>
public sealed record WorkDraft(
    int Id, int? WorkId, string Name, long CatalogPrice,
    string Price, string Quantity, string Hours, long? HourRate,
    List<ExecutorData> Executors);

/// <summary>Черновик детали: продукт, ввод пользователя, артикулы для автоподбора цены и предупреждений.</summary>
public sealed record PartDraft(int Id, int ProductId, string Quantity, string Price, bool PriceIsManual, List<string> Codes);

/// <summary>
/// Черновик заказа — состояние редактора в чистом DTO: её строит UI из live-контролов,
/// «📋 Текущий заказ» шлёт как есть, а BuildOrderData строит WorkOrderData как чистую
/// функцию от этого DTO. Поля связанных контролов — в одной записи (никаких синхронных
/// полей в классах окон).
/// </summary>
public sealed record OrderDraft
{
    /// <summary>Ключ пункта истории: совпадает с OrderId реального заказа, у черновиков — "new-{id}", не зависит от версии.</summary>
    public required string Key { get; init; }

    /// <summary>Id заказа в БД (order.PrId) или -1 для нового.</summary>
    public int OrderId { get; init; }

    /// <summary>Версия для проверки расхождения со сделанным в терминале (order.PrVersion) или null для нового.</summary>
    public int? Version { get; init; }

    /// <summary>Снимок заказа, открытого в терминале: расхождения черновика с ним видны и он остаётся доступным из истории после закрытия в терминале.</summary>
    public WorkOrderData? Opened { get; init; }

    public int ClientId { get; init; }

    public int? CarId { get; init; }

    public DateTime? Date { get; init; }

    public string? Mileage { get; init; }

    public string? Complaint { get; init; }

    public string? Recommendations { get; init; }

    public string? Comment { get; init; }

    public DateTime? DueDate { get; init; }

    public string? Completeness { get; init; }

    public string? Damages { get; init; }

    public string? ClientParts { get; init; }

    public string? WorksDiscount { get; init; }

    public string? PartsDiscount { get; init; }

    public bool WorksDiscountInRubles { get; init; }

    public bool PartsDiscountInRubles { get; init; }

    public List<WorkDraft> Works { get; init; } = new List<WorkDraft>();

    public List<PartDraft> Parts { get; init; } = new List<PartDraft>();
}
