using System;
using System.Collections.Generic;
using System.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;

namespace VelvoRix.Services.Accounting;

/// <summary>
/// Контрагент, как его видит книга продаж.
/// </summary>
public sealed record ExportParty(
    Guid Id,
    PartyKind Kind,
    string Name,
    string Inn,
    string Kpp,
    string Address)
{
    /// <summary>
    /// Розничный покупатель выделяется, чтобы потребитель не выглядел
    /// юридическим лицом с пустым ИНН.
    /// </summary>
    public bool IsRetail { get; init; }
}

/// <summary>Строка, как выгружаем: без себестоимости, без скидок.</summary>
public sealed record ExportItem(
    Guid Id,
    LineKind Kind,
    string Name,
    string Article,
    string Brand,
    OkeiUnit Unit);

/// <summary>
/// Строка отгрузки с количеством и суммами без НДС, НДС и с НДС.
/// </summary>
public sealed record ExportSaleLine(
    ExportItem Item,
    string Text,
    long Quantity,
    long Net,
    long Vat,
    long Gross);

/// <summary>
/// Отгрузка, готовая к выгрузке.
/// </summary>
public sealed record ExportSale(
    Guid Id,
    string Number,
    DateTime Date,
    ExportParty Buyer,
    VatMode Vat,
    IReadOnlyList<ExportSaleLine> Lines,
    string Basis,
    IReadOnlyList<int> Orders)
{
    /// <summary>
    /// Ставка НДС по режиму документа.
    /// </summary>
    public int Rate => VatRates.Of(Vat);

    /// <summary>
    /// Totals are summed from Lines on every access, so they always match the lines. An empty list
    /// gives 0, and Enumerable.Sum over long throws OverflowException instead of wrapping.
    /// </summary>
    public long NetTotal => Lines.Sum(l => l.Net);
    /// <summary>
    /// This is the sum of per-line VAT, not Rate applied to NetTotal: two lines with Vat 20 each
    /// give 40.
    /// </summary>
    public long VatTotal => Lines.Sum(l => l.Vat);
    public long GrossTotal => Lines.Sum(l => l.Gross);
}
