/*
 * Immutable summary row for one order, with its state, client and car details, and Total and Paid
 * amounts as long values.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record OrderListItemDto(
    int Id,
    DateTime Date,
    OrderState Status,
    string Client,
    string Phone,
    string Car,
    string Plate,
    long Total,
    long Paid,
    bool WaitingParts);
