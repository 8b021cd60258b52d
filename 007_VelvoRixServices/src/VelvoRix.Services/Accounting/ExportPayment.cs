/*
 * Plain records carry payments, bank account details and supplier receipts for export. A payment
 * with a negative amount counts as a refund, and a receipt's total is derived from its lines.
 */
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Accounting;

/// <summary>Payment for export (no EF).</summary>
public sealed record ExportPayment(
    Guid Id,
    string Number,
    DateTime Date,
    CashAccountType Channel,
    string? Account,
    ExportParty Payer,
    long Amount,
    Guid? Sale,
    string? Purpose)
{
    /// <summary>True for a refund: money leaving rather than coming in.</summary>
    public bool IsRefund => Amount < 0;
}

public sealed record ExportBankAccount(
    string? Number,
    string? Bik,
    string? BankName,
    string? CorrAccount);

public sealed record ExportReceiptLine(ExportItem Item, long Quantity, long Price, long Sum);

public sealed record ExportReceipt(
    Guid Id,
    string Number,
    DateTime Date,
    ExportParty Supplier,
    IReadOnlyList<ExportReceiptLine> Lines,
    bool PaidCash)
{
    /// <summary>
    /// Adds each line's stored Sum rather than recomputing Quantity times Price, so a receipt with
    /// no lines totals 0.
    /// </summary>
    public long Total => Lines.Sum(l => l.Sum);
}
