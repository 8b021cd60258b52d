using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Fleet;

/// <summary>A fleet's settlement document with its order count and total;
/// a single calendar month reads as that month, anything else as a date
/// range.</summary>
public sealed record FleetDocumentRow(FleetDocument Document, int Orders, long Total)
{
    /// <summary>
    /// Any span within one month, say 05.03–20.03, reads as the month name.
    /// </summary>
    public string Period =>
        Document.From.Month == Document.To.Month && Document.From.Year == Document.To.Year
            ? RuDates.Month(Document.From) : $"{Document.From:dd.MM.yyyy} — {Document.To:dd.MM.yyyy}";
}
