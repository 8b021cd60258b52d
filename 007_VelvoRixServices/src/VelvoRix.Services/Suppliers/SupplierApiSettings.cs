namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Настройки обмена с сайтом поставщика — одна запись на сайт, своими колонками,
/// под каждый сайт значимыми: <see cref="Login"/> у Global — рабочее имя приложения
/// (выдаёт Global), у EXIST — код юрлица, у Autotrade не нужен.
/// </summary>
public sealed record SupplierApiSettings(
    VelvoRix.Data.Entities.SupplierApiKind Kind,
    string Address,
    string Login,
    string Secret1,
    string Secret2);

/// <summary>
/// Строка заказа у поставщика — исходная позиция заказа, как её отдал сайт:
/// артикул, бренд, цена, сколько заказано, принесли ли.
/// </summary>
public sealed record SupplierOrderLine(
    string Article,
    string Brand,
    string Name,
    long Quantity,
    long Price,
    string Status,
    bool? Cancelled = null,
    bool Delivered = false,
    string? Unit = null)
{
    /// <summary>Общая цена строки: количество × цена.</summary>
    public long Sum => VelvoRix.Services.Stock.Qty.Sum(Quantity, Price);

    /// <summary>Считается ли деталь положенной: явный признак отмены, а без него — сигнал по статусу.</summary>
    public bool TakenByDefault => !(Cancelled ?? SupplierParsing.LooksCancelled(Status));

    /// <summary>Привезли ли деталь: явный признак или статус «Прибыло на склад…»/«Выдано».</summary>
    public bool HandedOver => Delivered || SupplierParsing.LooksDelivered(Status);
}

/// <summary>
/// Заказ у поставщика: номер, дата, статус всего заказа и его позиции. По нему
/// разбирают сделанные заказы — каких деталей нет, что положили вместо них.
/// </summary>
public sealed record SupplierOrder(
    string Number,
    System.DateTime? Date,
    string Status,
    System.Collections.Generic.IReadOnlyList<SupplierOrderLine> Lines,
    string? File = null,
    long Delivery = 0,
    long Vat = 0)
{
    /// <summary>Общая сумма заказа по позициям.</summary>
    public long Sum => Lines.Sum(l => l.Sum);
}
