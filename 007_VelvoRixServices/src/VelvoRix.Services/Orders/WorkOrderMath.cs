using VelvoRix.Data.Entities;

using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Pricing order details: the cost of lines and the parts of the order, discounts and the total.
/// One source of truth for <see cref="WorkOrderService"/> and the navigation shell of the console order.
/// </summary>
internal static class WorkOrderMath
{
    /// <summary><paramref name="quantity"/> units at <paramref name="price"/> kopecks.</summary>
    public static long LineSum(long price, long quantity) => StockLedger.CostOf(quantity, price);

    internal static long Percent(long amount, decimal percent) =>
        (long)Math.Round(amount * percent / 100m, MidpointRounding.AwayFromZero);

    /// <summary>The discount in kopecks: the fixed amount, if given, otherwise the percentage off.</summary>
    internal static long Discount(long total, decimal percent, long? amount) =>
        amount is { } rub ? Math.Clamp(rub, 0, Math.Max(total, 0)) : Percent(total, percent);

    internal static long WorksDiscount(WorkOrder order) => Discount(order.WorksTotal, order.WorksDiscountPercent, order.WorksDiscountAmount);

    internal static long PartsDiscount(WorkOrder order) => Discount(order.PartsTotal, order.PartsDiscountPercent, order.PartsDiscountAmount);

    /// <summary>
    /// The discount as text for the receipt, or <c>null</c> when there is none: "15" with a percent sign, the amount in rubles.
    /// </summary>
    public static string? DiscountText(decimal percent, long? amount) => amount is { } rub
        ? (rub > 0 ? Money.FormatRub(rub) : null)
        : percent > 0 ? VelvoRix.Services.Percent.Format(percent) + " %" : null;

    public static void Recalculate(WorkOrder order)
    {
        order.WorksTotal = order.Works.Sum(w => LineSum(w.Price, w.Quantity));
        // for old states where the part has no price — the line sum works out at zero
        order.PartsTotal = order.Parts.Sum(p => LineSum(p.Price ?? 0, p.Quantity));
        order.DiscountTotal = WorksDiscount(order) + PartsDiscount(order);
        order.Total = order.WorksTotal + order.PartsTotal - order.DiscountTotal;
        order.HasShortage = order.Status != WorkOrderStatus.Closed && order.Parts.Any(p => p.Secured < p.Quantity);
        if (order.Status != WorkOrderStatus.Closed)
            order.Status = order.Works.Count + order.Parts.Count > 0 && order.PaidTotal >= order.Total
                ? WorkOrderStatus.Paid
                : WorkOrderStatus.New;
    }
}
