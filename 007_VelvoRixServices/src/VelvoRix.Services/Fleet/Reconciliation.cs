/*
 * Records a reconciliation statement for one contract and period: the parties, an opening balance
 * and its lines, from which debit, credit and closing totals are recomputed on each read.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;

namespace VelvoRix.Services.Fleet;

/// <summary>
/// One line of a reconciliation statement for a fleet contract over a period.
/// </summary>
public sealed record ReconciliationLine(
    DateTime Date,
    string Document,
    long Debit,
    long Credit)
{
    public string? Details { get; init; }
    public string? Car { get; init; }
    public string? CarNote { get; init; }
    public string? Plate { get; init; }
}

public sealed record Reconciliation(
    FleetContract Contract,
    DocumentParty Seller,
    DocumentParty Buyer,
    DateTime From,
    DateTime To,
    long Opening,
    IReadOnlyList<ReconciliationLine> Lines)
{
    /// <summary>
    /// Summed over all lines on every access, so an empty list gives zero.
    /// </summary>
    public long Debit => Lines.Sum(l => l.Debit);
    public long Credit => Lines.Sum(l => l.Credit);
    /// <summary>
    /// For example, opening 100, debit 50 and credit 30 give a closing balance of 120.
    /// </summary>
    public long Closing => Opening + Debit - Credit;
    public string? SignerPosition { get; init; }
    public string? SignerName { get; init; }
    public string? ChiefAccountant { get; init; }
}
