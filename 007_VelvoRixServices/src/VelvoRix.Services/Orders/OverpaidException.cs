namespace VelvoRix.Services.Orders;

/// <summary>
/// The amount being entered does not fit into the order's debt: <see cref="Paid"/> already covers <see cref="Total"/>.
/// The caller may, by agreement with the cashier, record <see cref="Extra"/> as an overpayment credit (up to the
/// customer's request) — via a repeat with <see cref="RecordPayment.AllowOverpay"/>; it is declined also without
/// acceptance — to the cash.
/// </summary>
public sealed class OverpaidException(long paid, long total)
    : ServiceException($"Поступление +{Money.Format(paid - total)} ₽ сверх суммы заказа (оплачено {Money.Format(paid)} из {Money.Format(total)} ₽).")
{
    /// <summary>Оплачено с учётом вносимой суммы.</summary>
    public long Paid { get; } = paid;

    /// <summary>Сумма заказа.</summary>
    public long Total { get; } = total;

    /// <summary>Сумма переплаты.</summary>
    public long Extra => Paid - Total;
}
