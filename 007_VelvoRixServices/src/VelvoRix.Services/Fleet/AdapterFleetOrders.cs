/*
 * Declares two immutable records with value equality, holding counts and long amounts.
 */
namespace VelvoRix.Services.Fleet
{
    public sealed record FleetCounters(
        int Contracts, long Debt, long Overdue);

    public sealed record FleetPayResult(long ToOrders, int Orders, long Prepaid);
}
