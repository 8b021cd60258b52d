using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Orders;

/// <summary>
/// A shortage item: the product, how many units are missing, and in which orders.
/// </summary>
public sealed record ShortageItem(Product Product, long Missing, string Orders);
