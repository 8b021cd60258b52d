using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Stock;

/// <summary>Строка формы прихода. Цена — копейки за единицу.</summary>
public sealed record ReceiptLineData(int ProductId, long Quantity, long Price, int? UnitId = null);

/// <param name="SupplierDocNumber">Номер накладной поставщика.</param>
public sealed record ReceiptData(
    int Id,
    DateTime Date,
    int SupplierId,
    string? SupplierDocNumber,
    string? Comment,
    IReadOnlyList<ReceiptLineData> Lines);

public sealed record ReceiptListItem(Receipt Receipt, string Supplier, int Lines, long Total)
{
    /// <summary>Состояние доставки прихода для списка.</summary>
    public string? DeliveryText { get; init; }
    public bool DeliveryAlarm { get; init; }

    /// <summary>
    /// Зачем помнить об этом приходе — ждём отправки или доставки на склад,
    /// не проведён, или поставщик отменил позицию.
    /// </summary>
    internal static (string? Text, bool Alarm) DeliveryOf(Receipt receipt, bool anyCancelled)
    {
        var eta = receipt.ExpectedDate is { } date ? $", ждём {date:dd.MM}" : "";
        if (anyCancelled && receipt.Delivery != ReceiptDelivery.None)
            return ("поставщик отменил позицию — проверьте приход", true);

        switch (receipt.Delivery)
        {
            case ReceiptDelivery.Sending:
                return ("заказ отправляется поставщику", false);
            case ReceiptDelivery.Unsure:
                return ("неизвестно, принят ли заказ — проверьте кабинет поставщика", true);
            case ReceiptDelivery.Awaiting when receipt.IsPosted:
                return ("едет" + eta, false);
            case ReceiptDelivery.Awaiting:
                return ("ждёт доставку и оплату" + eta, true);
            case ReceiptDelivery.Delivered when !receipt.IsPosted:
                return ("поступил — проведите и оплатите", true);
            default:
                return (null, false);
        }
    }
}

/// <summary>
/// Что сказали на кассе про оплату накладной.
/// </summary>
/// <param name="Amount">Сумма оплаты — копейками.</param>
public sealed record SupplierPaymentData(
    SupplierPaymentMethod Method,
    int? CashAccountId,
    long? Amount = null)
{
    public static SupplierPaymentData Cashless { get; } = new(SupplierPaymentMethod.Cashless, null);

    /// <summary>
    /// Пороги «на кассе дали больше или меньше», копейки.
    /// </summary>
    public const long MaxRoundingDown = 5_000;
    public const long MaxRoundingUp = 50_000;

    /// <summary>Сообщение об отказе, если сумма выходит за порог сдачи; иначе null.</summary>
    public static string? CheckRounding(long total, long paid)
    {
        if (paid >= total - MaxRoundingDown && paid <= total + MaxRoundingUp)
            return null;

        return $"Отдать можно не больше чем на {Money.FormatRub(MaxRoundingDown)} меньше или на {Money.FormatRub(MaxRoundingUp)} " +
               $"больше суммы прихода: по приходу {Money.FormatRub(total)} — от {Money.FormatRub(Math.Max(1, total - MaxRoundingDown))} " +
               $"до {Money.FormatRub(total + MaxRoundingUp)}.";
    }
}
