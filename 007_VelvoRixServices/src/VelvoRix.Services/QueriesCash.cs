using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

// Касса и журнал денег.

/// <summary>Остаток по кассе или счёту.</summary>
public sealed record CashBalance(CashAccount Account, long Balance);

/// <summary>Что было, что вошло, что вышло и что осталось за период по кассе или счёту.</summary>
public sealed record CashPeriodRow(CashAccount Account, long Opening, long In, long Out, long Closing)
{
    /// <summary>
    /// Negative when outflow exceeds inflow: In 1000, Out 1500 gives −500.
    /// </summary>
    public long Net => In - Out;
}

/// <summary>Строка журнала денег: платёж или операция по кассе.</summary>
public sealed record MoneyJournalRow(DateTime Date, string CashAccount, long Amount, string What,
    bool IsDeleted, string DeletedText, int? WorkOrderId, int? OperationId = null, int? PaymentId = null,
    string? Kind = null)
{
    public CashAccountType? AccountType { get; init; }

    public CashOperationKind? OperationKind { get; init; }

    public int? PairId { get; init; }
}
