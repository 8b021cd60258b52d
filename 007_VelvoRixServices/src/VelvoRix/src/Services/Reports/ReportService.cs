using System;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Reports;

/// <summary>Отчёты руководителя. Показатели считаются по дате ЗАКРЫТИЯ заказа‑наряда.</summary>
public sealed partial class ReportService
{
    /// <summary>Деталь‑строка закрытого заказа‑наряда для «продаж по товарам»: выручка — по
    /// нашей цене, себестоимость — по нашей закупке.</summary>
    private sealed class PartSale
    {
        public required Product Product;
        public required long Revenue;
        public required long Cost;
        /// <summary>Кол‑во, проданное по заказам‑нарядам.</summary>
        public required long Quantity;
    }

    private sealed record Flow(
        DateTime ProcurementAt, DateTime SellAt, int ProductId,
        long QuantityIn, long DocumentCost, long QuantitySold, long RevenueAmount, long ProfitAmount,
        long DiscountAmount, bool PlanLineChange, long? PriceRevision);

    private static string NameOr(string? name, string fallback) => string.IsNullOrWhiteSpace(name) ? fallback : name!;

    /// <summary>Подпись способа оплаты в отчётах.</summary>
    internal static string PaymentCaption(PaymentKind kind) => kind switch
    {
        PaymentKind.Cash => "Наличные",
        PaymentKind.NonCash => "Безналичный",
        PaymentKind.Card => "Банковская карта",
        _ => kind.ToString()
    };
}
