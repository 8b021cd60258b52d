namespace VelvoRix.Services.Orders;

/// <summary>
/// Summary counters of the orders list (the toolbar pills), in a single query
/// instead of four COUNT queries.
/// </summary>
public sealed record OrderCounters(int Open, int Paid, int WaitingParts);
