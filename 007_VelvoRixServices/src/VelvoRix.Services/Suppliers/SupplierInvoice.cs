namespace VelvoRix.Services.Suppliers;

/// <summary>Счёт поставщика: заказ на склад, поставщик из шапки и итог, напечатанный в документе.</summary>
public sealed record SupplierInvoice(SupplierOrder Order, string? SupplierName, string? SupplierInn, long? Total)
{
    /// <summary>Итог документа не сходится ни с суммой строк, ни с суммой строк вместе с доставкой.</summary>
    public bool TotalDiffers =>
        Total is { } total
        && Math.Abs(Order.Sum - total) > 100
        && Math.Abs(Order.Sum + Order.Delivery - total) > 100;
}
