using System.Globalization;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Documents;

/// Стороны, строки и итоги закрывающего документа.
/// Акт «Работы, услуги» и товарная накладная — это один и тот же набор строк:
/// разница между ними только в названии, и та решается на печати. Поэтому документ один.
public sealed record ClosingDocument(
    int OrderId,
    DateTime OrderDate,
    int Number,
    DateTime Date,
    DocumentParty Seller,
    DocumentParty Buyer,
    VatMode Vat,
    IReadOnlyList<DocumentLine> Lines)
{
    /// Должность в строке подписантов: «Руководитель» или «Индивидуальный предприниматель».
    /// По умолчанию «Руководитель»; построитель задаёт её в зависимости от того, ИП ли продавец.
    public string SignerPosition { get; init; } = "Руководитель";

    public string? SignerName { get; init; }

    /// Бухгалтер только у юрлица: у ИП его быть не может, и графа остаётся пустой на печати.
    public string? ChiefAccountant { get; init; }

    /// «Автомобиль ..., г/н ..., VIN ..., пробег ... км» — одной строкой через запятую.
    public string? CarText { get; init; }

    /// Номер договора с автохозяйством, если документ составлен по нему.
    public string? ContractNumber { get; init; }

    public DateTime? ContractDate { get; init; }

    /// Наряды сводного акта, по порядку. Пуст у акта по одному наряду.
    public IReadOnlyList<int> SummaryOrders { get; init; } = Array.Empty<int>();

    /// Вид основания: договор, если он есть, и заказ-наряд в противном случае.
    public string BasisName => ContractNumber is null ? "Заказ-наряд" : "Договор";

    /// При договоре — его номер и дата, без договора — номер и дата наряда.
    public string BasisNumber => ContractNumber ?? OrderId.ToString(CultureInfo.InvariantCulture);

    public DateTime BasisDate => ContractDate ?? OrderDate;

    /// Сумма предоплат. Итог акта остаётся полным, «к оплате» — то, что от итога остаётся.
    public long PaidBefore { get; init; }
    public long ToPay => GrossTotal - PaidBefore;

    public IEnumerable<DocumentLine> Works => Lines.Where(l => l.Kind == LineKind.Work);
    public IEnumerable<DocumentLine> Parts => Lines.Where(l => l.Kind == LineKind.Part);

    public bool HasWorks => Lines.Any(l => l.Kind == LineKind.Work);
    public bool HasParts => Lines.Any(l => l.Kind == LineKind.Part);

    /// Итоги считаются от уже округлённых строк: иначе сумма строк и итог расходились бы на копейки.
    public long NetTotal => Lines.Sum(l => l.Net);
    public long VatTotal => Lines.Sum(l => l.Vat);
    public long GrossTotal => Lines.Sum(l => l.Gross);

    public bool WithVat => Vat != VatMode.None;
    public int Rate => VatRates.Of(Vat);

    /// «20%» или «без НДС» — как печатается в строке налога.
    public string RateText => WithVat ? Rate + "%" : "без НДС";

    /// Основание документа. С договором — он сам с датой и наряды; без договора — «Заказ-наряд № … от …».
    public string Basis => ContractNumber is null
        ? $"Заказ-наряд № {OrderId} от {OrderDate:dd.MM.yyyy}"
        : $"Договор № {ContractNumber} от {ContractDate:dd.MM.yyyy}"
          + (SummaryOrders.Count > 0 ? ", заказ-наряды № " + string.Join(", ", SummaryOrders) : $", заказ-наряд № {OrderId} от {OrderDate:dd.MM.yyyy}");
}
