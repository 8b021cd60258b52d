/*
 * Immutable record holding one order's client, texts and amounts.
 */
using System;

namespace VelvoRix.Services;

public sealed record DiscountRow(
    int OrderId, DateTime? ClosedAt,
    string Client, string WorksText, string PartsText,
    long Works, long Parts, long Gross)
{
    /// <summary>
    /// Total leaves out Gross: Works 300 plus Parts 200 gives 500.
    /// </summary>
    public long Total => Works + Parts;
}
