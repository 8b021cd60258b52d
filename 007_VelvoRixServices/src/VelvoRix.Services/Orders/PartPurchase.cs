namespace VelvoRix.Services.Orders;

/// <summary>
/// Purchase of an order part at prime cost: <see cref="Price"/> — what paid the supplier,
/// <see cref="Basis"/> — on what is it.
/// </summary>
public sealed record PartPurchase(long Price, string Basis);
