using VelvoRix.Data.Entities;
using VelvoRix.Data;

namespace VelvoRix.Services.Suppliers
{
    /// <summary>Who can cover a line and at what cost.</summary>
    public sealed record CheaperOffer(Product Product, long Quantity,
        int SupplierId, string SupplierName, OfferChoice Offer,
        long OldPrice, DateTime? OldArrives)
    { public long Saving => OldPrice - Offer.Offer.Price; }

    /// <summary>A line whose buy price this week's prices have passed.</summary>
    public sealed record ReorderSuggestion(
        int ReceiptId, int LineId, int ProductId, string ProductTitle, long Quantity,
        int FromSupplierId, string FromSupplierName, string FromOrder,
        long OldPrice, DateTime? OldArrives,
        int ToSupplierId, string ToSupplierName,
        string Article, string Brand, string StockId,
        long Price, DateTime? Arrives, long Multiplicity, string Place, DateTime FoundAt)
    {
        public long Saving => OldPrice - Price;
    }

    /// <summary>An order we ourselves placed, and whether it can be cancelled.</summary>
    public sealed record ReorderDone(PurchaseResult Result, bool CanCancel, string CancelHint);
}
