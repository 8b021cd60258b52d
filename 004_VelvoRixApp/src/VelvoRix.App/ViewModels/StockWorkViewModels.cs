using System.Text.RegularExpressions;
using VelvoRix.Services;
using VelvoRix.Services.Stock;

namespace VelvoRix.App.ViewModels;

/// <summary>Группа — фильтр и подсказка; GroupId null — итоговая строка «Все».</summary>
public sealed record GroupFilter(string Caption, int? GroupId)
{
    public override string ToString() => Caption;
}

/// <summary>Строка партии: остаток и цена закупки, с ценой по накладной, если она другая.</summary>
public sealed record BatchRow(BatchItem Batch, string Unit)
{
    public string QuantityText => $"{Qty.Format(Batch.QuantityLeft)} из {Qty.Format(Batch.QuantityIn)} {Unit}".Trim();

    public string PriceText => Batch.InvoicePrice == Batch.PurchasePrice
        ? Money.FormatRubShort(Batch.PurchasePrice)
        : $"{Money.FormatRubShort(Batch.PurchasePrice)}, по накладной {Money.FormatRubShort(Batch.InvoicePrice)}";

    public bool IsUsedUp => Batch.QuantityLeft == 0;
}

/// <summary>Строка движения: операция, сколько, кто и когда.</summary>
public sealed record MovementRow(MovementItem Movement, string Unit)
{
    // документ хранится с суффиксом «от дд.ММ.гггг» — он уже в колонке даты
    public string Title
    {
        get
        {
            return string.IsNullOrWhiteSpace(Movement.Document)
                ? Movement.Operation
                : Regex.Replace(Movement.Document, @" от \d{2}\.\d{2}\.\d{4}$", "");
        }
    }

    public string QuantityText
    {
        get
        {
            var sign = Movement.Quantity > 0 ? "+" : Movement.Quantity < 0 ? "−" : "";

            return (sign + (Qty.Format(Math.Abs(Movement.Quantity)) + " " + Unit).Trim()).Trim();
        }
    }

    public string CostText => Money.FormatRubShort(Math.Abs(Movement.Cost));
    public bool IsIn => Movement.Quantity > 0;
}
