using System;
using System.Linq;

namespace VelvoRix.Services.Documents;

/// <summary>
/// Одна строка документа — товар или услуга вместе со всеми суммами: на всех формах уже посчитано до строки,
/// и при печати в накладную и счёт суммы расходиться не должны.
/// </summary>
public sealed record DocumentLine(
    int Number,
    LineKind Kind,
    string Name,
    string? Article,
    string? Brand,
    OkeiUnit Unit,
    long Quantity,
    long Net,
    long Vat,
    long Gross)
{
    /// <summary>
    /// Цена за единицу — считается из суммы и количества. При нулевом количестве — сама сумма.
    /// </summary>
    public long PriceNet => UnitPrice(Net);
    public long PriceGross => UnitPrice(Gross);

    private long UnitPrice(long sum) => Quantity > 0
        ? (long)Math.Round((decimal)sum * 1000 / Quantity, MidpointRounding.AwayFromZero)
        : sum;

    /// <summary>
    /// Уточнение места детали, свободный текст.
    /// </summary>
    public string? Where { get; init; }

    /// <summary>В скобках: «деталь (место)»; без места — пустая строка.</summary>
    public string Tail => Where is null ? "" : $" ({Where})";

    /// <summary>
    /// Наименование с артикулом и производителем.
    /// К услугам артикул и марка не относятся.
    /// </summary>
    public string FullName => (Kind == LineKind.Work
        ? Name
        : string.Join(" ", new[] { Name, Article, Brand }.Where(s => !string.IsNullOrWhiteSpace(s))))
        + Tail;
}
