using System.Text.Json;
using System.Text.Json.Serialization;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Suppliers;

/// <summary>Параметры заказа у поставщика из <see cref="Supplier.OrderOptions"/>.</summary>
public sealed record SupplierOrderOptions(
    string? DeliveryId = null,
    string? DeliveryName = null,
    string? AddressId = null,
    string? AddressName = null,
    string? CashPaymentId = null,
    string? CashPaymentName = null,
    string? CashlessPaymentId = null,
    string? CashlessPaymentName = null,
    string? RequisiteId = null,
    string? RequisiteName = null,
    string? ContactName = null,
    string? ContactPhone = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Разобрать JSON из <see cref="Supplier.OrderOptions"/>; пустой или неверный JSON — пустой набор.</summary>
    public static SupplierOrderOptions Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new SupplierOrderOptions();
        try { return JsonSerializer.Deserialize<SupplierOrderOptions>(json, Json) ?? new SupplierOrderOptions(); }
        catch (JsonException) { return new SupplierOrderOptions(); }
    }

    /// <summary>JSON для записи обратно в <see cref="Supplier.OrderOptions"/>.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Id способа оплаты, выбранный под принятый способ расчёта.</summary>
    public string? PaymentId(SupplierPaymentMethod method) =>
        method == SupplierPaymentMethod.Cash ? CashPaymentId : CashlessPaymentId;

    /// <summary>Название способа оплаты — для оператора.</summary>
    public string? PaymentName(SupplierPaymentMethod method) =>
        method == SupplierPaymentMethod.Cash ? CashPaymentName : CashlessPaymentName;

    /// <summary>
    /// Чего не хватает для оформления выбранным способом расчёта, — null, если
    /// всё на месте. Проверяются только поля, которых требует поставщик
    /// (<see cref="SupplierOrderingNeeds"/>; по умолчанию — требования Rossko).
    /// </summary>
    public string? Missing(SupplierPaymentMethod method, SupplierOrderingNeeds? needs = null)
    {
        needs ??= SupplierOrderingNeeds.Rossko;
        var missing = new List<string>();
        if (DeliveryId is null)
            missing.Add("способ доставки");
        else if (needs.Address && AddressId is null
                 && DeliveryName?.Contains("самовывоз", StringComparison.CurrentCultureIgnoreCase) != true)
            missing.Add("адрес доставки");
        if (needs.Payment && PaymentId(method) is null)
            missing.Add(method == SupplierPaymentMethod.Cash ? "оплата наличными" : "оплата безналом");
        if (needs.Requisite && RequisiteId is null)
            missing.Add("плательщик");
        return missing.Count == 0 ? null : string.Join(", ", missing);
    }
}

/// <summary>Какие параметры заказа требует поставщик.</summary>
public sealed record SupplierOrderingNeeds(
    bool Address,
    bool Payment,
    bool Requisite,
    bool Contact,
    string? RequisiteCaption = null,
    string? RequisitesWord = null)
{
    /// <summary>Требования Rossko: адрес, оплата и контакт; плательщик не нужен.</summary>
    public static readonly SupplierOrderingNeeds Rossko =
        new(Address: true, Payment: true, Requisite: false, Contact: true);
}

/// <summary>Строка корзины для оформления: артикул, бренд, код предложения и количество.</summary>
public sealed record SupplierCheckoutLine(string Article, string Brand, string StockId, long Quantity);

/// <summary>
/// Результат оформления заказа у поставщика: номера заказов, сообщение,
/// принятые и отказанные позиции.
/// </summary>
/// <param name="Delivery">Срок поставки; 0 — не назван.</param>
public sealed record SupplierCheckoutResult(
    IReadOnlyList<string> Numbers,
    string Message,
    IReadOnlyList<SupplierCheckoutItem>? Taken = null,
    IReadOnlyList<SupplierCheckoutItem>? Refused = null,
    long Delivery = 0);
