namespace VelvoRix.Services.Accounting;

/// <summary>The period an accounting export covers, counted from today.</summary>
public enum ExportPeriodKind
{
    LastMonth,
    CurrentMonth,
    LastQuarter,
    CurrentQuarter,
    /// <summary>The dates given in <see cref="AccountingExportSettings.From"/> and <see cref="AccountingExportSettings.To"/>.</summary>
    Arbitrary,
}

/// <summary>How private persons appear as buyers in the export.</summary>
public enum PersonBuyers
{
    /// <summary>All private persons go as one «Розничный покупатель».</summary>
    NotIndividuals,
    /// <summary>Each private person goes as a counterparty of their own.</summary>
    Individuals,
}
