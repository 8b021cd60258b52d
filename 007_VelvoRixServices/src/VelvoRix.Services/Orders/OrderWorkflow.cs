using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Orders;

/// <summary>
/// One row of a worker's Needs-attention / Today's-work list — the due/stuck/entry
/// signals the app raises, surfaced as per-order items the chat can ask about.
/// </summary>
public sealed record BriefItem(
    BriefKind Kind, string Title, string Detail, int? OrderId = null,
    string? Phone = null, string? ClientName = null);

/// <summary>
/// The pieces of a shift a worker can ask the chat about — the last shift they did,
/// their own items, today's items, and the shift notes with who left them.
/// </summary>
public sealed record ShiftBrief(
    DateTime? LastShift,
    IReadOnlyList<BriefItem> Mine,
    IReadOnlyList<BriefItem> Today,
    string? Notes,
    string? NotesFrom,
    int? NotesShiftId = null,
    IReadOnlyList<BriefNote>? NoteLines = null)
{
    public bool IsEmpty =>
        Mine.Count == 0 && Today.Count == 0
        && string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// The shift's spoken lines — the enriched <see cref="NoteLines"/> when set, else none.
    /// </summary>
    public IReadOnlyList<BriefNote> Lines =>
        NoteLines
        ?? [];
}

/// <summary>
/// The numbers a worker asks the assistant to read out — the Morning list, the deliveries
/// waiting, the cancels, and the stuck orders.
/// </summary>
public sealed record MorningLists(
    IReadOnlyList<string> GiveBack,     // paid in full, not given back yet
    IReadOnlyList<string> Owing,        // still owes the shop
    long OwingTotal,
    int OwingOrders,
    IReadOnlyList<string> Waiting,      // delivery not yet left the warehouse
    IReadOnlyList<string> Deliveries,
    IReadOnlyList<string> Cancelled,
    IReadOnlyList<string> Stuck);

/// <summary>A pickable choice for a shift-note line — a ward, a bay, or an
/// assignee — so the assistant can offer it and rebuild a
/// line the way the task dialog does.</summary>
public sealed record BriefChoice(int Id, string Title);

/// <summary>
/// One line of the shift notes, with everything the assistant needs to let a
/// worker edit the line by speaking: the line number it presents on (<see cref="Index"/>,
/// 1-based), what the line is (<see cref="Item"/>), the order it works
/// on (<see cref="OrderTitle"/>/<see cref="OrderClosed"/>), and what the worker
/// could pick in its place (<see cref="Choices"/>).
/// </summary>
public sealed record BriefNote(
    int Index,
    VelvoRix.Services.Ai.NoteItem Item,
    string OrderTitle,
    bool OrderClosed,
    IReadOnlyList<BriefChoice> Choices);
