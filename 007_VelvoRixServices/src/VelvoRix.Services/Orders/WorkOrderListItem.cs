using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Row of the orders list: the order + related fields held in nullable FK, so as not
/// to load all tables along with it. Bound directly (count, percentages).
/// </summary>
public sealed record WorkOrderListItem(WorkOrder Order, string Client, string Car, string Master)
{
    /// <summary>The master's account phone for the "call" action—masters have no numbers of their own on file.</summary>
    public string? Phone { get; init; }

    /// <summary>Car name already composed (make + model + engine)—a snapshot would lie after a catalog edit.</summary>
    public string? CarName { get; init; }

    /// <summary>
    /// Null when the order has no car; the Car text already includes the plate.
    /// </summary>
    public string? Plate { get; init; }

    /// <summary>
    /// Availability of materials for the parts of the order—right in the list, without opening the order.
    /// </summary>
    public PartsState Parts { get; init; }

    /// <summary>
    /// Text of the payment recorded today in the cash, as shown in the grid; <c>null</c> when there is none.
    /// </summary>
    public string? RecordToday { get; set; }

    /// <summary>
    /// Local start-of-day timestamp of the payment recorded today in the cash—the day the list was opened
    /// (computed in the load). Unlike the boolean <see cref="IsRecordedToday"/>, the timestamp itself
    /// participates in the grid sort: among entries paid today you want to find the latest.
    /// </summary>
    public DateTime? RecordTodayStart { get; set; }

    /// <summary>
    /// The order was paid today (the cash has an entry with <c>Source=Sale, RefId=Order.Id, CreatedAt</c>
    /// of the day the list was opened) — there is something to take off that day's report; the grid marks it
    /// (value is displayed as <see cref="RecordToday"/>).
    /// </summary>
    public bool IsRecordedToday => RecordToday is not null;

    /// <summary>
    /// Master can arrive null despite its non-nullable type: the order list passes null for orders
    /// without a master.
    /// </summary>
    public string? MasterShort => Master is null ? null : PersonNames.Short(Master);
}
