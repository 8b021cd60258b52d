using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Stock;

/// <summary>
/// The number + how it was arrived at for one product.
/// </summary>
public sealed record ReorderItem(Product Product, long ForOrders, long ForStock, string Orders, string StockNote)
{
    /// <summary>
    /// Sum of both parts, e.g. ForOrders 12 plus ForStock 8 gives 20.
    /// </summary>
    public long Suggested => ForOrders + ForStock;
}
