namespace VelvoRix.Services.Accounting;

using VelvoRix.Data.Entities;

/// <summary>
/// Один документ выгрузки: всё выбранное пользователем за период — продажи, выплаты, поставки
/// и режим НДС.
/// </summary>
public sealed record AccountingExport(
    DateTime From,
    DateTime To,
    ExportParty? Organization,
    VatMode Vat,
    IReadOnlyList<ExportSale> Sales,
    IReadOnlyList<ExportPayment> Payments,
    IReadOnlyList<ExportReceipt> Receipts,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Реквизиты расчётного счёта организации; может отсутствовать.</summary>
    public ExportBankAccount? BankAccount { get; init; }

    /// <summary>Все контрагенты выгрузки: покупатели, плательщики и поставщики, без повторов.</summary>
    public IEnumerable<ExportParty> Parties => Sales.Select(s => s.Buyer)
        .Concat(Payments.Select(p => p.Payer))
        .Concat(Receipts.Select(r => r.Supplier))
        .DistinctBy(p => p.Id);

    /// <summary>Все позиции выгрузки: из продаж и из поставок, без повторов.</summary>
    public IEnumerable<ExportItem> Items => Sales.SelectMany(s => s.Lines.Select(l => l.Item))
        .Concat(Receipts.SelectMany(r => r.Lines.Select(l => l.Item)))
        .DistinctBy(i => i.Id);

    /// <summary>True, когда выгружать нечего: нет ни продаж, ни выплат, ни поставок.</summary>
    public bool IsEmpty => Sales.Count + Payments.Count + Receipts.Count == 0;
}
