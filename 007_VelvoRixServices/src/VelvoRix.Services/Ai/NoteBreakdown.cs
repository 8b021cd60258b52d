/*
 * Immutable records holding note items under a short hash of the notes text, plus a work-order
 * summary.
 */
using System.Security.Cryptography;
using System.Text;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Ai;

public sealed record NotesBreakdown(string Hash, IReadOnlyList<NoteItem> Items)
{
    /// <summary>
    /// Trims, UTF-8 encodes and SHA-256 hashes the notes, keeping the first 16 lowercase hex
    /// characters, so notes differing only in outer whitespace share one hash.
    /// </summary>
    public static string HashOf(string notes)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(notes.Trim()))).Substring(0, 16);
}

public sealed record NoteItem(string Who, NoteAction Action, string Details,
    int? OrderId = null, IReadOnlyList<int>? Candidates = null, bool ByHand = false);

public sealed record NoteOrder(int Id, string Make, string Model, string Plate, string Client,
    WorkOrderStatus Status, bool Shortage);
