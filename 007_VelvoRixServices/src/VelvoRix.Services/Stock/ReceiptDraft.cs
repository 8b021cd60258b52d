namespace VelvoRix.Services.Stock;

/// <summary>Одна строка черновика приходной накладной.</summary>
public sealed record ReceiptLineDraft(int ProductId, string? Quantity, string? Price, int? UnitId);

/// <summary>Черновик приходной накладной, пока она не проведена.</summary>
public sealed record ReceiptDraft
{
    public int ReceiptId { get; init; }
    public DateTime SavedAt { get; init; } = DateTime.UtcNow;
    public DateTime? Date { get; init; }
    public int? SupplierId { get; init; }
    public string? SupplierDocNumber { get; init; }
    public string? Comment { get; init; }
    public List<ReceiptLineDraft> Lines { get; init; } = [];
}
