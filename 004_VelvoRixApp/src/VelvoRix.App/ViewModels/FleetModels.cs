/*
 * Wraps a contract list row for display, turning contract terms and money totals into Russian
 * captions with a dash for zero amounts. IsOverdue flags positive overdue debt. IsOverLimit is
 * false when Left is null and true only when it is below zero.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка списка договоров.</summary>
public sealed class ContractRowView(ContractRow row)
{
    public ContractRow Row { get; } = row;

    public FleetContract Contract => Row.Contract;

    public string Client => Row.Client;

    /// <summary>
    /// Closed contracts get " (закрыт)" appended after the term.
    /// </summary>
    public string ContractText =>
        $"№ {Contract.Number} от {Contract.Date:dd.MM.yyyy} · {TermText}" +
        (Contract.IsActive ? "" : " (закрыт)");

    /// <summary>
    /// Zero payment days means no deferral; for example, 30 becomes "30 дн.".
    /// </summary>
    public string TermText => Contract.PaymentDays == 0 ? "без отсрочки" : $"{Contract.PaymentDays} дн.";

    /// <summary>
    /// A null limit means the contract has no debt limit.
    /// </summary>
    public string LimitText => Contract.DebtLimit is { } limit ? Money.FormatRub(limit) : "без лимита";

    public string DebtText => Row.Debt == 0 ? "—" : Money.FormatRub(Row.Debt);

    public string TotalText => Row.Total == 0 ? "—" : Money.FormatRub(Row.Total);

    public string PaidText => Row.Paid == 0 ? "—" : Money.FormatRub(Row.Paid);

    public string RestText => Row.Rest == 0 ? "—" : Money.FormatRub(Row.Rest);

    public string InWorkText => Row.InWork == 0 ? "—" : Money.FormatRub(Row.InWork);

    public string AdvanceText => Row.Advance == 0 ? "—" : Money.FormatRub(Row.Advance);

    /// <summary>
    /// Overdue shows the amount together with its day count, or a dash when nothing is overdue.
    /// </summary>
    public string OverdueText => Row.Overdue == 0
        ? "—"
        : $"{Money.FormatRub(Row.Overdue)} · {Row.OverdueDays} дн.";

    /// <summary>Есть просроченный долг.</summary>
    public bool IsOverdue => Row.Overdue > 0;

    /// <summary>Остаток лимита ушёл в минус.</summary>
    public bool IsOverLimit => Row.Left is < 0;

    public int Cars => Row.Cars;
}
