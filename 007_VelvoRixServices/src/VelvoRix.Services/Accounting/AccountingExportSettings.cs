namespace VelvoRix.Services.Accounting;

using VelvoRix.Data.Entities;

/// <summary>What the accounting export is filtered by: the accounts, the payments, the buyers and the period.</summary>
public sealed record AccountingExportSettings
{
    /// <summary>The settings with every default.</summary>
    public static AccountingExportSettings Default { get; } = new();

    /// <summary>The period exported: the previous month by default.</summary>
    public ExportPeriodKind Period { get; init; } = ExportPeriodKind.LastMonth;

    /// <summary>The first day of a <see cref="ExportPeriodKind.Arbitrary"/> period.</summary>
    public DateTime? From { get; init; }

    /// <summary>The last day of a <see cref="ExportPeriodKind.Arbitrary"/> period.</summary>
    public DateTime? To { get; init; }

    /// <summary>The buyers to include.</summary>
    public PersonBuyers Persons { get; init; } = PersonBuyers.NotIndividuals;

    /// <summary>Whether payments on cash accounts are exported.</summary>
    public bool Cash { get; init; } = true;

    /// <summary>Whether payments on card accounts are exported.</summary>
    public bool Card { get; init; } = true;

    /// <summary>Whether payments on bank accounts are exported.</summary>
    public bool Bank { get; init; }

    /// <summary>Whether payments on any other kind of account are exported.</summary>
    public bool Transfer { get; init; }

    /// <summary>Whether the receipts behind the payments are exported.</summary>
    public bool Receipts { get; init; }

    /// <summary>The version of the exchange format the file is written in.</summary>
    public string FormatVersion { get; init; } = "1.21";

    /// <summary>The period turned into its first and last day, counted from <paramref name="today"/>.</summary>
    public (DateTime From, DateTime To) Dates(DateTime today)
    {
        DateTime month = new(today.Year, today.Month, 1);
        DateTime quarter = new(today.Year, ((today.Month - 1) / 3 * 3) + 1, 1);
        return Period switch
        {
            ExportPeriodKind.CurrentMonth  => (month, month.AddMonths(1).AddDays(-1)),
            ExportPeriodKind.LastQuarter   => (quarter.AddMonths(-3), quarter.AddDays(-1)),
            ExportPeriodKind.CurrentQuarter => (quarter, quarter.AddMonths(3).AddDays(-1)),
            ExportPeriodKind.Arbitrary => From is { } a && To is { } b ? (a.Date, b.Date) : (month.AddMonths(-1), month.AddDays(-1)),
            _                              => (month.AddMonths(-1), month.AddDays(-1)),
        };
    }

    /// <summary>Whether a payment on an account of this kind is part of the export.</summary>
    public bool Includes(CashAccountType type) => type switch
    {
        CashAccountType.Cash     => Cash,
        CashAccountType.Card     => Card,
        CashAccountType.Bank     => Bank,
        _                        => Transfer,
    };
}
