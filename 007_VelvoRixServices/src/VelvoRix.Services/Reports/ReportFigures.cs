namespace VelvoRix.Services.Reports;

/// <summary>
/// Сводка показателей за период <see cref="From"/>–<see cref="To"/>.
/// <see cref="Previous"/> — такая же сводка для сравнения.
/// </summary>
public sealed record SummaryFigures(
    DateTime From, DateTime To,
    int Closed, long Works, long Parts, long Discounts,
    long Revenue, long PartsCost, int DiscountOrders,
    IReadOnlyList<CashPeriodRow> Cash, long Expenses,
    int InWork, int WaitingParts, int Paid, int OpenedInPeriod,
    long Unpaid, int UnpaidOrders, int RecordsTomorrow,
    IReadOnlyList<SummaryLine> TopWorks, IReadOnlyList<SummaryLine> Output,
    SummaryFigures? Previous)
{
    /// <summary>Доход с запчастей: продажа минус закупочная стоимость.</summary>
    public long PartsIncome => Parts - PartsCost;

    /// <summary>Средний чек; 0, если закрытых заказов нет.</summary>
    public long AverageCheck => Closed == 0 ? 0 : Revenue / Closed;

    /// <summary>Наценка в процентах; null, если закупочная стоимость запчастей нулевая.</summary>
    public decimal? Markup => PartsCost == 0
        ? null
        : Math.Round(PartsIncome * 100m / PartsCost, 0, MidpointRounding.AwayFromZero);

    public long CashIn => Cash.Sum(c => c.In);
    public long CashOut => Cash.Sum(c => c.Out);
}
